/*
 * Turns one Anthropic-shaped request into an answer from Anthropic, OpenAI or Gemini, and returns
 * it as an Anthropic SDK Message or throws. The answer comes either from a subscription CLI
 * (Claude Code or Codex) run as a child process, or from the provider's HTTP API. CreateAsync and
 * StreamTextAsync serialize the request to JSON and try the CLI first when _cli allows it for the
 * provider. If the CLI is unavailable, CliStandsDown lets the call continue with an API key when
 * there is one. The HTTP path is either the streamed Anthropic call or a native OpenAI Responses
 * or Gemini generateContent body built by OpenAiRequest and GeminiRequest. For those two providers
 * the raw output items are kept in a NativeHistory per caller identity and replayed when the same
 * assistant turn comes back unchanged, matched by Fingerprint. CLI runs render the conversation as
 * text through CliRender and read the output back through CliParse or CodexParse.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Sends one request to the right provider. Anthropic requests are accepted
/// unchanged. OpenAI and Gemini requests are represented in their native
/// API and returned as the official Anthropic SDK message type.
/// </summary>
public sealed partial class ProviderClient
{
    /// <summary>Runs an answer through Claude Code or Codex, whichever provider the model belongs to. The environment entries ride along in
    /// the child's environment, and the standard input is written and closed before the output is read.</summary>
    public static Func<string, IReadOnlyList<string>, string, IDictionary<string, string>, string, Action<string>?, CancellationToken, Task<CliRun>> CliRunner = RunCliAsync;

    /// <summary>
    /// Exit is the process exit code, Lines holds every standard output line in arrival order, and
    /// Error is the whole of standard error.
    /// </summary>
    public sealed record CliRun(int Exit, List<string> Lines, string Error);

    /// <summary>
    /// The client every HTTP call goes through via SendAsync; it is the shared static client unless
    /// one is passed in.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Maps a provider name to its API key; null or empty means no key, which RequireKey turns into
    /// an error and CliStandsDown turns into a limit.
    /// </summary>
    private readonly Func<string, string> _key;
    /// <summary>
    /// When set, it supplies the base address per provider and replaces the default host. Its
    /// presence also keeps Anthropic off the streamed path and keeps StreamTextCoreAsync off direct
    /// streaming.
    /// </summary>
    private readonly Func<string, string>? _baseUrl;
    /// <summary>
    /// Per provider, whether the subscription CLI is tried before any HTTP call.
    /// </summary>
    private readonly Func<string, bool> _cli;
    /// <summary>
    /// True only when the constructor got no arguments at all; CliExplained relabels limits only in
    /// that case.
    /// </summary>
    private readonly bool _cliDefault;
    /// <summary>
    /// Holds the replayable native output per conversation. The key is the caller's identity
    /// object, compared by reference, and the table does not keep that object alive, so a history
    /// goes away with its conversation.
    /// </summary>
    private readonly ConditionalWeakTable<object, NativeHistory> _histories = new();

    /// <summary>
    /// Any injected dependency switches the automatic CLI choice off unless cli is passed
    /// explicitly, so a client built with a test HttpClient or a gateway URL never spawns a CLI on
    /// its own.
    /// </summary>
    public ProviderClient(HttpClient? http = null, Func<string, string>? key = null, Func<string, string>? baseUrl = null, Func<string, bool>? cli = null)
    {
        _http = http ?? SharedHttp;
        _key = key ?? (p => SettingsStore.GetApiKey(p));
        _baseUrl = baseUrl;
        // Computed before _cli is chosen because it decides which of the three branches below
        // applies.
        _cliDefault = cli == null && baseUrl == null && key == null && http == null;
        // An explicit cli function wins; otherwise a bare client follows CliModels.Enabled, and
        // any other combination never uses a CLI.
        if (cli != null) _cli = cli;
        else if (_cliDefault) _cli = CliModels.Enabled;
        else _cli = _ => false;
    }

    /// <summary>A client that sends every call through the licensed gateway, with the licence token in place of a key.</summary>
    public static ProviderClient ForGateway(string gatewayUrl, HttpMessageHandler? inner = null) =>
        new(new HttpClient(new GatewayHandler(inner ?? new HttpClientHandler { AllowAutoRedirect = false })) { Timeout = TimeSpan.FromMinutes(16) },
            _ => Licensing.LicenseClient.Token() ?? "no-license",
            p => gatewayUrl.TrimEnd('/') + "/" + p,
            _ => false);

    /// <summary>An answer that came through a Claude Code or Codex subscription rather than an API key.</summary>
    public static bool ViaSubscription(Message m) => m.ID?.StartsWith("cli_", StringComparison.Ordinal) == true;

    /// <summary>
    /// Runs one answer through Claude Code, or hands OpenAI models to Codex. It parses the
    /// stream-json output as it arrives, cuts the run at the first offered tool call when tools are
    /// in play, and otherwise leaves the final result event to CliParse.
    /// </summary>
    private async Task<Message> CliCreateAsync(JsonObject source, ModelInfo model, string effort, bool withTools, LiveAnswer? live, Action<string>? onText, Action<string>? onThinking, CancellationToken ct)
    {
        // The provider decides the CLI: OpenAI models go to Codex, every other model to Claude
        // Code.
        if (model.Provider == "openai") return await CodexCreateAsync(source, model, effort, withTools, live, onText, onThinking, ct);
        var exe = CliModels.ClaudeExe() ?? throw new CliUnavailableException("missing", "Claude Code is not installed.");
        // The tool descriptions move into the system text and the whole conversation becomes the
        // content of a single user message; schema is null when the turn has no tools.
        var (sys, history, schema) = CliRender(source, withTools);
        // One fixed folder under the temp path serves as the working directory for every Claude
        // Code run and holds the system prompt files.
        var dir = Path.Combine(Path.GetTempPath(), "SydaVik-cli");
        Directory.CreateDirectory(dir);
        // The file name carries the first 16 hex characters of the SHA-256 of the system text. Two
        // turns with identical system text share one file, and a changed prompt gets a new file
        // rather than overwriting the old.
        var pr = Path.Combine(dir, "system-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sys))).Substring(0, 16) + ".txt");
        // Written only when missing, since a file with this name already holds exactly this text;
        // it is written UTF-8 without a byte order mark.
        if (!File.Exists(pr)) File.WriteAllText(pr, sys, new UTF8Encoding(false));
        // Asks for stream-json on both standard input and output with partial messages, so deltas
        // arrive as lines. The value after --tools is an empty string, sessions are not persisted,
        // and the system prompt is read from the file.
        var args = new List<string> { "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose", "--include-partial-messages", "--tools", "", "--model", model.ApiId, "--no-session-persistence", "--safe-mode", "--system-prompt-file", pr };
        // Effort is passed only when the model supports it and the value is one of the five names;
        // anything else, such as "minimal", is silently not sent.
        if (model.Effort is true && effort is "low" or "medium" or "high" or "xhigh" or "max") { args.Add("--effort"); args.Add(effort); }
        // The schema is passed inline as one argument; ArgumentList in RunCliAsync keeps it from
        // being split.
        if (schema != null) { args.Add("--json-schema"); args.Add(schema); }
        var env = new Dictionary<string, string>();
        // Claude Code's own output cap is raised to the request's, up to 128,000 tokens.
        if (source["max_tokens"] is JsonValue ceiling && ceiling.TryGetValue(out long room) && room > 0) env["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = Math.Min(room, 128000).ToString();
        // The only standard input line: a stream-json user event whose content is the rendered
        // history array.
        var message = new JsonObject { ["type"] = "user", ["message"] = new JsonObject { ["role"] = "user", ["content"] = history } }.ToJsonString();
        // A running total of characters written, shared by the text and tool-input deltas, so
        // live.Writing always receives the cumulative count rather than each fragment's length.
        var written = 0;
        // A tool turn ends at the call, but the call alone does not end the turn: under print mode the run carries on afterwards,
        // usually by restating the answer as prose, and that prose is what came out the other end. The first call that arrives gets
        // read off the answer and the run is cut there - the call is taken as it stood, and the usage is the tokens it had cost, so the
        // account still carries the whole of it. A call to a tool the turn did not offer is left out.
        var names = schema != null ? ToolNames(source) : null;
        // Collects the cut-off answer's blocks; it stays empty unless an offered tool call is
        // seen.
        var taken = new JsonArray();
        JsonNode? takenUsage = null;
        CliRun run;
        // Cancelling this linked source kills the process through RunCliAsync's registration
        // without cancelling the caller's token. That is how the catch below tells an early cut
        // apart from the caller giving up.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
        // The callback runs once per standard output line, in order, on the reading loop of
        // RunCliAsync.
        run = await CliRunner(exe!, args, message, env, dir, line =>
        {
            // A cheap substring test comes before any parsing. Once taken holds a call, no later
            // line is examined for calls, so only the first qualifying assistant event is used.
            if (names != null && taken.Count == 0 && line.Contains("\"tool_use\"", StringComparison.Ordinal) && line.Contains("\"assistant\"", StringComparison.Ordinal))
                try
                {
                    var msg = JsonNode.Parse(line);
                    if (S(msg, "type") == "assistant" && msg?["message"]?["content"] is JsonArray blocks)
                    {
                        // Each offered tool_use becomes a tool_use block with a fresh cli_ id of
                        // 16 hex characters. Its input is reshaped by Coerce against the declared
                        // schema, and calls to names the turn did not offer are dropped.
                        foreach (var b in blocks)
                            if (S(b, "type") == "tool_use" && S(b, "name") is { } tn && names.Contains(tn))
                                taken.Add(Tool("cli_" + Guid.NewGuid().ToString("N")[..16], tn, Coerce(b?["input"]?.DeepClone() ?? new JsonObject(), source, tn)));
                        // Only when at least one call was taken is the event's text added and the
                        // run stopped; an assistant event with only unknown calls lets streaming
                        // continue.
                        if (taken.Count > 0)
                        {
                            // Non-empty text blocks of the same event are inserted at the front,
                            // so the said text precedes the calls in the content.
                            foreach (var b in blocks) if (S(b, "type") == "text" && S(b, "text") is { Length: > 0 } t) taken.Insert(0, Text(t));
                            // The usage of the assistant event that carried the call is what the
                            // cut answer reports.
                            takenUsage = msg!["message"]?["usage"];
                            // This kills the child. RunCliAsync still reads the remaining output
                            // and then throws OperationCanceledException, which the catch clause
                            // below turns into an answer.
                            stop.Cancel();
                            // Returning here skips the delta handling for this line, since a full
                            // assistant event is not a stream_event.
                            return;
                        }
                    }
                }
                catch { }
            // Only partial stream events carry the deltas that feed the live callbacks; every
            // other line is left for CliParse.
            if (!line.Contains("\"stream_event\"", StringComparison.Ordinal)) return;
            try
            {
                var node = JsonNode.Parse(line)?["event"]?["delta"];
                switch (S(node, "type"))
                {
                    // Text deltas go to onText and advance the written count reported to live.
                    case "text_delta" when S(node, "text") is { Length: > 0 } t:
                        onText?.Invoke(t); if (live != null) live.Writing?.Invoke(written += t.Length); break;
                    // Thinking deltas go to both thinking callbacks and are not counted as written
                    // characters.
                    case "thinking_delta" when S(node, "thinking") is { Length: > 0 } t:
                        onThinking?.Invoke(t); live?.Thinking?.Invoke(t); break;
                    // Tool input JSON is not shown as text, but its length still advances the
                    // written count so progress keeps moving during a call.
                    case "input_json_delta" when S(node, "partial_json") is { Length: > 0 } t:
                        live?.Writing?.Invoke(written += t.Length); break;
                }
            }
            catch { }
        }, stop.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && taken.Count > 0)
        {
            // Reached only when this method's own stop fired with calls taken and the caller's
            // token is still live. The message carries a fresh cli_ id, tool_use as stop reason,
            // and the four usage counts of the cut event, each 0 when missing.
            return JsonSerializer.Deserialize<Message>(new JsonObject {
                ["id"] = "cli_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = model.Id, ["content"] = taken,
                ["stop_reason"] = "tool_use", ["stop_sequence"] = null,
                ["usage"] = UsageJson(N(takenUsage, "input_tokens"), N(takenUsage, "output_tokens"), N(takenUsage, "cache_read_input_tokens"), N(takenUsage, "cache_creation_input_tokens")),
            })!;
        }
        // A run that ended normally is read from its final result event; the names set decides
        // whether structured tool output is expected.
        return CliParse(run, model, names);
    }

    /// <summary>Renders a request for a CLI as a system text and one user message: the tools become part of the system text,
    /// calls and results reappear as text, and only the latest 90 pictures and documents are sent along.</summary>
    public static (string System, JsonArray History, string? Schema) CliRender(JsonObject source, bool withTools, bool inputAsString = false)
    {
        // Collects the system text, to which the tool section is appended.
        var all = new StringBuilder();
        switch (source["system"])
        {
            // A string system prompt is taken whole; an array contributes each block's text
            // followed by a newline, and blocks without text are skipped.
            case JsonValue v when v.TryGetValue(out string? t): all.Append(t); break;
            case JsonArray arr: foreach (var b in arr) if (S(b, "text") is { } t) all.Append(t).Append('\n'); break;
        }
        // With withTools false the tools are ignored entirely, even when the request lists some.
        var tools = withTools ? source["tools"] as JsonArray : null;
        var choice = source["tool_choice"];
        // Tools are rendered only when there is at least one and tool_choice is not "none"; a
        // missing tool_choice counts as allowing tools.
        var needsTools = tools is { Count: > 0 } && S(choice, "type") != "none";
        if (needsTools)
        {
            // For Codex each call's input must come back as a JSON string; for Claude Code the
            // model is told to call tools natively and to use the structured output only for its
            // final answer.
            if (inputAsString)
                all.Append("\n\n## Calling tools on this connection\n")
                  .Append("You act through the tools below; you cannot run them yourself here. Answer with the ")
                  .Append("JSON object the output schema asks for: `text` (what you say - may be empty) and `tool_calls` (the tools to run now, each ")
                  .Append("{name, input_json} with input_json the tool's input as a JSON string exactly matching its input schema; several are run in order). ")
                  .Append("Do not run any command yourself. The app runs them and sends you their results in the next message. When the work is ")
                  .Append("finished, give an empty tool_calls list.\n\n## Tools\n");
            else
                all.Append("\n\n## Calling tools on this connection\n")
                  .Append("Call the tools below directly, as usual (a tool call with the tool's name and its ")
                  .Append("input): the app runs them and sends you their results in the next message. When the work is finished - nothing more to ")
                  .Append("call - give your final answer through the structured output: `text`, and `tool_calls` empty (you may also list calls there, ")
                  .Append("each {name, input}).\n\n## Tools\n");
            // Every tool is listed with its name, description (empty when absent) and its input
            // schema as compact JSON, "{}" when none is given.
            foreach (var t in tools!)
                all.Append("### ").Append(S(t, "name")).Append('\n').Append(S(t, "description") ?? "")
                   .Append("\nInput schema: ").Append(t?["input_schema"]?.ToJsonString() ?? "{}").Append("\n\n");
        }
        var messages = source["messages"] as JsonArray ?? new JsonArray();
        // Maps each tool_use id in the whole conversation to its tool name, so a result in a later
        // message can be labelled with the tool it answers.
        var names = new Dictionary<string, string>();
        foreach (var msg in messages)
            foreach (var b in msg?["content"] as JsonArray ?? [])
                if (S(b, "type") == "tool_use" && S(b, "id") is { } id) names[id] = S(b, "name") ?? "";
        // Only the latest 90 pictures are sent; each earlier one is named in its place.
        var pictures = messages.Sum(m => (m?["content"] as JsonArray ?? []).Sum(b => IsAttachment(b)
            ? 1
            : S(b, "type") == "tool_result" && b?["content"] is JsonArray inner ? inner.Count(IsAttachment) : 0));
        // For example, 95 attachments across all messages, counting those nested inside tool
        // results, give 5 to skip, and the 5 earliest are replaced by a placeholder line.
        var skip = Math.Max(0, pictures - 90);
        // content is the rendered user message; text gathers plain text between attachments so
        // that text and pictures keep their order.
        var content = new JsonArray();
        var text = new StringBuilder();
        // Turns any pending text into a text block and empties the buffer; it is called before
        // each attachment and once at the end.
        void Flush()
        {
            if (text.Length > 0) { content.Add(new JsonObject { ["type"] = "text", ["text"] = text.ToString() }); text.Clear(); }
        }
        // While skip is positive the attachment becomes a placeholder line in the text, documents
        // included; otherwise the pending text is flushed and the attachment is copied with its
        // type and a clone of its source.
        void Picture(JsonNode b)
        {
            if (skip > 0) { skip--; text.Append("[an earlier picture is left out]\n"); return; }
            Flush();
            content.Add(new JsonObject { ["type"] = S(b, "type"), ["source"] = b["source"]!.DeepClone() });
        }
        foreach (var msg in messages)
        {
            // A string content becomes one text block, an array is taken as its blocks, and
            // anything else yields none.
            var blocks = msg?["content"] is JsonArray ba ? ba.ToList() : msg?["content"] is JsonValue v && v.TryGetValue(out string? t) ? [Text(t)] : [];
            // Earlier assistant turns are rendered as text under a YOU heading. Tool calls appear
            // as a bracketed line with name, id and input JSON, and block types other than text
            // and tool_use, such as thinking or images, leave no trace.
            if (S(msg, "role") == "assistant")
            {
                {
                    text.Append("\n\n### YOU (an earlier turn)\n");
                    foreach (var b in blocks)
                        if (S(b, "type") == "text") text.Append(S(b, "text")).Append('\n');
                        else if (S(b, "type") == "tool_use") text.Append("[you called ").Append(S(b, "name")).Append(' ').Append(S(b, "id")).Append("] ").Append(b?["input"]?.ToJsonString() ?? "{}").Append('\n');
                }
                // Skips the user rendering below, which applies to every non-assistant message.
                continue;
            }
            {
                // A message with any tool_result gets the TOOL RESULTS heading, even if it also
                // carries ordinary text.
                text.Append(blocks.Any(b => S(b, "type") == "tool_result") ? "\n\n### TOOL RESULTS\n" : "\n\n### USER\n");
                foreach (var b in blocks)
                {
                    switch (S(b, "type"))
                    {
                        case "text": text.Append(S(b, "text")).Append('\n'); break;
                        case "image": case "document": Picture(b!); break;
                        case "tool_result":
                        {
                            var id = S(b, "tool_use_id") ?? "";
                            // The label names the tool from the id map, or "a tool" when the id is
                            // unknown, followed by the id, and ends with ERROR only when is_error
                            // is true.
                            text.Append("[result of ").Append(names.TryGetValue(id, out var n) ? n : "a tool").Append(' ').Append(id).Append(b?["is_error"]?.GetValue<bool>() == true ? " - ERROR" : "").Append("]\n");
                            // A string result is appended as is. In an array result, text parts
                            // are appended and attachments go through Picture, so they count
                            // towards the 90-attachment limit like top-level ones.
                            if (b?["content"] is JsonValue sv && sv.TryGetValue(out string? r)) text.Append(r).Append('\n');
                            else if (b?["content"] is JsonArray parts)
                                foreach (var p in parts)
                                    if (S(p, "type") == "text") text.Append(S(p, "text")).Append('\n');
                                    else if (IsAttachment(p)) Picture(p!);
                            break;
                        }
                    }
                }
            }
        }
        // The closing instruction follows tool_choice. "tool" demands exactly the named tool,
        // "any" demands at least one call, any other choice asks for text and calls through the
        // schema, and a turn without tools just answers the latest message.
        text.Append("\n\n### NOW\n").Append(needsTools
            ? S(choice, "type") == "tool" ? $"Answer through the JSON schema. This turn you must call exactly the tool `{S(choice, "name")}`."
            : S(choice, "type") == "any" ? "Answer through the JSON schema. This turn you must call at least one tool."
            : "Answer through the JSON schema: `text`, and `tool_calls` (empty when the work is finished)."
            : "Answer the latest message."
        );
        // The final flush puts the trailing text, including the NOW section, into content, so the
        // rendered message always ends with a text block.
        Flush();
        // Returns the Codex schema when inputs are strings and the Claude Code schema otherwise,
        // or no schema when the turn has no tools.
        return (all.ToString(), content, needsTools ? inputAsString ? CodexToolSchema : CliToolSchema : null);
    }

    // ---- Codex -------------------------------------------------------------------------------------------------------
    //
    // Codex takes the tool calls as text too, each input as a JSON string; its strict output schema wants
    // `additionalProperties: false` in every object.

    /// <summary>Tool calls come back as text, each input as a JSON string.</summary>
    private const string CodexToolSchema =
        /*lang=json,strict*/ """{"type":"object","properties":{"text":{"type":"string"},"tool_calls":{"type":"array","items":{"type":"object","properties":{"name":{"type":"string"},"input_json":{"type":"string"}},"required":["name","input_json"],"additionalProperties":false}}},"required":["text","tool_calls"],"additionalProperties":false}""";

    /// <summary>Tool calls come back in the structured output, each input as an object.</summary>
    private const string CliToolSchema =
        /*lang=json,strict*/ """{"type":"object","properties":{"text":{"type":"string"},"tool_calls":{"type":"array","items":{"type":"object","properties":{"name":{"type":"string"},"input":{"type":"object"}},"required":["name","input"]}}},"required":["text","tool_calls"]}""";

    /// <summary>
    /// Runs one answer through codex exec. It writes the rendered prompt to standard input, stores
    /// pictures and the output schema as files in a per-call folder, and forwards reasoning and
    /// progress while reading the JSON event lines; CodexParse builds the message.
    /// </summary>
    private async Task<Message> CodexCreateAsync(JsonObject source, ModelInfo model, string effort, bool withTools, LiveAnswer? live, Action<string>? onText, Action<string>? onThinking, CancellationToken ct)
    {
        // The missing kind lets CliStandsDown put Codex on standby and fall back to an API key
        // when one exists.
        var exe = CliModels.CodexExe() ?? throw new CliUnavailableException("missing", "Codex is not installed.");
        var (system, history, schema) = CliRender(source, withTools, inputAsString: true);
        // A fresh folder per call, named with 8 random hex characters, so concurrent runs never
        // share picture or schema files; the finally clause removes it whatever the outcome.
        var dir = Path.Combine(Path.GetTempPath(), "SydaVik-cli", "codex-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            // The prompt is the system text, a blank line, and then the rendered history in order.
            var prompt = new StringBuilder(system).Append("\n\n");
            // Asks for JSON event output, no git repository check, an ephemeral run, a read-only
            // sandbox and the model's API id.
            var args = new List<string> { "exec", "--json", "--skip-git-repo-check", "--ephemeral", "--ignore-rules", "-s", "read-only", "-m", model.ApiId };
            // Unlike the Claude Code path, the model's Effort flag is not consulted here; "max" is
            // sent as "xhigh", the other four names unchanged, and any other value is left out.
            if (effort is "low" or "medium" or "high" or "xhigh" or "max") { args.Add("-c"); args.Add("model_reasoning_effort=" + (effort == "max" ? "xhigh" : effort)); }
            // Numbers the pictures from 1, so the prompt placeholders and the file names line up.
            var pictures = 0;
            foreach (var b in history)
                if (S(b, "type") == "text") prompt.Append(S(b, "text"));
                else if (S(b, "type") == "image" && S(b?["source"], "data") is { } data)
                {
                    // The extension is .jpg for any media type containing "jpeg" and .png for
                    // everything else, a missing type included.
                    var ext = (S(b?["source"], "media_type") ?? "image/png").Contains("jpeg") ? ".jpg" : ".png";
                    var file = Path.Combine(dir, $"picture{++pictures}{ext}");
                    // The base64 data is decoded to the file; invalid base64 throws
                    // FormatException out of the call, and the folder is still deleted.
                    File.WriteAllBytes(file, Convert.FromBase64String(data));
                    // Each picture is passed with its own -i argument, in the same order as its
                    // placeholder in the prompt.
                    args.Add("-i"); args.Add(file);
                    // The prompt marks where the picture stood, for example "[picture 2]" for the
                    // second one.
                    prompt.Append($"[picture {pictures}]\n");
                }
                else prompt.Append("[a document is left out]\n");
            if (schema != null)
            {
                // The schema goes into the per-call folder, so it is removed together with the
                // pictures.
                var schemaFile = Path.Combine(dir, "answer-schema.json");
                File.WriteAllText(schemaFile, schema, new UTF8Encoding(false));
                args.Add("--output-schema"); args.Add(schemaFile);
            }
            args.Add("-C"); args.Add(dir); args.Add("-");   // the prompt arrives on standard input, which lets `-i` say more than one picture

            // When the turn carries the tools, its answer goes to the schema and the final `agent_message` is
            // JSON rather than what is said, so it is not passed on as text.
            var written = 0;
            // The environment is left empty and the run uses the per-call folder as its working
            // directory.
            var run = await CliRunner(exe, args, prompt.ToString(), new Dictionary<string, string>(), dir, line =>
            {
                try
                {
                    var node = JsonNode.Parse(line);
                    var item = node?["item"];
                    // Reasoning items are forwarded on both update and completion events, so the
                    // same reasoning text can reach the thinking callbacks more than once.
                    if (S(node, "type") is "item.completed" or "item.updated" && S(item, "type") == "reasoning" && S(item, "text") is { Length: > 0 } t)
                    { onThinking?.Invoke(t); live?.Thinking?.Invoke(t); }
                    else if (S(node, "type") == "item.completed" && S(item, "type") == "agent_message" && S(item, "text") is { Length: > 0 } said)
                    {
                        if (schema == null) onText?.Invoke(said);
                        live?.Writing?.Invoke(written += said.Length);
                    }
                }
                catch { }
            }, ct);
            // Tool names are passed only when a schema was used, which tells CodexParse to read
            // the answer as JSON.
            return CodexParse(run, model, schema != null ? ToolNames(source) : null);
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch { } }
    }

    /// <summary>`codex exec --json` turned into the message the rest of the app reads. When the turn carried tools the
    /// tool calls take the text's place; `tools` null means the turn had none and the text is the answer.</summary>
    public static Message CodexParse(CliRun run, ModelInfo model, HashSet<string>? tools)
    {
        // Case-insensitive pattern test used to classify the error text below.
        static bool Matches(string n, string pattern) => Regex.IsMatch(n, pattern, RegexOptions.IgnoreCase);
        // answer stays null until an agent message completes, and that is what separates a failed
        // run from an empty answer.
        string? answer = null, problem = null, sessionId = null;
        JsonNode? usage = null;
        foreach (var line in run.Lines)
        {
            JsonNode? obj;
            try { obj = JsonNode.Parse(line); }
            catch { continue; }
            switch (S(obj, "type"))
            {
                // The thread id later becomes the message id, so one Codex thread keeps one id.
                case "thread.started": sessionId = S(obj, "thread_id"); break;
                case "item.completed" when S(obj?["item"], "type") == "agent_message":
                    // Each completed agent message overwrites the last, so the final one is the
                    // answer.
                    answer = S(obj!["item"], "text"); break;
                case "turn.completed": usage = obj!["usage"]; break;
                // A failed turn gives its error message, or the whole error object as JSON when
                // the message is missing, and replaces any earlier problem.
                case "turn.failed": problem = S(obj!["error"], "message") ?? obj?["error"]?.ToJsonString();
                    break;
                // A bare error event is kept only when no problem is recorded yet.
                case "error": problem ??= S(obj, "message"); break;
            }
        }
        if (answer == null)
        {
            // Standard error is used only when the event stream reported no problem.
            var err = (problem ?? run.Error ?? "").Trim();
            // Sign-in words or a 401 make this a sign-in case, which puts Codex on standby rather
            // than failing outright.
            if (Matches(err, "log ?in|authenticat|sign ?in|unauthori[sz]ed|401"))
                throw new CliUnavailableException("sign-in", "Codex needs you to sign in again: run codex login in a terminal.");
            // Usage and rate limit wording or 429 give a rate limit with at most 160 characters of
            // the message; anything else is a plain failure quoting the exit code and at most 240
            // characters.
            if (Matches(err, "usage limit|rate limit|limit reached|quota|429|try again at"))
                throw new CliUnavailableException("rate limit", "Codex reached its subscription limit: " + (err.Length > 160 ? err[..160] : err));
            throw new InvalidOperationException($"Codex ended without an answer (exit {run.Exit}){(err.Length > 0 ? ": " + (err.Length > 240 ? err[..240] : err) : "")}.");
        }
        // Cached tokens are part of input_tokens here. For example, 1000 input with 600 cached is
        // reported below as 400 input plus 600 cache reads.
        var cached = N(usage, "cached_input_tokens");
        var blocks = new JsonArray();
        if (tools != null)
        {
            JsonObject? o = null;
            // An answer that is not a JSON object makes o null, and the next line turns that into
            // an error, so a tool turn never falls back to plain text.
            try { o = JsonNode.Parse(answer) as JsonObject; } catch { }
            if (o == null) throw new InvalidOperationException("Codex did not answer in the tool format.");
            if (S(o, "text") is { Length: > 0 } say) blocks.Add(Text(say));
            foreach (var c in o["tool_calls"] as JsonArray ?? [])
            {
                var name = S(c, "name");
                if (name == null) continue;
                // An unknown tool name becomes an explanatory text block instead of a call, so the
                // conversation shows what was asked for.
                if (!tools.Contains(name)) { blocks.Add(Text("(asked for a tool that does not exist: " + name + ")")); continue; }
                JsonNode input;
                // A missing input_json counts as "{}". Input that parses to something other than
                // an object, such as "[1]", makes Tool throw a malformed call error.
                try { input = JsonNode.Parse(S(c, "input_json") ?? "{}") ?? new JsonObject(); }
                catch { blocks.Add(Text($"(the input for {name} was not JSON)")); continue; }
                blocks.Add(Tool("cli_" + Guid.NewGuid().ToString("N")[..16], name, input));
            }
        }
        else if (answer.Length > 0)
            blocks.Add(Text(answer));
        // Content is never empty; an answer with nothing in it becomes one empty text block.
        if (blocks.Count == 0) blocks.Add(Text(""));
        // The stop reason is tool_use as soon as any call survived the checks, and end_turn
        // otherwise.
        var answerStopped = blocks.Any(b => S(b, "type") == "tool_use") ? "tool_use" : "end_turn";
        // The cli_ prefix on the id is what ViaSubscription looks for; cache writes are always 0
        // on this path.
        return JsonSerializer.Deserialize<Message>(new JsonObject {
            ["id"] = "cli_" + (sessionId ?? Guid.NewGuid().ToString("N")), ["type"] = "message", ["role"] = "assistant", ["model"] = model.Id,
            ["content"] = blocks, ["stop_reason"] = answerStopped, ["stop_sequence"] = null,
            ["usage"] = UsageJson(Math.Max(0, N(usage, "input_tokens") - cached), N(usage, "output_tokens"), cached, 0),
        })!;
    }

    /// <summary>`claude -p` turned into the <see cref="Message"/> the rest of the app reads. When the turn
    /// carried tools and the result parses, the answer is in the declared structure and the tool calls are
    /// read back into <c>tool_use</c> blocks; <c>null</c> means the turn had no tools and the reply is the answer.</summary>
    public static Message CliParse(CliRun run, ModelInfo model, HashSet<string>? tools)
    {
        // The local name Regex hides the class of the same name, which is why the class is fully
        // qualified inside it.
        static bool Regex(string s, string pattern) => System.Text.RegularExpressions.Regex.IsMatch(s, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Of all lines that parse as an object of type result, the last one wins; the substring
        // test avoids parsing every streamed line.
        JsonNode? result = null;
        foreach (var line in run.Lines)
            if (line.Contains("\"result\"", StringComparison.Ordinal))
                try { if (JsonNode.Parse(line) is JsonObject o && S(o, "type") == "result") result = o; } catch { }
        // Without a result event only standard error can explain the failure: sign-in wording
        // makes it a sign-in case, and everything else is a plain failure with up to 200
        // characters.
        if (result == null)
        {
            var err = (run.Error ?? "").Trim();
            if (Regex(err, "log ?in|authenticat|sign ?in"))
                throw new CliUnavailableException("sign-in", "Claude Code needs you to sign in again: run claude in a terminal and sign in.");
            throw new InvalidOperationException($"Claude Code ended without an answer (exit {run.Exit}){(err.Length > 0 ? ": " + (err.Length > 200 ? err[..200] : err) : "")}.");
        }
        // The result text doubles as the error text when is_error is set and as the answer
        // otherwise.
        var text = S(result, "result") ?? "";
        // The API error status counts only when it is an integer value; otherwise it is 0 and only
        // the text patterns can classify the error.
        var status = result["api_error_status"] is JsonValue sv && sv.TryGetValue(out int st) ? st : 0;
        if (result["is_error"]?.GetValue<bool>() == true)
        {
            // HTTP 401 or sign-in wording makes this a sign-in case, which lets the caller stand
            // the CLI down.
            if (status == 401 || Regex(text, "authenticat|log ?in|sign ?in|oauth"))
                throw new CliUnavailableException("sign-in", "Claude Code needs you to sign in again: run claude in a terminal and sign in.");
            // HTTP 429 or limit and reset wording, such as "resets in", makes it a rate limit
            // quoting at most 160 characters.
            if (status == 429 || Regex(text, "usage limit|rate limit|limit reached|quota|resets? (at|in)\\b|limit.{0,40}reset"))
                throw new CliUnavailableException("rate limit", "Claude Code reached its subscription limit: " + (text.Length > 160 ? text[..160] : text));
            throw new InvalidOperationException("Claude Code: " + (text.Length > 240 ? text[..240] : text));
        }
        // All four token counts come from the result's usage and default to 0 when absent.
        var (cached, written, input, output) = ((long)N(result["usage"], "cache_read_input_tokens"), (long)N(result["usage"], "cache_creation_input_tokens"), (long)N(result["usage"], "input_tokens"), (long)N(result["usage"], "output_tokens"));
        var blocks = new JsonArray();
        if (tools != null)
        {
            // The structured_output field is preferred; the result text is parsed as JSON only
            // when that field is not an object.
            var o = result["structured_output"] as JsonObject;
            if (o == null) try { o = JsonNode.Parse(text) as JsonObject; } catch { }
            if (o == null) throw new InvalidOperationException("Claude Code did not answer in the tool format.");
            if (S(o, "text") is { Length: > 0 } say) blocks.Add(Text(say));
            // Calls to offered tools become tool_use blocks with their input cloned as is, without
            // Coerce. Unknown names become a text note, and calls without a name are dropped.
            foreach (var c in o["tool_calls"] as JsonArray ?? [])
                if (S(c, "name") is { } n && tools.Contains(n))
                    blocks.Add(Tool("cli_" + Guid.NewGuid().ToString("N")[..16], n, c?["input"]?.DeepClone() ?? new JsonObject()));
                else if (S(c, "name") is { } miss)
                    blocks.Add(Text("(asked for a tool that does not exist: " + miss + ")"));
        }
        else if (text.Length > 0)
            blocks.Add(Text(text));
        // An answer with neither text nor calls still carries one empty text block.
        if (blocks.Count == 0) blocks.Add(Text(""));
        // The session id, when present, becomes the message id after the cli_ prefix.
        return JsonSerializer.Deserialize<Message>(new JsonObject
        {
            ["id"] = "cli_" + (S(result, "session_id") ?? Guid.NewGuid().ToString("N")), ["type"] = "message", ["role"] = "assistant", ["model"] = model.Id,
            ["content"] = blocks, ["stop_reason"] = blocks.Any(b => S(b, "type") == "tool_use") ? "tool_use" : "end_turn", ["stop_sequence"] = null,
            ["usage"] = UsageJson(input, output, cached, written),
        })!;
    }

    /// <summary>Which tool names the turn offered.</summary>
    private static HashSet<string> ToolNames(JsonObject source) => [.. (source["tools"] as JsonArray)?.Select(t => S(t, "name")).OfType<string>() ?? []];

    /// <summary>Gives values that came back as text the shape the tool declared - an array or an object where that is what the schema asks for.</summary>
    public static JsonNode Coerce(JsonNode input, JsonObject source, string tool)
    {
        // Only object inputs are reshaped; anything else is returned untouched.
        if (input is not JsonObject o) return input;
        // The tool is found by name in the request; without a declared properties object the input
        // stays as it came.
        if ((source["tools"] as JsonArray)?.FirstOrDefault(t => S(t, "name") == tool)?["input_schema"]?["properties"] is not JsonObject props) return input;
        // The keys are copied to a list first, because values are replaced while iterating.
        foreach (var key in o.Select(kv => kv.Key).ToList())
        {
            // Only string values are candidates; values that already have another kind are left
            // alone.
            if (o[key] is not JsonValue jv || !jv.TryGetValue(out string? s)) continue;
            if (props[key] is not JsonObject p) continue;
            var declaredType = S(p, "type");
            // A property declared as string, or with no type at all, keeps its text.
            if (declaredType is "string" or null) continue;
            try
            {
                // For example, "[1,2]" for a property declared as array becomes a real array,
                // "abc" fails to parse and stays a string, and "5" for a boolean property does not
                // match and stays text.
                var parsed = JsonNode.Parse(s);
                var ok = declaredType switch
                {
                    "array" => parsed?.GetValueKind() == JsonValueKind.Array,
                    "object" => parsed?.GetValueKind() == JsonValueKind.Object,
                    "number" or "integer" => parsed?.GetValueKind() == JsonValueKind.Number,
                    "boolean" => parsed?.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
                    _ => false,
                };
                // The value is replaced only when the parsed kind matches the declared type; an
                // unknown declared type never matches.
                if (ok) o[key] = parsed;
            }
            catch { }
        }
        // Returns the same object, changed in place.
        return o;
    }

    /// <summary>Runs the CLI and returns its output lines. The prompt arrives on standard input and the lines go back one by one,
    /// so a long answer is read as it comes rather than when it is over; <paramref name="onLine"/> sees them on the way.
    /// <paramref name="env"/> lands in the child's environment over the rest of it, and <paramref name="stdin"/> is what the
    /// process is given on its standard input.</summary>
    private static async Task<CliRun> RunCliAsync(string exe, IReadOnlyList<string> args, string stdin, IDictionary<string, string> env, string dir, Action<string>? onLine, CancellationToken ct)
    {
        // UTF-8 is used both ways, with standard input written without a byte order mark; no shell
        // is involved, no window opens, and the child runs in the given folder.
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false) };
        // ArgumentList passes each argument as one unit, so an empty string or a JSON schema with
        // spaces and quotes arrives intact.
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Caller entries override whatever the child would inherit from this process.
        foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        // Strip env vars this process may have so they can't leak into the child
        // subscription process, which must stay on its own sign-in.
        psi.Environment.Remove("ANTHROPIC_API_KEY");
        // These removals come after the caller's entries, so even a caller-supplied key under
        // either name never reaches the child.
        psi.Environment.Remove("ANTHROPIC_BASE_URL");
        // A null process counts as a missing CLI, so the caller can stand it down.
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new CliUnavailableException("missing", "Claude Code could not be started.");
        // Cancellation kills the whole process tree; once it has exited the reading loop below
        // ends on its own, and disposing the registration stops later cancellations from touching
        // it.
        using var stop = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });
        var lines = new List<string>();
        // Standard error is drained concurrently from the start, so a full error pipe cannot stall
        // the child while standard output is read.
        var left = p.StandardError.ReadToEndAsync(CancellationToken.None);
        await p.StandardInput.WriteAsync(stdin);
        // Closing standard input marks the end of the prompt; it must happen before reading, or a
        // child that waits for the end of input would never produce output.
        p.StandardInput.Close();
        // Reading ignores the token, so lines already produced after a kill are still collected
        // and handed to onLine.
        while (await p.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line) { lines.Add(line); onLine?.Invoke(line); }
        await p.WaitForExitAsync(CancellationToken.None);
        // A cancelled run throws only after every line was read and the process has exited.
        ct.ThrowIfCancellationRequested();
        // The exit code, all lines and the whole of standard error are returned together.
        return new CliRun(p.ExitCode, lines, await left);
    }

    /// <summary>
    /// Images and documents both count as attachments for the picture limit and the tool result
    /// handling.
    /// </summary>
    private static bool IsAttachment(JsonNode? b) { var x = S(b, "type"); return x is "image" or "document"; }

    /// <summary>Sends a request, retrying once after a short pause when the connection fails fast on the first attempt.</summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, string provider, HttpCompletionOption option, CancellationToken ct)
    {
        // The loop allows a second attempt only after a fast first failure, so there are at most
        // two sends.
        for (var attempt = 0; ; attempt++)
        {
            var started = System.Diagnostics.Stopwatch.StartNew();
            // A fresh request is built for each attempt, since a request message cannot be sent
            // twice.
            using var req = make();
            try
            {
                // Error status codes come back as ordinary responses; callers check the status
                // themselves.
                return await _http.SendAsync(req, option, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && TransportFailure(ex))
            {
                // For example, a refused connection after 200 ms waits RetryDelay and tries again,
                // while a failure after 8 seconds, or any second failure, is thrown at once.
                if (attempt == 0 && started.Elapsed < FastFailure)
                {
                    await Task.Delay(RetryDelay, ct);
                    continue;
                }
                // A connection failure is reported as a provider limit carrying the original
                // exception.
                throw ProviderLimitException.Connection(provider, ex);
            }
        }
    }

    /// <summary>Reads an OpenAI response stream to its end and returns the final response object, telling
    /// <paramref name="live"/> about the reasoning summary and the characters written on the way.</summary>
    private static async Task<string> FinalResponseAsync(HttpResponseMessage res, CancellationToken ct, LiveAnswer? live = null)
    {
        // Reads server-sent events line by line, as they arrive.
        using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var written = 0;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Only data lines carry events; event names, comments and blank lines are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            // Empty payloads and the [DONE] marker are skipped, and so is any line that is not
            // JSON.
            if (data.Length == 0 || data == "[DONE]") continue;
            JsonNode? evt;
            try { evt = JsonNode.Parse(data); }
            catch { continue; }
            var type = S(evt, "type");
            // Reasoning summary deltas go to the thinking callback; output text and function
            // argument deltas advance one running character count.
            if (live != null && S(evt, "delta") is { Length: > 0 } delta)
            {
                if (type == "response.reasoning_summary_text.delta") live.Thinking?.Invoke(delta);
                else if (type is "response.output_text.delta" or "response.function_call_arguments.delta") live.Writing?.Invoke(written += delta.Length);
            }
            // Both completed and incomplete responses end the stream; CreateCoreAsync later maps
            // incomplete to max_tokens.
            if (type is "response.completed" or "response.incomplete" && evt!["response"] is { } response)
                return response.ToJsonString();
            if (type is "response.failed" or "error")
            {
                // The error detail is taken from the response's error, else the event's error,
                // else the whole event.
                var problem = (evt!["response"]?["error"] ?? evt["error"] ?? evt)?.ToJsonString() ?? "";
                // Passing 529 when the text says overloaded lets KindOf classify it as overload;
                // otherwise the kind rests on the text alone.
                var kind = ProviderLimitException.KindOf(problem.Contains("overloaded") ? 529 : 0, problem);
                if (kind != null) throw new ProviderLimitException("openai", kind, "openai API: " + kind + ".");
                throw new InvalidOperationException("openai API: the answer failed while it was being written. Retry later.");
            }
        }
        // A stream that ends without a final event is an IO failure, which TransportFailure counts
        // as a connection problem.
        throw new IOException("the answer stream ended before it was complete");
    }

    /// <summary>Whether a failure is the connection's own rather than an answer from the provider.</summary>
    private static bool TransportFailure(Exception ex) =>
        ex is not (OperationCanceledException or CreditExhaustedException or RaveBusyException or ProviderLimitException)
        && Inner<CreditExhaustedException>(ex) == null && Inner<RaveBusyException>(ex) == null
        && (Inner<HttpRequestException>(ex) is { StatusCode: null } || Inner<IOException>(ex) != null || Inner<System.Net.Sockets.SocketException>(ex) != null);

    /// <summary>
    /// Walks the InnerException chain starting with the exception itself and returns the first one
    /// of type T, or null.
    /// </summary>
    private static T? Inner<T>(Exception ex) where T : Exception
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is T found) return found;
        return null;
    }

    /// <summary>
    /// Public entry for one full answer; a provider limit is replaced by its explained form when
    /// CliExplained gives one.
    /// </summary>
    public async Task<Message> CreateAsync(MessageCreateParams request, CancellationToken ct, string effort = "medium", object? historyIdentity = null, LiveAnswer? live = null)
    {
        try
        {
            // History identity and live callbacks go through unchanged.
            return await CreateCoreAsync(request, ct, effort, historyIdentity, live);
        }
        catch (ProviderLimitException ex) when (CliExplained(ex) is { } named)
        {
            // The relabelled limit replaces the original; limits that get no explanation pass on
            // untouched.
            throw named;
        }
    }

    /// <summary>One answer from the model's provider: its CLI when one is set up, else its API. OpenAI and Gemini go
    /// in their native shape; their own output items are kept per <paramref name="historyIdentity"/> and sent back
    /// with the turn they answered.</summary>
    private async Task<Message> CreateCoreAsync(MessageCreateParams request, CancellationToken ct, string effort, object? historyIdentity, LiveAnswer? live)
    {
        // The SDK request's raw body becomes a mutable JSON object that every path below reads or
        // copies.
        var source = JsonSerializer.SerializeToNode(request.RawBodyData)!.AsObject();
        // The model id decides the provider, the API id and whether effort applies.
        var model = Models.Get(source["model"]!.GetValue<string>());
        // The CLI is tried first and gets tools only when the request has at least one. When the
        // CLI is unavailable it is stood down and the call continues here only if a key exists.
        if (_cli(model.Provider))
        {
            try { return await CliCreateAsync(source, model, effort, source["tools"] is JsonArray { Count: > 0 }, live, null, null, ct); }
            catch (CliUnavailableException ex) { CliStandsDown(model.Provider, ex); }
        }
        // In CLI-only mode this throws for Anthropic and OpenAI before any HTTP call.
        var key = RequireKey(model.Provider);
        // Direct Anthropic calls are streamed; with a base address, such as the gateway, Anthropic
        // takes the plain post below instead.
        if (model.Provider == "anthropic" && _baseUrl == null) return await AnthropicStreamedAsync(source, model, key, live, ct);
        // Without an identity a throwaway history is used, so nothing is replayed or kept.
        var history = historyIdentity == null ? new NativeHistory() : _histories.GetValue(historyIdentity, _ => new NativeHistory());
        // A model change clears the saved turns, so output items from one model are never replayed
        // to another.
        if (history.Model != model.Id) { history.Turns.Clear(); history.Model = model.Id; }
        // The index the new answer will take in the messages; for example, with user, assistant,
        // user the answer is stored at index 3, where it will sit on the next call.
        var turn = source["messages"]!.AsArray().Count;
        // Every provider other than Anthropic and OpenAI is treated as Gemini and addressed by the
        // model's API id in the path.
        var (path, body) = model.Provider switch
        {
            "anthropic" => ("/v1/messages", (JsonObject)source.DeepClone()),
            "openai" => ("/v1/responses", OpenAiRequest(source, model, history, effort)),
            _ => ($"/v1beta/models/{model.ApiId}:generateContent", GeminiRequest(source, model, history, effort)),
        };
        // The Anthropic body is the request itself with only the model name replaced.
        if (model.Provider == "anthropic") body["model"] = model.ApiId;
        // OpenAI is always streamed, so a long answer keeps the connection active and live
        // progress can be reported.
        if (model.Provider == "openai") body["stream"] = true;
        // The base address function wins; otherwise OpenAI and Gemini get their public hosts,
        // which is enough because direct Anthropic calls returned earlier.
        var url = (_baseUrl?.Invoke(model.Provider) ?? (model.Provider == "openai" ? "https://api.openai.com" : "https://generativelanguage.googleapis.com")).TrimEnd('/') + path;
        using var res = await SendAsync(() =>
        {
            // Built inside the factory so a retry in SendAsync gets a fresh request.
            var r = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
            // Each provider gets its own key header: x-api-key with a version header for
            // Anthropic, a bearer token for OpenAI and x-goog-api-key for Gemini.
            if (model.Provider == "anthropic") { r.Headers.Add("x-api-key", key); r.Headers.Add("anthropic-version", "2023-06-01"); }
            else if (model.Provider == "openai") r.Headers.Authorization = new("Bearer", key);
            else r.Headers.Add("x-goog-api-key", key);
            return r;
        }, model.Provider, HttpCompletionOption.ResponseHeadersRead, ct);
        // A failed status becomes a provider limit when KindOf recognises one, and an error
        // quoting the provider's own message otherwise.
        if (!res.IsSuccessStatusCode)
        {
            var error = await res.Content.ReadAsStringAsync(ct);
            var kind = ProviderLimitException.KindOf((int)res.StatusCode, error);
            if (kind != null) throw new ProviderLimitException(model.Provider, kind, $"{model.Provider} API returned HTTP {(int)res.StatusCode} ({kind}).");
            throw new InvalidOperationException($"{model.Provider} API returned HTTP {(int)res.StatusCode}{ErrorMessage(error)}.");
        }
        // An Anthropic answer through a base address already has the SDK shape and is deserialized
        // directly.
        if (model.Provider == "anthropic") return JsonSerializer.Deserialize<Message>(await res.Content.ReadAsStringAsync(ct))!;
        // OpenAI's final response comes out of its event stream; Gemini answers with one JSON
        // body.
        var answer = JsonNode.Parse(model.Provider == "openai" ? await FinalResponseAsync(res, ct, live) : await res.Content.ReadAsStringAsync(ct))!;
        var content = new JsonArray();
        JsonArray output;
        JsonObject usage;
        var stop = "end_turn";
        if (model.Provider == "openai")
        {
            // The whole output array is kept for replay, reasoning items included, even though
            // only calls and text become content.
            output = answer["output"] as JsonArray ?? [];
            foreach (var item in output)
                if (S(item, "type") == "function_call") content.Add(Tool(S(item, "call_id")!, S(item, "name")!, JsonNode.Parse(S(item, "arguments") ?? "{}")!));
                else if (S(item, "type") == "message")
                    foreach (var part in item!["content"] as JsonArray ?? []) if (S(part, "type") == "output_text") content.Add(Text(S(part, "text") ?? ""));
            // Cached tokens are part of OpenAI's input count and are split out so they are not
            // counted twice.
            var cached = N(answer["usage"]?["input_tokens_details"], "cached_tokens");
            usage = UsageJson(Math.Max(0, N(answer["usage"], "input_tokens") - cached), N(answer["usage"], "output_tokens"), cached, 0);
            // An incomplete response counts as cut off by the token limit.
            if (S(answer, "status") == "incomplete") stop = "max_tokens";
        }
        else
        {
            // Only the first candidate is read; its content, cloned, is what replay sends back.
            var candidate = answer["candidates"]?[0];
            output = candidate?["content"] is { } said ? [said.DeepClone()] : [];
            foreach (var part in candidate?["content"]?["parts"] as JsonArray ?? [])
                if (part?["functionCall"] is { } call) content.Add(Tool(S(call, "id") ?? "call_" + Guid.NewGuid().ToString("N")[..16], S(call, "name")!, call["args"]?.DeepClone() ?? new JsonObject()));
                else if (part?["thought"]?.GetValue<bool>() == true) live?.Thinking?.Invoke(S(part, "text") ?? "");
                else if (S(part, "text") is { } t) content.Add(Text(t));
            var meta = answer["usageMetadata"];
            var cached = N(meta, "cachedContentTokenCount");
            // Reported output counts both the answer and the thought tokens.
            usage = UsageJson(Math.Max(0, N(meta, "promptTokenCount") - cached), N(meta, "candidatesTokenCount") + N(meta, "thoughtsTokenCount"), cached, 0);
            // MAX_TOKENS as finish reason becomes max_tokens.
            if (S(candidate, "finishReason") == "MAX_TOKENS") stop = "max_tokens";
        }
        // Any tool call makes the stop reason tool_use, overriding a max_tokens set above.
        if (content.Any(b => S(b, "type") == "tool_use")) stop = "tool_use";
        // Content is never empty, so the SDK message always has a block.
        if (content.Count == 0) content.Add(Text(""));
        // The fingerprint is of the content handed back, so the next call recognises the turn when
        // the caller sends it back unchanged.
        history.Turns[turn] = (Fingerprint(content), output);
        return JsonSerializer.Deserialize<Message>(new JsonObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = model.Id,
            ["content"] = content, ["stop_reason"] = stop, ["stop_sequence"] = null, ["usage"] = usage,
        })!;
    }

    /// <summary>A limit that came out of CLI standby says so, and carries the reason standby was out all the same: what the person
    /// sees then says which path gave up and what the other was told, instead of the bare limit message that could have been either.
    /// An explicit CLI reason passed down in ProviderClient's constructor is the caller's own answer and is not relabelled.</summary>
    private ProviderLimitException? CliExplained(ProviderLimitException limit)
    {
        // A message that already says the CLI was not used is not explained a second time.
        if (_cliDefault && !limit.Message.Contains("was not used", StringComparison.Ordinal) && CliModels.BrokenFor(limit.Provider) is { } broken)
            return new ProviderLimitException(limit.Provider, limit.Kind,
                $"{limit.Message} ({CliModels.Name(limit.Provider)} was not used for this call: {broken.TrimEnd('.')}. It is tried again within {CliModels.Pause.TotalMinutes:0} minutes.)");
        // No standby reason, an explicit CLI function, or an already explained message all leave
        // the limit as it is.
        return null;
    }

    /// <summary>
    /// Called when a CLI cannot answer; it decides whether the call goes on with an API key or
    /// stops here.
    /// </summary>
    private void CliStandsDown(string provider, CliUnavailableException ex)
    {
        // Records the standby with the CLI's reason, which CliExplained and RequireKey later
        // quote.
        CliModels.StandDown(provider, ex.Message);
        // Explicit key means "use my key", so if there is one, proceed natively for this call and keep standby out
        // until it comes back; with no key there is nothing native to fall back to but the same limit itself.
        var key = _key(provider);
        // Without a key the CLI's own reason is raised as a limit with its kind; with a key the
        // method returns and the caller continues to the API.
        if (string.IsNullOrEmpty(key))
            throw new ProviderLimitException(provider, ex.Kind, ex.Message);
    }

    /// <summary>Whether this run answers through the subscription CLIs only and never falls back to an API key.</summary>
    internal static bool CliOnly => Environment.GetEnvironmentVariable("SYDAVIK_CLI_ONLY") == "1";

    /// <summary>
    /// Returns the provider's key or throws, before any HTTP request is built.
    /// </summary>
    private string RequireKey(string provider)
    {
        // CLI-only mode covers Anthropic and OpenAI; Gemini still needs and uses its key.
        if (CliOnly && provider is "anthropic" or "openai")
            throw new ProviderLimitException(provider, "cli-only", $"{CliModels.Name(provider)} could not answer ({CliModels.BrokenFor(provider) ?? "not available"}) and this run does not use the API key (SYDAVIK_CLI_ONLY).");
        var key = _key(provider);
        // A missing key is a configuration error, not a provider limit.
        if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("No " + provider + " API key configured. Open Settings and add that provider's key.");
        return key;
    }

    /// <summary>Whether an API refusal is about the thinking blocks the body carries.</summary>
    internal static bool ThinkingRejected(string error) =>
        error.Contains("`thinking` block", StringComparison.Ordinal) ||
        error.Contains("bound to a different conversation", StringComparison.OrdinalIgnoreCase) ||
        error.Contains("prefix_mismatch", StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops every thinking block from the body's messages, returning whether there was one to drop.</summary>
    internal static bool StripThinkingJson(JsonObject body)
    {
        // Reports whether anything was removed, so the caller resends only when the body actually
        // changed.
        var stripped = false;
        // A body without a messages array has nothing to strip.
        if (body["messages"] is not JsonArray messages) return false;
        foreach (var message in messages.OfType<JsonObject>())
            if (message["content"] is JsonArray blocks)
                for (int i = blocks.Count - 1; i >= 0; i--)
                    if (blocks[i] is JsonObject block && S(block, "type") is "thinking" or "redacted_thinking")
                    {
                        blocks.RemoveAt(i);
                        stripped = true;
                    }
        return stripped;
    }

    /// <summary>The provider's own reason for refusing, taken out of its error envelope.</summary>
    internal static string ErrorMessage(string error)
    {
        // Any parse failure or missing field yields an empty string, so callers can always append
        // the result.
        try
        {
            var message = JsonNode.Parse(error)?["error"]?["message"]?.GetValue<string>();
            // For example, a 300-character message gives ": " followed by the first 240 characters
            // and an ellipsis.
            return string.IsNullOrWhiteSpace(message) ? "" : ": " + (message.Length > 240 ? message[..240] + "…" : message);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Sends the request to the Anthropic API with streaming and rebuilds the message from the
    /// events. It retries transient status codes, resends once without thinking blocks when those
    /// are refused, and otherwise maps failures to limits or errors.
    /// </summary>
    private async Task<Message> AnthropicStreamedAsync(JsonObject source, ModelInfo model, string key, LiveAnswer? live, CancellationToken ct)
    {
        // The copy keeps the caller's request untouched when thinking blocks are stripped below.
        var body = (JsonObject)source.DeepClone();
        body["model"] = model.ApiId;
        body["stream"] = true;
        // The serialized body is reused across retries and rebuilt only after stripping.
        var payload = body.ToJsonString();
        // The base address comes from the environment, not from _baseUrl, which is null on this
        // path.
        var url = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/') ?? "https://api.anthropic.com") + "/v1/messages";
        var strippedThinking = false;
        HttpResponseMessage res;
        // attempt counts every send, including the one after stripping thinking blocks.
        for (int attempt = 0; ; attempt++)
        {
            res = await SendAsync(() =>
            {
                var r = new HttpRequestMessage(HttpMethod.Post, url);
                r.Headers.Add("x-api-key", key);
                r.Headers.Add("anthropic-version", "2023-06-01");
                r.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                return r;
            }, "anthropic", HttpCompletionOption.ResponseHeadersRead, ct);
            // A successful response leaves the loop undisposed; the using block below owns it.
            if (res.IsSuccessStatusCode) break;
            var code = (int)res.StatusCode;
            // The error body is read before disposing, since classification and the message need
            // it.
            var error = await res.Content.ReadAsStringAsync(ct);
            res.Dispose();
            // Status 408, 409, 429 and any 5xx get up to two retries, after 1 and then 2 seconds
            // with the default RetryDelay; the third failure falls through to classification.
            if (attempt < 2 && (code is 408 or 409 or 429 or >= 500))
            {
                await Task.Delay(RetryDelay * (attempt + 1), ct);
                continue;
            }
            // When the refusal is about thinking blocks this body carries, they are dropped and the request goes out once more.
            if (code == 400 && !strippedThinking && ThinkingRejected(error) && StripThinkingJson(body))
            {
                strippedThinking = true;
                payload = body.ToJsonString();
                continue;
            }
            // Recognised limits become ProviderLimitException; others carry the provider's message
            // plus a hint by status group.
            var kind = ProviderLimitException.KindOf(code, error);
            if (kind != null) throw new ProviderLimitException("anthropic", kind, $"anthropic API returned HTTP {code} ({kind}).");
            throw new InvalidOperationException($"anthropic API returned HTTP {code}{ErrorMessage(error)}. {(code is 400 or 404 or 413 ? "Check the model ID, model capabilities and attachment size." : code is 401 or 403 ? "Check this provider's API key and model access." : "The provider request failed; retry later.")}");
        }
        using (res)
            try
            {
                // A response that is not an event stream is read whole and deserialized as the
                // message.
                if (res.Content.Headers.ContentType?.MediaType != "text/event-stream")
                {
                    var rawBody = await res.Content.ReadAsStringAsync(ct);
                    return JsonSerializer.Deserialize<Message>(JsonNode.Parse(rawBody)!)!;
                }
                // Sorted by index so the content comes out in block order.
                var blocks = new SortedDictionary<int, JsonObject>();
                // Deltas are gathered per block index and applied when the block stops.
                var parts = new Dictionary<int, StringBuilder>();
                JsonNode? message = null;
                // Starts empty and is replaced by the usage from message_start, then updated key
                // by key from message_delta.
                var usage = new JsonObject();
                var stop = "end_turn";
                var finished = false;
                var writtenLength = 0;
                using var stream = await res.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string? rawLine;
                while ((rawLine = await reader.ReadLineAsync(ct)) is { })
                {
                    if (!rawLine.StartsWith("data:", StringComparison.Ordinal)) continue;
                    var data = rawLine[5..].Trim();
                    if (data.Length == 0) continue;
                    JsonNode? evt;
                    try { evt = JsonNode.Parse(data); }
                    catch { continue; }
                    switch (S(evt, "type"))
                    {
                        // The start event provides the id and model; a start without a usage
                        // object keeps the empty usage.
                        case "message_start": message = evt!["message"]; if (evt["message"]?["usage"] is not JsonObject u) continue; usage = (JsonObject)u.DeepClone(); break;
                        case "content_block_start" when evt!["content_block"] is JsonObject block:
                            // A block starts as a copy of its start event with an empty buffer; a
                            // second start at the same index replaces both.
                            blocks[(int)N(evt, "index")] = (JsonObject)block.DeepClone(); parts[(int)N(evt, "index")] = new(); break;
                        // Deltas for an index with no started block are ignored.
                        case "content_block_delta" when blocks.TryGetValue((int)N(evt, "index"), out var block):
                            var delta = evt!["delta"];
                            switch (S(delta, "type"))
                            {
                                // Text and tool JSON deltas share one running character count for
                                // the live callback.
                                case "text_delta": parts[(int)N(evt, "index")].Append(S(delta, "text")); live?.Writing?.Invoke(writtenLength += S(delta, "text")?.Length ?? 0); break;
                                case "input_json_delta": parts[(int)N(evt, "index")].Append(S(delta, "partial_json")); live?.Writing?.Invoke(writtenLength += S(delta, "partial_json")?.Length ?? 0); break;
                                // When the model was asked to show its steps, they arrive here piece by piece and are passed on as they come.
                                case "thinking_delta" when S(delta, "thinking") is { Length: > 0 } thinking:
                                    parts[(int)N(evt, "index")].Append(thinking); live?.Thinking?.Invoke(thinking); break;
                                // The signature that lets the next request send the steps back is kept on the block it closes.
                                case "signature_delta": block["signature"] = S(delta, "signature"); break;
                            }
                            break;
                        case "content_block_stop" when blocks.TryGetValue((int)N(evt, "index"), out var block):
                            // The buffer holds everything streamed for this block.
                            var text = parts[(int)N(evt, "index")].ToString();
                            switch (S(block, "type"))
                            {
                                // Streamed text is appended to any text the start event already
                                // carried.
                                case "text": block["text"] = S(block, "text") + text; break;
                                case "thinking": block["thinking"] = S(block, "thinking") + text; break;
                                case "tool_use" or "server_tool_use":
                                    // The buffered partial JSON becomes the tool input: an empty
                                    // buffer gives an empty object, and JSON that does not parse
                                    // also gives an empty object.
                                    try { block["input"] = JsonNode.Parse(text.Length > 0 ? text : "{}"); }
                                    catch (JsonException) { block["input"] = new JsonObject(); } break;
                            }
                            break;
                        case "message_delta":
                            // The latest stop reason in a message_delta wins; without one the
                            // answer ends as end_turn.
                            if (S(evt!["delta"], "stop_reason") is { } reason) stop = reason;
                            // Each non-null usage field overwrites the same field from the start
                            // event, for example the final output_tokens.
                            if (evt["usage"] is JsonObject extra) foreach (var kv in extra) if (kv.Value is not null) usage[kv.Key] = kv.Value.DeepClone();
                            break;
                        // Only this event marks the stream complete; without it the answer is
                        // treated as broken.
                        case "message_stop": finished = true; break;
                        case "error":
                            var detail = S(evt!["error"], "type") + " " + S(evt["error"], "message");
                            // Overload wording is passed as 529 so KindOf classifies it; other
                            // errors are classified by their text alone.
                            var kind = ProviderLimitException.KindOf(detail.Contains("overloaded") ? 529 : 0, detail);
                            if (kind != null) throw new ProviderLimitException("anthropic", kind, "anthropic API: " + kind + ".");
                            throw new InvalidOperationException("The anthropic API ended the answer with an error.");
                    }
                }
                // A stream that ended early, or never sent message_start, is an IO failure, which
                // the catch below reports as a connection limit.
                if (!finished || message == null) throw new IOException("the answer stream ended before it was complete");
                // The id and model come from the start event, falling back to a new id and the API
                // id.
                var native = new JsonObject
                {
                    ["id"] = S(message, "id") ?? Guid.NewGuid().ToString("N"),
                    ["type"] = "message",
                    ["role"] = "assistant",
                    ["model"] = S(message, "model") ?? model.ApiId,
                    ["content"] = new JsonArray(blocks.Values.Select(b => (JsonNode?)b).ToArray()),
                    ["stop_reason"] = stop,
                    ["stop_sequence"] = null,
                    ["usage"] = usage,
                };
                return JsonSerializer.Deserialize<Message>(native)!;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && TransportFailure(ex))
            {
                // Reading failures are reported as connection limits; other exceptions, including
                // the limits above, pass through.
                throw ProviderLimitException.Connection("anthropic", ex);
            }
    }

    /// <summary>Streams a text-only turn from whichever provider the model belongs to, calling
    /// <paramref name="onText"/> with each fragment as it arrives and returning the complete
    /// message for token accounting. When <paramref name="onThinking"/> is given, the steps a
    /// reasoning model works through beforehand are handed to it as they come.</summary>
    public async Task<Message> StreamTextAsync(MessageCreateParams request, Action<string> onText, CancellationToken ct, string effort = "medium", Action<string>? onThinking = null)
    {
        // Public entry for text streaming, with the same limit relabelling as CreateAsync.
        try
        {
            return await StreamTextCoreAsync(request, onText, ct, effort, onThinking);
        }
        catch (ProviderLimitException ex) when (CliExplained(ex) is { } named)
        {
            throw named;
        }
    }

    private async Task<Message> StreamTextCoreAsync(MessageCreateParams request, Action<string> onText, CancellationToken ct, string effort, Action<string>? onThinking)
    {
        // Same source and model resolution as CreateCoreAsync.
        var source = JsonSerializer.SerializeToNode(request.RawBodyData)!.AsObject();
        var model = Models.Get(source["model"]!.GetValue<string>());
        if (_cli(model.Provider))
        {
            // The CLI streams text and thinking itself; tools are never offered on this path.
            try { return await CliCreateAsync(source, model, effort, false, null, onText, onThinking, ct); }
            catch (CliUnavailableException ex) { CliStandsDown(model.Provider, ex); }
        }
        var key = RequireKey(model.Provider);
        // With a base address, or for Gemini, there is no direct streaming here. The full answer
        // is fetched and each non-empty text block is handed to onText in one piece.
        if (_baseUrl != null || model.Provider is not ("anthropic" or "openai"))
        {
            // No history identity and no live callbacks are passed, so nothing is replayed or
            // kept.
            var message = await CreateAsync(request, ct, effort, null, null);
            foreach (var block in message.Content)
                if (block.TryPickText(out var text) && text.Text.Length > 0) onText(text.Text);
            return message;
        }
        // OpenAI gets a native body with a throwaway history, so earlier output items are never
        // replayed here.
        var payload = model.Provider == "anthropic"
            ? (JsonObject)source.DeepClone() : OpenAiRequest(source, model, new NativeHistory(), effort);
        payload["model"] = model.ApiId;
        payload["stream"] = true;
        // The Anthropic host honours the same environment variable as AnthropicStreamedAsync,
        // while the OpenAI host is fixed.
        var url = model.Provider == "anthropic" ? (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/')
            ?? "https://api.anthropic.com") + "/v1/messages" : "https://api.openai.com/v1/responses";
        using var res = await SendAsync(() =>
        {
            var r = new HttpRequestMessage(HttpMethod.Post, url);
            if (model.Provider == "anthropic") { r.Headers.Add("x-api-key", key); r.Headers.Add("anthropic-version", "2023-06-01"); }
            else r.Headers.Authorization = new("Bearer", key);
            r.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            return r;
        }, model.Provider, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
        {
            var error = await res.Content.ReadAsStringAsync(ct);
            var kind = ProviderLimitException.KindOf((int)res.StatusCode, error);
            if (kind != null) throw new ProviderLimitException(model.Provider, kind, $"{model.Provider} API returned HTTP {(int)res.StatusCode} ({kind}).");
            // Unlike CreateCoreAsync, this error does not quote the provider's message.
            throw new InvalidOperationException($"{model.Provider} API returned HTTP {(int)res.StatusCode}.");
        }
        // The text that reached the user, the reason the answer stopped (the provider's own word) and the
        // provider's usage, gathered from its event stream.
        var shown = new StringBuilder();
        // All counts start at 0 and stay 0 when the stream never reports them.
        var (input, output, cached, written) = (0L, 0L, 0L, 0L);
        var stop = "end_turn";
        var finished = false;
        using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is { })
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data.Length == 0 || data == "[DONE]") continue;
            JsonNode? evt;
            try { evt = JsonNode.Parse(data); }
            catch { continue; }
            var type = S(evt, "type");
            if (model.Provider == "anthropic")
                switch (type)
                {
                    case "message_start":
                        // Anthropic reports input and cache counts once, at the start of the
                        // message.
                        if (evt!["message"] is { } m)
                        {
                            input = N(m["usage"], "input_tokens");
                            cached = N(m["usage"], "cache_read_input_tokens");
                            written = N(m["usage"], "cache_creation_input_tokens");
                        }
                        break;
                    case "content_block_delta":
                        // Only text deltas reach onText and the collected text; thinking deltas go
                        // to onThinking and are not kept.
                        if (S(evt!["delta"], "type") == "text_delta" && S(evt["delta"], "text") is { Length: > 0 } fragment)
                        {
                            shown.Append(fragment);
                            onText(fragment);
                        }
                        else if (S(evt["delta"], "type") == "thinking_delta" && S(evt["delta"], "thinking") is { Length: > 0 } thought)
                            onThinking?.Invoke(thought);
                        break;
                    case "message_delta":
                        // The output count in message_delta replaces any earlier one.
                        if (evt!["usage"] is { } u) output = N(u, "output_tokens");
                        if (S(evt["delta"], "stop_reason") is { } reason) stop = reason;
                        break;
                    case "message_stop":
                        finished = true;
                        break;
                    case "error":
                        var detail = S(evt!["error"], "type") + " " + S(evt["error"], "message");
                        var kind = ProviderLimitException.KindOf(detail.Contains("overloaded") ? 529 : 0, detail);
                        if (kind != null) throw new ProviderLimitException("anthropic", kind, "anthropic API: " + kind + ".");
                        throw new InvalidOperationException("The anthropic API ended the answer with an error.");
                }
            else
                switch (type)
                {
                    // The nested switch matches the same type again and only adds the non-empty
                    // check.
                    case "response.output_text.delta":
                        switch (S(evt, "type"))
                        {
                            case "response.output_text.delta" when S(evt, "delta") is { Length: > 0 } delta:
                                shown.Append(delta);
                                onText(delta);
                                break;
                        }
                        break;
                    case "response.completed":
                    case "response.incomplete":
                        // Cached tokens are split out of the input count, as in CreateCoreAsync.
                        if (evt!["response"]?["usage"] is { } u)
                        {
                            // Cached tokens are included in input_tokens.
                            cached = N(u["input_tokens_details"], "cached_tokens");
                            input = Math.Max(0, N(u, "input_tokens") - cached);
                            output = N(u, "output_tokens");
                        }
                        // An incomplete response counts as cut off by the token limit.
                        if (type == "response.incomplete") stop = "max_tokens";
                        finished = true;
                        break;
                    case "response.failed":
                    case "error":
                        // The whole event is classified, since failed and error events nest their
                        // details differently.
                        var problem = evt!.ToJsonString();
                        var failure = ProviderLimitException.KindOf(0, problem);
                        if (failure != null) throw new ProviderLimitException("openai", failure, "openai API: " + failure + ".");
                        throw new InvalidOperationException("The openai API ended the answer with an error.");
                }
        }
        // Only a stream with neither a final frame nor any text fails; partial text is returned
        // and flagged as max_tokens.
        if (!finished && shown.Length == 0) throw new InvalidOperationException(model.Provider + " sent no answer.");
        var terminal = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = model.Id,
            ["content"] = new JsonArray([Text(shown.ToString())]),
            // A stream that stopped without its final frame has no stop reason of its own and counts as cut off.
            ["stop_reason"] = finished ? stop : "max_tokens",
            ["stop_sequence"] = null, ["usage"] = UsageJson(input, output, cached, written),
        };
        return JsonSerializer.Deserialize<Message>(terminal)!;
    }
        /// <summary>
        /// Puts the four counts under the Anthropic usage field names so the SDK Message can read
        /// them.
        /// </summary>
        private static JsonObject UsageJson(long input, long output, long cached, long written) =>
        new() { ["input_tokens"] = input, ["output_tokens"] = output, ["cache_read_input_tokens"] = cached, ["cache_creation_input_tokens"] = written };

    /// <summary>
    /// Builds an OpenAI Responses body from the Anthropic-shaped request. Assistant turns whose
    /// fingerprint matches the history are replayed from the stored output items; every other
    /// message is translated block by block.
    /// </summary>
    private static JsonObject OpenAiRequest(JsonObject source, ModelInfo model, NativeHistory history, string effort)
    {
        var input = new JsonArray();
        // The index i is the same message index under which CreateCoreAsync stores answers.
        var old = source["messages"]!.AsArray();
        for (int i = 0; i < old.Count; i++)
        {
            var m = old[i]!;
            var blocks = Blocks(m["content"]);
            // A replayed turn sends the stored items, reasoning included, in place of its
            // translated blocks, but only when its text and call ids are unchanged.
            if (S(m, "role") == "assistant" && history.Turns.TryGetValue(i, out var saved) && saved.fingerprint == Fingerprint(blocks))
            {
                foreach (var output in saved.output) input.Add(output.DeepClone());
                continue;
            }
            var content = new JsonArray();
            foreach (var b in blocks)
            {
                var type = S(b, "type");
                // Each tool result becomes a function_call_output item with its joined text. Its
                // attachments follow as labelled input parts in this message's content.
                if (type == "tool_result")
                {
                    var parts = Blocks(b!["content"]);
                    input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = S(b, "tool_use_id"), ["output"] = ResultText(b, parts) });
                    foreach (var part in parts.Where(b => S(b, "type") != "text"))
                    {
                        content.Add(new JsonObject { ["type"] = "input_text", ["text"] = "Attachment from tool result " + S(b, "tool_use_id") });
                        content.Add(OpenAiPart(part!));
                    }
                    continue;
                }
                // A tool call becomes a function_call item with its input serialized as the
                // arguments string.
                if (type == "tool_use")
                    input.Add(new JsonObject { ["type"] = "function_call", ["call_id"] = S(b, "id"), ["name"] = S(b, "name"), ["arguments"] = b!["input"]!.ToJsonString() });
                else
                    content.Add(OpenAiPart(b!, S(m, "role") == "assistant"));
            }
            // The message item comes after any function call items made from its blocks, and is
            // left out when it has no parts.
            if (content.Count > 0) input.Add(new JsonObject { ["role"] = S(m, "role"), ["content"] = content });
        }
        var tools = new JsonArray();
        foreach (var tool in source["tools"]?.AsArray() ?? [])
            tools.Add(new JsonObject { ["type"] = "function", ["name"] = S(tool, "name"), ["description"] = S(tool, "description"), ["parameters"] = tool!["input_schema"]!.DeepClone(), ["strict"] = false });
        // Nothing is stored by the provider, so replay depends on the encrypted reasoning content
        // requested here and kept in the history.
        var request = new JsonObject { ["model"] = model.ApiId, ["input"] = input, ["instructions"] = SystemText(source), ["store"] = false,
            ["max_output_tokens"] = source["max_tokens"]!.DeepClone(), ["include"] = new JsonArray("reasoning.encrypted_content") };
        // Reasoning models get the effort asked for when it is low, medium, high or minimal, and high otherwise.
        if (Regex.IsMatch(model.ApiId, "^(gpt-[5-9]|o\\d)"))
            request["reasoning"] = new JsonObject { ["effort"] = effort is "low" or "medium" or "high" ? effort : effort == "minimal" ? "minimal" : "high" };
        // The tools field is left out when there are none.
        if (tools.Count > 0) request["tools"] = tools;
        return request;
    }

    /// <summary>
    /// Builds a Gemini generateContent body. Replayed assistant turns supply the function names and
    /// ids that later tool results must refer to, so a result with no replayable call throws.
    /// </summary>
    private static JsonObject GeminiRequest(JsonObject source, ModelInfo model, NativeHistory history, string effort)
    {
        var contents = new JsonArray();
        // Maps each Anthropic tool_use id to the Gemini function name and call id it replays as.
        var names = new Dictionary<string, (string name, string? id)>();
        var old = source["messages"]!.AsArray();
        for (int i = 0; i < old.Count; i++)
        {
            var m = old[i]!;
            var blocks = Blocks(m["content"]);
            if (S(m, "role") == "assistant" && history.Turns.TryGetValue(i, out var saved) && saved.fingerprint == Fingerprint(blocks))
            {
                // The stored function calls are paired with this turn's tool_use blocks by
                // position; for example, the second tool_use id maps to the second functionCall
                // part.
                var calls = saved.output[0]!["parts"]!.AsArray().Where(p => p?["functionCall"] != null).Select(p => p!["functionCall"]!).ToArray();
                var originals = blocks.Where(b => S(b, "type") == "tool_use").ToArray();
                for (int k = 0; k < originals.Length; k++) names[S(originals[k], "id")!] = (S(calls[k], "name")!, S(calls[k], "id"));
                // The stored content, thought signatures included, is sent back as it was.
                foreach (var output in saved.output) contents.Add(output!.DeepClone());
                continue;
            }
            var parts = new JsonArray();
            foreach (var b in blocks)
            {
                if (S(b, "type") == "tool_result")
                {
                    // A result whose call was not replayed cannot be named, so the conversation
                    // cannot continue.
                    if (!names.TryGetValue(S(b, "tool_use_id")!, out var call)) throw new InvalidOperationException("Missing Gemini tool call history. Start a new chat.");
                    var resultParts = Blocks(b!["content"]);
                    // The response carries the joined result text, prefixed when it was an error,
                    // and the call's id when Gemini gave one.
                    var response = new JsonObject { ["name"] = call.name, ["response"] = new JsonObject { ["result"] = ResultText(b, resultParts) } };
                    if (call.id != null) response["id"] = call.id;
                    parts.Add(new JsonObject { ["functionResponse"] = response });
                    foreach (var part in resultParts.Where(b => S(b, "type") != "text"))
                    {
                        parts.Add(new JsonObject { ["text"] = "Attachment from tool result " + call.name });
                        parts.Add(GeminiPart(part!));
                    }
                }
                else if (S(b, "type") == "tool_use") throw new InvalidOperationException("Missing Gemini thought signature history. Start a new chat.");
                else parts.Add(GeminiPart(b!));
            }
            // Assistant turns are sent with the model role and everything else as user; messages
            // that produce no parts are dropped.
            if (parts.Count > 0) contents.Add(new JsonObject { ["role"] = S(m, "role") == "assistant" ? "model" : "user", ["parts"] = parts });
        }
        var declarations = new JsonArray();
        foreach (var tool in source["tools"]?.AsArray() ?? [])
            declarations.Add(new JsonObject { ["name"] = S(tool, "name"), ["description"] = S(tool, "description"), ["parametersJsonSchema"] = tool!["input_schema"]!.DeepClone() });
        var config = new JsonObject { ["maxOutputTokens"] = source["max_tokens"]!.DeepClone() };
        if (model.ApiId.StartsWith("gemini-3"))
            config["thinkingConfig"] = new JsonObject { ["thinkingLevel"] = effort == "low" ? "LOW" : effort == "medium" && model.ApiId.Contains("flash") ? "MEDIUM" : "HIGH" };
        var request = new JsonObject { ["contents"] = contents, ["generationConfig"] = config };
        // The system instruction is added only when the joined system text is non-empty.
        if (SystemText(source) is { Length: > 0 } system) request["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = system }) };
        if (declarations.Count > 0) request["tools"] = new JsonArray(new JsonObject { ["functionDeclarations"] = declarations });
        return request;
    }

    /// <summary>
    /// Maps one Anthropic block to an OpenAI content part; assistant text must be output_text, and
    /// every attachment goes as a data URL.
    /// </summary>
    private static JsonObject OpenAiPart(JsonNode block, bool assistant = false)
    {
        return S(block, "type") switch
        {
            "text" => new JsonObject { ["type"] = assistant ? "output_text" : "input_text", ["text"] = S(block, "text") },
            "image" => new JsonObject { ["type"] = "input_image", ["image_url"] = DataUrl(block), ["detail"] = "auto" },
            "document" => new JsonObject { ["type"] = "input_file", ["filename"] = "drawing.pdf", ["file_data"] = DataUrl(block) },
            _ => throw new InvalidOperationException("Unsupported OpenAI message content type: " + S(block, "type"))
        };
    }
    /// <summary>
    /// Maps text to a text part and images and documents to inline data with their media type;
    /// other types throw.
    /// </summary>
    private static JsonObject GeminiPart(JsonNode block) => S(block, "type") switch
    {
        "text" => new JsonObject { ["text"] = S(block, "text") },
        "image" or "document" => new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = S(block["source"], "media_type"), ["data"] = S(block["source"], "data") } },
        _ => throw new InvalidOperationException("Unsupported Gemini message content type: " + S(block, "type"))
    };
    /// <summary>
    /// Only base64 sources are accepted; for example, a PNG source becomes "data:image/png;base64,"
    /// followed by its data.
    /// </summary>
    private static string DataUrl(JsonNode b) => S(b["source"], "type") != "base64"
        ? throw new InvalidOperationException("Only inline base64 attachments are supported.")
        : $"data:{S(b["source"], "media_type")};base64,{S(b["source"], "data")}";
    /// <summary>
    /// Joins the text parts with newlines and prefixes TOOL ERROR when the result is marked as an
    /// error; attachments are left to the callers.
    /// </summary>
    private static string ResultText(JsonNode? block, JsonArray parts) => (block?["is_error"]?.GetValue<bool>() == true ? "TOOL ERROR: " : "") + string.Join("\n", parts.Where(p => S(p, "type") == "text").Select(p => S(p, "text")));

    /// <summary>
    /// An array is returned as is, a string becomes one text block, and anything else, null
    /// included, gives an empty array.
    /// </summary>
    private static JsonArray Blocks(JsonNode? content) => content switch { JsonArray array => array, JsonValue value => [Text(value.GetValue<string>())], _ => [] };
    /// <summary>
    /// Joins every system block's text with newlines; a string system prompt counts as one block.
    /// </summary>
    private static string SystemText(JsonObject source) => string.Join("\n", Blocks(source["system"]).Select(b => S(b, "text")));
        /// <summary>
        /// Only text and tool call ids count. For example, a turn with text "Hi" and a call x gives
        /// "text:Hi\ntool:x", so changing either breaks replay, while other block types add "text:"
        /// plus any text field.
        /// </summary>
        private static string Fingerprint(JsonArray blocks) => string.Join("\n", blocks.Select(b => S(b, "type") == "tool_use" ? "tool:" + S(b, "id") : "text:" + S(b, "text")));
    /// <summary>
    /// Builds the Anthropic text block used for every text answer.
    /// </summary>
    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };
        /// <summary>
        /// Builds a tool_use block after checking that the call is complete.
        /// </summary>
        private static JsonObject Tool(string id, string name, JsonNode args)
    {
        // A blank id or name, or input that is not an object, rejects the whole answer.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || args is not JsonObject) throw new InvalidOperationException("Provider returned a malformed function call.");
        return new JsonObject { ["type"] = "tool_use", ["id"] = id, ["name"] = name, ["input"] = args };
    }
    /// <summary>
    /// Reads a string field; a missing field or node gives null, while a field holding another kind
    /// throws.
    /// </summary>
    private static string? S(JsonNode? n, string key) => n?[key]?.GetValue<string>();
    /// <summary>
    /// Reads an integer field, 0 when missing; a non-integer value throws.
    /// </summary>
    private static long N(JsonNode? n, string key) => n?[key]?.GetValue<long>() ?? 0;
    /// <summary>
    /// Model is the model id the turns belong to; Turns maps an answer's message index to its
    /// fingerprint and the provider's raw output items.
    /// </summary>
    private sealed class NativeHistory { public string Model = ""; public Dictionary<int, (string fingerprint, JsonArray output)> Turns = new(); }
    /// <summary>
    /// Checks up front that every provider the given models need can answer.
    /// </summary>
    public void RequireModels(params IEnumerable<string> models)
    {
        // Blank ids are skipped and each provider is checked once. A provider served by its CLI
        // needs no key; any other provider throws through RequireKey when its key is missing.
        foreach (var p in models.Where(m => !string.IsNullOrWhiteSpace(m)).Select(Models.ProviderOf).Distinct())
            if (!_cli(p)) RequireKey(p);
    }
    // One client for every direct call: no redirects, and a timeout long enough for answers
    // that are still streaming after their headers arrived.
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
        ConnectTimeout = TimeSpan.FromSeconds(30),
    }) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// How quickly a first connection failure must come for SendAsync to retry it.
    /// </summary>
    internal static TimeSpan FastFailure = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The pause before SendAsync's retry, and the base of the growing delays in
    /// AnthropicStreamedAsync.
    /// </summary>
    internal static TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
}
