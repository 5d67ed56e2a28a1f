using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// How a part meets others: its holes (Ø, count, axis, depth, centres) and its largest flat faces.
    /// Lengths in mm. Stops with "incomplete" when the work budget runs out.
    /// </summary>
    internal static class ModelInterfaces
    {
        public static Dictionary<string, object> Read(PartDoc part, bool holesOnly = false)
        {
            var result = new Dictionary<string, object>();
            var holes = new List<HoleGeo.Hole>();
            var flats = new List<Face2>();
            foreach (Body2 body in (part.GetBodies2(0, true) as object[] ?? new object[0]).OfType<Body2>())
                foreach (Face2 f in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                {
                    if (WorkBudget.Expired) { result["incomplete"] = "time limit"; break; }
                    var s = f.GetSurface() as Surface;
                    if (s == null) continue;
                    if (s.IsCylinder()) { var h = HoleGeo.Analyse(null, f, null); if (h != null && h.Concave) holes.Add(h); }
                    else if (!holesOnly && s.IsPlane()) flats.Add(f);
                }
            // Faces of one bore (a hole split in two halves) share its axis line: one hole each.
            result["holes"] = holes
                .GroupBy(h => (d: Math.Round(h.Diameter, 2), axis: Dir(h.Dir)))
                .Select(g =>
                {
                    var centres = g.Select(h => HoleGeo.Add(h.Point, h.Dir, (h.TMin + h.TMax) / 2))
                        .GroupBy(c => string.Join(",", Along(c, g.First().Dir).Select(x => Math.Round(x * 1e5))))
                        .Select(c => c.First().Select(x => Math.Round(U.Mm(x), 2)).ToArray()).ToList();
                    return new Dictionary<string, object>
                    {
                        { "diameter_mm", g.Key.d }, { "count", centres.Count }, { "axis", g.Key.axis },
                        { "depth_mm", Math.Round(g.Max(h => h.Length), 2) },
                        { "centres_mm", centres.Take(12).ToList() }, { "more", centres.Count > 12 },
                    };
                })
                .OrderByDescending(h => (int)h["count"]).ToList();
            if (holesOnly) return result;
            result["flat_faces"] = flats.OrderByDescending(f => f.GetArea()).Take(8).Select(f =>
            {
                var b = U.Arr(f.GetBox());
                return new Dictionary<string, object>
                {
                    { "normal", U.Arr(f.Normal).Select(x => Math.Round(x, 3)).ToArray() },
                    { "area_mm2", Math.Round(f.GetArea() * 1e6) },
                    { "centre_mm", Vectors.Mid(b).Select(x => Math.Round(U.Mm(x), 2)).ToArray() },
                    { "size_mm", new[] { b[3] - b[0], b[4] - b[1], b[5] - b[2] }.Select(x => Math.Round(U.Mm(x), 2)).ToArray() },
                };
            }).ToList();
            return result;
        }

        /// <summary>The axis as a direction without sense, e.g. [0,0,1] for both +Z and -Z.</summary>
        private static double[] Dir(double[] d)
        {
            var u = HoleGeo.Unit(d);
            int k = Math.Abs(u[0]) > 1e-6 ? 0 : Math.Abs(u[1]) > 1e-6 ? 1 : 2;
            return u.Select(x => Math.Round(u[k] < 0 ? -x : x, 3) + 0.0).ToArray();
        }

        /// <summary>A centre with its position along the axis removed: the same bore gives the same point.</summary>
        private static double[] Along(double[] c, double[] dir)
        {
            var u = HoleGeo.Unit(dir);
            return HoleGeo.Add(c, u, -HoleGeo.Dot(c, u));
        }
    }
}
