/*
 * Rearranges annotations on a SolidWorks drawing sheet and reports what changed. Read turns a
 * linear dimension's display-data segments into a Geo (its span along the run, the dimension line
 * position, and the far end of its extension lines). Arrange, Flag and StaysPut all build on Read:
 * Arrange stacks dimensions in rows outside each view, Flag checks them for crossings, and
 * StaysPut tells PlaceOthers which annotations to leave alone and treat as obstacles.
 * FitViewFamilies shifts root views with their projected and section children back inside the
 * border. MergeRepeatedRadii and MergeDuplicateFrames delete repeats through the document
 * selection, and Arrange, FitViewFamilies and PlaceOthers finish with a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Tidies a drawing sheet: stacks linear dimensions outside their views, moves loose
    /// annotations clear of views, merges repeated radii and duplicate feature control frames, and
    /// flags dimensions that cross one another.</summary>
    internal static class DimensionLayout
    {
        /// <summary>
        /// Only the three linear dimension types pass this test, so Read, Arrange and StaysPut
        /// ignore every other kind of annotation.
        /// </summary>
        private static bool IsLinear(Layout.Ann a)
        {
            return a.Kind == "dimension" && (a.DimType == "linear" || a.DimType == "horlinear" || a.DimType == "vertlinear");
        }

        /// <summary>
        /// Geometry of one linear dimension in sheet coordinates. For a horizontal dimension, A and
        /// B are x values and Line and Feature are y values; for a vertical one the axes swap.
        /// Extensions and DimLines keep the raw segments as {x0, y0, x1, y1}, and Flag tests them
        /// against each other.
        /// </summary>
        internal sealed class Geo
        {
            public Layout.Ann Ann;
            public bool Horizontal;           // the span is horizontal → the line to leave is above/below
            public double A, B;               // span (lo, hi) along the run direction, metres
            public double Line;               // the dimension (witness) line, metres
            public double Feature;            // the end of the extension lines farthest from the line
            public double Len { get { return B - A; } }
            public List<double[]> Extensions = new List<double[]>();
            public List<double[]> DimLines = new List<double[]>();
        }

        /// <summary>Read a linear dimension's true span and the side it measures from.</summary>
        internal static Geo Read(Layout.Ann a)
        {
            if (!IsLinear(a)) return null;
            // H accepts a segment whose y values agree within 1e-6 while its x values differ, and
            // V accepts the reverse. Diagonal or zero-length segments fall into neither list and
            // are ignored.
            Func<double[], bool> H = delegate(double[] l) { return Math.Abs(l[3] - l[1]) < 1e-6 && Math.Abs(l[2] - l[0]) > 1e-6; };
            Func<double[], bool> V = delegate(double[] l) { return Math.Abs(l[2] - l[0]) < 1e-6 && Math.Abs(l[3] - l[1]) > 1e-6; };
            Func<double[], double> Len = delegate(double[] l) { return Math.Sqrt((l[2] - l[0]) * (l[2] - l[0]) + (l[3] - l[1]) * (l[3] - l[1])); };

            var lines = new List<double[]>();
            try
            {
                var dd = a.A.GetDisplayData() as DisplayData;
                if (dd == null) return null;
                // Each display line is turned into {x0, y0, x1, y1}. A line of six or more values
                // is read as two three-value points and keeps the first two of each, a four-value
                // line is taken as it is, and shorter ones are skipped. Any exception makes the
                // whole dimension unreadable.
                for (int i = 0; i < dd.GetLineCount(); i++)
                {
                    var l = U.Arr(dd.GetLineAtIndex(i));
                    if (l == null || l.Length < 4) continue;
                    lines.Add(l.Length >= 6 ? new[] { l[0], l[1], l[3], l[4] } : new[] { l[0], l[1], l[2], l[3] });
                }
            }
            catch { return null; }

            // Both lists are sorted longest first, so dim[0] and ext[0] are the longest segments
            // of their direction; the branches below take one of them as the dimension line.
            var dim = lines.Where(H).OrderByDescending(Len).ToList();
            var ext = lines.Where(V).OrderByDescending(Len).ToList();
            // A text angle of about ±90° marks a dimension that runs vertically.
            double txt = 0;
            // The display data is fetched a second time just for the text angle. A failure leaves
            // txt at 0, and the dimension is then treated as not vertical.
            try { var dd = a.A.GetDisplayData() as DisplayData; if (dd != null && dd.GetTextCount() > 0) txt = dd.GetTextAngleAtIndex(0); } catch { }
            bool vert = Math.Abs(Math.Abs(txt) - Math.PI / 2) < 0.1;
            var g = new Geo { Ann = a };
            // Horizontal branch: it needs two vertical extension lines and one horizontal line,
            // with the text not near ±90°. Example: extension lines at x=0.01 (y 0.02..0.08) and
            // x=0.05 (y 0.03..0.08), with the dimension line at y=0.075. That gives A=0.01,
            // B=0.05, Len=0.04 and Line=0.075. The far ends are 0.02 and 0.03, and the one
            // farthest from 0.075, which is 0.02, becomes Feature.
            if (!vert && ext.Count >= 2 && dim.Count >= 1)
            {
                g.Horizontal = true; g.Extensions = ext; g.DimLines = dim;
                g.A = ext.Min(delegate(double[] l) { return l[0]; });
                g.B = ext.Max(delegate(double[] l) { return l[0]; });
                g.Line = dim[0][1];
                g.Feature = ext.Select(delegate(double[] l) { return Math.Abs(l[1] - g.Line) > Math.Abs(l[3] - g.Line) ? l[1] : l[3]; })
                               .OrderBy(delegate(double y) { return Math.Abs(y - g.Line); }).Last();
            }
            else if (dim.Count >= 2 && ext.Count >= 1 && (vert || ext.Count < 2))
            {
                // Vertical branch: the roles swap, so horizontal segments become the extension
                // lines and the longest vertical one is the dimension line. It is taken when the
                // text is vertical or fewer than two vertical segments exist, and it still needs
                // at least two horizontal segments and one vertical segment.
                g.Horizontal = false; g.Extensions = dim; g.DimLines = ext;
                g.A = dim.Min(delegate(double[] l) { return l[1]; });
                g.B = dim.Max(delegate(double[] l) { return l[1]; });
                g.Line = ext[0][0];
                g.Feature = dim.Select(delegate(double[] l) { return Math.Abs(l[0] - g.Line) > Math.Abs(l[2] - g.Line) ? l[0] : l[2]; })
                               .OrderBy(delegate(double x) { return Math.Abs(x - g.Line); }).Last();
            }
            else return null;
            // A span of 1e-6 or less, such as two extension lines at the same coordinate, gives
            // null, so callers never receive a zero-length Geo.
            return g.B - g.A > 1e-6 ? g : null;
        }

        /// <summary>Stack every linear dimension outside its view, on the side nearer the feature it
        /// measures, shortest first; dimensions that overlap along the run go one row further out. When a
        /// side has too few rows before it reaches another view or the border, its longest dimensions go
        /// to the opposite side if that side has room. Returns, per view, how many moved and the rows each
        /// side took.</summary>
        public static Dictionary<string, object> Arrange(DrawingDoc drw, string onlyView = null, double firstMm = 10, double stepMm = 8)
        {
            // first, step and gap are derived from millimetre inputs through U.M and compared
            // directly with outline and Geo coordinates. gap is the clearance two spans must keep
            // to share a row.
            double first = U.M(firstMm), step = U.M(stepMm), gap = U.M(2.0);
            var result = new Dictionary<string, object>();
            // Outlines are keyed by view name, so ToDictionary throws if two views share a name.
            // Views whose outline is null are kept with a null value and skipped per group below.
            var outlines = Dwg.Views(drw).ToDictionary(delegate(View v) { return v.GetName2(); }, delegate(View v) { return Layout.Outline(v); });
            var anns = Layout.Annotations(drw).Where(delegate(Layout.Ann a) { return !a.Hidden && IsLinear(a); }).ToList();

            foreach (var group in anns.GroupBy(delegate(Layout.Ann a) { return a.View; }))
            {
                // The onlyView filter compares names ignoring case, and groups whose view has no
                // outline are skipped without an entry in the result.
                if (onlyView != null && !string.Equals(group.Key, onlyView, StringComparison.OrdinalIgnoreCase)) continue;
                double[] o;
                if (!outlines.TryGetValue(group.Key, out o) || o == null) continue;
                // Dimensions that Read rejects are neither moved nor counted.
                var geos = group.Select(Read).Where(delegate(Geo d) { return d != null; }).ToList();
                int moved = 0;
                var rowsByGroup = new Dictionary<string, object>();
                var border = Layout.Border(Layout.SheetSize(drw));
                // Outlines of the other views: a dimension stepped outward must not run into them.
                var others = outlines.Where(delegate(KeyValuePair<string, double[]> kv) { return kv.Key != group.Key && kv.Value != null; })
                                     .Select(delegate(KeyValuePair<string, double[]> kv) { return kv.Value; }).ToList();

                // Horizontal dimensions are stacked above and below the view, vertical ones right
                // and left. lo and hi are the outline's edges across the run direction: y for
                // horizontal, x for vertical.
                foreach (bool horizontal in new[] { true, false })
                {
                    double lo = horizontal ? o[1] : o[0], hi = horizontal ? o[3] : o[2];
                    // Side choice: +1 (above or right) when Feature lies nearer hi than lo,
                    // otherwise -1, so a tie goes to -1. Example: lo=0.10, hi=0.20 and
                    // Feature=0.17 give 0.07 > 0.03, so the side is +1.
                    var side = geos.Where(delegate(Geo d) { return d.Horizontal == horizontal; })
                                   .ToLookup(delegate(Geo d) { return d.Feature - lo > hi - d.Feature ? 1 : -1; });
                    // Both sides get a list even when empty, so rows[s] and rows[-s] can be
                    // indexed without checks.
                    var rows = new Dictionary<int, List<Geo>> { { 1, side[1].ToList() }, { -1, side[-1].ToList() } };

                    foreach (int s in new[] { 1, -1 })
                    {
                        // limit is how many rows fit on side s before another view or the border.
                        int limit = Rows(Room(horizontal, s), first, step);
                        var order = rows[s].OrderBy(delegate(Geo d) { return d.Len; }).ToList();
                        // While side s needs more rows than fit and the opposite side can still
                        // hold more rows than it currently needs, the longest remaining dimension
                        // crosses over. The loop stops when s fits, its list empties, or the other
                        // side fills. The -1 pass sees the lists as the +1 pass left them.
                        while (order.Count > 0 && RowsNeeded(order, gap) > limit && Rows(Room(horizontal, -s), first, step) > RowsNeeded(rows[-s], gap))
                        {
                            var last = order.Last();
                            order.Remove(last);
                            rows[s].Remove(last);
                            rows[-s].Add(last);
                        }
                    }

                    foreach (int s in new[] { 1, -1 })
                    {
                        // Placement packs shortest first. Each dimension goes into the lowest row
                        // where nothing already there comes within gap of its span, and rows are
                        // numbered from the view outward.
                        var stack = rows[s].OrderBy(delegate(Geo d) { return d.Len; }).ToList();
                        var placed = new List<List<Geo>>();
                        foreach (var d in stack)
                        {
                            int row = 0;
                            while (row < placed.Count && placed[row].Any(delegate(Geo x) { return x.A - gap < d.B && d.A < x.B + gap; })) row++;
                            if (row == placed.Count) placed.Add(new List<Geo>());
                            placed[row].Add(d);
                            // The row line is the outline edge on that side plus s × (first + row
                            // × step). With first=0.010, step=0.008 and row 2, it sits at 0.226
                            // for hi=0.20 on side +1, and at 0.074 for lo=0.10 on side -1.
                            double line = (s > 0 ? hi : lo) + s * (first + row * step);
                            // The annotation is put at the span's midpoint along the run and on
                            // the row line across it; the x and y arguments swap for vertical
                            // dimensions.
                            double along = (d.A + d.B) / 2;
                            try
                            {
                                if (horizontal) d.Ann.A.SetPosition2(along, line, 0);
                                else d.Ann.A.SetPosition2(line, along, 0);
                                // moved counts only positions set without an exception; a
                                // dimension whose move failed still occupies its row for the ones
                                // after it.
                                moved++;
                            }
                            catch { }
                        }
                        // Only sides that received at least one dimension appear in the rows
                        // report.
                        if (placed.Count > 0)
                            rowsByGroup[horizontal ? (s > 0 ? "above" : "below") : (s > 0 ? "right" : "left")] = placed.Count;
                    }
                }
                // A view with no readable dimensions still gets an entry, with moved 0 and an
                // empty rows map.
                result[group.Key] = new Dictionary<string, object> { { "moved", moved }, { "rows", rowsByGroup } };

                // The sheet space on a side before this view overruns another view or the border.
                double Room(bool horizontal, int side)
                {
                    // Room, a local function, measures from the view's edge on the requested side
                    // to the matching border edge. Another view cuts this short when its extent
                    // along the run overlaps this view's, it lies beyond the edge on that side,
                    // and its near edge is closer than the current end.
                    double from = horizontal ? (side > 0 ? o[3] : o[1]) : (side > 0 ? o[2] : o[0]);
                    double end = horizontal ? (side > 0 ? border[3] : border[1]) : (side > 0 ? border[2] : border[0]);
                    foreach (var other in others)
                    {
                        bool across = horizontal ? other[0] < o[2] && other[2] > o[0] : other[1] < o[3] && other[3] > o[1];
                        if (!across) continue;
                        double near = horizontal ? (side > 0 ? other[1] : other[3]) : (side > 0 ? other[0] : other[2]);
                        if ((near - from) * side > 0 && Math.Abs(near - from) < Math.Abs(end - from)) end = near;
                    }
                    // A clearance of 0.004 (4 mm in these metre coordinates) is taken off; a
                    // result below first makes Rows return 0.
                    return Math.Abs(end - from) - 0.004;
                }
            }

            ((ModelDoc2)drw).GraphicsRedraw2();
            return result;
        }

        /// <summary>
        /// Returns the display-line endpoint nearest the box own ({x0, y0, x1, y1}), scored as the
        /// x distance outside the box plus the y distance outside it. Any endpoint inside the box
        /// scores 0, and the first minimum wins. It returns null when own is null, there is no
        /// display data or usable line, or reading fails.
        /// </summary>
        private static double[] Anchor(Layout.Ann a, double[] own)
        {
            try
            {
                if (own == null) return null;
                var dd = a.A.GetDisplayData() as DisplayData;
                if (dd == null) return null;
                double[] best = null;
                double bestD = double.MaxValue;
                for (int i = 0; i < dd.GetLineCount(); i++)
                {
                    var l = U.Arr(dd.GetLineAtIndex(i));
                    if (l == null || l.Length < 4) continue;
                    foreach (var p in l.Length >= 6 ? new[] { new[] { l[0], l[1] }, new[] { l[3], l[4] } } : new[] { new[] { l[0], l[1] }, new[] { l[2], l[3] } })
                    {
                        // Example: for own spanning 0..0.01 on both axes, the point (0.013, 0.005)
                        // scores 0.003 + 0 = 0.003.
                        double d = Math.Max(0, Math.Max(own[0] - p[0], p[0] - own[2])) + Math.Max(0, Math.Max(own[1] - p[1], p[1] - own[3]));
                        if (d < bestD) { bestD = d; best = p; }
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// This uses the same shortest-first, lowest-free-row packing as Arrange's placement loop
        /// but only counts rows. The two must stay in step for the rebalancing limit to match what
        /// is placed. An empty list needs 0 rows.
        /// </summary>
        private static int RowsNeeded(List<Geo> dims, double gap)
        {
            var rows = new List<List<Geo>>();
            foreach (var d in dims.OrderBy(delegate(Geo x) { return x.Len; }))
            {
                int row = 0;
                while (row < rows.Count && rows[row].Any(delegate(Geo x) { return x.A - gap < d.B && d.A < x.B + gap; })) row++;
                if (row == rows.Count) rows.Add(new List<Geo>());
                rows[row].Add(d);
            }
            return rows.Count;
        }

        /// <summary>Flag linear dimensions whose dimension line crosses another dimension's extension line
        /// on the same view, and those whose dimension line lies inside their view's outline. `flags`
        /// accumulates per-annotation warnings.</summary>
        public static void Flag(Dictionary<Layout.Ann, List<string>> flags, IEnumerable<Layout.Ann> anns, Dictionary<string, double[]> outlines)
        {
            // Dimensions Read cannot interpret are skipped, and the rest are grouped by view, so
            // crossings are looked for only within one view. flags must already hold a list for
            // every annotation flagged, since the dictionary indexer throws on a missing key.
            foreach (var g in anns.Where(a => !a.Hidden).Select(Read).Where(g => g != null).ToList().GroupBy(d => d.Ann.View))
            {
                var dims = g.ToList();
                foreach (var d in dims)
                {
                    // Only the first crossing partner is named. The test is one-directional, d's
                    // dimension lines against the other's extension lines, so each member of a
                    // crossing pair is judged on its own pass.
                    var other = dims.Where(x => !ReferenceEquals(x, d)).FirstOrDefault(x => d.DimLines.Any(dl => x.Extensions.Any(ext => Cross(dl, ext))));
                    if (other != null) flags[d.Ann].Add("crosses_extension_line of " + other.Ann.Name);
                    // A dimension line that lies inside its own view's outline.
                    double[] o;
                    // A view missing from outlines, or with a null outline, skips the inside
                    // check.
                    if (outlines.TryGetValue(d.Ann.View, out o) && o != null)
                    {
                        double m = 0.0005;   // half a millimetre
                        // The line must lie more than m inside both edges across the run, so a
                        // line on an edge or within half a millimetre of it is not flagged.
                        bool inside = d.Horizontal ? (d.Line > o[1] + m && d.Line < o[3] - m) : (d.Line > o[0] + m && d.Line < o[2] - m);
                        if (inside) flags[d.Ann].Add("dimension_inside_view");
                    }
                }
            }
        }

        /// <summary>
        /// Tests for a proper crossing with signed cross products: each segment's ends must lie
        /// strictly on opposite sides of the other's line, with 1e-10 as zero. Touching at an end
        /// or collinear overlap gives false. Example: p (0,0)-(2,0) and q (1,-1)-(1,1) give d1=2,
        /// d2=-2, d3=-2 and d4=2, so the result is true.
        /// </summary>
        private static bool Cross(double[] p, double[] q)
        {
            Func<double, double, double, double, double, double, double> d =
                delegate(double ax, double ay, double bx, double by, double cx, double cy) { return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax); };
            double d1 = d(q[0], q[1], q[2], q[3], p[0], p[1]), d2 = d(q[0], q[1], q[2], q[3], p[2], p[3]);
            double d3 = d(p[0], p[1], p[2], p[3], q[0], q[1]), d4 = d(p[0], p[1], p[2], p[3], q[2], q[3]);
            return ((d1 > 1e-10 && d2 < -1e-10) || (d1 < -1e-10 && d2 > 1e-10)) && ((d3 > 1e-10 && d4 < -1e-10) || (d3 < -1e-10 && d4 > 1e-10));
        }

        /// <summary>Move each root view together with its projected and section child views back inside
        /// the sheet border when the family, annotations included, runs off it. The step tries both axes,
        /// then each axis alone, and is taken only if every moved view stays inside the border and at
        /// least 8 mm clear of the other views. Returns a line per family moved.</summary>
        public static List<string> FitViewFamilies(DrawingDoc drw)
        {
            var border = Layout.Border(Layout.SheetSize(drw));
            var result = new List<string>();
            var all = Dwg.Views(drw).ToList();
            // A family's annotations count as part of what it occupies.
            var annBoxes = Layout.Annotations(drw).Where(a => !a.Hidden && a.Box != null && a.View != "(sheet)").ToList();
            // A root is a view with no parent that references a model document.
            foreach (var root in all.Where(v => Dwg.Parent(v) == null && v.ReferencedDocument != null))
            {
                // Members are matched by parent name and must be direct children of projected or
                // section type; other child types and grandchildren stay out.
                var family = all.Where(v => ReferenceEquals(v, root)
                    || ((Dwg.Parent(v) != null && Dwg.Parent(v).GetName2() == root.GetName2())
                        && (v.Type == (int)swDrawingViewTypes_e.swDrawingProjectedView
                            || v.Type == (int)swDrawingViewTypes_e.swDrawingSectionView))).ToList();
                var names = new HashSet<string>(family.Select(delegate(View v) { return v.GetName2(); }));
                var outline = family.Select(Layout.Outline).Where(delegate(double[] o) { return o != null; })
                                    .Concat(annBoxes.Where(delegate(Layout.Ann a) { return names.Contains(a.View); }).Select(delegate(Layout.Ann a) { return a.Box; })).ToList();
                if (outline.Count == 0) continue;
                // A family that runs off the sheet is moved back onto it whole.
                double l = outline.Min(delegate(double[] b) { return b[0]; }), bt = outline.Min(delegate(double[] b) { return b[1]; });
                double rr = outline.Max(delegate(double[] b) { return b[2]; }), tp = outline.Max(delegate(double[] b) { return b[3]; });
                // A left overrun pushes right by the overrun plus 0.002; only when there is none
                // does a right overrun push left. On y the top is checked before the bottom.
                // Example: l=0.005 with border[0]=0.010 gives bx=0.007. An axis overrun on both
                // sides is corrected toward the side checked first.
                double bx = l < border[0] ? border[0] - l + 0.002 : (rr > border[2] ? border[2] - rr - 0.002 : 0);
                double by = tp > border[3] ? border[3] - tp - 0.002 : (bt < border[1] ? border[1] - bt + 0.002 : 0);
                // A family already inside the border on both axes is left alone.
                if (Math.Abs(bx) < 1e-6 && Math.Abs(by) < 1e-6) continue;
                var others = all.Where(v => !names.Contains(v.GetName2()))
                                .Select(Layout.Outline).Where(delegate(double[] o) { return o != null; }).ToList();
                // Fits shifts only the family's view outlines, not their annotation boxes. Each
                // shifted outline must lie inside the border and keep 0.008 from every view
                // outside the family.
                Func<double, double, bool> Fits = delegate(double sx, double sy)
                {
                    return family.Select(Layout.Outline).Where(delegate(double[] o) { return o != null; })
                           .Select(delegate(double[] o) { return new[] { o[0] + sx, o[1] + sy, o[2] + sx, o[3] + sy }; })
                           .All(delegate(double[] o) { return Layout.InsideRect(o, border, 0) && !others.Any(delegate(double[] q) { return Layout.Overlap(o, q, 0.008); }); });
                };
                // Candidates are tried in order: both axes, y alone, x alone. A candidate with no
                // movement is passed over, so the result is null when no non-zero shift fits.
                var step = new[] { new[] { bx, by }, new[] { 0.0, by }, new[] { bx, 0.0 } }
                    .FirstOrDefault(t => Math.Abs(t[0]) + Math.Abs(t[1]) > 1e-6 && Fits(t[0], t[1]));
                if (step == null || Math.Abs(step[0]) + Math.Abs(step[1]) < 1e-6) continue;
                // Only the root's Position is written. If the position cannot be read, the family
                // stays put and no line is reported.
                var pos = U.Arr(root.Position);
                if (pos != null) { root.Position = new[] { pos[0] + step[0], pos[1] + step[1] }; result.Add(string.Format("{0} family moved {1:0.#}, {2:0.#} mm to keep its annotations inside the border", root.GetName2(), U.Mm(step[0]), U.Mm(step[1]))); }
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            return result;
        }

        /// <summary>Merge radial dimensions of equal value on the same view: the first one gets a TYP
        /// suffix and the others are deleted.</summary>
        public static List<string> MergeRepeatedRadii(DrawingDoc drw)
        {
            var doc = (ModelDoc2)drw;
            var result = new List<string>();
            // Radii are grouped per view by value rounded to three decimals: 5.0004 and 4.9996
            // both give 5.000 and merge, while 5.0006 gives 5.001 and does not. Radial dimensions
            // without a value are left out.
            var merged = Layout.Annotations(drw)
                .Where(delegate(Layout.Ann a) { return !a.Hidden && a.Kind == "dimension" && a.DimType == "radial" && a.ValueMm.HasValue; })
                .ToList()
                .GroupBy(delegate(Layout.Ann a) { return new { a.View, v = Math.Round(a.ValueMm.Value, 3) }; })
                .Where(g => g.Count() > 1);
            foreach (var g in merged)
            {
                // The kept dimension is the first in the order Layout.Annotations returned.
                var keep = g.First();
                try
                {
                    var dd = keep.A.GetSpecificAnnotation() as DisplayDimension;
                    if (dd != null)
                    {
                        // Text slot 2 is read, with null taken as empty. " TYP" is appended after
                        // trimming trailing spaces unless TYP already appears in any letter case,
                        // so a second run adds nothing.
                        string t = dd.GetText(2) ?? "";
                        if (t.IndexOf("TYP", StringComparison.OrdinalIgnoreCase) < 0)
                            dd.SetText(2, t.TrimEnd() + " TYP");
                    }
                    // Clearing first and then appending each extra (first argument true) leaves
                    // exactly this group's duplicates selected for the delete. An exception
                    // abandons this group without a result line, and later groups still run.
                    doc.ClearSelection2(true);
                    foreach (var rest in g.Skip(1)) rest.A.Select3(true, null);
                    doc.Extension.DeleteSelection2(0);
                    result.Add(string.Format("R{0:0.##} TYP ({1} in {2})", g.Key.v, g.Count(), g.Key.View));
                }
                catch { }
            }
            // The selection is cleared again so nothing stays selected afterwards.
            doc.ClearSelection2(true);
            return result;
        }

        /// <summary>
        /// PlaceOthers treats sheet annotations and every linear dimension Read accepts as fixed:
        /// it never moves them, and their boxes are obstacles.
        /// </summary>
        internal static bool StaysPut(Layout.Ann a) { return a.View == "(sheet)" || Read(a) != null; }

        /// <summary>Merge feature control frames on the same view that show the same text: the first one
        /// is kept and the others are deleted.</summary>
        public static List<string> MergeDuplicateFrames(DrawingDoc drw)
        {
            var doc = (ModelDoc2)drw;
            var result = new List<string>();
            // Frames whose text cannot be read, or is empty, are excluded and so never merge.
            var frames = Layout.Annotations(drw).Where(delegate(Layout.Ann a) { return !a.Hidden && a.Kind == "gtol"; })
                               .Select(delegate(Layout.Ann a) { return new Tuple<Layout.Ann, string>(a, FrameText(a)); })
                               .Where(delegate(Tuple<Layout.Ann, string> x) { return !string.IsNullOrEmpty(x.Item2); }).ToList();
            // The key is the view plus the full joined text, so identical frames in different
            // views are both kept.
            foreach (var g in frames.GroupBy(delegate(Tuple<Layout.Ann, string> x) { return new { x.Item1.View, key = x.Item2 }; })
                                    .Where(gr => gr.Count() > 1))
            {
                try
                {
                    doc.ClearSelection2(true);
                    foreach (var rest in g.Skip(1)) rest.Item1.A.Select3(true, null);
                    doc.Extension.DeleteSelection2(0);
                    // The "|" separators are turned into spaces for the report line.
                    result.Add(string.Format("{0} x{1} in {2}", g.Key.key.Replace("|", " "), g.Count(), g.Key.View));
                }
                catch { }
            }
            doc.ClearSelection2(true);
            return result;
        }
        internal static string FrameText(Layout.Ann a)
        {
            // Joins every text item in order with "|", so two frames match only when all their
            // texts agree in the same order. It returns null on missing display data or an
            // exception, and an empty string when there is no text.
            try { var dd = a.A.GetDisplayData() as DisplayData; if (dd == null) return null; return string.Join("|", Enumerable.Range(0, dd.GetTextCount()).Select(delegate(int i) { return dd.GetTextAtIndex(i); })); } catch { return null; }
        }

        /// <summary>Put loose annotations (leaders, notes, callouts) clear of views, the title block and
        /// each other. One that already clears everything stays; one that does not steps outward in
        /// concentric rings around its centre until a clear spot is found, or stays where it is.</summary>
        public static int PlaceOthers(DrawingDoc drw)
        {
            var sheet = Layout.SheetSize(drw);
            // The title block is taken as a fixed rectangle from x = sheet[0] - 0.19 to sheet[0]
            // and y = 0 to 0.07, in the sheet's lower-right corner.
            var title = new[] { sheet[0] - 0.19, 0.0, sheet[0], 0.07 };
            var outlines = Dwg.Views(drw).Select(delegate(View v) { return new Tuple<string, double[]>(v.GetName2(), Layout.Outline(v)); })
                              .Where(delegate(Tuple<string, double[]> x) { return x.Item2 != null; }).ToList();
            // Center marks, centerlines and boxless annotations are neither moved nor treated as
            // obstacles.
            var anns = Layout.Annotations(drw).Where(delegate(Layout.Ann a) { return !a.Hidden && a.Box != null && a.Kind != "centermarksym" && a.Kind != "centerline"; }).ToList();
            // placed starts with the boxes of fixed annotations and grows as each loose one
            // settles, so later ones avoid earlier ones.
            var placed = anns.Where(delegate(Layout.Ann a) { return StaysPut(a); }).Select(delegate(Layout.Ann a) { return a.Box; }).ToList();
            var border = Layout.Border(sheet);
            // A box is rejected if it is not inside the border (with a -0.002 allowance), within
            // 0.002 of the title block or any view outline, or within 0.001 of a box already
            // placed.
            Func<double[], Layout.Ann, bool> Bad = delegate(double[] b, Layout.Ann self)
            {
                return !Layout.InsideRect(b, border, -0.002)            // off the sheet, or under the title block
                    || Layout.Overlap(b, title, 0.002)
                    || outlines.Any(delegate(Tuple<string, double[]> o) { return Layout.Overlap(b, o.Item2, 0.002); })
                    || placed.Any(delegate(double[] am) { return Layout.Overlap(b, am, 0.001); });
            };
            int moved = 0;
            // The smallest areas go first, so small annotations claim nearby spots before large
            // ones.
            foreach (var a in anns.Where(delegate(Layout.Ann x) { return !StaysPut(x); }).OrderBy(delegate(Layout.Ann x) { return (x.Box[2] - x.Box[0]) * (x.Box[3] - x.Box[1]); }))
            {
                var box = a.Box;
                // An annotation that already clears everything stays where it is and becomes an
                // obstacle.
                if (!Bad(box, a)) { placed.Add(box); continue; }
                double w = box[2] - box[0], h = box[3] - box[1];
                // Search rings around the annotation's own centre.
                double cx = box[0] + w / 2, cy = box[1] + h / 2;
                double[] best = null;
                // Ring radii grow by 0.002 while r stays at or below 0.04. Each ring tries 32
                // angles π/16 (11.25°) apart, counter-clockwise from +x. The first clear box wins,
                // so nearer rings are preferred.
                for (double r = 0.002; r <= 0.04 && best == null; r += 0.002)
                    for (int k = 0; k < 32 && best == null; k++)
                    {
                        double ang = k * Math.PI / 16;
                        double nx = cx + r * Math.Cos(ang), ny = cy + r * Math.Sin(ang);
                        var b = new[] { nx - w / 2, ny - h / 2, nx + w / 2, ny + h / 2 };
                        if (!Bad(b, a)) best = b;
                    }
                // With no clear spot the annotation stays put, and its box still joins placed so
                // the others avoid it.
                if (best == null) { placed.Add(box); continue; }
                // The annotation's position is shifted by how far the box's lower-left corner
                // moved, not set to the box corner. When the position cannot be read, the
                // annotation is neither moved nor added to placed.
                var pos = U.Arr(a.A.GetPosition());
                if (pos == null) continue;
                // A successful move records the new box and counts it; a failed one records the
                // old box instead.
                try { a.A.SetPosition2(pos[0] + (best[0] - box[0]), pos[1] + (best[1] - box[1]), 0); placed.Add(best); moved++; }
                catch { placed.Add(box); }
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            return moved;
        }

        /// <summary>Available room on one side, in rows of the dimension stagger pitch.</summary>
        private static int Rows(double room, double first, double step)
        {
            // Room below first gives 0 rows; otherwise one row at first plus one per full step.
            // Example: room 0.035, first 0.010 and step 0.008 give 1 + floor(0.025 / 0.008) = 4.
            return room < first ? 0 : 1 + (int)Math.Floor((room - first) / step);
        }
    }
}
