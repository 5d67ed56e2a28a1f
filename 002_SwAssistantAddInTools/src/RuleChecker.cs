using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// check_design_rules - one call that measures the open model against explicit targets and returns
    /// pass / fail (or manual / not applicable / error) for each.
    ///
    /// Geometry comes from the solid itself (face boxes, surface descriptions, ray intersections), so the
    /// numbers do not depend on how the geometry was created.
    /// </summary>
    internal sealed class RuleChecker
    {
        public RuleChecker(ToolContext ctx, ModelDoc2 doc, int max, TimeSpan budget)
        {
            _ctx = ctx;
            _doc = doc;
            // At least one offending place is always listed, so a failure never comes with an
            // empty list.
            _max = Math.Max(1, max);
            _budget = budget;
        }

        private readonly ToolContext _ctx;
        private readonly ModelDoc2 _doc;
        private readonly int _max;
        private readonly TimeSpan _budget;
        /// <summary>
        /// The clock starts with the checker, so the budget covers every rule checked through this
        /// instance, not each rule separately.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private double _passAt = double.NaN;
        private bool Late => _clock.Elapsed > _budget;

        // ---------------------------------------------------------------------- result helpers

        internal static Dictionary<string, object?> Result(Args r, string status, string message, object? measured = null)
        {
            var d = new Dictionary<string, object?> { ["id"] = r.Str("id"), ["kind"] = r.Str("kind"), ["rule"] = DesignRules.Phrase(r), ["status"] = status };
            if (measured != null) d["measured"] = measured;
            if (message != null) d["message"] = message;
            var why = r.Str("text");
            // A manual rule already carries its text in the message.
            if (why != null && r.Str("kind") != "manual") d["why"] = why;
            return d;
        }

        /// <summary>
        /// Values get up to two decimals with '.' whatever the culture: 3.14159 gives "3.14" and 40
        /// gives "40".
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------------- dispatch

        public Dictionary<string, object?> Check(Args r)
        {
            switch (r.Str("kind"))
            {
                case "manual":                         return Result(r, "manual", "judge it: " + r.Str("text"));
                case "max_mass_g":                     return Mass(r);
                case "max_overall_mm":                 return Envelope(r);
                case "material":                       return Material(r);
                case "min_clearance_mm":               return Clearance(r);
                case "no_interference":                return Interference(r);
                case "min_wall_mm":
                case "min_draft_deg":
                case "no_undercuts":
                case "min_inner_radius_mm":
                case "min_outer_radius_mm":
                case "min_hole_edge_distance_mm":      return PerPart(r);
                default:                               return Result(r, "error", "unknown rule kind");
            }
        }

        // ---------------------------------------------------------------------- per-part measurements

        private Dictionary<string, object?> PerPart(Args r)
        {
            // The part itself, or the resolved parts of an assembly - each file once, at most 10.
            var parts = new List<(ModelDoc2 doc, string? comp)>();
            if (_doc is PartDoc) parts.Add((_doc, null));
            else if (_doc is AssemblyDoc asm)
            {
                var want = r.Str("component");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in Asm.Components(asm, false))
                {
                    // A component matches on its full name or on the last segment of a nested
                    // path, so "bracket-1" also finds "sub-1/bracket-1".
                    if (want != null && !string.Equals(c.Name2, want, StringComparison.OrdinalIgnoreCase)
                        && !c.Name2.EndsWith("/" + want, StringComparison.OrdinalIgnoreCase)) continue;
                    // Suppressed components are skipped, as are those whose document is not a
                    // loaded part, such as subassemblies or lightweight ones.
                    if (c.IsSuppressed() || !(c.GetModelDoc2() is PartDoc)) continue;
                    // Each file is measured once: several instances of one part are checked a
                    // single time, under the first instance's name. The name stands in when there
                    // is no path.
                    if (!seen.Add(c.GetPathName() ?? c.Name2)) continue;
                    parts.Add(((ModelDoc2)c.GetModelDoc2(), c.Name2));
                    if (parts.Count >= 10) break;
                }
                if (parts.Count == 0)
                    return Result(r, "error", want != null ? "component '" + want + "' not found or not resolved (lightweight?)" : "no resolved part in the assembly");
            }
            else return Result(r, "error", "not a part or assembly");

            var failing = new List<Hit>();
            var notes = new List<string>();
            double? smallest = null;
            // This is the threshold NewHit uses to drop passing hits. With times_diameter the
            // limit differs per hole, so none is set here and HoleEdges passes its own. A missing
            // value also leaves NaN, and then every hit keeps its entity ids.
            _passAt = r.Str("kind") == "min_hole_edge_distance_mm" && r.Has("times_diameter") ? double.NaN : r.Num("value", double.NaN);
            foreach (var (part, comp) in parts)
            {
                var faces = Faces(part, notes);
                List<Hit> hits;
                switch (r.Str("kind"))
                {
                    case "min_wall_mm":            hits = Walls(part, faces, notes); break;
                    case "min_draft_deg":          hits = Draft(part, faces, r, notes); break;
                    case "no_undercuts":           hits = Undercuts(part, faces, r, notes); break;
                    case "min_inner_radius_mm":    hits = Radii(part, faces, r, true, notes); break;
                    case "min_outer_radius_mm":    hits = Radii(part, faces, r, false, notes); break;
                    default:                       hits = HoleEdges(part, faces, r, notes); break;
                }
                foreach (var h in hits) h.Comp = comp;
                failing.AddRange(hits.Where(h => h.Fails(r)));
                // The smallest value comes from every hit, passing ones included, because NewHit
                // still returns a bare value for them. NaN-valued findings such as undercuts never
                // set it.
                var low = hits.Where(h => !double.IsNaN(h.Value)).Select(h => h.Value).DefaultIfEmpty(double.NaN).Min();
                if (!double.IsNaN(low)) smallest = smallest.HasValue ? Math.Min(smallest.Value, low) : low;
            }
            if (Late) notes.Add("time limit reached - part of the model not checked");

            // worst first; among equals the larger face first
            var sorted = failing.OrderBy(h => double.IsNaN(h.Value) ? double.MaxValue : h.Value).ThenByDescending(h => h.Area).ToList();
            var shown = sorted.Take(_max).ToList();
            var unit = r.Str("kind") == "min_draft_deg" ? "°" : " mm";
            string message;
            if (sorted.Count == 0)
                message = smallest.HasValue ? "smallest " + N(smallest.Value) + unit
                    : r.Str("kind") == "no_undercuts" ? "no trapped faces found" : "nothing to measure found";
            else if (r.Str("kind") == "min_wall_mm" && shown.Count == 1)
                message = DesignRules.Phrase(r) + " - measured " + shown[0].Text;
            else
                message = $"{DesignRules.Phrase(r)} - {sorted.Count} {(sorted.Count == 1 ? "place" : "places")}: "
                    + string.Join("; ", shown.Select(h => h.Text)) + (sorted.Count > shown.Count ? "; …" : "");

            // measured is the smallest value rounded to three decimals, or absent when nothing was
            // measured.
            var result = Result(r, sorted.Count > 0 ? "fail" : "pass", message, smallest.HasValue ? (object)Math.Round(smallest.Value, 3) : null);
            if (shown.Count > 0)
                result["offending"] = shown.Select(h =>
                {
                    var o = new Dictionary<string, object?> { ["ids"] = h.Ids, ["value"] = double.IsNaN(h.Value) ? null : (object)Math.Round(h.Value, 3) };
                    if (h.Features.Count > 0) o["features"] = h.Features.Distinct().ToList();
                    // Component and document are set only for assemblies; a part's hits carry
                    // neither.
                    if (h.Comp != null) { o["component"] = h.Comp; o["document"] = h.Doc; }
                    return o;
                }).ToList();
            // Notes repeated across several parts appear once.
            if (notes.Count > 0) result["sampled"] = notes.Distinct().ToList();
            return result;
        }

        private sealed class Hit
        {
            public string? Text;
            public List<string> Ids = new List<string>();
            public string? Comp, Doc;
            public double Value = double.NaN;
            public List<string> Features = new();
            public double Area;
            public double Limit = double.NaN;
            public bool Always;
            public bool Fails(Args r)
            {
                // Undercut findings carry no value and fail unconditionally.
                if (Always) return true;
                // A hit's own limit takes precedence, then the rule's value. With no value the
                // threshold is 0, so only negative values fail. A value within 1e-6 of the
                // threshold passes, matching the drop test in NewHit.
                var t = !double.IsNaN(Limit) ? Limit : r.Num("value", 0);
                return !double.IsNaN(Value) && Value < t - 1e-6;
            }
        }

        private Hit NewHit(ModelDoc2 part, double value, string text, params object[] entities)
            => NewHit(part, value, _passAt, text, entities);

        /// <summary>
        /// A passing hit keeps only its value and limit, with no text, ids or area. Whether a hit
        /// fails is still decided by Fails.
        /// </summary>
        private Hit NewHit(ModelDoc2 part, double value, double limit, string text, params object[] entities)
        {
            // Dropping a comfortable result needs no entity ids, so record them only for actual failures.
            if (!double.IsNaN(value) && !double.IsNaN(limit) && value >= limit - 1e-6)
                return new Hit { Value = value, Limit = limit };
            var h = new Hit { Value = value, Doc = part.GetTitle(), Limit = limit };
            var ids = new List<string>();
            foreach (var e in entities)
            {
                try
                {
                    if (e is Face2 f)
                    {
                        ids.Add(_ctx.Entities.Register(part, f, "F"));
                        if (f.GetFeature() is Feature ft) h.Features.Add(ft.Name);
                        h.Area += f.GetArea() * 1e6;
                    }
                    else if (e is Edge ed) ids.Add(_ctx.Entities.Register(part, ed, "E"));
                }
                catch { /* best effort for context */ }
            }
            h.Ids = ids;
            var f2 = h.Features.Distinct().ToList();
            h.Text = text.Replace("{ids}", string.Join("/", ids))
                + (f2.Count > 0 ? " (" + string.Join(", ", f2) + ")" : "");
            return h;
        }

        // -- the general machinery: every face once

        internal sealed class FaceInfo
        {
            public Face2 Face;
            public Body2 Body;
            public string Kind;
            public double Area;
            public double[] Normal, Point, Box;
            public double[] Axis, Origin;
            public double Radius;
            public bool Convex;
            public bool Full;
            public string Feature;
            public List<double[]> Samples;
            public List<double[]> SampleNormals;
        }

        private const int MaxFaces = 600, MaxEdges = 1500;

        // part document -> faces; the check rules revisit the same parts many times
        private readonly Dictionary<ModelDoc2, List<FaceInfo>> _faces = new();

        private List<FaceInfo> Faces(ModelDoc2 part, List<string> notes)
        {
            // Faces are cached per document for the life of this checker. Every rule after the
            // first sees the same face list, including its cap.
            if (_faces.TryGetValue(part, out var cached)) return cached;
            var list = new List<FaceInfo>();
            foreach (var body in ((object?[])(((PartDoc)(object)part).GetBodies2(0, true) ?? Array.Empty<object?>())).OfType<Body2>())
            {
                foreach (var face in ((object?[])(body.GetFaces() ?? Array.Empty<object?>())).OfType<Face2>())
                {
                    // The break leaves only the current body. Each later body adds the same note
                    // and breaks at once, and notes are made distinct before reporting, so no face
                    // past 600 is read.
                    if (list.Count >= MaxFaces) { notes.Add($"first {MaxFaces} faces checked"); break; }
                    var fi = new FaceInfo { Face = face, Body = body, Area = face.GetArea() };
                    try
                    {
                        fi.Box = U.Arr(face.GetBox());
                        fi.Feature = (face.GetFeature() as Feature)?.Name;
                        var s = (Surface)(object)face.GetSurface();
                        if (s.IsPlane())
                        {
                            fi.Kind = "plane";
                            fi.Normal = Vectors.Unit(U.Arr(face.Normal));
                            // The description's own point and direction are not trusted: a planar face's description
                            // has appeared with a zero normal, which left the face without any orientation at all.
                            var m = Vectors.Mid(fi.Box);
                            var closest = U.Arr(face.GetClosestPointOn(m[0], m[1], m[2]));
                            // The stored point is the face's nearest point to its box centre, so
                            // it lies on the face itself. The wall and hole checks rely on that.
                            fi.Point = new[] { closest[0], closest[1], closest[2] };
                        }
                        else if (s.IsCylinder())
                        {
                            var p = U.Arr(s.CylinderParams);
                            fi.Kind = "cylinder";
                            fi.Origin = new[] { p[0], p[1], p[2] };
                            fi.Axis = Vectors.Unit(new[] { p[3], p[4], p[5] });
                            // Origin, axis and radius are in metres.
                            fi.Radius = p[6];
                            fi.Convex = !FaceSense.IsConcave(face);
                            // Only cylinders are tested for a closed circle; tori and cones keep
                            // Full false.
                            fi.Full = HasClosedCircle(face);
                        }
                        else if (s.IsTorus())
                        {
                            var p = U.Arr(s.TorusParams);
                            fi.Kind = "torus";
                            fi.Origin = new[] { p[0], p[1], p[2] };
                            fi.Axis = Vectors.Unit(new[] { p[3], p[4], p[5] });
                            // TorusParams ends with the sweep radius and then the tube radius. The
                            // tube radius (p[7]) is the blend radius of a fillet.
                            fi.Radius = p[7];
                            fi.Convex = !FaceSense.IsConcave(face);
                        }
                        else fi.Kind = s.IsCone() ? "cone" : "other";
                    }
                    catch { fi.Kind ??= "other"; }
                    list.Add(fi);
                }
            }
            _faces[part] = list;
            return list;
        }

        /// <summary>True when a cylindrical or conical face is a whole tube, not an arc or a blend segment.</summary>
        private static bool HasClosedCircle(Face2 face)
        {
            foreach (var e in ((object?[])(face.GetEdges() ?? Array.Empty<object?>())).OfType<Edge>())
            {
                if (e.GetCurve() is not Curve c || !c.IsCircle()) continue;
                var p = e.GetCurveParams3();
                var a = U.Arr(p.StartPoint);
                var b = U.Arr(p.EndPoint);
                // A circular edge whose start and end meet within 1 nm is a whole circle, so the
                // face wraps all the way round.
                if (a != null && b != null && Vectors.Dist(a, b) < 1e-9) return true;
            }
            return false;
        }

        /// <summary>Points on a face and the face normal at each, tessellating once per face.</summary>
        private static void Sample(FaceInfo fi, int count)
        {
            // The first call's count sticks: a later call asking for more points gets the earlier,
            // smaller set. After a failed tessellation the lists stay empty and are not retried.
            if (fi.Samples != null) return;
            fi.Samples = new List<double[]>();
            fi.SampleNormals = new List<double[]>();
            try
            {
                // The triangle and normal arrays arrive either as float arrays or as object arrays - accept both.
                var verts = ((object)fi.Face.GetTessTriangles(true)) as float[]
                    ?? (((object)fi.Face.GetTessTriangles(true)) as object[])?.Select(Convert.ToSingle).ToArray();
                var nms = ((object)fi.Face.GetTessNorms()) as float[]
                    ?? (((object)fi.Face.GetTessNorms()) as object[])?.Select(Convert.ToSingle).ToArray();
                if (verts == null || verts.Length < 9) return;
                int triCount = verts.Length / 9;
                // Samples are spread over the triangle list. 100 triangles with 24 wanted give a
                // stride of 4, picking triangles 0, 4, … 92. Fewer triangles than wanted gives
                // stride 1, so every triangle is used.
                int stride = Math.Max(1, triCount / count);
                for (int t = 0; t < triCount && fi.Samples.Count < count; t += stride)
                {
                    int i = t * 9;
                    // Each triangle is nine floats, three vertices of x, y, z, and the sample is
                    // its centroid.
                    fi.Samples.Add(new[] { (verts[i] + verts[i + 3] + verts[i + 6]) / 3.0, (verts[i + 1] + verts[i + 4] + verts[i + 7]) / 3.0, (verts[i + 2] + verts[i + 5] + verts[i + 8]) / 3.0 });
                    // The sample normal is the normalised sum of the three vertex normals. Without
                    // normals it falls back to the face normal, which is null for non-planar
                    // faces.
                    fi.SampleNormals.Add(nms != null && nms.Length >= i + 9
                        ? Vectors.Unit(new[] { (double)nms[i] + nms[i + 3] + nms[i + 6], (double)nms[i + 1] + nms[i + 4] + nms[i + 7], (double)nms[i + 2] + nms[i + 5] + nms[i + 8] })
                        : fi.Normal);
                }
            }
            catch { /* no tessellation - the face is skipped by the rules that need it */ }
        }

        private static bool OnFace(FaceInfo fi, double[] q, double tol = 2e-6)
        {
            try
            {
                var cp = U.Arr(fi.Face.GetClosestPointOn(q[0], q[1], q[2]));
                return cp != null && Vectors.Dist(new[] { cp[0], cp[1], cp[2] }, q) < tol;
            }
            catch { return false; }
        }

        /// <summary>The span of a face's box corners along its axis, measured from its origin.</summary>
        private static (double, double) Extent(FaceInfo f)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            var b = f.Box;
            for (int k = 0; k < 8; k++)
            {
                // Bit k picks min or max per coordinate from the box [xmin, ymin, zmin, xmax,
                // ymax, zmax], covering all eight corners. For an axis not along x, y or z the
                // span comes out wider than the face.
                var corner = new[] { (k & 1) == 0 ? b[0] : b[3], (k & 2) == 0 ? b[1] : b[4], (k & 4) == 0 ? b[2] : b[5] };
                var t = Vectors.Dot(Vectors.Sub(corner, f.Origin), f.Axis);
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
            }
            return (lo, hi);
        }

        // -- minimum wall thickness: the distance between opposing walls

        private List<Hit> Walls(ModelDoc2 part, List<FaceInfo> faces, List<string> notes)
        {
            // Pair planar faces whose normals oppose and whose face boxes can face one another, then confirm
            // that one pressed against the other by the gap actually overlaps it.
            var hits = new List<Hit>();
            var planes = faces.Where(f => f.Kind == "plane" && f.Normal != null && f.Point != null).ToList();

            // parallel planar faces: the gap between opposing walls
            for (int i = 0; i < planes.Count && !Late; i++)
                for (int j = i + 1; j < planes.Count; j++)
                {
                    var a = planes[i]; var b = planes[j];
                    if (a.Body != b.Body || a.Body != b.Body) continue;          // the same body only, compared by reference
                    // Normals must be within about 1.8° of exactly opposite.
                    if (Vectors.Dot(a.Normal, b.Normal) > -0.9995) continue;
                    var d = Vectors.Dot(Vectors.Sub(a.Point, b.Point), a.Normal);          // gap measured from A
                    // Normals point out of the material, so a positive d means B lies behind A
                    // with material between them. Zero or negative means an open gap, such as a
                    // slot, or coplanar faces.
                    if (d <= 1e-7) continue;
                    // close the gap on A by d - opposing walls then meet on the same plane
                    var shift = Vectors.Scale(a.Normal, -d);
                    if (!BoxesMeet(Vectors.Shift(a.Box, shift), b.Box)) continue;
                    // The boxes meeting on a plane is not enough - two holes side by side in a plate have
                    // coplanar ends whose boxes touch while the material between them is hundreds of mm wide.
                    // Require actual material: A pressed against B overlaps B somewhere.
                    if (!Overlap(a, b, shift) && !Overlap(b, a, Vectors.Scale(b.Normal, -d))) continue;
                    hits.Add(NewHit(part, d * 1000, N(d * 1000) + " mm between faces {ids}", a.Face, b.Face));
                }

            // Holes are concave whole bores. Bosses are any convex cylinder, partial ones
            // included.
            var hole = faces.Where(f => f.Kind == "cylinder" && !f.Convex && f.Full).ToList();
            var boss = faces.Where(f => f.Kind == "cylinder" && f.Convex).ToList();

            // a boss's wall round a hole on the same axis
            foreach (var h in hole)
                foreach (var b in boss)
                {
                    // Axes must be within about 0.8° of parallel, and the boss origin within 10 µm
                    // of the bore's axis line.
                    if (Math.Abs(Vectors.Dot(h.Axis, b.Axis)) < 0.9999) continue;
                    if (Vectors.LineDist(h.Origin, h.Axis, b.Origin) > 1e-5 || b.Radius <= h.Radius) continue;
                    var (t0, t1) = Extent(h);
                    // the boss must spread over the hole, or it is just a post standing inside it
                    var (u0, u1) = Extent(b);
                    // The boss span is mapped onto the hole's axis, from the hole's origin.
                    var along = Vectors.Dot(Vectors.Sub(b.Origin, h.Origin), h.Axis);
                    var (v0, v1) = Vectors.Dot(h.Axis, b.Axis) > 0 ? (u0 + along, u1 + along) : (along - u1, along - u0);
                    if (Math.Min(t1, v1) < Math.Max(t0, v0) - 1e-7) continue;
                    // The wall is the radius difference: a boss of R6 around a hole of R4 gives 2
                    // mm.
                    hits.Add(NewHit(part, (b.Radius - h.Radius) * 1000,
                        N((b.Radius - h.Radius) * 1000) + " mm boss wall round hole {ids}", h.Face, b.Face));
                }

            // a hole's wall to a plane face beside it - end-on, on the same lines as the edge check so the two
            // never disagree about where material is left
            foreach (var h in hole)
            {
                var axMid = AxisMid(h);
                foreach (var pl in planes)
                {
                    // Only planes parallel to the bore axis count, within about 0.06°.
                    if (Math.Abs(Vectors.Dot(pl.Normal, h.Axis)) > 0.001) continue;
                    var along = Vectors.Dot(Vectors.Sub(pl.Point, axMid), pl.Normal);
                    // along is the distance from the middle of the bore axis to the plane,
                    // measured along the plane's outward normal, and it must clear the bore
                    // radius. A hole of R3 with the face 5 mm off the axis gives a 2 mm wall.
                    if (along <= h.Radius + 1e-7) continue;
                    // the foot of the perpendicular from the bore must lie on the face itself
                    var up = Vectors.Add(axMid, Vectors.Scale(pl.Normal, along));
                    if (!OnFace(pl, up, 2e-6)) continue;
                    hits.Add(NewHit(part, (along - h.Radius) * 1000,
                        N((along - h.Radius) * 1000) + " mm from hole {ids} to the face beside it", h.Face, pl.Face));
                }
            }

            // the material between two parallel holes side by side
            for (int i = 0; i < hole.Count && !Late; i++)
                for (int j = i + 1; j < hole.Count; j++)
                {
                    var a = hole[i]; var b = hole[j];
                    if (Math.Abs(Vectors.Dot(a.Axis, b.Axis)) < 0.9999) continue;
                    if (a.Body != b.Body && a.Body != b.Body) continue;
                    // Holes of Ø6 and Ø4 with axes 10 mm apart leave 10 - 3 - 2 = 5 mm.
                    var wall = Vectors.LineDist(a.Origin, a.Axis, b.Origin) - a.Radius - b.Radius;
                    if (wall <= 1e-7) continue;
                    var (t0, t1) = Extent(a);
                    var (u0, u1) = Extent(b);
                    var along = Vectors.Dot(Vectors.Sub(b.Origin, a.Origin), a.Axis);
                    // Each extent is measured along its own face's axis. B's span is therefore
                    // mapped onto A's axis for both the same and the reversed direction, and the
                    // pair is skipped only when neither mapping overlaps.
                    if (Math.Min(t1, u1 + along) < Math.Max(t0, u0 + along) - 1e-7
                        && Math.Min(t1, along - u0) < Math.Max(t0, along - u1) - 1e-7) continue;
                    hits.Add(NewHit(part, wall * 1000, N(wall * 1000) + " mm between holes {ids}", a.Face, b.Face));
                }

            // The plane comparison is quadratic: 150 planes make 11,175 pairs.
            if (planes.Count > 150) notes.Add($"{planes.Count} planar faces compared in pairs");
            return hits;
        }

        private static bool BoxesMeet(double[] a, double[] b, double tol = 1e-6)
            => a[0] <= b[3] + tol && b[0] <= a[3] + tol
            && a[1] <= b[4] + tol && b[1] <= a[4] + tol
            && a[2] <= b[5] + tol && b[2] <= a[5] + tol;

        /// <summary>Whether A pressed against B by SHIFT has material in common with B.</summary>
        private static bool Overlap(FaceInfo a, FaceInfo b, double[] shift)
        {
            if (OnFace(b, Vectors.Add(a.Point, shift))) return true;
            Sample(a, 12);
            return a.Samples.Any(s => OnFace(b, Vectors.Add(s, shift)));
        }

        // -- draft: the angle between each face and the pull direction

        private List<Hit> Draft(ModelDoc2 part, List<FaceInfo> faces, Args r, List<string> notes)
        {
            var pull = DesignRules.Pull(r);
            bool two = r.Bool("two_sided", true);
            var hits = new List<Hit>();
            foreach (var f in faces)
            {
                if (Late) break;
                IEnumerable<double[]> ns;
                // A cylinder counts as along the pull when its axis is within about 1.1° of it,
                // and as across it within about 0.01°. Cones, other surfaces and cylinders in
                // between are measured at sample normals. A face whose tessellation failed yields
                // no normals and no finding.
                if (f.Kind == "plane") ns = new[] { f.Normal };
                else if (f.Kind == "cylinder" && Math.Abs(Vectors.Dot(f.Axis, pull)) > 0.9998)
                    // A cylinder along the pull is a straight wall - its normal is square to the pull
                    // everywhere, so its draft is zero.
                    ns = new[] { Vectors.Perp(f.Axis) };
                else if (f.Kind == "cylinder" && Math.Abs(Vectors.Dot(f.Axis, pull)) < 0.0002)
                    continue;   // perpendicular to the pull: its draft is constant - sampling across it only adds false ends
                else { Sample(f, 24); ns = f.SampleNormals.Where(n => n != null); }
                double worst = double.MaxValue;
                foreach (var n in ns)
                {
                    double c = Vectors.Dot(n, pull);       // cos of the angle between the surface NORMAL and the pull
                    // Normals within about 1.1° of the pull belong to tops and bottoms, which have
                    // no draft to measure.
                    if (Math.Abs(c) > 0.9998) continue;
                    // Draft is the complement of the normal's angle to the pull, taken as the asin
                    // of the cosine. A normal square to the pull (c = 0) gives 0°, and c = 0.0523
                    // gives about 3°. In one-sided mode a face leaning back gives a negative
                    // angle, which fails any positive minimum.
                    double angle = Math.Asin(Math.Max(-1.0, Math.Min(1.0, two ? Math.Abs(c) : c))) * 180.0 / Math.PI;
                    worst = Math.Min(worst, angle);   // the shallowest angle is the one that counts
                }
                // Every measured face becomes a hit, so the smallest draft is reported even when
                // all faces pass.
                if (worst != double.MaxValue) hits.Add(NewHit(part, worst, "{ids} " + N(worst) + "°", f.Face));
            }
            notes.Add("curved faces sampled at up to 24 points");
            return hits;
        }

        // -- undercuts: a face's material is between it and the outside along the pull

        /// <summary>The point on a face's axis at the middle of the face's extent along it.</summary>
        private static double[] AxisMid(FaceInfo f)
        {
            var (t0, t1) = Extent(f);
            return Vectors.Add(f.Origin, Vectors.Scale(f.Axis, (t0 + t1) / 2));
        }

        private List<Hit> Undercuts(ModelDoc2 part, List<FaceInfo> faces, Args r, List<string> notes)
        {
            var pull = DesignRules.Pull(r);
            bool two = r.Bool("two_sided", true);
            var hits = new List<Hit>();
            foreach (var group in faces.GroupBy(f => f.Body))
            {
                var fs = group.ToList();
                var queries = new List<(FaceInfo f, double[] from, double[] dir)>();
                foreach (var f in fs)
                {
                    // The cap is checked once per face and counted per body. A body can therefore
                    // end a few points over 2400, and each body starts its own count.
                    if (queries.Count > 2400) { notes.Add("ray test capped at 2400 points"); break; }
                    Sample(f, 6);
                    var pts = f.Kind == "plane"
                        ? (new List<double[]> { f.Point }).Concat(f.Samples.Take(3)).ToList()
                        : f.Samples;
                    for (int s = 0; s < pts.Count; s++)
                    {
                        // The normal travels with its own point.
                        var n = f.Kind == "plane" ? f.Normal : (s < f.SampleNormals.Count ? f.SampleNormals[s] : null);
                        if (n == null) continue;
                        double c = Vectors.Dot(n, pull);
                        // one-sided: the back of a face visible from the pull means it cannot be demoulded
                        if (!two && c < -0.02) { hits.Add(NewHit(part, double.NaN, "{ids} faces away from the pull", f.Face)); hits[hits.Count - 1].Always = true; break; }
                        if (Math.Abs(c) <= 0.02) continue;       // a wall is not an undercut
                        // In two-sided mode a face pointing against the pull is tested towards the
                        // other mould half, so each ray leaves through the side its face looks out
                        // of.
                        var dir = two && c < 0 ? Vectors.Scale(pull, -1) : pull;
                        // The start is lifted 20 µm out along the normal so the ray does not begin
                        // inside its own face.
                        queries.Add((f, Vectors.Add(pts[s], Vectors.Scale(n, 2e-5)), dir));
                    }
                }
                if (queries.Count == 0) continue;
                var blocked = Rays(part, group.Key, queries.Select(q => q.from).ToList(), queries.Select(q => q.dir).ToList(), notes);
                if (blocked == null)
                    // An undercut test that could not run is not the same as one that found none - the answer
                    // must be "cannot tell", not a quiet "fits".
                    throw new InvalidOperationException("the ray test could not run - undercuts not checked");
                // A face gets one finding however many of its rays are blocked.
                foreach (var f in queries.Where((_, i) => blocked.Contains(i)).Select(x => x.f).Distinct())
                {
                    var h = NewHit(part, double.NaN, "{ids} is trapped (material in its way along the pull)", f.Face);
                    h.Always = true;     // a straight pull either fits or it does not
                    hits.Add(h);
                }
            }
            return hits;
        }

        /// <summary>The indices of rays that hit anything away from their own start point, or null when the call failed.</summary>
        private static HashSet<int> Rays(ModelDoc2 part, Body2 body, List<double[]> from, List<double[]> dirs, List<string> notes)
        {
            try
            {
                var f = from.SelectMany(p => p).ToArray();
                var t = dirs.SelectMany(p => p).ToArray();
                var count = part.Extension.RayIntersections(new[] { body }, f, t, 1, 0, 0, false);
                var blocked = new HashSet<int>();
                // No intersections gives an empty set, meaning nothing is blocked. Null is kept
                // for a failed call so the caller can tell the two apart.
                if (count <= 0) return blocked;
                var hits = U.Arr(part.GetRayIntersectionsPoints());
                if (hits == null) return blocked;
                // Each intersection arrives as nine numbers. The second is read as the ray index
                // and the fourth to sixth as the hit point. A trailing partial record is ignored.
                for (int k = 0; k + 8 < hits.Length; k += 9)
                {
                    int ray = (int)hits[k + 1];
                    // The starts are lifted 20 µm off their surfaces, so a hit within 50 µm of the
                    // start is the ray's own face. Only farther hits count as blocking.
                    if (ray >= 0 && ray < from.Count && Vectors.Dist(new[] { hits[k + 3], hits[k + 4], hits[k + 5] }, from[ray]) > 5e-5)
                        blocked.Add(ray);
                }
                return blocked;
            }
            catch (Exception e) { notes.Add("ray test failed: " + e.Message); return null; }
        }

        // -- corner radii

        private List<Hit> Radii(ModelDoc2 part, List<FaceInfo> faces, Args r, bool concave, List<string> notes)
        {
            var hits = new List<Hit>();
            double[]? dir = null;
            { var d = r.Vec("tool_axis", null); dir = d != null ? Vectors.Unit(d) : null; }
            // The filter reads as (cylinder and not a whole bore) or torus, because && binds
            // first. A concave request selects faces that are not convex. Whole bores are holes,
            // not corners.
            foreach (var f in faces.Where(x => (x.Kind == "cylinder" && !x.Full || x.Kind == "torus") && x.Convex != concave))
            {
                // With a tool axis, only cylinders along it (within about 1.1°) count, and tori
                // are skipped.
                if (dir != null && (f.Kind != "cylinder" || Math.Abs(Vectors.Dot(f.Axis, dir)) < 0.9998)) continue;
                hits.Add(NewHit(part, f.Radius * 1000, "{ids} R" + N(f.Radius * 1000), f.Face));
            }
            // Sharp inner corners count as radius 0 and fail any positive minimum. Outer sharp
            // corners are not looked for.
            if (concave && r.Bool("include_sharp", true))
            {
                // A sharp inner corner stands alone between two walls that never meet in a curve.
                int n = 0;
                bool capped = false;
                foreach (var body in faces.Select(f => f.Body).Distinct())
                {
                    foreach (var e in ((object?[])(body.GetEdges() ?? Array.Empty<object?>())).OfType<Edge>())
                    {
                        // The edge count runs across bodies, and the time limit stops the loop
                        // with the same note. Only bodies that contributed faces are searched.
                        if (++n > MaxEdges || Late) { notes.Add($"first {MaxEdges} edges checked for sharp corners"); capped = true; break; }
                        if (SharpConcave(e, dir)) hits.Add(NewHit(part, 0, "{ids} sharp inner corner", e));
                    }
                    if (capped) break;
                }
            }
            return hits;
        }

        /// <summary>A sharp inner corner: a straight edge between two planar faces that meet concavely.</summary>
        private static bool SharpConcave(Edge e, double[]? axis)
        {
            try
            {
                if (e.GetCurve() is not Curve c || !c.IsLine()) return false;
                var faces = ((object?[])(e.GetTwoAdjacentFaces2() ?? Array.Empty<object?>())).OfType<Face2>().ToList();
                if (faces.Count != 2) return false;
                var s0 = (Surface)(object)faces[0].GetSurface();
                var s1 = (Surface)(object)faces[1].GetSurface();
                if (!s0.IsPlane() || !s1.IsPlane()) return false;     // a curved neighbour: not a sharp corner
                var n0 = Vectors.Unit(U.Arr(faces[0].Normal));
                var n1 = Vectors.Unit(U.Arr(faces[1].Normal));
                if (Math.Abs(Vectors.Dot(n0, n1)) > 0.999) return false;   // coplanar: not an edge at all
                var p = e.GetCurveParams3();
                var a = U.Arr(p.StartPoint);
                var b = U.Arr(p.EndPoint);
                var edir = Vectors.Unit(Vectors.Sub(b, a));
                if (axis != null && Math.Abs(Vectors.Dot(edir, axis)) < 0.9998) return false;   // not along the tool axis
                var mid = Vectors.Scale(Vectors.Add(a, b), 0.5);
                // Step off the edge across the first face, turning round if the probe misses that face, so the
                // direction points into it; the second face's normal leaning that way makes the corner concave.
                var perp = Vectors.Unit(Vectors.Cross(n0, edir));
                var probe = Vectors.Add(mid, Vectors.Scale(perp, 1e-4));
                var fp = U.Arr(faces[0].GetClosestPointOn(probe[0], probe[1], probe[2]));
                // The probe sits 0.1 mm off the edge midpoint. If the first face's nearest point
                // is more than 2 µm from it, the probe landed outside that face and the direction
                // is reversed.
                if (fp == null || Vectors.Dist(new[] { fp[0], fp[1], fp[2] }, probe) > 2e-6) perp = Vectors.Scale(perp, -1);
                // The probe direction lies in the first face, pointing away from the edge. The
                // corner is concave when the second face's outward normal leans the same way. A
                // floor with normal +z running off in +x, meeting a wall with normal +x, gives a
                // dot of 1: an inner corner. A top face running off in -x with a side normal +x
                // gives -1: an outer corner.
                return Vectors.Dot(n1, perp) > 1e-6;
            }
            catch { return false; }
        }

        // -- holes: the distance from the centre to the nearest edge

        private List<Hit> HoleEdges(ModelDoc2 part, List<FaceInfo> faces, Args r, List<string> notes)
        {
            var hits = new List<Hit>();
            double mult = r.Num("times_diameter", double.NaN);
            var planes = faces.Where(f => f.Kind == "plane" && f.Normal != null).ToList();
            var open = faces.Where(f => f.Kind == "cylinder" && f.Convex).ToList();
            foreach (var h in faces.Where(f => f.Kind == "cylinder" && !f.Convex && f.Full))
            {
                if (Late) break;
                var axMid = AxisMid(h);
                // Track the nearest plane and the nearest cylinder together: the answer is whichever is closer.
                double best = double.MaxValue;
                SolidWorks.Interop.sldworks.Face2 bestFace = null;
                foreach (var f in planes)
                {
                    if (Math.Abs(Vectors.Dot(f.Normal, h.Axis)) > 0.001) continue;   // the plane must cut the bore end-on
                    var along = Vectors.Dot(Vectors.Sub(f.Point, axMid), f.Normal);
                    // A plane within the bore radius, or no nearer than the best found so far, is
                    // passed over.
                    if (along <= h.Radius || along >= best) continue;
                    // the point at that distance must lie INSIDE the face: the plane also extends far past its edges
                    if (!OnFace(f, Vectors.Add(axMid, Vectors.Scale(f.Normal, along)))) continue;
                    best = along; bestFace = f.Face;
                }
                foreach (var f in open)
                {
                    if (Math.Abs(Vectors.Dot(f.Axis, h.Axis)) < 0.9999) continue;    // parallel only
                    var d = Vectors.LineDist(f.Origin, f.Axis, axMid);
                    // Concentric cylinders, within 10 µm, are skipped.
                    if (d < 1e-5) continue;
                    if (d + h.Radius >= f.Radius) continue;                     // the bore reaches outside it - it is not material around
                    // This is the distance from the hole centre to that cylinder's surface: R10
                    // with the hole 5 mm off its axis gives 5 mm.
                    if (f.Radius - d < best) { best = f.Radius - d; bestFace = f.Face; }
                }
                // A hole with neither a plane nor a cylinder around it gives no hit and is not
                // reported.
                if (bestFace != null)
                {
                    // "x times the diameter" measured at THIS hole - so the threshold is handed to NewHit, which
                    // keeps the entity ids for a finding and still drops a hole that clears it on the way round.
                    double limit = !double.IsNaN(mult) ? mult * h.Radius * 2000 : _passAt;
                    hits.Add(NewHit(part, best * 1000, limit,
                        "{ids} Ø" + N(h.Radius * 2000) + " centre " + N(best * 1000) + " mm from the edge", h.Face, bestFace));
                }
            }
            return hits;
        }

        // ---------------------------------------------------------------------- whole-model rules

        private Dictionary<string, object?> Mass(Args r)
        {
            var mp = _doc.Extension.CreateMassProperty() ?? throw new ToolException("no mass properties (no solid geometry?)");
            // Mass comes in kilograms and is converted to grams.
            var g = mp.Mass * 1000;
            // Without a value the limit is unbounded, so the rule always passes.
            double lim = r.Num("value", double.MaxValue);
            return Result(r, g <= lim + 1e-6 ? "pass" : "fail", DesignRules.Phrase(r) + " - measured " + N(g) + " g", Math.Round(g, 3));
        }

        private Dictionary<string, object?> Envelope(Args r)
        {
            // The solid's own axis-aligned box, in metres, converted to mm.
            double[] box;
            {
                var pm = _doc as PartDoc;
                box = pm != null ? U.Arr(pm.GetPartBox(true)) : (_doc as AssemblyDoc) is AssemblyDoc asm && U.Arr(asm.GetBox(0)) is var b && b != null ? b : null;
            }
            if (box == null || box.Length < 6) throw new ToolException("no bounding box");
            var measured = new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] }                       // extent along each axis
                .Select(x => Math.Abs(x) * 1000).ToArray();
            // Limits are in mm, in X, Y, Z order, and three of them are read.
            var limits = r.Vec("values");

            // Orientation-agnostic when asked: compare sorted extents against sorted limits.
            double[] measuredSorted = measured;
            double[] limitsSorted = limits;
            // Sorting pairs the largest extent with the largest limit. 120×40×300 against
            // 100×350×50 sorts to 300/120/40 against 350/100/50 and fails on 120 > 100. The
            // reported measurement stays in X, Y, Z order.
            if (r.Bool("any_orientation", false))
            {
                measuredSorted = measured.OrderByDescending(x => x).ToArray();
                limitsSorted = limits.OrderByDescending(x => x).ToArray();
            }
            bool ok = Enumerable.Range(0, 3).All(i => measuredSorted[i] <= limitsSorted[i] + 1e-6);
            return Result(r, ok ? "pass" : "fail",
                DesignRules.Phrase(r) + " - measured " + string.Join("×", measured.Select(x => N(x))) + " mm",
                measured.Select(x => Math.Round(x, 3)).ToArray());
        }

        private Dictionary<string, object?> Material(Args r)
        {
            var want = r.Str("material") ?? "";
            var bad = new List<string>();
            // For an assembly every component's material is checked - the rule is about the whole build.
            // Components are dereferenced into their documents because the instance reports none of its
            // own.
            var docs = new List<(ModelDoc2 doc, string name)>();
            if (_doc is PartDoc) docs.Add((_doc, _doc.GetTitle()));
            else if (_doc is AssemblyDoc asm)
                foreach (var c in Asm.Components(asm, false).Where(c => !c.IsSuppressed()
                    && c.GetModelDoc2() is PartDoc)
                    .Where(c => r.Str("component") == null || string.Equals(c.Name2, r.Str("component"), StringComparison.OrdinalIgnoreCase)))
                    docs.Add(((ModelDoc2)c.GetModelDoc2(), c.Name2));
            // Each file is checked once, keyed by path and title. The pass message still counts
            // every instance.
            foreach (var g in docs.GroupBy(x => x.doc.GetPathName() + "|" + x.doc.GetTitle()).Select(x => x.First()))
            {
                // The material name without the database it comes from, matched as a substring - a library's
                // name for a grade carries trade suffixes ('AISI 304 (SS)', 'AISI 304 (Annealed SS)') and the
                // grade stays identifiable.
                var db = ((PartDoc)(object)g.doc).GetMaterialPropertyName2(g.doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", out _) ?? "";
                if (db.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0)
                    bad.Add(g.name + " has '" + (db.Length > 0 ? db : "no material") + "'");
            }
            return Result(r, bad.Count == 0 ? "pass" : "fail", bad.Count == 0 ? $"all {docs.Count} part(s) are {want}" : DesignRules.Phrase(r) + " - " + string.Join("; ", bad.Take(_max)));
        }

        private Dictionary<string, object?> Clearance(Args r)
        {
            if (!(_doc is AssemblyDoc asm)) return Result(r, "not_applicable", "a clearance rule needs an assembly");
            // The limit is converted from mm to metres; with no value it is 0.
            double want = r.Num("value", 0) / 1000;
            var comps = Asm.Components(asm, true).Where(c => !c.IsSuppressed()).ToList();
            Component2 Pick(string n) => comps.FirstOrDefault(c => string.Equals(c.Name2, n, StringComparison.OrdinalIgnoreCase)) ?? throw new ToolException($"component '{n}' not found");

            var pairs = new List<(Component2, Component2)>();
            // Explicit pairs, each a list of two component names.
            var pairLists = r.List("pairs").OfType<System.Collections.IEnumerable>().Select(p => p.Cast<object>().Select(Convert.ToString).ToList()).Where(p => p.Count == 2).ToList();
            if (pairLists.Count > 0) pairs.AddRange(pairLists.Select(p => (Pick(p[0]), Pick(p[1]))));
            else
            {
                var names = r.StrList("components");
                var comps2 = names.Count > 0 ? names.Select(Pick).ToList() : comps;
                // Named components are paired all with all, mated or not. Only the default scope
                // leaves out mated pairs.
                var mated = names.Count > 0 ? new HashSet<string>() : MatedPairs(_doc);
                for (int i = 0; i < comps2.Count; i++)
                    for (int j = i + 1; j < comps2.Count; j++)
                        if (!mated.Contains(Key(comps2[i], comps2[j]))) pairs.Add((comps2[i], comps2[j]));
            }

            var notes = new List<string>();
            // At most 60 pairs are checked, in the order they were built.
            if (pairs.Count > 60) { notes.Add($"{pairs.Count} pairs - the first 60 checked"); pairs = pairs.Take(60).ToList(); }
            var bad = new List<(string text, double mm)>();
            double closest = double.MaxValue;
            foreach (var (a, b) in pairs)
            {
                if (Late) { notes.Add("time limit reached"); break; }
                var ba = U.Arr(a.GetBox(false, false));
                var bb = U.Arr(b.GetBox(false, false));
                if (ba != null && bb != null && BoxGap(ba, bb) > want + 1e-6) continue;   // the bounding boxes cannot be within the limit
                var d = Distance(a, b);                    // metres; negative means contact
                if (double.IsNaN(d)) { notes.Add($"{a.Name2} / {b.Name2} could not be measured"); continue; }
                // Pairs dropped by the box test never reach this line, so "closest" covers only
                // the pairs that passed that test.
                closest = Math.Min(closest, d);
                if (d >= want - 1e-7) continue;   // reaching the limit or staying above it clears a rule that is a minimum
                bad.Add((a.Name2 + " / " + b.Name2 + " at " + N(d * 1000) + " mm", d * 1000));
            }
            var result = Result(r, bad.Count == 0 ? "pass" : "fail",
                bad.Count == 0 ? (closest < double.MaxValue ? "closest " + N(closest * 1000) + " mm" : "no pair within the limit") : DesignRules.Phrase(r) + " - " + string.Join("; ", bad.OrderBy(x => x.mm).Take(_max).Select(x => x.text)),
                closest < double.MaxValue ? (object)Math.Round(closest * 1000, 3) : null);
            if (notes.Count > 0) result["sampled"] = notes;
            if (pairLists.Count == 0 && r.StrList("components").Count == 0) result["scope"] = "every pair of top-level components not mated to each other";
            return result;
        }

        /// <summary>
        /// The key is order-independent, with the smaller name first, so (a, b) and (b, a) match
        /// the keys from MatedPairs.
        /// </summary>
        private static string Key(Component2 a, Component2 b) => string.CompareOrdinal(a.Name2, b.Name2) < 0 ? a.Name2 + "|" + b.Name2 : b.Name2 + "|" + a.Name2;

        private static HashSet<string> MatedPairs(ModelDoc2 doc)
        {
            // A mate can reference a component inside a subassembly; its top-level ancestor's name identifies
            // the component the clearance check compares.
            string Top(Component2 start)
                { var c = start; for (Component2 p; (p = c?.GetParent()) != null; c = p); return c?.Name2; }
            var set = new HashSet<string>();
            foreach (var mg in Tree.TopLevel(doc).Where(f => f.GetTypeName2() == "MateGroup"))
                foreach (var m in Tree.SubFeatures(mg))
                    if (m.GetSpecificFeature2() is Mate2 m2)
                    {
                        var names = new List<string>();
                        // Entities without a component add no name. A mate across three or more
                        // components marks every pair among them.
                        for (int i = 0; i < m2.GetMateEntityCount(); i++) { var n = Top(m2.MateEntity(i)?.ReferenceComponent); if (n != null) names.Add(n); }
                        for (int i = 0; i < names.Count; i++)
                            for (int j = i + 1; j < names.Count; j++)
                                set.Add(string.CompareOrdinal(names[i], names[j]) < 0 ? names[i] + "|" + names[j] : names[j] + "|" + names[i]);
                    }
            return set;
        }

        /// <summary>Clearance between two axis-aligned boxes - 0 when they touch or overlap.</summary>
        private static double BoxGap(double[] a, double[] b)
        {
            double Gap(int i) => Math.Max(0, Math.Max(a[i] - b[i + 3], b[i] - a[i + 3]));
            // Per-axis gaps combine as a diagonal: 3 mm apart in x and 4 mm in y give 5 mm. Any
            // axis where the boxes overlap contributes 0.
            return Math.Sqrt(Gap(0) * Gap(0) + Gap(1) * Gap(1) + Gap(2) * Gap(2));
        }

        /// <summary>
        /// Minimum distance between two components of the active assembly, in METRES: both are selected and
        /// measured, with the document's ClosestDistance as the fallback.  NaN when neither works.
        /// </summary>
        private double Distance(Component2 a, Component2 b)
        {
            try
            {
                // The selection is cleared before and after. The second Select4 appends, so both
                // components are measured together.
                _doc.ClearSelection2(true);
                if (a.Select4(false, null, false) && b.Select4(true, null, false))
                {
                    var measure = _doc.Extension.CreateMeasure();
                    // A negative distance is treated as a failed measurement and falls through to
                    // ClosestDistance.
                    if (measure != null && measure.Calculate(null) && measure.Distance >= 0) return measure.Distance;
                }
            }
            catch { /* fall through to the document's ClosestDistance */ }
            finally { _doc.ClearSelection2(true); }
            try
            {
                double d = _doc.ClosestDistance(a, b, out object _, out object _);
                if (d >= 0) return d;
            }
            catch { /* not supported for these two - reported as such */ }
            return double.NaN;
        }

        private Dictionary<string, object?> Interference(Args r)
        {
            if (!(_doc is AssemblyDoc asm)) return Result(r, "not_applicable", "an interference rule needs an assembly");
            var only = new HashSet<string>(r.StrList("components"), StringComparer.OrdinalIgnoreCase);
            var im = asm.InterferenceDetectionManager;
            // Faces that merely touch are not reported.
            im.TreatCoincidenceAsInterference = false;
            im.IncludeMultibodyPartInterferences = true;
            var found = new List<string>();
            try
            {
                // Done runs in finally, so the manager is released even when enumeration throws.
                foreach (var intf in ((object?[])(im.GetInterferences() ?? Array.Empty<object?>())).OfType<Interference>())
                {
                    var names = ((object?[])(intf.Components ?? Array.Empty<object?>())).OfType<Component2>().Select(c => c.Name2).ToList();
                    // Scoped to the named components; nested ones are reported by their full 'parent-1/child-1'
                    // path, so a bare name also matches such a path's final segment.
                    if (only.Count > 0 && !names.Any(n => only.Contains(n) || only.Any(o => n.EndsWith("/" + o, StringComparison.OrdinalIgnoreCase)))) continue;
                    // Volume comes in cubic metres; ×1e9 gives mm³.
                    found.Add(string.Join(" / ", names) + " overlap " + N(intf.Volume * 1e9) + " mm³");
                }
            }
            finally { im.Done(); }
            // measured is the number of interferences left after the component filter.
            return Result(r, found.Count == 0 ? "pass" : "fail",
                found.Count == 0 ? "no interference" : DesignRules.Phrase(r) + " - " + string.Join("; ", found.Take(_max)), found.Count);
        }
    }
}
