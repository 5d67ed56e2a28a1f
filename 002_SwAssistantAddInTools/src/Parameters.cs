/*
 * Reads a part's or assembly's equation manager and sorts its equations into user-named global
 * variables, which it returns as rows, and names whose value an equation drives, which it returns
 * as a set. GetParametersTool joins those variables with the display dimensions found by walking
 * the feature tree. It marks each dimension editable or not, says why, and stops at a limit or
 * when the work budget runs out. SetParameterTool takes name/value pairs and rewrites a matching
 * global-variable equation, keeping its unit. Otherwise it sets a dimension found by name in mm or
 * degrees, then evaluates the equations and returns a rebuild report.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools
{
    // Global variables (equations) — the numbers a part hangs on; equations on driving dims land here too.
    internal static class Parameters
    {
        /// <summary>
        /// The set ignores case, so the getter can match a dimension name however the equation
        /// spells it. With no equation manager, both results come back empty.
        /// </summary>
        public static List<Dictionary<string, object>> Variables(SolidWorks.Interop.sldworks.ModelDoc2 doc,
            out HashSet<string> drivenDimensions)
        {
            var vars = new List<Dictionary<string, object>>();
            drivenDimensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mgr = doc.GetEquationMgr();
            if (mgr == null) return vars;
            for (int i = 0; i < mgr.GetCount(); i++)
            {
                // An equation that throws when read is skipped and never reaches either result.
                string eq; try { eq = mgr.get_Equation(i) ?? ""; } catch { continue; }
                // The equation is split at its first '=': "\"Width\" = 40mm" gives the name Width
                // and the expression "40mm". Text without '=' is skipped.
                int eqAt = eq.IndexOf('=');
                if (eqAt < 0) continue;
                var name = eq.Substring(0, eqAt).Trim().Trim('"');
                var expr = eq.Substring(eqAt + 1).Trim();
                // A driving dimension's equation is an equation too - but the user
                // wrote it on a number, and `set_parameter` changes it. Only the ones
                // named by the user are variables.
                bool global;
                // If the manager cannot answer, a name containing '@' (as in D1@Sketch1) is
                // treated as a dimension rather than a variable.
                try { global = mgr.get_GlobalVariable(i); } catch { global = !name.Contains("@"); }
                if (!global) { drivenDimensions.Add(name); continue; }
                double value = 0;
                // If the value cannot be read, the row still appears with value 0.
                try { value = mgr[i]; } catch { }
                // Only a bare number with an optional unit is editable. An expression that refers
                // to other names or functions keeps editable false and gets no unit.
                var m = Plain.Match(expr);
                var row = new Dictionary<string, object>
                {
                    { "name", name }, { "value", Math.Round(value, 6) },
                    { "expression", expr }, { "editable", m.Success }, { "kind", "variable" }
                };
                // Group 2 is the unit text: "40mm" gives "mm", and "12" gives an empty unit.
                if (m.Success) row["unit"] = m.Groups[2].Value;
                vars.Add(row);
            }
            return vars;
        }

        /// <summary>
        /// Group 1 is a signed decimal with an optional exponent, group 2 is trailing letters or a
        /// degree sign, and whitespace is allowed around both. "2.5e3 in" matches; "Width*2" does
        /// not.
        /// </summary>
        static readonly Regex Plain = new Regex(@"^\s*([-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\s*([a-zA-Z°]*)\s*$", RegexOptions.Compiled);
    }

    // Everything a part lets you change: its driving dimensions and equations.
    internal sealed class GetParametersTool : ReadTool
    {
        public override string Name { get { return "get_parameters"; } }
        public override string Description
        {
            get { return "The values the active part/assembly hangs on: global variables (equations) and the "
                       + "driving dimensions, each with its current value and whether it can be changed directly. "
                       + "Change one with set_parameter."; }
        }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, S.Prop("limit", S.Int("Most dimensions to return (default 60)."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (ctx.Doc is SolidWorks.Interop.sldworks.DrawingDoc) throw new ToolException("Parameters belong to a part or an assembly - the active document is a drawing.");
            // The limit is clamped to 1..300, so 1000 becomes 300 and 0 becomes 1.
            var limit = Math.Max(1, Math.Min(300, a.Int("limit", 60)));
            var vars = Parameters.Variables(doc, out var driven);
            var dims = new List<Dictionary<string, object>>();
            // The same dimension can be listed under more than one feature, so rows are keyed on
            // "name@feature" and repeats are dropped.
            var seen = new HashSet<string>();
            bool capped = false;
            foreach (SolidWorks.Interop.sldworks.Feature f in Tree.All(doc))
            {
                // more_dimensions reports only the limit. Running out of the work budget also ends
                // the walk but leaves capped false.
                if (WorkBudget.Expired || capped) break;
                foreach (SolidWorks.Interop.sldworks.DisplayDimension disp in Tree.DisplayDims(f))
                {
                    var dim = disp.GetDimension2(0);
                    if (dim == null) continue;
                    var parts = (dim.FullName ?? "").Split('@');
                    var fullName = parts.Length >= 2 ? parts[0] + "@" + parts[1] : dim.Name + "@" + f.Name;
                    if (!seen.Add(fullName)) continue;
                    // This check runs after de-duplication, so capped is set only when another
                    // distinct dimension exists beyond the limit.
                    if (dims.Count >= limit) { capped = true; break; }
                    bool angle = disp.Type2 == (int)SolidWorks.Interop.swconst.swDimensionType_e.swAngularDimension;
                    bool isDriven = dim.DrivenState == (int)SolidWorks.Interop.swconst.swDimensionDrivenState_e.swDimensionDriven;
                    // An equation may name the dimension by its short or its full name, so both
                    // are checked.
                    bool byEquation = driven.Contains(fullName) || driven.Contains(dim.FullName ?? "");
                    dims.Add(new Dictionary<string, object>
                    {
                        { "name", fullName }, { "feature", parts.Length >= 2 ? parts[1] : f.Name },
                        { "kind", "dimension" }, { "value", angle ? U.Deg(dim.SystemValue) : U.Mm(dim.SystemValue) },
                        { "unit", angle ? "deg" : "mm" }, { "editable", !isDriven && !byEquation },
                        { "why_not", isDriven ? "driven (a reference dimension)" : byEquation ? "set by an equation - change its variable" : null }
                    });
                }
            }
            return ToolResult.Data(new Dictionary<string, object> { { "document", doc.GetTitle() }, { "variables", vars }, { "dimensions", dims }, { "more_dimensions", capped } });
        }

        public GetParametersTool() { }
    }

    // Sets variables and driving dimensions by name, then rebuilds.
    internal sealed class SetParameterTool : SwTool
    {
        public override string Name { get { return "set_parameter"; } }
        public override string Description
        {
            get { return "Set one or more parameters of the active part/assembly by name - a global variable "
                       + "(its unit is kept) or a driving dimension (mm / degrees) - then rebuild. Names from "
                       + "get_parameters."; }
        }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(new[] { "changes" },
                S.Prop("changes", S.Arr(S.Obj(new[] { "name", "value" },
                    S.Prop("name", S.Str("Variable or dimension name, e.g. 'Width' or 'D1@Sketch1'.")),
                    S.Prop("value", S.Num("New value."))), "Changes; one undo step."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc as SolidWorks.Interop.sldworks.ModelDoc2;
            var changes = a.Objects("changes");
            // An empty list is rejected before anything is read or changed.
            if (changes.Count == 0) throw new ToolException("Provide at least one change.");
            var mgr = doc.GetEquationMgr();
            var done = new List<object>();
            // Changes are applied in order. If one throws, the later ones are not applied,
            // equations are not evaluated and no rebuild report is returned.
            foreach (var c in changes)
            {
                // Quotes are stripped, so "\"Width\"" and Width name the same variable.
                var name = c.ReqStr("name").Trim('"');
                var value = c.ReqNum("value");
                // The raw equation list, not Parameters.Variables(): that reader
                // drops a driving dimension's equation (`D1@Sketch2 = 25`), which
                // set_parameter is exactly one call away from rewriting.
                int gi = -1; string gunit = "";
                // Every equation is scanned, so a driving dimension's own equation is seen here
                // too.
                for (int i = 0; mgr != null && i < mgr.GetCount(); i++)
                {
                    var eq = mgr.get_Equation(i) ?? "";
                    // This is a case-insensitive prefix match on the quoted name, and the first
                    // matching equation wins.
                    if (eq.TrimStart().StartsWith("\"" + name + "\"", StringComparison.OrdinalIgnoreCase))
                    {
                        // This is the same number pattern as Parameters.Plain but captures only
                        // the unit, so Groups[1] is the unit. An equation that is not a plain
                        // number throws instead of being overwritten.
                        gi = i; var m2 = System.Text.RegularExpressions.Regex.Match(eq.Substring(eq.IndexOf('=') + 1), @"^\s*[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?\s*([a-zA-Z°]*)\s*$");
                        if (!m2.Success) throw new ToolException("'" + name + "' is calculated (" + eq.Substring(eq.IndexOf('=') + 1).Trim() + ") - change the value it is calculated from, or set its expression with set_equation.");
                        gunit = m2.Groups[1].Value; break;
                    }
                }
                if (gi >= 0)
                {
                    // With value 12.5 and unit "mm" this writes "\"Width\" = 12.5mm". The format
                    // keeps up to six decimals, drops trailing zeros and always uses '.' as the
                    // decimal separator.
                    var expr = "\"" + name + "\" = " + value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + gunit;
                    mgr.set_Equation(gi, expr);
                    done.Add(new Dictionary<string, object> { { "name", name }, { "value", value }, { "unit", gunit }, { "kind", "variable" } });
                    continue;
                }
                // A name that matches no variable is looked up as a dimension and must resolve to
                // a Dimension, otherwise the call fails with a pointer to get_parameters.
                var dim = doc.Parameter(name) as SolidWorks.Interop.sldworks.Dimension
                          ?? throw new ToolException("Parameter '" + name + "' not found. Use get_parameters.");
                bool wasAngle = false;
                // If the type query throws, the dimension is treated as linear.
                try { wasAngle = ((SolidWorks.Interop.sldworks.IDimension)dim).GetType() == (int)SolidWorks.Interop.swconst.swDimensionParamType_e.swDimensionParamTypeDoubleAngular; } catch { }
                var unit = wasAngle ? "deg" : "mm";
                // The input is converted from mm to metres or from degrees to radians, and is
                // applied only in the active configuration.
                int rc = dim.SetSystemValue3(wasAngle ? U.Rad(value) : U.M(value),
                                             (int)SolidWorks.Interop.swconst.swSetValueInConfiguration_e.swSetValue_InThisConfiguration,
                                             null);
                // Any non-zero status is reported by its enum name and stops the batch.
                if (rc != 0) throw new ToolException(string.Format("SOLIDWORKS rejected {0} = {1} ({2}). It may be a driven dimension or set by an equation.", name, value, (SolidWorks.Interop.swconst.swSetValueReturnStatus_e)rc));
                done.Add(new Dictionary<string, object> { { "name", name }, { "value", value }, { "unit", unit }, { "kind", "dimension" } });
            }
            // Equations that depend on the changed values are re-evaluated before the rebuild. A
            // failure here is ignored.
            try { if (mgr != null) mgr.EvaluateAll(); } catch { }
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "changed", done } }));
        }
        public SetParameterTool() { }
    }
}
