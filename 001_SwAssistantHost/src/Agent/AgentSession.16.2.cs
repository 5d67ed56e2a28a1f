using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

// One conversation with one model role (lead or executor). Owns the message history and
// the Claude API calls. Kept separate from the tools and the WebSocket plumbing so each
// stays small.
public sealed partial class AgentSession
{
    [RequiresUnreferencedCode("Messages serialization")]
    public async Task<LoopResult> RunLoopAsync(
        AnthropicClient client, string role, ModelChoice model,
        string effort, string system, IReadOnlyList<ToolUnion> tools, List<MessageParam> messages,
        IAgentUi ui, UsageMeter meter, string? submitTool, int maxTurns, CancellationToken ct)
    {
        // A provider currently marked exhausted goes straight to the fallback route.
        if (Exhausted().Contains(model.Provider))
            return await ContinueOnFallbackAsync(client, role, model, effort, system, tools, messages, ui, meter, submitTool,
                maxTurns, ct, new List<string>(), "",
                _exhausted.TryGetValue(model.Provider, out var held) ? held.kind : "limit");
        var allChanges = new List<string>();
        var lastText = new StringBuilder();

        var repeatedFailures = 0;
        var requireAllow = _routing != null && role == "executor";
        var compactedAt = new List<(int index, List<(string id, bool error, string text)> results)>();
        var lastCalls = new Queue<string>();     // fingerprints of the most recent tool calls
        var executorTurns = 0;
        var readLoopTurns = 0;                   // consecutive inspect-only turns
        var afterChange = false;                 // the previous tool call was a successful change
        var viewChurn = new ViewChurn();         // repeated delete/recreate cycles of views
        string? viewChurnNudge = null;
        // Idle-time rule: no progress for a while earns the executor a nudge, and after
        // another grace with nothing the session asks the engineer instead of burning
        // tokens in silence. Approval waits are not idleness: time spent waiting for the
        // engineer is taken out of the idle time.
        var sinceProgress = Stopwatch.StartNew();
        var approvalWaitedAtProgress = _approvalWaited;
        // Idle time excludes approval waits since the last progress point. Example: 9 minutes
        // elapsed with 4 of them waiting for approval counts as 5 minutes idle.
        TimeSpan Idle() => sinceProgress.Elapsed - (_approvalWaited - approvalWaitedAtProgress);
        var nudgedForIdle = false;
        var rebuildsSinceLastShot = 0;
        var fullContextNudged = false;

        for (int turn = 0; turn < maxTurns; turn++)
        {
            ct.ThrowIfCancellationRequested();
            CompactToolResults(messages, compactedAt);

            // Side questions bypass routing checks before each call.
            if (_routing != null && role != "side") _routing.BeforeCall(_settings, meter, model);

            // The cache marker goes on the stable system prompt, so thinking updates lower
            // down the conversation reprocess without invalidating it.
            var blocks = new List<TextBlockParam> { new TextBlockParam { Text = system, CacheControl = new CacheControlEphemeral() } };
            // quick plan approval caps the lead's output at 32000 tokens; otherwise the
            // role's own cap applies.
            var maxTokens = (role == "lead" && _settings?.PlanApproval == "quick") ? 32000 : OutputCap(role, model);
            // Models with adaptive thinking get it with an effort setting; others are sent
            // without a thinking configuration.
            var p = model.AdaptiveThinking
                ? new MessageCreateParams
                {
                    Model = model.Id,
                    MaxTokens = maxTokens,
#pragma warning disable 0618
                    System = blocks,
#pragma warning restore 0618
                    Tools = tools,
                    Messages = messages,
                    CacheControl = new CacheControlEphemeral(),
                    Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized },
                    OutputConfig = new OutputConfig { Effort = ParseEffort(effort) },
                }
                : new MessageCreateParams
                {
                    Model = model.Id,
                    MaxTokens = maxTokens,
#pragma warning disable 0618
                    System = blocks,
#pragma warning restore 0618
                    Tools = tools,
                    Messages = messages,
                    CacheControl = new CacheControlEphemeral(),
                };

            // Only those three contact the model worth narrating; dialogue helpers stay silent
            if (role is "lead" or "reviewer" or "executor")
                ui.Emit(new { type = "activity", text = $"Waiting for {model.Label} ({WaitingFor(role, turn)})" });
            var turnTimer = Stopwatch.StartNew();
            var gateway = GatewayContext.Begin(role);
            // Lead, reviewer and executor show their thinking live; other roles stream quietly.
            var live = role is "lead" or "reviewer" or "executor"
                ? new LiveThinking(ui, role, model.Label, WaitingFor(role, turn)) : null;

            Message msg;
            try
            {
                try { msg = await client.CreateAsync(p, ct, effort, messages, live?.Answer); }
                finally { live?.Close(); }
            }
            catch (ProviderLimitException limit)
            {
                // One turn hit a cap (monthly, pay-as-you-go spend, temporary usage limit):
                // carry on down the rest of the route for this answer, and mark the provider
                // exhausted for a while so later answers skip it until the cap returns.
                ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1,
                    turnTimer.ElapsedMilliseconds, null, $"provider_limit_{limit.Kind.Replace(' ', '_')}");
                // The provider stays marked exhausted until the hold time for this kind of cap
                // elapses; later calls and sessions check _exhausted first.
                lock (_exhausted)
                    _exhausted[model.Provider] = (DateTime.UtcNow.AddMinutes(ProviderLimitException.HoldMinutes(limit.Kind)), limit.Kind);
                // Only the turns left are passed on, so the fallback cannot exceed the original
                // maxTurns; changes and text so far carry over.
                return await ContinueOnFallbackAsync(client, role, model, effort, system, tools, messages, ui, meter, submitTool,
                    maxTurns - turn, ct, allChanges, lastText.ToString(), limit.Kind);
            }
            catch (BilledResponseException b)
            {
                // Credits were consumed but the response is unusable as an answer (e.g.
                // thinking-only). Log and record the spend BEFORE rethrowing, so the
                // provider's own billing view explains the balance change.
                ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1,
                    turnTimer.ElapsedMilliseconds, b.Usage, "billed_unusable");
                // Usage is metered and shown before the exception leaves, so spend on unusable
                // answers is still counted.
                Meter(role, model.Id, b.Usage, meter, gateway);
                ui.Emit(MeterEvent());
                throw;
            }
            catch
            {
                // Cancelled or failed before any response arrived
                ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1,
                    turnTimer.ElapsedMilliseconds, null, "request_failed_or_cancelled");
                // No usage is metered here: no response means nothing is known to have been
                // billed.
                throw;
            }
            ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1,
                turnTimer.ElapsedMilliseconds, msg.Usage, msg.StopReason?.ToString() ?? "unknown", gateway.Billed);
            Meter(role, model.Id, msg.Usage, meter, gateway);
            ui.Emit(MeterEvent());

            // Echo the whole assistant turn back (text + tool_use) before any tool results
            var assistantBlocks = new List<ContentBlockParam>();
            var pendingTools = new List<ToolUseBlock>();
            JsonElement? submitInput = null;
            string? submitCallId = null;
            // Text is reset every turn, so lastText only ever holds the text of the most recent
            // response.
            lastText.Clear(); // only the final text turn is the answer

            foreach (ContentBlock b in msg.Content)
            {
                if (b.TryPickThinking(out var thinking))
                {
                    // Thinking blocks are echoed back with their signatures unchanged; the
                    // assistant turn is replayed as the model produced it.
                    assistantBlocks.Add(new ThinkingBlockParam { Thinking = thinking.Thinking, Signature = thinking.Signature });
                    if (!string.IsNullOrWhiteSpace(thinking.Thinking)
                        // skipped when the live view already showed it
                        && (live == null || !live.Shown))
                        ui.Emit(new { type = "thinking", role, text = thinking.Thinking });
                }
                else if (b.TryPickRedactedThinking(out var redacted))
                    assistantBlocks.Add(new RedactedThinkingBlockParam { Data = redacted.Data });
                else if (b.TryPickText(out var text))
                {
                    assistantBlocks.Add(new TextBlockParam { Text = text.Text });
                    lastText.Append(text.Text);
                    // The executor's narration is shown as it comes, unless its steps run
                    // under review.
                    if (role == "executor" && !requireAllow && !string.IsNullOrWhiteSpace(text.Text))
                        ui.Emit(new { type = "assistant", text = text.Text });
                }
                else if (b.TryPickToolUse(out var use))
                {
                    assistantBlocks.Add(new ToolUseBlockParam { ID = use.ID, Name = use.Name, Input = use.Input });
                    if (submitTool != null && use.Name == submitTool)
                    {
                        // The submit payload is captured as a JSON element and the submit call is
                        // kept out of pendingTools, so it is never executed as a tool.
                        submitInput = JsonSerializer.SerializeToElement(use.Input);
                        submitCallId = use.ID;
                    }
                    else
                        pendingTools.Add(use);
                }
            }

            // A response with no content blocks adds no empty assistant message to the history.
            if (assistantBlocks.Count > 0)
                messages.Add(new MessageParam { Role = Role.Assistant, Content = assistantBlocks });

            if (submitInput is not null)
            {
                // Once per lead conversation: if the plan cannot stand as warranted, hand it
                // back with a precise instruction instead of handing the engineer a plan for
                // something that was never checked.
                if (role == "lead" && !_submitRejected && turn < maxTurns - 1)
                {
                    var planFault = _submitCheck?.Invoke(submitInput.Value);
                    if (planFault != null)
                    {
                        _submitRejected = true;
                        // Every tool_use in the assistant turn needs a matching tool_result in the
                        // next user message, so the unexecuted calls alongside the submit get "Not
                        // executed." results too.
                        var feedback = new List<ContentBlockParam>();
                        foreach (var t in pendingTools)
                            feedback.Add(new ToolResultBlockParam
                            {
                                ToolUseID = t.ID, IsError = true,
                                Content = "Not executed."
                            });
                        feedback.Add(new ToolResultBlockParam
                        {
                            ToolUseID = submitCallId!, IsError = true,
                            Content = planFault
                        });
                        messages.Add(new MessageParam { Role = Role.User, Content = feedback });
                        ui.Emit(new { type = "activity",
                            text = "Plan sent back to the lead engineer: it left investigation to the builder" });
                        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(plan rejected)",
                            isError: true, elapsedMs: 0, planFault.Length > 400 ? planFault[..400] : planFault);
                        continue;
                    }
                }
                // A comment typed while this call ran would otherwise be seen only if the
                // loop happened to run another turn afterwards. Deliver it first, and do
                // not finish: the engineer's instruction supersedes what is being submitted.
                if (turn < maxTurns - 1)
                {
                    var waiting = TakeComments(role, ui);
                    if (waiting is { Count: > 0 })
                    {
                        var feedback = new List<ContentBlockParam>();
                        foreach (var t in pendingTools)
                            feedback.Add(new ToolResultBlockParam
                            {
                                ToolUseID = t.ID, IsError = true,
                                Content = "Not executed."
                            });
                        feedback.Add(new ToolResultBlockParam
                        {
                            ToolUseID = submitCallId!, IsError = true,
                            Content = $"Not submitted yet: the engineer added a comment while you were working (below). Take it into account and call {submitTool} again."
                        });
                        feedback.AddRange(waiting);
                        messages.Add(new MessageParam { Role = Role.User, Content = feedback });
                        continue;
                    }
                }
                return new LoopResult(lastText.ToString(), allChanges, submitInput, false, false, false, false);
            }

            var stop = msg.StopReason?.ToString() ?? "";
            if (stop.Contains("refusal", StringComparison.OrdinalIgnoreCase))
            {
                ui.Emit(new { type = "error", text = $"{model.Label} declined this request. Try rephrasing it." });
                return new LoopResult(lastText.ToString(), allChanges, null, false, BlockedByTool: true, false, false);
            }

            if (pendingTools.Count == 0)
            {
                // A paused long turn needs the conversation handed back unchanged: appending
                // a blank or unrelated follow-up first changes what the server resumes.
                if (stop.Contains("pause_turn", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A comment typed while this call was still in flight would otherwise be
                // dismissed as dialogue: deliver it and run another turn so the engineer
                // gets an answer to what they actually said.
                if (turn < maxTurns - 1)
                {
                    var waiting = TakeComments(role, ui);
                    if (waiting is { Count: > 0 })
                    {
                        messages.Add(new MessageParam { Role = Role.User, Content = waiting });
                        continue;
                    }
                }

                var cutOff = stop.Contains("max_tokens", StringComparison.OrdinalIgnoreCase);

                // The submit tool was expected but not called: if the answer was cut off at
                // the output limit, lower the effort and ask for a compact call; otherwise
                // just ask for the call.
                if (submitTool != null && turn < maxTurns - 1)
                {
                    if (cutOff)
                    {
                        // Effort drops only on a cut-off, and the lowered value carries into every
                        // later turn of this loop.
                        effort = LowerEffort(effort);
                        ui.Emit(new { type = "activity", text = $"{model.Label}'s answer was too long and was cut off - asking for a compact one" });
                        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(output limit)",
                            isError: true, elapsedMs: 0, $"cut off at {maxTokens} output tokens - compact answer asked at {effort} effort");
                        messages.Add(new MessageParam
                        {
                            Role = Role.User,
                            Content = new List<ContentBlockParam>
                            {
                                new TextBlockParam
                                {
                                    Text = $"Your answer was cut off at the output limit before {submitTool} was called. " +
                                           "Do not restate it and do not think it through again. " +
                                           $"Call {submitTool} now, written compactly: short step lines, every operation with its arguments and no commentary, notes of a few words."
                                }
                            }
                        });
                        continue;
                    }

                    messages.Add(new MessageParam
                    {
                        Role = Role.User,
                        Content = new List<ContentBlockParam>
                        {
                            new TextBlockParam { Text = $"Now call {submitTool}." }
                        }
                    });
                    continue;
                }

                // The answer hit the output cap and no tool call followed: the text above is
                // incomplete. Say so, instead of ending success-shaped with nothing submitted.
                if (cutOff)
                    ui.Emit(new { type = "error", text = "The answer hit the output limit and was cut off. Say 'continue' to let it carry on." });

                // An executor expected to change the model that ends without a single
                // successful change hands over instead of finishing as a success.
                if (role == "executor" && _expectChanges && executorTurns == 0)
                {
                    RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(no progress)",
                        isError: true, elapsedMs: 0, $"ended after {turn + 1} turns without changing anything - handing over");
                    return new LoopResult(lastText.ToString(), allChanges, null, HandedBack: true, false, true, false);
                }

                // HandedBack is true exactly when the answer was cut off at the output limit.
                return new LoopResult(lastText.ToString(), allChanges, null, stop.Contains("max_tokens", StringComparison.OrdinalIgnoreCase), false, false, false);
            }

            var results = new List<ContentBlockParam>();
            var changedLog = new List<(string, bool, string)>();
            var anyError = false;
            foreach (var tool in pendingTools)
            {
                // Under review, once a tool was blocked or failures keep repeating, the
                // rest of the turn is skipped.
                if (requireAllow && (anyError || repeatedFailures >= 4))
                {
                    results.Add(new ToolResultBlockParam
                    {
                        ToolUseID = tool.ID, IsError = true,
                        Content = "Not executed: paused for review after a blocked or repeatedly failing operation."
                    });
                    continue;
                }

                var toolTimer = Stopwatch.StartNew();
                var (result, output, toolError) = await ExecuteToolAsync(tool, role, ui, ct);
                results.Add(result);
                allChanges.Add(output);
                // The executor's build record: every executed tool output, successes and
                // failures alike.
                if (role == "executor") lock (_buildLog) _buildLog.Add(output);
                changedLog.Add((tool.ID, result.IsError ?? false, output.Length > 600 ? output[..600] + "…" : output));
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, tool.Name, result.IsError ?? false, toolTimer.ElapsedMilliseconds, output);
                anyError |= toolError;

                // Read-only tools neither count as failures nor reset the streak; only mutating
                // calls move repeatedFailures.
                if (!_readAllowed.Contains(tool.Name))
                    repeatedFailures = result.IsError ?? false ? repeatedFailures + 1 : 0;

                // The fingerprint includes executorTurns, so identical calls separated by a
                // successful change never count as repeats of each other.
                var callId = tool.Name + JsonSerializer.Serialize(tool.Input) + "#" + executorTurns;

                // A rebuild or context read right after a successful change is redundant:
                // count them.
                if (afterChange && tool.Name is "rebuild" or "get_model_context")
                    rebuildsSinceLastShot++;
                afterChange = IsProgress(tool.Name) && !result.IsError.GetValueOrDefault();
                // Progress is a successful mutating call: it resets the idle clock, rebases the
                // approval-wait baseline and re-arms the idle nudge. executorTurns counts these
                // changes, not loop turns.
                if (IsProgress(tool.Name) && !result.IsError.GetValueOrDefault()) { executorTurns++; sinceProgress.Restart(); approvalWaitedAtProgress = _approvalWaited; nudgedForIdle = false; }
                if (role == "executor")
                {
                    var churnNudge = viewChurn.Record(tool.Name,
                        JsonSerializer.SerializeToElement(tool.Input), result.IsError.GetValueOrDefault());
                    if (churnNudge != null) viewChurnNudge = churnNudge;
                }
                lastCalls.Enqueue(callId);
                // Only the last six fingerprints are kept; three identical ones among them trigger
                // the repeat nudge.
                if (lastCalls.Count > 6) lastCalls.Dequeue();
            }

            // A turn whose tool calls were all reads/checks counts toward the inspection
            // loop; a mutating tool in the mix resets it.
            {
                var readLoop = pendingTools.All(t => _readAllowed.Contains(t.Name));
                readLoopTurns = readLoop ? readLoopTurns + 1 : 0;
            }

            // The same call with identical arguments three times among the recent calls:
            // deterministic, so a fourth will not differ.
            var repeated = lastCalls.GroupBy(x => x).Any(g => g.Count() >= 3);
            if (role == "executor")
            {
                // Either trigger appends one note, then clears the fingerprints and the inspection
                // count so the same nudge does not fire again next turn.
                if (repeated || readLoopTurns >= 8)
                {
                    var nudge = repeated
                        ? "You have repeated the same call three times with the same arguments. It will not give a different result: change the approach (other tool, other entity/view, or the next plan step)."
                        : "You have only inspected for 8 turns without changing anything. Stop re-reading: carry out the next plan step now with the facts you already have.";
                    ui.Emit(new { type = "activity", text = $"Nudged the executor: {(repeated ? "repeated call" : "inspection loop")}" });
                    RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, nudge);
                    results.Add(new TextBlockParam { Text = $"<runtime_note>{nudge}</runtime_note>" });
                    lastCalls.Clear();
                    readLoopTurns = 0;
                }
            }

            // Separate rebuild / context calls right after successful changes are
            // redundant: say so, once per session.
            if (role == "executor" && rebuildsSinceLastShot >= 3 && !fullContextNudged)
            {
                fullContextNudged = true;
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0,
                    "Every modifying tool already rebuilds and returns rebuild_errors, and get_model_context is cached per model state (it is current after your changes). Skip separate rebuild / get_model_context calls after each step, and send runs of known operations in ONE execute_operations call.");
                results.Add(new TextBlockParam { Text = "<runtime_note>Every modifying tool already rebuilds and returns rebuild_errors, and get_model_context is cached per model state (it is current after your changes). Skip separate rebuild / get_model_context calls after each step, and send runs of known operations in ONE execute_operations call.</runtime_note>" });
            }
            // stalled is decided before the idle nudge, so a turn already past StallStop skips the
            // nudge and ends with a hand-over after its results are appended.
            var stalled = role == "executor" && _expectChanges
                && Idle() >= StallStop;
            if (role == "executor" && _expectChanges && !stalled
                && !nudgedForIdle && Idle() >= StallNudge)
            {
                nudgedForIdle = true;
                var nudge = $"{(int)Idle().TotalMinutes} minutes without a change. Stop analysing: execute the next plan step NOW with the " +
                    "plan's values (batch the following steps in execute_operations). The plan was investigated and approved - do not re-derive it.";
                ui.Emit(new { type = "activity", text = "Nudged the builder: minutes without a change" });
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, nudge);
                results.Add(new TextBlockParam { Text = $"<runtime_note>{nudge}</runtime_note>" });
            }
            // Views deleted and recreated over and over: pass the churn note on.
            if (viewChurnNudge != null)
            {
                ui.Emit(new { type = "activity", text = "Nudged the executor: views deleted and recreated" });
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, viewChurnNudge);
                results.Add(new TextBlockParam { Text = $"<runtime_note>{viewChurnNudge}</runtime_note>" });
                viewChurnNudge = null;
            }
            // A typed comment lands in the next turn as part of the same exchange the
            // model just wrote, not as a separate message after it.
            results.AddRange(TakeComments(role, ui));
            messages.Add(new MessageParam { Role = Role.User, Content = results });
            // Records where this turn's results sit so CompactToolResults can shrink them on later
            // turns; output was cut to 600 characters for this record.
            compactedAt.Add((messages.Count - 1, changedLog));

            // Stalled past every grace: the idle-time rule ends here with a hand-over
            // instead of a done, marked so the engineer can be asked rather than stopped on.
            if (stalled)
            {
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(stalled)", true, (long)Idle().TotalMilliseconds,
                    $"{(int)Idle().TotalMinutes} min without a change (approval waits excluded) - stopping to ask the engineer");
                return new LoopResult(lastText.ToString(), allChanges, null, HandedBack: true, false, true, Stalled: true);
            }

            // Same bail-out for a model that keeps reading without ever executing: hand it
            // back so the run reports truthfully instead of the nudges looping to the turn
            // cap.
            if (role == "executor" && executorTurns == 0 && turn + 1 >= 12)
            {
                RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(no progress)",
                    isError: true, elapsedMs: 0, $"{turn + 1} turns without a successful change - handing over");
                return new LoopResult(lastText.ToString(), allChanges, null, HandedBack: true, false, true, false);
            }

            ct.ThrowIfCancellationRequested();

            // Under review, a blocked call or four failing mutations in a row end the loop after
            // the results are recorded, so they reach the history before the hand-back.
            if (requireAllow && (anyError || repeatedFailures >= 4))
                return new LoopResult(lastText.ToString(), allChanges, null, HandedBack: true, BlockedByTool: anyError, false, false);
        }

        // Reached only when every turn was used without a return; HandedBack is set so the run
        // does not count as finished.
        ui.Emit(new { type = "error", text = $"{(role == "lead" ? "Lead" : role == "side" ? "Side question" : "Executor")} stopped after {maxTurns} steps. Say 'continue' to keep going." });
        return new LoopResult(lastText.ToString(), allChanges, null, HandedBack: true, false, false, false);
    }
}
