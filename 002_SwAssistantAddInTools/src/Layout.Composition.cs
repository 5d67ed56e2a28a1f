using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools;

using static U;

/// <summary>
/// Sheet composition: where the views go so that nothing overlaps.
/// </summary>
static partial class Layout
{
    /// <summary>
    /// Arrange the views on the active sheet. The first model view is the main
    /// view. The other views are walked outward from it one at a time, each
    /// onto the nearest free space beside, above or below the block placed so
    /// far. The block is then moved to the sheet's top left corner, and the
    /// notes are stacked in a column to its right. Returns whether everything
    /// fits, the problems found and each view's outline.
    /// </summary>
    public static Dictionary<string, object?> AutoLayout(SolidWorks.Interop.sldworks.DrawingDoc drw)
    {
        var sheet = SheetSize(drw);
        var views = Dwg.Views(drw).ToList();
        var main = views.FirstOrDefault(v => v.ReferencedDocument != null)
            ?? throw new ToolException("The drawing has no model views.");
        // Detail and standard (isometric) views go in the notes column; the other views around the main one.
        bool Annotatable(SolidWorks.Interop.sldworks.View sv) => sv != main && (sv.Type == (int)swDrawingViewTypes_e.swDrawingDetailView || sv.Type == (int)swDrawingViewTypes_e.swDrawingStandardView);
        bool Arrangeable(SolidWorks.Interop.sldworks.View sv) => sv != main && !Annotatable(sv);
        static double[]? Union(IEnumerable<SolidWorks.Interop.sldworks.View> vs) =>
            vs.Select(Outline).Where(o => o != null).ToList() is { Count: > 0 } all
                ? new[]{all.Min(o => o![0]),all.Min(o => o![1]),all.Max(o => o![2]),all.Max(o => o![3])}
                : null;
        // The side (sub) views are walked outward one at a time, each onto the
        // nearest free space in the direction it came from, and the claimed
        // block grows to include it - so a tall side grows upward instead of
        // settling one gap from the main outline and overlapping its label.
        var sides = views.Where(Arrangeable).ToList();
        var mo = Outline(main);
        if (mo != null)
        {
            // The claimed block starts as the main outline (left, bottom, right, top) and only
            // grows as side views are placed.
            double below = mo[1], above = mo[3], right = mo[2], left = mo[0];
            var mcx = (mo[0]+mo[2])/2; var mcy = (mo[1]+mo[3])/2;
            foreach (var v in sides.Where(v => !v.Hidden)) // hidden helper views never claim space
            {
                var o = Outline(v); if (o == null) continue;
                var w = o[2]-o[0]; var h = o[3]-o[1]; var cx = (o[0]+o[2])/2; var cy = (o[1]+o[3])/2;
                // Captured before either attempt, so a failed attempt always restores the original
                // place.
                var p = U.Arr(v.Position);
                // Place the view 20 mm beyond the current block edge on its own side of the main
                // view. The move is applied as a shift of Position, because Position need not be
                // the outline centre.
                bool Vertical() { var ny = cy < mcy ? below-0.020-h/2 : above+0.020+h/2;
                    v.Position = new[]{p[0], p[1]+(ny-cy)};
                    var r = Outline(v);
                    // If the outline centre did not land within 2 mm of the target, the saved
                    // position is restored and false is returned, so the caller can try the other
                    // direction.
                    if (r == null || Math.Abs((r[1]+r[3])/2-ny) > 0.002) { v.Position = p; return false; }
                    if (cy < mcy) below = ny-h/2; else above = ny+h/2; return true; }
                bool Horizontal() { var nx = cx > mcx ? right+0.020+w/2 : left-0.020-w/2;
                    v.Position = new[]{p[0]+(nx-cx), p[1]};
                    var r = Outline(v);
                    if (r == null || Math.Abs((r[0]+r[2])/2-nx) > 0.002) { v.Position = p; return false; }
                    if (cx > mcx) right = nx+w/2; else left = nx-w/2; return true; }
                // The axis with the larger offset from the main centre is tried first. A view 10
                // mm right of and 80 mm below the main centre goes vertical first, then horizontal
                // if that fails.
                if (Math.Abs(cx-mcx) < Math.Abs(cy-mcy)) { if (!Vertical()) Horizontal(); }
                else if (!Horizontal()) Vertical();
            }
        }
        var cur = Union(sides);
        var m0 = U.Arr(main.Position);
        // Shift so the block's left edge sits 34 mm from the sheet edge and its top 34 mm below
        // the sheet top. On a 297 mm high sheet the top lands at 263 mm.
        main.Position = new[]{m0[0]+0.034-cur![0], m0[1]+(sheet[1]-0.022-0.012)-cur[3]};
        // The notes column: beside the views, filled top to bottom, starting a
        // new column to the right when the space below runs out.
        cur = Union(sides); var noteX = cur![2]+0.025; var y = sheet[1]-0.022-0.005; var colW = 0d;
        foreach (var n in views.Where(Annotatable))
        {
            var o = Outline(n); if (o == null) continue;
            var w = o[2]-o[0]; var h = o[3]-o[1];
            // The 190 mm x 70 mm title block sits at the bottom right. A column reaching into that
            // width stops 80 mm up, otherwise 22 mm up.
            var wrap = noteX+w > sheet[0]-0.19 ? 0.080 : 0.022; // stop above the title block where the column reaches over it
            // The new column is shifted by the widest note of the previous column plus the 25 mm gap.
            if (y-h < wrap) { noteX += colW+0.025; y = sheet[1]-0.022-0.005; colW = 0; }
            var p = U.Arr(n.Position);
            // Move so that the note's outline, not its position point, is centred in the column
            // with its top at y.
            n.Position = new[]{p[0]+((noteX+w/2)-(o[0]+o[2])/2), p[1]+((y-h/2)-(o[1]+o[3])/2)};
            y -= h+0.025;
            colW = Math.Max(colW, w);
        }
        var problems = new List<string>();
        var rendered = views
            .Select(v => (v, o: Outline(v)))
            .Where(t => t.o != null).ToList();
        foreach (var (v,o) in rendered)
        {
            // Allow 1 mm of tolerance at the sheet edge.
            if (!Inside(o!, sheet, 0.001)) problems.Add(v.GetName2()+" does not fit on the sheet - use a smaller scale or a larger sheet");
            if (Overlap(o!, new[]{sheet[0]-0.19,0,sheet[0],0.070})) problems.Add(v.GetName2()+" runs into the title block area");
        }
        // Every pair is checked once. Outlines closer than 8 mm are reported.
        for (int i=0;i<rendered.Count;i++) for (int j=i+1;j<rendered.Count;j++)
            if (Overlap(rendered[i].o!, rendered[j].o!, 0.008)) problems.Add(rendered[i].v.GetName2()+" and "+rendered[j].v.GetName2()+" are too close");
        return new Dictionary<string,object?> {
            ["fits"] = problems.Count == 0,
            ["problems"] = problems,
            ["views"] = rendered.Select(t => (object?)new { name = t.v.GetName2(), outline_mm = Mm(t.o!) }).ToList(),
        };
    }

