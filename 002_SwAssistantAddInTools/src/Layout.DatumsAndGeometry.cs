using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static partial class Layout
    {
        /// <summary>Slides each flagged datum tag along the model edge it is attached to, in steps of up to
        /// 40 mm either way, until its box clears the dimensions and other annotations of its view. Returns
        /// one line per moved tag.</summary>
        public static List<string> UnalignDatums(DrawingDoc drw)
        {
            var moved = new List<string>();
            var anns = Annotations(drw, false);
            var flags = Flags(drw, anns);
            // View names must be unique; ToDictionary throws on a duplicate before any tag is
            // handled.
            var views = Dwg.Views(drw).ToDictionary(x => x.GetName2(), x => x);
            // Only datum tags that carry at least one flag are moved.
            foreach (var dt in anns.Where(x => x.A.GetSpecificAnnotation() is DatumTag && flags.TryGetValue(x, out var fl) && fl.Count > 0))
            {
                try
                {
                    if (!views.TryGetValue(dt.View, out var view)) continue;
                    var edge = (dt.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Edge>().FirstOrDefault();
                    var cp = edge == null ? null : U.Arr(edge.GetCurveParams2());
                    // The first six curve parameters are the edge's start and end points in model
                    // space.
                    if (cp == null || cp.Length < 6) continue;
                    var e0 = ModelToSheetM(view, new[] { cp[0], cp[1], cp[2] });
                    var e1 = ModelToSheetM(view, new[] { cp[3], cp[4], cp[5] });
                    double ux = e1[0] - e0[0], uy = e1[1] - e0[1], len = Math.Sqrt(ux * ux + uy * uy);
                    if (len < 0.004) continue;                   // edge under 4 mm on the sheet: no room to slide
                    ux /= len; uy /= len;
                    // Leader points come as flat x,y,z triples, so the last point starts three
                    // from the end.
                    var lp = U.Arr(dt.A.GetLeaderPointsAtIndex(0));
                    var pos = lp == null || lp.Length < 3 ? null : U.Arr(dt.A.GetPosition());
                    if (pos == null) continue;
                    var box = dt.Box;
                    var first = new[] { lp[0], lp[1] };
                    var last = new[] { lp[lp.Length - 3], lp[lp.Length - 2] };
                    // the leader end farther from the tag's box is the one on the edge
                    var attach = DistanceToBox(first, box) >= DistanceToBox(last, box) ? first : last;
                    // Distance of the attachment point from the edge start, measured along the
                    // edge on the sheet, in metres.
                    double at = (attach[0] - e0[0]) * ux + (attach[1] - e0[1]) * uy;
                    var geos = anns.Where(x => x != dt && x.View == dt.View && x.DimType != null).Select(DimensionLayout.Read).Where(x => x != null).ToList();
                    var others = anns.Where(x => x != dt && x.View == dt.View && x.DimType == null).Select(x => x.Box).ToList();
                    // Steps in metres (8 to 40 mm) grow in size and alternate sides, so the
                    // smallest move that clears is taken.
                    foreach (var step in new[] { 0.008, -0.008, 0.014, -0.014, 0.02, -0.02, 0.028, -0.028, 0.04, -0.04 })
                    {
                        double along = at + step;
                        // Example: at 5 mm on a 30 mm edge, +8 mm lands at 13 mm and is tried,
                        // while -8 mm lands at -3 mm and is skipped.
                        if (along < 0.002 || along > len - 0.002) continue;   // stay 2 mm inside the edge
                        double sx = ux * step, sy = uy * step;
                        if (!IsClear(new[] { box[0] + sx, box[1] + sy, box[2] + sx, box[3] + sy }, geos, others)) continue;
                        // Leader end and tag position shift by the same vector along the edge, so
                        // the leader stays on the edge and the tag keeps its offset from it.
                        dt.A.SetLeaderAttachmentPointAtIndex(0, attach[0] + sx, attach[1] + sy, 0.0);
                        dt.A.SetPosition2(pos[0] + sx, pos[1] + sy, 0.0);
                        moved.Add(string.Format("datum {0} ({1}) slid {2:0} mm along its face, clear of the dimensions",
                            (dt.A.GetSpecificAnnotation() as DatumTag)?.GetLabel(), dt.View, U.Mm(step)));
                        break;
                    }
                }
                catch { }
            }
            // The drawing is redrawn only when at least one tag moved.
            if (moved.Count > 0) ((ModelDoc2)drw).GraphicsRedraw2();
            return moved;
        }

        public static object Row(Ann a, List<string> f)
        {
            return new Dictionary<string, object>
            {
                ["name"] = a.Name,
                ["kind"] = a.DimType != null ? "dimension/" + a.DimType : a.Kind,
                ["view"] = a.View,
                ["text"] = a.Text?.Length > 160 ? a.Text.Substring(0, 160) + "…" : a.Text,
                ["box_mm"] = Mm(a.Box),
                ["hidden"] = a.Hidden,
                ["flags"] = f
            };
        }

        /// <summary>A standard (ISO 5455 / common) scale equal to, or just smaller than, the requested ratio.</summary>
        public static double[] Standard(double ratio)
        {
            // Takes the first entry whose ratio is not above the requested one, so this is the
            // nearest standard only while IsoScales runs from largest to smallest. The 1e-9
            // relative slack lets a ratio equal to a standard up to rounding pick that standard. A
            // ratio below every entry gets the last one.
            return IsoScales.FirstOrDefault(sc => sc[0] / sc[1] <= ratio * (1 + 1e-9)) ?? IsoScales[IsoScales.Length - 1];
        }

        public static bool IsStandard(double ratio)
        {
            // The match is relative (1e-6 of the ratio), so one tolerance serves both 10:1 and
            // 1:100.
            return IsoScales.Any(sc => Math.Abs(sc[0] / sc[1] - ratio) <= ratio * 1e-6);
        }

        public static string Text(double[] sc)
        {
            // "0.###" drops trailing zeros: [2,1] gives "2:1" and [1,2.5] gives "1:2.5".
            return string.Format("{0:0.###}:{1:0.###}", sc[0], sc[1]);
        }

        /// <summary>"2:1" → [2,1], snapped to a standard scale; "1:5" → [1,5]. Null/empty → auto.</summary>
        public static double[] ParseScale(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Either ':' or '/' separates the parts, so "1/5" reads like "1:5". More than one
            // separator gives three parts and throws. Zero or negative parts also throw, and only
            // blank text means auto.
            var parts = s.Split(':', '/');
            if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && n > 0 && d > 0)
                return Standard(n / d);
            throw new ToolException("Scale must look like '2:1' or '1:5' (got '" + s + "').");
        }

        /// <summary>Sheet-global (x,y) → view sketch coordinates, the space IVSketchManager.CreateNote reads.
        /// The point is carried through the view sketch's ModelToSketchTransform; without one the view
        /// position is simply subtracted.</summary>
        public static double[] SheetToViewSketch(ToolContext ctx, View v, double x, double y)
        {
            try
            {
                var sk = v.GetSketch() as Sketch;
                var m = sk?.ModelToSketchTransform;
                if (m != null)
                {
                    var mu = (MathUtility)ctx.App.GetMathUtility();
                    var p = (MathPoint)((MathPoint)mu.CreatePoint(new[] { x, y, 0.0 })).MultiplyTransform(m);
                    var d = U.Arr(p.ArrayData);
                    return new[] { d[0], d[1] };
                }
            }
            catch { }
            // Without a transform, a missing position counts as the origin, and the point is
            // returned unchanged.
            var o = U.Arr(v.Position) ?? new double[2];
            return new[] { x - o[0], y - o[1] };
        }

        /// <summary>Converts a LENGTH measured on the drawing sheet into view-sketch units (what
        /// IVSketchManager.CreateNote uses for its width): multiplied by the scale element (the 13th) of the
        /// view sketch's ModelToSketchTransform, or divided by the view scale when there is no transform.</summary>
        public static double SheetToViewSketchLength(View v, double length)
        {
            try
            {
                var sk = v.GetSketch() as Sketch;
                var mt = sk?.ModelToSketchTransform;
                var mtd = mt == null ? null : U.Arr(mt.ArrayData);
                // Element 12 of a MathTransform array is its scale; elements 0..8 are rotation and
                // 9..11 translation.
                if (mtd != null && mtd.Length > 12 && mtd[12] > 1e-9) return length * mtd[12];
            }
            catch { }
            // Fallback: at a view scale of 0.5, 10 mm on the sheet becomes 20 mm. Math.Max keeps a
            // zero scale from dividing by zero.
            return length / Math.Max(1e-9, v.ScaleDecimal);
        }

        /// <summary>Centre-lines for the holes and bosses of a part view. The cylindrical faces of the solid
        /// bodies are grouped by axis and radius; a group whose faces together sweep at least 0.9 of a turn,
        /// with its axis roughly in the sheet plane, gets one centre-line per axis (the widest radius), placed
        /// with DrawingDoc.InsertCenterLine2 on a visible face of that axis — unless its midpoint lies outside
        /// the view outline or a centre-line already runs along it. Returns how many were added.</summary>
        public static int AddCenterlines(DrawingDoc drw, View v)
        {
            var md = v.ReferencedDocument as PartDoc; if (md == null) return 0;
            var m = U.Arr(v.ModelToViewTransform.ArrayData);
            // Component of a model direction along the view's third column, the viewing direction.
            // A value near 0 means the direction lies in the sheet plane.
            double Along(double[] dv) => dv[0] * m[2] + dv[1] * m[5] + dv[2] * m[8];
            if (m == null || m.Length < 13) return 0;
            var cyls = new Dictionary<string, (string Line, double[] P0, double[] Dir, double R, double Sweep, double Lo, double Hi)>();
            foreach (var body in (md.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
            foreach (var f in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
            {
                try {
                    var s = f.GetSurface() as Surface;
                    if (s == null || !s.IsCylinder()) continue;
                    var cp = U.Arr(s.CylinderParams);
                    if (cp == null || cp.Length < 7 || cp[6] < 3e-4) continue;  // ≥ 0.3 mm radius
                    var line = AxisKey(cp, out var p0, out var axis);
                    if (Math.Abs(Along(axis)) > 0.05) continue;                 // axis roughly in the sheet plane
                    var box = U.Arr(f.GetBox());                                 // axial extent from the box corners
                    double lo = double.MaxValue, hi = double.MinValue;
                    for (int c = 0; c < 8; c++)
                    {
                        // Bits 0, 1 and 2 of c choose min or max x, y and z, so the loop visits
                        // all 8 corners of the face box, each projected onto the axis.
                        double al = (box[(c & 1) == 0 ? 0 : 3] * axis[0] + box[(c & 2) == 0 ? 1 : 4] * axis[1] + box[(c & 4) == 0 ? 2 : 5] * axis[2]);
                        lo = Math.Min(lo, al); hi = Math.Max(hi, al);
                    }
                    if (hi - lo < 1e-6) continue;
                    // Faces sharing an axis line and a radius (rounded to 1 µm) share a key. A
                    // cylinder split into two half faces is therefore summed into one entry.
                    var key = line + "|" + Math.Round(cp[6], 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // A full turn has area 2πrL, so this yields 2π for a whole cylinder. Example:
                    // r 5 mm, length 10 mm, area 157 mm² gives 157 / 50 = π, half a turn. Each
                    // face's own length is used, not the group's.
                    double sweep = f.GetArea() / (cp[6] * (hi - lo));            // angle the face turns through
                    // On merging, the first face's point and direction are kept, the radius is the
                    // larger, sweeps add up, and the axial range widens to cover both faces.
                    cyls[key] = cyls.TryGetValue(key, out var ex)
                        ? (line, ex.P0, ex.Dir, Math.Max(ex.R, cp[6]), ex.Sweep + sweep, Math.Min(ex.Lo, lo), Math.Max(ex.Hi, hi))
                        : (line, p0, axis, cp[6], sweep, lo, hi);
                } catch { }
            }
            // per axis, the widest of the near-complete cylinders (faces sweeping ≥ 0.9 of a turn)
            var axes = cyls.Values.Where(c => c.Sweep >= 1.8 * Math.PI).GroupBy(c => c.Line)
                .Select(g => g.OrderByDescending(c => c.R).First()).ToList();
            if (axes.Count == 0) return 0;
            // visible cylindrical faces: the centre-line is inserted on one of these
            var vis = new List<(Face2 F, string Line)>();
            try {
                foreach (var f in (v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Face) as object[] ?? new object[0]).OfType<Face2>())
                try {
                    var s = f.GetSurface() as Surface; if (s == null || !s.IsCylinder()) continue;
                    var cp = U.Arr(s.CylinderParams); if (cp == null || cp.Length < 7) continue;
                    vis.Add((f, AxisKey(cp, out _, out _)));
                } catch { }
            } catch { }
            // centre-lines already in the view (their sheet boxes)
            var have = new List<double[]>();
            try { foreach (var o in v.GetCenterLines() as object[] ?? new object[0])
                    try { if ((o as Centerline)?.GetAnnotation() is Annotation cla && DrawnBox(cla) is double[] chb) have.Add(chb); } catch { }
            } catch { }
            double[] outline = Outline(v);
            var sk = (ModelDoc2)drw;
            int n = 0;
            foreach (var c in axes)
            {
                var f = vis.Where(x => x.Line == c.Line).Select(x => x.F).FirstOrDefault(); if (f == null) continue;
                var p0 = ModelToSheetM(v, new[] { c.P0[0] + c.Dir[0] * c.Lo, c.P0[1] + c.Dir[1] * c.Lo, c.P0[2] + c.Dir[2] * c.Lo });
                var p1 = ModelToSheetM(v, new[] { c.P0[0] + c.Dir[0] * c.Hi, c.P0[1] + c.Dir[1] * c.Hi, c.P0[2] + c.Dir[2] * c.Hi });
                double mx = (p0[0] + p1[0]) / 2, my = (p0[1] + p1[1]) / 2;
                double vdx = p1[0] - p0[0], vdy = p1[1] - p0[1], vl = Math.Sqrt(vdx * vdx + vdy * vdy);
                if (vl < 1e-6) continue;                     // axial view: nothing to centre-line
                if (outline != null && (mx < outline[0] || mx > outline[2] || my < outline[1] || my > outline[3])) continue;
                // an existing centre-line already on this axis (within 0.4 mm)
                if (have.Any(b => Math.Abs(((b[0] + b[2]) / 2 - p0[0]) * vdy - ((b[1] + b[3]) / 2 - p0[1]) * vdx) / vl < 0.0004)) continue;
                try {
                    // The view must be active and the selection empty, so InsertCenterLine2 acts
                    // on this one face only. The finally block clears the selection again even
                    // when the insert fails.
                    Dwg.ActivateOwnSheet(drw, v); drw.ActivateView(v.GetName2()); sk.ClearSelection2(true);
                    if (!v.SelectEntity(f, false)) continue;           // false: leave the view selection alone
                    if (drw.InsertCenterLine2() != null)
                        { n++; have.Add(new[] { Math.Min(p0[0], p1[0]), Math.Min(p0[1], p1[1]), Math.Max(p0[0], p1[0]), Math.Max(p0[1], p1[1]) }); }
                } catch { } finally { sk.ClearSelection2(true); }
            }
            return n;
        }

        /// <summary>A view's PART BODY on the sheet. For a detail view the outline is narrowed to the
        /// geometry boxes (see GeometryBoxes) that overlap it, clipped to it — but only when that takes more
        /// than 3 mm off some side; otherwise, and on failure or when nothing overlaps, the outline itself.</summary>
        public static double[] PartBox(View v)
        {
            var o0 = Outline(v);
            if (o0 == null || v.Type != (int)swDrawingViewTypes_e.swDrawingDetailView) return o0;
            try {
                // Each overlapping geometry box is clipped to the outline before the union is
                // taken.
                var boxes = GeometryBoxes(v).Where(b => Overlap(b, o0, 0)).Select(b => new[] { Math.Max(b[0], o0[0]), Math.Max(b[1], o0[1]), Math.Min(b[2], o0[2]), Math.Min(b[3], o0[3]) }).ToList();
                if (boxes.Count == 0) return o0;
                var r = new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Max(b => b[2]), boxes.Max(b => b[3]) };
                // Any side pulled in by more than 3 mm counts; smaller trims keep the plain
                // outline.
                bool shrank = r[0] - o0[0] > 0.003 || o0[2] - r[2] > 0.003 || r[1] - o0[1] > 0.003 || o0[3] - r[3] > 0.003;
                return shrank ? r : o0;
            } catch { return o0; }
        }

        /// <summary>Sheet-m bounding boxes of a view's visible edges, each dilated 0.4 mm. An edge is split
        /// into pieces between its end points and, for curved edges, 7 points sampled evenly between them,
        /// so a curved silhouette that bulges past its end points is covered.</summary>
        public static List<double[]> GeometryBoxes(View v)
        {
            var o = new List<double[]>();
            try {
                foreach (var ed in (v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge) as object[] ?? new object[0]).OfType<Edge>())
                try {
                    var cu = ed.GetCurve() as Curve;
                    var cp = U.Arr(ed.GetCurveParams2());
                    if (cu == null || cp == null || cp.Length < 6) continue;
                    var pl = new List<double[]> { ModelToSheetM(v, new[] { cp[0], cp[1], cp[2] }) };
                    if (!cu.IsLine() && cp.Length >= 8)
                        for (int i = 1; i < 8; i++) { var s = U.Arr(cu.Evaluate2(cp[6] + (cp[7] - cp[6]) * i / 8.0, 0)); if (s != null && s.Length >= 3) pl.Add(ModelToSheetM(v, new[] { s[0], s[1], s[2] })); }
                    pl.Add(ModelToSheetM(v, new[] { cp[3], cp[4], cp[5] }));
                    for (int i = 0; i + 1 < pl.Count; i++)
                    { var a = pl[i]; var b = pl[i + 1]; o.Add(new[] { Math.Min(a[0], b[0]) - 0.4e-3, Math.Min(a[1], b[1]) - 0.4e-3, Math.Max(a[0], b[0]) + 0.4e-3, Math.Max(a[1], b[1]) + 0.4e-3 }); }
                } catch { }
            } catch { }
            return o;
        }
        // ---------------------------------------------------------------------------------------------
        // CUT / UNCUT faces in a section view.
        //
        // A plane face perpendicular to the cutting plane is seen END-ON in the section view. It is CUT
        // when its bounding box reaches the cutting plane from both sides, otherwise UNCUT.
        // ---------------------------------------------------------------------------------------------

        /// <summary>A section view's cutting plane as {unit normal, offset along it}. A point of the section
        /// line (DrSection.GetLineInfo, in the parent view's sketch space) is carried back through the parent
        /// view's model↔sketch and model↔view transforms; the normal is this view's projection direction.
        /// Null for other views or when undeterminable.</summary>
        public static (double[] n, double c)? SectionPlane(View sv)
        {
            try {
                if (sv.Type == (int)swDrawingViewTypes_e.swDrawingSectionView
                    && sv.GetSection() is DrSection dsec && dsec.GetView() is View parent) {
                    var d = U.Arr(dsec.GetLineInfo());
                    var e = U.Arr(sv.ModelToViewTransform.ArrayData);
                    var f = U.Arr(parent.ModelToViewTransform.ArrayData);
                    var skR = parent.GetSketch() as Sketch;
                    var mR = skR?.ModelToSketchTransform;
                    var r = mR == null ? null : U.Arr(mR.ArrayData);
                    // Both scale elements are checked before they are used as divisors.
                    if (d == null || d.Length < 2 || e == null || f == null || r == null || r.Length < 13 || r[12] < 1e-12 || f[12] < 1e-12) return null;
                    // GetLineInfo is in the parent view's SKETCH space: sketch → parent model → parent sheet
                    var xs = d[0] - r[9]; var ys = d[1] - r[10]; var zs = (d.Length > 2 ? d[2] : 0) - r[11];
                    // Sketch to model: translation removed, then rotation applied in transposed
                    // order and scale divided out.
                    var xm = (r[0] * xs + r[1] * ys + r[2] * zs) / r[12];
                    var ym = (r[3] * xs + r[4] * ys + r[5] * zs) / r[12];
                    var xSheet = (xm - f[9]) / f[12];
                    var ySheet = (ym - f[10]) / f[12];       // the translation part is elements 9..11
                    var pt = new[] { xSheet * f[0] + ySheet * f[1],
                                     xSheet * f[3] + ySheet * f[4],
                                     xSheet * f[6] + ySheet * f[7] };
                    var nrm = new double[] { e[2], e[5], e[8] };   // this view's projection direction
                    double nl = Math.Sqrt(nrm[0]*nrm[0]+nrm[1]*nrm[1]+nrm[2]*nrm[2]); if (nl < 1e-9) return null;
                    nrm = nrm.Select(x => x / nl).ToArray();
                    // c is the plane's offset: a model point q lies on the plane when n·q = c.
                    return (nrm, nrm[0] * pt[0] + nrm[1] * pt[1] + nrm[2] * pt[2]);
                }
                return null;
            } catch { return null; }
        }

        /// <summary>UNCUT: the face is seen end-on in the section view and the cutting plane does not
        /// reach it from both sides.</summary>
        public static bool EdgeOnUncut(View sv, Face2 f) => EdgeOnUncut(SectionPlane(sv), f);
        public static bool EdgeOnCut((double[] n, double c)? plane, Face2 f) {
            if (plane.HasValue && plane.Value.n != null && EdgeOnFace(f, plane.Value.n))
                return Crosses(f, plane.Value.n, plane.Value.c) == true;          // undetermined → not CUT
            return false;
        }
        public static bool EdgeOnUncut((double[] n, double c)? plane, Face2 f) {
            if (plane.HasValue && plane.Value.n != null && EdgeOnFace(f, plane.Value.n))
                return Crosses(f, plane.Value.n, plane.Value.c) == false;
            return false;
        }

        /// <summary>A plane face perpendicular to the cutting plane (|face normal · plane normal| ≈ 0): the face
        /// is seen end-on in the section view.</summary>
        static bool EdgeOnFace(Face2 f, double[] n)
        {
            try
            {
                var s = f.GetSurface() as Surface;
                if (s == null || !s.IsPlane()) return false;
                var fn = U.Arr(f.Normal);
                // A dot product under 1e-3 means the normals are within about 0.06° of
                // perpendicular.
                return fn != null && Math.Abs(fn[0] * n[0] + fn[1] * n[1] + fn[2] * n[2]) < 1e-3;
            }
            catch { return false; }
        }

        /// <summary>Straddles the plane: the face's bounding box reaches the plane from both sides (0.3 mm
        /// tolerance, so a face touching the plane counts). Null when the box cannot be read.</summary>
        static bool? Crosses(Face2 f, double[] n, double c)
        {
            try
            {
                var box = U.Arr(f.GetBox()); if (box == null || box.Length < 6) return null;
                // signed distances of the face's 8 box corners to the plane
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var xx in new[] { box[0], box[3] }) foreach (var yy in new[] { box[1], box[4] })
                    foreach (var zz in new[] { box[2], box[5] })
                    {
                        double d = n[0] * xx + n[1] * yy + n[2] * zz - c;
                        lo = Math.Min(lo, d); hi = Math.Max(hi, d);
                    }
                // Example: corner distances from -5 mm to +2 mm straddle the plane. A face lying
                // 0.2 mm to 3 mm above it still counts (lo 0.2 mm ≤ 0.3 mm), while one from 1 mm
                // to 3 mm does not.
                return lo <= 3e-4 && hi >= -3e-4;
            }
            catch { return null; }
        }
    }
}
