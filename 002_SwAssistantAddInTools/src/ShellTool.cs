/*
 * Hollows the part with a uniform wall, opening the faces resolved by Feat.Faces.
 * InsertFeatureShell returns nothing, so Execute detects success by reading the last feature
 * before and after the call. It treats a null or unchanged last feature as failure.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class ShellTool : SwTool
    {
        public override string Name { get { return "shell"; } }
        public override string Description { get { return "Hollow the part with a uniform wall thickness, removing the given faces (open faces) - by id (face_ids) or picked by geometry with the 'faces' selector (no ids needed, e.g. the top face)."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "thickness_mm" },
                    ("thickness_mm", S.Num("Wall thickness.")),
                    ("face_ids", S.Arr(S.Str("Face id"), "Faces to remove (leave empty for a closed hollow body).")),
                    Feat.FaceSelector,
                    ("outward", S.Bool("Add thickness outward.")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            doc.ClearSelection2(true);
            var faces = Feat.Faces(ctx, doc, a, false);
            var selMgr = (SelectionMgr)doc.SelectionManager;
            // Every face carries mark 1 and only the first starts a new selection; an empty list
            // selects nothing, which leaves a closed hollow body.
            for (int i = 0; i < faces.Count; i++)
            {
                var data = selMgr.CreateSelectData();
                data.Mark = 1;
                ((Entity)faces[i]).Select4(i > 0, data);
            }
            // before may be null in a part with no features; then only a null feature after the
            // call counts as failure.
            var before = Feat.Last(doc);
            doc.InsertFeatureShell(U.M(a.ReqNum("thickness_mm")), a.Bool("outward", false));
            var feature = Feat.Last(doc);
            // Matching names mean the shell added no feature, for example when the thickness is
            // rejected, so the last feature is still the one from before.
            if (feature == null || feature.Name == before?.Name) throw new ToolException("Shell failed. The thickness may exceed the minimum radius of curvature.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
