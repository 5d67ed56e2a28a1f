using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    // Whether a drawing stage runs through Claude Code: the stages named (comma-separated) in SYDAVIK_MCP_STAGES
    static bool ViaClaudeCode(string stage)
    {
        // Unset or empty means no stage takes this route. Names are trimmed and compared ignoring
        // case, so " Views,dims" matches "views".
        var stages = Environment.GetEnvironmentVariable("SYDAVIK_MCP_STAGES");
        return !string.IsNullOrEmpty(stages)
            && stages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Contains(stage, StringComparer.OrdinalIgnoreCase);
    }

    // The exe started in --mcp mode: SYDAVIK_MCP_HOST_EXE when it names an existing file, else this host's own exe
    static string? McpHostExe()
    {
        var overridden = Environment.GetEnvironmentVariable("SYDAVIK_MCP_HOST_EXE");
        // An override naming a missing file is ignored and the host's own exe is used.
        if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return overridden;
        var own = Path.Combine(AppContext.BaseDirectory, "SwAssistant.Host.exe");
        return File.Exists(own) ? own : null;
    }

    // One stage through Claude Code used as a USER: SydaVik's own MCP server (--mcp mode of this exe) is the tool
    // surface, --json-schema returns the stage's done/open as structured output, and consent resolves to "approved".
    // Returns null when the CLI route is refused or broke - the caller continues through the API route.
    async Task<string?> StageInClaudeCodeAsync(DrawingStages.Stage st, ModelInfo model, string prompt,
        List<UserImage> pictures, IEnumerable<string> tools, int maxTurns, UsageMeter meter, IAgentUi ui, CancellationToken ct)
    {
        // Every null return leaves the stage to the API route.
        if (model.Provider != "anthropic" || !CliModels.Enabled("anthropic")) return null;
        var claudeExe = CliModels.ClaudeExe();
        if (claudeExe == null) return null;
        var hostExe = McpHostExe();
        if (hostExe == null) return null;
        var work = Path.Combine(Path.GetTempPath(), "SydaVik-cli");
        Directory.CreateDirectory(work);
        // The stamp is per second, so it keeps each run's config, prompt and log files apart
        // unless a stage starts twice in the same second.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var log = Path.Combine(work, $"mcp-{st.Id}-{stamp}.jsonl");
        // stage_done is withheld because the stage reports done/open through the --json-schema
        // structured output. Duplicates are dropped.
        var mine = tools.Where(t => t != "stage_done").Distinct().ToList();
        // The MCP server process's environment: the pipe to this host's SolidWorks bridge, the settings folder, the
        // stage's tool list, the approval and the file it logs its calls to
        var env = new JsonObject {
            ["SWASSISTANT_PIPE"] = BridgeClient.PipeName,
            ["SWASSISTANT_SETTINGS_DIR"] = SettingsStore.Dir,
            ["MIGHTYCAD_TRAINING"] = Environment.GetEnvironmentVariable("MIGHTYCAD_TRAINING") ?? "",
            ["MIGHTYCAD_MCP_TOOLS"] = string.Join(",", mine),
            ["MIGHTYCAD_MCP_APPROVAL"] = "approved",
            ["MIGHTYCAD_MCP_LOG"] = log,
        };
        var configPath = Path.Combine(work, $"mcp-{st.Id}-{stamp}.json");
        var config = new JsonObject { ["mcpServers"] = new JsonObject {
            ["sydavik"] = new JsonObject { ["type"] = "stdio", ["command"] = hostExe,
                                             ["args"] = new JsonArray("--mcp"), ["env"] = env } } };
        // Written without a byte-order mark, so the file starts with the JSON itself.
        File.WriteAllText(configPath, config.ToJsonString(), new UTF8Encoding(false));
        // tool names as Claude Code names them; the bare sydavik server prefix allows all of this host's tools
        var system = _execSystem + "\n\n## Tools on this connection\nYour tools are the 'sydavik' MCP server's " +
            "(named mcp__sydavik__<tool>): the stage's drawing tools, run in the engineer's SOLIDWORKS. Call them " +
            "directly. When the stage is done, give your final answer in the structured output: `done` (what you " +
            "changed) and `open` (what is still open).";
        var systemPath = Path.Combine(work, $"system-mcp-{st.Id}-{stamp}.txt");
        File.WriteAllText(systemPath, system, new UTF8Encoding(false));
        // With an empty --tools list and --strict-mcp-config, only the server named in this config
        // supplies tools.
        var cliArgs = new List<string> {
            "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose",
            "--model", model.ApiId, "--no-session-persistence",
            "--system-prompt-file", systemPath, "--mcp-config", configPath, "--strict-mcp-config",
            "--allowedTools", "mcp__sydavik", "--tools", "",
            "--max-turns", maxTurns.ToString(),
            "--json-schema", DrawingStages.DoneSchema().ToJsonString(),
        };
        // The effort flag is passed only for models that take it.
        if (model.Effort) { cliArgs.Add("--effort"); cliArgs.Add("medium"); }
        // Pictures go first, then the prompt, in one stream-json user message.
        var content = new JsonArray();
        foreach (var p in pictures) content.Add(new JsonObject {
            ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64",
            ["media_type"] = p.MediaType, ["data"] = p.Base64Data } });
        content.Add(new JsonObject { ["type"] = "text", ["text"] = prompt });
        var user = new JsonObject { ["type"] = "user", ["message"] = new JsonObject {
            ["role"] = "user", ["content"] = content } }.ToJsonString();
        ui.Emit(new { type = "activity", text = $"Stage {st.Number} ({st.Title}) runs in Claude Code with SydaVik's MCP server" });
        var watch = Stopwatch.StartNew();
        int calls = 0;
        ProviderClient.CliRun run;
        // Cancellation is rethrown, so a stopped turn does not fall back to the API route. Any
        // other launch failure does.
        try
        {
            // Counts stream lines that mention tool_use, one per line.
            run = await ProviderClient.CliRunner(claudeExe, cliArgs, user, new Dictionary<string, string>(), work,
                line => { if (line.Contains("tool_use")) calls++; }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            RunTrace.Append(ConversationId, "executor", model.Id, 0, "(claude code + mcp)", true, 0, "could not run: " + ex.Message);
            return null;   // the API route runs the stage
        }
        JsonObject? result = null;
        // The substring test skips parsing most lines. The last parsable line of type "result"
        // wins, and unparsable lines are ignored.
        foreach (var l in run.Lines)
            if (l.Contains("\"result\"", StringComparison.Ordinal))
                try { if (JsonNode.Parse(l) is JsonObject o && o["type"]?.ToString() == "result") result = o; } catch { }
        if (result == null)
        {
            // Stderr is cut to its first 300 characters in the trace.
            RunTrace.Append(ConversationId, "executor", model.Id, 0, "(claude code + mcp)", true, watch.ElapsedMilliseconds, $"no result (exit {run.Exit}): {(run.Error.Length > 300 ? run.Error[..300] : run.Error)}");
            return null;
        }
        // An error result falls back only if no tool was called. After a call the engineer's
        // document may already be changed, so the stage is reported instead of run again.
        if ((result["is_error"]?.GetValue<bool>() ?? false) && calls == 0)
        {
            RunTrace.Append(ConversationId, "executor", model.Id, 0, "(claude code + mcp)", true, watch.ElapsedMilliseconds, "error: " + result["result"]);
            return null;
        }
        var u = result["usage"];
        // Read as double and cast, so integer or decimal JSON numbers both work. A missing field
        // counts 0.
        long inTok = (long)(u?["input_tokens"]?.GetValue<double>() ?? 0), outTok = (long)(u?["output_tokens"]?.GetValue<double>() ?? 0);
        long read = (long)(u?["cache_read_input_tokens"]?.GetValue<double>() ?? 0), write = (long)(u?["cache_creation_input_tokens"]?.GetValue<double>() ?? 0);
        try
        {
            // The SDK's Usage is built by deserializing the four counts. A metering failure is
            // swallowed so the stage's answer is still returned.
            var usage = JsonSerializer.Deserialize<Usage>(new JsonObject {
                ["input_tokens"] = inTok, ["output_tokens"] = outTok,
                ["cache_read_input_tokens"] = read, ["cache_creation_input_tokens"] = write }.ToJsonString());
            Meter("executor", model.Id, usage!, meter, null, subscription: true);
            ui.Emit(MeterEvent());
        }
        catch { }
        // the MCP server's call record (its own process): failures named, counted, and traced per tool
        int errors = 0;
        try
        {
            // The server process writes this file. If it is missing, errors stay 0. A line that
            // fails to parse ends the reading there, keeping the counts so far.
            if (File.Exists(log))
                foreach (var l in File.ReadAllLines(log))
                    if (JsonNode.Parse(l) is JsonObject o)
                    {
                        var bad = o["error"]?.GetValue<bool>() == true;
                        if (bad) errors++;
                        var detail = $"- {o["tool"]} {o["args"]} → {(bad ? "ERROR " : "")}{o["result"]}";
                        lock (_buildLog) _buildLog.Add(detail);   // the stage's calls go into the build log
                        RunTrace.Append(ConversationId, "executor", model.Id, 0, o["tool"]?.ToString() ?? "?",
                                        bad, o["ms"]?.GetValue<long>() ?? 0, o["result"]?.ToString() ?? "");
                        if (bad) NoteMistake("tool_error", "executor", $"{o["tool"]}: {o["result"]}");
                    }
        }
        catch { }
        var turns = result["num_turns"]?.ToString() ?? "?";
        var secs = Math.Round(watch.Elapsed.TotalSeconds);
        // Tokens in include cache reads and writes: 1,200 + 30,000 + 5,000 shows "in 36,200
        // (cached 30,000)".
        var head = $"[Claude Code + MCP: {turns} turns, {calls} tool calls ({errors} failed), {secs} s, tokens in {inTok + read + write:N0} (cached {read:N0}), out {outTok:N0}]";
        RunTrace.Append(ConversationId, "executor", model.Id, 0, "(claude code + mcp)", false, watch.ElapsedMilliseconds, $"stage {st.Id}: {head}");
        // Structured output first, then the result text parsed as JSON. If neither yields
        // done/open, the raw result text is returned after the head.
        var answer = result["structured_output"] as JsonObject;
        if (answer == null) { try { answer = JsonNode.Parse(result["result"]?.ToString() ?? "") as JsonObject; } catch { } }
        var done = answer?["done"]?.ToString() ?? "";
        var open = answer?["open"]?.ToString() ?? "";
        // done "added 3 views" with open "2 dims" gives "<head> added 3 views; open: 2 dims". With
        // open empty, the "; open:" part is left off.
        return head + " " + (done.Length > 0 || open.Length > 0 ? done + (open.Length > 0 ? "; open: " + open : "") : (result["result"]?.ToString() ?? ""));
    }

    // The company references this conversation asks for: none unless company review is on, else up to four picked for
    // the part's process route. An unreadable folder or analysis is "no references"
    List<CompanyReferences.Pick> CompanyReferencePicks()
    {
        if (!CompanyReviewEnabled) return new List<CompanyReferences.Pick>();
        try
        {
            // A missing analysis or route passes null on to ProcessesIn.
            var route = (_partAnalysis?["part"] as JsonObject)?["process_route"]?.ToString();
            // At most four references are picked.
            return CompanyReferences.For(ConventionsDb.Load(), DrawingFlow.ProcessesIn(route), 4);
        }
        catch { return new List<CompanyReferences.Pick>(); }
    }
}
