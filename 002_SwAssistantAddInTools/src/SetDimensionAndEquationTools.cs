/*
 * Two tools that change driving values in the current document and then run Rebuild.Report. The
 * dimension tool converts each value to metres or radians, applies it to the active configuration
 * and stops at the first rejected change. Changes applied before that rejection are not rolled
 * back here. The equation tool builds a quoted "name" = expression line and replaces an existing
 * equation for the same name or appends a new one. It then re-evaluates all equations and returns
 * them with their values.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Change one or more dimension values directly in the document units and rebuild.</summary>
    internal sealed class SetDimensionTool : SwTool
    {
        public override string Name { get { return "set_dimension"; } }
        public override string Description { get { return "Change one or more existing dimension values (names from get_dimensions, e.g. 'D1@Sketch1'), then rebuild. All changes are one undo step."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "changes" },
                    S.P("changes", S.Arr(S.Obj(new[] { "name", "value" },
                            S.P("name", S.Str("Dimension name, e.g. 'D1@Boss-Extrude1'.")),
                            S.P("value", S.Num("New value.")),
                            S.P("unit", S.Str("Unit of value. Default mm; use deg for angles.", new[] { "mm", "in", "deg" }))), "Dimension changes.")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            List<object> done = new List<object>();
            // An empty or missing changes list is refused before anything is touched.
            if (a.Objects("changes").Count == 0) throw new ToolException("Provide at least one dimension change.");
            foreach (Args ch in a.Objects("changes"))
            {
                string name = ch.ReqStr("name");
                // A name that resolves to a parameter that is not a Dimension is reported as not
                // found as well.
                Dimension d = doc.Parameter(name) as Dimension;
                if (d == null) throw new ToolException("Dimension '" + name + "' not found. Use get_dimensions.");
                string unit = ch.Str("unit", "mm");
                double v = ch.ReqNum("value");
                // Millimetre/degree dimensions in the API are metres/radians.
                double system = unit == "deg" ? U.Rad(v) : unit == "in" ? v * 0.0254 : U.M(v);
                // The value is set only in the active configuration; the null configuration list
                // goes with that option.
                int st = d.SetSystemValue3(system, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
                if (st != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                    throw new ToolException(string.Format("SOLIDWORKS rejected {0} = {1} {2} ({3}). It may be a driven or reference dimension.", name, v, unit, (swSetValueReturnStatus_e)st));
                // The result echoes the value and unit as given, not the converted system value.
                done.Add(new Dictionary<string, object> { { "name", name }, { "value", v }, { "unit", unit } });
            }
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "changed", done } }));
        }
    }

    /// <summary>Add or update a global variable / dimension equation.</summary>
    internal sealed class SetEquationTool : SwTool
    {
        public override string Name { get { return "set_equation"; } }
        public override string Description { get { return "Create or update a global variable or a dimension-driving equation, e.g. lhs 'Width' expr '120mm', or lhs 'D1@Sketch1' expr '\"Width\" / 2'. Makes designs parametric."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "lhs", "expression" },
                    S.P("lhs", S.Str("Global variable name or dimension name.")),
                    S.P("expression", S.Str("Right-hand side in SOLIDWORKS equation syntax (units allowed, e.g. '25mm', '\"Width\" * 2').")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            // Surrounding quotes are stripped so that "Width" and Width both give the bare name
            // Width.
            string bare = a.ReqStr("lhs").Trim('"');
            string eq = "\"" + bare + "\" = " + a.ReqStr("expression");
            EquationMgr mgr = doc.GetEquationMgr();
            int idx = -1;
            for (int i = 0; i < mgr.GetCount(); i++)
            {
                string cur = mgr.Equation[i].TrimStart();
                // Matching includes the closing quote, so "Width" does not match an equation for
                // "Width2". Case is ignored, and the first match wins.
                if (cur.StartsWith("\"" + bare + "\"", System.StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            int newIdx;
            // An existing equation is overwritten and then read back. If the stored text, with
            // spaces ignored, differs from what was written, the change counts as rejected.
            if (idx >= 0) { mgr.Equation[idx] = eq; newIdx = mgr.Equation[idx].Replace(" ", "") == eq.Replace(" ", "") ? idx : -1; }
            else newIdx = mgr.Add2(-1, eq, false);
            if (newIdx < 0)
                throw new ToolException("SOLIDWORKS rejected the equation: " + eq + ". Check dimension names (e.g. \"D1@Sketch1\") and units; some variable names (e.g. Thickness) are reserved - try another name.");
            // All equations are re-evaluated so the values listed below reflect the change.
            mgr.EvaluateAll();
            // Each entry pairs the equation text with its evaluated value, in equation-manager
            // order.
            var all = Enumerable.Range(0, mgr.GetCount()).Select(i => string.Format("{0}  (= {1})", mgr.Equation[i], U.R(mgr.Value[i]))).ToList();
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "equation", eq }, { "all_equations", all } }));
        }
    }
}
