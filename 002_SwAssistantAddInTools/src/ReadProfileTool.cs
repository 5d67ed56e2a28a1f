/*
 * Reads a part without changing it and reports either its flat levels or the outlines of the flat
 * faces at one level, as sketch entities. Execute opens the part through Recreate.Part, or takes
 * one face named by face_id in the active part. Otherwise it collects each axis-aligned planar
 * face of the solid bodies with its axis, side and position in millimetres. It then either groups
 * these into levels or filters them by direction, level and an optional box. Outlines walks each
 * chosen face's loops under an entity cap, and Entity turns each edge into a line, circle, arc or
 * sampled spline in the sketch coordinates of the matching standard plane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // read_profile — the flat levels of a part and the exact outlines of its
    // flat faces at one level, as create_sketch entities. The part may be
    // another open part or a file; it is only read.

    // --- read_profile ---------------------------------------------------

    internal sealed class ReadProfileTool : ReadTool
    {
        public override string Name { get { return "read_profile"; } }
        public override string Description
        {
            get
            {
                return "Read exact outlines from a part to model it again (it may be another open part or a file; it is only read). " +
                    "Without level_mm/face_id: the flat levels of the part (direction, position, number of faces, area). " +
                    "With direction + level_mm (or face_id): the outlines of the flat faces there as create_sketch entities - lines, arcs and " +
                    "circles are exact; a free curve comes as spline points with exact=false. Entities are in the sketch coordinates of the plane " +
                    "given with them (make a parallel plane at the level). A wall's outline at its bottom and top level together give its " +
                    "height and draft.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("document", S.Str("The part: title of an open part, or its full path (default: the active part).")),
                    ("direction", S.Str("Outward direction of the flat faces.", "+X", "-X", "+Y", "-Y", "+Z", "-Z")),
                    ("level_mm", S.Num("Their position along that axis.")),
                    ("face_id", S.Str("Or one flat face of the active part.")),
                    ("inside_mm", S.Arr(S.Num("mm"), "Only faces inside this box: [xmin, ymin, zmin, xmax, ymax, zmax] - for a level with many outlines.")),
                    ("max_entities", S.Int("Entities returned (default 300); what is left out is counted.")));
            }
        }

        /// <summary>
        /// With face_id the document argument is ignored and the active part is used, because the
        /// face is resolved there. The closer from Recreate.Part runs in the finally block whether
        /// a branch returns or throws.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var onePart = a.Str("face_id", null) != null;
            Action closeIt;
            var doc = Recreate.Part(ctx, onePart ? null : a.Str("document", null), out closeIt);
            try
            {
                // a face of the active part — its outline, level left out
                if (a.Str("face_id", null) != null)
                {
                    var face = ctx.Entities.Resolve(doc, a.Str("face_id", null)) as Face2;
                    var surface = face == null ? null : face.GetSurface() as Surface;
                    if (surface == null || !surface.IsPlane())
                        throw new ToolException(a.Str("face_id", null) + " is not a flat face of the active part.");
                    // The level passed here is 0, but Outlines sees face_id and leaves level_mm
                    // out of its result.
                    return Outlines(new List<Face2> { face }, 0, a);
                }

                // every flat face of every solid body
                var planar = new List<Tuple<Face2, int, int, double>>();
                var counted = 0;
                foreach (Face2 face in Recreate.Solids(doc).SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>()))
                {
                    // Yields the thread for 5 ms after every 200 faces scanned.
                    if (++counted % 200 == 0) Thread.Sleep(5);
                    var surface = face.GetSurface() as Surface;
                    if (surface == null || !surface.IsPlane()) continue;
                    var normal = U.Arr(face.Normal);
                    var p = U.Arr(surface.PlaneParams); // normal, then a point on the plane
                    if (normal == null || p == null || p.Length < 6) continue;
                    // A face counts only when one normal component is ±1 within 1e-7, so it faces
                    // along X, Y or Z. The stored level is the plane point's coordinate on that
                    // axis, scaled from metres to millimetres, so a face at z = 0.025 m gets level
                    // 25.
                    for (var k = 0; k < 3; k++)
                        if (Math.Abs(Math.Abs(normal[k]) - 1) < 1e-7)
                            planar.Add(Tuple.Create(face, k, Math.Sign(normal[k]), p[k + 3] * 1000));
                }

                if (!a.Has("level_mm"))
                {
                    // Levels group by axis, side and position rounded to 4 decimals. They are
                    // ordered X, Y, Z, then + before - (sign descending), then by position; axis 2
                    // with sign -1 at 25 mm is reported as -Z, 25. Adding 0.0 turns -0 into 0, and
                    // the summed area in m² is scaled by 1e6 to mm².
                    var levels = planar.GroupBy(x => new { x.Item2, x.Item3, at = Math.Round(x.Item4, 4) })
                        .OrderBy(g => g.Key.Item2).ThenByDescending(g => g.Key.Item3).ThenBy(g => g.Key.at)
                        .Select(g => (object)new Dictionary<string, object>
                        {
                            { "direction", (g.Key.Item3 < 0 ? "-" : "+") + "XYZ"[g.Key.Item2] },
                            { "level_mm", g.Key.at + 0.0 },
                            { "faces", g.Count() },
                            { "area_mm2", U.R(g.Sum(x => x.Item1.GetArea()) * 1e6, 3) },
                        }).ToList();
                    return ToolResult.Data(new Dictionary<string, object>
                    {
                        { "part", doc.GetTitle() },
                        { "levels", levels.Count },
                        { "list", levels },
                    });
                }

                // Direction is trimmed and upper-cased, so " +z" becomes "+Z" with axis 2.
                // Anything other than a sign followed by X, Y or Z is rejected.
                var dir = a.ReqStr("direction").Trim().ToUpperInvariant();
                var axis = dir.Length == 2 ? "XYZ".IndexOf(dir[1]) : -1;
                if (axis < 0 || (dir[0] != '+' && dir[0] != '-'))
                    throw new ToolException("direction must be +X, -X, +Y, -Y, +Z or -Z.");
                var side = dir[0] == '-' ? -1 : 1;
                var level = a.ReqNum("level_mm");
                var box = a.Has("inside_mm") ? U.Arr(a.List("inside_mm").ToArray()) : null;
                if (box != null && box.Length != 6) throw new ToolException("inside_mm is [xmin, ymin, zmin, xmax, ymax, zmax].");
                // A face matches when it has the same axis and side and lies within 0.0005 mm of
                // level_mm.
                var faces = planar.Where(x => x.Item2 == axis && x.Item3 == side && Math.Abs(x.Item4 - level) <= 0.5e-3)
                    .Select(x => x.Item1).ToList();
                // With inside_mm, a face is kept only when its whole bounding box, in millimetres,
                // lies inside the given box with 0.001 mm slack. A face crossing the box edge is
                // dropped.
                if (box != null) faces = faces.Where(f =>
                {
                    var b = U.Arr(f.GetBox());
                    return b != null && Enumerable.Range(0, 3).All(k => b[k] * 1000 >= box[k] - 1e-3 && b[k + 3] * 1000 <= box[k + 3] + 1e-3);
                }).ToList();
                if (faces.Count == 0) throw new ToolException(string.Format(
                    "No flat face towards {0} at {1} mm{2}. Call read_profile without level_mm for the levels.", dir, level, box != null ? " inside that box" : ""));
                return Outlines(faces, level, a);
            }
            finally { closeIt(); }
        }

        /// <summary>
        /// Builds the outline report for the given faces; level is only echoed back here and
        /// filters nothing.
        /// </summary>
        private static ToolResult Outlines(List<Face2> faces, double level, Args a)
        {
            // A max_entities below 1 is raised to 1.
            var cap = Math.Max(1, a.Int("max_entities", 300));
            var count = 0;
            var skipped = 0;
            var found = new List<object>();
            string plane = null;
            foreach (var face in faces)
            {
                var n = U.Arr(face.Normal);
                // FirstOrDefault yields 0 when no component is ±1, so the check below rejects a
                // tilted face. Only the face_id path can pass one in, since the level path keeps
                // axis-aligned faces only.
                var axis = Enumerable.Range(0, 3).FirstOrDefault(k => Math.Abs(Math.Abs(n[k]) - 1) < 1e-7);
                if (Math.Abs(Math.Abs(n[axis]) - 1) >= 1e-7)
                    throw new ToolException("This face is not square to X, Y or Z: sketch on a plane made for it, with sketch_from_geometry in the part being read.");
                // The normal axis picks the standard plane whose sketch coordinates are used: a Z
                // normal gives front, Y gives top and X gives right. On the level path all faces
                // share one axis, so one plane fits them all.
                plane = axis == 2 ? "front" : axis == 1 ? "top" : "right";
                var outlines = new List<object>();
                foreach (Loop2 loop in (face.GetLoops() as object[] ?? new object[0]).OfType<Loop2>())
                {
                    var edges = (loop.GetEdges() as object[] ?? new object[0]).OfType<Edge>().ToList();
                    // A loop is kept or skipped whole, and its edges count toward the cap. With
                    // cap 300 and 280 already counted, a 30-edge loop is skipped while a later
                    // 20-edge loop still fits. The first loop is always kept, even when it exceeds
                    // the cap.
                    if (count + edges.Count > cap && count > 0) { skipped += edges.Count; continue; }
                    count += edges.Count;
                    outlines.Add(new Dictionary<string, object>
                    {
                        { "outer", loop.IsOuter() },
                        { "entities", edges.Select(e => (object)Entity(e, plane)).ToList() },
                    });
                }
                // A face whose loops were all skipped is not listed. box_mm is null when U.Arr
                // gives nothing for the face box.
                if (outlines.Count > 0) found.Add(new Dictionary<string, object>
                {
                    { "area_mm2", U.R(face.GetArea() * 1e6, 4) },
                    { "box_mm", U.Arr(face.GetBox())?.Select(v => U.R(v * 1000, 4)).ToArray() },
                    { "outlines", outlines },
                });
            }
            var result = new Dictionary<string, object>
            {
                { "plane", plane },
                { "coordinates", "sketch" },
                { "faces", found.Count },
                { "entities", count },
                { "list", found },
            };
            if (!a.Has("face_id")) result["level_mm"] = level;
            // The left_out note appears only when some loop was skipped and gives the number of
            // edges left out.
            if (skipped > 0) result["left_out"] = string.Format("{0} entities - narrow the box with inside_mm or raise max_entities", skipped);
            return ToolResult.Data(result);
        }

        /// <summary>
        /// Model positions come in metres; P scales them to millimetres and maps them into the
        /// plane's sketch coordinates, and At does the same for a point evaluated at a curve
        /// parameter.
        /// </summary>
        private static object Entity(Edge e, string plane)
        {
            var curve = e.GetCurve() as Curve;
            var range = e.GetCurveParams3();
            double u0 = range.UMinValue, u1 = range.UMaxValue;
            double[] P(double[] m) { return RecreateMath.ToSketch(plane, new double[] { m[0] * 1000, m[1] * 1000, m[2] * 1000 }); }
            double[] At(double u) { return P(U.Arr(curve.Evaluate2(u, 0))); }
            var start = P(U.Arr(range.StartPoint));
            var end = P(U.Arr(range.EndPoint));
            if (curve.IsLine()) return new Dictionary<string, object>
                { { "type", "line" }, { "start", R(start) }, { "end", R(end) } };
            if (curve.IsCircle())
            {
                // CircleParams starts with the centre, and index 6 is the radius in metres, so
                // 0.005 gives a 10 mm diameter. An edge whose ends coincide within 1e-6 mm is a
                // full circle. Otherwise it is an arc, and ArcDirection takes its turning
                // direction from the point at mid-parameter.
                var c = U.Arr(curve.CircleParams);
                var center = P(c);
                var closed = Math.Abs(start[0] - end[0]) < 1e-6 && Math.Abs(start[1] - end[1]) < 1e-6;
                return closed
                    ? (object)new Dictionary<string, object> { { "type", "circle" }, { "center", R(center) }, { "diameter", Math.Round(c[6] * 2000, 6) } }
                    : new Dictionary<string, object> { { "type", "arc" }, { "center", R(center) }, { "start", R(start) }, { "end", R(end) },
                        { "direction", RecreateMath.ArcDirection(center, start, end, At((u0 + u1) / 2)) } };
            }
            // a free curve: 13 points evenly spaced along its parameter range
            return new Dictionary<string, object>
            {
                { "type", "spline" }, { "exact", false },
                { "points", Enumerable.Range(0, 13).Select(i => R(At(u0 + (u1 - u0) * i / 12))).ToList() },
            };
        }

        /// <summary>
        /// Rounds each coordinate to 6 decimals, and adding 0.0 turns -0 into 0.
        /// </summary>
        internal static double[] R(double[] p) { return p.Select(v => Math.Round(v, 6) + 0.0).ToArray(); }
    }
}