    /// <summary>Inner edge of the sheet border: left, bottom, right, top.</summary>
    public static double[] Border(double[] sheet) => new[]{0.026, 0.013, sheet[0]-0.016, sheet[1]-0.013};

    /// <summary>The first candidate centre where a w x h box is free; the last candidate when none is.</summary>
    public static double[] FreeSpot(SolidWorks.Interop.sldworks.DrawingDoc drw, double w, double h, IEnumerable<double[]> candidates) =>
        FreeSpotOrNull(drw, w, h, candidates) ?? candidates.Last();

    /// <summary>The first candidate centre where a w x h box stays on the sheet,
    /// clear of the title block and of every view; null when none is.</summary>
    public static double[]? FreeSpotOrNull(SolidWorks.Interop.sldworks.DrawingDoc drw, double w, double h, IEnumerable<double[]> candidates)
    {
        var sheet = SheetSize(drw);
        var taken = Dwg.Views(drw).Select(Outline).Where(o => o != null).ToList();
        // Same 190 mm x 70 mm title block area as in AutoLayout.
        var title = new[]{sheet[0]-0.19, 0, sheet[0], 0.070};
        foreach (var c in candidates)
        {
            var box = new[]{c[0]-w/2, c[1]-h/2, c[0]+w/2, c[1]+h/2};
            if (Inside(box, sheet, -0.020) && !Overlap(box, title, 0.005) && !taken.Any(o => Overlap(box, o!, 0.012))) return c;
        }
        return null;
    }

