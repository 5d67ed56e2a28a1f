/*
 * Changes existing model dimensions: each requested change is looked up by name on the active
 * document, converted to SI units and set in the active configuration. One rebuild runs after all
 * changes are set, and the result lists the changed values. A missing dimension or a rejected
 * value throws at that change, so values set before it stay set and no rebuild runs.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class SetDimensionTool : SwTool
    {
        public override string Name { get { return "set_dimension"; } }
        public override string Description
        {
            get { return "Change one or more existing dimension values (names from get_dimensions, e.g. 'D1@Sketch1'), then rebuild. All changes are one undo step."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "changes" }, new (string, object)[] {
                    ("changes", S.Arr(S.Obj(new[] { "name", "value" }, new (string, object)[] {
                        ("name", S.Str("Dimension name, e.g. 'D1@Boss-Extrude1'.")),
                        ("value", S.Num("New value.")),
                        ("unit", S.Str("Unit of value. Default mm; use deg for angles.", new[] { "mm", "in", "deg" })) }), "Dimension changes."))
                });
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var done = new List<object>();
            // An empty list is rejected before any dimension is touched.
            if (a.Objects("changes").Count == 0) throw new ToolException("Provide at least one dimension change.");
            foreach (var ch in a.Objects("changes"))
            {
                var name = ch.ReqStr("name");
                var obj = doc.Parameter(name) as Dimension;
                if (obj == null) throw new ToolException("Dimension '" + name + "' not found. Use get_dimensions.");
                var unit = ch.Str("unit", "mm");
                var value = ch.ReqNum("value");
                // Any unit other than "deg" or "in", including an unknown one, is treated as mm;
                // for example, 2 in becomes 0.0508 m.
                var siValue = unit == "deg" ? U.Rad(value) : unit == "in" ? value * 0.0254 : U.M(value);
                // The value is applied only to the configuration that is currently active.
                int res = obj.SetSystemValue3(siValue, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
                if (res != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                    throw new ToolException($"SOLIDWORKS rejected {name} = {value} {unit} ({(swSetValueReturnStatus_e)res}). It may be a driven or reference dimension.");
                // Records the value and unit as the caller gave them, not the SI value.
                done.Add(new Dictionary<string, object> { { "name", name }, { "value", value }, { "unit", unit } });
            }
            // The changed list is passed in, so the rebuild report is added to the same result
            // dictionary.
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "changed", done } }));
        }
    }
}
