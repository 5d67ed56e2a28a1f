/*
 * Handles one engineer message from start to finish. The message first goes to a waiting
 * automation, an interrupted run or an open picture review if one applies. Otherwise the method
 * connects to SOLIDWORKS, chooses models and effort, and builds a long planning prompt from the
 * request, the model context and rule text. A small new part or assembly may first try a streamed
 * quick build. If that is skipped or fails, the lead model plans, and the plan is answered as a
 * lookup, parked in _pending behind an approval card, or passed to BuildAsync. Fields such as
 * _pending, _resume, _visionPending and _route carry state to the next message, and the finally
 * block always ends the request and schedules a delayed warm-up.
 */
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>One engineering conversation: the chat the assistant panel talks to.
/// A request is planned first; the engineer approves the plan, changes it, or explains what should be different. Approving it runs the build directly.</summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// text may be null or blank when the engineer sends only pictures; it then becomes "(see
    /// attachments)". The early returns inside the try still run the finally block, but the
    /// dispatch returns above the try skip it.
    /// </summary>
    public async Task RunAsync(string? text, IReadOnlyList<UserImage>? images, IAgentUi ui, CancellationToken ct)
    {
        // Stored before any branch, so every path, including the early dispatches below, leaves
        // this panel in _runUi.
        _runUi = ui;
        // The order of these checks is the priority. A waiting automation request wins first, then
        // a "continue" after an interrupted run, then an open picture review. Each one consumes
        // the message and returns without planning. Automating is cleared before the await so the
        // next message does not land there again.
        if (Automating is { } asked) { Automating = null; await AuthorAutomationAsync(text, images, asked, ui, ct); return; }
        // Both conditions are needed: a resume point alone does not resume, and the engineer's
        // text must read as a continue.
        if (_resume is { } && IsContinue(text)) { await ResumeAsync(text, images, ui, ct); return; }    // "continue" after an interrupted run
        // While a reference picture waits for the engineer, every message is treated as an answer
        // about that picture.
        if (_visionPending is not null) { await VisionTurnAsync(text, images, ui, ct); return; }
        // Only a fresh request, with no plan under review, starts a new working document, clears
        // progress and opens a lesson run. A revision of a pending plan keeps them.
        if (_pending is null) { NewWorkingDocument(); _progress = null; StartLessonRun(string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text, false); }
        // The resume point survives only when an approval card is forced, so an ordinary new
        // message cannot later "continue" an older interrupted run.
        if (!_forceApprovalCard) _resume = null;
        // Refusals from the previous message are forgotten, so every request starts with all
        // models allowed again.
        _refusedBy.Clear();
        BeginRecreate(text);            // is this a copy-and-change?
        // A new clock for every request. Stages are marked as the run goes on, and it is stopped
        // when the plan waits for approval.
        _clock = new StageClock(); _clock.Mark("getting ready");
        _requestDoc = null;
        // This flag and _requestDoc are reset before any await, so nothing from the previous
        // message leaks into this request's build.
        _newAssemblyThisRequest = false;
        ui.Emit(new { type = "activity", text = "Connecting to SOLIDWORKS" });
        // The connection gives the provider used for every model call below and the settings that
        // decide routing, approval, orchestration and effort.
        var (provider, settings) = await Noticed(PrepareAsync(ui, ct, true), ui, "Connecting to SOLIDWORKS");
        // The trace records that this request is done on screen only. Later branches skip the
        // router, quick drafts and vision when CursorOnly is set.
        if (CursorOnly)
            RunTrace.Append(ConversationId, "app", "-", 0, "(cursor control)", false, 0,
                "the cursor button is on: this request is done with the mouse and keyboard only");
        var req = string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text!;
        // One meter counts every model call of this request, including the router's callback. It
        // is also published as _current and handed to EndRequest in the finally block.
        var quickMeter = _current = new UsageMeter();
        // A revision is triaged together with its original request, so a short correction such as
        // "make it 5 mm" still routes like the request it changes. With no pending plan, the text
        // is a space plus req.
        _routing = AutoMode(settings)
            ? new RoutingRun(AutoRouting.Triage((_pending?.Request + " ") + req)) : null;
        Task<RouteDecision?>? routeTask = null;
        // Only a fresh request picks a route. A revision keeps the _route its plan was made with.
        if (_pending is null)
        {
            _route = null;
            // A fixed effort level in the settings gives a route without asking the router model,
            // and Pictures records whether images came with the message.
            if (_routing is not null && settings.RoutingMode == "task" && !_metered && !CursorOnly
                && RouteDecision.Fixed(settings.EffortLevel) is { } fixedChoice)
                _route = (fixedChoice with { Pictures = images?.Count > 0 }).Measuring();
            else if (_routing is not null && settings.RoutingMode == "task" && !_metered && !CursorOnly)
                routeTask = TaskRouter.DecideAsync(provider, Usable, req, ActiveKind(), images?.Count ?? 0,
                    ct, (m, u) => quickMeter.Add("router", m, u));
        }
        // The open models are swept again only when the last sweep is more than 45 seconds old.
        // Quick follow-up messages reuse the digests, and the sweep is capped by
        // RequestDigestBudgetMs.
        if ((DateTime.UtcNow - _sweptAt).TotalSeconds > 45)
        {
            ui.Emit(new { type = "activity", text = "Reading the open models" });
            await Noticed(SweepDigestsAsync(ui, ct, RequestDigestBudgetMs),
                ui, "Reading the open models (the first time each model gets its sheet written)");
        }
        // Task routing profiles the request against the active SOLIDWORKS document and the pending
        // plan, if there is one.
        if (_routing is not null && settings.RoutingMode == "task")
        {
            var run = _routing!;
            run.Scenario = TaskProfiles.Detect((_pending?.Request + " ") + req,
                await Noticed(ActiveTypeAsync(ct), ui, "Asking SOLIDWORKS for the active document"),
                _pending?.Plan);
            if (routeTask is not null)
            {
                ui.Emit(new { type = "activity", text = "Choosing the model for this request" });
                // Awaited only now, after the sweep, so the routing decision and the model reading
                // overlap in time.
                _route = (await routeTask).Measuring();
                RunTrace.Append(ConversationId, "app", "-", 0, "(route)", false, 0,
                    $"{_route.Describe()} -> {_route.ThinkingChain[0]}, {_route.Effort} effort " +
                    $"(by {_route.By} in {_route.Seconds:0.0} s: {_route.Reason})");
            }
            // The check covers the scout and either the draft model or the lead. The draft model
            // is used only when no route was chosen and the request qualifies as a quick draft.
            ui.Emit(new { type = "activity", text = "Checking that the AI models answer" });
            await EnsureHealthyAsync(provider, ui, ct,
                _route is null && !CursorOnly && QuickDraft(settings, req) ? "draft" : "lead", "scout");
        }
        // With routing, the lead comes from the route. Without it, the model named in the settings
        // is used.
        ModelInfo leadModel = _routing is not null ? RouteModel("lead") : Models.Get(settings.LeadModel);
        var draftModel = !CursorOnly && QuickDraft(settings, req) ? QuickPlanner(settings) : null;
        ModelInfo? largerModel = null;
        // A chosen route replaces the quick draft model. A larger model is prepared only when the
        // route has a harder variant whose thinking chain has a healthy model.
        if (_route is not null && !CursorOnly)
        {
            draftModel = null;
            if (_route.Harder() is { } taskHarder && FirstHealthy(taskHarder.ThinkingChain) is string healthy)
                largerModel = Models.Get(healthy);
        }
        // Published so other parts of the session know which draft model, if any, this request
        // plans with. It is corrected after planning to the model actually used.
        _draft = draftModel;
        if (_routing is not null)
            EmitRoute(ui, _routing.Triage.Reason);
        // A revision is recorded with its original request and the new message, such as "Bracket
        // (revising the plan: thicker)". It is cleared again in the finally block.
        _activeRequest = _pending is null ? req : (_pending.Request + " (revising the plan: " + req + ")");
        try
        {
        // Without routing, single orchestration skips planning and approval and builds the request
        // at once. The return still runs the finally block.
        if (_routing is null && settings.Orchestration == "single")
        { await BuildAsync(provider, settings, quickMeter, ui, req, images?.ToList(), null, null, ct); return; }
        string loopUser;
        string origRequest;
        List<UserImage> userImages;
        var followUp = _pending;
        if (followUp is not null)
        {
            origRequest = followUp.Request;
            // Earlier attachments come first, then the new ones, so the revised plan sees every
            // picture sent during the discussion.
            userImages = followUp.Images.Concat(images ?? []).ToList();
            // The discussion list grows with each revision round and is copied into the next
            // pending plan if approval is needed again.
            followUp.Discussion.Add("ENGINEER: " + req);
            // The trace keeps at most 200 characters of the message, followed by an ellipsis.
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan revision asked)", false, 0,
                $"plan v{followUp.Version}: {(req.Length > 200 ? req[..200] + "…" : req)}");
            // A revision request is recorded as a correction of the lead, so lessons can learn
            // from what the engineer had to change.
            NoteMistake("engineer_correction", "lead", $"the engineer asked to change plan v{followUp.Version}: {req}");
            // The old plan card is closed as revised before the new plan is made.
            ui.Emit(new { type = "plan_resolved", id = followUp.Id, outcome = "revised" });
            // The revision prompt carries the old plan, the whole discussion and the earlier
            // findings. It tells the lead to change only what the message affects and to resubmit
            // with user_approved = true when the message simply approves.
            loopUser =
                $"CONVERSATION SO FAR (digest):\n{Digest()}\n\n" +
                $"ORIGINAL REQUEST:\n{origRequest}\n\n" +
                $"YOUR CURRENT PLAN (version {followUp.Version}, NOT built yet - the engineer is reviewing it):\n{PlanForPrompt(followUp.Plan)}\n\n" +
                $"DISCUSSION ON THIS PLAN SO FAR:\n{string.Join("\n", followUp.Discussion)}\n\n" +
                $"WHAT YOUR INSPECTIONS ALREADY ESTABLISHED (the model has not changed since - nothing was built):\n" +
                $"{(followUp.Findings.Count > 0 ? string.Join("\n", followUp.Findings) : "(nothing beyond the automatic context below)")}\n\n" +
                $"{ExplicitnessNote(false, 0)}\n" +
                "You are the LEAD ENGINEER. The engineer's latest message is the last ENGINEER line above (plus any new attachments).\n" +
                "This is a REVISION, not a new plan: change only what their message affects and keep everything else exactly as it is.\n" +
                "Do not re-inspect facts listed above or in the automatic context; inspect only a new fact their message needs.\n" +
                "Answer their questions in `reply`, apply their corrections and new information, and call submit_plan again with the\n" +
                "COMPLETE revised plan (all parameters, remaining open questions only).\n" +
                "If the message simply approves the plan as it is (e.g. \"ok, go ahead\"), submit the same plan with user_approved = true.";
        }
        else
        {
            origRequest = req;
            userImages = images?.ToList() ?? [];
            // A fresh request gets a shorter prompt: the digest, the request and the instruction
            // to inspect and then submit one plan.
            loopUser =
                $"CONVERSATION SO FAR (digest):\n{Digest()}\n\n" +
                $"NEW USER REQUEST:\n{origRequest}\n\n" +
                $"{ExplicitnessNote(false, 0)}\n" +
                "You are the LEAD ENGINEER. Inspect only what you need with the read-only tools, then call submit_plan exactly once.\n" +
                "The engineer reviews your plan before anything is built: list every value the design depends on in `parameters`\n" +
                "(flag guesses as basis 'assumed') and put missing critical information in ask_user.";
        }
        // The panel shows the draft model when there is one, otherwise the lead.
        ui.Emit(new { type = "phase", phase = "planning", model = (draftModel ?? leadModel).Label });
        // an interruption (app restart, closed window, build error) within the next few minutes re-asks this plan
        _resume = new ResumePoint("planning", req, images?.ToList(), null, null, null, new List<string>(), "",
                                  "interrupted while planning", null);
        // From here until a plan is reached, an interruption leaves the planning resume point set
        // above.
        ui.Emit(new { type = "activity", text = "Reading the model from SOLIDWORKS" });
        _clock.Mark("reading the model");
        // FAST PATH: a small new part or assembly is planned and built inside one streamed request; everything else takes the full plan path
        bool quick = followUp is null && !CursorOnly && _routing is not null && QuickDraft(settings, req)
                     && SolidWorksToolsAvailable && PlanSpec.RequireOperations
                     && _approvedVision is null && (_skipVision || !WantsVision(settings, origRequest, req, false));
        // The pattern applies to the route's Kind only: quick and Kind either "new_part" or
        // "new_assembly". A quick request of another kind streams with the full snapshot instead.
        bool quickBuild = quick && _route?.Kind is "new_part" or "new_assembly";
        string context;
        // A quick build of something new needs only the project line and the assembly layout, not
        // a full model snapshot. This keeps the streamed request short.
        if (quickBuild)
        {
            var projectLine = ProjectLine();
            var layout = await Noticed(LayoutAsync(ui, ct), ui, "Measuring where every component sits in the assembly");
            context = "\nPROJECT: " + projectLine + "\nThe models that are open in SOLIDWORKS are described by the model sheets in front of this request (none: nothing is open).\n" + layout;
        }
        else
            context = await Noticed(SnapshotAsync(ui, ct, false), ui, "Reading the model from SOLIDWORKS");
        // Fast path: up to three streamed tries before falling back to the full plan path below.
        if (quick)
        {
            // The picture is made in the background and discarded as a task, so the quick build
            // does not wait for it. Metered use and recreate requests skip it.
            if (settings.VisionImage && !_metered && !_recreate && _route?.Kind is "new_part" or "new_assembly")
                _ = ShowVisionAsync(origRequest, userImages, ui, ct);
            var quickModel = draftModel ?? leadModel;
            // Small means a small new part, or a chosen kind, with no calculations and no attached
            // pictures. This is passed to the stream as a hint.
            bool small = _route is { Size: "small", Calculations: false, Kind: "new_part" or "chosen" } && userImages.Count == 0;
            // Trace of the retries: try 0 fails with a decline, and try 1 uses the same model. If
            // that fails with a decline, the model is switched and try 2 runs. A failure on try 2,
            // a failure without a decline, or no other model ends the loop.
            for (int attempt = 0; ; attempt++)
            {
                // A true result means the request was completed in the stream, so planning is
                // skipped entirely.
                if (await QuickStreamAsync(provider, settings, quickModel, BoundedEffort(_route?.Effort ?? "low"), origRequest,
                                           userImages, context, ui, quickMeter, ct, small))
                    return;
                if (!_quickDeclined || attempt >= 2) break;
                if (attempt == 1)
                {
                    // A second decline changes the model only when another quick model exists.
                    // Otherwise the fast path ends.
                    if (AnotherQuickModel(quickModel) is not { } other) break;
                    quickModel = other;
                }
            }
            // The fast path failed. The panel is put back to planning before the full path starts.
            ui.Emit(new { type = "phase", phase = "planning", model = (draftModel ?? leadModel).Label });
            if (quickBuild)
            {
                // The light context from the quick build is not enough for full planning, so the
                // full snapshot is read now.
                _clock.Mark("reading the model");
                context = await Noticed(SnapshotAsync(ui, ct, false), ui, "Reading the model from SOLIDWORKS");
            }
        }
        loopUser += context;
        // The drawing analysis is added only for a fresh request. A revision already has it in the
        // findings of its pending plan.
        if (followUp is null && (AutoRouting.Triage(origRequest).Drawing || (_routing?.Triage.Drawing ?? false)))
            loopUser += await PartAnalysisAsync(origRequest, ui, ct);
        // A revision reuses the reference picture and angle shots its plan was made with.
        var vision = followUp?.Vision;
        List<UserImage> visionAngles = followUp?.VisionAngles ?? new List<UserImage>();
        // A picture the engineer approved on a vision card takes precedence and is used once, then
        // cleared.
        if (_approvedVision is { } approved)
        {
            (vision, visionAngles) = approved;
            _approvedVision = null;
        }
        else if (!_skipVision && !CursorOnly && WantsVision(settings, origRequest, req, followUp is not null))
        {
            // A fresh request with a new goal picture stops here. The picture is offered on a
            // card, and the engineer's next message goes to VisionTurnAsync before any planning.
            var goal = await VisionAsync(origRequest, userImages, ui, ct);
            if (goal is not null && followUp is null)
            {
                _visionPending = new PendingVision
                {
                    Id = Guid.NewGuid().ToString("N")[..12], Request = origRequest, Images = userImages,
                    Shots = _lastVisionShots.ToList()
                };
                _visionPending.Versions.Add(goal);
                // No resume point is kept, because the conversation now waits on the picture and
                // not on an interrupted plan.
                _resume = null;
                EmitVisionCard(ui, _visionPending);
                return;
            }
            // For a revision, the new picture is used at once without a separate review. It gets
            // no extra angles and is shown as version 0, not awaiting approval.
            if (goal is not null)
            {
                vision = goal;
                visionAngles = new List<UserImage>();
                ui.Emit(new { type = "vision", image = DataUrl(goal), version = 0, awaiting = false });
            }
        }
        // A skip applies to one request only. The chosen picture is stored for the build and
        // review that follow.
        _skipVision = false;
        _vision = vision;
        _visionAngles = visionAngles;
        loopUser += VisionNote(VisionSet().Count,
            "this is the reference goal the engineer settled on. Plan the build so the result looks like it - the same arrangement, features and proportions from every side - with every size taken from the models, the parameters and engineering judgement (the pictures have no reliable dimensions). If they show something impossible, say so in `reply` and plan the closest sound design.");
        // Drawing requests skip this rule block. Others get either the recreate rules or the
        // build-spec rules, then the quick-approval text when set, the design defaults and builder
        // catalogue, and the cursor-only rules when that mode is on.
        if (!AutoRouting.Triage(origRequest).Drawing && !(_routing?.Triage.Drawing ?? false))
            loopUser = loopUser
                + (_recreate
                    ? "\n\nRECREATE AN EXISTING PART (this replaces the rules about `operations` and about leaving reading to the builder):\n" +
                      "- The WHOLE part is rebuilt from scratch as a new part; the original is never changed. Inserting, importing, copying or Save-As of the original's body is not a rebuild.\n" +
                      "- Read ALL its parameters first with read_recipe (follow 'next' to the end), then plan. A part without a feature tree (STEP, imported) is read with part_feature_survey and read_profile instead. Plan only features you found in it: never assume one from its looks or name.\n" +
                      "- Work out how the body is built BEFORE drafts and radii: 1 plain shape, 2 holes, 3 patterns and mirrors, 4 drafts, 5 fillets and chamfers. Join features that can be one (same plane and depth, same radius, same draft and neutral plane). Keep the original's order where a later feature needs an earlier one. When few features and an exact match cannot both be had, EXACT wins: keep the extra features, in named folders.\n" +
                      "- `plan` = the stages in order, each with the features it makes and how they were found. Leave `operations` empty: the builder measures each stage's exact values with read_recipe, builds it, and goes on. Same origin and orientation as the original.\n" +
                      "- It is finished only when compare_parts says \"identical\": size, volume, subtraction both ways, every face, and the form/fit/function features (holes and their depths, threads, bosses, pads and levels, grooves). Never plan an approximation.\n"
                    : "\nBUILD SPEC RULES (the loop: you plan - slowly and thoroughly is fine; the builder then executes your plan FAST and exactly; the reviewer only compares the result with your plan and the target vision):\n" +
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
                      "- `expect`: for every part and assembly you design, what the finished model must MEASURE - overall size, solid bodies (1 unless separate bodies are intended), round holes by diameter and count, the volume or mass when you calculated one, the material, an assembly's component count. The app measures the result against it without AI and a miss is repaired, so state what you decided - and leave out what you would only guess.\n" +
                      "- `operations`: the SAME build as machine-readable steps - one {tool, arguments} per plan step, in order, with the exact arguments of the BUILDER TOOLS below. The app executes them directly in SOLIDWORKS without a builder model (minutes faster); a builder model is only called when one of them fails. Every modelling step of `plan` must be in `operations`; a later operation may use a name an earlier one creates (sketch, feature, plane, saved file name) but never an id that only exists after building.\n")
                + (settings.PlanApproval == "quick"
                    ? "\nQUICK BUILD (the engineer chose it: build without questions or plan approval): decide every open value yourself - first from the request, then the DESIGN DEFAULTS, then engineering judgement (basis 'assumed', one line why). ask_user stays EMPTY - nobody is asked before the build; if you still write a question, your proposed answer is built as the decision. The plan is not shown for approval: it is executed at once, and the engineer gets the list of your assumptions with the result.\n" +
                      "SPEED IS THE POINT: the engineer is waiting for geometry, not for a document. Submit the plan in your FIRST or second reply - the context above already holds the open models; at most two look-ups, and only for a fact the build cannot be written without. `plan`: at most ten short lines (one per step, no explanations). `parameters`: only the values you decided. `reply`: one sentence. `review_checks`: at most three. Put the detail where it is executed: in `operations`.\n"
                    : "")
                + Engineering.DesignDefaults.Context() + _builderCatalog
                + (CursorOnly
                    ? "\nCURSOR CONTROL IS ON (the engineer switched it on with the cursor button; it stays on until they switch it off - this REPLACES the `operations` rule): everything that is done in SOLIDWORKS is done ON SCREEN with SydaVik's own mouse and keyboard, the way an engineer works, and the engineer watches it. Leave `operations` EMPTY - nothing is executed through the modelling tools; the read-only tools stay available for looking things up and for checking.\n" +
                      "- Write every `plan` step as one on-screen action, starting with 'UI:' - the command to open (its swCommands_e name, e.g. 'UI: command Extrude'), what is selected or clicked (by the name shown in SOLIDWORKS), the values typed into which fields, and OK - with the same concrete values and acceptance criteria as any build spec. New documents, opening and saving are on-screen steps too.\n" +
                      "- Cursor work is slow (about 120 actions per 10 minutes): plan the fewest commands that do the job. When the request is too large for that, say so in `reply` and ask in ask_user which part to do first. Do not plan API steps - the engineer switches the cursor button off when they want the tools.\n"
                    : "");
        // Stored knowledge is matched against the original request, not against the latest
        // revision message.
        loopUser += Engineering.KnowledgeStore.Current().Context(origRequest);
        // The lesson run is tagged as a drawing, so lessons from this request can be found for
        // later drawing work.
        if (_lessonRun is not null && (AutoRouting.Triage(origRequest).Drawing || (_routing?.Triage.Drawing ?? false)))
            _lessonRun.Kinds.Add("drawing");
        // Lessons for the lead are added after the rules, so they sit next to what they refine.
        loopUser += LessonsFor("lead");
        // The company workflow brief is added only for drawing work.
        if (AutoRouting.Triage(origRequest).Drawing || (_routing?.Triage.Drawing ?? false))
            loopUser += CompanyFlow().Brief();
        // Any attached picture also brings in the drawing status rules and the drawing style,
        // because a picture may be a drawing to work from.
        if (AutoRouting.Triage(origRequest).Drawing || userImages.Count > 0 || (_routing?.Triage.Drawing ?? false))
            loopUser += "\nDRAWING STATUS: every drawing task carries a plan parameter `drawing_status` = DRAFT (default; basis 'given' when the engineer\n" +
                        "asked for a draft, else 'default') or RELEASE (only when the engineer asks for a release / production / approved drawing). The\n" +
                        "engineer can change it on the plan card. In DRAFT, do NOT put missing approvals, specifications or tolerance limits in ask_user -\n" +
                        "propose them as parameters with basis 'proposed' (value, source/page or engineering-practice basis, who must approve) and plan the\n" +
                        "full drawing. ask_user is only for contradictions, geometry that cannot be built, or choices that change what gets built.\n"
                        + DrawingStyle.Planning(settings);
        // The copy-planning text is also added when the context shows an active drawing, even if
        // the triage did not see a drawing in the text.
        if (AutoRouting.Triage(origRequest).Drawing || (_routing?.Triage.Drawing ?? false) || context.Contains("\nACTIVE DRAWING ("))
            loopUser += DrawingCopyPlanning;
        // Routing asks the lead to classify the plan, and Refine uses that classification after
        // planning.
        if (_routing is not null)
        {
            loopUser += "\nClassify task_kind as lookup/drawing/engineering and complexity as routine/standard/advanced in submit_plan. Unknown or difficult engineering must not be classified routine. Include critical unanswered questions in ask_user. For drawings, select relevant reference pages and put their IDs/pages in the plan.\n";
            // The drawing quality brief and reference pages are added for drawing triage or any
            // attachment.
            if (_routing.Triage.Drawing || userImages.Count > 0)
                loopUser += DrawingQuality.Brief + Engineering.DrawingReferences.Current().Context();
        }
        // A single user message carries the attachments, then the vision pictures, then the whole
        // prompt with the model digests.
        var inspect = new List<MessageParam>
        {
            new() { Role = Role.User, Content = WithDigests(Attach(userImages.Concat(VisionSet()).ToList(), loopUser), ui, null) }
        };
        // Precedence is (revision with an empty image list) or quick approval. A revision whose
        // images are null keeps the set effort, because null == 0 is false.
        string effort = followUp is not null && images?.Count == 0 || settings.PlanApproval == "quick"
            ? LowerEffort(settings.LeadEffort) : settings.LeadEffort;
        _clock.Mark("planning");
        // A route's first effort is bounded for quick drafts. Otherwise a "low" route is raised to
        // "medium" so full planning is not done at the lowest effort.
        bool fastLook = QuickDraft(settings, req);
        string firstEffort = _route is null ? "" : fastLook ? BoundedEffort(_route.Effort)
            : _route.Effort != "low" ? _route.Effort : "medium";
        // There are three choices. The first is a harder routed model with the lead as fallback,
        // used for fresh requests only. The second is the routed lead alone. The third, without a
        // route or in cursor mode, is the lead with the draft model and the effort from settings.
        var (result, usedModel) = _route is not null && !CursorOnly
            ? largerModel is not null && followUp is null
                ? await PlanAsync(provider, largerModel, leadModel, _route.Harder()!.Effort, inspect[0], ui, quickMeter, ct, firstEffort, fastLook)
                : await PlanAsync(provider, leadModel, null, firstEffort, inspect[0], ui, quickMeter, ct, "low", true)
            : await PlanAsync(provider, leadModel, draftModel, effort, inspect[0], ui, quickMeter, ct, "low", true);
        _clock.Note(usedModel.Label + " planned");
        // Calculations are shown in the chat and added to the digest even when no plan follows, so
        // the engineer can see the working.
        if (CalculationsText(result.Submitted) is { Length: > 0 } working)
        { ui.Emit(new { type = "assistant", text = working }); _digest.Add((req, working)); }
        // _draft is kept only when a model other than the lead made the plan.
        _draft = usedModel.Id == leadModel.Id ? null : usedModel;
        JsonElement? plan = result.Submitted;
        // Without routing, a plain text answer becomes a "full" plan that carries only the reply.
        if (plan is null && result.FinalText.Length > 0 && _routing is null)
            plan = JsonSerializer.SerializeToElement(new { mode = "full", reply = result.FinalText });
        // No plan: the message stays open and the planning resume point stays set. A model decline
        // is reported in the digest, not as an error.
        if (plan is null)
        {
            if (!result.Blocked) ui.Emit(new { type = "error", message = "The lead engineer did not produce a plan. Rephrase the request or try again." });
            _digest.Add((req, "No plan was made for this message" + (result.Blocked ? " (the models declined it)" : "") + " - it is still open, nothing was built."));
            return;
        }
        _resume = null;    // reached a plan: no interrupted step left to resume
        // Routing is refined from what the plan itself says. The scenario is detected again with
        // the active document and the plan.
        if (_routing is not null)
        {
            _routing.Refine(plan.Value);
            if (settings.RoutingMode == "task")
                _routing.Scenario = TaskProfiles.Detect(origRequest,
                    await ActiveTypeAsync(ct), plan);
            EmitRoute(ui, "Plan inspection refined the task route.");
        }
        // A lookup with an answer and no questions goes straight to the engineer. There is no card
        // and no build, and any pending plan is closed as answered.
        if (Str(plan, "task_kind") == "lookup" && Arr(plan, "ask_user").Count == 0
            && (Str(plan, "plan") ?? "").Trim().Length > 0)
        {
            _pending = null;
            if (followUp is not null) ui.Emit(new { type = "plan_resolved", id = followUp.Id, outcome = "answered" });
            string answer = Str(plan, "reply"), shown = (answer is { Length: > 0 } ? answer + "\n\n" : "") + Str(plan, "plan");
            ui.Emit(new { type = "assistant", text = shown });
            _digest.Add((origRequest, shown));
        }
        else
        {
        // Approval in chat counts only for a revision with a short message (at most 200
        // characters), no new images, no open questions and user_approved set to true. A forced
        // approval card always overrides it.
        bool approvedInChat = !_forceApprovalCard && followUp is not null && req.Length <= 200
                              && (images?.Count is null or 0) && Arr(plan, "ask_user").Count == 0
                              && plan.Value.TryGetProperty("user_approved", out var u) && u.ValueKind == JsonValueKind.True;
        // Precedence: a forced card always asks. Otherwise approval is asked unless the plan was
        // approved in chat, and then only when NeedsApproval says so for these settings and this
        // plan.
        bool needsApproval = _forceApprovalCard || !approvedInChat && NeedsApproval(settings, plan.Value);
        // The plan id is the first 12 hex characters of a new GUID.
        string planId = Guid.NewGuid().ToString("N")[..12];
        // A revision of v2 gives v3. With no pending plan, null + 1 stays null and the version
        // becomes 1.
        int planVersion = followUp?.Version + 1 ?? 1;
        string reply = Str(plan, "reply") ?? "";
        // The plan card always goes out. awaiting tells the panel whether the engineer still has
        // to decide or the build starts now.
        ui.Emit(new
        {
            type        = "plan",
            id          = planId,
            version     = planVersion,
            model       = usedModel.Label,
            mode        = Str(plan, "mode") ?? "full",
            markdown    = Str(plan, "plan") ?? "",
            reply,
            questions   = Questions(plan).Select(x => new { q = x.Question, proposed = x.Proposed }),
            checks      = Arr(plan, "review_checks"),
            intent      = Str(plan, "intent") ?? "",
            steps       = TaskProgress.FromPlan(plan)?.Steps.Select(x => x.Text).ToList() ?? [],
            parameters  = Params(plan.Value).Select(p => new { name = p.Item1, value = p.Item2, unit = p.Item3, basis = p.Item4, note = p.Item5 }),
            awaiting    = needsApproval,
            operations  = PlanOperations(plan).Count,
            quick       = settings.PlanApproval == "quick",
            expect      = Expectations(plan).Count,
            drawingSpec = !DrawingCopies(plan).HasValue && plan.Value.TryGetProperty("drawing_spec", out var ds) && ds.ValueKind == JsonValueKind.Object ? ds : (JsonElement?)null,
            drawingCopies = DrawingCopies(plan) is var dc && dc.HasValue ? new { reference = dc.Value.Item1, models = dc.Value.Item2 } : null,
            referenceRecipe = DrawingStyle.Recipe(plan),
            documentTarget = DocumentTarget.Of(plan)
        });
        // The plan now waits for the engineer, and the next message runs through the revision
        // branch above.
        if (needsApproval)
        {
            // keep the discussion so the approved plan builds with the same context the engineer just gave
            _pending = new PendingPlan { Id = planId, Request = origRequest, Images = userImages, Plan = plan.Value, Version = planVersion,
                                        Vision = vision, VisionAngles = visionAngles };
            // Discussion and earlier findings carry over, so a later revision still sees every
            // round.
            if (followUp is not null) { _pending.Discussion.AddRange(followUp.Discussion); _pending.Findings.AddRange(followUp.Findings); }
            // Tool results become findings, except lines that ended in an error.
            _pending.Findings.AddRange(result.ToolLog.Where(l => !l.Contains("→ ERROR")));
            // keep the list bounded, so a long review does not grow every stored conversation
            if (_pending.Findings.Count > 60) _pending.Findings.RemoveRange(0, _pending.Findings.Count - 60);
            // Older findings are dropped first. With 75 entries, the first 15 are removed and the
            // newest 60 remain.
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan shown)", false, 0,
                $"plan v{planVersion} awaiting the engineer");
            // The lead's reply is recorded as part of the discussion for the next revision prompt.
            if (reply.Length > 0) _pending.Discussion.Add("LEAD: " + reply);
            ui.Emit(new { type = "phase", phase = "awaiting_approval", model = usedModel.Label });
            // The clock stops here, so the time spent waiting for the engineer is not counted.
            _clock.Stop();
        }
        else
        {
            _pending = null;            // any outstanding plan has now been answered by direct approval
            // Only a chat approval needs its card closed. A plan built without approval never
            // waited on a card.
            if (approvedInChat) ui.Emit(new { type = "plan_resolved", id = planId, outcome = "approved" });
            // The decision note is one of two things. A chat approval sends the last 12 discussion
            // lines. Quick approval sends the assumed decisions from the plan. Otherwise no note
            // is passed.
            await BuildAsync(provider, settings, quickMeter, ui, origRequest, userImages, plan,
                             approvedInChat        // the engineer approved in chat: take it as the decision
                                 ? "The engineer approved this plan in chat.\nDiscussion:\n" +
                                   string.Join("\n", followUp!.Discussion.TakeLast(12))
                             : settings.PlanApproval == "quick" ? QuickDecisions(plan.Value) : null, ct);
        }
        }
        }
        finally
        {
            // Runs after every path inside the try, including the plan-less return and the quick
            // stream's early returns.
            var usage = quickMeter; _activeRequest = null;
            // warm the cache for the engineer's next request, if there is a chance of one and no new one arrived meanwhile
            var idle = BackgroundToken();
            // The warm-up is not awaited, so the request ends at once. It uses the background
            // token, not the request's ct.
            _warm = Task.Run(async () =>
            {
                // The delay is two minutes. Cancelling the idle token during the wait throws
                // inside the task and skips the warm-up.
                await Task.Delay(120_000, idle);
                // Checked again after the wait, so a request that arrives at the last moment is
                // not slowed by a sweep.
                if (!idle.IsCancellationRequested)
                    await SweepPrepareAsync(new QuietUi(), idle);
            });
            // EndRequest receives this request's meter and text, whichever path the request took.
            EndRequest(ui, usage, req);
        }
    }
}
