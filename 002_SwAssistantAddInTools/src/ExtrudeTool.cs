using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SwAssistant.AddIn;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    sealed class ExtrudeTool : SwTool
    {
        public override string Name { get { return "extrude"; } }
        public override string Description
        {
            get { return "Extrude a closed sketch into a boss (add material) or a cut (remove material). Depth in mm. If a cut removes nothing or fails, retry with reverse=true. Returns the new feature and its dimension names."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "sketch" },
                    ("sketch", S.Str("Sketch name.")),
                    ("cut", S.Bool("true = cut-extrude (remove material). Default false.")),
                    ("end_condition", S.Str("Direction 1 end condition (default blind).",
                        new[] { "blind", "through_all", "through_all_both", "up_to_next", "mid_plane" })),
                    ("depth_mm", S.Num("Depth for blind / total depth for mid_plane.")),
                    ("depth2_mm", S.Num("Optional second-direction blind depth.")),
                    ("end_condition2", S.Str("Direction 2 end condition.", new[] { "blind", "through_all", "up_to_next" })),
                    ("reverse", S.Bool("Flip extrude direction.")),
                    ("draft_deg", S.Num("Draft angle in degrees (optional).")),
                    ("draft_outward", S.Bool("Draft outward instead of inward.")),
                    ("merge", S.Bool("Boss: merge with existing bodies (default true).")),
                    ("flip_side", S.Bool("Cut: flip side to cut (remove material outside the profile).")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            Feature f = Feat.Extrude(doc, a.ReqStr("sketch"), a.Bool("cut", false), a);
            // Only a cut is retried, since a boss that fails is not a direction problem. A
            // through_all_both cut already runs both ways, so flipping it cannot help.
            if (f == null && a.Bool("cut", false) && !a.Str("end_condition", "blind").StartsWith("through_all_both"))
            {
                // Most often the cut went the other way and cut nothing.
                var again = new Args(new Dictionary<string, object>(a.Raw) { ["reverse"] = !a.Bool("reverse", false) });
                f = Feat.Extrude(doc, a.ReqStr("sketch"), true, again);
                if (f != null)
                {
                    bool other = again.Bool("reverse", false);
                    // Finish gets the retried arguments, so the rename and the reported direction
                    // match what was built. The note tells the caller which reverse value worked.
                    return ToolResult.Data(Feat.Finish(doc, f, again, new Dictionary<string, object>
                    {
                        ["note"] = $"The cut missed the body in the requested direction - cut with reverse={other.ToString().ToLowerInvariant()} instead.",
                    }));
                }
            }
            // Reached when the first attempt failed and the retry also failed or was not tried.
            if (f == null)
                throw new ToolException(a.Bool("cut", false)
                    ? "Cut failed. The profile may be open, or the cut direction misses the body - try reverse=true or end_condition='through_all_both'."
                    : "Extrude failed. Check that the sketch contains closed, non-overlapping profiles.");
            return ToolResult.Data(Feat.Finish(doc, f, a));
        }
    }
}
