/*
 * Runs a batch of plan operations straight through the bridge's execute_operations tool and
 * reports progress to the UI as tool_call, activity and tool_result events that share one
 * generated id. The bridge is first called in "return" mode. If the reply asks for approval, the
 * engineer is prompted, and only after approval is the same input sent again in "approved" mode.
 * The reply text is parsed as JSON for completed_steps and per-step outcomes, which feed the
 * shared build log, the run trace and the first-failure message.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>Sends one batch of operations to the bridge as a single execute_operations call. If
    /// the bridge asks for approval, the engineer is asked first. Each outcome goes into the build log
    /// and the run trace. Returns how many steps completed, the first failure (empty if none), and
    /// whether the engineer declined.</summary>
    private async Task<(int Completed, string Error, bool Declined)> RunDirectBatchAsync(
        List<JsonElement> batch, int offset, IAgentUi ui, int? total, CancellationToken ct)
    {
        var input = JsonSerializer.SerializeToElement(new { operations = batch });
        NoteOperation("execute_operations", input);
        // This id ties the tool_call, approval request and tool_result events for this batch
        // together.
        string callId = "direct_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // With offset 4, three operations give "steps 5-7", and one operation gives "step 5".
        string steps = batch.Count == 1 ? $"step {offset + 1}" : $"steps {offset + 1}-{offset + batch.Count}";
        ui.Emit(new
        {
            type = "tool_call",
            id = callId,
            name = "execute_operations",
            input = new { count = batch.Count, first = offset + 1, total },
            source = "app"
        });
        // When no plan total is known, the text names at most the first four tools and adds an
        // ellipsis for the rest.
        ui.Emit(new
        {
            type = "activity",
            text = total.HasValue
                ? $"Running plan operations {offset + 1}-{offset + batch.Count} of {total} directly"
                : $"Building {steps}: {string.Join(", ", batch.Take(4).Select(o => o.GetProperty("tool").GetString()))}{(batch.Count > 4 ? ", …" : "")}"
        });
        var clock = Stopwatch.StartNew();

        ToolOutput output;
        try
        {
            var reply = await _bridge.CallToolAsync("execute_operations", input, "return", ct);
            if (reply.TryGetProperty("needsApproval", out var needs) && needs.GetBoolean())
            {
                var waited = Stopwatch.StartNew();
                bool approved = await ui.RequestApprovalAsync(
                    callId, "execute_operations", reply.GetProperty("risk").GetString() ?? "modify", input, ct);
                // The approval wait is added to the session-wide total, while clock keeps running
                // across the wait.
                _approvalWaited += waited.Elapsed;
                if (!approved)
                {
                    ui.Emit(new { type = "tool_result", id = callId, isError = true, content = "Declined by the engineer.", images = Array.Empty<string>() });
                    return (0, "the engineer declined the operations", true);
                }
                reply = await _bridge.CallToolAsync("execute_operations", input, "approved", ct);
            }
            output = FromBridge(reply);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not reported as an ordinary operation failure.
            throw;
        }
        catch (Exception ex)
        {
            // No outcome is known here, so the failure is pinned on the batch's first step and
            // zero completed steps are returned.
            ui.Emit(new { type = "tool_result", id = callId, isError = true, content = ex.Message, images = Array.Empty<string>() });
            return (0, $"operation {offset + 1}: {ex.Message}", false);
        }

        string text = string.Join("\n", output.Content.OfType<TextItem>().Select(t => t.Text));
        int completed = 0;
        string error = "";
        var timings = new List<string>();
        try
        {
            var root = JsonNode.Parse(text);
            completed = root?["completed_steps"]?.GetValue<int>() ?? 0;
            var outcomes = root?["outcomes"] as JsonArray ?? new JsonArray();
            for (int index = 0; index < outcomes.Count; index++)
            {
                string tool = outcomes[index]?["tool"]?.GetValue<string>() ?? "?";
                if (outcomes[index]?["ms"] is JsonValue msValue && msValue.TryGetValue<long>(out var ms))
                    timings.Add($"{tool} {ms / 1000d:0.0} s");

                var result = outcomes[index]?["result"];
                string resultText = (result?["content"] as JsonArray)?.FirstOrDefault()?["text"]?.GetValue<string>() ?? "";
                // A step also counts as failed if its index is at or past completed_steps. For
                // example, with completed 2, the outcomes at index 2 and 3 are errors even without
                // isError.
                bool failed = (result?["isError"]?.GetValue<bool>() ?? false) || index >= completed;
                // Arguments are matched to outcomes by position, and "{}" is used when the batch
                // has no entry or no arguments for that index.
                string args = index < batch.Count && batch[index].TryGetProperty("arguments", out var arguments)
                    ? arguments.GetRawText()
                    : "{}";

                string line = $"- {tool} {(args.Length > 160 ? args.Substring(0, 160) + "…" : args)} → {(failed ? "ERROR " : "")}{(resultText.Length > 240 ? resultText.Substring(0, 240) + "…" : resultText)}";
                lock (_buildLog) _buildLog.Add(line);
                RunTrace.Append(ConversationId, "app", "direct", offset + index + 1, tool, failed, 0L, line);

                // Only the first failure becomes the returned error, with its text cut to 600
                // characters.
                if (failed && error.Length == 0)
                    error = $"operation {offset + index + 1} ({tool}): {(resultText.Length > 600 ? resultText.Substring(0, 600) + "…" : resultText)}";
            }
        }
        catch
        {
            // Parsing or value-type errors land here, and the raw reply text becomes the message
            // only when the bridge flagged an error.
            if (output.IsError)
                error = $"operation {offset + 1}: {(text.Length > 600 ? text.Substring(0, 600) + "…" : text)}";
        }

        // This is the fallback when the bridge reports an error but no step was marked failed.
        // With offset 10 and completed 3, it reads "operation 14 failed".
        if (output.IsError && error.Length == 0)
            error = $"operation {offset + completed + 1} failed";

        // Per-step timings are appended only when there are two or more of them.
        ui.Emit(new
        {
            type = "tool_result",
            id = callId,
            isError = output.IsError,
            content = output.IsError
                ? "Stopped at " + error
                : $"{batch.Count} operation{(batch.Count == 1 ? "" : "s")} done in {clock.ElapsedMilliseconds / 1000d:0.0} s"
                  + (timings.Count > 1 ? " (" + string.Join(", ", timings) + ")" : ""),
            images = Array.Empty<string>()
        });
        // Completed comes from the bridge reply even when an error is returned, so callers can
        // tell how far the batch got.
        return (completed, error, false);
    }
}
