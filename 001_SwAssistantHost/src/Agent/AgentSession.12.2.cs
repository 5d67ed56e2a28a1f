/*
 * Handles two parts of the agent loop: moving a role to another provider's model when its provider
 * hits a limit, and running one tool call the model asked for. HandOffAsync picks a successor
 * model, builds a fresh one-message conversation that carries the earlier context, reruns
 * RunLoopAsync and merges the results. RunOneToolAsync tells the UI about the call, applies the
 * role guards, then sends the call to the scout, a local tool or the SOLIDWORKS bridge, with an
 * approval round-trip when the bridge asks for one. It returns the result block, a log line and a
 * flag that stops the run. Both methods use shared session state: _exhausted and
 * _deliveredComments are read under locks, and _approvalWaited collects time spent waiting on the
 * engineer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Journal;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Starts a replacement run after the current model's provider hit a limit. It returns the
    /// successor's LoopResult with the earlier final text and tool log put in front of the
    /// successor's own.
    /// </summary>
    private async Task<LoopResult> HandOffAsync(
        ProviderClient client, string role, ModelInfo model, string? effort, string system,
        List<ToolUnion> tools, List<MessageParam> messages, IAgentUi ui,
        UsageMeter meter, string? submitTool, int maxTurns, string kind,
        List<string> log, string finalText, CancellationToken ct)
    {
        var r0 = model.Id;
        var ex = Exhausted();
        // Fallback gets the failing model id, the exhausted providers, a key check, and whether
        // the role is executor, lead or reviewer; a null result means no other model can take
        // over.
        var resume = AutoRouting.Fallback(r0, ex, ProviderAccess.HasKey,
            role is "executor" or "lead" or "reviewer");

        // With no successor, or no turns left to hand over, the run ends with an exception. Its
        // message is the network one only when at least one provider is exhausted and every
        // exhausted entry was recorded as a connection failure.
        if (resume is null || maxTurns <= 0)
        {
            var exDetail = string.Join(", ", Exhausted());
            bool network;
            // _exhausted is shared session state, so its values are read under its lock.
            lock (_exhausted)
                network = _exhausted.Count > 0 && _exhausted.Values.All(v => v.Item2 == "connection failure");
            throw new InvalidOperationException(network
                ? $"The connection to the AI providers failed ({exDetail}). Check this PC's internet connection or proxy, then send the request again. Work done so far stays in SOLIDWORKS."
                : $"Every AI provider with a saved key hit a limit ({exDetail}). Add credit or another provider's key in Settings, or wait for the rate limit to reset. Work done so far stays in SOLIDWORKS.");
        }

        var next = SwAssistant.Host.Models.Get(resume);
        var reason = ProviderLimitException.Said(model.Provider, kind);
        ui.Emit(new { type = "activity", text = $"{SwAssistant.Host.Models.Get(model.Id).Label}: {reason} - continuing with {next.Label}" });
        // Capitalises the first character of the reason for the chat line, so "hit a limit" reads
        // "Hit a limit - the executor continues with ...". This needs a non-empty reason.
        ui.Emit(new { type = "assistant", text = $"_{char.ToUpperInvariant(reason[0])}{reason[1..]} - the {role} continues with **{next.Label}** (cheapest available default of another provider)._" });
        // Records the handoff in the run trace as a separate entry, naming the old provider, the
        // kind of limit and the successor's id.
        RunTrace.Append(ConversationId, role, model.Id, 0, "(provider limit)", true, 0,
            $"{model.Provider} {kind} -> {next.Id}");

        // A handoff: the successor sees the instruction, any earlier handoffs, what the previous
        // model did (tool calls + reasons), and any comment the engineer added meanwhile.
        var first = messages.FirstOrDefault(m => m.Role == Role.User);
        // The first user message is the original instruction. Tool-result blocks are dropped
        // because the new conversation has none of the tool_use blocks they would answer.
        var blocks = new List<ContentBlockParam>();
        if (first is not null)
        {
            if (first.Content.TryPickContentBlockParams(out var bs))
                blocks.AddRange(bs.Where(b => !b.TryPickToolResult(out _)));
            else if (first.Content.TryPickString(out var s))
                blocks.Add(new TextBlockParam { Text = s });
        }
        var last = messages.LastOrDefault(m => m.Role == Role.User);
        // Text from the latest user message is added only when it is a different message from the
        // first, so a one-message conversation is not copied twice.
        if (last is not null && !ReferenceEquals(last, first) && last.Content.TryPickContentBlockParams(out var lbs))
            foreach (var b in lbs)
                if (b.TryPickText(out var t))
                    blocks.Add(new TextBlockParam { Text = t.Text });

        List<string> delivered;
        // Takes a snapshot under the lock so comments added while the prompt is built do not
        // change the list mid-join.
        lock (_deliveredComments) delivered = [.. _deliveredComments];
        if (delivered.Count > 0)
            blocks.Add(new TextBlockParam
            {
                Text = "<engineer_comment>Comments the engineer added during this work (still binding):\n"
                    + string.Join("\n", delivered.Select(c => "- " + c)) + "</engineer_comment>"
            });

        // Only the last 25 tool-log lines are passed on, with an order to inspect the model's real
        // state rather than redo finished steps.
        blocks.Add(new TextBlockParam
        {
            Text = $"<runtime_note>The previous AI model ({model.Id}) stopped: {reason}. You continue its work. "
                + (log.Count > 0 ? "Its tool calls so far:\n" + string.Join("\n", log.TakeLast(25)) + "\n" : "")
                + "Continue from the ACTUAL current SOLIDWORKS state - inspect before acting, never repeat completed creation steps.</runtime_note>"
        });
        var contSeed = new List<MessageParam>
        {
            new() { Role = Role.User, Content = blocks },
        };

        // The successor gets the same system prompt, tools and turn budget, but starts from the
        // single seed message instead of the old history.
        var r = await RunLoopAsync(client, role, next, effort, system, tools, contSeed, ui, meter, submitTool, maxTurns, ct);
        return r with { FinalText = finalText + r.FinalText, ToolLog = [.. log, .. r.ToolLog] };
    }

    /// <summary>Runs one tool call against the right place, with journal + cancellation handling.</summary>
    private async Task<(ToolResultBlockParam Result, string LogLine, bool IsFatal)> RunOneToolAsync(
        ToolUseBlock tu, IAgentUi ui, string role, CancellationToken ct)
    {
        // codeText is the raw JSON input, cut to 300 characters plus an ellipsis, and is used in
        // error messages and the log line.
        var codeInput = JsonSerializer.SerializeToElement(tu.Input);
        var codeText = codeInput.GetRawText();
        if (codeText.Length > 300) codeText = codeText[..300] + "…";

        NoteOperation(tu.Name, codeInput);
        // Reference look-ups (SOLIDWORKS Help / Knowledge Base) are quiet: one
        // status line, not an activity entry per query.
        if (ReferenceLookup.IsQuiet(tu.Name))
            ui.Emit(new { type = "tool_call", id = tu.ID, name = "reference_lookup",
                label = ReferenceLookup.Label(codeInput), input = new { }, role, logMessage = true });
        else
            ui.Emit(new { type = "tool_call", id = tu.ID, name = tu.Name, input = codeInput, role });

        try
        {
            // A cancellation seen before any work returns a fatal error, so the loop stops instead
            // of going on to the next call.
            if (ct.IsCancellationRequested)
                return Err(ToolError(tu, ui, "Cancelled by the user.", codeText), true);

            // Refusals for breaking a role rule are not fatal: the model gets the message and can
            // change course.
            if (role is "lead" or "reviewer" && !_leadAllowed.Contains(tu.Name))
                return Err(ToolError(tu, ui, "The lead engineer only inspects (read-only). Put changes into the plan/review instead.", codeText), false);

            if (role == "executor")
            {
                // Hard guard: refuse any action that would switch the active part/assembly.
                var docMoved = DocumentTarget.Refuse(_docTarget, tu.Name, codeInput);
                // Refuse returns a message when the call would move work off the target document,
                // and null when the call may go ahead.
                if (docMoved is not null)
                    return Err(ToolError(tu, ui, docMoved, codeText), false);

                // A batch call carries its own list of tool names, so each entry is checked as if
                // it were called alone. Entries that are not objects or that have no string "tool"
                // are skipped, and a missing "arguments" goes in as a default element.
                if (tu.Name == "execute_operations" && codeInput.ValueKind == JsonValueKind.Object
                    && codeInput.TryGetProperty("operations", out var opsEl) && opsEl.ValueKind == JsonValueKind.Array)
                {
                    // Each sub-operation goes through the same guard as a single call.
                    foreach (var o in opsEl.EnumerateArray())
                    {
                        if (o.ValueKind != JsonValueKind.Object) continue;
                        if (!o.TryGetProperty("tool", out var ot) || ot.ValueKind != JsonValueKind.String) continue;
                        var reason = DocumentTarget.Refuse(_docTarget, ot.GetString()!,
                            o.TryGetProperty("arguments", out var a) ? a : default);
                        if (reason is not null)
                            return Err(ToolError(tu, ui, $"Step {ot.GetString()}: {reason}", codeText), false);
                    }
                }
            }

            // In cursor-only mode the message must say plainly why an API tool
            // is not available.
            if (role == "executor" && CursorOnly)
            {
                // A null name set puts no limit on tools; view_model is allowed even when it is
                // not in the set.
                var cursorNames = _cursorNames.Item1;
                if (cursorNames is not null && !cursorNames.Contains(tu.Name) && tu.Name != "view_model")
                    return Err(ToolError(tu, ui, $"Cursor control is on: do this on screen with ui_action / ui_screenshot. The API tool {tu.Name} is not available until the engineer switches the cursor button off.", codeText), false);
            }

            // The scout is read-only too - it observes, you act.
            if (role is "side" or "scout" && !_readAllowed.Contains(tu.Name))
                return Err(ToolError(tu, ui, "Read-only tools only.", codeText), false);

            // The second mind must not fight the first over SOLIDWORKS. While the
            // engineer's work is running, it answers from the memory it already
            // has and says what it would check once the work has finished.
            if (role == "side" && _mainBusy && !_local.ContainsKey(tu.Name))
                return Err(ToolError(tu, ui, "SOLIDWORKS is busy with the main task right now. Answer from the context you have and say what you would check.", codeText), false);

            // The scout is its own role and lot: it runs several SOLIDWORKS calls
            // of its own (capture the view, read what it sees) and must not spend
            // the build role's hands or its step budget to do so.
            ToolOutput output;
            // The scout runs through ScoutAsync, not through the bridge call below.
            if (tu.Name == "ask_scout")
            {
                output = await ScoutAsync(codeInput, ui, ct);
            }
            else if (_local.TryGetValue(tu.Name, out var localTool))
            {
                output = await localTool.ExecuteAsync(codeInput, ct);
                // A metered local tool reports its usage once after it runs; that usage is booked
                // under "scout" and the new totals are sent to the UI.
                if (localTool is IMeteredTool metered && metered.TakeUsage() is { } used)
                {
                    Meter("scout", used.Item1, used.Item2, _current, null);
                    ui.Emit(MeterEvent());
                }
                // Opens the conventions panel in the UI for every role except side.
                if (tu.Name == "request_convention_drawings" && role != "side")
                    ui.Emit(new { type = "conv_open", reason = LocalToolCatalog.S(codeInput, "reason") ?? "" });
            }
            else
            {
                // view_model goes to the bridge under the name capture_views; every other name is
                // passed as it is.
                var bridgeName = tu.Name == "view_model" ? "capture_views" : tu.Name;
                var waitQuestion = tu.Name == "ask_here"
                    ? System.Diagnostics.Stopwatch.StartNew() : null;
                if (waitQuestion is not null)
                    ui.Emit(new { type = "assistant", text = "**Asking you in SOLIDWORKS, at my cursor:** "
                        + Str(codeInput, "question") });
                // The first bridge call uses the "return" mode; if the reply asks for approval,
                // the same call is sent again below in "approved" mode.
                var raw = await _bridge.CallToolAsync(bridgeName, codeInput, "return", ct);
                if (waitQuestion is not null)
                {
                    // The engineer's reading time must not count against the model.
                    _approvalWaited += waitQuestion.Elapsed;
                    // The bridge reply is parsed only to echo the engineer's answer into the chat.
                    // A parse failure is ignored because FromBridge below still passes the reply
                    // to the model.
                    try
                    {
                        var answered = System.Text.Json.Nodes.JsonNode.Parse(
                            FromBridge(raw).Content.OfType<SwAssistant.Host.Engineering.TextItem>()
                                .FirstOrDefault()?.Text ?? "{}");
                        var said = answered?["answer"]?.GetValue<string>();
                        var moved = answered?["moved"]?.GetValue<bool>() == true;
                        if (said is not null)
                            ui.Emit(new { type = "user", text = "(at the cursor) " + said
                                + (moved ? " - and I moved your arrow to the right spot" : ""),
                                attachments = Array.Empty<string>(), index = 0 });
                    }
                    catch { /* the plain answer still reaches the model */ }
                }

                // The tool has not done its work yet; it runs only after the engineer approves it
                // through the UI.
                if (raw.TryGetProperty("needsApproval", out var needs) && needs.GetBoolean())
                {
                    // A null risk value falls back to "modify".
                    var risk = raw.GetProperty("risk").GetString() ?? "modify";
                    // Someone reading the options is not idle work for the model:
                    // the clock stops while we wait.
                    var waited = System.Diagnostics.Stopwatch.StartNew();
                    var approved = await ui.RequestApprovalAsync(tu.ID, tu.Name, risk, codeInput, ct);
                    _approvalWaited += waited.Elapsed;
                    // A decline is fatal, and its text starts with the prefix that the fatal check
                    // below looks for.
                    if (!approved)
                        return Err(ToolError(tu, ui, "The user declined this action. Do not retry it; adjust the plan or ask the user.", codeText), true);
                    raw = await _bridge.CallToolAsync(bridgeName, codeInput, "approved", ct);
                }
                output = FromBridge(raw);
            }

            var text = output.Content.OfType<TextItem>().FirstOrDefault()?.Text ?? "";
            // A license refusal stops the run instead of burning the step budget on
            // the same dead end: retrying it on a machine with no seat changes nothing.
            var fatal = output.IsError && (text.StartsWith("LICENSE: ", StringComparison.Ordinal)
                || text.StartsWith("The user declined this action", StringComparison.Ordinal));
            // Scout answers keep up to 2500 characters in the log and other tools keep 240, so a
            // 500-character result becomes 240 characters plus an ellipsis. Newlines become spaces
            // so each call stays on one log line.
            var logCap = tu.Name == "ask_scout" ? 2500 : 240;
            if (text.Length > logCap) text = text[..logCap] + "…";
            return (ToResult(tu, output, ui),
                $"- {tu.Name} {codeText} → {(output.IsError ? "ERROR " : "")}{text.Replace('\n', ' ')}",
                fatal);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the awaited work is fatal, like the check at the start.
            return Err(ToolError(tu, ui, "Cancelled by the user.", codeText), true);
        }
        catch (BridgeException ex)
        {
            // A bridge failure is fatal and stops the run.
            return Err(ToolError(tu, ui, ex.Message, codeText), true);
        }
        catch (Exception ex)
        {
            // Any other exception goes back to the model as a non-fatal tool error, so it can try
            // another approach.
            return Err(ToolError(tu, ui, ex.Message, codeText), false);
        }
    }
}
