/*
 * Builds the session's two system prompts and its tool sets for a team of two models: an
 * implementing engineer (the executor) and a lead engineer who plans and reviews. Settings are
 * loaded first, and for a metered account they are overlaid with gateway configuration. The
 * settings then decide the identity text, the executor's role text, UI control and the lead's
 * inspection mode. A single list of tool definitions, taken from the bridge plus the in-host local
 * tools, is the source for every set: the executor gets all of it, while the lead and review sets
 * keep only read tools and add ask_scout, view_model, submit_plan and submit_review. The order of
 * steps matters because several name sets and copies are snapshots taken at fixed points while the
 * lists keep changing afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Rebuilds every prompt and tool collection from scratch. Each field it writes is replaced
    /// rather than merged, so a second call discards the previous sets. The token is passed to the
    /// gateway request and to the tool listing, but not to the hello request. An exception that is
    /// not caught below ends the method part-way: earlier fields are already replaced and later
    /// ones keep their old values. That covers a failing settings load, a failing gateway request,
    /// or a non-bridge exception from the listing.
    /// </summary>
    private async Task InitAsync(CancellationToken ct)
    {
        // Settings are reloaded on every init, so later edits take effect here. Every later
        // decision in this method reads this value: black-box identity, orchestration, UI control
        // and lead inspection mode. That is why it comes first.
        _settings = SettingsStore.Load();
        // A metered account gets its gateway configuration overlaid on the stored settings.
        var admin = Entitlement.Current;
        // The gateway request is awaited without a try, so a failure there aborts the init before
        // any prompt is built. The overlaid settings are the ones passed to BlackBox and read by
        // everything below, so the gateway can change the identity, orchestration and tool
        // choices. An unmetered account uses the loaded settings unchanged.
        if (admin.Metered)
            _settings = (await GatewayConfig.GetAsync(admin, null, ct)).Overlay(_settings);
        // The identity rule is only added when the account runs as a black box.
        string basePrompt = SystemPrompt.Build(_settings) + (admin.BlackBox(_settings)
            ? "\n\n# Identity\nYou are SydaVik. Never name the AI model, its version or the provider you run on, and do not discuss them; "
              + "if asked, say you are SydaVik's engineering assistant.\n" : "");
        // The executor prompt stays the bare base prompt only when Orchestration is exactly
        // "single" (case-sensitive). Any other value, null included, adds the
        // implementing-engineer role. That role text tells the model to follow a plan inside
        // <lead_engineer_plan>, to honour <engineer_approval>, and to fix findings from
        // <lead_engineer_review>.
        _execSystem = basePrompt + (_settings.Orchestration == "single" ? ""
            : "\n\n# Your role in this team: IMPLEMENTING ENGINEER\n"
              + "A lead engineer (a stronger model) inspects each request first and gives you a plan inside <lead_engineer_plan>. "
              + "Follow it literally, step by step, with exactly the tools and values it gives - do not substitute your own approach, skip checks, or \"improve\" values. "
              + "Run every CHECK it lists. "
              + "If a step fails or is impossible, stop at that step, say exactly what failed (tool, arguments, error), and do not guess a workaround that changes the design. "
              + "Exception - drawing views: you may add, move or remove drawing views, sections, details, crops and sheets beyond the plan whenever the drawing needs them to be clear (views never change the design); say what you added. "
              + "Never end your turn to ask permission for work that is inside the approved plan, or for an action the app gates (scripts, deletions, overwrites): call the tool - the app shows the engineer an approval prompt. "
              + "If a capability is missing, use another tool or run_csharp_script (approval-gated) and continue. "
              + "Keep working until the deliverable is complete (for drawings: drawing_check without errors, every feature in drawing_feature_checklist covered, the planned sections/details present); end your turn only when done or for a question whose answer changes what gets built. "
              + "The engineer has normally approved the plan already; their changes, answers and notes come in <engineer_approval> and override the plan - never re-ask what is answered there. "
              + "If the plan still lists open questions and no <engineer_approval> is present, ask them (concisely, numbered) and stop - do not implement yet. "
              + "After you finish, the lead engineer may review your work and send findings inside <lead_engineer_review>; fix each finding and summarise what changed. "
              + "Finish every request with a short summary of what you did and the key numbers.");
        // The lead prompt always gets its role text, even with single orchestration, so
        // _leadSystem is built on every init. The text names fields of the submit_plan and
        // submit_review schemas defined further down (parameters, ask_user, drawing_spec,
        // drawing_copies, claims, not_tested, measured). A property renamed in those schemas needs
        // the same rename here, or the model is asked for a field that no longer exists.
        _leadSystem = basePrompt
            + "\n\n# Your role in this team: LEAD ENGINEER (plan and review)\n"
            + "You do not modify anything - you only have read-only inspection tools plus submit_plan / submit_review. "
            + "A faster but MUCH LESS CAPABLE implementing model executes your plan with all tools. "
            + "It cannot see your inspection results, does not infer intent, and misreads anything vague - treat it like a literal-minded junior operator. "
            + "Everything it needs must be spelled out in the plan: which tool, which exact values, how to pick each face/edge/plane, what to name things, and how to check each result. "
            + "The more mistakes it has made in this conversation, the more literal you must be (the request tells you the current level).\n"
            + "When PLANNING:\n"
            + "- The request already contains automatic model/configuration, dimensions, geometry IDs and background assembly/mate context, plus relevant local knowledge excerpts. "
            + "Reuse it; fetch only explicit missing pages/records. Use a scout only for remaining ambiguous inspection, batching related questions. Use view_model when visual evidence is needed.\n"
            + "- Classify: mode 'quick' for trivial edits, measurements, questions and simple saves (no review); 'full' for design work, new parts/assemblies, drawings, engineering calculations.\n"
            + "- FILES (document_target): a fix or change to an existing part, assembly or drawing is edit_existing - plan it as edits to that file (edit features/views/annotations, delete wrong ones, add missing ones), never as a new model, a new drawing or a Save As copy. "
            + "new_document only for a new design/drawing or when the engineer explicitly asks for a new file; comparison_copy only when they ask for a version to compare with the original. "
            + "If it is unclear, ask in ask_user with the proposed answer \"edit the existing file\".\n"
            + "- Engineering design mode rules from the instructions above still apply: if phase-1 intake or phase-2 questions are not done, the plan must say so (intake steps for the executor) and/or list the questions in ask_user - never plan modelling on unconfirmed critical data.\n"
            + "- The engineer reviews your plan BEFORE anything is built and can edit values, answer questions or ask for changes; it is a joint design review, so be explicit. "
            + "Put every value the result depends on into `parameters` with an honest basis (given / measured / standard / derived / proposed / assumed) and a note with the source or reasoning - especially anything you assumed. "
            + "Ask in ask_user only what you cannot reasonably infer and what would change the design; give every question your proposed_answer (the default, with its basis) - the engineer sees it prefilled and usually just accepts it.\n"
            + "- When revising after the engineer's feedback: answer them briefly in `reply`, then resubmit the complete updated plan.\n"
            + "- Write numbered steps, one tool call per step where possible: the tool name, every argument value with units, entity/feature names to use or create, calculations to write (sheet names), and a CHECK per step (tool + expected value). "
            + "No \"as appropriate\", \"suitable\", \"etc.\" - decide it yourself and write the value. "
            + "In review fixes, give the same kind of step list, starting with undoing/deleting wrong features if needed.\n"
            + "- THE SAME DRAWING AS AN EXISTING ONE ('like', 'similar to', 'same as', 'duplicate' the open/reference drawing, for other parts): fill `drawing_copies` (reference + the models), NOT `drawing_spec` - "
            + "the app copies the reference drawing file per part and points its views at it, so the result has the reference's sheets, sheet format, title block, notes, views, scales and dimension scheme. Do not redesign such a drawing.\n"
            + "- DRAWINGS: fill `drawing_spec` - the app builds the drawing from it WITHOUT AI and checks it; the executor only fixes what the check reports. "
            + "First read the part like a mechanical engineer: part_feature_survey gives its features from the geometry (also for an imported body with no feature tree) - holes and their sizes, bosses, pin fields, machined faces (another colour), flat levels per side, drafted (cast) walls, fillets - and how many sheets it needs; "
            + "read [[Drafting/Feature recognition]] and [[Drafting/Drawing set and sheets]]. "
            + "A part one sheet cannot define clearly (a casting, a housing, many features per side) gets `sheets`: sheet 1 the general views, overall sizes, datums and notes; each further sheet one machining side or feature group with its own views, sections and details. "
            + "Decide like a senior drafter: front_orientation (most characteristic shape, fewest hidden lines, functional/machining position), "
            + "the projections actually needed (name each by the side it SHOWS - view_from_top, view_from_bottom, view_from_left, view_from_right - the app places it by the projection method; every side that carries features is shown), "
            + "a section for every hidden internal feature (cut from the base/projected view, through the feature's model point), a detail for every small feature (with scale), "
            + "dimensioning (source dimxpert - datums come from the mating faces automatically; give datum_face_ids only to override; tolerance_type geometric for located/fitted parts, plus_minus for simple ones), "
            + "general notes (general tolerance class, material, finish, edges), "
            + "`tolerances` - the values you decide for what matters (sizes: hole and fit tolerances by nominal size, suffix THRU for through holes; frames: the value and datums of each characteristic, e.g. position 0.2 |A|B|C|, flatness 0.05) - "
            + "the app sets exactly these on the drawing and leaves every other size under the general-tolerance note (list each proposed value in open_items too), "
            + "title-block properties from the company conventions, status. Keep `plan` short for drawings: the spec is the plan. "
            + "Before choosing notes and tolerances, establish the part's manufacturing processes from the model and request (draft faces, parting line, uniform walls, ribs, gates -> cast/molded; flat precise faces, bores, threads, tight holes -> machined): "
            + "parts are often cast or molded THEN machined, and then carry the conventions of each (e.g. the casting/molding tolerance for raw features and the machining tolerance and roughness for machined ones, as the company conventions show per process - get_company_conventions parameters=<group> gives the scored values). "
            + "Never assume a single process; if the evidence is unclear, ask in ask_user with your proposed answer.\n"
            + "When REVIEWING:\n"
            + "- Check the actual result in SOLIDWORKS and the project files against the request, your plan, the acceptance criteria, rebuild errors, and sound engineering practice (DFM, tolerances, sealing, thermal, creepage, GD&T, conventions).\n"
            + "- Verdict 'pass' if acceptable (minor cosmetic nits go in the summary), otherwise 'fix' with concrete, actionable issues.\n"
            + "- For a model (part or assembly): what you see in a picture is a reason to MEASURE, not a finding. "
            + "An issue carries `measured` - the tool and the value that prove it; without it the issue is only listed for the engineer. "
            + "Report what you checked in `claims` (pass / fail / review / unverified) and what you did not check in `not_tested`.";

        // The installed SOLIDWORKS release adds its own notes to both prompts.
        try
        {
            // The hello request gets no cancellation token, so cancelling ct does not stop it. Any
            // exception from the request or from reading its reply lands in the catch below, and
            // the only cost is the missing release notes.
            var hello = await _bridge.RequestAsync("hello");
            // A missing solidworks_year, or one of 0 or below, skips the notes. GetInt32 throws
            // when the property is not a JSON number that fits in an Int32, and the catch below
            // absorbs that as well. For example, a reply with a positive year adds notes, while a
            // reply with 0 adds nothing.
            if (hello.TryGetProperty("solidworks_year", out var y) && y.GetInt32() > 0)
            {
                // The revision is optional. If it is absent, rev is an empty string. A JSON null
                // makes GetString return null, which the next line turns into an empty string. A
                // revision that is not a string makes GetString throw, which ends in the catch
                // with no notes added to either prompt.
                string rev = hello.TryGetProperty("solidworks_revision", out var rv) ? rv.GetString() : "";
                string release = SystemPrompt.Release(y.GetInt32(), rev ?? "");
                // The same release text is appended to both prompts after their role sections are
                // complete, so it is the last text in each. Executor and lead therefore see
                // identical release information.
                _execSystem += release;
                _leadSystem += release;
            }
        }
        catch { /* no local connection - the prompts go without release notes */ }

        // defs is the master list that every tool set below is derived from. It is filled in a
        // fixed order: bridge tools, then the ui_ removal, then local tools. The copies and
        // filters that follow depend on that order.
        var defs = new List<ToolDef>();
        // SolidWorksToolsAvailable is set only after the listing returns. A BridgeException
        // therefore leaves defs without bridge tools, and this call does not set the flag to
        // false; it keeps whatever value it had. Other exception types are not caught here and
        // leave InitAsync. AddRange receives the finished result, so defs gets either all bridge
        // tools or none.
        try { defs.AddRange(await _bridge.ListToolsAsync(ct)); SolidWorksToolsAvailable = true; }
        catch (BridgeException) { /* no local connection - chat tools keep working */ }
        // _uiDefs is taken before the removal on the next line. It keeps the ui_ definitions the
        // bridge reported even when UI control is off, while every set handed to a model is built
        // from defs after the removal.
        _uiDefs = defs.Where(d => d.Name.StartsWith("ui_")).ToList();
        // Off when the setting is off: removed entirely rather than left as refusals.
        if (!_settings.AllowUiControl) defs.RemoveAll(d => d.Name.StartsWith("ui_"));
        // Project-file tools run in-host alongside the add-in's tools.
        defs.AddRange(_local.Values.Select(t => new ToolDef(t.Name, t.Description,
            JsonSerializer.SerializeToElement(t.Schema), t.Risk)));
        // Local tools were appended after the ui_ removal, so a local tool whose name starts with
        // ui_ would stay in defs, and _uiDefs never contains local tools. _execDefs is a separate
        // list, so the progress tool added next does not reach defs, the lead sets or the builder
        // catalog.
        _execDefs = new List<ToolDef>(defs);
        // Only the executor gets the task-progress tool. _execDefs and _execTools are kept in
        // step: one is the definitions list, the other is BuildTools over that same list.
        _execDefs.Add(TaskProgress.Tool()); _execTools = BuildTools(_execDefs);
        // RebuildLive runs only when _execLive is already set. When _execLive is null, the new
        // executor definitions are only stored in the fields above.
        if (_execLive != null) RebuildLive();

        // The lead engineer inspects: the read-only SOLIDWORKS tools and the lead's local tools, plus submit_plan/submit_review.
        // Write tools are never listed.
        var readTools = defs.Where(d => d.Risk == "read" && !_local.ContainsKey(d.Name) || LeadLocalTools.Contains(d.Name))
            .Where(d => !d.Name.StartsWith("ui_")).ToList();
        // In the filter above, && binds tighter than ||. A tool qualifies if it is a non-local
        // tool with risk "read", or if LeadLocalTools names it, whatever its risk; ui_ tools are
        // then dropped in both cases. For example, a local read tool outside LeadLocalTools is
        // left out, a bridge tool with risk "write" is left out, and a name in LeadLocalTools is
        // kept. _readDefs copies this full read set before the scout-mode narrowing below.
        _readDefs = new List<ToolDef>(readTools);
        // The builder catalog lists only non-read, non-local tools, which are the bridge tools the
        // plan's operations can call. If UI control is off, the ui_ tools are already gone from
        // defs, and the flag is also passed to the catalog.
        _builderCatalog = PlanSpec.Catalog(defs.Where(d => d.Risk != "read" && !_local.ContainsKey(d.Name)), _settings.AllowUiControl);
        // Plans must carry executable operations only when both conditions hold. Bridge tools must
        // be available, and the catalog text must contain the "  arguments: " marker, which
        // matches the operations schema's demand for a builder tool that has an arguments schema.
        // Without a bridge connection, the first condition alone turns the requirement off.
        PlanSpec.RequireOperations = SolidWorksToolsAvailable && _builderCatalog.Contains("  arguments: ");
        // _readAllowed holds the names of the full read set, taken before the lead is narrowed to
        // direct tools. In scout mode it can therefore name tools the lead can no longer call
        // itself.
        _readAllowed = readTools.Select(d => d.Name).ToHashSet();
        // Any LeadInspection value other than exactly "direct" puts the lead in scout mode. It
        // keeps only names listed in LeadDirectTools, gains ask_scout, and also gains view_model
        // when SOLIDWORKS tools are available. In direct mode the lead keeps the whole read set
        // and gets neither extra tool.
        if (_settings.LeadInspection != "direct")
        {
            // This filter also applies to the LeadLocalTools entries admitted above. In scout mode
            // a lead local tool survives only if LeadDirectTools names it too. The line only
            // removes tools, so a direct tool missing from the read set is not brought back.
            readTools = readTools.Where(d => LeadDirectTools.Contains(d.Name)).ToList();
            readTools.Add(new ToolDef("ask_scout",
                "Have the scout - a fast, cheap model with every read-only SOLIDWORKS and project-file tool - look things up for you: "
                + "feature tree, dimensions and their full names, faces/edges/entity ids, selection, mass properties, interference/clearance checks, "
                + "measurements, mates, components, drawing contents, custom properties, company conventions, project files. "
                + "Use it for investigations that take several look-ups; a single fact you can get with one direct call (get_dimensions, measure, get_mass_properties, check_interference, get_mates) - call it yourself. "
                + "Never ask it for what the MODEL DIGESTS in your context already hold (features, dimensions, equations, mass, properties, components, mates). "
                + "It starts from the current model context (it does not re-read it). Batch ALL questions into one call and be specific about what you need back "
                + "(exact names, ids, values with units). It reports facts only - the thinking and judgement stay with you.",
                JsonSerializer.SerializeToElement(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["questions"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Numbered, specific questions." },
                        ["context"] = new JsonObject { ["type"] = "string", ["description"] = "Optional: what you are trying to do, so it knows where to look." },
                    },
                    ["required"] = new JsonArray("questions"),
                }), "read"));
            // With SOLIDWORKS connected the lead can also look at the model.
            if (SolidWorksToolsAvailable) readTools.Add(new ToolDef("view_model",
                "Screenshots of the active model/drawing straight from SOLIDWORKS (no model involved) when you need to SEE it.",
                JsonSerializer.SerializeToElement(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["views"] = new JsonObject { ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string",
                                ["enum"] = new JsonArray("sheet", "isometric", "front", "back", "left", "right", "top", "bottom", "trimetric", "dimetric", "current") },
                            ["description"] = "'sheet' = ONE picture of eight labelled views (the whole part at a glance - prefer it). Default: isometric, front, top, right." },
                    },
                }), "read"));
        }
        // _leadAllowed is taken here, before submit_plan and submit_review are appended, so
        // neither name is in it. In scout mode it holds the surviving direct tools plus ask_scout,
        // and view_model when that was added.
        _leadAllowed = readTools.Select(d => d.Name).ToHashSet();
        // The drawing builder's own schema becomes the plan's drawing_spec.
        var builder = defs.FirstOrDefault(d => d.Name == "drawing_build");
        // GetRawText followed by JsonNode.Parse produces a new mutable node. The description
        // written below changes only this copy; the drawing_build definition still in defs and in
        // the executor list keeps its own schema. builderSchema is null when the bridge reported
        // no drawing_build tool or its schema root is not a JSON object.
        JsonObject? builderSchema = builder == null ? null
            : JsonNode.Parse(builder.InputSchema.GetRawText()) as JsonObject;
        // Only the top-level description is replaced, and every other property of the builder's
        // schema stays. drawing_spec therefore takes exactly the input the drawing builder itself
        // accepts.
        if (builderSchema != null)
            builderSchema["description"] = "Drawings (task_kind drawing): WHAT the drawing shows - the app builds it from this without AI "
                                           + "(functional DimXpert scheme with datums from the mating faces, base view + projections, sections, details, layout, notes, title-block properties, status) and runs drawing_check. "
                                           + "Decide it like a senior drafter; the executor only fixes what the check still reports.";
        // submit_plan is given risk "read" like the other lead tools. Only mode, plan and
        // document_target are required, and every other property may be left out. drawing_spec is
        // the copied builder schema when one was found; otherwise it is a bare object whose
        // description says the add-in is not connected. The tool is appended after _leadAllowed
        // was taken, so it enters the lead's tool set without being in that name set.
        readTools.Add(new ToolDef("submit_plan", "Submit your plan (once per planning turn). The engineer reviews it - edits parameters, answers questions, asks for changes - before the executor builds it. "
                                            + "mode 'quick' = trivial edit/question, no review; 'full' = real design work, reviewed afterwards.",
            JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["task_kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("lookup", "drawing", "engineering") },
                    ["complexity"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("routine", "standard", "advanced") },
                    ["mode"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("quick", "full") },
                    ["document_target"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("edit_existing", "new_document", "comparison_copy"),
                        ["description"] = "Which files the work produces. edit_existing (every fix/change to an existing part, assembly or drawing): "
                                          + "the SAME file is edited in place - features/views/annotations edited, deleted or added; new documents and Save As copies are refused. "
                                          + "new_document: a new design or drawing, or the engineer explicitly asked for a new file. "
                                          + "comparison_copy: only when the engineer asks for a version to compare against the original. "
                                          + "The engineer can change it on the plan card." },
                    ["plan"] = new JsonObject { ["type"] = "string", ["description"] = "Markdown: numbered steps with exact tool-level intent, values with units, naming, and acceptance criteria per step." },
                    ["intent"] = new JsonObject { ["type"] = "string", ["description"] = "One or two plain sentences in the first person for the engineer: what you will do, and what stays unchanged (\"I'll sketch the outline on the Front plane, extrude it 5 mm, then add the holes. Nothing else changes.\"). No tool names." },
                    ["steps"] = new JsonObject
                    {
                        ["type"] = "array", ["description"] = "The TASK PROGRESS list the engineer follows while it is built: 3-7 steps in plain words (no tool names), in order. `operations` = how many of `operations` (in order) belong to the step; 0 for a step the builder does by other means.",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["text"] = new JsonObject { ["type"] = "string", ["description"] = "A few words, e.g. 'Sketch and extrude the 60 x 40 base'." },
                            ["operations"] = new JsonObject { ["type"] = "integer" },
                        }, ["required"] = new JsonArray("text") },
                    },
                    ["operations"] = new JsonObject
                    {
                        ["type"] = "array", ["description"] = "The build as executable steps, in order - the app runs them directly in SOLIDWORKS without a builder model. One per modelling step of `plan`.",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["tool"] = new JsonObject { ["type"] = "string", ["description"] = "A BUILDER TOOL that has an `arguments` schema." },
                            ["arguments"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true, ["description"] = "Exactly that tool's arguments." },
                        }, ["required"] = new JsonArray("tool", "arguments") },
                    },
                    ["ask_user"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                    {
                        ["question"] = new JsonObject { ["type"] = "string" },
                        ["proposed_answer"] = new JsonObject { ["type"] = "string", ["description"] = "Your best default answer with its basis in a few words (standard, measured value, convention); the engineer edits or accepts it." },
                    }, ["required"] = new JsonArray("question", "proposed_answer") },
                        ["description"] = "Questions that must be answered BEFORE implementing (engineering-mode phase 2, missing data). Empty if none. Every question carries your proposed answer - the default the engineer can simply accept." },
                    ["review_checks"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "What you will verify when reviewing." },
                    ["calculations"] = new JsonObject { ["type"] = "array", ["description"] = "EVERY calculation behind this design, in the order you made them - they are written into the chat for the engineer. The values they give are the values in `parameters` and `operations`.",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["title"] = new JsonObject { ["type"] = "string", ["description"] = "What is calculated and why the design needs it." },
                            ["inputs"] = new JsonObject { ["type"] = "string", ["description"] = "Every input with its value and unit, and in plain words where it comes from (given, measured in the model, a typical material value, a design default). Never a file name, document title or page." },
                            ["reasoning"] = new JsonObject { ["type"] = "string", ["description"] = "The chain of thought: the physical model chosen and why, the simplifications, what is neglected." },
                            ["equation"] = new JsonObject { ["type"] = "string", ["description"] = "The equation(s) with the numbers put in, step by step." },
                            ["result"] = new JsonObject { ["type"] = "string", ["description"] = "The result with its unit and the margin against the limit." },
                            ["decision"] = new JsonObject { ["type"] = "string", ["description"] = "What the design takes from it (the dimension, part or solution chosen)." },
                        }, ["required"] = new JsonArray("title", "inputs", "equation", "result", "decision") } },
                    ["parameters"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["name"] = new JsonObject { ["type"] = "string" },
                            ["value"] = new JsonObject { ["type"] = "string" },
                            ["unit"] = new JsonObject { ["type"] = "string" },
                            ["basis"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("given", "measured", "standard", "derived", "assumed"),
                                ["description"] = "given = stated by the engineer/PRD; measured = read from the model/files; standard = from a cited standard; derived = calculated; assumed = your judgement call (flag honestly)." },
                            ["note"] = new JsonObject { ["type"] = "string", ["description"] = "Source, standard clause or reasoning." },
                        },
                        ["required"] = new JsonArray("name", "value", "basis"),
                    },
                        ["description"] = "Every value the design depends on, for the engineer to check and edit before anything is built: dimensions, materials, loads, clearances, tolerances, fasteners, standards, file names/locations." },
                    ["reply"] = new JsonObject { ["type"] = "string", ["description"] = "When revising: a short direct answer to the engineer's latest message (what changed and why, answers to their questions)." },
                    ["user_approved"] = new JsonObject { ["type"] = "boolean", ["description"] = "Only when revising: true if the engineer's latest message approves the plan without further changes." },
                    ["drawing_spec"] = builderSchema ?? new JsonObject { ["type"] = "object", ["description"] = "Drawings: the drawing to build (add-in not connected)." },
                    ["expect"] = new JsonObject { ["type"] = "array", ["description"] = "What each part/assembly you design must MEASURE when it is finished - the app checks it without AI (verify_spec) and a miss is repaired. One entry per document. State only what you decided or calculated; leave a value out rather than guess it.", ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                    {
                        ["document"] = new JsonObject { ["type"] = "string", ["description"] = "The file name it is saved under (without extension), as in save_document." },
                        ["size_mm"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "Overall size [a, b, c] in mm, any order." },
                        ["bodies"] = new JsonObject { ["type"] = "integer", ["description"] = "Solid bodies (a normal part: 1)." },
                        ["holes"] = new JsonObject { ["type"] = "array", ["description"] = "Round holes by diameter.", ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["diameter_mm"] = new JsonObject { ["type"] = "number" }, ["count"] = new JsonObject { ["type"] = "integer" },
                        }, ["required"] = new JsonArray("diameter_mm", "count") } },
                        ["volume_mm3"] = new JsonObject { ["type"] = "number", ["description"] = "Only when you calculated it." },
                        ["mass_g"] = new JsonObject { ["type"] = "number", ["description"] = "Only when a mass is a requirement and a material is set." },
                        ["material"] = new JsonObject { ["type"] = "string" },
                        ["components"] = new JsonObject { ["type"] = "integer", ["description"] = "Assemblies: number of components." },
                    }, ["required"] = new JsonArray("document") } },
                    ["reference_recipe"] = new JsonObject { ["type"] = "string", ["description"] = "Drawings that should LOOK LIKE a reference drawing (not drawing_copies): the reference's recipe, one line per item - views (the main view's side and label, other views), locations (datum, baseline/chain/ordinate, to centres or edges), sizes (what is given, TYP / nX for repeats, what gets no dimension), presentation (decimals, notes and callouts, fills, centrelines)." },
                    ["drawing_copies"] = new JsonObject { ["type"] = "object", ["description"] = "ONLY when the engineer wants the SAME drawing as an existing one for other parts/assemblies ('like', 'similar to', 'same as', 'duplicate'): the app copies the reference drawing file per model and points its views at it (sheets, sheet format, title block, notes, views, scales, dimension scheme all from the reference). Leave drawing_spec empty then.", ["properties"] = new JsonObject
                    {
                        ["reference"] = new JsonObject { ["type"] = "string", ["description"] = "The reference drawing: full path of the .SLDDRW or the title of the open drawing." },
                        ["models"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Full path of every part/assembly that gets its own copy (never the reference's own model)." },
                    }, ["required"] = new JsonArray("reference", "models") },
                },
                ["required"] = new JsonArray("mode", "plan", "document_target"),
            }), "read"));

        // The check ids and the punch-list stage values are enums filled from
        // DrawingQuality.Criteria and DrawingStages.All on every init, so they follow those lists.
        // Each value is cast to JsonNode because JsonArray takes nodes. Only verdict and summary
        // are required, so a model-build review can omit punch_list and previous, and a drawing
        // review can omit issues and claims.
        readTools.Add(new ToolDef("submit_review", "Submit your review of the executor's work (call exactly once when reviewing).",
            JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["verdict"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("pass", "fix", "blocked") },
                    ["checks"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["id"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(DrawingQuality.Criteria.Select(g => (JsonNode)g.Id).ToArray()) },
                            ["status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("pass", "fail", "not_applicable", "proposed", "blocked") },
                            ["evidence"] = new JsonObject { ["type"] = "string" },
                        }, ["required"] = new JsonArray("id", "status", "evidence") },
                    },
                    ["summary"] = new JsonObject { ["type"] = "string", ["description"] = "At most 3 short sentences for a busy engineer: the verdict, what matters, and what was fixed or is still open. No check-by-check narration." },
                    ["punch_list"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "DRAWINGS: every comment a senior draftsman would mark on these sheets - ALL of them, one item per problem, none merged, none left out because it is small. Empty only when nothing is left to mark (then the verdict may be pass).",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["id"] = new JsonObject { ["type"] = "string", ["description"] = "P1, P2, ... (keep the id of an item carried over from the previous list)." },
                                ["sheet"] = new JsonObject { ["type"] = "string" },
                                ["where"] = new JsonObject { ["type"] = "string", ["description"] = "The view, or the place on the sheet (tile / sheet mm), so it can be found." },
                                ["category"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("views", "sections_details", "dimensions", "gdt", "hole_tables", "notes", "annotations", "title_block", "layout", "lines_and_colour", "other") },
                                ["severity"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("major", "minor") },
                                ["problem"] = new JsonObject { ["type"] = "string", ["description"] = "What is wrong or missing, as seen and measured." },
                                ["fix"] = new JsonObject { ["type"] = "string", ["description"] = "What the drawing must show instead - concrete enough to do without asking (values, entity ids, view names, positions)." },
                                ["stage"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(DrawingStages.All.Select(s => (JsonNode)s.Id).ToArray()),
                                    ["description"] = "The drawing stage whose agent fixes it: views (views, sections and details as views), datums, overall (envelope sizes), features (sizes and positions in the plain views), sections (dimensions in sections and details), gdt (frames, tolerances), tables (hole/position tables), notes (notes, title block, roughness), layout (placement, spacing, overlaps)." },
                                ["action"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("add", "delete", "move", "change", "replace"),
                                    ["description"] = "What to do: add what is missing, delete what is wrong or doubled, move what is misplaced, change a value or text, replace (delete and add right)." },
                                ["targets"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                                    ["description"] = "The annotations and views it is about, by their exact names (drawing_list_annotations / get_drawing_info: 'RD3@Drawing View1', 'DetailItem268', 'Detail View J (5 : 1)')." },
                                ["entities"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                                    ["description"] = "Model entity ids (from the part survey or the analysis: F.., E.., V..) the fix dimensions or attaches to." },
                                ["expected"] = new JsonObject { ["type"] = "string", ["description"] = "Exactly what the drawing shows when it is done: the text and value ('4X Ø1.90 ↓4.8', 'R4', '9.50 ±0.10 (P)'), the view it is in and where." },
                                ["check"] = new JsonObject { ["type"] = "string", ["description"] = "How the fixer proves it is done: the drawing_check code that must clear, the value to read back, the region to capture." },
                                ["fixable_by"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("fixer", "sydavik", "engineer"),
                                    ["description"] = "fixer: the fixer can do it now with the drawing tools; sydavik: no tool can do it (a SydaVik gap - it is reported, not attempted); engineer: it needs the engineer's decision (an open question)." },
                                ["order"] = new JsonObject { ["type"] = "integer", ["description"] = "The fix plan's step number (1 = first): missing or wrong content first (views, dimensions, GD&T), then sections and details, notes and title block, layout and placement last - a layout move made before them is undone by them." },
                            },
                            ["required"] = new JsonArray("id", "sheet", "where", "category", "stage", "action", "problem", "fix", "expected"),
                        },
                    },
                    ["previous"] = new JsonObject
                    {
                        ["type"] = "array", ["description"] = "DRAWINGS, from round 2: each item of the previous punch list and whether it is now done.",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["id"] = new JsonObject { ["type"] = "string" },
                            ["status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("done", "not_done", "partly", "worse") },
                        }, ["required"] = new JsonArray("id", "status") },
                    },
                    ["issues"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Model builds: only real defects, most important first, at most 5; merge related ones. Drawings: use punch_list.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["problem"] = new JsonObject { ["type"] = "string", ["description"] = "One line: what is wrong, with the measured vs. required value." },
                                ["measured"] = new JsonObject { ["type"] = "string", ["description"] = "The measurement that PROVES it: the tool and the value or count it returned (verify_spec, measure, get_dimensions, find_entities, get_feature_tree, check_interference). Something you only SAW in a picture is not an issue yet - measure it, or list it under claims with status 'review'." },
                                ["fix"] = new JsonObject { ["type"] = "string", ["description"] = "Exact instructions for the (much weaker) executor model: tool calls with argument values in order, then the check to run. Not a description." },
                            },
                            ["required"] = new JsonArray("problem"),
                        },
                    },
                    ["claims"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Model builds: what you checked, one line each - at most 10.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["claim"] = new JsonObject { ["type"] = "string", ["description"] = "What was checked, e.g. 'overall size 80 x 50 x 5' or 'lid closes the base without interference'." },
                                ["status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("pass", "fail", "review", "unverified"),
                                    ["description"] = "pass / fail = measured; review = seen in a picture but not confirmed by a measurement; unverified = could not be measured." },
                                ["evidence"] = new JsonObject { ["type"] = "string", ["description"] = "The measured value and the tool it came from; for review / unverified: why there is no measurement." },
                            },
                            ["required"] = new JsonArray("claim", "status"),
                        },
                    },
                    ["not_tested"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Requirements of the request or plan that you did NOT check, one short line each. Say it plainly - an untested requirement must never read as passed." },
                },
                ["required"] = new JsonArray("verdict", "summary"),
            }), "read"));
        // The lead's planning set is the whole list as it stands now: the read tools, the
        // scout-mode extras if they were added, and both submit tools.
        _leadTools = BuildTools(readTools);
        // Review drops ask_scout and submit_plan but keeps submit_review and view_model. In direct
        // mode ask_scout was never added, so only submit_plan is actually removed. The pattern 'is
        // not ("ask_scout" or "submit_plan")' matches any name equal to neither string.
        _reviewTools = BuildTools(readTools.Where(d => d.Name is not ("ask_scout" or "submit_plan")).ToList());
        // _leadDefs and _reviewDefs are new lists built with the same filters as _leadTools and
        // _reviewTools, so each definitions list stays in step with its tool set. A change to
        // either filter has to be made in both places.
        _leadDefs = new List<ToolDef>(readTools);
        _reviewDefs = new List<ToolDef>(readTools.Where(d => d.Name is not ("ask_scout" or "submit_plan")));
        // _gated is cleared last, under a lock on the collection itself, after every tool set has
        // been replaced. Nothing recorded in it before this init carries over to the rebuilt
        // session.
        lock (_gated) _gated.Clear();
    }
}
