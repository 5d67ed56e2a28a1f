/*
 * Works on exploded views in the active configuration of the context's assembly, and the required
 * "action" argument decides whether to report them, show or collapse one, auto-explode components,
 * or add ordered translate steps. Execute reads the active configuration once and uses a local
 * helper to re-read the exploded view names after each change. The auto and add_steps paths select
 * components through the selection manager with mark 1 before calling the explode API, and clear
 * the selection before and after. add_steps compares step counts before and after a rebuild to
 * detect steps that were not created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Exploded views inside one assembly configuration:
    /// list, build ordered translate steps, or let SOLIDWORKS auto-explode. The drawing
    /// side shows the result as a view image via <c>drawing_assembly action=exploded_view</c>.
    /// </summary>
    internal sealed class AssemblyExplodeTool : SwTool
    {
        public override string Name => "assembly_explode";

        public override string Description =>
            "Exploded views IN THE ASSEMBLY (active assembly document): 'list' existing explodes per configuration; "
            + "'add_steps' adds translate steps (components moved along an assembly axis by a distance, in assembly "
            + "order - plan the order like an assembly instruction: fasteners out first, then covers, then internals); "
            + "'auto' lets SOLIDWORKS auto-explode the listed components (or all); 'show' / 'collapse' toggle the "
            + "explode. The drawing then shows it with drawing_assembly action=exploded_view.";

        /// <summary>
        /// Only "action" is required at the top level; inside each step, components, axis and
        /// distance_mm are required and reverse is optional.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("What to do.", "list", "add_steps", "auto", "show", "collapse")),
            ("steps", S.Arr(S.Obj(new[] { "components", "axis", "distance_mm" },
                ("components", S.Arr(S.Str("Component instance name"), "Components moved together in this step.")),
                ("axis", S.Str("Assembly axis to move along.", "x", "y", "z")),
                ("reverse", S.Bool("Move in the negative axis direction.")),
                ("distance_mm", S.Num("Travel distance in mm."))), "Steps in order (add_steps).")),
            ("components", S.Arr(S.Str("Component instance name"), "Components to auto-explode (auto; default all top-level).")),
            ("explode", S.Str("Exploded view name to show (default the configuration's first).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var asm = ctx.Assembly;
            var md = (ModelDoc2)asm;
            var config = (Configuration)md.GetActiveConfiguration();
            // When the API result is not an object array, the "as" cast yields null and falls back
            // to an empty array, so callers can test Length safely; each call queries again, so it
            // reflects views created earlier in the same Execute.
            string[] Explodes() => (asm.GetExplodedViewNames2(config.Name) as object[] ?? Array.Empty<object>())
                .Select(Convert.ToString).ToArray();
            switch (a.ReqStr("action"))
            {
                case "list":
                    return ToolResult.Data(new Dictionary<string, object>
                    {
                        ["configuration"] = config.Name, ["explodes"] = Explodes(),
                        ["steps"] = config.GetNumberOfExplodeSteps(),
                    });
                case "show":
                case "collapse":
                {
                    var names = Explodes();
                    if (names.Length == 0)
                        throw new ToolException("This configuration has no exploded view. Use add_steps or auto first.");
                    // The action string sets the direction: "show" passes true and "collapse"
                    // passes false. Without an "explode" argument the first listed name is used,
                    // and that same default is echoed in the result.
                    bool ok = asm.ShowExploded2(a.ReqStr("action") == "show", a.Str("explode", names[0]));
                    return ToolResult.Data(new Dictionary<string, object>
                        { ["ok"] = ok, ["explode"] = a.Str("explode", names[0]) });
                }
                case "auto":
                {
                    md.ClearSelection2(true);
                    // With no names given, the component list comes from Asm.Components(asm, true)
                    // instead of named lookups.
                    var components = a.StrList("components").Count > 0
                        ? a.StrList("components").Select(n => Asm.Find(asm, n)).ToList()
                        : Asm.Components(asm, true).ToList();
                    var selectionMgr = (SelectionMgr)md.SelectionManager;
                    foreach (var c in components)
                    {
                        var sd = (SelectData)selectionMgr.CreateSelectData();
                        // Components are selected with append set to true and mark 1, so
                        // AutoExplode sees the whole set at once.
                        sd.Mark = 1;
                        c.Select4(true, sd, false);
                    }
                    // A new exploded view is created only when the configuration has none; its
                    // return value is not checked on this path.
                    if (Explodes().Length == 0) asm.CreateExplodedView();
                    bool ok = asm.AutoExplode();
                    md.ClearSelection2(true);
                    // The rebuild runs before the step count is read, so the reported count
                    // reflects the auto-explode.
                    md.EditRebuild3();
                    return ToolResult.Data(new Dictionary<string, object>
                    {
                        ["ok"] = ok, ["explodes"] = Explodes(), ["steps"] = config.GetNumberOfExplodeSteps(),
                        ["hint"] = "Check the result with capture_views; replace with explicit add_steps if the order or directions are not how it is assembled.",
                    });
                }
                case "add_steps":
                {
                    var steps = new List<object>();
                    var errors = new List<string>();
                    md.ClearSelection2(true);
                    // a newly created explode may still contain steps with distance 0
                    if (Explodes().Length == 0)
                    {
                        if (!asm.CreateExplodedView())
                            throw new ToolException("SOLIDWORKS could not create an exploded view in this configuration.");
                        // The configuration is fetched again after creating the view so that the
                        // step queries use the current object. The loop walks backwards so that
                        // deleting a step by name does not shift the indices still to be visited.
                        // Distances below 1e-9 count as zero.
                        config = (Configuration)md.GetActiveConfiguration();
                        for (int i = config.GetNumberOfExplodeSteps() - 1; i >= 0; i--)
                            if (config.GetExplodeStep(i) is ExplodeStep step
                                && Math.Abs(step.ExplodeDistance) < 1e-9)
                                config.DeleteExplodeStep(step.Name);
                    }
                    // The baseline is taken after the zero-distance cleanup, so deleted steps do
                    // not distort the later comparison.
                    int before = config.GetNumberOfExplodeSteps();
                    var selectionMgr = (SelectionMgr)md.SelectionManager;
                    foreach (var step in a.Objects("steps"))
                    {
                        // The selection is cleared for each step so that a step moves only its own
                        // components.
                        md.ClearSelection2(true);
                        var components = step.StrList("components")
                            .Select(n => Asm.Find(asm, n)).ToList();
                        // An empty component list aborts the whole call, but steps added in
                        // earlier iterations stay in the configuration.
                        if (components.Count == 0) throw new ToolException("Each step needs at least one component.");
                        foreach (var c in components)
                        {
                            var sd = (SelectData)selectionMgr.CreateSelectData();
                            sd.Mark = 1;
                            if (!c.Select4(true, sd, false))
                                throw new ToolException("Could not select '" + c.Name2 + "'.");
                        }
                        // The axis name is matched case-insensitively, so "Y" maps to index 1.
                        int axis = step.ReqStr("axis").ToLowerInvariant() switch
                        {
                            "x" => 0, "y" => 1, "z" => 2, _ => throw new ToolException("axis must be x, y or z."),
                        };
                        // The out parameter receives the error code reported when AddExplodeStep2
                        // returns null.
                        int created = 0;
                        var explodeStep = config.AddExplodeStep2(
                            U.M(step.ReqNum("distance_mm")), axis, step.Bool("reverse", false),
                            0.0, 0, false, false, false, out created);
                        // A failed step does not stop the loop, and it is still appended to steps.
                        // Because of that, steps.Count counts requested steps, and a failure on
                        // the third step is reported as "step 3: error N".
                        if (explodeStep == null) errors.Add($"step {steps.Count + 1}: error {created}");
                        steps.Add(new
                        {
                            components = components.Select(c => c.Name2).ToArray(),
                            axis = step.ReqStr("axis").ToLowerInvariant(),
                            reverse = step.Bool("reverse", false),
                            distance_mm = step.ReqNum("distance_mm"),
                        });
                    }
                    md.ClearSelection2(true);
                    md.EditRebuild3();
                    // For example, with before = 2, three requested steps and after = 4, the
                    // message reads "created 2 of 3". Steps that succeeded remain in the assembly
                    // even though the call throws.
                    int after = ((Configuration)md.GetActiveConfiguration()).GetNumberOfExplodeSteps();
                    if (after < before + steps.Count)
                        throw new ToolException(string.Format(
                            "SOLIDWORKS created {0} of {1} explode steps ({2}).",
                            after - before, steps.Count, string.Join("; ", errors)));
                    return ToolResult.Data(new Dictionary<string, object>
                        { ["added"] = steps, ["explodes"] = Explodes(), ["steps"] = after });
                }
                // Any action other than the five listed ones ends here.
                default:
                    throw new ToolException("Unknown action.");
            }
        }
    }
}
