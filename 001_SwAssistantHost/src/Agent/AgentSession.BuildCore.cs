/*
 * Runs the build phase of one request. It records flags from the lead engineer's plan, then lets
 * the drawing-copy path or the auto-routing path take the whole build if either applies. Otherwise
 * it assembles one executor prompt and runs the executor tool loop. If the executor only
 * inspected, the build is handed to the lead model, and a second failure ends the call.
 * Afterwards, automatic drawing checks can send the executor back for more rounds, and under
 * plan_review orchestration the reviewer grades the work and returns its issues for fixing.
 * toolLog collects the calls from every loop and drives Changed(), and the final reply text ends
 * up in _digest.
 */
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;
using System.Text;
using System.Text.Json;
using static SwAssistant.Host.Agent.ToolTexts;

namespace SwAssistant.Host.Agent;

/// <summary>Orchestrates modes, progress tracking, event buffering and the tool loop.</summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// plan is the lead engineer's JSON plan or null. A non-null approvalNotes means the engineer
    /// approved the plan, and several flags below treat that as every open question being answered.
    /// </summary>
    private async Task BuildCoreAsync(ProviderClient client, AppSettings s, UsageMeter meter, IAgentUi ui, string request,
        List<UserImage> images, JsonElement? plan, string? approvalNotes, CancellationToken ct)
    {
        // The compound OR keeps a recreate flag set earlier in the session; this call can only
        // switch it on, never off.
        _recreate |= RecreateTask.Is(request);
        _docTarget = DocumentTarget.Of(plan);
        // Changes are expected only when there is a plan whose task_kind is not "lookup" and whose
        // mode is "full", with a missing mode counting as "full". For example, task_kind "drawing"
        // with no mode gives true, and no plan at all gives false.
        _expectChanges = plan != null && Str(plan.Value, "task_kind") != "lookup" && (Str(plan.Value, "mode") ?? "full") == "full";
        UsePacks(request, plan, ui);
        _expect = Expectations(plan);
        // Progress tracking starts in drawing mode when task_kind is "drawing" or the plan
        // mentions a drawing anywhere.
        BeginProgress(plan, Str(plan, "task_kind") == "drawing" || PlanMentionsDrawing(plan), ui);

        // When the drawing-copy path handles the request, nothing below runs, not even the review.
        if (await BuildDrawingCopiesAsync(client, s, meter, ui, request, images, plan, approvalNotes, ct))
            return;

        if (_routing != null) { await BuildAutoAsync(client, s, meter, ui, request, images, plan, approvalNotes, ct); return; }

        var executorModel = Models.Get(s.ExecutorModel);
        // A blank or whitespace ReviewerModel falls back to the lead model.
        var reviewerModel = Models.Get(string.IsNullOrWhiteSpace(s.ReviewerModel) ? s.LeadModel : s.ReviewerModel);

        // Approval notes, or a request that already states the values, mark the thickness and
        // height-map questions as answered.
        _engineerAnswered = approvalNotes != null || StatesThickness(request);
        _mapAnswered = approvalNotes != null || StatesHeightMapInputs(request);

        ui.Emit(new { type = "phase", phase = "executing", model = executorModel.Label });
        // The prompt is built in a fixed order, and exec is kept because the no-progress handover
        // below reuses the whole of it.
        var exec = new StringBuilder(request);
        exec.Append(await SnapshotAsync(ui, ct, digests: true));
        exec.Append(KnowledgeStore.Current().Context(request));
        if (plan != null)
        {
            exec.Append("\n\n<lead_engineer_plan>\n").Append(PlanForPrompt(plan.Value)).Append('\n');
            // Approval off and the builder still has questions: do not invent
            // answers - relay the questions as the reply and build later.
            if (approvalNotes == null && Arr(plan, "ask_user").Count > 0)
                exec.Append("\n(Plan approval is switched off: ask the OPEN QUESTIONS above - concisely, numbered - and stop; do not implement until they are answered.)\n");
            // The plan block is closed only after the optional open-questions note, so that note
            // sits inside the block.
            exec.Append("</lead_engineer_plan>");
            if (approvalNotes != null)
                exec.Append("\n<engineer_approval>\n").Append(approvalNotes).Append("\n</engineer_approval>");
        }
        if (CursorOnly) exec.Append(CursorBuildRules);
        if (_recreate) exec.Append("\n\nRECREATE AN EXISTING PART: rebuild ALL of it, stage by stage, without stopping between stages. " +
            "Order: plain shape, holes, patterns, drafts, radii. For each stage get the details from read_recipe with features=[...] (several at a time): " +
            "its sketches go straight into create_sketch with coordinates='model', its near_mm points into the 'edges' or 'faces' selector of fillet, chamfer and draft (fillet: within_mm = the radius; draft: the within_mm read_recipe gives). " +
            "Send a stage as one execute_operations call. read_profile gives finished outlines where the recipe cannot (selected contours, up-to-surface ends, values that could not be read, imported parts). " +
            "Exact wins over few features. Values come from the original, never from estimates. Use compare_parts checks=[\"size\",\"fff\"] after a stage (light) - differences are expected until the end and list what is still missing; run the full compare_parts only when those agree. Its tolerance is calculated for you: never work it out yourself. " +
            "Never insert, import or copy the original's body. Do not end because the part is large: end only when compare_parts says \"identical\", or when one named operation cannot be done with any tool (say exactly which feature and what failed; everything else is still built).\n");
        if (_progress != null) exec.Append(_progress.Prompt());
        // When approvalNotes is null, string concatenation treats it as empty, so only the request
        // text is checked.
        var release = DrawingStatus.IsRelease(plan, request + " " + approvalNotes);
        if (AutoRouting.Triage(request).Drawing || PlanMentionsDrawing(plan))
            exec.Append(DrawingStatus.Rules(release));
        // The drawings it must create, already decided by the lead engineer - as
        // instructions, not as suggestions it could decline.
        var spec = await BuildDrawingFromSpecAsync(plan, release, ui, ct);
        // spec is null when the plan has no drawing spec. Otherwise its prompt is appended here
        // and its log is placed first in toolLog further down.
        if (spec != null) exec.Append(spec.Value.prompt);
        exec.Append(LessonsFor("executor"));
        // conversation starts as the same list as the session's _history, so continuation and fix
        // messages are also added to the history unless the handover replaces conversation.
        _history.Add(new MessageParam { Role = Role.User, Content = Attach(images, exec.ToString()) });
        var conversation = _history;

        // When the drawing spec already built cleanly, the builder has nothing left to do.
        LoopResult lr;
        // A spec that built cleanly skips the executor. The LoopResult built here has an empty
        // tool log and every flag false, so the handover branch is not taken.
        if (spec != null && spec.Value.clean)
        {
            var fine = "Built from the plan's drawing spec; the automatic check is clean.";
            lr = new LoopResult(fine, new List<string>(), null, false, false, false, false, false);
        }
        else
            lr = await RunLoopAsync(client, "executor", executorModel, s.ExecutorEffort, _execSystem, ExecTools, conversation, ui, meter,
                null, maxTurns: MaxExecutorTurns, ct);
        var toolLog = new List<string>(lr.ToolLog);
        // The spec log goes to index 0 so it comes before the executor's calls and counts in
        // Changed().
        if (spec != null) toolLog.Insert(0, spec.Value.log);

        // Changed() is a local function so it re-reads toolLog on each call as later loops append
        // to it.
        bool Changed() => StateChanged(toolLog);

        // The builder finished with nothing changed (inspections only): give the
        // build to the lead engineer instead of inspecting in circles.
        if (lr.NoProgress)
        {
            // The takeover run uses the lead model with LeadEffort instead of the executor's
            // settings.
            var takeover = Models.Get(s.LeadModel);
            ui.Emit(new { type = "activity",
                text = $"{executorModel.Label} made no progress - handing over to {takeover.Label}" });
            ui.Emit(new { type = "phase", phase = "executing", model = takeover.Label });
            // The takeover gets a fresh conversation that is not added to _history. It holds the
            // original prompt plus only the last 15 tool calls, and later continuation and fix
            // messages go into this list.
            conversation = new List<MessageParam> { new MessageParam { Role = Role.User, Content = Attach(images,
                exec + "\n\n<runtime_note>Another model inspected without changing anything. Its calls:\n" +
                string.Join("\n", toolLog.TakeLast(15)) + "\n" +
                "Do not repeat those look-ups: carry out the plan now with the modifying tools (create/edit sketches, features, drawings, dimensions).</runtime_note>") } };
            executorModel = takeover;
            lr = await RunLoopAsync(client, "executor", executorModel, s.LeadEffort, _execSystem, ExecTools, conversation, ui, meter,
                null, maxTurns: MaxExecutorTurns, ct);
            toolLog.AddRange(lr.ToolLog);
            // A second run with no progress ends the build: it reports an error, shows any final
            // text, records the failure in the digest and returns before any drawing check or
            // review.
            if (lr.NoProgress)
            {
                ui.Emit(new { type = "error", message = $"The plan was not carried out: no model was changed (the builder and then {executorModel.Label} only inspected). Send the request again, or approve the plan with a note on what to change first." });
                if (lr.FinalText.Length > 0) ui.Emit(new { type = "assistant", text = lr.FinalText });
                _digest.Add((request, "Not carried out - no model changed. " + lr.FinalText));
                return;
            }
        }

        // Finish any drawing the builder left half done before the reviewer looks at it.
        {
            var wantedDrawing = AutoRouting.Triage(request).Drawing || PlanMentionsDrawing(plan);
            // The baseline runs only when a drawing was wanted and the loop did not end blocked.
            if (wantedDrawing && !lr.Blocked)
            {
                var bl0 = await EnsureDrawingBaselineAsync(ui, ct);
                // Baseline output longer than 300 characters is cut to its first 300 for the log.
                toolLog.Add("- drawing_baseline (app) → " + (bl0.Length > 300 ? bl0[..300] : bl0));
            }
        }

        // The automatic screenshot check (no model) gets a veto on drawing work.
        (bool Pass, string Text) fix = Changed()
            ? await VerifyDrawingAsync(ui, ct, release) : (true, "No drawing operations recorded.");

        // Each round adds the failing check text to the conversation, reruns the executor and
        // checks again. The loop stops once the check passes, nothing has changed, the run is
        // blocked, or the round count passes DrawingContinuations. For example, with a limit of 2
        // and a check that keeps failing, the executor runs twice more and the failing result then
        // goes to review.
        for (var round = 1; round <= DrawingContinuations && Changed() && !fix.Pass && !lr.Blocked; round++)
        {
            ct.ThrowIfCancellationRequested();
            ui.Emit(new { type = "phase", phase = "continuing", model = executorModel.Label });
            conversation.Add(new MessageParam { Role = Role.User, Content = new List<ContentBlockParam>
            {
                new TextBlockParam { Text = $"<automatic_drawing_check round=\"{round}\">\n{fix.Text}\n</automatic_drawing_check>\n" +
                    "The drawing is not complete. Continue the approved plan from the current drawing state - do not ask for permission for work inside the plan (the app asks the engineer when an action needs approval). Fix every error, cover every feature listed by drawing_feature_checklist, create the planned sections/details, apply the drawing status markings, then run drawing_check again. Only stop for a question whose answer changes what gets built." }
            } });
            lr = await RunLoopAsync(client, "executor", executorModel, s.ExecutorEffort, _execSystem, ExecTools, conversation, ui, meter, null, MaxExecutorTurns, ct);
            toolLog.AddRange(lr.ToolLog);
            fix = await VerifyDrawingAsync(ui, ct, release);
        }

        // Review runs only under plan_review orchestration, with a full-mode plan whose questions
        // were answered or never asked, and with at least one tool log entry. With approval off
        // and open questions, the executor was told to ask and stop, so nothing is reviewed.
        var postReview = s.Orchestration == "plan_review" && plan is { } pr
            && (Str(pr, "mode") ?? "full") == "full" && (approvalNotes != null || Arr(pr, "ask_user").Count == 0)
            && toolLog.Count > 0;
        // At least one round runs, even when MaxReviewRounds is zero or negative.
        var maxRounds = Math.Max(1, s.MaxReviewRounds);
        for (var round = 1; round <= maxRounds && postReview; round++)
        {
        ct.ThrowIfCancellationRequested();
        ui.Emit(new { type = "phase", phase = "reviewing", model = reviewerModel.Label });
        // A fresh snapshot is taken each round because the previous fix round may have changed the
        // model.
        var reviewOfficial = await SnapshotAsync(ui, ct);
        // Each round the reviewer starts a new conversation holding the request, the plan, the
        // approval notes, the last 80 tool calls and the current drawing-check result.
        var reviewMsg = new List<MessageParam> { new MessageParam { Role = Role.User, Content = WithDigests(Attach(images,
            $"USER REQUEST:\n{request}\n\nYOUR PLAN:\n{PlanForPrompt(plan!.Value)}\n\nENGINEER'S APPROVAL / CHANGES:\n{approvalNotes ?? "(none)"}\n\nCHECKS YOU ASKED FOR:\n{string.Join("\n", Arr(plan, "review_checks").Select(c => "- " + c))}\n\nWHAT THE EXECUTOR DID (tool log):\n{string.Join("\n", toolLog.TakeLast(80))}\n\nEXECUTOR'S FINAL MESSAGE:\n{lr.FinalText}\n\nAUTOMATIC DRAWING CHECK:\n{fix.Text}\n\nYou are the LEAD ENGINEER reviewing this work (review round {round}). Verify the result yourself with the read-only tools\n(the model context below is current - do not re-read it; single facts directly with get_dimensions / measure / get_mass_properties / check_interference / get_mates;\nask_scout only for multi-step investigations, batched into one call; view_model to see it; read_calculations, read_prd),\nthen call submit_review exactly once. For drawings: run drawing_check and drawing_feature_checklist yourself and look at the sheet with view_model (views ['current']) -\nany drawing_check error, unresolved manufacturing requirement, wrong association, stale configuration or unreadable layout requires correction.\nDo not require datums, position, MMC or a three-datum frame unless the functional requirements call for them.\n{(Changed() ? DrawingStatus.Rules(release) : "")}\n{reviewOfficial} Only return verdict 'fix' for real defects against the request, the approved plan or engineering practice.\n{ExplicitnessNote(true, round)}"), ui) } };
        var rr = await RunLoopAsync(client, "reviewer", reviewerModel, s.ReviewerEffort, _leadSystem, LeadTools(), reviewMsg, ui, meter,
            submitTool: "submit_review", maxTurns: MaxLeadTurns, ct);
        // A reviewer that never calls submit_review gets a synthetic "incomplete" verdict carrying
        // its final text.
        var review = rr.Submitted ?? JsonSerializer.SerializeToElement(new { verdict = "incomplete", summary = "The lead did not submit a complete structured review. " + rr.FinalText });
        // Normalize is applied only when no state change was recorded in toolLog.
        if (!Changed()) review = ReviewPolicy.Normalize(review);
        var verdict = ReviewPolicy.Verdict(review);

        // A missing or non-array "issues" property gives an empty list. An item without "problem"
        // uses its raw JSON text, and a missing "fix" becomes empty.
        var issues = review.TryGetProperty("issues", out var iss) && iss.ValueKind == JsonValueKind.Array
            ? iss.EnumerateArray().Select(i => (problem: Str(i, "problem") ?? i.ToString(), fix: Str(i, "fix") ?? "")).ToList()
            : new List<(string problem, string fix)>();
        // A failing automatic check forces the verdict to "fix" and adds an issue, even when the
        // reviewer passed the work.
        if (!fix.Pass)
        {
            verdict = "fix";
            issues.Add(("Automatic drawing verification did not pass.", fix.Text));
        }
        ui.Emit(new { type = "review", model = reviewerModel.Label, round, verdict,
            summary = Str(review, "summary") ?? "",
            issues = issues.Select(x => new { problem = x.problem, fix = x.fix }).ToList() });
        // The real grade for the lesson log is the lead's verdict.
        _lessonRun?.Review(verdict, Str(review, "summary"), issues.Select(x => x.problem + (x.fix.Length > 0 ? $" (fix: {x.fix})" : "")));
        if (verdict == "incomplete")
            ui.Emit(new { type = "error", message = "Review incomplete. This result has not passed engineering review." });

        // Any verdict other than "fix" ends the loop, and so does a "fix" verdict that lists no
        // issues.
        if (verdict != "fix" || issues.Count == 0) break;
        lock (_mistakes) _mistakes.AddRange(issues.Select(x => x.problem));
        // On the last round the loop stops before another fix run. The executor therefore fixes at
        // most maxRounds minus one times, and the last fix is always reviewed.
        if (round == maxRounds)
        { ui.Emit(new { type = "error", message = "The lead engineer still reports open issues after the maximum review rounds - see the review above." }); break; }

        ui.Emit(new { type = "phase", phase = "fixing", model = executorModel.Label });
        // Issues are numbered from 1, and multi-line fix text is indented under its problem.
        conversation.Add(new MessageParam { Role = Role.User, Content = new List<ContentBlockParam> { new TextBlockParam { Text =
            $"<lead_engineer_review round=\"{round}\">\n" +
            string.Join("\n", issues.Select((x, i) => $"{i + 1}. PROBLEM: {x.problem}" + (x.fix.Length > 0 ? $"\n   DO EXACTLY THIS:\n   {x.fix.Replace("\n", "\n   ")}" : ""))) +
            "\n</lead_engineer_review>\nCarry out the instructions above literally, in order, with the exact tools and values given - do not improvise or substitute your own approach. Verify each step as instructed, then summarise what you changed." } } });
        lr = await RunLoopAsync(client, "executor", executorModel, s.ExecutorEffort, _execSystem, ExecTools, conversation, ui, meter,
            null, maxTurns: MaxExecutorTurns, ct);
        toolLog.AddRange(lr.ToolLog);
        // The drawing is checked again after each fix so the next review round sees the current
        // result.
        fix = Changed()
            ? await VerifyDrawingAsync(ui, ct, release) : (true, "No drawing operations recorded.");
        }

        // The digest stores the last loop's final text. After a clean drawing spec, that is the
        // fixed sentence set above.
        _digest.Add((request, lr.FinalText));
    }
}
