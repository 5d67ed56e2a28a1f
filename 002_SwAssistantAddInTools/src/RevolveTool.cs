/*
 * Revolves a named sketch into a boss or a cut. The sketch is found with Tree.Find, selected on
 * its own, and FeatureRevolve2 builds the feature from that selection. The same call covers both
 * cases, with the cut argument choosing between them. The end condition is one-direction unless
 * mid_plane is set.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class RevolveTool : SwTool
    {
        public override string Name { get { return "revolve"; } }
        public override string Description { get { return "Revolve a closed sketch profile around the sketch's centerline (boss or cut). Angle in degrees (default 360)."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "sketch" },
                    ("sketch", S.Str("Sketch name containing a closed profile and one centerline.")),
                    ("angle_deg", S.Num("Revolve angle (default 360).")),
                    ("cut", S.Bool("true = cut-revolve.")),
                    ("reverse", S.Bool("Reverse direction.")),
                    ("mid_plane", S.Bool("Revolve symmetrically about the sketch plane.")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            doc.ClearSelection2(true);
            // Select2 with append false replaces any existing selection, so the revolve sees only
            // this sketch; a false return stops before any feature is attempted.
            if (!Tree.Find(doc, a.ReqStr("sketch")).Select2(false, 0)) throw new ToolException("Could not select the sketch.");

            // angle_deg defaults to 360, a full revolution.
            double angle = U.Rad(a.Num("angle_deg", 360));
            int direction = a.Bool("mid_plane", false) ? 6 : 0;     // 6 = mid plane

            // The leading flags ask for a single-direction, solid, non-thin revolve, with cut and
            // reverse taken from the arguments. The second direction's type and angle stay 0, and
            // the final three flags turn on merge, feature scope and auto-select.
            var feature = doc.FeatureManager.FeatureRevolve2(
                true, true, false, a.Bool("cut", false),
                a.Bool("reverse", false), false,
                direction, 0,
                angle, 0, false, false,
                0, 0, 0, 0, 0,
                true, true, true);

            if (feature == null) throw new ToolException("Revolve failed. The sketch needs a closed profile on one side of exactly one centerline.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
