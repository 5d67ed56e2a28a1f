/*
 * Arranges the dimensions of the active drawing and reports what happened. Visible dimensions are
 * grouped by view, selected and passed to the API's auto-arrange; in rules mode only those that
 * DimensionLayout.Read returns null for go this way. In rules mode, the DimensionLayout passes
 * then arrange the remaining dimensions, place other annotations and fit view families. The result
 * holds per-view counts, the rule-pass results and the number of annotations still flagged as
 * overlapping.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingArrangeTool : SwTool
    {
        public override string Name { get { return "drawing_arrange"; } }

        public override string Description
        {
            get
            {
                return "Lay out dimensions by drafting rules (ISO 129): linear dimensions outside the view on the side of their feature, shortest nearest the view, 10 mm to the first line and 8 mm between lines, never crossing extension lines; other dimensions with SOLIDWORKS' auto-arrange. Run after placing dimensions; then drawing_check.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("view", (object)S.Str("Only this view (default: all views).")),
                    ("first_mm", (object)S.Num("Distance from the view to the first dimension line (default 10).")),
                    ("spacing_mm", (object)S.Num("Spacing between dimension lines (default 8).")),
                    ("mode", (object)S.Str("rules (default) or solidworks (auto-arrange everything).", "rules", "solidworks")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc doc = Dwg.Active(ctx);
            ModelDoc2 model = (ModelDoc2)doc;
            // Any mode other than exactly "solidworks" selects rules mode, so a misspelled mode
            // still runs the rule passes.
            bool rules = a.Str("mode", "rules") != "solidworks";
            List<Layout.Ann> all = Layout.Annotations(doc);
            // In solidworks mode every visible dimension goes to auto-arrange.
            var dims = all.Where(x => x.Kind == "dimension" && !x.Hidden
                && (!rules || DimensionLayout.Read(x) == null)).ToList();
            string view = a.Str("view", null);

            var per = new Dictionary<string, object>();
            foreach (var g in dims.GroupBy(x => x.View).Where(g => view == null || string.Equals(g.Key, view, System.StringComparison.OrdinalIgnoreCase)))
            {
                // Clearing first keeps the previous group's selection out of this view's
                // auto-arrange.
                model.ClearSelection2(true);
                // Select3 appends to the selection, and n counts only the selections that
                // succeeded; when n is zero, AlignDimensions is skipped and the view records
                // "failed".
                int n = g.Count(x => x.A.Select3(true, null));
                bool ok = n > 0 && model.Extension.AlignDimensions(
                    (int)swAlignDimensionType_e.swAlignDimensionType_AutoArrange, U.M(a.Num("spacing_mm", 8)));
                per[g.Key] = ok ? (object)n : "failed";
            }
            model.ClearSelection2(true);
            if (rules) per["rules"] = DimensionLayout.Arrange(doc, view,
                a.Num("first_mm", 10), a.Num("spacing_mm", 8));

            if (rules)
            {
                per["moved_clear"] = DimensionLayout.PlaceOthers(doc);
                var fitted = DimensionLayout.FitViewFamilies(doc);
                if (fitted.Count > 0)
                {
                    per["view_families"] = fitted;
                    // PlaceOthers runs a second time only when at least one view family was
                    // fitted, and its result is kept under a separate key.
                    per["moved_clear_after_fit"] = DimensionLayout.PlaceOthers(doc);
                }
            }
            model.GraphicsRedraw2();
            // The annotations are read again here so that the overlap count reflects the final
            // layout, not the starting one.
            var remain = Layout.Flags(doc, Layout.Annotations(doc));
            return ToolResult.Data(new Dictionary<string, object> {
                ["arranged_per_view"] = per,
                ["remaining_overlaps"] = remain.Count(kv => kv.Value.Any(f => f.StartsWith("overlaps")))
            });
        }
    }
}