    /// <summary>Candidate centres for a w x h box, 10 mm apart, from the top right corner leftward and downward.</summary>
    public static IEnumerable<double[]> Grid(SolidWorks.Interop.sldworks.DrawingDoc drw, double w, double h)
    {
        var sheet = SheetSize(drw);
        // Rows run top down and each row runs right to left. The sequence is empty when the box is
        // too large for the sheet.
        for (var y = sheet[1]-0.03-h/2; y > h/2+0.02; y -= 0.01)
            for (var x = sheet[0]-0.03-w/2; x > w/2+0.02; x -= 0.01)
                yield return new[]{x, y};
    }

    /// <summary>Cross-view non_nominal_value comparator: the nominal sizes a
    /// part offers, from its flat face planes, its cylinder and cone axes and
    /// the radii of its round faces. Null for assemblies, and cached per model
    /// state.</summary>
    public static List<double>? NominalValues(SolidWorks.Interop.sldworks.ModelDoc2 model)
    {
        var part = model as SolidWorks.Interop.sldworks.PartDoc;
        if (part == null) return null; // assemblies keep their own part nominals
        var bodies = ((part.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true) as object[]) ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Body2>().ToList();
        // The key changes with the path (or title when unsaved), the face count and the summed
        // body box coordinates, so an edited model misses the cache.
        var key = (model.GetPathName() ?? model.GetTitle())+"|"+bodies.Sum(b => b.GetFaceCount())+"|"+Math.Round(bodies.Sum(b => { try { return U.Arr(b.GetBodyBox()).Sum(); } catch { return 0d; } }), 7);
        // A hit returns the stored list itself, shared by every caller.
        lock (NominalCache) if (NominalCache.TryGetValue(key, out var hit)) return hit;
        var planes = new Dictionary<string,(double[] normal,List<double> coords)>();
        var cyls = new List<(double[] center, double[] axis, double radius)>();
        var fills = new List<double>();
        // Faces by their own surface parameters: a flat face's plane carries
        // its coordinate along its normal purely by geometry.
        static double[] Canon(double[] x) { var r = Math.Sqrt(x[0]*x[0]+x[1]*x[1]+x[2]*x[2]); var u = x.Select(v => v/r).ToArray(); var d = Math.Abs(u[0]) >= Math.Abs(u[1]) && Math.Abs(u[0]) >= Math.Abs(u[2]) ? 0 : Math.Abs(u[1]) >= Math.Abs(u[2]) ? 1 : 2; return u[d] < 0 ? u.Select(v => -v).ToArray() : u; }
        // Rounding to 4 places lets nearly equal normals share one family.
        static string Key(double[] n) => string.Join(",", n.Select(v => Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        foreach (var body in bodies) foreach (var f in ((body.GetFaces() as object[]) ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Face2>()) try {
            var s = (SolidWorks.Interop.sldworks.Surface)f.GetSurface();
            if (s.IsPlane() && U.Arr(s.PlaneParams) is { Length: >= 6 } p) { // normal xyz, point xyz: coordinate along its normal
                var n = Canon(new[]{p[0],p[1],p[2]});
                if (!planes.TryGetValue(Key(n), out var g)) planes[Key(n)] = g = (n, new());
                // Point dot normal is the plane's signed offset from the origin. Normal (0,0,1)
                // through z = 0.025 m gives 25 mm. Canon flips opposite normals into the same
                // direction, so the faces on both sides of a feature fall into one family.
                g.coords.Add(U.Mm(p[3]*n[0]+p[4]*n[1]+p[5]*n[2]));
            }
            else if (s.IsCylinder() && U.Arr(s.CylinderParams) is { Length: >= 7 } c) { // origin xyz, axis xyz, radius
                cyls.Add(((new[]{c[0],c[1],c[2]}), Canon(new[]{c[3],c[4],c[5]}), c[6]));
                fills.Add(U.Mm(c[6]));
            }
            else if (s.IsCone() && U.Arr(s.ConeParams) is { Length: >= 7 } k) {
                // A cone has no single radius, so it adds no silhouette lines. The radii of its
                // circular edges are used instead.
                cyls.Add(((new[]{k[0],k[1],k[2]}), Canon(new[]{k[3],k[4],k[5]}), 0d));
                foreach (var e in ((f.GetEdges() as object[]) ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Edge>()) if (e.GetCurve() is SolidWorks.Interop.sldworks.Curve cv && cv.IsCircle()) { var q = U.Arr(cv.CircleParams); if (q != null && q.Length >= 7) fills.Add(U.Mm(q[6])); }
            }
            else if (s.IsTorus()) { var q = U.Arr(s.TorusParams); if (q != null && q.Length >= 8) fills.Add(U.Mm(q[7])); } // the round's own radius
        } catch { }
        // A cylinder or cone axis lying along a plane family adds its position
        // to that family, and for a cylinder also its two silhouette lines.
        foreach (var p in planes.Values.ToList()) foreach (var c in cyls)
            if (Math.Abs(c.axis[0]*p.normal[0]+c.axis[1]*p.normal[1]+c.axis[2]*p.normal[2]) < 1e-6)
            {
                // The axis lies parallel to this plane family. A centre at 40 mm with a 5 mm
                // radius adds 35, 40 and 45.
                var along = U.Mm(c.center[0]*p.normal[0]+c.center[1]*p.normal[1]+c.center[2]*p.normal[2]);
                p.coords.Add(along);
                if (c.radius > 0) { p.coords.Add(along-U.Mm(c.radius)); p.coords.Add(along+U.Mm(c.radius)); }
            }
        // A principal direction square to an axis that has no flat face of its
        // own still gets the axis positions along it as a family.
        foreach (var axis in cyls.Select(c => c.axis).GroupBy(Key).Select(g => g.First()))
            foreach (var n in new[]{new[]{1d,0,0},new[]{0d,1,0},new[]{0d,0,1}})
                if (Math.Abs(axis[0]*n[0]+axis[1]*n[1]+axis[2]*n[2]) < 1e-6 && !planes.ContainsKey(Key(n)))
                    planes[Key(n)] = (n, cyls.Where(c => Math.Abs(c.axis[0]*n[0]+c.axis[1]*n[1]+c.axis[2]*n[2]) < 1e-6).Select(c => U.Mm(c.center[0]*n[0]+c.center[1]*n[1]+c.center[2]*n[2])).ToList());
        // Coordinates are rounded to 4 decimal places of a millimetre before comparison.
        var value = DrawingRules.Nominals(planes.Values.Select(p => (IList<double>)p.coords.Select(v => Math.Round(v, 4)).ToList()), fills, 400);
        // Past 20 entries the whole cache is dropped, not just the oldest entry.
        lock (NominalCache) { if (NominalCache.Count > 20) NominalCache.Clear(); NominalCache[key] = value; }
        return value;
    }

    /// <summary>Finding for one annotation: a sized dimension value that is
    /// no size of the model - ordinate and hidden dimensions exempt.</summary>
    public static string? NonNominal(Ann a, List<double>? nominal)
    {
        // A linear, diameter or radial dimension whose value is no size of the model.
        if (nominal == null || a.Kind != "dimension" || !a.ValueMm.HasValue || a.Hidden || Ordinate(a)) return null;
        var type = a.DimType ?? "";
        // Any type containing "linear" counts. Diameter and radial must match exactly.
        if (!type.Contains("linear") && type != "diameter" && type != "radial") return null;
        var v = Math.Abs(a.ValueMm.Value);
        // Zero values are skipped. Values within 0.010 mm of a nominal pass.
        if (v < 1e-6 || DrawingRules.IsNominal(v, nominal, 0.010)) return null;
        var near = DrawingRules.Nearest(v, nominal);
        return $"non_nominal_value ({v:0.###} mm is no size of the model - nearest {near:0.###}: it measures through a round or to a silhouette/tangent line; dimension the faces that define the feature, in a cut square to them)";
    }

    /// <summary>Size of the model as shown by this view; used to scale signals.</summary>
    public static double ModelSize(SolidWorks.Interop.sldworks.View v)
    {
        try
        {
            double[]? box = null;
            if (v.ReferencedDocument is SolidWorks.Interop.sldworks.PartDoc p) box = Arr(p.GetPartBox(true));
            else if (v.ReferencedDocument is SolidWorks.Interop.sldworks.AssemblyDoc a) box = Arr(a.GetBox(0));
            if (box == null || box.Length < 6) return 0;
            // This is the box diagonal in metres. A box of 0.03 x 0.04 x 0 gives 0.05. It returns
            // 0 on failure or with no model.
            return Math.Sqrt(Math.Pow(box[3]-box[0],2)+Math.Pow(box[4]-box[1],2)+Math.Pow(box[5]-box[2],2));
        }
        catch { return 0; }
    }
}
