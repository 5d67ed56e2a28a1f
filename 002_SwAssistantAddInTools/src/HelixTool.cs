/*
 * Creates a helix or spiral on a selected sketch. The sketch is selected, the defined_by string is
 * mapped to a helix definition mode, and the name of the current last feature is recorded before
 * InsertHelix runs. That call's result is not used, so the new feature is obtained afterwards
 * through Sel.New from the recorded name and a "Helix" label. The feature is then passed to
 * Feat.Finish.
 */
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class HelixTool : SwTool
    {
        public override string Name { get { return "helix"; } }
        public override string Description
        {
            get
            {
                return "Helix/spiral curve on a sketch containing one circle (springs, threads, coils, "
                    + "heaters). Sweep a profile along it afterwards (sweep with circular_diameter_mm "
                    + "for wire).";
            }
        }
        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "sketch", "defined_by" },
                    new S.Field("sketch", S.Str("Sketch with exactly one circle (the helix diameter).")),
                    new S.Field("defined_by", S.Str("Which two values define it.",
                        "pitch_revolutions", "height_revolutions", "height_pitch", "spiral")),
                    new S.Field("height_mm", S.Num("Height.")),
                    new S.Field("pitch_mm", S.Num("Pitch.")),
                    new S.Field("revolutions", S.Num("Revolutions.")),
                    new S.Field("clockwise", S.Bool("Clockwise (left-hand) instead of counter-clockwise.")),
                    new S.Field("reverse", S.Bool("Reverse direction.")),
                    new S.Field("start_angle_deg", S.Num("Start angle.")),
                    new S.Field("taper_deg", S.Num("Taper angle (conical spring).")),
                    new S.Field("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var m = ctx.Doc;
            Sel.Clear(m);
            Sel.Add(ctx, m, a.ReqStr("sketch"), 0);
            var dt = a.ReqStr("defined_by");
            // Any defined_by value other than the three tested ones falls through to pitch and
            // revolutions, including "pitch_revolutions" itself.
            var defined = dt == "height_revolutions" ? swHelixDefinedBy_e.swHelixDefinedBy_HeightRevolutions
                : dt == "height_pitch" ? swHelixDefinedBy_e.swHelixDefinedBy_HeightPitch
                : dt == "spiral" ? swHelixDefinedBy_e.swHelixDefinedBy_Spiral
                : swHelixDefinedBy_e.swHelixDefinedBy_PitchRevolutions;
            // This is read before insertion and is null whenever Feat.Last returns null.
            var prev = Feat.Last(m)?.Name;
            // Taper is switched on by the mere presence of taper_deg, so taper_deg=0 enables a
            // zero taper. Missing lengths and counts default to 0; for example, a
            // pitch_revolutions call without pitch_mm passes a pitch of 0.
            m.InsertHelix(a.Bool("reverse", false), a.Bool("clockwise", false),
                a.Has("taper_deg"), false, (int)defined,
                U.M(a.Num("height_mm", 0)), U.M(a.Num("pitch_mm", 0)),
                a.Num("revolutions", 0), U.Rad(a.Num("taper_deg", 0)),
                U.Rad(a.Num("start_angle_deg", 0)));
            Sel.Clear(m);
            return ToolResult.Data(Feat.Finish(m, Sel.New(m, prev, "Helix"), a, null));
        }
    }
}
