/*
 * Supplies a planning model with prompt rules and a catalogue of builder tools, then judges the
 * JSON plan it submits. Catalog reads the tool-name enum of execute_operations to decide which
 * tools are listed with their full argument schema and which with a short signature. Check runs
 * Investigations, Coverage and Thin, which share the Get helper, and returns either a rejection
 * text meant to go back to the planner or null for acceptance. Its operation rules apply only
 * while the static RequireOperations flag is set; apart from that flag and the precompiled
 * regexes, nothing is shared.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SwAssistant.Host.Bridge;

namespace SwAssistant.Host.Agent;

/// <summary>The plan is the contract between planner and builder: the builder executes it
/// without thinking, the reviewer compares the result against it. Everything open is decided
/// here - what is not, goes back to the engineer.</summary>
public static class PlanSpec
{
    /// <summary>
    /// Base rules for every plan; the investigation, script and operations rules in the text are
    /// the same ones that Check enforces in code.
    /// </summary>
    public const string Rules = """

        BUILD SPEC RULES (the loop: you plan - slowly and thoroughly is fine; the builder then executes your plan FAST and exactly; the reviewer only compares the result with your plan and the target vision):
        - Do ALL investigation now, while planning: read the model sheets, measure, ask the scout. Resolve every position, size and reference before you submit.
        - `plan` is a numbered BUILD SPEC: every step is one concrete operation the builder can execute without thinking - the tool-level action, the document, sketch plane/face (by name or by a stated point/normal), coordinates in a stated frame, sizes, feature and sketch names, component positions or mates by named references - followed by a short measurable acceptance criterion.
        - NO step may be an investigation for the builder: never 'verify…', 'check whether…', 'determine…', 'investigate…', 'confirm…', 'measure to decide…'. The builder does not study, and the reviewer will not accept missing evidence as a reason to redo anything.
        - A value you are unsure about: choose the best value now, mark its basis 'assumed', and ask the engineer ONCE in ask_user (with your proposed answer). Never leave it for the builder.
        - If nothing is to be built (a question, a feasibility check, a comparison), set task_kind 'lookup' and put the complete answer in `plan` - it goes straight to the engineer, without a build or review. A request to DO something in SOLIDWORKS is never a lookup.
        - Write the steps so the builder can send them as ONE execute_operations batch: sketch on standard planes or on planes you create with create_plane (offsets), with coordinates: 'model' - not on faces whose ids are only known after building; give every sketch and feature a name; for each new part: new_document, the features, then save_document with the file name from `parameters`.
        - Order: all parts first (each saved under its parameter file name), then the assembly (new_document assembly, insert_component with each saved file, positions / mates by named planes or features, save), then the drawing if requested.
        - Give every file name as a parameter (e.g. 'File: lid' = Enclosure_Lid); the files are saved in the project folder.
        - Modelling standard (the engineer's): every sketch FULLY DEFINED from the origin - relations to the origin (coincident/symmetric) and dimensions, never fixed/anchored geometry (create_sketch does this when its geometry is placed relative to the origin). Assemblies: NO fixed components. The first (base) part is inserted first and mated origin-to-origin to the assembly (insert_component does it: Front/Top/Right planes coincident). Every other part is mated to the BASE PART - plane-to-plane coincident/distance mates ('plane:Front Plane@PCB-1' with 'plane:Top Plane@Base-1' - a component is its file name plus the instance number), concentric where holes/pins meet - so the assembly is fully defined and can be exploded later. Positions come from mates, not from move_component.
        - ask_user: put ALL your questions into this ONE round, each with your proposed answer. The engineer either accepts the proposals (the plan is built at once) or edits them (one revision, then building). Never plan a second round of questions.
        - POINTING: when the engineer says 'this', 'here', 'that face/edge/part' they mean what they have SELECTED in SOLIDWORKS (the selection in the model context / get_selection). When YOU must be sure which face, edge, feature or component is meant, call point_at(...) - it highlights it in SOLIDWORKS and puts a screenshot in the chat - and then ask your question about it. Better still for a question about ONE place: ask_here(question, entity/feature/component, options) - your cursor points at it and the question appears in a bubble right there; the engineer answers in the bubble, can paste a screenshot, and can drag your arrow to the right spot (you get the face under it back as moved_to - use THAT place from then on). At most three ask_here per request; values and decisions not tied to a place go to ask_user.
        - CALCULATIONS: whatever you calculate goes into `calculations` (title, inputs, reasoning, equation with the numbers, result, decision) - the engineer reads them in the chat - and the plan uses exactly those results. No file names, document titles or pages anywhere in the plan. BOUGHT PARTS: look each one up with find_online and give manufacturer, catalogue part number and link; model it as its own part named after the part number with the properties Description, Manufacturer, ManufacturerPartNumber, CatalogueLink. Every made part gets a Description: an assembly ends with its bill of materials.
        - REVISIONS: revising an existing drawing = pdm_file check_out when it is in a vault, the change, drawing_revise (next revision in the company scheme), save. When the item is used in assemblies the plan ends with revision_cascade: preview (the drawings above whose BOM shows this item's revision), then apply - one tool walks the whole chain to the top and revises each of them. Never plan that chain as separate open/revise/save steps per drawing.
        - `operations`: the SAME build as machine-readable steps - one {tool, arguments} per plan step, in order, with the exact arguments of the BUILDER TOOLS below. The app executes them directly in SOLIDWORKS without a builder model (minutes faster); a builder model is only called when one of them fails. Every modelling step of `plan` must be in `operations`; a later operation may use a name an earlier one creates (sketch, feature, plane, saved file name) but never an id that only exists after building.

        """;

    /// <summary>
    /// Extra rules for a build without questions or approval: ask_user stays empty, and the plan is
    /// trimmed to at most ten lines with the detail moved into `operations`.
    /// </summary>
    public const string QuickRules = """

        QUICK BUILD (the engineer chose it: build without questions or plan approval): decide every open value yourself - first from the request, then the DESIGN DEFAULTS, then engineering judgement (basis 'assumed', one line why). ask_user stays EMPTY - nobody is asked before the build; if you still write a question, your proposed answer is built as the decision. The plan is not shown for approval: it is executed at once, and the engineer gets the list of your assumptions with the result.
        SPEED IS THE POINT: the engineer is waiting for geometry, not for a document. Submit the plan in your FIRST or second reply - the context above already holds the open models; at most two look-ups, and only for a fact the build cannot be written without. `plan`: at most ten short lines (one per step, no explanations). `parameters`: only the values you decided. `reply`: one sentence. `review_checks`: at most three. Put the detail where it is executed: in `operations`.

        """;

    /// <summary>
    /// Cursor rules, which replace the `operations` rule: `operations` stays empty and every step
    /// starts with 'UI:', so Coverage does not count those steps.
    /// </summary>
    public const string CursorRules = """

        CURSOR CONTROL IS ON (the engineer switched it on with the cursor button; it stays on until they switch it off - this REPLACES the `operations` rule): everything that is done in SOLIDWORKS is done ON SCREEN with SydaVik's own mouse and keyboard, the way an engineer works, and the engineer watches it. Leave `operations` EMPTY - nothing is executed through the modelling tools; the read-only tools stay available for looking things up and for checking.
        - Write every `plan` step as one on-screen action, starting with 'UI:' - the command to open (its swCommands_e name, e.g. 'UI: command Extrude'), what is selected or clicked (by the name shown in SOLIDWORKS), the values typed into which fields, and OK - with the same concrete values and acceptance criteria as any build spec. New documents, opening and saving are on-screen steps too.
        - Cursor work is slow (about 120 actions per 10 minutes): plan the fewest commands that do the job. When the request is too large for that, say so in `reply` and ask in ask_user which part to do first. Do not plan API steps - the engineer switches the cursor button off when they want the tools.

        """;

    /// <summary>Every builder tool with a description and its arguments, so the planner writes
    /// operations against the real schemas instead of guessing names - and stops asking the
    /// scout for them afterwards.</summary>
    public static string Catalog(IEnumerable<ToolDef> builderTools, bool cursor)
    {
        // The tools are materialised once because the sequence is searched and then enumerated
        // again.
        var tools   = builderTools.ToList();
        // Names of tools that execute_operations accepts; only these tools get a full argument
        // schema below.
        var opNames = new HashSet<string>();
        // Any missing property or unexpected shape in the schema throws; the empty catch then
        // leaves opNames with whatever was added so far (normally nothing), so tools fall back to
        // the short form.
        try
        {
            // If execute_operations is not among the tools, opNames stays empty and every tool is
            // listed in the short form.
            var exec = tools.FirstOrDefault(d => d.Name == "execute_operations");
            // Walks properties.operations.items.properties.tool.enum; a null enum entry is added
            // as an empty string, which matches no tool name.
            if (exec is not null)
                exec.InputSchema.GetProperty("properties").GetProperty("operations").GetProperty("items")
                    .GetProperty("properties").GetProperty("tool").GetProperty("enum")
                    .EnumerateArray().ToList().ForEach(t => opNames.Add(t.GetString() ?? ""));
        }
        catch { }
        // Collects one output line per tool; its count decides below whether any text is returned
        // at all.
        var lines = new List<string>();
        // run_csharp_script gets its own fixed line at the end, and ui_ tools are left out;
        // sorting by name keeps the list in a stable order.
        foreach (var d in tools
                     .Where(d => d.Name != "run_csharp_script" && !d.Name.StartsWith("ui_"))
                     .OrderBy(d => d.Name))
        {
            // ValueKind is checked first because TryGetProperty throws on a schema that is not a
            // JSON object.
            if (opNames.Contains(d.Name) && d.InputSchema.ValueKind == JsonValueKind.Object
                && d.InputSchema.TryGetProperty("properties", out var props))
            {
                // Required argument names, comma-separated; empty when the schema has no
                // `required` array.
                var req = d.InputSchema.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", r.EnumerateArray().Select(x => x.GetString())) : "";
                // The raw JSON of the properties object, so the planner sees exact argument names,
                // types and enums.
                var pj  = props.GetRawText();
                // Description is cut at 260 characters and the schema at 1600, each followed by an
                // ellipsis; for example, a 2000-character schema shows its first 1600.
                lines.Add($"- {d.Name}{(req.Length > 0 ? $" (required: {req})" : "")}: {(d.Description.Length > 260 ? d.Description[..260] + "…" : d.Description)}\n  arguments: {(pj.Length > 1600 ? pj[..1600] + "…" : pj)}");
                // Skips the short form, so an operation tool appears only once.
                continue;
            }
            // Short form: argument names only; empty when the schema has no properties object.
            var names = d.InputSchema.ValueKind == JsonValueKind.Object && d.InputSchema.TryGetProperty("properties", out var pp)
                && pp.ValueKind == JsonValueKind.Object ? pp.EnumerateObject().Select(x => x.Name).ToList() : new List<string>();
            // Required names are used to mark every other argument as optional with a trailing
            // '?'.
            var required = d.InputSchema.ValueKind == JsonValueKind.Object && d.InputSchema.TryGetProperty("required", out var rq) && rq.ValueKind == JsonValueKind.Array
                ? rq.EnumerateArray().Select(x => x.GetString()).ToHashSet() : new HashSet<string>();
            // Only the first sentence is kept: the text before the first ". ", which is the whole
            // description if there is none.
            var desc  = d.Description.Split(". ")[0];
            // Caps that sentence at 140 characters plus an ellipsis.
            if (desc.Length > 140) desc = desc[..140] + "…";
            // For example, properties a and b with only a required give "- tool(a, b?): first
            // sentence".
            lines.Add($"- {d.Name}({string.Join(", ", names.Select(x => required.Contains(x) ? x : x + "?"))}): {desc}");
        }
        // With no listable tools there is no header or footer either.
        if (lines.Count == 0) return "";
        // The footer always restricts run_csharp_script, and its last line depends on cursor: with
        // cursor on, steps no tool can do are planned as 'UI:' steps; with it off, the planner is
        // told that control is disabled.
        return "\nBUILDER TOOLS (write every step as one of these operations, with its arguments - you know them now; do not ask the scout for schemas; the ones with an `arguments` schema are what `operations` may contain):\n"
             + string.Join("\n", lines)
             + "\n- run_csharp_script: ONLY for one operation none of the tools above can do - name the missing capability in that step. Never plan a build as one big script (C# 5, no 'dynamic'; a failing script loses all its work).\n"
             + (cursor
                ? "- NO TOOL FOR A STEP? PLAN IT WITH THE CURSOR: the builder operates SOLIDWORKS with its own mouse and keyboard (ui_action / ui_screenshot). Whatever none of the tools above does (a colour or appearance, a motion study and its video, a PropertyManager option, a dialog) is a plan step that starts with 'UI:' - the command to open, what to select or click by its on-screen name, the values to type, OK. Such steps stay in `plan` (not in `operations`) and are done after the operations. Never drop a requested result or call it impossible because a tool is missing.\n"
                : "- Mouse and keyboard control is switched off in Settings (the engineer can enable it: 'Let SydaVik use the mouse and keyboard').\n");
    }

    /// <summary>
    /// Set from outside; while false, Check never rejects a plan for missing or too few operations.
    /// </summary>
    public static bool RequireOperations { get; set; }

    /// <summary>
    /// Any mention of run_csharp_script, 'C# script', or the whole words 'macro' or 'script', in
    /// any case, counts as building with a script.
    /// </summary>
    private static readonly Regex Script = new(@"run_csharp_script|\bC#\s*script|\bmacro\b|\bscript\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a numbered ('3.' or '3)') or bulleted line whose first word, after an optional bold
    /// heading with colon or dash and an optional 'then', is an investigation verb; for example,
    /// "2. **Hole** - verify clearance" matches.
    /// </summary>
    private static readonly Regex Step = new(
        @"^\s*(?:\d+[.)]|[-*•])\s+(?:\*\*[^*]{0,80}\*\*\s*[:\-–—]?\s*)?(?:then\s+)?(?:\*\*)?(verify|investigate|determine|check|confirm|find\s+out|explore|assess|evaluate|inspect|study|analy[sz]e|measure|review|look\s+(?:up|into)|decide)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Lines of `plan` that hand an investigation to the builder.</summary>
    public static List<string> Investigations(JsonElement plan)
    {
        // Lookup and drawing plans, and any mode other than full (a missing mode counts as full),
        // are never treated as handing investigation to the builder.
        var task = Get(plan, "task_kind");
        if (task is "lookup" or "drawing" || (Get(plan, "mode") ?? "full") != "full") return new();
        // A missing or non-string plan text gives no matches, so the list is empty.
        var text = Get(plan, "plan") ?? "";
        // Each finding runs from the match start to the next newline, or the end of text, capped
        // at 160 characters and trimmed, so the rejection quotes the offending step.
        return Step.Matches(text).Select(m => text.Substring(m.Index, Math.Min(160, (text.IndexOf('\n', m.Index) is var e && e > m.Index ? e : text.Length) - m.Index))).Select(s => s.Trim()).ToList();
    }

    /// <summary>
    /// Counts numbered lines only, excluding those that start with 'UI:'; bullet lines are not
    /// counted.
    /// </summary>
    private static readonly Regex Numbered = new(@"^\s*\d+[.)]\s+(?!UI\s*:)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>How much of the numbered plan has an operation behind it: the numbered
    /// steps that are not on-screen 'UI:' steps, and the number of operations.</summary>
    public static (int plan, int ops) Coverage(JsonElement plan)
    {
        // A non-object plan counts as no steps and no operations.
        if (plan.ValueKind != JsonValueKind.Object) return (0, 0);
        var text = plan.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // Counts the array entries of `operations`; a missing field or a non-array counts as zero.
        var ops  = plan.TryGetProperty("operations", out var o) && o.ValueKind == JsonValueKind.Array ? o.GetArrayLength() : 0;
        // Returns the numbered steps next to the operations so that Thin and the rejection message
        // compare them.
        return (Numbered.Matches(text).Count, ops);
    }

    /// <summary>A modelling plan with far fewer operations than numbered steps - the model
    /// described the build but did not execute it.</summary>
    public static bool Thin(JsonElement plan)
    {
        // Only full engineering plans are judged; lookup, drawing and reduced-mode plans never
        // count as thin.
        if (Get(plan, "task_kind") != "engineering" || (Get(plan, "mode") ?? "full") != "full") return false;
        var (numbered, ops) = Coverage(plan);
        // A plan with no operations at all is left to the separate missing-operations rule in
        // Check. With 10 numbered steps, 4 operations is thin (8 < 10), but 5 is not (10 is not <
        // 10); plans under 4 steps are never thin.
        return ops > 0 && numbered >= 4 && ops * 2 < numbered;
    }

    /// <summary>The build spec must be concrete and must not build with a script.
    /// Null = accepted.</summary>
    public static string? Check(JsonElement plan) => Check(plan, true);

    /// <summary>With needOperations=false the `operations` rule is skipped: the first
    /// planning call of a request gets no investigation yet and must not be told to
    /// build from a spec it cannot write.</summary>
    public static string? Check(JsonElement plan, bool needOperations)
    {
        // Computed first, but acted on only after the script rule, so a script plan is rejected
        // for the script even if it also has investigation steps.
        var findings = Investigations(plan);
        var text = plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // task_kind decides below whether the script and operations rules apply.
        var type = plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("task_kind", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
        // The script rule is waived when the text names a missing capability, such as 'no builder
        // tool' or 'none of the tools', as the rules require for a single script step.
        if (Script.Matches(text).Count > 0 && type != "lookup" && type != "drawing"
            && !Regex.IsMatch(text, @"no (builder )?tool|not supported by|none of the tools|missing capability", RegexOptions.IgnoreCase))
            return "Not accepted - the plan builds with a script. Write every step as one of the BUILDER TOOLS operations with its arguments (they cover sketches, features, planes, holes, patterns, files, components and mates). Use run_csharp_script only for a single operation no tool can do and name that missing capability in the step. Then call submit_plan again with the complete plan.";
        // Operation rules are checked only when no investigation steps were found.
        if (findings.Count == 0)
        {
            // A missing or non-string mode counts as full, the same default that Investigations
            // and Thin use.
            var mode = plan.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "full";
            var opsCount = plan.TryGetProperty("operations", out var o) && o.ValueKind == JsonValueKind.Array ? o.GetArrayLength() : 0;
            // Open questions in ask_user excuse missing operations, because the build waits for
            // the engineer's answers.
            var askCount = plan.TryGetProperty("ask_user", out var a) && a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
            // Rejects only a full engineering plan that has at least one numbered line but no
            // operations and no questions, and only when both needOperations and RequireOperations
            // are true.
            if (needOperations && RequireOperations && type == "engineering" && mode == "full" && opsCount == 0 && askCount == 0
                && Regex.IsMatch(text, @"^\s*\d+[.)]\s", RegexOptions.Multiline))
                return "Not accepted - `operations` is missing. Add the build as {tool, arguments} steps (the BUILDER TOOLS with their argument schemas), one per plan step in order, so the app can execute the plan directly. Then call submit_plan again with the complete plan.";
            // Runs only after the zero-operations rule, because Thin never fires without at least
            // one operation.
            if (needOperations && RequireOperations && Thin(plan))
            {
                // Coverage is called again to quote both counts in the message; the doubled braces
                // print literal {tool, arguments}.
                var (numbered, ops) = Coverage(plan);
                return $"Not accepted - `operations` has {ops} step(s) for a plan of {numbered} steps. Every build step needs its {{tool, arguments}} " +
                       "operation, in order - the app executes exactly these and nothing else. Then call submit_plan again with the complete list.";
            }
            // Null means accepted.
            return null;
        }
        // Quotes at most the first eight findings, each indented, and then says what to do before
        // submitting again.
        return "Not accepted - the plan is not a build spec yet. These steps ask the builder to investigate:\n"
             + string.Join("\n", findings.Take(8).Select(b => "  " + b))
             + "\nDo that investigation NOW (model sheets, measurements, the scout), put the resulting values into the steps as concrete operations, move open decisions to ask_user with your proposed answer, and call submit_plan again with the complete plan.";
    }

    /// <summary>
    /// Null for a non-object plan, a missing key or a non-string value, so callers can default with
    /// ??.
    /// </summary>
    private static string? Get(JsonElement plan, string k) =>
        plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
