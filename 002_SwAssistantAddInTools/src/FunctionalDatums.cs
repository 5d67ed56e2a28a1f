using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Picks the geometry-based datum candidates that actually reflect the part's function.
    ///
    /// Default datum selection (largest planar face, etc.) proved useless on real parts: For sheet-metal brackets, the largest face is usually
    /// a connecting flange that nothing interfaces. The part's mates tell the truth
    /// about what it is built to locate against - faces used by mating components are
    /// the functional datum candidates. This class looks the part up among the open
    /// assemblies, reads its mates, and falls back to the geometric candidates when
    /// no mate offers a suitable face.
    /// </summary>
    internal static class FunctionalDatums
    {
        internal sealed class Choice
        {
            public string Datum;
            public string Id;
            public string Surface;
            public string Reason;
        }

        private sealed class Cand
        {
            public Face2 Face;
            public bool Plane;
            public double[] Dir;
            public double[] Point;
            public double Area;
            public double Radius;
            public string Mate;
            public string Partner;
            /// <summary>
            /// Key identifies a face by its area and box centre, rounded to about 1e-9 area units
            /// and 1e-5 length units, so the same face reached through a mate and through the body
            /// compares equal.
            /// </summary>
            public string Key => $"{Math.Round(Area * 1e9)}|{string.Join(",", Point.Select(v => Math.Round(v * 1e5)))}";
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static Cand Describe(Face2 f)
        {
            try
            {
                var s = f.GetSurface() as Surface;
                double[] bb = U.Arr(f.GetBox());
                // The box centre stands in for a point on a plane. Without a box the origin is
                // used, which still feeds Key.
                var point = bb == null ? new[] { 0.0, 0, 0 } : new[] { (bb[0] + bb[3]) / 2, (bb[1] + bb[4]) / 2, (bb[2] + bb[5]) / 2 };
                if (s.IsPlane())
                {
                    double[] n = U.Arr(f.Normal);
                    if (n is not null)
                        return new Cand { Face = f, Plane = true, Dir = n, Point = point, Area = f.GetArea() };
                }
                if (s.IsCylinder())
                {
                    double[] p = U.Arr(s.CylinderParams);
                    // Cylinder params are read as origin (0..2), axis (3..5) and radius (6).
                    if (p is not null && FullRound(f, p))
                        return new Cand { Face = f, Plane = false, Dir = new[] { p[3], p[4], p[5] }, Point = new[] { p[0], p[1], p[2] }, Area = f.GetArea(), Radius = p[6] };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Angular test for a round: a full (or near-full) revolution, so that a fillet
        /// or a chamfer is not taken for a bore or a stud. The swept angle of the face is
        /// its area over radius times axial length; at least 90% of a full turn counts.
        /// </summary>
        private static bool FullRound(Face2 f, double[] p)
        {
            try
            {
                string type = (f.GetFeature() as Feature)?.GetTypeName2() ?? "";
                if (type.IndexOf("Fillet", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("Chamfer", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
                double[] bb = U.Arr(f.GetBox());
                // With no box the revolution cannot be judged, so the face is kept as a round. Any
                // failure below also keeps it.
                if (bb is null)
                    return true;
                var axis = new[] { Math.Abs(p[3]), Math.Abs(p[4]), Math.Abs(p[5]) };
                // The box extent is projected onto the absolute axis direction. This gives the
                // exact axial length only for an axis along a model axis; an oblique round is
                // measured by a weighted sum of extents.
                double length = axis[0] * (bb[3] - bb[0]) + axis[1] * (bb[4] - bb[1]) + axis[2] * (bb[5] - bb[2]);
                // The swept angle is area / (r * length), so area >= 1.8 * pi * r * length means
                // at least 0.9 of 2 * pi. For example, r = 5 and length = 10 need an area of at
                // least 282.7. A face with no axial extent cannot be measured, so it passes.
                return length <= 1e-9 || f.GetArea() >= 1.8 * Math.PI * p[6] * length;
            }
            catch { return true; }
        }

        private static IEnumerable<Face2> Faces(ModelDoc2 part)
        {
            var pd = part as PartDoc;
            return (pd?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                .OfType<Body2>().SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>());
        }

        /// <summary>Whether the part is a turned (round) body: most of its area is full rounds.</summary>
        public static bool LooksTurned(ModelDoc2 part)
        {
            var cyls = Faces(part).Select(Describe).Where(c => c != null).ToList();
            double total = Faces(part).Sum(f => f.GetArea());
            // Turned means full rounds make up more than 60% of the total solid area. Planes and
            // partial rounds count only in the total. A part with zero area is never turned.
            return total > 0 && cyls.Where(c => !c.Plane).Sum(c => c.Area) / total > 0.6;
        }

        /// <summary>
        /// Functional candidates for the part: for the first open assembly that contains it,
        /// read its mates. Empty when the part is not in any open assembly.
        /// </summary>
        private static List<Cand> Mated(ToolContext ctx, ModelDoc2 part, List<string> notes)
        {
            var list = new List<Cand>();
            string path = part.GetPathName();
            // Only the first open assembly holding an unsuppressed instance of the part is used.
            // The loop breaks after it whether the read succeeds or fails.
            foreach (var d in (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().Where(x => x is AssemblyDoc))
            {
                var comps = ((AssemblyDoc)d).GetComponents(false) as object[] ?? new object[0];
                var comp = comps.OfType<Component2>()
                    .FirstOrDefault(c => string.Equals(c.GetPathName(), path, StringComparison.OrdinalIgnoreCase) && !c.IsSuppressed());
                if (comp is null)
                    continue;
                try
                {
                    var props = PartInterfacesTool.Collect(ctx, d, comp);
                    var mates = (System.Collections.Generic.List<object>)props["mates"];
                    foreach (var raw in mates.OfType<System.Collections.Generic.Dictionary<string, object>>())
                    {
                        if (!raw.TryGetValue("part_face", out var pf) || !(pf is System.Collections.Generic.Dictionary<string, object> dict))
                            continue;
                        string id = dict["id"] as string;
                        if (id is null)
                            continue;
                        // Suppressed mates do not locate the part, so their faces are skipped.
                        if (raw.TryGetValue("suppressed", out var sup) && Equals(sup, true))
                            continue;
                        if (ctx.Entities.Resolve(part, id) is Face2 f)
                        {
                            var cand = Describe(f);
                            if (cand != null)
                            {
                                cand.Mate = Convert.ToString(raw["type"]);
                                cand.Partner = string.Join(", ", raw["partners"] as string[] ?? new string[0]);
                                list.Add(cand);
                            }
                        }
                    }
                    notes.Add($"functional datums from the mates of {comp.Name2} in {d.GetTitle()} ({list.Count} mated faces)");
                    break;
                }
                catch (Exception ex)
                {
                    notes.Add("could not read the mates in " + d.GetTitle() + ": " + ex.Message);
                    break;
                }
            }
            // The fallback note is added only when nothing was found and no earlier note explains
            // why. A caller passing notes that are not empty gets no note here.
            if (list.Count == 0 && notes.Count == 0)
                notes.Add("the part is not in an open assembly - datums from the part geometry (open the assembly for functional datums)");
            return list;
        }

        /// <summary>
        /// Chooses the datum set: A = the planar face the part seats on (largest, and
        /// mated when possible); then the mated holes/pins and faces that locate it,
        /// then the largest planes perpendicular to the datums above. A turned part
        /// takes the axis first (largest round face), then a shoulder perpendicular to it.
        /// </summary>
        public static List<Choice> Choose(ToolContext ctx, ModelDoc2 part, bool turned, List<string> notes, bool geometryOnly = false)
        {
            var all = Faces(part).Select(Describe).Where(c => c != null).ToList();
            static string Mating(Cand c) => "mates with " + c.Partner + " (" + c.Mate + ")";
            var mated = geometryOnly ? new List<Cand>() : Mated(ctx, part, notes);
            var chosen = new List<Cand>();
            var result = new List<Choice>();
            // Take assigns the next letter from the order of choice. At most three may be taken,
            // because "ABC" indexes with chosen.Count.
            void Take(Cand c, string why)
            {
                result.Add(new Choice
                {
                    Datum = "ABC"[chosen.Count].ToString(),
                    Id = ctx.Entities.Register(part, c.Face, "F"),
                    Surface = c.Plane ? "plane" : $"cylinder Ø{U.Mm(c.Radius * 2):0.###}",
                    Reason = why,
                });
                chosen.Add(c);
            }
            bool Taken(Cand c) => chosen.Any(x => x.Key == c.Key);
            if (!turned)
            {
                // A mated plane is preferred over a larger unmated one, because the mates show
                // what the part seats on.
                var ground = mated.Where(c => c.Plane).OrderByDescending(c => c.Area).FirstOrDefault();
                if (ground != null)
                    Take(ground, "primary seating face - " + Mating(ground));
                else
                {
                    ground = all.Where(c => c.Plane).OrderByDescending(c => c.Area).FirstOrDefault()
                        ?? throw new ToolException("The part has no planar face for a primary datum.");
                    Take(ground, "largest planar face (no seating mate found)");
                }
                bool Fits(Cand c)
                {
                    if (Taken(c))
                        return false;
                    var second = chosen.Count > 1 ? chosen[1] : null;
                    if (c.Plane)
                        return Math.Abs(Dot(c.Dir, ground.Dir)) < 0.02
                            && (second == null || !second.Plane || Math.Abs(Dot(c.Dir, second.Dir)) < 0.02);
                    // A round can only locate if its axis is within about 11 degrees of the
                    // seating normal (|cos| >= 0.98), for example a pin standing in the seating
                    // face.
                    if (Math.Abs(Dot(c.Dir, ground.Dir)) < 0.98)
                        return false;
                    if (second == null || second.Plane)
                        return true;
                    var offset = new[] { c.Point[0] - second.Point[0], c.Point[1] - second.Point[1], c.Point[2] - second.Point[2] };
                    double along = Dot(offset, second.Dir);
                    // The hole or pin must lie off the axis of the second datum: its distance from
                    // that axis must exceed 1e-4, so a second coaxial round is not taken as datum
                    // C.
                    return Math.Sqrt(Math.Max(0, Dot(offset, offset) - along * along)) > 1e-4;
                }
                // Mated rounds come first, largest radius first, then mated planes by area, so a
                // locating pin or hole beats a locating face.
                foreach (var c in mated.Where(c => !c.Plane).OrderByDescending(c => c.Radius)
                    .Concat(mated.Where(c => c.Plane).OrderByDescending(c => c.Area)))
                {
                    if (chosen.Count >= 3)
                        break;
                    if (Fits(c))
                        Take(c, (c.Plane ? "locating face - " : "locating hole/pin - ") + Mating(c));
                }
                // Unmated planes only fill the datums still open after the mated ones.
                foreach (var c in all.Where(c => c.Plane).OrderByDescending(c => c.Area))
                {
                    if (chosen.Count >= 3)
                        break;
                    if (Fits(c))
                        Take(c, "largest planar face perpendicular to the datums above (no locating mate)");
                }
            }
            else
            {
                // Datum A for a turned part is the largest round. A mated round wins over any
                // unmated one, even a larger one.
                var prime = mated.Where(c => !c.Plane)
                        .OrderByDescending(c => c.Area).FirstOrDefault()
                    ?? all.Where(c => !c.Plane)
                        .OrderByDescending(c => c.Area).FirstOrDefault()
                    ?? throw new ToolException("A turned part needs a cylindrical face for datum A.");
                Take(prime, prime.Mate != null ? "primary axis - " + Mating(prime) : "largest cylinder (no mated cylinder found)");
                // A shoulder is a plane whose normal is within about 11 degrees of the axis.
                var shoulder = mated.Where(c => c.Plane && Math.Abs(Dot(c.Dir, prime.Dir)) > 0.98)
                        .OrderByDescending(c => c.Area).FirstOrDefault();
                if (shoulder != null)
                    Take(shoulder, "axial stop (shoulder) - " + Mating(shoulder));
                else
                {
                    var end = all.Where(c => c.Plane && Math.Abs(Dot(c.Dir, prime.Dir)) > 0.98)
                        .OrderByDescending(c => c.Area).FirstOrDefault();
                    // With no perpendicular plane the turned part gets datum A only.
                    if (end != null) Take(end, "largest shoulder/end face perpendicular to the axis");
                }
            }
            return result;
        }
    }
}
