/*
 * Performs a Boolean combine on solid bodies of a part document. Execute checks that the document
 * is a part and gathers its solid bodies once. It then resolves the main and tool body names
 * against that list, maps the operation string to a combine type and inserts the feature with the
 * selection cleared. A null feature becomes a ToolException; otherwise the feature goes to
 * Feat.Finish.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class CombineBodiesTool : SwTool
    {
        public override string Name { get { return "combine_bodies"; } }
        public override string Description
        {
            get
            {
                return "Multibody parts: add, subtract or intersect solid bodies (by body name from "
                    + "get_geometry_summary).";
            }
        }
        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "operation", "main_body", "tool_bodies" },
                    new S.Field("operation", S.Str("Boolean operation.", "add", "subtract", "common")),
                    new S.Field("main_body", S.Str("Main body name.")),
                    new S.Field("tool_bodies", S.Arr(S.Str("Body name"), "Bodies to add/subtract/intersect.")),
                    new S.Field("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var m = ctx.Doc;
            var pd = m as PartDoc;
            if (pd == null) throw new ToolException("Combine works in parts.");
            // A null result from GetBodies2 becomes an empty list. A part with no solid bodies
            // then fails at name lookup with an empty body list rather than with a null reference.
            var bodies = (pd.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                .OfType<Body2>().ToList();
            Func<string, Body2> byName = n =>
            {
                // Matching ignores case and takes the first body with that name. An unknown name
                // throws, and the message lists every available body name.
                var b = bodies.FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
                if (b == null)
                    throw new ToolException("Body '" + n + "' not found. Bodies: " +
                        string.Join(", ", bodies.Select(x => x.Name)));
                return b;
            };
            // Only "subtract" and "common" are tested. Any other value, including a misspelling,
            // falls through to add.
            int op = a.ReqStr("operation") == "subtract"
                ? (int)swBodyOperationType_e.SWBODYCUT
                : a.ReqStr("operation") == "common"
                    ? (int)swBodyOperationType_e.SWBODYINTERSECT
                    : (int)swBodyOperationType_e.SWBODYADD;
            Sel.Clear(m);
            var feat = m.FeatureManager.InsertCombineFeature(op, byName(a.ReqStr("main_body")),
                a.StrList("tool_bodies").Select(byName).Cast<object>().ToArray());
            if (feat == null)
                throw new ToolException("Combine failed (bodies must touch/overlap for add/common).");
            return ToolResult.Data(Feat.Finish(m, feat, a, null));
        }
    }
}
