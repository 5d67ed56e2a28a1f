/*
 * Runs one batch of operations through the bridge's execute_operations tool and shows it to the UI
 * as one action card. The batch is sent first in "return" mode. If the reply asks for approval,
 * the engineer is asked once for the whole group, and on approval the same arguments are sent
 * again in "approved" mode. The add-in's reply text is then parsed per outcome into the build log,
 * run trace, tool notes and step results. Shared progress is advanced by the number of completed
 * steps.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession : IAgentController
{
    /// <summary>
    /// Returns the completed step count, the first error text (empty if none) and a declined flag.
    /// offset is the number of operations run before this batch, so step numbers in messages are
    /// offset-based and 1-based.
    /// </summary>
    private async Task<(int, string, bool)> RunBatchAsync(List<JsonElement> batch, int offset, int? total, IAgentUi ui, CancellationToken ct)
    {
        var opsArg = JsonSerializer.SerializeToElement(new
        {
            operations = batch,
        });
        NoteOperation("execute_operations", opsArg);

        // The action card's label per step.
        var callId = "direct_" + Guid.NewGuid().ToString("N")[..8];
        var names = batch.Select(o =>
            StepNames.Describe(o.GetProperty("tool").GetString(), o.TryGetProperty("arguments", out var a) ? a : default));
        var stepNames = names.ToList();
        // With three steps the label is the first step name followed by " (+2 more)". from is
        // offset + 1, so a batch that follows 10 earlier operations shows 11.
        ui.Emit(new
        {
            type = "tool_call",
            id = callId,
            name = "execute_operations",
            label = stepNames.Count == 1 ? stepNames[0] : $"{stepNames[0]} (+{stepNames.Count - 1} more)",
            input = new { operations = batch.Count, from = offset + 1, of = total },
            role = "app",
        });
        ui.Emit(new { type = "activity", text = stepNames[0] });
        var sw = Stopwatch.StartNew();

        JsonElement result;
        ToolOutput output;
        try
        {
            result = await CallBridgeAsync("execute_operations", opsArg, "return", ct);
            if (result.TryGetProperty("needsApproval", out var need) && need.GetBoolean())
            {
                var approveWatch = Stopwatch.StartNew();
                var approved = await ui.RequestApprovalAsync(callId, "execute_operations",
                    result.GetProperty("risk").GetString() ?? "modify", opsArg, ct);
                // Time spent waiting for the engineer is added up apart from the stopwatch started
                // above.
                _approvalWaited += approveWatch.Elapsed;
                if (!approved)
                {
                    // One approval covers the whole group.
                    ui.Emit(new
                    {
                        type = "tool_result",
                        id = callId,
                        isError = true,
                        text = "Declined by the engineer.",
                        images = Array.Empty<string>(),
                    });
                    // Only this path sets the third element to true, and it reports zero steps
                    // completed.
                    return (0, "the engineer declined the operations", true);
                }
                result = await CallBridgeAsync("execute_operations", opsArg, "approved", ct);
            }
            output = FromBridge(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller instead of becoming an error card.
            throw;
        }
        catch (Exception ex)
        {
            ui.Emit(new
            {
                type = "tool_result",
                id = callId,
                isError = true,
                text = ex.Message,
                images = Array.Empty<string>(),
            });
            // Any other failure of the bridge calls or the approval request is reported against
            // the batch's first operation.
            return (0, $"operation {offset + 1}: {ex.Message}", false);
        }

        var text = string.Join("\n", output.Content.OfType<TextItem>().Select(t => t.Text));
        var done = 0;
        var error = "";
        var opLines = new List<string>();
        var stepResults = new List<object>();

        try
        {
            var resultJson = JsonNode.Parse(text);
            done = resultJson?["completed_steps"]?.GetValue<int>() ?? 0;
            var outcomes = resultJson?["outcomes"] as JsonArray ?? new JsonArray();
            for (var i = 0; i < outcomes.Count; i++)
            {
                var toolName = outcomes[i]?["tool"]?.GetValue<string>() ?? "?";
                if (outcomes[i]?["ms"] is JsonValue msVal && msVal.TryGetValue<long>(out var ms))
                    opLines.Add($"{toolName} {ms / 1000.0:0.0} s");
                var itemNode = outcomes[i]?["result"];
                var msg = (itemNode?["content"] as JsonArray)?.FirstOrDefault()?["text"]?.GetValue<string>() ?? "";
                // An outcome past the completed count is marked failed even if it has no isError
                // of its own. With completed_steps 2 and four outcomes, indices 2 and 3 fail.
                var fail = itemNode?["isError"]?.GetValue<bool>() == true || i >= done;
                var argsJson = i < batch.Count && batch[i].TryGetProperty("arguments", out var a) ? a.GetRawText() : "{}";
                // Arguments are cut at 160 characters and the message at 240, each followed by an
                // ellipsis.
                var line = $"- {toolName} {(argsJson.Length > 160 ? argsJson[..160] + "…" : argsJson)} → {(fail ? "ERROR " : "")}{(msg.Length > 240 ? msg[..240] + "…" : msg)}";
                // The build log is only added to while holding its lock.
                lock (_buildLog) _buildLog.Add(line);
                stepResults.Add(new { label = i < stepNames.Count ? stepNames[i] : StepNames.Name(toolName), ok = !fail, detail = StepNames.Detail(msg, fail) });
                RunTrace.Append(ConversationId, "app", "direct", offset + i + 1, toolName, fail, 0, line);
                if (i < batch.Count && batch[i].TryGetProperty("arguments", out var stepArgs))
                    NoteTool("lead", toolName, stepArgs, fail, line);
                // Only the first failing outcome becomes the returned error, with its message cut
                // at 600 characters.
                if (fail && error.Length == 0)
                    error = $"operation {offset + i + 1} ({toolName}): {(msg.Length > 600 ? msg[..600] + "…" : msg)}";
            }
        }
        catch
        {
            // The add-in's reply isn't the per-operation JSON we expected;
            // fall back to the bridge's own error flag.
            if (output.IsError)
                error = $"operation {offset + 1}: {(text.Length > 600 ? text[..600] + "…" : text)}";
        }
        // If the bridge flags an error but no outcome set one, the failing operation is taken to
        // be the one after the completed steps. For example, offset 10 with 3 done gives operation
        // 14.
        if (output.IsError && error.Length == 0)
            error = $"operation {offset + done + 1} failed";

        // Progress counts operations across batches, so offset plus completed steps is passed. The
        // UI is refreshed only when the tracker returns true.
        if (_progress?.OperationsDone(offset + done) == true)
            EmitProgress(ui);

        // Per-operation timings are added to the summary only when more than one was reported.
        ui.Emit(new
        {
            type = "tool_result",
            id = callId,
            isError = output.IsError,
            steps = stepResults,
            text = output.IsError ? $"Stopped at {error}" : $"{batch.Count} operation{(batch.Count == 1 ? "" : "s")} done in {sw.ElapsedMilliseconds / 1000.0:0.0} s" + (opLines.Count > 1 ? $" ({string.Join(", ", opLines)})" : ""),
            images = Array.Empty<string>(),
        });

        // The declined flag is false here even when error is set, and done may be smaller than the
        // batch size.
        return (done, error, false);
    }
}
