using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Engineering;
using Anthropic.Models.Messages;
using Tool = Anthropic.Models.Messages.Tool;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Runs one engineering session. The executor carries out the approved work, checks are run FOR
/// the model, and the lead's review runs with a fix loop up to <c>MaxReviewRounds</c>.
/// </summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// Carries out a request: executor work loop → automatic drawing checks →
    /// (lead review → executor fixes) loop. The reviewer works over its own conversation, so
    /// nothing internal leaks into the executor's context.
    /// </summary>
    /// <param name="approvalNotes">The engineer's note on approving the plan (null when no plan was reviewed).</param>
    private async Task BuildAutoAsync(ProviderClient client, AppSettings s,UsageMeter meter, IAgentUi ui,
        string request, List<UserImage> images, JsonElement? plan, string? approvalNotes, CancellationToken ct)
    {
        _docTarget = DocumentTarget.Of(plan);

        // Changes are expected only for full-mode work on a plan that is not a look-up.
        _expectChanges = plan is not null && Str(plan, "task_kind") != "lookup" && ((Str(plan, "mode") ?? "full") == "full");

        var executor = Models.Get(s.ExecutorModel);          // builds the model, runs checks
        // An empty or blank ReviewerModel falls back to the lead model.
        var reviewer = Models.Get(string.IsNullOrWhiteSpace(s.ReviewerModel) ? s.LeadModel : s.ReviewerModel); // read-only, separate model
        ui.Emit(new{type="phase",phase="executing", model=executor.Label});

        // Shared prompt: request + model snapshot + engineering context.
        var baseText = new StringBuilder(request);
        baseText.Append(await SnapshotAsync(ui, ct));
        baseText.Append(KnowledgeStore.Current().Context(request));

        if (plan is { } p)
        {
            baseText.Append("\n\n<lead_engineer_plan>\n").Append(PlanForPrompt(p)).Append('\n');
            // Engineer sign-off is off: the plan's open questions go to the user as the acting
            // model's closing message instead of being answered on their behalf or blocking work.
            if (approvalNotes is null && Arr(p, "ask_user").Count > 0)
                baseText.Append("\n(Plan approval is switched off: ask the OPEN QUESTIONS above - concisely, numbered - and stop; do not implement until they are answered.)\n");
            baseText.Append("</lead_engineer_plan>");
            if (approvalNotes is not null)
                baseText.Append("\n<engineer_approval>\n").Append(approvalNotes).Append("\n</engineer_approval>");
        }

        // Cursor backend: add its build rules.
        if (CursorOnly) baseText.Append(CursorBuildRules);

        // Classify drawing INTENT vs RELEASE once, and give every rule block the same verdict.
        bool drawingRelease = DrawingStatus.IsRelease(plan, request + " " + approvalNotes);

        // The drawing recipe is injected ONLY for requests that are about a drawing (keyword triage) or
        // whose plan involves one - a milling/sketch-plane request does not need it.
        bool driving = AutoRouting.Triage(request).Drawing || PlanMentionsDrawing(plan);
        if (driving) baseText.Append(DrawingStatus.Rules(drawingRelease));
        // When the plan carries a drawing spec, the drawing is built in code before any model
        // runs. Its closing note goes into the shared prompt so the executor knows what already
        // exists.
        var built = await BuildDrawingFromSpecAsync(plan, drawingRelease, ui, ct);   // spec → code, no separate phase
        if (built is not null) baseText.Append(built.Value.prompt);

        // The one shared prompt is appended to the session history, so the executor fix rounds
        // below continue the same conversation.
        _history.Add(new MessageParam { Role = Role.User, Content = Attach(images, baseText.ToString()) });   // one shared request/plan prompt
        var history = _history;

        // ---- 1) carry it out --------------------------------------------------------------------
        // If the auto build above already produced and checked the drawing, there is nothing to ask
        // the model to do and no executor tokens are spent.
        LoopResult r = built is { clean: true }
            ? new LoopResult("Built from the plan's drawing spec; the automatic check is clean.", new(), null, false, false, false, false)
            : await RunLoopAsync(client, "executor", executor, s.ExecutorEffort, _execSystem, ExecTools,
                history, ui, meter, submitTool: null, maxTurns: MaxExecutorTurns, ct);
        // The log is copied so that later additions, such as the spec-build render inserted at
        // index 0, do not change the LoopResult's own list.
        var toolLog = new List<string>(r.ToolLog);
        if (built is { } b0) toolLog.Insert(0, b0.log);

        // If the executor made no progress, hand the work over to the lead model.
        if (r.NoProgress)
        {
            var lead = Models.Get(s.LeadModel);
            ui.Emit(new{type="activity",text=$"{executor.Label} made no progress - handing over to {lead.Label}"});
            ui.Emit(new{type="phase",phase="executing", model=lead.Label});
            // This is a fresh history rather than the shared _history. The lead gets the full
            // shared prompt plus the last 15 calls of the failed model, not its whole
            // conversation.
            history = [new MessageParam
            { Role = Role.User, Content = Attach(images,
                $"{baseText}\n\n<runtime_note>Another model inspected without changing anything. Its calls:\n" +
                $"{string.Join("\n", toolLog.TakeLast(15))}\nDo not repeat those look-ups: carry out the plan now with the modifying tools (create/edit sketches, features, drawings, dimensions).</runtime_note>") }];
            // From here on "executor" means the lead, so the check and review fix rounds below
            // keep using the model that actually made progress.
            executor = lead;
            r = await RunLoopAsync(client, "executor", executor, s.LeadEffort, _execSystem, ExecTools, history, ui, meter, null, MaxExecutorTurns, ct);
            toolLog.AddRange(r.ToolLog);
            if (r.NoProgress)
            {
                // End loudly: the receipt must show that nothing changed.
                ui.Emit(new{ type="error",
                    text=$"The plan was not carried out: no model was changed (the builder and then {executor.Label} only inspected). Send the request again, or approve the plan with a note on what to change first."});
                // A second failure to change anything ends the session before checks and review.
                // The digest records it as not carried out, so later requests can see it.
                if (r.FinalText.Length > 0) ui.Emit(new{type="assistant",text=r.FinalText});
                _digest.Add((request, "Not carried out - no model changed. " + r.FinalText));
                return;
            }
        }

        // ---- 2) prove it: automatic drawing check, then fix rounds ------------------------------
        bool drawingNeedsProof = AutoRouting.Triage(request).Drawing || PlanMentionsDrawing(plan);
        if (drawingNeedsProof && !r.Blocked)
        {
            // The baseline is taken only when a drawing is expected and work was not blocked. Its
            // log entry is cut to 300 characters to keep the log, and the review prompt built from
            // it, short.
            var baseline = await EnsureDrawingBaselineAsync(ui, ct);
            toolLog.Add($"- drawing_baseline (app) → {(baseline.Length>300?baseline[..300]:baseline)}");
        }
        // This is a plain substring match over every log line, so any tool call or note containing
        // "drawing" counts. That includes the baseline entry added just above. Once it is true it
        // stays true, because the log only grows.
        bool DrawingTouched() => toolLog.Any(t => t.Contains("drawing"));
        (bool drawOk, string drawReport) = DrawingTouched() ? await VerifyDrawingAsync(ui, ct, drawingRelease)
            : (true, "No drawing operations recorded.");

        // The fix loop runs at most four rounds. It stops early when the check passes, when no
        // drawing work is logged, or when the executor reports being blocked. Each round reuses
        // the same conversation, so earlier fixes stay in context.
        for (int round = 1; round <= DrawingContinuations && DrawingTouched() && !drawOk && !r.Blocked; round++)
        {
            ct.ThrowIfCancellationRequested();
            ui.Emit(new{type="phase",phase="continuing", model=executor.Label});
            // Same builder, same conversation, ONE fix turn listing every remaining problem.
            history.Add(new MessageParam { Role = Role.User, Content = new List<ContentBlockParam>{ new TextBlockParam {
                Text = $"<automatic_drawing_check round=\"{round}\">\n{drawReport}\n</automatic_drawing_check>\n" +
                       "The drawing is not complete. Continue the approved plan from the current drawing state - " +
                       "do not ask for permission for work inside the plan (the app asks the engineer when an action " +
                       "needs approval). Fix every error, cover every feature listed by drawing_feature_checklist, " +
                       "create the planned sections/details, apply the drawing status markings, then run drawing_check " +
                       "again. Only stop for a question whose answer changes what gets built." } } });
            r = await RunLoopAsync(client, "executor", executor, s.ExecutorEffort, _execSystem, ExecTools, history, ui, meter, null, MaxExecutorTurns, ct);
            toolLog.AddRange(r.ToolLog);
            (drawOk, drawReport) = await VerifyDrawingAsync(ui, ct, drawingRelease);
        }

        // ---- 3) lead engineer reviews the result, with their own eyes ---------------------------
        bool reviewEnabled = s.Orchestration == "plan_review" && plan is not null
            && (Str(plan,"mode")??"full")=="full"
            && (approvalNotes is not null || Arr(plan,"ask_user").Count==0);
        // Math.Max keeps at least one review round even when MaxReviewRounds is zero or negative.
        // An empty tool log skips review entirely, which is the case when nothing ran.
        for (int round=1; reviewEnabled && toolLog.Count > 0 && round <= Math.Max(1, s.MaxReviewRounds); round++)
        {
            ct.ThrowIfCancellationRequested();
            ui.Emit(new{type="phase",phase="reviewing", model=reviewer.Label});
            // force: false lets the snapshot be reused if it is still current, rather than re-read
            // every round.
            var snapshot = await SnapshotAsync(ui, ct, digests: false);
            var msgs = new List<MessageParam>{ new MessageParam { Role = Role.User, Content = WithDigests(
                Attach(images, $"""
                USER REQUEST:
                {request}

                YOUR PLAN:
                {PlanForPrompt(plan!.Value)}

                ENGINEER'S APPROVAL / CHANGES:
                {approvalNotes ?? "(none)"}

                CHECKS YOU ASKED FOR:
                {string.Join("\n", Arr(plan,"review_checks").Select(c=>$"- {c}"))}

                WHAT THE EXECUTOR DID (tool log):
                {string.Join("\n", toolLog.TakeLast(80))}

                EXECUTOR'S FINAL MESSAGE:
                {r.FinalText}

                AUTOMATIC DRAWING CHECK:
                {drawReport}

                You are the LEAD ENGINEER reviewing this work (review round {round}). Verify the result yourself with the read-only tools
                (the model context below is current - do not re-read it; single facts directly with get_dimensions / measure / get_mass_properties / check_interference / get_mates;
                ask_scout only for multi-step investigations, batched into one call; view_model to see it; read_calculations, read_prd),
                then call submit_review exactly once. For drawings: run drawing_check and drawing_feature_checklist yourself and look at the sheet with view_model (views ['current']) -
                any drawing_check error, unresolved manufacturing requirement, wrong association, stale configuration or unreadable layout requires correction.
                Do not require datums, position, MMC or a three-datum frame unless the functional requirements call for them.
                {(DrawingTouched()?DrawingStatus.Rules(drawingRelease):"")}
                {snapshot} Only return verdict 'fix' for real defects against the request, the approved plan or engineering practice.
                {ExplicitnessNote(true,round)}
                """), ui, null) }};

            // The reviewer runs over its own message list (msgs), with the lead system prompt and
            // read-only tools. Nothing it says is added to the executor history.
            var rr = await RunLoopAsync(client, "reviewer", reviewer, s.ReviewerEffort, _leadSystem, _leadTools, msgs, ui, meter, "submit_review", MaxLeadTurns, ct);
            // If the reviewer never calls submit_review within its 12 turns, an "incomplete"
            // verdict is made up here. The later steps then always have a review object, and its
            // summary keeps the reviewer's last text.
            var review = rr.Submitted ?? JsonSerializer.SerializeToElement(new { verdict="incomplete", summary="The lead did not submit a complete structured review. "+rr.FinalText });
            var verdict = ReviewPolicy.Verdict(review);
            // Issues that are not an array are treated as no issues, and a "fix" with zero issues
            // ends the loop like an accept. Each issue falls back to its raw JSON when it has no
            // "problem" field.
            var issues = review.TryGetProperty("issues",out var iss) && iss.ValueKind==JsonValueKind.Array
                ? iss.EnumerateArray().Select(i=>new { problem=Str(i,"problem")??i.ToString(), fix=Str(i,"fix")??"" }).ToList()
                : new();
            // A failing automatic drawing check overrides the lead's verdict, so even an "accept"
            // becomes "fix" and the check report is passed on as the fix text for that issue.
            if (!drawOk) { verdict = "fix"; issues.Add(new{ problem="Automatic drawing verification did not pass.", fix=drawReport }); }
            ui.Emit(new{type="review",reviewer=reviewer.Label,round,verdict,summary=Str(review,"summary")??"",issues});
            if (verdict=="incomplete")
                ui.Emit(new{type="error",text="Review incomplete. This result has not passed engineering review."});
            // Only a "fix" verdict with listed issues records mistakes and triggers another
            // executor round.
            if (verdict=="fix" && issues.Count>0)
            {
                // Review findings are kept as recorded mistakes.
                lock (_mistakes) _mistakes.AddRange(issues.Select(x=>x.problem));

                // On the last allowed round, open issues are reported rather than sent back for
                // another fix. The executor would otherwise change the model after the final
                // review with nobody checking it.
                if (round==Math.Max(1,s.MaxReviewRounds))
                {
                    ui.Emit(new{type="error",text="The lead engineer still reports open issues after the maximum review rounds - see the review above."});
                    break;
                }

                ui.Emit(new{type="phase",phase="fixing", model=executor.Label});
                // The reviewer's problem + exact fix go to the builder conversation. Same model, same session.
                string fix = $"<lead_engineer_review round=\"{round}\">\n" +
                    string.Join("\n", issues.Select((x,i)=>$"{i+1}. PROBLEM: {x.problem}{(x.fix.Length>0?"\n   DO EXACTLY THIS:\n   "+x.fix.Replace("\n","\n   "):"")}" )) +
                    "\n</lead_engineer_review>\nCarry out the instructions above literally, in order, with the exact tools and values given - do not improvise or substitute your own approach. Verify each step as instructed, then summarise what you changed.";
                // The fix text goes into the executor's own history, which is either the shared
                // one or the lead's handover history.
                history.Add(new MessageParam { Role = Role.User, Content = new List < ContentBlockParam > { new TextBlockParam { Text = fix } } });
                r = await RunLoopAsync(client, "executor", executor, s.ExecutorEffort, _execSystem, ExecTools, history, ui, meter, null, MaxExecutorTurns, ct);
                toolLog.AddRange(r.ToolLog);
                (drawOk, drawReport) = DrawingTouched() ? await VerifyDrawingAsync(ui, ct, drawingRelease)
                    : (true, "No drawing operations recorded.");
            }
            else break;
        }

        // The digest records the final message of the last executor run, including a fix round,
        // not the reviewer's summary.
        _digest.Add((request, r.FinalText));
    }
}
