/*
 * Lays out the dimensions of the active drawing, one view at a time. Execute picks the visible
 * dimensions and groups them by view. It selects each group and hands it to the document's
 * AlignDimensions. In rules mode it then runs DimensionLayout.Arrange and PlaceOthers, refits view
 * families, and reads the layout flags. If overlap-like or crossing flags remain, it repeats that
 * sequence once. The result gives a report for each view and a count of entries still flagged.
 */
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingArrangeTool : SwTool
    {
        public override string Name { get { return "drawing_arrange"; } }
        public override string Description
        {
            get { return "Lay out dimensions by drafting rules (ISO 129): linear dimensions outside the view on the side of their feature, shortest nearest the view, 10 mm to the first line and 8 mm between lines, never crossing extension lines; other dimensions with SOLIDWORKS' auto-arrange. Run after placing dimensions; then drawing_check."; }
        }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None,
                S.P("view", S.Str("Only this view (default: all views).")),
                S.P("first_mm", S.Num("Distance from the view to the first dimension line (default 10).")),
                S.P("spacing_mm", S.Num("Spacing between dimension lines (default 8).")),
                S.P("mode", S.Str("rules (default) or solidworks (auto-arrange everything).", "rules", "solidworks"))); }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var d = Dwg.Active(ctx);
            var model = (ModelDoc2)d;
            // Any mode other than "solidworks", including a missing one, selects rules mode.
            bool rules = a.Str("mode", "rules") != "solidworks";
            // In rules mode the SolidWorks aligner only gets dimensions for which
            // DimensionLayout.Read returns null and which are not diameter or radial; in
            // solidworks mode every visible dimension goes to it.
            var anns = Layout.Annotations(d, false)
                .Where(x => x.Kind == "dimension" && !x.Hidden
                            && (!rules || (DimensionLayout.Read(x) == null && x.DimType != "diameter" && x.DimType != "radial")))
                .ToList();
            string view = a.Str("view", null);
            var report = new Dictionary<string, object>();
            // A view filter that matches no group adds nothing to the report here.
            foreach (var g in anns.GroupBy(x => x.View).Where(g => view == null || string.Equals(g.Key, view, StringComparison.OrdinalIgnoreCase)))
            {
                // Clearing first keeps the previous view's selection out of this AlignDimensions
                // call.
                model.ClearSelection2(true);
                // Only annotations whose Select3 returns true are counted, so a group with none
                // selected reports "failed" without aligning.
                int count = g.Count(x => x.A.Select3(true, null));
                bool rc = count > 0 && model.Extension.AlignDimensions(0,
                    U.M(a.Num("spacing_mm", 8.0)));
                report[g.Key] = rc ? (object)count : "failed";
            }
            model.ClearSelection2(true);
            // SolidWorks' aligner cannot honor our first/spacing rules; our own pass
            // bases the first line on the view geometry (first_mm past the outline) per view
            if (rules) report["rules"] = DimensionLayout.Arrange(d, view, a.Num("first_mm", 10.0), a.Num("spacing_mm", 8.0));
            // the views keep their own labels/callouts: push clear, fit the sheet, push clear again
            if (rules)
            {
                report["moved_clear"] = DimensionLayout.PlaceOthers(d);
                var fits = DimensionLayout.FitViewFamilies(d);
                // Fitting can move views, so items are pushed clear again only when
                // FitViewFamilies returned entries.
                if (fits.Count > 0) { report["view_families"] = fits; report["moved_clear_after_fit"] = DimensionLayout.PlaceOthers(d); }
            }
            model.GraphicsRedraw2();
            // the arranger can miss dimensions running alongside the outline or crossing extension lines;
            // settle again once (that pass also retries clearing off-view dimensions)
            var f = Layout.Flags(d, Layout.Annotations(d, false));
            // Crossing extension lines triggers the second pass below but is left out of
            // remaining_overlaps.
            bool Alignable(string fl) { return fl.StartsWith("overlaps") || fl.StartsWith("off_sheet") || fl.StartsWith("outside_border") || fl.StartsWith("crossed_by_lines"); }
            // The second pass runs at most once and only in rules mode.
            if (rules && f.Any(kv => kv.Value.Any(Alignable) || kv.Value.Any(fl => fl.StartsWith("crosses_extension_line"))))
            {
                var pass2 = new Dictionary<string, object>{["rules"] = DimensionLayout.Arrange(d, view, a.Num("first_mm", 10.0), a.Num("spacing_mm", 8.0)),
                    ["moved_clear"] = DimensionLayout.PlaceOthers(d)};
                var fits = DimensionLayout.FitViewFamilies(d);
                if (fits.Count > 0) { pass2["view_families"] = fits; pass2["moved_clear_after_fit"] = DimensionLayout.PlaceOthers(d); }
                report["second_pass"] = pass2;
                model.GraphicsRedraw2();
                // Flags are re-read so the returned count reflects the second pass.
                f = Layout.Flags(d, Layout.Annotations(d, false));
            }
            return ToolResult.Data(new Dictionary<string, object> {
                ["arranged_per_view"] = report,
                ["remaining_overlaps"] = f.Count(kv => kv.Value.Any(Alignable)),
            });
        }
    }
}
