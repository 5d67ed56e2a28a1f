/*
 * Geometry and placement helpers for SolidWorks drawings, part of the Layout class. Sheet-space
 * boxes are arrays in the order xmin, ymin, xmax, ymax, and the distance, overlap and clearance
 * tests all work on that layout. Ann records, gathered by Layout.Annotations, carry each
 * annotation's box, view name and kind. PlaceViewLabels reads those records once, finds each
 * view's name note and moves it into a free margin next to the view's outline. Other helpers test
 * whether an edge lies behind a section cut, delete stacked center marks and map model points to
 * sheet coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools {
static partial class Layout {
    static readonly Dictionary<string, List<double>> NominalCache = new Dictionary<string, List<double>>();
    // ISO 5455 scales 50:1 … 1:200 (ratio pairs)
    public static readonly double[][] IsoScales = {
        new[]{50.0,1.0},new[]{20.0,1.0},new[]{10.0,1.0},new[]{5.0,1.0},new[]{2.0,1.0},
        new[]{1.0,1.0},new[]{1.0,2.0},new[]{1.0,5.0},new[]{1.0,10.0},new[]{1.0,20.0},
        new[]{1.0,50.0},new[]{1.0,100.0},new[]{1.0,200.0}};

    /// <summary>
    /// One annotation read from a drawing; Box is used as xmin, ymin, xmax, ymax, and Geo is filled
    /// lazily, with GeoRead marking that it has been read.
    /// </summary>
    public sealed class Ann {
        public SolidWorks.Interop.sldworks.Annotation A;
        public string Name, Kind, View;
        public string Text, Source, Stated;
        public double[] Box;                           // sheet-relative
        public SolidWorks.Interop.sldworks.Dimension Dim; public string DimType; public double? ValueMm;
        public bool Reference, Hidden, Dangling, Tag, Riding; public string Sheet;
        public HashSet<string> Features;
        internal DimensionLayout.Geo Geo; internal bool GeoRead;
    }
    /// <summary>
    /// Width times height; an inverted box gives a negative area.
    /// </summary>
    internal static double BoxArea(double[] o) { return (o[2] - o[0]) * (o[3] - o[1]); }
    /// <summary>
    /// Each axis gap is clamped at zero, so a point inside the box gives 0; for box 0,0,1,1 and
    /// point 2,0.5 the gaps are 1 and 0, so the distance is 1.
    /// </summary>
    internal static double DistanceToBox(double x, double y, double[] b) { double dx = Math.Max(0d, Math.Max(b[0] - x, x - b[2])), dy = Math.Max(0d, Math.Max(b[1] - y, y - b[3])); return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// Returns an empty string when DimensionLayout.Read finds no geometry, otherwise "v" or "h".
    /// </summary>
    internal static string DimOrientation(Ann a) { var o = DimensionLayout.Read(a); if (o == null) return ""; if (!o.Horizontal) return "v"; return "h"; }
    /// <summary>
    /// Any COM failure while reading the tolerance counts as not basic.
    /// </summary>
    internal static bool IsBasic(Ann a) { try { var t = a.Dim == null ? null : a.Dim.Tolerance; return t != null && t.Type == (int)SolidWorks.Interop.swconst.swTolType_e.swTolBASIC; } catch { return false; } }
    /// <summary>
    /// Rounds to a 1e-4 grid with invariant culture so keys match across locales, e.g. 0.01234
    /// becomes "123".
    /// </summary>
    internal static string GridKey(double x) { return Math.Round(x * 10000).ToString(System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Takes the first number followed by x or X in the dimension text, so "4X" gives "4"; no
    /// match, no display dimension or an exception all give "1".
    /// </summary>
    internal static string InstanceCount(Ann a) { try { var t = a.A.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.DisplayDimension; var m = Regex.Match((t == null ? null : t.GetText(1)) ?? "", @"(\d+)\s*[xX]"); return m.Success ? m.Groups[1].Value : "1"; } catch { return "1"; } }
    /// <summary>
    /// Reads circle parameters from an edge or cylinder parameters from a face; matches when
    /// element 6 equals r within 1e-6 and the axis in elements 3 to 5 is parallel or antiparallel
    /// to u, which assumes both directions are unit length.
    /// </summary>
    internal static bool IsCoaxialRound(object e, double[] u, double r) { double[] p = null; var ed = e as SolidWorks.Interop.sldworks.Edge; if (ed != null) { var c = ed.GetCurve() as SolidWorks.Interop.sldworks.Curve; if (c != null && c.IsCircle()) p = U.Arr(c.CircleParams); } var f = e as SolidWorks.Interop.sldworks.Face2; if (f != null) { var s = f.GetSurface() as SolidWorks.Interop.sldworks.Surface; if (s != null && s.IsCylinder()) p = U.Arr(s.CylinderParams); } return p != null && p.Length >= 7 && Math.Abs(p[6] - r) < 1e-6 && Math.Abs(Math.Abs(p[3] * u[0] + p[4] * u[1] + p[5] * u[2]) - 1d) < 1e-6; }
    /// <summary>
    /// Squared form of DistanceToBox, for comparisons that need no square root.
    /// </summary>
    internal static double DistanceSqToBox(double[] q, double[] b) {
        double dx = Math.Max(0d, Math.Max(b[0] - q[0], q[0] - b[2])), dy = Math.Max(0d, Math.Max(b[1] - q[1], q[1] - b[3]));
        return dx * dx + dy * dy;
    }
    /// <summary>
    /// Rejects nb when any end of another dimension's dimension lines falls within 3e-3 of it, when
    /// any dimension or extension line hits it with the -1.5e-3 margin, or when it overlaps any
    /// other box by the 0.001 margin.
    /// </summary>
    internal static bool ClearOfMarkup(double[] nb, IEnumerable<DimensionLayout.Geo> geos, IEnumerable<double[]> others) {
        // not over any other dim's own witness/extension lines, and clear of other markup
        return !geos.Any(g => g.DimLines.SelectMany(l => new[] { new[] { l[0], l[1] }, new[] { l[2], l[3] } })
            .Any(p => p[0] >= nb[0] - 3e-3 && p[0] <= nb[2] + 3e-3 && p[1] >= nb[1] - 3e-3 && p[1] <= nb[3] + 3e-3)
            || g.DimLines.Concat(g.Extensions).Any(l => DimensionLayout.SegmentHitsBox(l, nb, -1.5e-3)))
            && !others.Any(o => Overlap(nb, o, 0.001));
    }
    internal static string AxisKey(double[] cp, out double[] o, out double[] u) {
        // Flips the direction so its components sum to zero or more, making opposite directions on
        // one axis give the same key.
        u = new[] { cp[3], cp[4], cp[5] }; if (u[0] + u[1] + u[2] < 0) u = u.Select(x => -x).ToArray();
        // Removes the component along u, leaving the axis point closest to the origin; for cp
        // 1,2,5 with direction 0,0,1, t is 5 and o is 1,2,0.
        double t = cp[0] * u[0] + cp[1] * u[1] + cp[2] * u[2]; o = new[] { cp[0] - t * u[0], cp[1] - t * u[1], cp[2] - t * u[2] };
        // Every point on the same axis gives the same key once rounded to five decimals.
        return string.Join(",", o.Concat(u).Select(x => Math.Round(x, 5).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
    public sealed class SheetSet { public SolidWorks.Interop.sldworks.ModelDoc2 Model; public List<Ann> Annotations = new List<Ann>(); public List<string[]> ViewModels = new List<string[]>(); }

    // An edge lies behind the cut when both its ends sit on the same side of the section plane
    // and no adjacent face lying on that plane crosses it.
    public static bool BehindCut(SolidWorks.Interop.sldworks.View sv, SolidWorks.Interop.sldworks.Edge e) {
        // The plane comes back as a normal and an offset d; a missing normal means the test cannot
        // apply.
        var plane = SectionPlane(sv);
        if (!plane.HasValue || plane.Value.Item1 == null) return false;
        var n = plane.Value.Item1; double d = plane.Value.Item2;
        try {
            var p = U.Arr(e.GetCurveParams2());
            if (p == null || p.Length < 6) return false;
            // Signed distances of the curve's start and end points from the plane.
            double s0 = n[0] * p[0] + n[1] * p[1] + n[2] * p[2] - d, s1 = n[0] * p[3] + n[1] * p[4] + n[2] * p[5] - d;
            // The negated comparisons make NaN fail too; both ends must be more than 3e-4 off the
            // plane and on the same side.
            if (!(Math.Abs(s0) > 3e-4) || !(Math.Abs(s1) > 3e-4) || Math.Sign(s0) != Math.Sign(s1)) return false;
            // An adjacent face on the plane that crosses it puts the edge in the cut; an unknown
            // crossing result counts as not crossing.
            foreach (var f in ((e.GetTwoAdjacentFaces2() as object[]) ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Face2>())
                if (EdgeOnFace(f, n) && Crosses(f, n, d).GetValueOrDefault()) return false;
            return true;
        } catch { return false; }
    }

    // Center marks sharing a position (0.2 mm grid) are duplicates; all but the first are deleted.
    public static int DedupeCenterMarks(SolidWorks.Interop.sldworks.DrawingDoc drw, SolidWorks.Interop.sldworks.View v) {
        var seen = new HashSet<string>();
        var md = (SolidWorks.Interop.sldworks.ModelDoc2)drw;
        int n = 0;
        try {
            // Clearing first ensures the delete below removes only the marks selected here.
            md.ClearSelection2(true);
            foreach (var cm in ((v.GetCenterMarks() as object[]) ?? new object[0]).OfType<SolidWorks.Interop.sldworks.CenterMark>()) {
                try {
                    var p = U.Arr(cm.GetPosition(0));
                    if (p == null || p.Length < 2) continue;
                    // Rounding at 5000 per unit gives the 0.2 mm grid named above.
                    string key = Math.Round(p[0] * 5000d).ToString() + "|" + Math.Round(p[1] * 5000d).ToString();
                    // The first mark seen at a position is kept.
                    if (seen.Add(key)) continue;
                    // Selections append, and only successful ones are counted.
                    if (cm.Select(true, null)) n++;
                } catch { }
            }
            // All duplicates go in one delete call; the finally block clears what remains
            // selected.
            if (n > 0) md.Extension.DeleteSelection2(0);
        } catch { n = 0; }
        finally { md.ClearSelection2(true); }
        return n;
    }

    // ---------- view-label placement ----------
    // A view's name label belongs in the open margin directly under its own drawing; when that
    // spot is off the sheet or taken by another view, it goes above, right or left instead.
    /// True for a note linked to its view's name or label property: it belongs to its
    /// parent view and is placed under it, not treated as ordinary sheet markup.
    public static bool IsViewLabel(Ann x) {
        if (x.Kind != "note") return false;
        // Matches the tags case-insensitively anywhere in the note's linked text; notes without
        // that text or with read errors are not labels.
        try { var n = x.A.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note; var s = (n == null ? null : n.PropertyLinkedText) ?? ""; return s.IndexOf("<VLNAME>", System.StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("<VLLABEL>", System.StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }

    /// <summary>
    /// Returns one description for each label moved.
    /// </summary>
    public static List<string> PlaceViewLabels(SolidWorks.Interop.sldworks.DrawingDoc drw) {
        var done = new List<string>();
        var all = Layout.Annotations(drw, false);
        var views = Dwg.Views(drw).Where(x => x.Type != (int)SolidWorks.Interop.swconst.swDrawingViewTypes_e.swDrawingSheet).ToList();
        // Views without an outline are left out of the overlap test below.
        var outlines = views.Select(x => new { W = x.GetName2(), O = Outline(x) }).Where(x => x.O != null).ToList();
        string OrientOf(SolidWorks.Interop.sldworks.View x) { try { return x.GetOrientationName() ?? ""; } catch { return ""; } }
        // each view's label: its linked name/label note, else a plain note that reads as its name
        var labelOf = new List<KeyValuePair<SolidWorks.Interop.sldworks.View, Ann>>();
        foreach (var v in views) {
            // A linked label note with a box takes priority over the text fallback below.
            var lbl = all.FirstOrDefault(x => x.View == v.GetName2() && IsViewLabel(x) && x.Box != null);
            if (lbl != null) { labelOf.Add(new KeyValuePair<SolidWorks.Interop.sldworks.View, Ann>(v, lbl)); continue; }
            // no linked note: the view's name note may sit at sheet scope as a plain mis-scoped note
            if (v.Type == (int)SolidWorks.Interop.swconst.swDrawingViewTypes_e.swDrawingSectionView || v.Type == (int)SolidWorks.Interop.swconst.swDrawingViewTypes_e.swDrawingDetailView) continue;
            // Any orientation name containing "metric" lets sheet-scope notes reading ISOMETRIC
            // count for this view.
            bool iso = OrientOf(v).IndexOf("metric", StringComparison.OrdinalIgnoreCase) >= 0;
            // A sheet-scope "TAG LOCATIONS" note is claimed only when exactly one view references
            // a document.
            var cand = all.FirstOrDefault(x => x.Kind == "note" && x.Box != null && !x.Tag && !IsViewLabel(x)
                && (x.View == v.GetName2()
                    || (iso && x.View == "(sheet)" && (x.Text ?? "").IndexOf("ISOMETRIC", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (x.View == "(sheet)" && (x.Text ?? "").TrimStart().StartsWith("TAG LOCATIONS", StringComparison.OrdinalIgnoreCase) && views.Count(o => o.ReferencedDocument != null) == 1))
                // a single short line that reads as a view name or scale
                && !(x.Text ?? "").Trim().Contains("\n") && (x.Text ?? "").Trim().Length > 2 && (x.Text ?? "").Trim().Length < 60
                && System.Text.RegularExpressions.Regex.IsMatch(x.Text ?? "", @"\bSCALE\s*\d|ISOMETRIC|\bVIEW\b|\bSIDE\b|\bWALL\b|LOCATIONS", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            if (cand != null) labelOf.Add(new KeyValuePair<SolidWorks.Interop.sldworks.View, Ann>(v, cand));
        }
        foreach (var kv in labelOf) {
            var v = kv.Key; var label = kv.Value;
            try {
                var o = Outline(v); if (o == null) continue;
                var lb = label.Box; double lw = lb[2] - lb[0], lh = lb[3] - lb[1];
                double cx = (o[0] + o[2]) / 2.0;
                // Lower becomes the lowest bottom edge among this view's other boxes whose top
                // lies between 0.04 below and 2e-3 above the outline's bottom and that overlap it
                // horizontally, so the label clears them.
                double lower = o[1];
                foreach (var n in all.Where(x => x.View == v.GetName2()
                    && !System.Object.ReferenceEquals(x, label) && x.Box != null
                    && x.Box[3] <= o[1] + 2e-3 && o[1] - x.Box[3] < 0.04
                    && x.Box[2] > o[0] && x.Box[0] < o[2]))
                    lower = Math.Min(lower, n.Box[1]);
                // Already placed: the label sits under lower with less than 0.012 gap and its
                // centre is within the larger of 0.010 or a quarter of the view width, e.g. 0.025
                // for a view 0.1 wide.
                if (lb[3] <= lower + 1e-3 && lower - lb[3] < 0.012 && Math.Abs((lb[0] + lb[2]) / 2.0 - cx) < Math.Max(0.010, (o[2] - o[0]) * 0.25)) continue;
                double my = (o[1] + o[3]) / 2.0;
                // Candidates in order of preference, each 0.004 from the view: below, above,
                // right, left.
                var saddles = new[] {
                    new[] { cx - lw / 2, lower - 0.004 - lh, cx + lw / 2, lower - 0.004 },
                    new[] { cx - lw / 2, o[3] + 0.004, cx + lw / 2, o[3] + 0.004 + lh },
                    new[] { o[2] + 0.004, my - lh / 2, o[2] + 0.004 + lw, my + lh / 2 },
                    new[] { o[0] - 0.004 - lw, my - lh / 2, o[0] - 0.004, my + lh / 2 }
                };
                // The first candidate inside the sheet that touches no other view's outline wins;
                // other annotations are not checked here.
                var sb = saddles.FirstOrDefault(s => Inside(s, SheetSize(drw), 0.0)
                    && !outlines.Any(x => x.W != v.GetName2() && s[0] < x.O[2] && s[2] > x.O[0] && s[1] < x.O[3] && s[3] > x.O[1]));
                if (sb == null) continue;
                var cp = U.Arr(label.A.GetPosition());
                if (cp == null) continue;
                // The position is shifted by the box's offset, so this works even when the
                // position point is not the box corner.
                label.A.SetPosition2(cp[0] + (sb[0] - lb[0]), cp[1] + (sb[1] - lb[1]), 0.0);
                done.Add(label.Text + " under " + v.GetName2());
            } catch { }
        }
        return done;
    }

    // ---------- dimension placement ----------
    public static double[] ModelToSheetM(SolidWorks.Interop.sldworks.View v, double[] m) {
        // Reads the transform as rotation in elements 0 to 8, translation in 9 to 11 and scale in
        // 12; the model point is rotated, scaled and offset, and its depth is dropped.
        var t = U.Arr(v.ModelToViewTransform.ArrayData);
        return new[] { (m[0] * t[0] + m[1] * t[3] + m[2] * t[6]) * t[12] + t[9],
                       (m[0] * t[1] + m[1] * t[4] + m[2] * t[7]) * t[12] + t[10] };
    }
    public static double[] ModelToSheet(ToolContext ctx, SolidWorks.Interop.sldworks.View v, double[] mm) {
        var um = (SolidWorks.Interop.sldworks.MathUtility)ctx.App.GetMathUtility();
        // A missing third coordinate is taken as 0.
        var p = (SolidWorks.Interop.sldworks.MathPoint)um.CreatePoint(new[] { U.M(mm[0]), U.M(mm[1]), U.M(mm.Length > 2 ? mm[2] : 0) });
        // Unlike ModelToSheetM, MathUtility applies the view transform here, and only x and y are
        // returned.
        p = (SolidWorks.Interop.sldworks.MathPoint)p.MultiplyTransform(v.ModelToViewTransform);
        var a = U.Arr(p.ArrayData);
        return new[] { a[0], a[1] };
    }
}
}
