/*
 * Creates a circular pattern by selecting an axis reference and the named features, then calling
 * FeatureCircularPattern5 on that selection. The axis is selected first into a fresh selection and
 * the features after it. Each is tagged with a number that tells the pattern command which role it
 * plays. The selection is cleared again afterwards, whether or not the feature was made.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class CircularPatternTool : SwTool
    {
        public override string Name { get { return "circular_pattern"; } }
        public override string Description { get { return "Circular pattern of features around an axis: axis name, linear edge id, or cylindrical face id (uses its axis). Equal spacing over total_angle_deg (default 360)."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "features", "axis", "count" },
                    ("features", S.Arr(S.Str("Feature name"), "Features to pattern.")),
                    ("axis", S.Str("Axis name, edge id or cylindrical face id.")),
                    ("count", S.Int("Total instances including the seed.")),
                    ("total_angle_deg", S.Num("Angle spanned by the pattern (default 360).")),
                    ("reverse", S.Bool("Reverse direction.")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            doc.ClearSelection2(true);
            // The axis is selected before the features so that the later feature selection joins
            // it instead of replacing it.
            Feat.SelectRef(ctx, doc, a.ReqStr("axis"), false, 1);
            Feat.SelectFeatures(doc, a, 4, true);

            // count defaults to 4 and total_angle_deg to 360, and count includes the seed, so
            // count 6 over 360 degrees places an instance every 60 degrees with the equal-spacing
            // flag set.
            var feature = doc.FeatureManager.FeatureCircularPattern5(
                a.Int("count", 4), U.Rad(a.Num("total_angle_deg", 360)),
                a.Bool("reverse", false), "", false,
                true, false, false, false, false,
                1, 0.0, "", false);

            doc.ClearSelection2(true);
            if (feature == null) throw new ToolException("Circular pattern failed. Check the axis entity (axis name, linear edge or cylindrical face).");
            return ToolResult.Data(Feat.Finish(doc, feature, a));
        }
    }
}
