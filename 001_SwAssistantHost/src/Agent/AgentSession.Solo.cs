/*
 * Runs one operation the app issued through the bridge and reports it to the UI, the build log,
 * the run trace and progress tracking. The bridge is called first with "return"; if its reply sets
 * needsApproval, the engineer is asked, and on approval the same call is repeated with "approved".
 * The tuple's N is 1 on success and 0 otherwise, Error carries a message for failures, and
 * Declined is true only when the engineer refused. Cancellation propagates to the caller, while
 * any other exception becomes an error result.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    // A step the bridge may hold for the engineer's approval runs on its own.
    private bool IsSoloStep(JsonElement op) =>
        _execDefs.Any(d => d.Name == op.GetProperty("tool").GetString() && d.Risk is "destructive" or "script");

    // Runs one operation the app issued directly, asking the engineer first when the bridge says it needs approval.
    private async Task<(int N, string Error, bool Declined)> RunSoloAsync(
        JsonElement op, int offset, int total, IAgentUi ui, CancellationToken ct)
    {
        var tool = op.GetProperty("tool").GetString()!;
        // Missing arguments become an empty JSON object, so the bridge call and GetRawText still
        // get an object.
        var args = op.TryGetProperty("arguments", out var a) ? a : JsonSerializer.SerializeToElement(new { });
        NoteOperation(tool, args);
        // The id pairs this tool_call event with its tool_result; it is "direct_" plus the first 8
        // hex digits of a new GUID.
        var id = "direct_" + Guid.NewGuid().ToString("N")[..8];
        var wait = StepNames.Describe(tool, args);
        ui.Emit(new { type = "tool_call", id, name = tool, label = wait, input = args, role = "app" });
        ui.Emit(new { type = "activity", text = wait });
        var sw = Stopwatch.StartNew();

        ToolOutput result;
        try
        {
            var first = await CallBridgeAsync(tool, args, "return", ct);
            if (first.TryGetProperty("needsApproval", out var needs) && needs.GetBoolean())
            {
                // Time the engineer spent deciding.
                var asked = Stopwatch.StartNew();
                var approved = await ui.RequestApprovalAsync(
                    id, tool, first.GetProperty("risk").GetString() ?? "modify", args, ct);
                // Decision time is summed separately, but sw keeps running, so the traced duration
                // includes it.
                _approvalWaited += asked.Elapsed;
                if (!approved)
                {
                    ui.Emit(new { type = "tool_result", id, isError = true,
                        text = "Declined by the engineer.", images = Array.Empty<string>() });
                    return (0, "the engineer declined the operation", true);
                }
                first = await CallBridgeAsync(tool, args, "approved", ct);
            }
            result = FromBridge(first);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn cancellation into an error result.
            throw;
        }
        catch (Exception ex)
        {
            ui.Emit(new { type = "tool_result", id, isError = true, text = ex.Message, images = Array.Empty<string>() });
            return (0, $"operation {offset + 1} ({tool}): {ex.Message}", false);
        }

        var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));

        var rawText = args.GetRawText();
        // Arguments longer than 160 characters are cut to 160 plus an ellipsis, and result text
        // longer than 240 is cut the same way.
        var one = $"- {tool} {(rawText.Length > 160 ? rawText[..160] + "…" : rawText)} → " +
            $"{(result.IsError ? "ERROR " : "")}{(text.Length > 240 ? text[..240] + "…" : text)}";
        // Guarded: the log may be appended from more than one task at once.
        lock (_buildLog) _buildLog.Add(one);

        RunTrace.Append(ConversationId, "app", "direct", offset + 1, tool, result.IsError, sw.ElapsedMilliseconds, one);
        NoteTool("lead", tool, args, result.IsError, one);
        // Progress only advances on success; offset + 1 is the 1-based operation number.
        if (!result.IsError && (_progress?.OperationsDone(offset + 1) ?? false)) EmitProgress(ui);

        ui.Emit(new { type = "tool_result", id, isError = result.IsError, text, images = Array.Empty<string>() });
        // Error text is capped at 600 characters.
        return result.IsError
            ? (0, $"operation {offset + 1} ({tool}): {(text.Length > 600 ? text[..600] + "…" : text)}", false)
            : (1, "", false);
    }
}
