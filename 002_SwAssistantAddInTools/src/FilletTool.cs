/*
 * Applies a constant-radius fillet to edges resolved by Feat.Edges. Execute clears the selection,
 * selects each edge with mark 1, builds the fillet with FeatureFillet3 and clears the selection
 * before checking the result.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class FilletTool : SwTool
    {
        public override string Name { get { return "fillet"; } }
        public override string Description { get { return "Constant-radius fillet on edges: by id (edge_ids), all edges of faces (face_ids / 'faces' selector), or picked by geometry with the 'edges' selector - no ids needed, e.g. the corner edges of a plate. Radius in mm."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "radius_mm" },
                    ("radius_mm", S.Num("Fillet radius.")),
                    ("edge_ids", S.Arr(S.Str("Edge id"), "Edges.")),
                    ("face_ids", S.Arr(S.Str("Face id"), "Faces whose edges get filleted.")),
                    Feat.EdgeSelector, Feat.FaceSelector,
                    ("tangent_propagation", S.Bool("Propagate along tangent edges (default true).")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var edges = Feat.Edges(ctx, doc, a);
            doc.ClearSelection2(true);
            var selMgr = (SelectionMgr)doc.SelectionManager;
            bool append = false;
            foreach (var e in edges)
            {
                var data = selMgr.CreateSelectData();
                // Each edge carries mark 1; the first Select4 call starts a new selection and
                // later ones append to it.
                data.Mark = 1;
                ((Entity)e).Select4(append, data);
                append = true;
            }
            // Bit 2 is always set and bit 1 follows tangent_propagation, which defaults to true,
            // so the default is 3 and false gives 2.
            int options = 2 | (a.Bool("tangent_propagation", true) ? 1 : 0);
            // The as-cast turns a return value of any other type into null, which the check below
            // reports the same way as a rejected fillet.
            var feature = doc.FeatureManager.FeatureFillet3(options, U.M(a.ReqNum("radius_mm")), 0, 0, 0, 0, 0, null, null, null, null, null, null, null) as Feature;
            // Clearing before the null check leaves no edges selected even when the method then
            // throws.
            doc.ClearSelection2(true);
            if (feature == null) throw new ToolException("Fillet failed. The radius may be too large for the adjacent faces.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
