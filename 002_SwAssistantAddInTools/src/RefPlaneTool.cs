/*
 * Adds an offset reference plane. Planes.SelectTarget selects the base from either the plane or
 * the face_id argument, then InsertRefPlane builds a distance-constrained plane from that
 * selection. The returned object is cast to Feature for Feat.Finish.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class RefPlaneTool : SwTool
    {
        public override string Name { get { return "create_plane"; } }
        public override string Description { get { return "Create a reference plane offset from a plane (front/top/right/name) or planar face. Useful for sketches at a height or mid-planes."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "offset_mm" },
                    ("plane", S.Str("Reference plane.")),
                    ("face_id", S.Str("Or a planar face id.")),
                    ("offset_mm", S.Num("Offset distance.")),
                    ("flip", S.Bool("Offset to the other side.")),
                    ("name", S.Str("Name for the new plane.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            Planes.SelectTarget(ctx, doc, a, "plane", "face_id");
            const int DistanceValue = 8;
            const int Flip = 256;
            // The distance constraint is always set and the flip bit is added on request, so
            // flip=true yields 8 | 256 = 264.
            int options = DistanceValue | (a.Bool("flip", false) ? Flip : 0);
            // Only the first constraint and its offset are given; the remaining zeros leave the
            // second and third references unused.
            object result = doc.FeatureManager.InsertRefPlane(options, U.M(a.ReqNum("offset_mm")), 0, 0, 0, 0);
            if (result == null) throw new ToolException("Plane creation failed.");
            return ToolResult.Data(Feat.Finish(doc, (Feature)result, a));
        }
    }
}
