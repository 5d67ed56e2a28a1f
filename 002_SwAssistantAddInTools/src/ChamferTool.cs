/*
 * Builds a chamfer on edges gathered by Feat.Edges, either equal-distance or angle-distance
 * depending on whether angle_deg is present. Execute resolves the edges first, clears the current
 * selection and selects each edge in turn. It then calls InsertFeatureChamfer on that selection
 * and passes the result to Feat.Finish.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class ChamferTool : SwTool
    {
        public override string Name { get { return "chamfer"; } }
        public override string Description { get { return "Chamfer edges: by id (edge_ids), all edges of faces (face_ids / 'faces' selector), or picked by geometry with the 'edges' selector (no ids needed). Equal-distance by default, or distance+angle."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "distance_mm" },
                    ("distance_mm", S.Num("Chamfer distance.")),
                    ("angle_deg", S.Num("If set: angle-distance chamfer with this angle (default 45° equal distance).")),
                    ("edge_ids", S.Arr(S.Str("Edge id"), "Edges.")),
                    ("face_ids", S.Arr(S.Str("Face id"), "Faces whose edges get chamfered.")),
                    Feat.EdgeSelector, Feat.FaceSelector,
                    ("flip", S.Bool("Flip the distance/angle direction.")),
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
            // The first Select4 replaces any selection (append false) and every later one adds to
            // it, so the chamfer acts on exactly the resolved edges.
            foreach (var e in edges) { ((Entity)e).Select4(append, selMgr.CreateSelectData()); append = true; }

            double d = U.M(a.ReqNum("distance_mm"));
            bool useAngle = a.Has("angle_deg");
            // Bit 4 is always set and bit 1 is added only when flip is true, e.g. flip=true gives
            // 5 and the default gives 4.
            int options = 4 | (a.Bool("flip", false) ? 1 : 0);
            // Type 4 gives an equal-distance chamfer, where the angle argument has no effect;
            // type 1 uses the angle and distance.
            int type = useAngle ? 1 : 4;

            // The same distance goes into both distance slots; the angle defaults to 45 degrees
            // when angle_deg is absent, which only matters for type 1.
            var feature = doc.FeatureManager.InsertFeatureChamfer(options, type, d, U.Rad(a.Num("angle_deg", 45)), d, 0, 0, 0);
            if (feature == null) throw new ToolException("Chamfer failed.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
