using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Drawing dimensioning helpers: hole callouts from cylinder geometry,
    /// datum corner points, origin vertices and free datum tag letters.
    /// </summary>
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>Straight-line length between the curve's start and end points (double.MaxValue if unknown).</summary>
        private static double EdgeLength(Edge e)
        {
            // A closed curve starts and ends at the same point, so its length here is 0.
            try { double[] p = U.Arr(e.GetCurveParams2()); return p != null && p.Length >= 6 ? Math.Sqrt(Math.Pow(p[3] - p[0], 2) + Math.Pow(p[4] - p[1], 2) + Math.Pow(p[5] - p[2], 2)) : double.MaxValue; } catch { return double.MaxValue; }
        }

        /// <summary>Datum "corner": a point of the given face (or datum B) projected
        /// onto the plane of the second face (or datum C). Null when unavailable.</summary>
        private static double[] DatumCorner(ToolContext ctx, DrawingDoc drw, View v, Face2 given, Face2 second = null)
        {
            try
            {
                if (given != null && second != null && !given.IsSame(second))
                {
                    Surface s2 = second.GetSurface() as Surface;
                    if (s2 != null && s2.IsPlane())
                    { double[] p = PointMm(given); double[] r = U.Arr(s2.PlaneParams);
                      // Projects p onto the plane along its normal, which must be unit length.
                      // Example: p (10,0,5) with normal (0,0,1) through the origin gives dd 5 and
                      // the result (10,0,0).
                      if (p != null && r != null && r.Length >= 6) { double[] n = new[] { r[0], r[1], r[2] }, o = new[] { U.Mm(r[3]), U.Mm(r[4]), U.Mm(r[5]) }; double dd = (p[0] - o[0]) * n[0] + (p[1] - o[1]) * n[1] + (p[2] - o[2]) * n[2]; return new[] { p[0] - dd * n[0], p[1] - dd * n[1], p[2] - dd * n[2] }; } }
                }
                // Hidden datum tags and tags not attached to a planar face are ignored.
                var tags = (from x in Layout.AllSheets(drw).Annotations where x.Kind == "datumtag" && !x.Hidden
                            let dt = x.A.GetSpecificAnnotation() as DatumTag
                            select (Label: (dt?.GetLabel() ?? "").Trim().ToUpperInvariant(),
                                    Face: (x.A.GetAttachedEntities3() as object[] ?? Array.Empty<object>()).OfType<Face2>().FirstOrDefault()))
                           .Where(d => d.Face != null && d.Face.GetSurface() is Surface s && s.IsPlane()).ToList();
                // When given is set it replaces datum B. C always comes from a tag. A missing
                // label yields a default tuple with a null Face, which the next check catches.
                Face2 B = given ?? tags.FirstOrDefault(d => d.Label == "B").Face, C = tags.FirstOrDefault(d => d.Label == "C").Face;
                if (B == null || C == null || B.IsSame(C)) return null;
                double[] p0 = PointMm(B);
                // The cast holds because only tags on planar faces were kept.
                double[] rc = U.Arr(((Surface)C.GetSurface()).PlaneParams);
                if (p0 == null || rc == null || rc.Length < 6) return null;
                double[] n2 = new[] { rc[0], rc[1], rc[2] }, onC = new[] { U.Mm(rc[3]), U.Mm(rc[4]), U.Mm(rc[5]) };
                double dc = (p0[0] - onC[0]) * n2[0] + (p0[1] - onC[1]) * n2[1] + (p0[2] - onC[2]) * n2[2];
                return new[] { p0[0] - dc * n2[0], p0[1] - dc * n2[1], p0[2] - dc * n2[2] };
            }
            catch { return null; }
        }

        /// <summary>Hole truth: locate the cylinder, find its circular edges,
        /// project them onto the axis, sort by extent. No capped end -> THRU;
        /// one capped end -> depth = extent distance.</summary>
        internal static string HoleTruth(Edge edge)
        {
            try
            {
                var faces = (edge.GetTwoAdjacentFaces2() as object[] ?? Array.Empty<object>()).OfType<Face2>();
                Face2 cyl = faces.FirstOrDefault(f => f.GetSurface() is Surface s && s.IsCylinder());
                if (cyl == null) return null;
                double[] cp = U.Arr(((Surface)cyl.GetSurface()).CylinderParams);                           // ox,oy,oz, ax,ay,az(unit), r
                if (cp == null || cp.Length < 7) return null;
                double[] o = new[] { cp[0], cp[1], cp[2] }, u = new[] { cp[3], cp[4], cp[5] };
                // circular edges of this cylinder with their axis extent
                var ends = (cyl.GetEdges() as object[] ?? Array.Empty<object>()).OfType<Edge>()
                    .Select(e => (E: e, C: e.GetCurve() as Curve)).Where(x => x.C != null && x.C.IsCircle())
                    .Select(x => { double[] cc = U.Arr(x.C.CircleParams);
                                   // Signed axial position of each circle's centre from the
                                   // cylinder origin along the unit axis. Circles with too few
                                   // parameters sit at 0.
                                   return (x.E, dist: cc != null && cc.Length >= 3 ? (cc[0] - o[0]) * u[0] + (cc[1] - o[1]) * u[1] + (cc[2] - o[2]) * u[2] : 0d); }).ToList();
                if (ends.Count < 2) return null;
                var lo = ends.OrderBy(x => x.dist).First(); var hi = ends.OrderByDescending(x => x.dist).First();
                // Both extreme circles at the same axial position leave no length to report.
                if (hi.dist - lo.dist < 1e-6) return null;
                // a circular end is capped when its other adjacent face is closed by that circle alone
                bool IsCapped((Edge E, double dist) x, double sign)
                { try { var fa = (x.E.GetTwoAdjacentFaces2() as object[] ?? Array.Empty<object>()).OfType<Face2>().ToList(); Face2 cap = fa.FirstOrDefault(f => !f.IsSame(cyl)); return cap != null && cap.GetLoopCount() == 1; } catch { return true; } }
                // An error while inspecting an end counts as capped, so such an end can never
                // yield THRU.
                bool capped0 = IsCapped(lo, -1), capped1 = IsCapped(hi, 1);
                // Invariant culture keeps the decimal point whatever the locale. "0.##" drops
                // trailing zeros, so 6.0 prints "6" and 6.35 prints "6.35".
                string d = Math.Round(U.Mm(cp[6] * 2), 2).ToString("0.##", CultureInfo.InvariantCulture);
                if (!capped0 && !capped1) return "Ø" + d + " THRU";
                if (capped0 && capped1) return null;               // capped at both ends: give up rather than guess
                // The depth is the axial distance between the outermost circles.
                return "Ø" + d + " ↓" + Math.Round(U.Mm(hi.dist - lo.dist), 2).ToString("0.##", CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>True when an edge belongs to a hole: the tessellation normal of an
        /// adjacent cylinder/cone face points toward its axis. True when undecided.</summary>
        internal static bool IsHoleEdge(Edge e)
        {
            try
            {
                foreach (Face2 f in (e.GetTwoAdjacentFaces2() as object[] ?? Array.Empty<object>()).OfType<Face2>())
                {
                    Surface s = f.GetSurface() as Surface;
                    if (s == null || !(s.IsCylinder() || s.IsCone())) continue;
                    double[] o = U.Arr(s.IsCylinder() ? s.CylinderParams : s.ConeParams);
                    // Only the first tessellation vertex and the first normal are compared, so
                    // they are taken to belong together.
                    float[] pt = f.GetTessTriangles(true) as float[], nr = f.GetTessNorms() as float[];
                    if (o == null || o.Length < 6 || pt == null || nr == null || pt.Length < 3 || nr.Length < 3) continue;
                    double[] d = { pt[0] - o[0], pt[1] - o[1], pt[2] - o[2] };
                    double t = d[0] * o[3] + d[1] * o[4] + d[2] * o[5];
                    // Removes the axial component and leaves the vector from the axis to the
                    // vertex.
                    double[] radial = { d[0] - t * o[3], d[1] - t * o[4], d[2] - t * o[5] };
                    // A negative dot product means the surface normal points toward the axis, so
                    // the material lies outside the surface and the edge bounds a hole.
                    return (radial[0] * nr[0] + radial[1] * nr[1] + radial[2] * nr[2]) < 0;   // normal toward axis -> hole
                }
            }
            catch { }
            // An error, or no cylinder or cone face, returns true, so undecided edges count as
            // holes.
            return true;
        }

        /// <summary>The visible vertex nearest the given model point (for fan origins).</summary>
        private static object OriginVertex(View v, Args item)
        {
            double[] target = item.Vec("origin_model_mm");
            var vs = (v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Vertex) as object[] ?? Array.Empty<object>()).OfType<Vertex>().ToList();
            if (vs.Count == 0) return null;
            if (target != null)
                return vs.OrderBy(x => { double[] p = U.Arr(x.GetPoint()); return Math.Pow(U.Mm(p[0]) - target[0], 2) + Math.Pow(U.Mm(p[1]) - target[1], 2) + Math.Pow(U.Mm(p[2]) - target[2], 2); }).First();
            // With no target, the first visible vertex is used.
            return vs.First();
        }

        /// <summary>Delete a sketch point and clear the selection.</summary>
        private static void DropPoint(ModelDoc2 doc, SketchPoint p)
        {
            // Clearing first leaves only p selected for deletion. Delete runs only when the select
            // succeeds.
            try { doc.ClearSelection2(true); if (p.Select4(false, null)) doc.Extension.DeleteSelection2(0); doc.ClearSelection2(true); } catch { }
        }

        /// <summary>A datum tag letter not used by table tags or existing datum tags
        /// and later than every table tag letter.</summary>
        private static string NextTagLetter(DrawingDoc drw)
        {
            var used = new HashSet<char>();
            try
            {
                foreach (object[] vs in (drw.GetViews() as object[] ?? Array.Empty<object>()).OfType<object[]>())
                    foreach (View w in vs.OfType<View>())
                        foreach (TableAnnotation t in (w.GetTableAnnotations() as object[] ?? Array.Empty<object>()).OfType<TableAnnotation>())
                            if (t.Type == (int)swTableAnnotationType_e.swTableAnnotation_HoleChart
                                || t.Type == (int)swTableAnnotationType_e.swTableAnnotation_General)
                                for (int r2 = 0; r2 < t.RowCount; r2++)
                                {
                                    string s = (t[r2, 0] ?? "").Trim();
                                    // Only cells such as "A1" count: at least two characters, a
                                    // leading letter and a trailing digit.
                                    if (s.Length >= 2 && char.IsLetter(s[0]) && char.IsDigit(s[s.Length - 1])) used.Add(char.ToUpperInvariant(s[0]));
                                }
            }
            catch { }
            var made = new HashSet<char>();
            try
            {
                foreach (object[] vs in (drw.GetViews() as object[] ?? Array.Empty<object>()).OfType<object[]>())
                    foreach (View w in vs.OfType<View>())
                        foreach (var a0 in (w.GetAnnotations() as object[] ?? Array.Empty<object>()).OfType<Annotation>())
                        { DatumTag dt = a0.GetSpecificAnnotation() as DatumTag; if (dt == null) continue; string lb = (dt.GetLabel() ?? "").Trim(); if (lb.Length > 0) made.Add(char.ToUpperInvariant(lb[0])); }
            }
            catch { }
            for (char c = 'A'; c <= 'Z'; c++)
                if (!used.Contains(c) && !made.Contains(c) && used.All(u => u < c)) return c.ToString();
            // Returned when no letter from A to Z qualifies.
            return "T";
        }
    }
}
