/*
 * Runs an ordered list of tool calls as one tool call. Validate checks the list size, that each
 * step names a tool in Allowed and that each step has an arguments object, and AssessRisk,
 * ApprovalSummary and Execute all call it first. The two approval methods look up each step's tool
 * in the host and ask it for its own risk. Execute optionally checks the active model's stamp,
 * then runs steps one by one through the host, stopping at the first error or failed check. It
 * returns either a failure payload or all outcomes with the final document's title and stamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools;

// Runs a whole plan of already-known operations inside one tool call, so an
// approved plan does not cost one AI round trip per operation. Every step goes
// through the normal single-tool path. Execution stops at the first step that
// errors or reports a failed check.
internal sealed class OperationBatchTool : SwTool
{
    // Tools a plan may contain.
    private static readonly HashSet<string> Allowed = new()
    {
        "set_dimension", "rebuild", "rename_feature",
        "drawing_add_dimension", "drawing_add_datum", "drawing_add_gtol",
        "drawing_add_note", "drawing_add_hole_callout", "drawing_add_centerlines",
        "drawing_arrange", "drawing_view", "drawing_check", "drawing_list_annotations",
        "get_dimensions", "get_dimxpert", "drawing_set_requirements", "drawing_duplicate",
        "drawing_dimension_chain", "drawing_compare", "drawing_delete_annotations",
        "drawing_move_annotations", "drawing_edit_dimensions",
        "set_parameter", "verify_spec", "get_parameters",
        "create_plane", "create_sketch", "extrude", "revolve", "fillet", "chamfer",
        "draft", "shell", "add_holes", "hole_wizard", "linear_pattern", "circular_pattern",
        "mirror", "delete_features", "suppress_features", "set_material", "set_appearance",
        "set_custom_properties", "define_sketches", "add_mate",
        "new_document", "save_document", "open_document", "set_equation",
        "insert_component", "move_component", "fix_component"
    };
    /// <summary>
    /// Supplies both the tool list used to look up each step and the CallStep entry point that runs
    /// it.
    /// </summary>
    private readonly ToolHost _host;

    public OperationBatchTool(ToolHost host) { _host = host; }

    public override string Name => "execute_operations";
    /// <summary>
    /// The 1-40 range stated here is the same one Validate enforces.
    /// </summary>
    public override string Description =>
        "Execute 1-40 already planned CAD operations in order in ONE call, with no AI round trip between them - e.g. " +
        "several sketch+extrude pairs, planes, cuts, fillets, renames, deletions, dimension edits, drawing annotations. " +
        "Use it whenever you know the next operations' exact arguments (a later step may use a name an earlier step creates, e.g. " +
        "extrude sketch='X_Profile' after create_sketch name='X_Profile', but not ids it generates). A whole approved plan fits: " +
        "new_document -> sketches/features -> save_document(file_name) -> next part … -> new_document(assembly) -> " +
        "insert_component/move_component/add_mate -> save_document. Stops on the first error, rebuild error or failed drawing_check and reports what completed; " +
        "no automatic rollback, no scripts.";
    public override bool RecordsUndo => false; // sub-operations record themselves; the batch only reports

    /// <summary>
    /// Only operations is required; tool is limited to the sorted Allowed names, while arguments
    /// accepts any object, so the schema itself checks nothing inside a step's arguments.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(new[] { "operations" },
        ("expected_stamp", S.Str("Optional: source_stamp from get_model_context - the batch refuses to run if the model changed since.")),
        ("operations", S.Arr(
            S.Obj(new[] { "tool", "arguments" },
                ("tool", S.Str("Tool name.", Allowed.OrderBy(x => x).ToArray())),
                ("arguments", new Dictionary<string, object?> { ["type"] = "object", ["additionalProperties"] = true })),
            "Ordered operations; later arguments must not depend on unknown generated IDs.")));

    // Validates the whole list before running anything, so a malformed plan
    // fails up front instead of part-way through.
    private List<Args> Validate(Args a)
    {
        var ops = a.Objects("operations");
        // An empty list and a 41-step list are both rejected before any step is inspected.
        if (ops.Count < 1 || ops.Count > 40) throw new ToolException("Batch requires 1-40 operations.");
        for (int i = 0; i < ops.Count; i++)
        {
            string? tool = ops[i].Str("tool");
            // A null tool name fails this check too; messages number steps from 1.
            if (!Allowed.Contains(tool ?? ""))
                throw new ToolException($"Step {i + 1}: '{tool}' cannot run in execute_operations - call it on its own (batch tools: {string.Join(", ", Allowed.OrderBy(x => x))}).");
            if (ops[i].Obj("arguments") == null)
                throw new ToolException($"Step {i + 1} ({tool}) has no 'arguments' object.");
        }

        return ops;
    }

    // The batch is only as destructive/broad as its worst step; if a step's own
    // risk can't be assessed, assume Modify rather than trusting it to be safe.
    public override ToolRisk AssessRisk(ToolContext ctx, Args a)
    {
        // Starting at Read keeps an all-Read batch at Read; the comparison below takes the highest
        // step risk by enum order.
        var risk = ToolRisk.Read;
        foreach (var op in Validate(a))
        {
            // First throws if the host has no tool with this name; Validate only checks membership
            // in Allowed.
            var tool = _host.Tools.First(t => t.Name == op.Str("tool"));
            ToolRisk stepRisk;
            // Only ToolException is mapped to Modify; any other exception propagates out of the
            // assessment.
            try { stepRisk = tool.AssessRisk(ctx, op.Obj("arguments")!); }
            catch (ToolException) { stepRisk = ToolRisk.Modify; }
            if (stepRisk > risk) risk = stepRisk;
        }

        return risk;
    }

    internal string ApprovalSummary(ToolContext ctx, Args a, ToolRisk risk)
    {
        // The header shows the risk passed in by the caller and the expected stamp, which appears
        // blank when none was given.
        var lines = new List<string> { $"{Name} ({risk.ToString().ToLowerInvariant()}), expected_stamp {a.Str("expected_stamp")}:" };
        var ops = Validate(a);
        for (int i = 0; i < ops.Count; i++)
        {
            string? t = ops[i].Str("tool");
            var step = _host.Tools.First(x => x.Name == t);
            string stepRisk;
            // Unlike AssessRisk, any exception is caught here and shown as text, so one step that
            // cannot be assessed does not stop the summary.
            try { stepRisk = step.AssessRisk(ctx, ops[i].Obj("arguments")!).ToString().ToLowerInvariant(); }
            catch (Exception e) { stepRisk = "unknown: " + e.Message; }

            string json = Json.Serialize(ops[i].Obj("arguments")!.Raw);
            // Long arguments are cut to 120 characters plus an ellipsis; a 300-character JSON
            // shows its first 120 characters followed by the ellipsis.
            lines.Add($"{i + 1}. {step.Name} ({stepRisk}): {(json.Length <= 120 ? json : json.Substring(0, 120) + "…")}");
        }

        return string.Join("\n", lines);
    }

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        // Current active model, whether a part/assembly or a drawing wrapper.
        ModelDoc2? Current()
        {
            // A drawing is mapped through Definition.ModelOf so the stamp is computed on a model
            // document.
            if (ctx.App.ActiveDoc is DrawingDoc d) return Definition.ModelOf(d);
            return ctx.App.ActiveDoc as ModelDoc2;
        }

        // The stamp is compared once, before the first step; changes made by the steps themselves
        // are not checked against it.
        if (a.Has("expected_stamp"))
        {
            var doc = Current();
            // With no active document the stamp cannot match, so the batch refuses to run.
            if (doc == null || ModelContextTool.Stamp(doc) != a.Str("expected_stamp"))
                throw new ToolException("Model changed. Refresh and revalidate the operation plan.");
        }

        var results = new List<object?>();
        var ops = Validate(a);
        foreach (var op in ops)
        {
            var sw = Stopwatch.StartNew();
            // Each step is passed ApprovalMode.Approved instead of seeking its own approval, and
            // runs with the context's Working value.
            var result = _host.CallStep(op.Str("tool")!, op.Obj("arguments")!.Raw, ApprovalMode.Approved, ctx.Working);
            // The step number is taken before this add, so the first step is 1; ms is that step's
            // own elapsed time.
            results.Add(new { step = results.Count + 1, tool = op.Str("tool"), ms = sw.ElapsedMilliseconds, result });
            // An error result stops the batch. With 5 steps and step 3 failing, completed_steps is
            // 2, failed_step is 3 and remaining is 2, and outcomes includes step 3.
            if (result.TryGetValue("isError", out var err) && Equals(err, true))
                return ToolResult.Error(Json.Serialize(new
                {
                    completed_steps = results.Count - 1,
                    failed_step = results.Count,
                    remaining = ops.Count - results.Count,
                    outcomes = results,
                    rollback = "not_performed; inspect partial changes before retry"
                }));
            // Only the first content item's text is parsed as a JSON object; a result with no
            // content leaves data null.
            var content = result["content"] as List<Dictionary<string, object?>>;
            var data = content != null && content.Count > 0 ? Json.ParseObject((string)content[0]["text"]!) : null;
            // With data null, drawing_check and drawing_set_requirements count as failed, while
            // the rebuild_errors and solid_warning checks count as passed.
            bool failed =
                // A drawing check that did not judge the sheet clean.
                (op.Str("tool") == "drawing_check" && !(data != null && data.TryGetValue("clean", out var clean) && Equals(clean, true))) ||
                // A step that reports per-feature rebuild errors.
                (data != null && data.TryGetValue("rebuild_errors", out var rebuildErrors) && rebuildErrors is System.Collections.IEnumerable re && re.Cast<object>().Any()) ||
                // A step whose solid did not change or has no solid body.
                (data != null && data.TryGetValue("solid_warning", out var solidWarning) && solidWarning is string warningText && (warningText.StartsWith("The solid did not change") || warningText.StartsWith("No solid body"))) ||
                // Drawing requirements that could not be verified.
                (op.Str("tool") == "drawing_set_requirements" && !(data != null && data.TryGetValue("verified", out var okVal) && Equals(okVal, true)));
            // A failed check returns the same payload shape as an error result, so callers handle
            // both the same way.
            if (failed)
                return ToolResult.Error(Json.Serialize(new
                {
                    completed_steps = results.Count - 1,
                    failed_step = results.Count,
                    remaining = ops.Count - results.Count,
                    outcomes = results,
                    rollback = "not_performed; inspect partial changes before retry"
                }));
        }

        // The document is read after all steps, so if the plan opened or created documents, the
        // one active at the end is reported. Its stamp can serve as expected_stamp for a later
        // batch.
        var final = Current();
        return ToolResult.Data(new { completed_steps = results.Count, outcomes = results, active_document = final?.GetTitle(), source_stamp = final == null ? null : ModelContextTool.Stamp(final) });
    }
}
