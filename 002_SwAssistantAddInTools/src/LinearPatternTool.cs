/*
 * Creates a linear pattern in one or two directions. It selects the direction references and the
 * features, then calls FeatureLinearPattern5 with counts and spacings taken from the arguments.
 * Whether a second direction is used is decided once, from the presence of direction2, and that
 * flag drives both the extra selection and the second-direction values. The selection is cleared
 * before building and again afterwards.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class LinearPatternTool : SwTool
    {
        public override string Name { get { return "linear_pattern"; } }
        public override string Description { get { return "Linear pattern of features along one or two directions. A direction is a linear edge id, an axis name, or a plane name (its normal). Spacing in mm."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "features", "direction1", "count1", "spacing1_mm" },
                    ("features", S.Arr(S.Str("Feature name"), "Features to pattern.")),
                    ("direction1", S.Str("Edge id / axis / plane.")),
                    ("count1", S.Int("Total instances in direction 1 (including the seed).")),
                    ("spacing1_mm", S.Num("Spacing in direction 1.")),
                    ("reverse1", S.Bool("Reverse direction 1.")),
                    ("direction2", S.Str("Optional second direction.")),
                    ("count2", S.Int("Instances in direction 2.")),
                    ("spacing2_mm", S.Num("Spacing in direction 2.")),
                    ("reverse2", S.Bool("Reverse direction 2.")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            doc.ClearSelection2(true);
            // Only the key's presence counts, so a direction2 key switches on the second direction
            // even if its value then fails ReqStr.
            bool two = a.Has("direction2");
            Feat.SelectRef(ctx, doc, a.ReqStr("direction1"), false, 1);
            // The second direction is appended with number 2, keeping it distinct from direction
            // 1, which was selected with 1.
            if (two) Feat.SelectRef(ctx, doc, a.ReqStr("direction2"), true, 2);
            // Features are appended last with number 4, after both direction references are in the
            // selection.
            Feat.SelectFeatures(doc, a, 4, true);

            // Without a second direction, count2 is 1 and spacing 0, so nothing repeats that way.
            // With one, count2 defaults to 2 and spacing2_mm to 10; for example, count1=3 with
            // count2 absent gives a 3 by 2 grid.
            var feature = doc.FeatureManager.FeatureLinearPattern5(
                a.Int("count1", 2), U.M(a.ReqNum("spacing1_mm")),
                two ? a.Int("count2", 2) : 1, two ? U.M(a.Num("spacing2_mm", 10)) : 0,
                a.Bool("reverse1", false), a.Bool("reverse2", false),
                "", "", false, false, false,
                false, false, false, false, false, false, false,
                0, 0, false, false);

            doc.ClearSelection2(true);
            if (feature == null) throw new ToolException("Linear pattern failed. Check the direction entity (try reverse1=true) and that instances stay on the body.");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
