/*
 * Looks up a bought part on the web through a model that has a web-search tool, and hands the
 * agent the answer text plus the links the model cited or opened. ExecuteAsync checks the
 * arguments and then tries Anthropic's Messages API. If that has no key, fails or answers empty,
 * it tries OpenAI's Responses API, with the same instructions and question. Each provider method
 * posts through one shared HttpClient, walks the JSON reply for text and URLs, and turns the token
 * counts into a Usage. The usage of the latest call waits in a field until TakeUsage collects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using global::Anthropic.Models.Messages;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Finds a bought part online and returns links to its data and 3D model. For a part such as a fan, an
/// O-ring, a gas spring, a cable gland or a heat sink, the engineer states what is needed. The lookup
/// searches the web for real catalogue parts and returns the part numbers, the links and the numbers
/// that decide the choice.
///
/// It runs a web search with a low-cost model. The instructions guard against invented part numbers:
/// each candidate holds only what the opened pages state, together with the page it came from.
/// </summary>
internal sealed class FindOnlineTool : ILocalTool, IMeteredTool
{
    /// <summary>
    /// Shared by both providers and every call. When the 90-second timeout fires, ExecuteAsync
    /// catches it as a provider failure; it does not count as a cancellation of the caller's token.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Sent as the system prompt to Anthropic and as the instructions to OpenAI, so both providers
    /// answer in the same format.
    /// </summary>
    const string Instructions =
        "You find real off-the-shelf engineering parts on the web for a mechanical design engineer. Search, open "
        + "the manufacturer's or an authorised distributor's pages, and answer with up to three candidates that "
        + "meet the need, best first. For each: manufacturer; exact catalogue part number; the data that decides "
        + "the choice (dimensions, ratings, temperature range, standard) as the page states it; the URL of the "
        + "catalogue page or datasheet PDF; the URL of a 3D model download if the page offers one. Use only what "
        + "the pages you opened state - write 'not stated' for a missing value. Never invent a part number or a "
        + "link. If nothing meets the need, say so and name the closest part and what it misses. Plain text, no preamble.";

    /// <summary>
    /// These keys look up the API id through Models.Get, and the same strings become the first
    /// element of the stored usage.
    /// </summary>
    internal const string AnthropicModel = "claude-haiku-4-5", OpenAiModel = "openai:gpt-6-luna";

    public string Name => "find_online";

    public string Description =>
        "Search the web for a real off-the-shelf part that meets a need (fan, O-ring, gas spring, cable gland, "
        + "insert, bearing, hinge, fastener, heat sink, connector ...) and get: manufacturer, exact catalogue part "
        + "number, the data that matters, the link to the manufacturer's catalogue page or datasheet PDF, and the "
        + "link to a 3D model download when the page offers one. Use it for EVERY bought part before it goes into "
        + "the design - never write a part number or a link from memory. State the requirement with numbers (size, "
        + "rating, temperature, standard). One call per kind of part.";

    public JsonObject Schema => LocalToolCatalog.Obj(
        ["need"],
        ("need", LocalToolCatalog.Str(
            "What is needed, with the numbers that decide it - e.g. 'axial fan 40 x 40 x 10 mm, 12 V DC, at least 8 CFM, operating to 70 C, IP rated'.")),
        ("prefer", LocalToolCatalog.Str("Optional: preferred manufacturers or distributors.")));

    public string Risk => "read";

    (string Provider, Usage Usage)? _usage;
    /// <summary>
    /// Hands over the usage of the most recent provider call and clears it, so each call is counted
    /// once. A second call before a new lookup returns null.
    /// </summary>
    public (string, Usage)? TakeUsage()
    {
        var a = _usage;
        _usage = null;
        return a;
    }

    public async Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // A missing, empty or whitespace-only need is rejected before any key is read or any
        // request is sent.
        var need = LocalToolCatalog.S(a, "need");
        if (string.IsNullOrWhiteSpace(need))
            return ToolOutput.Text("need is required: what part, with the numbers that decide it.", true);
        // On a metered plan the tool returns an error that tells the agent to mark the part 'to be
        // selected' instead of searching.
        if (Entitlement.Current.Metered)
            return ToolOutput.Text("Online lookup is not available on this plan. Describe the part by its "
                + "requirements, mark the part number 'to be selected', and say so.", true);

        // Example: need 'O-ring 20 x 2 mm' with prefer 'any' gives 'NEED: O-ring 20 x 2 mm', a
        // newline, then 'PREFERRED SOURCES: any'. An empty or missing prefer adds nothing.
        string question = "NEED: " + need
            + (LocalToolCatalog.S(a, "prefer") is { Length: > 0 } p ? "\nPREFERRED SOURCES: " + p : "");

        var failures = new List<string>();
        // Anthropic is tried first. A provider without a stored key is skipped and records no
        // failure, so with no keys the list stays empty and the final message names the missing
        // keys.
        foreach (var provider in new[] { "anthropic", "openai" })
        {
            var key = SettingsStore.GetApiKey(provider);
            if (string.IsNullOrEmpty(key)) continue;
            try
            {
                var (answer, sources, model, usage) = provider == "anthropic"
                    ? await AnthropicAsync(key, question, ct) : await OpenAiAsync(key, question, ct);
                // Usage is stored before the empty-answer check, so tokens spent on an empty reply
                // are still reported. If the second provider also runs, its usage replaces the
                // first.
                _usage = (model, usage);
                if (answer.Trim().Length == 0) { failures.Add(provider + ": empty answer"); continue; }
                // Only the first twelve distinct URLs, in the order found, are returned. The 'use'
                // note tells the agent not to write any link outside this list.
                return ToolOutput.Json(new
                {
                    found = answer.Trim(),
                    links_opened = sources.Distinct().Take(12),
                    use = "Put the chosen part's manufacturer, catalogue part number and link in the design "
                        + "(custom properties Manufacturer, ManufacturerPartNumber, CatalogueLink on its part) and in "
                        + "the answer. A link that is not listed here must not be written.",
                });
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets a cancellation of ct propagate. HTTP errors, parse errors and
                // the client timeout land here, and each message is cut to 160 characters to keep
                // the final error short.
                failures.Add(provider + ": " + (e.Message.Length > 160 ? e.Message[..160] : e.Message));
            }
        }
        return ToolOutput.Text("The web search did not work (" + (failures.Count > 0 ? string.Join("; ", failures) : "no Anthropic or OpenAI key")
            + "). Describe the part by its requirements, mark its part number 'to be selected', and tell the "
            + "engineer the lookup failed.", true);
    }

    /// <summary>
    /// Builds the shared Usage type by deserializing a JSON object keyed by its snake_case field
    /// names. Cache creation is always reported as zero.
    /// </summary>
    static Usage UsageOf(long input, long output, long cached = 0) =>
        JsonSerializer.Deserialize<Usage>(new JsonObject
        {
            ["input_tokens"] = input, ["output_tokens"] = output, ["cache_read_input_tokens"] = cached,
            ["cache_creation_input_tokens"] = 0,
        })!;

    static async Task<(string Answer, List<string> Sources, string Provider, Usage Usage)> AnthropicAsync(
        string key, string question, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["model"] = Models.Get(AnthropicModel).ApiId,
            ["max_tokens"] = 2500,
            ["system"] = Instructions,
            ["tools"] = new JsonArray { new JsonObject { ["type"] = "web_search_20250305", ["name"] = "web_search", ["max_uses"] = 6 } },
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = question } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/') ?? "https://api.anthropic.com") + "/v1/messages");
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, ct);
        string raw = await res.Content.ReadAsStringAsync(ct);
        // Only the status code goes into the exception. The response body is read but dropped on
        // failure.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");

        var json = JsonNode.Parse(raw)!;
        var text = new StringBuilder();
        var sources = new List<string>();
        // Text blocks are joined in order and add their citation URLs, and search-result blocks
        // add every result URL, so the sources include pages opened but never cited. Other block
        // types are ignored.
        foreach (var block in json["content"]?.AsArray() ?? [])
        {
            string? type = block?["type"]?.GetValue<string>();
            if (type == "text")
            {
                text.Append(block!["text"]?.GetValue<string>());
                foreach (var c in block["citations"]?.AsArray() ?? [])
                    if (c?["url"]?.GetValue<string>() is { } u) sources.Add(u);
            }
            else if (type == "web_search_tool_result" && block!["content"] is JsonArray results)
                foreach (var r in results)
                    if (r?["url"]?.GetValue<string>() is { } u) sources.Add(u);
        }
        // Any missing usage field counts as zero.
        var usage = json["usage"];
        return (text.ToString(), sources, AnthropicModel, UsageOf(
            usage?["input_tokens"]?.GetValue<long>() ?? 0, usage?["output_tokens"]?.GetValue<long>() ?? 0,
            usage?["cache_read_input_tokens"]?.GetValue<long>() ?? 0));
    }

    static async Task<(string Answer, List<string> Sources, string Provider, Usage Usage)> OpenAiAsync(
        string key, string question, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["model"] = Models.Get(OpenAiModel).ApiId,
            ["instructions"] = Instructions,
            ["input"] = question,
            ["store"] = false,
            ["tools"] = new JsonArray { new JsonObject { ["type"] = "web_search" } },
            ["max_output_tokens"] = 2500,
        };
        // This endpoint is fixed; unlike the Anthropic call, no environment variable overrides it.
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/responses");
        req.Headers.Authorization = new("Bearer", key);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, ct);
        string raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");

        var json = JsonNode.Parse(raw)!;
        var text = new StringBuilder();
        var sources = new List<string>();
        // Only message items with output_text parts contribute, and the URLs come from their
        // annotations. Unlike the Anthropic path, search results that were not cited are not
        // listed.
        foreach (var item in json["output"]?.AsArray() ?? [])
        {
            if (item?["type"]?.GetValue<string>() != "message") continue;
            foreach (var part in item["content"]?.AsArray() ?? [])
            {
                if (part?["type"]?.GetValue<string>() != "output_text") continue;
                text.Append(part["text"]?.GetValue<string>());
                foreach (var a in part["annotations"]?.AsArray() ?? [])
                    if (a?["url"]?.GetValue<string>() is { } u) sources.Add(u);
            }
        }
        var usage = json["usage"];
        // The input count includes cached tokens, so they are subtracted: 1000 input with 300
        // cached becomes 700 input and 300 cache reads. Math.Max keeps the result at zero or
        // above.
        long cached = usage?["input_tokens_details"]?["cached_tokens"]?.GetValue<long>() ?? 0;
        return (text.ToString(), sources, OpenAiModel, UsageOf(
            Math.Max(0, (usage?["input_tokens"]?.GetValue<long>() ?? 0) - cached),
            usage?["output_tokens"]?.GetValue<long>() ?? 0, cached));
    }
}
