/*
 * Drives one model role through repeated request and response turns. Each turn shrinks older tool
 * results, sends the system prompt, tools and conversation, then logs and meters the reply. The
 * reply is then handled in one of four ways: a refusal, a submit-tool call, a text-only answer
 * that may be nudged on, or tool calls that are run and whose results go back as one user message
 * with runtime notes. Counters kept across turns decide when to add a nudge or end with a
 * LoopResult. These cover failure streaks, inspect-only turns, repeated calls, time without a
 * change and the count of changes. Provider limits and refusals hand the unused turns to another
 * model, and `messages` is changed in place, so the caller sees the whole exchange.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession {
  // One role's loop: send the conversation with its tools, execute the tool calls,
  // feed the results back and repeat until the role submits, stops or runs out of turns.
  private async Task<LoopResult> RunLoopAsync(ProviderClient client, string role, ModelInfo model, string effort, string system,
      List<ToolUnion> tools, List<MessageParam> messages, IAgentUi ui, UsageMeter meter, string submitTool = null, int maxTurns = MaxExecutorTurns,
      CancellationToken ct = default) {
    // With the provider already exhausted, no request is sent: the fallback gets all turns, an
    // empty trace, and the held reason, or "limit" if the entry is gone by then.
    if (Exhausted().Contains(model.Provider))
      return await ContinueOnFallbackAsync(client, role, model, effort, system, tools, messages, ui, meter, submitTool, maxTurns, ct,
          new List<string>(), "", _exhausted.TryGetValue(model.Provider, out var held) ? held.Item2 : "limit");

    // `trace` collects every tool log of this loop and is returned, while `text` holds only the
    // latest response's text because it is cleared each turn.
    var trace = new List<string>();
    var text = new StringBuilder();
    int failStreak = 0;
    // Only the executor under routing is gated, so only it pauses on a blocked operation or a
    // failure streak.
    bool gated = _routing != null && role == "executor";
    // Each entry pairs the index of a tool-result message with short summaries, so
    // CompactToolResults can shrink older results before later requests.
    var compacted = new List<(int index, List<(string id, bool error, string text)> results)>();
    // Sliding window of the last six call keys, used to spot the same call made three times.
    var recent = new Queue<string>();
    int inspectTurns = 0;
    var churn = new ViewChurn();
    string churnNote = null;
    // Counts successful progress tools; it is also part of each call key, so repeating a call
    // after a change does not count as a repeat.
    int changes = 0;
    bool lastWasChange = false;
    int rebuildReads = 0;
    bool rebuildNudged = false;
    // Stall time is measured from the last change minus approval waits since then: 5 minutes
    // elapsed with `_approvalWaited` grown by 2 gives 3 minutes stalled.
    var sinceChange = Stopwatch.StartNew();
    var waitedAtChange = _approvalWaited;
    bool stallNudged = false;
    bool timeNoted = false;
    // The tracked tool that failed most recently and how many times in a row, used to offer the
    // cursor fallback.
    string failingTool = null;
    int failingCount = 0;
    bool cursorOffered = false;
    // Distinct reads made before the first change in recreate mode, capped at MaxFreshReads.
    var freshReads = new HashSet<string>();

    // Time without a change, approval waits excluded.
    TimeSpan Stalled() => sinceChange.Elapsed - (_approvalWaited - waitedAtChange);

    // Each pass is one model request; every `continue` appends a message and still uses up a turn.
    for (int turn = 0; turn < maxTurns; turn++) {
      ct.ThrowIfCancellationRequested();
      // Compaction runs before the parameters are built, so this request already carries the
      // shortened older results.
      CompactToolResults(messages, compacted);
      if (_routing != null && role != "side") _routing.BeforeCall(_settings, meter, model);

      var systemBlocks = new List<TextBlockParam> { new TextBlockParam { Text = system, CacheControl = new CacheControlEphemeral() } };
      // A lead under quick plan approval gets a fixed 32000-token cap; every other case takes
      // OutputCap for the role and model.
      int outputCap = role == "lead" && _settings?.PlanApproval == "quick" ? 32000 : OutputCap(role, model);
      // Only adaptive-thinking models get a thinking config and an effort setting in the request;
      // effort is still passed to CreateAsync in both cases.
      var parameters = model.AdaptiveThinking
        ? new MessageCreateParams {
            Model = model.Id,
            MaxTokens = outputCap,
            System = systemBlocks,
            Tools = tools,
            Messages = messages,
            CacheControl = new CacheControlEphemeral(),
            Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized },
            OutputConfig = new OutputConfig { Effort = ParseEffort(effort) },
          }
        : new MessageCreateParams {
            Model = model.Id,
            MaxTokens = outputCap,
            System = systemBlocks,
            Tools = tools,
            Messages = messages,
            CacheControl = new CacheControlEphemeral(),
          };

      bool visible = role is "lead" or "reviewer" or "executor";
      if (visible)
        ui.Emit(new { type = "activity", text = $"Waiting for {model.Label} ({WaitingFor(role, turn)})" });
      var watch = Stopwatch.StartNew();
      // The receipt opened here is handed to Meter, and its Billed value is logged with the
      // request.
      var receipt = GatewayContext.Begin(role);
      LiveThinking live = visible ? new LiveThinking(ui, role, model.Label, WaitingFor(role, turn)) : null;

      Message response;
      try {
        try {
          // `live` is closed in `finally`, so the streaming display ends even when the call
          // throws.
          response = await client.CreateAsync(parameters, ct, effort, messages, live?.Answer);
        } finally {
          live?.Close();
        }
      } catch (ProviderLimitException ex) {
        ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1, watch.ElapsedMilliseconds, null,
            "provider_limit_" + ex.Kind.Replace(' ', '_'), null);
        // The write is locked, and the hold length comes from the limit kind, so later loops skip
        // this provider until Exhausted no longer lists it.
        lock (_exhausted)
          _exhausted[model.Provider] = (DateTime.UtcNow.AddMinutes(ProviderLimitException.HoldMinutes(ex.Kind)), ex.Kind);
        // The fallback gets only the turns still unused (for example, 40 minus 3 leaves 37), plus
        // the trace and text gathered so far.
        return await ContinueOnFallbackAsync(client, role, model, effort, system, tools, messages, ui, meter, submitTool,
            maxTurns - turn, ct, trace, text.ToString(), ex.Kind);
      } catch (BilledResponseException ex) {
        // A response that was billed but is unusable is still metered and shown before rethrowing,
        // so its cost is counted.
        ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1, watch.ElapsedMilliseconds, ex.Usage, "billed_unusable", null);
        Meter(role, model.Id, ex.Usage, meter, receipt, false);
        ui.Emit(MeterEvent());
        throw;
      } catch {
        // Any other failure, cancellation included, is logged and rethrown unchanged.
        ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1, watch.ElapsedMilliseconds, null, "request_failed_or_cancelled", null);
        throw;
      }

      ApiRequestLog.Append(ConversationId, role, model, effort, turn + 1, watch.ElapsedMilliseconds, response.Usage,
          response.StopReason?.ToString() ?? "unknown", receipt.Billed);
      Meter(role, model.Id, response.Usage, meter, receipt, ProviderClient.ViaSubscription(response));
      ui.Emit(MeterEvent());

      // A refusal is found by a case-insensitive substring match on the stop reason.
      if (response.StopReason?.ToString()?.Contains("refusal", StringComparison.OrdinalIgnoreCase) == true) {
        string category = null;
        // Reading the category may throw; it then stays null and AfterRefusal decides without it.
        try { category = response.StopDetails?.Category?.ToString(); } catch { }
        var next = AfterRefusal(role, model, category, ui);
        // With no model left to try, the loop ends with empty text and its fifth flag set, the
        // same slot the gated stop fills with `blocked`.
        if (next == null) return new LoopResult("", trace, null, false, true, false, false, false);
        ui.Emit(new { type = "activity", text = $"{model.Label} declined this request - continuing with {next.Label}" });
        return await ContinueWithAsync(client, role, model, next, "it declined this request", effort, system, tools, messages, ui, meter,
            submitTool, maxTurns - turn, ct, trace, "");
      }

      // The assistant turn is rebuilt block by block, thinking signatures and redacted data
      // included, so the next request replays it in full.
      var assistant = new List<ContentBlockParam>();
      var toolUses = new List<ToolUseBlock>();
      JsonElement? submitted = null;
      string submitId = null;
      text.Clear();
      foreach (var block in response.Content) {
        if (block.TryPickThinking(out var thinking)) {
          assistant.Add(new ThinkingBlockParam { Thinking = thinking.Thinking, Signature = thinking.Signature });
          // Thinking is emitted here only when the live display did not already show it.
          if (!string.IsNullOrWhiteSpace(thinking.Thinking) && (live == null || !live.Shown))
            ui.Emit(new { type = "thinking", role, text = thinking.Thinking });
        } else if (block.TryPickRedactedThinking(out var redacted)) {
          assistant.Add(new RedactedThinkingBlockParam { Data = redacted.Data });
        } else if (block.TryPickText(out var said)) {
          assistant.Add(new TextBlockParam { Text = said.Text });
          text.Append(said.Text);
          // A gated executor's text is not shown to the user.
          if (role == "executor" && !gated && !string.IsNullOrWhiteSpace(said.Text))
            ui.Emit(new { type = "assistant", text = said.Text });
        } else if (block.TryPickToolUse(out var toolUse)) {
          assistant.Add(new ToolUseBlockParam { ID = toolUse.ID, Name = toolUse.Name, Input = toolUse.Input });
          // The submit call is captured, not run; if a response holds several, the last one wins.
          if (submitTool != null && toolUse.Name == submitTool) {
            submitted = JsonSerializer.SerializeToElement(toolUse.Input);
            submitId = toolUse.ID;
          } else {
            toolUses.Add(toolUse);
          }
        }
      }
      // An empty response adds no assistant message.
      if (assistant.Count > 0) messages.Add(new MessageParam { Role = Role.Assistant, Content = assistant });

      if (submitted.HasValue) {
        // The lead's submission is checked once per session and never on the final turn, so a
        // rejection always leaves a turn to resubmit.
        if (role == "lead" && !_submitRejected && turn < maxTurns - 1) {
          string rejection = _submitCheck?.Invoke(submitted.Value);
          if (rejection != null) {
            _submitRejected = true;
            var rejected = new List<ContentBlockParam>();
            // Every tool_use in the assistant message needs a matching result, so the other calls
            // get "Not executed." errors next to the rejection.
            foreach (var use in toolUses)
              rejected.Add(new ToolResultBlockParam { ToolUseID = use.ID, IsError = true, Content = "Not executed." });
            rejected.Add(new ToolResultBlockParam { ToolUseID = submitId, IsError = true, Content = rejection });
            messages.Add(new MessageParam { Role = Role.User, Content = rejected });
            ui.Emit(new { type = "activity", text = "Plan sent back to the lead engineer: it left investigation to the builder" });
            // The traced rejection is cut to 400 characters.
            RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(plan rejected)", true, 0, rejection.Length > 400 ? rejection[..400] : rejection);
            continue;
          }
        }
        // Comments the engineer added meanwhile delay the submission, but not on the final turn,
        // where it is accepted as is.
        if (turn < maxTurns - 1) {
          var comments = TakeComments(role, ui);
          if (comments != null && comments.Count > 0) {
            var held = new List<ContentBlockParam>();
            foreach (var use in toolUses)
              held.Add(new ToolResultBlockParam { ToolUseID = use.ID, IsError = true, Content = "Not executed." });
            held.Add(new ToolResultBlockParam {
              ToolUseID = submitId, IsError = true,
              Content = $"Not submitted yet: the engineer added a comment while you were working (below). Take it into account and call {submitTool} again.",
            });
            held.AddRange(comments);
            messages.Add(new MessageParam { Role = Role.User, Content = held });
            continue;
          }
        }
        // The submission is accepted; any other tool calls in the same response are never
        // executed.
        return new LoopResult(text.ToString(), trace, submitted, false, false, false, false, false);
      }

      string stop = response.StopReason?.ToString() ?? "";
      if (toolUses.Count == 0) {
        // A paused turn is sent again unchanged.
        if (stop.Contains("pause_turn", StringComparison.OrdinalIgnoreCase)) continue;
        if (turn < maxTurns - 1) {
          var comments = TakeComments(role, ui);
          if (comments != null && comments.Count > 0) {
            messages.Add(new MessageParam { Role = Role.User, Content = comments });
            continue;
          }
        }
        bool cutOff = stop.Contains("max_tokens", StringComparison.OrdinalIgnoreCase);
        // A role that must submit is kept going while turns remain, rather than ending on a
        // text-only reply.
        if (submitTool != null && turn < maxTurns - 1) {
          if (cutOff) {
            // The lowered effort stays for the remaining turns of this loop, because the parameter
            // itself is reassigned.
            effort = LowerEffort(effort);
            ui.Emit(new { type = "activity", text = $"{model.Label}'s answer was too long and was cut off - asking for a compact one" });
            RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(output limit)", true, 0,
                $"cut off at {outputCap} output tokens - compact answer asked at {effort} effort");
            messages.Add(new MessageParam {
              Role = Role.User,
              Content = new List<ContentBlockParam> {
                new TextBlockParam {
                  Text = $"Your answer was cut off at the output limit before {submitTool} was called. Do not restate it and do not think it through again. "
                       + $"Call {submitTool} now, written compactly: short step lines, every operation with its arguments and no commentary, notes of a few words.",
                },
              },
            });
            continue;
          }
          string reminder = submitTool == "stage_done"
            ? "You ended your turn without a tool call. If anything this stage owns is still missing - including what you just said you would do - do it now with the tools. Call stage_done only when nothing is left."
            : $"Now call {submitTool}.";
          messages.Add(new MessageParam { Role = Role.User, Content = new List<ContentBlockParam> { new TextBlockParam { Text = reminder } } });
          continue;
        }
        // Reached only without a submit tool or on the final turn.
        if (cutOff)
          ui.Emit(new { type = "error", message = "The answer hit the output limit and was cut off. Say 'continue' to let it carry on." });
        // In recreate mode a non-null RecreateLeft means work remains, and the builder is sent
        // back while a turn is left.
        if (role == "executor" && _recreate && !cutOff) {
          if (turn < maxTurns - 1) {
            string left = RecreateLeft(changes);
            if (left != null) {
              ui.Emit(new { type = "activity", text = "The rebuild is not finished - the builder carries on" });
              RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(rebuild not finished)", false, 0, left);
              messages.Add(new MessageParam {
                Role = Role.User,
                Content = new List<ContentBlockParam> { new TextBlockParam { Text = $"<runtime_note>{left}</runtime_note>" } },
              });
              continue;
            }
          }
          ui.Emit(new { type = "assistant", text = RecreateOutcome() });
        }
        // An executor expected to change the model that ended without any change hands over with
        // its third and sixth flags set.
        if (role == "executor" && _expectChanges && changes == 0) {
          RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(no progress)", true, 0,
              $"ended after {turn + 1} turns without changing anything - handing over");
          return new LoopResult(text.ToString(), trace, null, true, false, true, false, true);
        }
        return new LoopResult(text.ToString(), trace, null, cutOff, false, false, false, false);
      }

      var results = new List<ContentBlockParam>();
      var summaries = new List<(string id, bool error, string text)>();
      bool blocked = false;
      var outcomes = new List<(string name, bool error)>();
      foreach (var use in toolUses) {
        // Once a gated run is blocked or the failure streak hits MaxConsecutiveFailures, later
        // calls in the same batch get error results without running.
        if (gated && (blocked || failStreak >= MaxConsecutiveFailures)) {
          results.Add(new ToolResultBlockParam {
            ToolUseID = use.ID, IsError = true,
            Content = "Not executed: paused for review after a blocked or repeatedly failing operation.",
          });
          continue;
        }
        var toolWatch = Stopwatch.StartNew();
        var (result, log, halt) = await ExecuteToolAsync(use, role, ui, ct);
        bool failed = result.IsError ?? false;
        results.Add(result);
        outcomes.Add((use.Name, failed));
        trace.Add(log);
        if (role == "executor") {
          lock (_buildLog) _buildLog.Add(log);
        }
        // Summaries are cut to 600 characters and used when this message is compacted later.
        summaries.Add((use.ID, failed, log.Length > 600 ? log[..600] + "…" : log));
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, use.Name, failed, toolWatch.ElapsedMilliseconds, log);
        NoteTool(role, use.Name, use.Input, failed, log);
        blocked |= halt;
        // Read-allowed tools leave the streak alone; any other tool resets it on success and
        // extends it on failure.
        if (!_readAllowed.Contains(use.Name)) failStreak = failed ? failStreak + 1 : 0;
        string key = use.Name + JsonSerializer.Serialize(use.Input) + "#" + changes;
        // Counts rebuild or context reads made directly after a successful change, which the batch
        // hint discourages.
        if (lastWasChange && (use.Name == "rebuild" || use.Name == "get_model_context")) rebuildReads++;
        lastWasChange = IsProgress(use.Name) && !failed;
        NoteCompare(use.Name, log, failed);
        // Before the first change in recreate mode, each new distinct read resets the stall timer,
        // up to MaxFreshReads; HashSet.Add returns false on a duplicate.
        if (_recreate && role == "executor" && changes == 0 && !failed && !IsProgress(use.Name)
            && freshReads.Count < MaxFreshReads && freshReads.Add(use.Name + JsonSerializer.Serialize(use.Input))) {
          sinceChange.Restart();
          waitedAtChange = _approvalWaited;
          stallNudged = false;
        }
        if (IsProgress(use.Name) && !failed) {
          changes++;
          sinceChange.Restart();
          waitedAtChange = _approvalWaited;
          stallNudged = false;
        }
        if (role == "executor") {
          string note = churn.Record(use.Name, JsonSerializer.SerializeToElement(use.Input), failed);
          if (note != null) churnNote = note;
        }
        // Batch and script tools, and tools starting with "ui_", are left out of the
        // repeated-failure tracking.
        bool tracked = role == "executor" && IsProgress(use.Name) && use.Name is not ("execute_operations" or "run_csharp_script");
        if (tracked && !use.Name.StartsWith("ui_", StringComparison.Ordinal)) {
          if (!failed) { failingTool = null; failingCount = 0; }
          else if (failingTool == use.Name) failingCount++;
          else { failingTool = use.Name; failingCount = 1; }
        }
        recent.Enqueue(key);
        // Keeps the window at six keys.
        if (recent.Count > 6) recent.Dequeue();
      }

      string ruleNote = await DesignRuleNoteAsync(role, submitTool, outcomes, ui, ct);
      if (ruleNote != null) results.Add(new TextBlockParam { Text = $"<runtime_note>{ruleNote}</runtime_note>" });

      // A turn counts as inspect-only when none of its calls is a progress tool; any progress call
      // resets the count.
      inspectTurns = toolUses.All(t => !IsProgress(t.Name)) ? inspectTurns + 1 : 0;
      bool repeated = recent.GroupBy(x => x).Any(g => g.Count() >= 3);
      // The inspect limit is 20 turns in recreate mode and 8 otherwise; after a nudge, both the
      // window and the count start again.
      if (role == "executor" && (repeated || inspectTurns >= (_recreate ? 20 : 8))) {
        string nudge = repeated
          ? "You have repeated the same call three times with the same arguments. It will not give a different result: change the approach (other tool, other entity/view, or the next plan step)."
          : $"You have only inspected for {inspectTurns} turns without changing anything. Stop re-reading: carry out the next plan step now with the facts you already have.";
        ui.Emit(new { type = "activity", text = "Nudged the executor: " + (repeated ? "repeated call" : "inspection loop") });
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, nudge);
        results.Add(new TextBlockParam { Text = $"<runtime_note>{nudge}</runtime_note>" });
        recent.Clear();
        inspectTurns = 0;
      }
      // The batching hint is given once per loop, after three reads that follow changes.
      if (role == "executor" && rebuildReads >= 3 && !rebuildNudged) {
        rebuildNudged = true;
        const string batchHint = "Every modifying tool already rebuilds and returns rebuild_errors, and get_model_context is cached per model state (it is current after your changes). Skip separate rebuild / get_model_context calls after each step, and send runs of known operations in ONE execute_operations call.";
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, batchHint);
        results.Add(new TextBlockParam { Text = $"<runtime_note>{batchHint}</runtime_note>" });
      }

      // Stop is checked first, so the stall nudge is sent only while below StallStop and at most
      // once per change.
      bool stalled = role == "executor" && _expectChanges && Stalled() >= StallStop;
      if (role == "executor" && _expectChanges && !stalled && !stallNudged && Stalled() >= StallNudge) {
        stallNudged = true;
        string nudge = $"{(int)Stalled().TotalMinutes} minutes without a change. Stop analysing: execute the next plan step NOW with the "
                     + "plan's values (batch the following steps in execute_operations). The plan was investigated and approved - do not re-derive it.";
        ui.Emit(new { type = "activity", text = "Nudged the builder: minutes without a change" });
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, nudge);
        NoteMistake("stall", role, $"{(int)Stalled().TotalMinutes} minutes without a change in SOLIDWORKS (analysing instead of executing the plan)");
        results.Add(new TextBlockParam { Text = $"<runtime_note>{nudge}</runtime_note>" });
      }

      // The on-screen fallback is offered once, after the same tracked tool has failed twice in a
      // row.
      if (role == "executor" && failingCount >= 2 && !cursorOffered && failingTool != null) {
        string fallback = CursorFallback();
        if (fallback != null) {
          cursorOffered = true;
          ui.Emit(new { type = "activity", text = $"{failingTool} failed twice - the builder may do that step on screen with SydaVik's mouse and keyboard" });
          RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(cursor offered)", false, 0, $"{failingTool} failed {failingCount} times");
          results.Add(new TextBlockParam { Text = $"<runtime_note>{failingTool} failed {failingCount} times. {fallback}</runtime_note>" });
        }
      }

      // A churn note is sent once, then cleared until ViewChurn reports again.
      if (churnNote != null) {
        ui.Emit(new { type = "activity", text = "Nudged the executor: views deleted and recreated" });
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(nudge)", false, 0, churnNote);
        NoteMistake("churn", role, churnNote);
        results.Add(new TextBlockParam { Text = $"<runtime_note>{churnNote}</runtime_note>" });
        churnNote = null;
      }

      results.AddRange(TakeComments(role, ui));

      // `remaining` is null when no time box is set, which skips both time checks.
      TimeSpan? remaining = _timeBoxUtc - DateTime.UtcNow;
      if (remaining is TimeSpan soon && soon <= TimeSpan.FromSeconds(75) && !timeNoted) {
        timeNoted = true;
        // Overdue time is clamped, so 10 seconds past the box reads as 0 s.
        int seconds = Math.Max(0, (int)soon.TotalSeconds);
        string hint = submitTool == null
          ? $"About {seconds} s left in this fix round: finish the item you are on, save, and end with your summary (each item id done / not done)."
          : $"About {seconds} s left for this check: call {submitTool} NOW with what you have seen - no more tool calls.";
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(time box)", false, 0, hint);
        results.Add(new TextBlockParam { Text = $"<runtime_note>{hint}</runtime_note>" });
      }

      messages.Add(new MessageParam { Role = Role.User, Content = results });
      // The index is taken right after adding, so it points at this results message.
      compacted.Add((messages.Count - 1, summaries));

      // Only rounds without a submit tool end when time is up; checks are left to act on the hint.
      if (remaining is TimeSpan over && over <= TimeSpan.Zero && submitTool == null) {
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(time box)", false, 0, "the round's time is up - ending with what was done");
        ui.Emit(new { type = "activity", text = "The fix round's time is up - on to the check" });
        return new LoopResult(text.ToString(), trace, null, false, false, false, false, false);
      }

      // Stalling ends only after the results were appended, so every tool call in the conversation
      // has its answer.
      if (stalled) {
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(stalled)", true, (long)Stalled().TotalMilliseconds,
            $"{(int)Stalled().TotalMinutes} min without a change (approval waits excluded) - stopping to ask the engineer");
        return new LoopResult(text.ToString(), trace, null, true, false, true, true, false);
      }

      // Without any successful change, the executor hands over after RecreateReadTurns in recreate
      // mode or NoProgressTurns otherwise.
      if (role == "executor" && changes == 0 && turn + 1 >= (_recreate ? RecreateReadTurns : NoProgressTurns)) {
        RunTrace.Append(ConversationId, role, model.Id, turn + 1, "(no progress)", true, 0,
            $"{turn + 1} turns without a successful change - handing over");
        NoteMistake("no_progress", role, $"{turn + 1} turns without a successful change");
        return new LoopResult(text.ToString(), trace, null, true, false, true, false, false);
      }

      ct.ThrowIfCancellationRequested();
      // A gated run stops after a blocked operation or a full failure streak, passing `blocked` on
      // in the fifth flag.
      if (gated && (blocked || failStreak >= MaxConsecutiveFailures))
        return new LoopResult(text.ToString(), trace, null, true, blocked, false, false, false);
    }

    // Running out of turns is reported as an activity for submit-driven or gated roles and as an
    // error for others.
    if (submitTool != null || gated) {
      RunTrace.Append(ConversationId, role, model.Id, maxTurns, "(turn limit)", false, 0, $"{maxTurns} steps used - SydaVik carries on");
      ui.Emit(new { type = "activity", text = $"{model.Label} used its {maxTurns} steps for this part - SydaVik carries on" });
    } else {
      string who = role == "lead" ? "Lead" : role == "side" ? "Side question" : "Executor";
      ui.Emit(new { type = "error", message = $"{who} stopped after {maxTurns} steps. Say 'continue' to keep going." });
    }
    return new LoopResult(text.ToString(), trace, null, true, false, false, false, false);
  }
}
