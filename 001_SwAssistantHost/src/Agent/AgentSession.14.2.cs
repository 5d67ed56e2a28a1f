/*
 * Handles one message from the engineer. A resumable continue message or an open vision card takes
 * the message first. Otherwise the code connects to SOLIDWORKS, optionally routes the request to
 * models and refreshes the model digests, then either builds at once (single orchestration) or has
 * a planner produce a plan. That plan ends as a lookup answer, a plan card that waits for
 * approval, or a direct BuildAsync. The session fields _pending, _resume, _visionPending,
 * _approvedVision, _route, _routing, _draft and _clock carry state from one call to the next, so
 * the order in which they are set and cleared matters. The finally block runs on every return
 * after preparation and schedules a connection warm-up after two idle minutes.
 */
using System.Text.Json;
using Anthropic;
using Anthropic.Models.Messages;
using SwAssistant.Host;
using SwAssistant.Host.Claude;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Solidworks;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// The checks run in a fixed order: a resume, then a pending vision card, then a fresh prompt
    /// or a revision of _pending. Moving them would let a plain message skip an open card.
    /// </summary>
    public async Task RunAsync(string text, IReadOnlyList<UserImage> images, IAgentUi ui, CancellationToken ct)
    {
        // A resume point alone is not enough. IsContinue must also accept the text, otherwise the
        // message is handled as a new prompt or as a plan revision.
        if (_resume != null && IsContinue(text))
        {
            await ResumeAsync(text, images, ui, ct);
            return;
        }
        // While a vision card is open, every message goes to that card's turn and no planning
        // starts.
        if (_visionPending != null)
        {
            await VisionTurnAsync(text, images, ui, ct);   // reuses the open approval / reply / regenerate block
            return;
        }
        // When _forceApprovalCard is set, _resume is kept, so a plan revision can still return to
        // the earlier resume point.
        if (!_forceApprovalCard)
            _resume = null;   // a fresh prompt supersedes any earlier plan card (force keeps resume for plan revision)
        // Each turn gets a new clock. Mark opens a named stage, Note records a result, and Stop
        // ends timing when the plan card waits for the engineer.
        _clock = new StageClock();              // one line per turn: what took the time, the way the engineer experiences it
        _clock.Mark("getting ready");
        _requestDoc = null;
        _newAssemblyThisRequest = false;
        ui.Emit(new { type = "activity", text = "Connecting to SOLIDWORKS" });
        // Noticed awaits the task under a visible label. Every later call uses the prepared main
        // and s.
        var (main, s) = await Noticed(PrepareAsync(ui, ct), ui, "Connecting to SOLIDWORKS");
        if (CursorOnly)
            RunTrace.Append(ConversationId, "app", "-", 0, "(cursor control)", false, 0, "the cursor button is on: this request is done with the mouse and keyboard only");
        // Images with no typed text: show an explicit placeholder. The model still receives the real images.
        var displayText = string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text;
        // The same meter is stored in _current and is handed to the router through AddJudge, so
        // routing tokens count toward this request.
        var meter = _current = new UsageMeter();
        // For a revision, triage sees the pending request and the new text together, so the route
        // follows the whole task. Without a pending plan the input is just a leading space plus
        // the text.
        _routing = AutoMode(s) ? new RoutingRun(AutoRouting.Triage(_pending?.Request + " " + displayText)) : null;
        // The router task is started before the sweep and awaited later, so both run at the same
        // time.
        Task<RouteDecision>? modelTask = null;        // starts now, still thinking while the model sweep below runs
        // Only a new request clears _route. During a revision the route chosen for the original
        // request is kept.
        if (_pending == null)
        {
            _route = null;
            // The model router is only consulted in "task" routing mode, when not metered and not
            // in cursor control.
            if (_routing != null && s.RoutingMode == "task" && !_metered && !CursorOnly)
                modelTask = TaskRouter.DecideAsync(main, Usable, displayText, ActiveKind(), images.Count, ct,
                    meter.AddJudge);
        }
        // Sweeps are throttled to one per 45 seconds. For example, a request 30 s after _sweptAt
        // skips this step and 50 s after does not.
        if ((DateTime.UtcNow - _sweptAt).TotalSeconds > 45)
        {
            ui.Emit(new { type = "activity", text = "Reading the open models" });
            await Noticed(SweepDigestsAsync(ui, ct, RequestDigestBudgetMs),
                ui, "Reading the open models (the first time each model gets its sheet written)");
        }
        // In task mode the scenario is detected from the text, the active document type and, for a
        // revision, the pending plan.
        if (_routing != null && s.RoutingMode == "task")
        {
            _routing.Scenario = TaskProfiles.Detect((_pending?.Request) + " " + displayText,
                await Noticed(ActiveTypeAsync(ct), ui, "Asking SOLIDWORKS for the active document"), _pending?.Plan);
            if (modelTask != null)
            {
                // Every pass emits something: never read quiet as crashed
                ui.Emit(new { type = "activity", text = "Choosing the model for this request" });
                // Awaiting here collects the decision the router has been making since the start
                // of the turn.
                _route = await modelTask;
                RunTrace.Append(ConversationId, "app", "-", 0, "(route)", false, 0,
                    $"{_route.Describe()} -> {_route.Chain[0]}, {_route.Effort} effort (by {_route.By} in {_route.Seconds:0.0} s: {_route.Reason})");
            }
            ui.Emit(new { type = "activity", text = "Checking that the AI models answer" });
            // The health check covers the "draft" role only when no route exists and a quick draft
            // applies. In every other case it covers "lead". "scout" is always checked.
            await EnsureHealthyAsync(main, ui, ct, (_route == null && !CursorOnly && QuickDraft(s, displayText)) ? "draft" : "lead", "scout");
        }

        // With routing, the lead model comes from the route. Without it, the lead model comes from
        // the settings.
        var tier = _routing != null ? RouteModel("lead") : Models.Get(s.LeadModel);   // the real name drives every prompt
        // A quick planner is chosen only outside cursor control and when QuickDraft accepts the
        // text.
        var draft = !CursorOnly && QuickDraft(s, displayText) ? QuickPlanner(s) : null;
        ModelInfo? sticky = null;
        // A model route replaces the quick draft. Sticky becomes the first healthy model of the
        // route's harder alternative, if there is one.
        if (_route != null && !CursorOnly)
        {
            draft = null;
            var harder = _route.Harder();
            if (harder != null && FirstHealthy(harder.Chain) is { } hid)
                sticky = Models.Get(hid);
        }
        // _draft may be changed again after planning.
        _draft = draft;                                 // between requests the rest of the app reads this one
        if (_routing != null) EmitRoute(ui, _routing.Triage.Reason);
        // A revision is described together with its original request.
        _activeRequest = _pending != null ? $"{_pending.Request} (revising the plan: {displayText})" : displayText;   // for QuitApp

        // Every return below still passes through the finally block.
        try
        {
        // Single orchestration without routing builds straight from the text, with no plan and no
        // approval.
        if (_routing == null && s.Orchestration == "single")
        {
            await BuildAsync(main, s, meter, ui, displayText, images.ToList(), null, null, ct);
            return;
        }
        var last = _pending;
        string request;
        List<UserImage> imgs;
        string ctx;
        // Revision: the original request stays the subject, old and new images add up, and the
        // engineer's message joins the plan discussion.
        if (last != null)
        {
            request = last.Request;
            imgs = last.Images.Concat(images).ToList();
            last.Discussion.Add("ENGINEER: " + displayText);
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan revision asked)", false, 0,
                $"plan v{last.Version}: {(displayText.Length > 200 ? displayText[..200] + "…" : displayText)}");
            ui.Emit(new { type = "plan_resolved", id = last.Id, outcome = "revised" });
            // The revision prompt gives the planner the current plan, the discussion and earlier
            // findings, so it changes only what the message touches and does not inspect the same
            // things again.
            ctx = $"CONVERSATION SO FAR (digest):\n{Digest()}\n\nORIGINAL REQUEST:\n{request}\n\n" +
              $"YOUR CURRENT PLAN (version {last.Version}, NOT built yet - the engineer is reviewing it):\n{PlanForPrompt(last.Plan)}\n\n" +
              $"DISCUSSION ON THIS PLAN SO FAR:\n{string.Join("\n", last.Discussion)}\n\n" +
              $"WHAT YOUR INSPECTIONS ALREADY ESTABLISHED (the model has not changed since - nothing was built):\n" +
              $"{(last.Findings.Count > 0 ? string.Join("\n", last.Findings) : "(nothing beyond the automatic context below)")}\n\n" +
              ExplicitnessNote(false) + "\n" +
              $"You are the LEAD ENGINEER. The engineer's latest message is the last ENGINEER line above (plus any new attachments).\n" +
              $"This is a REVISION, not a new plan: change only what their message affects and keep everything else exactly as it is.\n" +
              $"Do not re-inspect facts listed above or in the automatic context; inspect only a new fact their message needs.\n" +
              $"Answer their questions in `reply`, apply their corrections and new information, and call submit_plan again with the\n" +
              $"COMPLETE revised plan (all parameters, remaining open questions only).\n" +
              $"If the message simply approves the plan as it is (e.g. \"ok, go ahead\"), submit the same plan with user_approved = true.";
        }
        else
        {
            // New request: the displayed text becomes the request, and only this turn's images go
            // with it.
            request = displayText;
            imgs = images.ToList();
            ctx = $"CONVERSATION SO FAR (digest):\n{Digest()}\n\nNEW USER REQUEST:\n{request}\n\n" +
              ExplicitnessNote(false) + "\n" +
              $"You are the LEAD ENGINEER. Inspect only what you need with the read-only tools, then call submit_plan exactly once.\n" +
              $"The engineer reviews your plan before anything is built: list every value the design depends on in `parameters`\n" +
              $"(flag guesses as basis 'assumed') and put missing critical information in ask_user.";
        }

        // The label shows the draft model if there is one, otherwise the lead model.
        ui.Emit(new { type = "phase", phase = "planning", model = (draft ?? tier).Label });

        // Interrupted mid-planning: resume reruns the preparation and this builder from scratch.
        _resume = new ResumePoint("planning", displayText, images.ToList(), null, null, null, new List<string>(), "", "interrupted while planning");
        ui.Emit(new { type = "activity", text = "Reading the model from SOLIDWORKS" });
        _clock.Mark("reading the model");
        // The quick multi-context path needs all of these: a new request, routing, a quick draft,
        // the SOLIDWORKS tools, required operations, no approved vision waiting, and no wish for a
        // vision picture.
        var multiCtx = last == null && !CursorOnly && _routing != null && QuickDraft(s, displayText)
            && SolidWorksToolsAvailable && PlanSpec.RequireOperations && _approvedVision == null
            && (_skipVision || !WantsVision(s, request, displayText, false));
        // For a new part or assembly, only the project line and the assembly layout are read. The
        // full snapshot is postponed until the lead needs it.
        var newModel = multiCtx && _route?.Kind is "new_part" or "new_assembly";
        var ctxSnap = newModel
            ? $"\nPROJECT: {ProjectLine()}\nThe models that are open in SOLIDWORKS are described by the model sheets in front of this request (none: nothing is open).\n" +
              await Noticed(LayoutAsync(ui, ct), ui, "Measuring where every component sits in the assembly")
            : await Noticed(SnapshotAsync(ui, ct), ui, "Reading the model from SOLIDWORKS");

        if (multiCtx)
        {
            // The picture is started without awaiting it, so drawing it overlaps the draft model's
            // answer.
            if (s.VisionImage && !_metered && _route?.Kind is "new_part" or "new_assembly")
                _ = ShowVisionAsync(request, imgs, ui, ct);   // the picture is drawing while the model answers
            // The draft planner first; whatever it cannot settle is dealt with below by the lead.
            var draftTier = draft ?? tier;
            var tried = 0;
            // Retries when the draft declines. Decline 1 retries the same model (tried 0→1).
            // Decline 2 tries AnotherQuickModel (tried 1→2). Decline 3, a non-decline failure, or
            // a null alternative hands the request to the lead.
            while (true)
            {
                // A true result means the draft finished the request itself, and the turn ends.
                if (await QuickStreamAsync(main, s, draftTier, BoundedEffort(_route?.Effort ?? "low"),
                    request, imgs, ctxSnap, ui, meter, ct))
                    return;                                // the draft gave a conclusive answer
                // The draft declined the whole request: another model may manage it. Capped at two tries.
                if (_quickDeclined && tried < 2)
                {
                    var next = tried == 1 ? AnotherQuickModel(draftTier) : draftTier;
                    if (next != null)
                    {
                        draftTier = next;
                        tried++;
                        continue;
                    }
                }
                ui.Emit(new { type = "phase", phase = "planning", model = (draft ?? tier).Label });
                // The layout read earlier is not enough for the lead, so the full snapshot is read
                // now.
                if (newModel)
                {
                    _clock.Mark("reading the model");
                    ctxSnap = await Noticed(SnapshotAsync(ui, ct), ui, "Reading the model from SOLIDWORKS");
                }
                break;                                     // the lead takes it
            }
        }
        // Whichever context was read last goes into the prompt.
        ctx += ctxSnap;
        // a revision by text reuses the same pictures and angles rather than drawing a set again
        var vision = last?.Vision;
        var visionAngles = last?.VisionAngles ?? new List<UserImage>();
        // An approved vision is used once and then cleared, so the next request does not reuse it.
        if (_approvedVision is { } approved)
        {
            (vision, visionAngles) = approved;
            _approvedVision = null;
        }
        else if (!_skipVision && !CursorOnly && WantsVision(s, request, displayText, last != null))
        {
            // A new request with a vision result stops here behind a vision card. The card's turn
            // takes the next message.
            var app = await VisionAsync(request, imgs, ui, ct);
            if (app != null && last == null)
            {
                _visionPending = new PendingVision { Id = Guid.NewGuid().ToString("N")[..12], Request = request, Images = imgs, Shots = _lastVisionShots.ToList() };
                _visionPending.Versions.Add(app);
                _resume = null;            // request-wide task state changed: do not offer build-stage resume later
                EmitVisionCard(ui, _visionPending);
                return;                    // build waits for approval
            }
            // In a revision, a new picture replaces the old one and the saved angles are dropped.
            if (app != null) { vision = app; visionAngles = new(); ui.Emit(new { type = "vision", url = DataUrl(app), index = 0, viewport = false }); }
        }
        // The flag is reset even when vision was not skipped.
        _skipVision = false;               // the exclusion applies to this build only
        _vision = vision;
        _visionAngles = visionAngles;
        // VisionNote gets the count of reference pictures currently in the vision set.
        ctx += VisionNote(VisionSet().Count, "this is the reference goal the engineer settled on. Plan the build so the result looks like it - " +
            "the same arrangement, features and proportions from every side - with every size taken from the models, the parameters and " +
            "engineering judgement (the pictures have no reliable dimensions). If they show something impossible, say so in `reply` " +
            "and plan the closest sound design.");
        // The build-spec rules are added only when neither the request nor the routing triage
        // points to a drawing. In a revision the first check uses the original request only.
        if (!AutoRouting.Triage(request).Drawing && _routing?.Triage.Drawing != true)
            ctx += "\nBUILD SPEC RULES (the loop: you plan - slowly and thoroughly is fine; the builder then executes your plan FAST and exactly; the reviewer only compares the result with your plan and the target vision):\n" +
                "- Do ALL investigation now, while planning: read the model sheets, measure, ask the scout. Resolve every position, size and reference before you submit.\n" +
                "- `plan` is a numbered BUILD SPEC: every step is one concrete operation the builder can execute without thinking - the tool-level action, the document, sketch plane/face (by name or by a stated point/normal), coordinates in a stated frame, sizes, feature and sketch names, component positions or mates by named references - followed by a short measurable acceptance criterion.\n" +
                "- NO step may be an investigation for the builder: never 'verify…', 'check whether…', 'determine…', 'investigate…', 'confirm…', 'measure to decide…'. The builder does not study, and the reviewer will not accept missing evidence as a reason to redo anything.\n" +
                "- A value you are unsure about: choose the best value now, mark its basis 'assumed', and ask the engineer ONCE in ask_user (with your proposed answer). Never leave it for the builder.\n" +
                "- If nothing is to be built (a question, a feasibility check, a comparison), set task_kind 'lookup' and put the complete answer in `plan` - it goes straight to the engineer, without a build or review. A request to DO something in SOLIDWORKS is never a lookup.\n" +
                "- Write the steps so the builder can send them as ONE execute_operations batch: sketch on standard planes or on planes you create with create_plane (offsets), with coordinates: 'model' - not on faces whose ids are only known after building; give every sketch and feature a name; for each new part: new_document, the features, then save_document with the file name from `parameters`.\n" +
                "- Order: all parts first (each saved under its parameter file name), then the assembly (new_document assembly, insert_component with each saved file, positions / mates by named planes or features, save), then the drawing if requested.\n" +
                "- Give every file name as a parameter (e.g. 'File: lid' = Enclosure_Lid); the files are saved in the project folder.\n" +
                "- Modelling standard (the engineer's): every sketch FULLY DEFINED from the origin - relations to the origin (coincident/symmetric) and dimensions, never fixed/anchored geometry (create_sketch does this when its geometry is placed relative to the origin). Assemblies: NO fixed components. The first (base) part is inserted first and mated origin-to-origin to the assembly (insert_component does it: Front/Top/Right planes coincident). Every other part is mated to the BASE PART - plane-to-plane coincident/distance mates ('plane:Front Plane@PCB-1' with 'plane:Top Plane@Base-1' - a component is its file name plus the instance number), concentric where holes/pins meet - so the assembly is fully defined and can be exploded later. Positions come from mates, not from move_component.\n" +
                "- ask_user: put ALL your questions into this ONE round, each with your proposed answer. The engineer either accepts the proposals (the plan is built at once) or edits them (one revision, then building). Never plan a second round of questions.\n" +
                "- POINTING: when the engineer says 'this', 'here', 'that face/edge/part' they mean what they have SELECTED in SOLIDWORKS (the selection in the model context / get_selection). When YOU must be sure which face, edge, feature or component is meant, call point_at(...) - it highlights it in SOLIDWORKS and puts a screenshot in the chat - and then ask your question about it. Better still for a question about ONE place: ask_here(question, entity/feature/component, options) - your cursor points at it and the question appears in a bubble right there; the engineer answers in the bubble, can paste a screenshot, and can drag your arrow to the right spot (you get the face under it back as moved_to - use THAT place from then on). At most three ask_here per request; values and decisions not tied to a place go to ask_user.\n" +
                "- CALCULATIONS: whatever you calculate goes into `calculations` (title, inputs, reasoning, equation with the numbers, result, decision) - the engineer reads them in the chat - and the plan uses exactly those results. No file names, document titles or pages anywhere in the plan. BOUGHT PARTS: look each one up with find_online and give manufacturer, catalogue part number and link; model it as its own part named after the part number with the properties Description, Manufacturer, ManufacturerPartNumber, CatalogueLink. Every made part gets a Description: an assembly ends with its bill of materials.\n" +
                "- REVISIONS: revising an existing drawing = pdm_file check_out when it is in a vault, the change, drawing_revise (next revision in the company scheme), save. When the item is used in assemblies the plan ends with revision_cascade: preview (the drawings above whose BOM shows this item's revision), then apply - one tool walks the whole chain to the top and revises each of them. Never plan that chain as separate open/revise/save steps per drawing.\n" +
                "- `operations`: the SAME build as machine-readable steps - one {tool, arguments} per plan step, in order, with the exact arguments of the BUILDER TOOLS below. The app executes them directly in SOLIDWORKS without a builder model (minutes faster); a builder model is only called when one of them fails. Every modelling step of `plan` must be in `operations`; a later operation may use a name an earlier one creates (sketch, feature, plane, saved file name) but never an id that only exists after building.\n" +
                (s.PlanApproval == "quick" ? "\nQUICK BUILD (the engineer chose it: build without questions or plan approval): decide every open value yourself - first from the request, then the DESIGN DEFAULTS, then engineering judgement (basis 'assumed', one line why). ask_user stays EMPTY - nobody is asked before the build; if you still write a question, your proposed answer is built as the decision. The plan is not shown for approval: it is executed at once, and the engineer gets the list of your assumptions with the result.\n" +
                "SPEED IS THE POINT: the engineer is waiting for geometry, not for a document. Submit the plan in your FIRST or second reply - the context above already holds the open models; at most two look-ups, and only for a fact the build cannot be written without. `plan`: at most ten short lines (one per step, no explanations). `parameters`: only the values you decided. `reply`: one sentence. `review_checks`: at most three. Put the detail where it is executed: in `operations`.\n" : "") +
                DesignDefaults.Context() + _builderCatalog +
                (CursorOnly ? "\nCURSOR CONTROL IS ON (the engineer switched it on with the cursor button; it stays on until they switch it off - this REPLACES the `operations` rule): everything that is done in SOLIDWORKS is done ON SCREEN with SydaVik's own mouse and keyboard, the way an engineer works, and the engineer watches it. Leave `operations` EMPTY - nothing is executed through the modelling tools; the read-only tools stay available for looking things up and for checking.\n" +
                  "- Write every `plan` step as one on-screen action, starting with 'UI:' - the command to open (its swCommands_e name, e.g. 'UI: command Extrude'), what is selected or clicked (by the name shown in SOLIDWORKS), the values typed into which fields, and OK - with the same concrete values and acceptance criteria as any build spec. New documents, opening and saving are on-screen steps too.\n" +
                  "- Cursor work is slow (about 120 actions per 10 minutes): plan the fewest commands that do the job. When the request is too large for that, say so in `reply` and ask in ask_user which part to do first. Do not plan API steps - the engineer switches the cursor button off when they want the tools.\n" : "");
        // Stored knowledge that matches the request is added on every path.
        ctx += KnowledgeStore.Current().Context(request);
        // Any attached image is enough to add the drawing-status rules, even when triage sees no
        // drawing.
        if (AutoRouting.Triage(request).Drawing || imgs.Count > 0 || _routing?.Triage.Drawing == true)
            ctx += "\nDRAWING STATUS: every drawing task carries a plan parameter `drawing_status` = DRAFT (default; basis 'given' when the engineer\n" +
                "asked for a draft, else 'default') or RELEASE (only when the engineer asks for a release / production / approved drawing). The\n" +
                "engineer can change it on the plan card. In DRAFT, do NOT put missing approvals, specifications or tolerance limits in ask_user -\n" +
                "propose them as parameters with basis 'proposed' (value, source/page or engineering-practice basis, who must approve) and plan the\n" +
                "full drawing. ask_user is only for contradictions, geometry that cannot be built, or choices that change what gets built.\n";
        // The classification request is added only with routing. The drawing brief and references
        // also need a drawing or images.
        if (_routing != null)
        {
            ctx += "\nClassify task_kind as lookup/drawing/engineering and complexity as routine/standard/advanced in submit_plan. Unknown or difficult engineering must not be classified routine. Include critical unanswered questions in ask_user. For drawings, select relevant reference pages and put their IDs/pages in the plan.\n";
            if (_routing.Triage.Drawing || imgs.Count > 0)
                ctx += DrawingQuality.Brief + DrawingReferences.Current().Context();
        }

        // The whole context goes as one user message. The images include the reference vision set,
        // and WithDigests adds the model digests.
        var messages = new List<MessageParam>
        {
            new() { Role = Role.User, Content = WithDigests(Attach(imgs.Concat(VisionSet()).ToList(), ctx), ui, null) }
        };
        // Precedence: a revision without new images, or quick approval, lowers the lead effort.
        // For example, "move the hole" with no file lowers it.
        var effort = last != null && images.Count == 0 || s.PlanApproval == "quick" ? LowerEffort(s.LeadEffort) : s.LeadEffort;
        _clock.Mark("planning");
        var quick = QuickDraft(s, displayText);
        // No route gives an empty effort. A quick draft bounds the routed effort. Otherwise "low"
        // is raised to "medium".
        var routedEffort = _route == null ? "" : quick ? BoundedEffort(_route.Effort) : _route.Effort != "low" ? _route.Effort : "medium";
        LoopResult result;
        ModelInfo coder;
        if (_route != null && !CursorOnly)
        {
            // The sticky harder model, planning at its own effort, is used only for a new request.
            // Revisions plan on the routed lead.
            if (sticky != null && last == null)
                (result, coder) = await PlanAsync(main, sticky, tier, _route.Harder()!.Effort, messages[0], ui, meter, ct, routedEffort, quick);
            else
                (result, coder) = await PlanAsync(main, tier, null, routedEffort, messages[0], ui, meter, ct, "low", true);
        }
        else
            (result, coder) = await PlanAsync(main, tier, draft, effort, messages[0], ui, meter, ct, "low", true);

        // coder is the model that actually produced the plan.
        _clock.Note(coder.Label + " planned");
        // The calculation update: ready values, substitution steps and the answer, as text in the chat
        var calcs = CalculationsText(result.Submitted);
        if (calcs is { Length: > 0 }) { ui.Emit(new { type = "assistant", text = calcs }); _digest.Add((displayText, calcs)); }

        // _draft is cleared when the lead planned, and otherwise holds the model that did.
        _draft = coder.Id == tier.Id ? null : coder;   // the harness replay shows which model produced it
        var plan = result.Submitted;
        // Only without routing does a plain final reply become a "full" plan. With routing, a
        // missing submit_plan ends in the error below.
        if (plan == null && result.FinalText.Length > 0 && _routing == null)          // explicit single-model mode: no plan was given: show the lead's reply as the plan
            plan = JsonSerializer.SerializeToElement(new { mode = "full", plan = result.FinalText });

        if (plan == null)
        {
            ui.Emit(new { type = "error", message = "The lead engineer did not produce a plan. Rephrase the request or try again." });
            return;
        }

        // Clearing only after a plan exists keeps the planning resume point when planning fails.
        _resume = null;   // a plan card now supersedes any earlier part that needed the engineer
        if (_routing != null)
        {
            // The submitted plan refines the route. In task mode the scenario is detected again,
            // now with the plan.
            _routing.Refine(plan.Value);
            if (s.RoutingMode == "task") _routing.Scenario = TaskProfiles.Detect(request, await ActiveTypeAsync(ct), plan);
            EmitRoute(ui, "Plan inspection refined the task route.");
        }

        // A lookup needs a non-empty plan text and no questions. Otherwise it goes through the
        // normal card or build flow.
        if (Str(plan, "task_kind") == "lookup" && Arr(plan, "ask_user").Count == 0 && (Str(plan, "plan") ?? "").Trim().Length > 0)
        {                                                       // a lookup: the answer IS the plan, shown once, no build
            // A lookup closes any pending plan, and a revised card is marked answered.
            _pending = null;
            if (last != null) ui.Emit(new { type = "plan_resolved", id = last.Id, outcome = "answered" });
            var reply = Str(plan, "reply");
            var answer = (reply is { Length: > 0 } ? reply + "\n\n" : "") + Str(plan, "plan");
            ui.Emit(new { type = "assistant", text = answer });
            _digest.Add((request, answer));
            return;
        }

        // A short revision that the lead marked as approved, without files or questions, is built directly.
        var explicitApproval = !_forceApprovalCard && last != null && displayText.Length <= 200 && images.Count == 0
            && Arr(plan, "ask_user").Count == 0 && plan.Value.TryGetProperty("user_approved", out var userApproved)
            && userApproved.ValueKind == JsonValueKind.True;
        // A forced card always shows. Otherwise NeedsApproval decides, unless the plan was
        // approved in chat.
        var showCard = _forceApprovalCard || (!explicitApproval && NeedsApproval(s, plan.Value));
        // The id is the first 12 hex digits of a new GUID. The version counts up from the plan
        // being revised.
        var id = Guid.NewGuid().ToString("N")[..12];
        var version = last != null ? last.Version + 1 : 1;

        var leadNote = Str(plan, "reply") ?? "";
        // The plan event is sent even when no approval is needed. approval tells the UI whether to
        // offer the card.
        ui.Emit(new { type = "plan", id, version, model = coder.Label, mode = Str(plan, "mode") ?? "full",
            plan = Str(plan, "plan") ?? "", note = leadNote,
            questions = Questions(plan).Select(x => new { question = x.Item1, answer = x.Item2 }),
            review = Arr(plan, "review_checks"),
            parameters = Params(plan.Value).Select(p => new { name = p.Item1, value = p.Item2, unit = p.Item3, basis = p.Item4, note = p.Item5 }),
            approval = showCard,
            operations = PlanOperations(plan).Count,
            build = s.PlanApproval == "quick",
            spec = plan.Value.TryGetProperty("drawing_spec", out var drawingSpec) && drawingSpec.ValueKind == JsonValueKind.Object ? drawingSpec : (JsonElement?)null,
            target = DocumentTarget.Of(plan) });

        if (showCard)
        {
            // The pending plan carries the pictures forward, so a text revision reuses them.
            _pending = new PendingPlan { Id = id, Request = request, Images = imgs, Plan = plan.Value, Version = version,
                Vision = vision, VisionAngles = visionAngles };
            if (last != null) { _pending.Discussion.AddRange(last.Discussion); _pending.Findings.AddRange(last.Findings); }
            // What the lead looked at; tool errors are left out.
            _pending.Findings.AddRange(result.ToolLog.Where(l => !l.Contains("→ ERROR")));
            // Only the newest 60 findings are kept. For example, 75 drops the oldest 15.
            if (_pending.Findings.Count > 60) _pending.Findings.RemoveRange(0, _pending.Findings.Count - 60);
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan shown)", false, 0, $"plan v{version} awaiting the engineer");
            if (leadNote.Length > 0) _pending.Discussion.Add("LEAD: " + leadNote);
            ui.Emit(new { type = "phase", phase = "awaiting_approval", model = coder.Label });
            // The clock stops so the time spent on the card is not counted.
            _clock.Stop();   // the time the engineer spends deciding does not belong to a request
            return;
        }
        // Building now clears _pending, so the next message starts a new request.
        _pending = null;
        if (explicitApproval) ui.Emit(new { type = "plan_resolved", id, outcome = "approved" });

        // The build gets the chat-approval note with the last 12 discussion lines, the quick
        // decisions, or nothing.
        await BuildAsync(main, s, meter, ui, request, imgs, plan, explicitApproval
            ? "The engineer approved this plan in chat.\nDiscussion:\n" + string.Join("\n", last!.Discussion.TakeLast(12))
            : (s.PlanApproval == "quick" ? QuickDecisions(plan.Value) : null), ct);
        }
        finally
        {
            // Cleared on every path, including errors.
            _activeRequest = null;
            var idle = BackgroundToken();
            // After 120 s idle the connection is warmed. Cancelling the idle token throws out of
            // the Delay, so no warm-up runs.
            _warm = Task.Run(async () => { await Task.Delay(120_000, idle.Token); if (!idle.Token.IsCancellationRequested) await WarmConnectionAsync(); });
            // EndRequest closes the turn with this meter and the displayed text.
            EndRequest(ui, meter, displayText);
        }
    }
}
