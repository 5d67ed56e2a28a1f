/*
 * Inserts a multi-face draft feature. The neutral plane or face is selected with one selection
 * mark and each face to draft with another, so the draft call can tell the roles apart. The
 * propagation string and the angle are then mapped to the API's arguments. The selection is
 * cleared whether the draft succeeds or not.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DraftTool : SwTool
    {
        public override string Name { get { return "draft"; } }
        public override string Description
        {
            get
            {
                return "Draft faces for moulding/casting: neutral plane (plane name or planar face id) "
                    + "and the faces to draft by an angle in degrees. Check the result with the draft "
                    + "direction; flip=true reverses the pull direction.";
            }
        }
        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "neutral", "face_ids", "angle_deg" },
                    new S.Field("neutral", S.Str("Neutral plane name or planar face id.")),
                    new S.Field("face_ids", S.Arr(S.Str("Face id"), "Faces to draft.")),
                    new S.Field("angle_deg", S.Num("Draft angle.")),
                    new S.Field("flip", S.Bool("Reverse the pull direction.")),
                    new S.Field("propagate", S.Str("Face propagation (default none).",
                        "none", "tangent", "all_loops", "inner_loops", "outer_loops")),
                    new S.Field("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var m = ctx.Doc;
            Sel.Clear(m);
            // Selection order matters only through the mark: 1 tags the neutral reference and 2
            // tags every drafted face. The earlier Clear keeps stale selections out of either
            // role.
            Sel.Add(ctx, m, a.ReqStr("neutral"), 1);
            foreach (var fid in a.StrList("face_ids"))
                Sel.Add(ctx, m, fid, 2);
            var prop = a.Str("propagate", "none");
            // Unrecognised propagation values fall through to no propagation, the same as the
            // default "none", rather than raising an error.
            var ptype = prop == "tangent" ? swDraftFacePropagationType_e.swDraftFacePropagationType_Tangent
                : prop == "all_loops" ? swDraftFacePropagationType_e.swDraftFacePropagationType_AllLoop
                : prop == "inner_loops" ? swDraftFacePropagationType_e.swDraftFacePropagationType_InnerLoop
                : prop == "outer_loops" ? swDraftFacePropagationType_e.swDraftFacePropagationType_OuterLoop
                : swDraftFacePropagationType_e.swDraftFacePropagationType_None;
            // The angle goes through U.Rad and flip reverses the pull direction. The remaining
            // flags are fixed.
            var feat = m.FeatureManager.InsertMultiFaceDraft(
                U.Rad(a.ReqNum("angle_deg")), a.Bool("flip", false), false,
                (int)ptype, false, false);
            // The selection is cleared before the null check, so a failed draft also leaves
            // nothing selected.
            Sel.Clear(m);
            if (feat == null)
                throw new ToolException(
                    "Draft failed. The neutral plane must intersect or bound the drafted faces.");
            return ToolResult.Data(Feat.Finish(m, feat, a, null));
        }
    }
}
