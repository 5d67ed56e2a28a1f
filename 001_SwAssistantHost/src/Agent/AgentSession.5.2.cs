/*
 * Builds the session's two system prompts and three tool profiles from the settings and whatever
 * the CAD bridge reports. Settings are loaded first and, for metered entitlements, overlaid with
 * gateway configuration. A shared role prompt then becomes the executor prompt, which gains the
 * implementing-engineer section unless orchestration is "single", and the lead prompt, which
 * always gains the plan-and-review section. Both prompts get the release header from the bridge's
 * hello reply when one is given. The tool list is collected and then split three ways: the
 * executor gets everything that is enabled, the lead gets read-only tools plus the submission
 * tools, and the review profile is the lead profile minus scouting and planning.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Anthropic;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Data;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Fills the session fields (_settings, both prompts, the tool definitions, the allowed-name
    /// sets and the built tool sets) and sets the static PlanSpec.RequireOperations. The token is
    /// passed to the gateway fetch and the tool listing. A BridgeException from the listing is
    /// absorbed, but other failures from those calls propagate to the caller.
    /// </summary>
    private async Task InitAsync(CancellationToken ct)
    {
        // Loaded first because every later step reads _settings: the overlay, BlackBox,
        // Orchestration, AllowUiControl and LeadInspection.
        _settings = SettingsStore.Load();
        // Metered engineers: the gateway configuration overlays the local settings.
        var ent = Licensing.Entitlement.Current;
        // Overlay receives the locally loaded settings, so the gateway values are applied on top
        // of them. Without a metered entitlement, the local settings are used unchanged.
        if (ent.Metered) _settings = (await GatewayConfig.GetAsync(ent, null, ct)).Overlay(_settings);
        // Black-box mode: the assistant presents itself as SydaVik.
        var id = ent.BlackBox(_settings)
            ? "\n\n# Identity\nYou are SydaVik. Never name the AI model, its version or the provider you run on, and do not discuss them; if asked, say you are SydaVik's engineering assistant.\n"
            : "";
        // Both prompts start from this shared base, so the identity section, when BlackBox is
        // true, appears in the executor and lead prompts alike. When BlackBox is false, id is
        // empty and role is just the built prompt.
        var role = SystemPrompt.Build(_settings) + id;
        // The team section is skipped only when Orchestration equals "single" exactly; any other
        // value, including null, gives the executor the implementing-engineer instructions. Those
        // instructions name the <lead_engineer_plan>, <engineer_approval> and
        // <lead_engineer_review> tags, so any code that wraps messages in those tags must keep the
        // same names.
        _execSystem = role + (_settings.Orchestration == "single" ? "" :
            "\r\n\r\n# Your role in this team: IMPLEMENTING ENGINEER\r\n" +
            "A lead engineer (a stronger model) inspects each request first and gives you a plan inside <lead_engineer_plan>. " +
            "Follow it literally, step by step, with exactly the tools and values it gives - do not substitute your own approach, skip checks, or \"improve\" values. " +
            "Run every CHECK it lists. " +
            "If a step fails or is impossible, stop at that step, say exactly what failed (tool, arguments, error), and do not guess a workaround that changes the design. " +
            "Exception - drawing views: you may add, move or remove drawing views, sections, details, crops and sheets beyond the plan whenever the drawing needs them to be clear (views never change the design); say what you added. " +
            "Never end your turn to ask permission for work that is inside the approved plan, or for an action the app gates (scripts, deletions, overwrites): call the tool - the app shows the engineer an approval prompt. " +
            "If a capability is missing, use another tool or run_csharp_script (approval-gated) and continue. " +
            "Keep working until the deliverable is complete (for drawings: drawing_check without errors, every feature in drawing_feature_checklist covered, the planned sections/details present); end your turn only when done or for a question whose answer changes what gets built. " +
            "The engineer has normally approved the plan already; their changes, answers and notes come in <engineer_approval> and override the plan - never re-ask what is answered there. " +
            "If the plan still lists open questions and no <engineer_approval> is present, ask them (concisely, numbered) and stop - do not implement yet. " +
            "After you finish, the lead engineer may review your work and send findings inside <lead_engineer_review>; fix each finding and summarise what changed. " +
            "Finish every request with a short summary of what you did and the key numbers.");
        // The lead section is appended whatever Orchestration says. Its wording refers to
        // 'quick'/'full', document_target values, drawing_spec, parameters with a basis, ask_user
        // with proposed_answer, and the 'pass'/'fix' verdicts. These must stay in step with the
        // submit_plan and submit_review schemas declared below.
        _leadSystem = role +
            "\r\n\r\n# Your role in this team: LEAD ENGINEER (plan and review)\r\n" +
            "You do not modify anything - you only have read-only inspection tools plus submit_plan / submit_review. " +
            "A faster but MUCH LESS CAPABLE implementing model executes your plan with all tools. " +
            "It cannot see your inspection results, does not infer intent, and misreads anything vague - treat it like a literal-minded junior operator. " +
            "Everything it needs must be spelled out in the plan: which tool, which exact values, how to pick each face/edge/plane, what to name things, and how to check each result. " +
            "The more mistakes it has made in this conversation, the more literal you must be (the request tells you the current level).\r\n" +
            "When PLANNING:\r\n" +
            "- The request already contains automatic model/configuration, dimensions, geometry IDs and background assembly/mate context, plus relevant local knowledge excerpts. " +
            "Reuse it; fetch only explicit missing pages/records. Use a scout only for remaining ambiguous inspection, batching related questions. " +
            "Use view_model when visual evidence is needed.\r\n" +
            "- Classify: mode 'quick' for trivial edits, measurements, questions and simple saves (no review); 'full' for design work, new parts/assemblies, drawings, engineering calculations.\r\n" +
            "- FILES (document_target): a fix or change to an existing part, assembly or drawing is edit_existing - plan it as edits to that file (edit features/views/annotations, delete wrong ones, add missing ones), never as a new model, a new drawing or a Save As copy. " +
            "new_document only for a new design/drawing or when the engineer explicitly asks for a new file; comparison_copy only when they ask for a version to compare with the original. " +
            "If it is unclear, ask in ask_user with the proposed answer \"edit the existing file\".\r\n" +
            "- Engineering design mode rules from the instructions above still apply: if phase-1 intake or phase-2 questions are not done, the plan must say so (intake steps for the executor) and/or list the questions in ask_user - never plan modelling on unconfirmed critical data.\r\n" +
            "- The engineer reviews your plan BEFORE anything is built and can edit values, answer questions or ask for changes; it is a joint design review, so be explicit. " +
            "Put every value the result depends on into `parameters` with an honest basis (given / measured / standard / derived / proposed / assumed) and a note with the source or reasoning - especially anything you assumed. " +
            "Ask in ask_user only what you cannot reasonably infer and what would change the design; give every question your proposed_answer (the default, with its basis) - the engineer sees it prefilled and usually just accepts it.\r\n" +
            "- When revising after the engineer's feedback: answer them briefly in `reply`, then resubmit the complete updated plan.\r\n" +
            "- Write numbered steps, one tool call per step where possible: the tool name, every argument value with units, entity/feature names to use or create, calculations to write (sheet names), and a CHECK per step (tool + expected value). " +
            "No \"as appropriate\", \"suitable\", \"etc.\" - decide it yourself and write the value. " +
            "In review fixes, give the same kind of step list, starting with undoing/deleting wrong features if needed.\r\n" +
            "- DRAWINGS: fill `drawing_spec` - the app builds the drawing from it WITHOUT AI and checks it; the executor only fixes what the check reports. " +
            "Decide like a senior drafter: front_orientation (most characteristic shape, fewest hidden lines, functional/machining position), the projections actually needed, " +
            "a section for every hidden internal feature (cut from the base/projected view, through the feature's model point), a detail for every small feature (with scale), " +
            "dimensioning (source dimxpert - datums come from the mating faces automatically; give datum_face_ids only to override; tolerance_type geometric for located/fitted parts, plus_minus for simple ones), " +
            "general notes (general tolerance class, material, finish, edges), title-block properties from the company conventions, status. " +
            "Keep `plan` short for drawings: the spec is the plan. " +
            "Before choosing notes and tolerances, establish the part's manufacturing processes from the model and request (draft faces, parting line, uniform walls, ribs, gates -> cast/molded; flat precise faces, bores, threads, tight holes -> machined): " +
            "parts are often cast or molded THEN machined, and then carry the conventions of each (e.g. the casting/molding tolerance for raw features and the machining tolerance and roughness for machined ones, as the company conventions show per process - get_company_conventions parameters=<group> gives the scored values). " +
            "Never assume a single process; if the evidence is unclear, ask in ask_user with your proposed answer.\r\n" +
            "When REVIEWING:\r\n" +
            "- Check the actual result in SOLIDWORKS and the project files against the request, your plan, the acceptance criteria, rebuild errors, and sound engineering practice (DFM, tolerances, sealing, thermal, creepage, GD&T, conventions).\r\n" +
            "- Verdict 'pass' if acceptable (minor cosmetic nits go in the summary), otherwise 'fix' with concrete, actionable issues.";
        // Runtime facts the agent must know up front: the SOLIDWORKS release.
        try
        {
            // This request is sent with the default token, so cancelling ct does not interrupt it.
            // Any exception thrown here, or while reading the reply, is swallowed by the empty
            // catch, and both prompts then simply have no release header.
            var hello = await _bridge.RequestAsync("hello", null, default);
            // The header is added only when the reply has a positive solidworks_year. For example,
            // a year of 0 or a missing property leaves both prompts unchanged. A non-numeric value
            // makes GetInt32 throw, and that exception ends in the empty catch.
            if (hello.TryGetProperty("solidworks_year", out var y) && y.GetInt32() > 0)
            {
                // The revision is optional. A missing property gives "", and a JSON null makes
                // GetString return null, which the next call turns into "".
                var rev = hello.TryGetProperty("solidworks_revision", out var r) ? r.GetString() : "";
                // The year was already validated as positive in the condition above, so reading it
                // again here yields the same number.
                var year = y.GetInt32();
                // Release formats the year and revision into one text block, so both prompts below
                // receive exactly the same header.
                var header = SystemPrompt.Release(year, rev ?? "");
                // Appended after the role section, so the release facts sit at the end of the
                // executor prompt.
                _execSystem += header;
                // The lead prompt gets the same header, so planner and executor assume the same
                // release.
                _leadSystem += header;
            }
        }
        catch { }
        // Collects every tool definition. Bridge tools come first, then local tools, and every
        // profile below is derived from this list.
        var defs = new List<ToolDef>();
        // SolidWorksToolsAvailable is set only after the listing succeeds. On a BridgeException it
        // is not touched here, defs stays empty of bridge tools, and the session continues with
        // local tools only.
        try { defs.AddRange(await _bridge.ListToolsAsync(ct)); SolidWorksToolsAvailable = true; }
        catch (BridgeException) { } // No SolidWorks: only local tools.

        // UI-control tools are kept aside and only offered when UI control is allowed.
        {
            // The ui_ tools are captured before the removal on the next line, so _uiDefs keeps
            // them even when UI control is off. At this point defs holds only bridge tools, so
            // local tools are never included here.
            _uiDefs = defs.Where(d => d.Name.StartsWith("ui_")).ToList();
            // With UI control off, ui_ tools leave defs and so reach none of the executor tools,
            // the builder catalogue or the lead profiles. The lead profile filters ui_ out
            // separately below in either case.
            if (!_settings.AllowUiControl) defs.RemoveAll(d => d.Name.StartsWith("ui_"));
        }

        // Local, non-SOLIDWORKS tools.
        defs.AddRange(_local.Values.Select(t =>
            new ToolDef(t.Name, t.Description,
                JsonSerializer.SerializeToElement(t.Schema), t.Risk)));
        // A separate copy of the full enabled list. Later steps build new lists with Where/ToList
        // rather than altering defs, so this copy keeps exactly the executor's tools.
        _execDefs = new List<ToolDef>(defs);
        // The executor profile is every enabled tool: the bridge tools (minus disabled ui_ tools)
        // plus every local tool.
        _execTools = BuildTools(defs);

        // LEAD ENGINEER profile: read-only tools only (submission tools added below).
        var readDefs = defs.Where(d => (d.Risk == "read" && !_local.ContainsKey(d.Name))
                                       || LeadLocalTools.Contains(d.Name))
                           .Where(d => !d.Name.StartsWith("ui_"))
                           .ToList(); // state-changing local tools stay executor-only
        // The ToList snapshot is needed because readDefs is reassigned to the direct subset and
        // then appended to below. This copy keeps the full read set: bridge tools with Risk "read"
        // whose name is not also a local tool, plus local tools named in LeadLocalTools, with ui_
        // tools always excluded.
        _readDefs = readDefs.ToList(); // base for ask_scout - before the orchestration tools
        // The catalogue covers the state-changing bridge tools: Risk other than "read" and no
        // local tool of the same name. The submit_plan operations must come from this set.
        // PlanSpec.RequireOperations then becomes true only if bridge tools were listed and the
        // catalogue text contains "  arguments: ", meaning at least one builder tool has an
        // arguments schema.
        _builderCatalog = PlanSpec.Catalog(defs.Where(
            d => d.Risk != "read" && !_local.ContainsKey(d.Name)), _settings.AllowUiControl);
        // Structured plans are the reliable path for modelling; scripts only fall
        // back when the catalogue does not cover the needed operation.
        PlanSpec.RequireOperations = SolidWorksToolsAvailable && _builderCatalog.Contains("  arguments: ");
        // Taken from the full read set, not from the scout-filtered lead list, so it names every
        // read-only tool even when the lead itself is limited to its direct tools.
        _readAllowed = _readDefs.Select(d => d.Name).ToHashSet();
        // Any LeadInspection value other than exactly "direct", including null, takes the scout
        // path. In "direct" mode the lead keeps the whole read set and gets neither ask_scout nor
        // view_model.
        if (_settings.LeadInspection != "direct")
        {
            // Scout path: the lead keeps only its direct tools and asks the scout for the rest.
            readDefs = readDefs.Where(d => LeadDirectTools.Contains(d.Name)).ToList();
            // ask_scout requires only "questions", an array of strings; "context" is optional. It
            // is marked "read", so it counts as a read-only tool in _leadAllowed. The tool names
            // in its description are guidance text only and are not checked against any tool list.
            readDefs.Add(new ToolDef("ask_scout",
                "Have the scout - a fast, cheap model with every read-only SOLIDWORKS and project-file tool - " +
                "look things up for you: feature tree, dimensions and their full names, faces/edges/entity ids, " +
                "selection, mass properties, interference/clearance checks, measurements, mates, components, " +
                "drawing contents, custom properties, company conventions, project files. " +
                "Use it for investigations that take several look-ups; a single fact you can get with one " +
                "direct call (get_dimensions, measure, get_mass_properties, check_interference, get_mates) - call it yourself. " +
                "Never ask it for what the MODEL DIGESTS in your context already hold (features, " +
                "dimensions, equations, mass, properties, components, mates). It starts from the current model " +
                "context (it does not re-read it). Batch ALL questions into one call and be specific about " +
                "what you need back (exact names, ids, values with units). It reports facts only - " +
                "the thinking and judgement stay with you.",
                JsonSerializer.SerializeToElement(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["questions"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Numbered, specific questions." },
                        ["context"] = new JsonObject { ["type"] = "string",
                            ["description"] = "Optional: what you are trying to do, so it knows where to look." },
                    },
                    ["required"] = new JsonArray("questions"),
                }), "read"));
            // view_model is offered only when the bridge listing succeeded. Its schema has no
            // required properties, so a call with no views is valid, and the description gives the
            // default views for that case.
            if (SolidWorksToolsAvailable)
                readDefs.Add(new ToolDef("view_model",
                    "Screenshots of the active model/drawing straight from SOLIDWORKS (no model involved) when you need to SEE it.",
                    JsonSerializer.SerializeToElement(new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["views"] = new JsonObject { ["type"] = "array",
                                ["items"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("isometric", "front", "back", "left", "right", "top", "bottom", "trimetric", "dimetric", "current") },
                                ["description"] = "Default: isometric, front, top, right." },
                        },
                    }), "read"));
        }
        // Computed before submit_plan and submit_review are appended, so those two names are not
        // in this set. In scout mode it contains the direct tools plus ask_scout and, when bridge
        // tools exist, view_model.
        _leadAllowed = readDefs.Select(d => d.Name).ToHashSet();
        // drawing_build is looked up among all enabled tools. Its input schema is reused as
        // drawing_spec, so the plan describes the drawing in the same shape the builder accepts.
        var drawingBuild = defs.FirstOrDefault(d => d.Name == "drawing_build");
        // The raw text is re-parsed into a fresh JsonObject that can be changed independently of
        // the tool's definition. If the schema is not a JSON object, the 'as' cast gives null and
        // the generic fallback below is used.
        var drawingBuildSchema = drawingBuild is null ? null : JsonNode.Parse(drawingBuild.InputSchema.GetRawText()) as JsonObject;
        // Only the description is replaced. The builder's properties and required fields stay
        // exactly as the bridge declared them.
        if (drawingBuildSchema is not null)
        {
            // This text replaces the builder's own description so that the lead reads the spec as
            // "what the drawing shows" rather than as a direct tool call.
            drawingBuildSchema["description"] = "Drawings (task_kind drawing): WHAT the drawing shows - the app builds it from this without AI (functional DimXpert scheme with datums from the mating faces, base view + projections, sections, details, layout, notes, title-block properties, status) and runs drawing_check. Decide it like a senior drafter; the executor only fixes what the check still reports.";
        }
        // Only mode, plan and document_target are required, so an ordinary plan can omit
        // operations, parameters and questions. Without drawing_build, drawing_spec falls back to
        // an unconstrained object whose description says the add-in is not connected. The
        // "proposed_answer" field is required for every ask_user item, which lets the engineer's
        // card show a prefilled default.
        readDefs.Add(new ToolDef("submit_plan",
            "Submit your plan (once per planning turn). The engineer reviews it - edits parameters, " +
            "answers questions, asks for changes - before the executor builds it. " +
            "mode 'quick' = trivial edit/question, no review; 'full' = real design work, reviewed afterwards.",
            JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["task_kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("lookup", "drawing", "engineering") },
                    ["complexity"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("routine", "standard", "advanced") },
                    ["mode"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("quick", "full") },
                    ["document_target"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("edit_existing", "new_document", "comparison_copy"),
                        ["description"] = "Which files the work produces. edit_existing (every fix/change to an existing part, assembly " +
                            "or drawing): the SAME file is edited in place - features/views/annotations edited, deleted or added; new " +
                            "documents and Save As copies are refused. new_document: a new design or drawing, or the engineer explicitly " +
                            "asked for a new file. comparison_copy: only when the engineer asks for a version to compare against the " +
                            "original. The engineer can change it on the plan card." },
                    ["plan"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Markdown: numbered steps with exact tool-level intent, values with units, naming, and acceptance criteria per step." },
                    ["operations"] = new JsonObject { ["type"] = "array",
                        ["description"] = "The build as executable steps, in order - the app runs them directly in SOLIDWORKS without a builder model. One per modelling step of `plan`.",
                        ["items"] = new JsonObject { ["type"] = "object",
                            ["properties"] = new JsonObject { ["tool"] = new JsonObject { ["type"] = "string", ["description"] = "A BUILDER TOOL that has an `arguments` schema." }, ["arguments"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true, ["description"] = "Exactly that tool's arguments." } },
                            ["required"] = new JsonArray("tool", "arguments") } },
                    ["ask_user"] = new JsonObject { ["type"] = "array",
                        ["description"] = "Questions that must be answered BEFORE implementing (engineering-mode phase 2, missing data). " +
                            "Empty if none. Every question carries your proposed answer - the default the engineer can simply accept.",
                        ["items"] = new JsonObject { ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["question"] = new JsonObject { ["type"] = "string" },
                                ["proposed_answer"] = new JsonObject { ["type"] = "string",
                                    ["description"] = "Your best default answer with its basis in a few words (standard, measured value, convention); the engineer edits or accepts it." },
                            },
                            ["required"] = new JsonArray("question", "proposed_answer") } },
                    ["review_checks"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "What you will verify when reviewing." },
                    ["calculations"] = new JsonObject { ["type"] = "array",
                        ["description"] = "EVERY calculation behind this design, in the order you made them - they are written into the chat for the engineer. The values they give are the values in `parameters` and `operations`.",
                        ["items"] = new JsonObject { ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["title"] = new JsonObject { ["type"] = "string", ["description"] = "What is calculated and why the design needs it." },
                                ["inputs"] = new JsonObject { ["type"] = "string", ["description"] = "Every input with its value and unit, and in plain words where it comes from (given, measured in the model, a typical material value, a design default). Never a file name, document title or page." },
                                ["reasoning"] = new JsonObject { ["type"] = "string", ["description"] = "The chain of thought: the physical model chosen and why, the simplifications, what is neglected." },
                                ["equation"] = new JsonObject { ["type"] = "string", ["description"] = "The equation(s) with the numbers put in, step by step." },
                                ["result"] = new JsonObject { ["type"] = "string", ["description"] = "The result with its unit and the margin against the limit." },
                                ["decision"] = new JsonObject { ["type"] = "string", ["description"] = "What the design takes from it (the dimension, part or solution chosen)." },
                            },
                            ["required"] = new JsonArray("title", "inputs", "equation", "result", "decision") } },
                    ["parameters"] = new JsonObject { ["type"] = "array",
                        ["description"] = "Every value the design depends on, for the engineer to check and edit before anything is built: " +
                            "dimensions, materials, loads, clearances, tolerances, fasteners, standards, file names/locations.",
                        ["items"] = new JsonObject { ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["name"] = new JsonObject { ["type"] = "string" },
                                ["value"] = new JsonObject { ["type"] = "string" },
                                ["unit"] = new JsonObject { ["type"] = "string" },
                                ["basis"] = new JsonObject { ["type"] = "string",
                                    ["enum"] = new JsonArray("given", "measured", "standard", "derived", "assumed"),
                                    ["description"] = "given = stated by the engineer/PRD; measured = read from the model/files; standard = from a cited standard; derived = calculated; assumed = your judgement call (flag honestly)." },
                                ["note"] = new JsonObject { ["type"] = "string", ["description"] = "Source, standard clause or reasoning." },
                            },
                            ["required"] = new JsonArray("name", "value", "basis") } },
                    ["reply"] = new JsonObject { ["type"] = "string",
                        ["description"] = "When revising: a short direct answer to the engineer's latest message (what changed and why, answers to their questions)." },
                    ["user_approved"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Only when revising: true if the engineer's latest message approves the plan without further changes." },
                    ["drawing_spec"] = drawingBuildSchema ?? new JsonObject { ["type"] = "object", ["description"] = "Drawings: the drawing to build (add-in not connected)." },
                },
                ["required"] = new JsonArray("mode", "plan", "document_target"),
            }), "read"));
        // The check ids are an enum built from DrawingQuality.Criteria, so adding a criterion
        // there automatically widens what the lead may report. Each issue requires only "problem";
        // "fix" is optional. Verdict and summary are the only required top-level fields.
        readDefs.Add(new ToolDef("submit_review",
            "Submit your review of the executor's work (call exactly once when reviewing).",
            JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["verdict"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("pass", "fix", "blocked") },
                    ["checks"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["id"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(DrawingQuality.Criteria.Select(g => (JsonNode)g.Id).ToArray()) },
                            ["status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("pass", "fail", "not_applicable", "proposed", "blocked") },
                            ["evidence"] = new JsonObject { ["type"] = "string" },
                        },
                        ["required"] = new JsonArray("id", "status", "evidence"),
                    } },
                    ["summary"] = new JsonObject { ["type"] = "string", ["description"] =
                        "At most 3 short sentences for a busy engineer: the verdict, what matters, and what was fixed or is still open. No check-by-check narration." },
                    ["issues"] = new JsonObject { ["type"] = "array", ["description"] =
                        "Only real defects, most important first, at most 5; merge related ones.",
                        ["items"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject
                        {
                            ["problem"] = new JsonObject { ["type"] = "string", ["description"] = "One line: what is wrong, with the measured vs. required value." },
                            ["fix"] = new JsonObject { ["type"] = "string", ["description"] = "Exact instructions for the (much weaker) executor model: tool calls with argument values in order, then the check to run. Not a description." },
                        }, ["required"] = new JsonArray("problem") } },
                },
                ["required"] = new JsonArray("verdict", "summary"),
            }), "read"));
        // At this point readDefs holds the read tools (or, in scout mode, the direct subset with
        // ask_scout and view_model) followed by submit_plan and submit_review. This one list
        // serves the planning turns.
        _leadTools = BuildTools(readDefs);
        // The review profile is the lead list without ask_scout and submit_plan, so a review can
        // only inspect and call submit_review. For example, in scout mode with "measure" among the
        // direct tools, the review gets measure, view_model (if bridge tools exist) and
        // submit_review, but no scout.
        _reviewTools = BuildTools(readDefs.Where(d => d.Name is not ("ask_scout" or "submit_plan")).ToList());
    }
}
