/*
 * Rearranges the annotations of a SolidWorks drawing sheet. ReadLines recovers each straight
 * dimension's span, dimension line and feature end from its displayed segments, and Read caches
 * that result on the annotation. Arrange uses it to stack those dimensions in rows outside each
 * view's part box. PlaceOthers treats sheet annotations, readable straight dimensions, tags and
 * ordinates as fixed obstacles and spiral-searches free spots for the rest. FitViewFamilies shifts
 * view groups back inside the border, while MergeRepeatedRadii, MergeDuplicateFrames and
 * RoundToNominal edit or delete dimensions and frames. Flag reports crossings using the same
 * geometry, Lines and SegmentHitsBox helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class DimensionLayout
    {
        /// <summary>
        /// Geometry of a straight dimension, read from the lines it draws: two parallel extension
        /// lines and the dimension line square to them. The orientation follows the angle of the
        /// dimension's text.
        /// </summary>
        internal sealed class Geo
        {
            /// <summary>
            /// The annotation the lines were read from; Arrange moves the dimension through its A
            /// member.
            /// </summary>
            public Layout.Ann Ann;
            /// <summary>
            /// True when the extension lines are vertical: A and B are then x values, and Line and
            /// Feature are y values. False swaps the axes.
            /// </summary>
            public bool Horizontal;
            public double A, B;    // the span measured: between the two extension lines
            public double Line;       // across: the coordinate of the dimension line
            public double Feature;    // across: the far end of the extension lines, on the feature
            /// <summary>
            /// Always positive for a Geo that ReadLines returns, because spans of 1e-6 or less are
            /// rejected there.
            /// </summary>
            public double Len { get { return B - A; } }
            public List<double[]> Extensions = new List<double[]>();  //  [x1,y1,x2,y2]
            /// <summary>
            /// Dimension-line segments, longest first; Line is taken from the first one.
            /// </summary>
            public List<double[]> DimLines = new List<double[]>();
        }

        // a short dimension whose line sits close to its own feature, inside the view, is
        // already placed, so it is left where it is.
        internal static bool Local(Geo d, double[] o)
        {
            return o != null && d.Len < 0.01 && System.Math.Abs(d.Line - d.Feature) < 0.008
                && (d.Horizontal ? d.Line > o[1] && d.Line < o[3] : d.Line > o[0] && d.Line < o[2]);
        }

        // a straight dimension with text — only these get aligned. Radii, diameters, arcs and
        // angular dimensions are measured from a centre, so their geometry does not stack.
        private static bool IsLinear(Layout.Ann a)
        {
            // Only these three DimType strings qualify. Every other annotation gets null from
            // ReadLines, so Fixed, Lines and Flag treat it as not straight.
            return a.Kind == "dimension" && (a.DimType == "linear" || a.DimType == "horlinear" || a.DimType == "vertlinear");
        }

        /// <summary>
        /// Caches the result on the annotation, a null result included. The separate GeoRead flag
        /// lets a failed read stay null without being retried on each call.
        /// </summary>
        internal static Geo Read(Layout.Ann a)
        {
            if (a.GeoRead) return a.Geo;
            a.Geo = ReadLines(a);
            a.GeoRead = true;
            return a.Geo;
        }

        private static Geo ReadLines(Layout.Ann a)
        {
            if (!IsLinear(a)) return null;
            var lines = new List<double[]>();
            try
            {
                // Any exception while reading the display lines yields null, so such a dimension
                // is handled as not straight.
                var displayData = a.A.GetDisplayData() as DisplayData;
                if (displayData == null) return null;
                for (int i = 0; i < displayData.GetLineCount(); i++)
                {
                    // Segments that Layout.Segment rejects are skipped; the rest are
                    // [x1,y1,x2,y2].
                    var l = Layout.Segment(U.Arr(displayData.GetLineAtIndex(i)));
                    if (l != null) lines.Add(l);
                }
            }
            catch { return null; }
            // A line counts as horizontal or vertical only when it is axis-aligned within 1e-6 and
            // not zero-length. Slanted lines fall in neither list.
            bool Horizontal(double[] l) { return System.Math.Abs(l[3] - l[1]) < 1e-6 && System.Math.Abs(l[2] - l[0]) > 1e-6; }
            bool Vertical(double[] l) { return System.Math.Abs(l[2] - l[0]) < 1e-6 && System.Math.Abs(l[3] - l[1]) > 1e-6; }
            double Len(double[] l) { return System.Math.Sqrt(System.Math.Pow(l[2] - l[0], 2) + System.Math.Pow(l[3] - l[1], 2)); }
            // Sorted longest first, so hs[0] and vs[0] are the longest segments and serve as the
            // dimension line.
            var hs = lines.Where(Horizontal).OrderByDescending(Len).ToList();
            var vs = lines.Where(Vertical).OrderByDescending(Len).ToList();
            // the text says which way it reads; its lines follow — which is why this must run per
            // dimension: on a drawing the reading direction is mixed, so no view-wide answer fits all
            var textAngle = 0.0;
            // The text angle is read in its own try block; if that fails, the angle stays 0 and
            // the text is treated as reading horizontally.
            try
            {
                var displayData = a.A.GetDisplayData() as DisplayData;
                if (displayData != null && displayData.GetTextCount() > 0) textAngle = displayData.GetTextAngleAtIndex(0);
            }
            catch { }
            // Text within 0.1 rad of plus or minus pi/2 counts as vertical. An angle of -1.5708
            // gives 0 here and is vertical; 0 or pi gives about 1.57 and is not.
            var vertical = System.Math.Abs(System.Math.Abs(textAngle) - System.Math.PI / 2) < 0.1;
            var g = new Geo { Ann = a };
            // A horizontal dimension needs at least two vertical extension lines and one
            // horizontal dimension line.
            if (!vertical && vs.Count >= 2 && hs.Count >= 1)
            {
                g.Horizontal = true;
                g.Extensions = vs;
                g.DimLines = hs;
                // Extension lines are vertical, so the first endpoint's x is the line's x; the
                // outermost two give the span.
                g.A = vs.Min(l => l[0]);
                g.B = vs.Max(l => l[0]);
                g.Line = hs[0][1];
                // For each extension line, takes the end farther from the dimension line, then the
                // farthest of those. Example: Line y = 0.10 with extensions 0.102 to 0.05 and
                // 0.102 to 0.07 gives far ends 0.05 and 0.07, so Feature = 0.05.
                g.Feature = vs.Select(l => System.Math.Abs(l[1] - g.Line) > System.Math.Abs(l[3] - g.Line) ? l[1] : l[3]).OrderBy(y => System.Math.Abs(y - g.Line)).Last();
            }
            else if ((vertical || vs.Count < 2) && hs.Count >= 2 && vs.Count >= 1)
            {
                g.Horizontal = false;
                g.Extensions = hs;
                g.DimLines = vs;
                g.A = hs.Min(l => l[1]);
                g.B = hs.Max(l => l[1]);
                g.Line = vs[0][0];
                g.Feature = hs.Select(l => System.Math.Abs(l[0] - g.Line) > System.Math.Abs(l[2] - g.Line) ? l[0] : l[2]).OrderBy(x => System.Math.Abs(x - g.Line)).Last();
            }
            else return null;
            // Rejects a zero-width span, such as extension lines that all share one coordinate.
            return g.B - g.A > 1e-6 ? g : null;
        }

        // stacks the straight dimensions of each view in rows beside its part: each goes to the side
        // its feature is nearer, rows start firstMm off the part and are stepMm apart.
        public static Dictionary<string, object> Arrange(DrawingDoc drw, string onlyView = null, double firstMm = 10, double stepMm = 8)
        {
            // gap is the least clearance two spans in one row must keep, checked in RowsNeeded and
            // in the placement pass.
            double first = U.M(firstMm), step = U.M(stepMm), gap = U.M(2);
            // how many rows fit in the given room
            int Rows(double room) { return room < first ? 0 : 1 + (int)System.Math.Floor((room - first) / step); }
            var result = new Dictionary<string, object>();
            var views = Dwg.Views(drw).ToList();
            var outlines = views.ToDictionary(v => v.GetName2(), Layout.Outline);
            var anns = Layout.Annotations(drw, false);
            // Only visible straight dimensions take part, grouped by their view name.
            foreach (var group in anns.Where(a => !a.Hidden && IsLinear(a)).GroupBy(a => a.View))
            {
                // The optional view filter ignores case.
                if (onlyView != null && !string.Equals(group.Key, onlyView, System.StringComparison.OrdinalIgnoreCase)) continue;
                double[] o;
                // A view without an outline is skipped and gets no entry in the result.
                if (!outlines.TryGetValue(group.Key, out o) || o == null) continue;
                var view = views.FirstOrDefault(v => v.GetName2() == group.Key);
                if (view != null)
                {
                    // When a part box is available it replaces the outline, so rows and the side
                    // choice are measured from the part itself.
                    var part = Layout.PartBox(view);
                    if (part != null) o = part;
                }
                // Unreadable and local dimensions are left in place and are not counted as moved.
                var dims = group.Select(Read).Where(d => d != null && !Local(d, o)).ToList();
                int moved = 0;
                var rows = new Dictionary<string, object>();
                var border = Layout.Border(Layout.SheetSize(drw));
                var others = outlines.Where(kv => kv.Key != group.Key && kv.Value != null).Select(kv => kv.Value).ToList();
                // Ordinate annotations of this view, used by Taken to mark sides that already hold
                // ordinates.
                var ords = anns.Where(x => x.View == group.Key && !x.Hidden && x.Box != null && Layout.Ordinate(x)).ToList();

                // free room on one side of the part, up to the border or the nearest other view
                double Room(bool horizontal, int side)
                {
                    // Starts at the part edge on the requested side. side > 0 means above or
                    // right, side < 0 means below or left.
                    double from = horizontal ? (side > 0 ? o[3] : o[1]) : (side > 0 ? o[2] : o[0]);
                    double to = horizontal ? (side > 0 ? border[3] : border[1]) : (side > 0 ? border[2] : border[0]);
                    foreach (var v in others)
                    {
                        // Only other views that overlap the part's extent along that edge can
                        // block the side.
                        if (horizontal ? v[0] < o[2] && v[2] > o[0] : v[1] < o[3] && v[3] > o[1])
                        {
                            double edge = horizontal ? (side > 0 ? v[1] : v[3]) : (side > 0 ? v[0] : v[2]);
                            // The nearest such edge lying beyond the part on this side replaces
                            // the border as the limit.
                            if ((edge - from) * side > 0 && System.Math.Abs(edge - from) < System.Math.Abs(to - from)) to = edge;
                        }
                    }
                    // Keeps a fixed 0.004 margin. The result can be negative, which Rows turns
                    // into 0.
                    return System.Math.Abs(to - from) - 0.004;
                }

                // an ordinate dimension already holds that side
                bool Taken(bool horizontal, int side)
                {
                    // A side is taken when an ordinate's box lies wholly beyond the part edge on
                    // that side and its centre falls within the part's span along that edge.
                    return ords.Any(x => horizontal
                        ? (side > 0 ? x.Box[1] >= o[3] : x.Box[3] <= o[1]) && (x.Box[0] + x.Box[2]) / 2 > o[0] && (x.Box[0] + x.Box[2]) / 2 < o[2]
                        : (side > 0 ? x.Box[0] >= o[2] : x.Box[2] <= o[0]) && (x.Box[1] + x.Box[3]) / 2 > o[1] && (x.Box[1] + x.Box[3]) / 2 < o[3]);
                }

                // Horizontal dimensions first, placed in rows above and below, then vertical ones
                // placed left and right. Both use the same steps.
                foreach (var horizontal in new[] { true, false })
                {
                    double lo = horizontal ? o[1] : o[0], hi = horizontal ? o[3] : o[2];
                    // Each dimension goes to the side its feature is nearer. Example: lo = 0, hi =
                    // 0.1, feature 0.07 gives 0.07 > 0.03, so side 1. An exact tie goes to -1.
                    var bySide = dims.Where(d => d.Horizontal == horizontal).ToLookup(d => d.Feature - lo > hi - d.Feature ? 1 : -1);
                    // Both keys are filled, possibly with empty lists, so later steps can index
                    // either side without checks.
                    var assign = new Dictionary<int, List<Geo>> { [1] = bySide[1].ToList(), [-1] = bySide[-1].ToList() };
                    foreach (int side in new[] { 1, -1 })
                    {
                        // If ordinates hold one side and the other side is free, every dimension
                        // moves across. If both are held, nothing moves.
                        if (Taken(horizontal, side) && !Taken(horizontal, -side))
                        {
                            assign[-side].AddRange(assign[side]);
                            assign[side].Clear();
                        }
                    }
                    // too many rows for one side: the longest go over to the other
                    foreach (int side in new[] { 1, -1 })
                    {
                        // fit is computed once per side, before any dimension moves.
                        int fit = Rows(Room(horizontal, side));
                        var queue = assign[side].OrderBy(d => d.Len).ToList();
                        // Moves the longest remaining dimension across while this side needs more
                        // rows than fit. It stops once the other side no longer has more rows than
                        // it needs, or that side is held by ordinates.
                        while (queue.Count > 0 && !Taken(horizontal, -side) && RowsNeeded(queue, gap) > fit
                            && Rows(Room(horizontal, -side)) > RowsNeeded(assign[-side], gap))
                        {
                            var last = queue.Last();
                            queue.Remove(last);
                            assign[side].Remove(last);
                            assign[-side].Add(last);
                        }
                    }
                    // a dimension that partly overlaps its neighbours goes to the other side where it is clear
                    foreach (int side in new[] { 1, -1 })
                    {
                        // Longest first. A dimension moves only if it partly overlaps a neighbour
                        // here, overlaps nothing partly over there, and the other side still has
                        // enough rows for it.
                        foreach (var d in assign[side].OrderByDescending(x => x.Len).ToList())
                        {
                            if (!Taken(horizontal, -side) && assign[side].Any(e => e != d && PartlyOverlap(d, e))
                                && !assign[-side].Any(e => PartlyOverlap(d, e))
                                && RowsNeeded(assign[-side].Concat(new[] { d }).ToList(), gap) <= Rows(Room(horizontal, -side)))
                            {
                                assign[side].Remove(d);
                                assign[-side].Add(d);
                            }
                        }
                    }
                    // dimensions sharing an end form a chain and belong on one side
                    var members = assign[1].Concat(assign[-1]).ToList();
                    // Union-find over dimensions: cluster maps each dimension to the index of its
                    // parent in members, and a root points to itself.
                    var cluster = new Dictionary<Geo, int>();
                    for (int i = 0; i < members.Count; i++) cluster[members[i]] = i;
                    // Follows parent links to the root, without path compression.
                    int Root(Geo m)
                    {
                        int r = cluster[m];
                        while (cluster[members[r]] != r) r = cluster[members[r]];
                        return r;
                    }
                    for (int i = 0; i < members.Count; i++)
                    {
                        for (int j = i + 1; j < members.Count; j++)
                        {
                            // Two dimensions join a chain when their A or B values match within
                            // 3e-4, meaning they share an end.
                            if (System.Math.Abs(members[i].A - members[j].A) < 3e-4 || System.Math.Abs(members[i].B - members[j].B) < 3e-4)
                            {
                                int ri = Root(members[i]), rj = Root(members[j]);
                                // Links j's root under i's root, so both chains share one root.
                                if (ri != rj) cluster[members[rj]] = ri;
                            }
                        }
                    }
                    // Only chains of two or more dimensions that were split across both sides are
                    // handled.
                    foreach (var chain in members.GroupBy(Root).Where(c => c.Count() > 1))
                    {
                        var up = chain.Where(m => assign[1].Contains(m)).ToList();
                        var down = chain.Where(m => assign[-1].Contains(m)).ToList();
                        if (up.Count == 0 || down.Count == 0) continue;
                        // The majority side wins, ties going to side 1. A side held by ordinates
                        // flips the choice, and if both are held the chain stays split.
                        int to = up.Count >= down.Count ? 1 : -1;
                        if (Taken(horizontal, to)) to = -to;
                        if (Taken(horizontal, to)) continue;
                        var move = to == 1 ? down : up;
                        // The minority moves only if none of it partly overlaps what is already
                        // there and the rows still fit. Otherwise the chain stays split.
                        if (!move.Any(m => assign[to].Any(e => PartlyOverlap(m, e)))
                            && RowsNeeded(assign[to].Concat(move).ToList(), gap) <= Rows(Room(horizontal, to)))
                        {
                            foreach (var m in move)
                            {
                                assign[-to].Remove(m);
                                assign[to].Add(m);
                            }
                        }
                    }
                    // shortest first, each in the first row it fits
                    foreach (int side in new[] { 1, -1 })
                    {
                        var placedRows = new List<List<Geo>>();
                        // Greedy first-fit, shortest first, using the same rule as RowsNeeded so
                        // the fit checks above match the rows produced here.
                        foreach (var d in assign[side].OrderBy(x => x.Len).ToList())
                        {
                            int row = 0;
                            while (row < placedRows.Count && placedRows[row].Any(x => x.A - gap < d.B && d.A < x.B + gap)) row++;
                            if (row == placedRows.Count) placedRows.Add(new List<Geo>());
                            placedRows[row].Add(d);
                            // Row r sits first + r * step beyond the part edge. With the defaults,
                            // row 2 lies 10 + 2 * 8 = 26 mm out.
                            double across = (side > 0 ? hi : lo) + side * (first + row * step);
                            // The text is centred on the span.
                            double along = (d.A + d.B) / 2;
                            try
                            {
                                // For horizontal dimensions x runs along the span and y across it;
                                // vertical ones swap them.
                                if (horizontal) d.Ann.A.SetPosition2(along, across, 0);
                                else d.Ann.A.SetPosition2(across, along, 0);
                                moved++;
                            }
                            catch { }
                        }
                        // The row count is reported under the side's name only when that side
                        // received dimensions.
                        if (placedRows.Count > 0)
                            rows[horizontal ? (side > 0 ? "above" : "below") : (side > 0 ? "right" : "left")] = placedRows.Count;
                    }
                }
                // Per view: the number of dimensions moved and the row count for each used side.
                result[group.Key] = new Dictionary<string, object> { ["moved"] = moved, ["rows"] = rows };
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            return result;
        }

        // moves every other annotation off views, lines, the title block and each other, searching
        // outward in a spiral; annotations tied to a host move along with it.
        public static int PlaceOthers(DrawingDoc drw)
        {
            var sheet = Layout.SheetSize(drw);
            // The title block is taken as a fixed region at the sheet's bottom-right corner, 0.19
            // wide and 0.07 high, from the sheet width sheet[0].
            var title = new[] { sheet[0] - 0.19, 0.0, sheet[0], 0.07 };
            var outlines = Dwg.Views(drw).Select(v => (Name: v.GetName2(), Box: Layout.Outline(v))).Where(x => x.Box != null).ToList();
            // Centre marks and centrelines are neither moved nor treated as obstacles.
            var anns = Layout.Annotations(drw, false).Where(a => !a.Hidden && a.Box != null && a.Kind != "centermarksym" && a.Kind != "centerline").ToList();
            // Fixed annotations reserve their boxes from the start, and their dimension and
            // extension lines also block.
            var placed = anns.Where(Fixed).Select(a => a.Box).ToList();
            var lines = Lines(anns.Where(Fixed)).Select(x => x.Item2).ToList();
            var border = Layout.Border(sheet);
            // Each link pairs a rider key with a host key, both in the form "view/name".
            var links = ManufacturingRequirements.Links((ModelDoc2)drw);

            Layout.Ann ByKey(string key)
            {
                // A key needs exactly one '/', so null, empty or extra-slash keys find nothing.
                var p = (key ?? "").Split('/');
                if (p.Length != 2) return null;
                return anns.FirstOrDefault(x => x.View == p[0] && x.Name == p[1]);
            }
            Layout.Ann Rider(string key)
            {
                var p = (key ?? "").Split('/');
                var found = ByKey(key);
                // When the exact view and name miss, it falls back to any gtol with that name in
                // any view.
                if (found == null && p.Length == 2) found = anns.FirstOrDefault(x => x.Kind == "gtol" && x.Name == p[1]);
                return found;
            }

            var riders = new Dictionary<Layout.Ann, List<Layout.Ann>>();
            foreach (var link in links)
            {
                var rider = Rider(link.Key);
                if (rider == null) continue;
                var host = ByKey(System.Convert.ToString(link.Value));
                // Only hosts that can move collect riders. A rider of a fixed host stays outside
                // the riding set and is placed on its own.
                if (host != null && host != rider && !Fixed(host))
                {
                    List<Layout.Ann> list;
                    if (!riders.TryGetValue(host, out list)) riders[host] = list = new List<Layout.Ann>();
                    list.Add(rider);
                }
            }
            // Riders are excluded from the main loop; their boxes only enlarge their host's
            // extent.
            var riding = new HashSet<Layout.Ann>(riders.Values.SelectMany(v => v));

            // the box of an annotation together with those riding on it
            double[] Extent(Layout.Ann x)
            {
                List<Layout.Ann> rs;
                if (!riders.TryGetValue(x, out rs)) return x.Box;
                return new[]
                {
                    System.Math.Min(x.Box[0], rs.Min(r => r.Box[0])),
                    System.Math.Min(x.Box[1], rs.Min(r => r.Box[1])),
                    System.Math.Max(x.Box[2], rs.Max(r => r.Box[2])),
                    System.Math.Max(x.Box[3], rs.Max(r => r.Box[3]))
                };
            }
            bool Blocked(double[] b)
            {
                // A box is blocked if it is not inside the border with the -0.002 allowance, or
                // comes within the stated margins of the title block, a view or a placed box.
                // Lines block it when they come within 0.0005, since the negative inset grows the
                // box.
                return !Layout.InsideRect(b, border, -0.002) || Layout.Overlap(b, title, 0.002)
                    || outlines.Any(v => Layout.Overlap(b, v.Box, 0.002))
                    || placed.Any(p => Layout.Overlap(b, p, 0.001))
                    || lines.Any(l => SegmentHitsBox(l, b, -0.0005));
            }

            int moved = 0;
            // smallest first
            foreach (var a in anns.Where(x => !Fixed(x) && !riding.Contains(x)).OrderBy(x => { var e = Extent(x); return (e[2] - e[0]) * (e[3] - e[1]); }))
            {
                var box = Extent(a);
                // If the view has no outline, the default tuple gives a null Box.
                var own = outlines.FirstOrDefault(v => v.Name == a.View).Box;
                // anchor is null when there is no own outline or no readable lines.
                var anchor = Anchor(a, own);
                // the leader from its anchor to the box may not run across another view
                bool LeaderCrosses(double[] nb)
                {
                    // The leader is modelled as a straight line from the anchor to the candidate's
                    // centre, tested against every other view's box without inset.
                    return anchor != null && outlines.Any(v => v.Name != a.View
                        && SegmentHitsBox(new[] { anchor[0], anchor[1], (nb[0] + nb[2]) / 2, (nb[1] + nb[3]) / 2 }, v.Box, 0));
                }
                // A box that is already clear stays where it is and reserves its spot.
                if (!Blocked(box) && !LeaderCrosses(box))
                {
                    placed.Add(box);
                    continue;
                }
                double w = box[2] - box[0], h = box[3] - box[1];
                double cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
                // An anchored annotation searches within 0.05 of its start, keeping the leader
                // short; a free one searches out to 0.3.
                double reach = anchor != null ? 0.05 : 0.3;
                if (anchor != null && own != null && Layout.Overlap(box, own, 0))
                {
                    // inside its own view: start just outside the edge nearest the anchor
                    double left = anchor[0] - own[0], right = own[2] - anchor[0];
                    double below = anchor[1] - own[1], above = own[3] - anchor[1];
                    double nearest = System.Math.Min(System.Math.Min(left, right), System.Math.Min(below, above));
                    // The nearest edge is chosen in the order left, right, below, above. Example:
                    // anchor 0.01 from the left edge with larger distances elsewhere gives a box
                    // whose right side is 0.006 left of the view, level with the anchor.
                    if (nearest == left) { cx = own[0] - w / 2 - 0.006; cy = anchor[1]; }
                    else if (nearest == right) { cx = own[2] + w / 2 + 0.006; cy = anchor[1]; }
                    else if (nearest == below) { cx = anchor[0]; cy = own[1] - h / 2 - 0.006; }
                    else { cx = anchor[0]; cy = own[3] + h / 2 + 0.006; }
                    reach = System.Math.Max(reach, 0.06);
                }
                double[] found = null;
                // Radius 0 tests the start point itself. The step is 0.002 below 0.04, then 0.004
                // below 0.1, then 0.008.
                for (double radius = 0; radius <= reach && found == null; radius += radius < 0.04 ? 0.002 : radius < 0.1 ? 0.004 : 0.008)
                {
                    // 32 directions pi/16 apart, counter-clockwise from the positive x axis; the
                    // first clear candidate wins.
                    for (int k = 0; k < 32 && found == null; k++)
                    {
                        double angle = k * System.Math.PI / 16;
                        double x = cx + radius * System.Math.Cos(angle), y = cy + radius * System.Math.Sin(angle);
                        var nb = new[] { x - w / 2, y - h / 2, x + w / 2, y + h / 2 };
                        if (!Blocked(nb) && !LeaderCrosses(nb)) found = nb;
                    }
                }
                if (found == null)
                {
                    // With no free spot the annotation stays put and its current box is reserved.
                    placed.Add(box);
                    continue;
                }
                var pos = U.Arr(a.A.GetPosition());
                // If no position can be read, the annotation is skipped and its box is not
                // reserved.
                if (pos == null) continue;
                try
                {
                    // The position shifts by the same offset as the box's lower-left corner,
                    // keeping the position point's relation to its box.
                    a.A.SetPosition2(pos[0] + (found[0] - box[0]), pos[1] + (found[1] - box[1]), 0);
                    placed.Add(found);
                    moved++;
                }
                catch { placed.Add(box); }
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            return moved;
        }

        // equal radii in one view: the first is marked TYP, the rest are deleted
        public static List<string> MergeRepeatedRadii(DrawingDoc drw)
        {
            var model = (ModelDoc2)drw;
            var merged = new List<string>();
            // Only visible radial dimensions that have a value take part.
            var radii = Layout.Annotations(drw, false).Where(a => !a.Hidden && a.Kind == "dimension" && a.DimType == "radial" && a.ValueMm.HasValue).ToList();
            // Grouped by view and value rounded to 0.001 mm: 5.0004 and 4.9996 both become 5 and
            // merge.
            foreach (var same in radii.GroupBy(a => (a.View, System.Math.Round(a.ValueMm.Value, 3))).Where(g => g.Count() > 1))
            {
                // The first of the group in enumeration order is kept.
                var keep = same.First();
                try
                {
                    var dd = keep.A.GetSpecificAnnotation() as DisplayDimension;
                    if (dd != null)
                    {
                        var text = dd.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                        // TYP is added only when the prefix lacks it in any case, so running this
                        // again does not stack it.
                        if (text.IndexOf("TYP", System.StringComparison.OrdinalIgnoreCase) < 0)
                            dd.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, text.TrimEnd() + " TYP");
                    }
                    // Clearing first ensures that only the extra radii, selected additively next,
                    // get deleted.
                    model.ClearSelection2(true);
                    foreach (var other in same.Skip(1)) other.A.Select3(true, null);
                    model.Extension.DeleteSelection2(0);
                    // Example: three R5 radii in Drawing View1 report "R5 TYP (3 in Drawing
                    // View1)".
                    merged.Add(string.Format("R{0:0.##} TYP ({1} in {2})", same.Key.Item2, same.Count(), same.Key.Item1));
                }
                catch { }
            }
            model.ClearSelection2(true);
            return merged;
        }

        // moves a view with its projected and section views back inside the border when their
        // annotations stick out, if the shifted views stay clear of the others
        public static List<string> FitViewFamilies(DrawingDoc drw)
        {
            var moved = new List<string>();
            var border = Layout.Border(Layout.SheetSize(drw));
            var views = Dwg.Views(drw).ToList();
            // Sheet-level annotations do not belong to any view family.
            var anns = Layout.Annotations(drw, false).Where(a => !a.Hidden && a.Box != null && a.View != "(sheet)").ToList();
            // Roots are views with no parent and a referenced model.
            foreach (var root in views.Where(v => Dwg.Parent(v) == null && v.ReferencedDocument != null))
            {
                // A family is the root plus its direct projected and section children; views
                // further down are not included.
                var family = views.Where(v =>
                {
                    if (v == root) return true;
                    var parent = Dwg.Parent(v);
                    return parent != null && parent.GetName2() == root.GetName2()
                        && (v.Type == (int)swDrawingViewTypes_e.swDrawingProjectedView || v.Type == (int)swDrawingViewTypes_e.swDrawingSectionView);
                }).ToList();
                var names = new HashSet<string>(family.Select(v => v.GetName2()));
                // The family's extent covers its view outlines and the boxes of its annotations.
                var boxes = family.Select(Layout.Outline).Where(o => o != null)
                    .Concat(anns.Where(a => names.Contains(a.View)).Select(a => a.Box)).ToList();
                if (boxes.Count == 0) continue;
                double minX = boxes.Min(b => b[0]), minY = boxes.Min(b => b[1]);
                double maxX = boxes.Max(b => b[2]), maxY = boxes.Max(b => b[3]);
                // Left overflow takes precedence over right, with a 0.002 margin. Example: minX
                // 0.005 left of the border gives dx = 0.007.
                double dx = minX < border[0] ? border[0] - minX + 0.002 : maxX > border[2] ? border[2] - maxX - 0.002 : 0;
                // Top overflow takes precedence over bottom, with the same 0.002 margin.
                double dy = maxY > border[3] ? border[3] - maxY - 0.002 : minY < border[1] ? border[1] - minY + 0.002 : 0;
                if (System.Math.Abs(dx) < 1e-6 && System.Math.Abs(dy) < 1e-6) continue;
                var others = views.Where(v => !names.Contains(v.GetName2())).Select(Layout.Outline).Where(o => o != null).ToList();
                // Only the shifted view outlines are checked: each must lie inside the border and
                // stay at least 0.008 from every other view.
                bool Fits(double sx, double sy)
                {
                    return family.Select(Layout.Outline).Where(o => o != null)
                        .Select(o => new[] { o[0] + sx, o[1] + sy, o[2] + sx, o[3] + sy })
                        .All(o => Layout.InsideRect(o, border, 0) && !others.Any(q => Layout.Overlap(o, q, 0.008)));
                }
                // Tries both axes together, then y alone, then x alone, skipping zero shifts. If
                // none fits, the default (0, 0) comes back.
                var shift = new[] { (dx, dy), (0.0, dy), (dx, 0.0) }
                    .Where(t => System.Math.Abs(t.Item1) + System.Math.Abs(t.Item2) > 1e-6)
                    .FirstOrDefault(t => Fits(t.Item1, t.Item2));
                if (System.Math.Abs(shift.Item1) + System.Math.Abs(shift.Item2) < 1e-6) continue;
                var pos = U.Arr(root.Position);
                if (pos == null) continue;
                // Only the root's Position is set, shifted by the chosen offset.
                root.Position = new[] { pos[0] + shift.Item1, pos[1] + shift.Item2 };
                moved.Add(string.Format("{0} family moved {1:0.#}, {2:0.#} mm to keep its annotations inside the border",
                    root.GetName2(), U.Mm(shift.Item1), U.Mm(shift.Item2)));
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            return moved;
        }

        // the end of the annotation's lines nearest its own view: where its leader is attached
        private static double[] Anchor(Layout.Ann a, double[] own)
        {
            try
            {
                // Without the annotation's own view there is nothing to measure against, so there
                // is no anchor.
                if (own == null) return null;
                var data = a.A.GetDisplayData() as DisplayData;
                if (data == null) return null;
                double[] best = null;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < data.GetLineCount(); i++)
                {
                    var l = Layout.Segment(U.Arr(data.GetLineAtIndex(i)));
                    if (l == null) continue;
                    foreach (var p in new[] { new[] { l[0], l[1] }, new[] { l[2], l[3] } })
                    {
                        // Distance outside the box, summed per axis and 0 inside. Example: box
                        // [0,0,1,1] and point (1.2, 0.5) give 0.2.
                        double distance = System.Math.Max(0, System.Math.Max(own[0] - p[0], p[0] - own[2]))
                            + System.Math.Max(0, System.Math.Max(own[1] - p[1], p[1] - own[3]));
                        // Strict comparison keeps the first endpoint found at the least distance.
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = p;
                        }
                    }
                }
                return best;
            }
            catch { return null; }
        }

        // the spans overlap, but neither holds the other
        internal static bool PartlyOverlap(Geo d, Geo e)
        {
            // Spans must overlap by more than 2e-4. Example: [0,10] and [10,20] only touch, so
            // they do not overlap.
            if (!(d.A < e.B - 2e-4 && e.A < d.B - 2e-4)) return false;
            bool dInE = d.A >= e.A - 2e-4 && d.B <= e.B + 2e-4;
            bool eInD = e.A >= d.A - 2e-4 && e.B <= d.B + 2e-4;
            // Example: [0,10] and [5,15] partly overlap, but [0,10] and [2,8] do not, because one
            // holds the other.
            return !dInE && !eInD;
        }

        /// <summary>
        /// Counts rows with the same first-fit rule and clearance as Arrange's placement pass; an
        /// empty list needs 0 rows.
        /// </summary>
        private static int RowsNeeded(List<Geo> dims, double gap)
        {
            var rows = new List<List<Geo>>();
            foreach (var d in dims.OrderBy(x => x.Len))
            {
                int row = 0;
                while (row < rows.Count && rows[row].Any(x => x.A - gap < d.B && d.A < x.B + gap)) row++;
                if (row == rows.Count) rows.Add(new List<Geo>());
                rows[row].Add(d);
            }
            return rows.Count;
        }

        // untoleranced dimensions show the fewest decimals within 0.03 mm of their value
        public static List<string> RoundToNominal(DrawingDoc drw)
        {
            var changed = new List<string>();
            foreach (var a in Layout.Annotations(drw, false).Where(x => x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue))
            {
                try
                {
                    var dd = a.A.GetSpecificAnnotation() as DisplayDimension;
                    if (dd == null) continue;
                    var tolerance = a.Dim?.Tolerance;
                    // Dimensions with a tolerance other than none or basic keep their precision.
                    if (tolerance != null && tolerance.Type != (int)swTolType_e.swTolNONE && tolerance.Type != (int)swTolType_e.swTolBASIC) continue;
                    double v = a.ValueMm.Value;
                    // The fewest decimals, 0 to 2, that stay within 0.03 of the value, with 2 as
                    // the fallback. Example: 12.48 misses at 0 (12) but rounds to 12.5 at 1, so 1
                    // decimal.
                    int decimals = Enumerable.Range(0, 3).First(n => n == 2 || System.Math.Abs(v - System.Math.Round(v, n)) <= 0.03);
                    int current = -1;
                    // If the current precision cannot be read it stays -1, which matches no
                    // choice, so the precision is always set.
                    try { current = dd.GetPrimaryPrecision2(); }
                    catch { }
                    if (current == decimals) continue;
                    dd.SetPrecision3(decimals, decimals, decimals, decimals);
                    // Reports the name, view, old value and rounded text, for example "12.48 ->
                    // 12.5".
                    changed.Add(string.Format("{0} ({1}) {2:0.###} -> {3}", a.Name, a.View, v,
                        System.Math.Round(v, decimals).ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture)));
                }
                catch { }
            }
            return changed;
        }

        // identical tolerance frames in one view: the first gets the count, the rest are deleted
        public static List<string> MergeDuplicateFrames(DrawingDoc drw)
        {
            var model = (ModelDoc2)drw;
            var merged = new List<string>();
            // Frames whose text cannot be read or is empty are never merged.
            var frames = Layout.Annotations(drw, false).Where(a => !a.Hidden && a.Kind == "gtol")
                .Select(a => (Ann: a, Text: FrameText(a))).Where(x => !string.IsNullOrEmpty(x.Text)).ToList();
            // Frames are duplicates when they are in the same view and their joined text matches
            // exactly.
            foreach (var same in frames.GroupBy(x => (x.Ann.View, x.Text)).Where(g => g.Count() > 1))
            {
                try
                {
                    var keep = same.First().Ann;
                    int count = 1;
                    try
                    {
                        var gtol = keep.A.GetSpecificAnnotation() as Gtol;
                        if (gtol != null)
                        {
                            var m = Regex.Match(gtol.GetText(3) ?? "", @"^\s*(\d+)\s*[Xx×]");
                            // An existing leading count such as "2X" or "2 ×" is read. Without one
                            // the kept frame counts as 1.
                            if (m.Success) count = int.Parse(m.Groups[1].Value);
                            // Example: "2X" on the kept frame with two duplicates gives 2 + 3 - 1
                            // = 4, so "4X".
                            gtol.SetText(3, string.Format("{0}X", count + same.Count() - 1));
                        }
                    }
                    catch { }
                    model.ClearSelection2(true);
                    foreach (var other in same.Skip(1)) other.Ann.A.Select3(true, null);
                    model.Extension.DeleteSelection2(0);
                    merged.Add(string.Format("{0} x{1} in {2} - one frame marked {3}X",
                        same.Key.Item2.Replace("|", " "), same.Count(), same.Key.Item1, count + same.Count() - 1));
                }
                catch { }
            }
            model.ClearSelection2(true);
            return merged;
        }

        // whether the segment [x1,y1,x2,y2] passes through the box shrunk by inset
        internal static bool SegmentHitsBox(double[] l, double[] b, double inset)
        {
            // Shrinks the box by inset on each side; a negative inset grows it.
            double x0 = b[0] + inset, y0 = b[1] + inset, x1 = b[2] - inset, y1 = b[3] - inset;
            // A box shrunk to nothing cannot be hit.
            if (x1 <= x0 || y1 <= y0) return false;
            double t0 = 0, t1 = 1;
            double dx = l[2] - l[0], dy = l[3] - l[1];
            // Liang-Barsky clipping: each pair is one box edge, with t limiting the part of the
            // segment inside that edge.
            foreach (var (p, q) in new[] { (-dx, l[0] - x0), (dx, x1 - l[0]), (-dy, l[1] - y0), (dy, y1 - l[1]) })
            {
                // A segment parallel to an edge misses when it lies outside that edge's slab.
                if (System.Math.Abs(p) < 1e-15)
                {
                    if (q < 0) return false;
                    continue;
                }
                double t = q / p;
                if (p < 0)
                {
                    if (t > t1) return false;
                    if (t > t0) t0 = t;
                }
                else
                {
                    if (t < t0) return false;
                    if (t < t1) t1 = t;
                }
            }
            // Strictly less, so a segment that only touches the box at a single point does not
            // count.
            return t0 < t1;
        }

        // every dimension and extension line of the visible straight dimensions
        internal static List<(Layout.Ann, double[])> Lines(IEnumerable<Layout.Ann> anns)
        {
            // Each pair holds the segment and the annotation that owns it; hidden and non-straight
            // annotations add nothing.
            return anns.Where(a => !a.Hidden).Select(Read).Where(g => g != null)
                .SelectMany(g => g.DimLines.Concat(g.Extensions).Select(l => (g.Ann, l))).ToList();
        }

        private static bool Collinear(double[] a, double[] b)
        {
            bool ah = System.Math.Abs(a[1] - a[3]) < 1e-6, bh = System.Math.Abs(b[1] - b[3]) < 1e-6;
            bool av = System.Math.Abs(a[0] - a[2]) < 1e-6, bv = System.Math.Abs(b[0] - b[2]) < 1e-6;
            // Both segments horizontal at the same y within 3e-4, or both vertical at the same x.
            return ah && bh && System.Math.Abs(a[1] - b[1]) < 3e-4
                || av && bv && System.Math.Abs(a[0] - b[0]) < 3e-4;
        }

        private static bool Cross(double[] p, double[] q)
        {
            // D is the cross product, whose sign shows which side of line a-b the point c lies on.
            double D(double ax, double ay, double bx, double by, double cx, double cy) { return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax); }
            double d1 = D(q[0], q[1], q[2], q[3], p[0], p[1]), d2 = D(q[0], q[1], q[2], q[3], p[2], p[3]);
            double d3 = D(p[0], p[1], p[2], p[3], q[0], q[1]), d4 = D(p[0], p[1], p[2], p[3], q[2], q[3]);
            // True only for a proper crossing: each segment's ends lie strictly on opposite sides
            // of the other. Touching or collinear segments do not count.
            return (d1 > 1e-10 && d2 < -1e-10 || d1 < -1e-10 && d2 > 1e-10)
                && (d3 > 1e-10 && d4 < -1e-10 || d3 < -1e-10 && d4 > 1e-10);
        }

        // flags annotations crossed by dimension lines, dimension lines crossing another
        // dimension's extension lines, and dimension lines lying inside their view.
        public static void Flag(Dictionary<Layout.Ann, List<string>> flags, IEnumerable<Layout.Ann> anns, Dictionary<string, double[]> outlines)
        {
            // flags must already hold a list for every annotation that can be flagged, since it is
            // indexed directly.
            var dims = anns.Where(a => !a.Hidden && Read(a) != null).ToList();
            var lines = Lines(anns);
            var texts = anns.Where(a => !a.Hidden && a.Box != null && Read(a) == null).ToList();
            foreach (var a in texts)
            {
                // The box is shrunk by 4e-4 so lines grazing its edge do not count. An
                // annotation's own lines are ignored, and only the first hit is reported.
                var hit = lines.FirstOrDefault(x => x.Item1 != a && SegmentHitsBox(x.Item2, a.Box, 4e-4));
                if (hit.Item1 != null) flags[a].Add("crossed_by_lines of " + hit.Item1.Name);
            }
            foreach (var group in dims.Select(Read).Where(g => g != null).GroupBy(g => g.Ann.View))
            {
                var all = group.ToList();
                foreach (var g in all)
                {
                    // Another dimension's extension line counts only if it is not collinear with
                    // one of g's own, so chained dimensions sharing an extension line are not
                    // flagged. Only the first offender is reported.
                    var other = all.FirstOrDefault(x => x != g && g.DimLines.Any(dl =>
                        x.Extensions.Any(ext => !g.Extensions.Any(own => Collinear(own, ext)) && Cross(dl, ext))));
                    if (other != null) flags[g.Ann].Add("crosses_extension_line of " + other.Ann.Name);
                    double[] o;
                    if (outlines.TryGetValue(g.Ann.View, out o) && o != null)
                    {
                        // the dimension line lies inside the view outline and is not a local dimension
                        double m = 5e-4;
                        // Inside means strictly between the outline's edges with a 5e-4 margin, on
                        // the axis that Line measures.
                        bool inside = g.Horizontal ? g.Line > o[1] + m && g.Line < o[3] - m : g.Line > o[0] + m && g.Line < o[2] - m;
                        if (inside && !Local(g, o)) flags[g.Ann].Add("dimension_inside_view");
                    }
                }
            }
        }

        // annotations that stay where they are: on the sheet, straight dimensions, tags and ordinates
        internal static bool Fixed(Layout.Ann a)
        {
            // Fixed annotations are the ones PlaceOthers never moves: those on the sheet, readable
            // straight dimensions, tags and ordinates.
            return a.View == "(sheet)" || Read(a) != null || a.Tag || Layout.Ordinate(a);
        }

        // all text of an annotation, joined by "|"
        internal static string FrameText(Layout.Ann a)
        {
            try
            {
                var data = a.A.GetDisplayData() as DisplayData;
                if (data == null) return null;
                // With no text the result is empty, which MergeDuplicateFrames filters out.
                return string.Join("|", Enumerable.Range(0, data.GetTextCount()).Select(i => data.GetTextAtIndex(i)));
            }
            catch { return null; }
        }
    }
}
