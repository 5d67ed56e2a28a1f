using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static System.FormattableString;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Helpers that have no SolidWorks state of their own.
    /// </summary>
    internal static class RecipeExtensions
    {
        /// <summary>Key/value view of a collection, keeping the first entry for each key.</summary>
        public static Dictionary<string, object> ToDictionaryFirst<T>(
            this IEnumerable<T> items, Func<T, string> key, Func<T, object> value)
        {
            // The dictionary uses the default ordinal comparer, so keys that differ only in case
            // stay separate.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (T item in items)
            {
                // A null key makes the Dictionary throw ArgumentNullException.
                string k = key(item);
                // Later duplicates are dropped and their value selector is never run.
                if (!dict.ContainsKey(k)) dict[k] = value(item);
            }
            return dict;
        }
    }

    /// <summary>
    /// Small pieces of math used to recreate and compare a part, kept aside so they can
    /// be tested without SolidWorks or a GUI.
    /// </summary>
    public static class RecreateMath
    {
        public const double ExactPercent = 0.001;
        public const double ExactGapMm = 0.001;

        /// <summary>
        /// The tolerance is a share of the volume's magnitude, so a negative volume still gives a
        /// positive limit. For example, 1000 mm3 at 0.5 percent allows 5 mm3.
        /// </summary>
        public static double ToleranceMm3(double volumeMm3, double percent)
        { return Math.Abs(volumeMm3) * percent / 100.0; }

        /// <summary>
        /// yes when every check is yes, no when at least one is no, and unsure when any
        /// is missing - an unanswered check never counts as agreement.
        /// </summary>
        public static string Verdict(IEnumerable<bool?> checks)
        {
            // The checks are copied once so a lazy sequence is not enumerated twice.
            List<bool?> c = new List<bool?>(checks);
            // One failed check decides the verdict even when other checks are missing.
            if (c.Any(v => v == false)) return "different";
            // An empty list is inconclusive, never identical.
            return c.Count > 0 && c.All(v => v != null) ? "identical" : "inconclusive";
        }

        /// <summary>
        /// Verdict for exact mode: identical only holds when the percent and the gap are
        /// within the exact limits; otherwise it becomes inconclusive.
        /// </summary>
        public static string Verdict(IEnumerable<bool?> checks, double percent, double gapMm)
        {
            string v = Verdict(checks);
            // The 1e-12 slack lets a percent or gap of exactly 0.001 pass despite floating-point
            // noise.
            return v == "identical" && (percent > ExactPercent + 1e-12 || gapMm > ExactGapMm + 1e-12)
                ? "inconclusive" : v;
        }

        private static double Dist(double[] a, double[] b)
        {
            return Math.Sqrt(
                (a[0] - b[0]) * (a[0] - b[0]) +
                (a[1] - b[1]) * (a[1] - b[1]) +
                (a[2] - b[2]) * (a[2] - b[2]));
        }

        /// <summary>
        /// Two features are the same only when kind, direction, position, extent, size and thread
        /// text all agree.
        /// </summary>
        private static bool Same(ReferenceFeature a, ReferenceFeature b, double tol)
        {
            if (a.Kind != b.Kind) return false;
            // Directions must match within 0.0001 in both sign and value, so [0,0,1] and [0,0,-1]
            // differ.
            if (Dist(a.Dir, b.Dir) > 0.0001) return false;
            if (Dist(a.At, b.At) > tol) return false;
            if (Math.Abs(a.From - b.From) > tol || Math.Abs(a.To - b.To) > tol) return false;
            if (a.Kind == "thread" &&
                !string.Equals(a.Text, b.Text, StringComparison.OrdinalIgnoreCase)) return false;
            /* A level's size is the face's area, so it is compared against a limit
               relative to that area rather than the distance tolerance. */
            double sizeTol = a.Kind == "level"
                ? Math.Max(0.01, a.Size * 1e-5) : tol;
            // For example, a level of 5000 mm2 allows max(0.01, 0.05) = 0.05 mm2.
            return Math.Abs(a.Size - b.Size) <= sizeTol;
        }

        /// <summary>One reference feature, in millimetres and solid space.</summary>
        public sealed class ReferenceFeature
        {
            public string Kind;
            public double Size;
            public double[] At = new double[3];
            public double[] Dir = new double[3];
            public double From;
            public double To;
            public string Text = "";
            public override string ToString()
            {
                // A level shows its offset and area, a thread its text and depth, and anything
                // else its full axis. Invariant keeps the decimal point a dot.
                string detail = Kind == "level" ? $"{From:0.###} mm along {DirText(Dir)}, area {Size:0.##} mm2"
                    : Kind == "thread" ? $"{Text} dia {Size:0.###}, depth {To:0.###} mm"
                    : $"dia {Size:0.###} mm, axis {DirText(Dir)} through [{At[0]:0.###}, {At[1]:0.###}, {At[2]:0.###}], from {From:0.###} to {To:0.###} mm";
                return Invariant($"{Kind}: {detail}");
            }
        }

        public static string DirText(double[] d)
        {
            // A component within 1e-6 of plus or minus one names an axis. For example, [0,0,-1]
            // becomes "-Z".
            for (int k = 0; k < 3; k++)
                if (Math.Abs(Math.Abs(d[k]) - 1.0) < 1e-6)
                    return (d[k] < 0 ? "-" : "+") + "XYZ"[k];
            return Invariant($"[{d[0]:0.####}, {d[1]:0.####}, {d[2]:0.####}]");
        }

        /// <summary>
        /// Pairs original features off against rebuilt ones: returns the originals that
        /// found no match and the rebuilt features left over.
        /// </summary>
        public static (List<ReferenceFeature> unmatchedOriginals, List<ReferenceFeature> leftoverRebuilt) Match(
            IEnumerable<ReferenceFeature> original, IEnumerable<ReferenceFeature> rebuilt, double tolMm)
        {
            // Each rebuilt feature can absorb only one original. Duplicated originals therefore
            // need as many rebuilt copies.
            List<ReferenceFeature> pool = new List<ReferenceFeature>(rebuilt);
            List<ReferenceFeature> notThere = new List<ReferenceFeature>();
            foreach (ReferenceFeature o in original)
            {
                // This is greedy and takes the first match, so the order of the rebuilt list
                // decides the pairing among near equals.
                int i = pool.FindIndex(r => Same(o, r, tolMm));
                if (i < 0) notThere.Add(o); else pool.RemoveAt(i);
            }
            return (notThere, pool);
        }

        /// <summary>
        /// Corners to probe a profile with. Every extreme on each axis is taken first,
        /// then up to the given number more spread out along the list, with a step
        /// lowered until it is no multiple of two or three.
        /// </summary>
        public static List<double[]> Sample(IList<double[]> corners, int more)
        {
            // An empty input returns an empty list before corners[0] is read.
            if (corners.Count == 0) return new List<double[]>();
            // A sorted set removes corners picked twice and keeps the result in list order.
            SortedSet<int> pick = new SortedSet<int>();
            for (int a = 0; a < 3; a++)
            {
                int lo = 0, hi = 0;
                for (int i = 1; i < corners.Count; i++)
                {
                    if (corners[i][a] < corners[lo][a]) lo = i;
                    if (corners[i][a] > corners[hi][a]) hi = i;
                }
                pick.Add(lo);
                pick.Add(hi);
            }
            // For example, 24 corners with 4 more give step 6, which drops to 5. Twenty corners
            // give 5, which stays.
            int step = Math.Max(1, corners.Count / Math.Max(1, more));
            while (step > 1 && (step % 2 == 0 || step % 3 == 0)) step--;
            // The taken counter includes indices already picked as extremes, so fewer than more
            // new corners may be added.
            for (int index = 0, taken = 0; index < corners.Count && taken < more; taken++)
            {
                pick.Add(index);
                index += step;
            }
            return pick.Select(i => corners[i]).ToList();
        }

        /// <summary>
        /// A unit direction with one reproducible sign, so the same direction always comes
        /// out the same way.
        /// </summary>
        public static double[] SignFree(double[] d)
        {
            // A zero-length vector gives NaN components, not an exception.
            double len = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            // Components under 1e-9 become exact zeros, so noise never decides the sign.
            double[] u = d.Select(x => Math.Abs(x / len) < 1e-9 ? 0.0 : x / len).ToArray();
            // The first non-zero component is made positive. For example, [0,-3,4] gives
            // [0,0.6,-0.8].
            return u.First(x => x != 0) < 0 ? u.Select(x => x == 0 ? 0.0 : -x).ToArray() : u;
        }

        /// <summary>
        /// Whether a set of angles goes all the way round: at least three distinct angles
        /// with no gap between them wider than 120 degrees.
        /// </summary>
        public static bool AllRound(IEnumerable<double> angles)
        {
            // Angles are folded into [0,360) before duplicates are removed, so -90 and 270 count
            // once.
            List<double> a = angles.Select(x => ((x % 360) + 360) % 360).Distinct().OrderBy(x => x)
                .ToList();
            if (a.Count < 3) return false;
            // This is the gap that wraps through 360 back to the first angle.
            double widest = 360 - a[a.Count - 1] + a[0];
            for (int i = 1; i < a.Count; i++) widest = Math.Max(widest, a[i] - a[i - 1]);
            // For example, {0,120,240} passes, while {0,100,200} fails with a 160 degree wrap gap.
            return widest <= 120;
        }

        /// <summary>A model point in the two coordinates of a front, top or right sketch.</summary>
        public static double[] ToSketch(string plane, double[] p)
        {
            switch (plane)
            {
                /* The right plane's horizontal axis is -Z and its vertical axis Y. */
                case "front": return new[] { p[0], p[1] };
                // The top plane's vertical axis is -Z.
                case "top": return new[] { p[0], -p[2] };
                case "right": return new[] { -p[2], p[1] };
                default: throw new ArgumentException("plane: front, top or right");
            }
        }

        /// <summary>The build stage a feature type belongs to.</summary>
        public static string Stage(string type)
        {
            // A null type falls through to "shape".
            switch (type ?? "")
            {
                case "Fillet": case "VarFillet": case "FaceFillet": case "Chamfer":
                case "FullRoundFillet":
                    return "radii";
                case "Draft":
                    return "draft";
                case "HoleWzd": case "SketchHole": case "Thread": case "AdvHoleWzd":
                case "CosmeticThread":
                    return "holes";
                case "MirrorSolid": case "CirPattern": case "SketchPattern":
                case "LPattern": case "MirrorPattern": case "VarPattern":
                case "CurvePattern": case "FillPattern": case "TablePattern":
                    return "patterns";
                case "RefPlane": case "RefAxis": case "RefPoint": case "CoordSys":
                case "ProfileFeature": case "3DProfileFeature":
                    return "reference";
                default: return "shape";
            }
        }

        /// <summary>
        /// Whether a feature removes material: anything that is neither a boss nor an
        /// extrusion or revolution.
        /// </summary>
        public static bool IsCut(string type, bool boss)
        {
            // Extrusions and revolutions never count as cuts. Any other type counts as a cut
            // unless it is a boss.
            return !boss && type != "Extrusion" && type != "Revolution";
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        /// <summary>The unit of the vector, or nothing when there is no direction there.</summary>
        public static double[] Unit(double[] v)
        {
            double n = Math.Sqrt(Dot(v, v));
            // A vector shorter than 1e-12 returns null instead of NaN components.
            return n < 1e-12 ? null : v.Select(x => x / n).ToArray();
        }

        /// <summary>
        /// A plane was drafted when the cosine between its normal and the pull equals the
        /// sine of the draft angle.
        /// </summary>
        public static bool DraftedPlane(double[] normal, double[] pull, double angleRad)
        {
            // The dot product is a cosine only for unit vectors. The absolute value accepts either
            // sense of the normal, and a zero angle never counts. At 3 degrees the target is about
            // 0.0523.
            return angleRad > 0
                && Math.Abs(Math.Abs(Dot(normal, pull)) - Math.Sin(angleRad)) < 1e-5;
        }

        /// <summary>
        /// A cone was drafted when its axis is the pull and its half angle is the draft
        /// angle.
        /// </summary>
        public static bool DraftedCone(double[] axis, double halfAngleRad, double[] pull,
            double angleRad)
        {
            // The axis may point with or against the pull.
            return angleRad > 0 && Math.Abs(Math.Abs(Dot(axis, pull)) - 1) < 1e-7
                && Math.Abs(halfAngleRad - angleRad) < 1e-6;
        }

        /// <summary>
        /// How far a drafted plane moves at a point: its distance from the plane point
        /// along the pull times the tangent of the draft angle.
        /// </summary>
        public static double DraftShiftMm(double[] pointMm, double[] planePointMm, double[] pull,
            double angleRad)
        {
            // For example, a point 10 mm from the plane point along the pull at 1 degree moves 10
            // x 0.01746 = 0.175 mm.
            return Math.Abs(Dot(pointMm.Zip(planePointMm, (p, o) => p - o).ToArray(), pull))
                * Math.Tan(angleRad);
        }

        /// <summary>Point through a transform laid out as x axis, y axis, z axis, origin, scale.</summary>
        public static double[] Apply(double[] t, double[] p)
        {
            // Scale comes from t[12] only when present and non-zero. Scale multiplies the rotated
            // point but not the origin, and t needs at least 12 entries.
            double scale = t.Length > 12 && t[12] != 0 ? t[12] : 1;
            return Enumerable.Range(0, 3)
                .Select(k => (p[0] * t[k] + p[1] * t[3 + k] + p[2] * t[6 + k]) * scale + t[9 + k])
                .ToArray();
        }

        /// <summary>The point at the middle angle of an arc swept from start to end.</summary>
        public static double[] ArcMiddle(double[] c, double[] start, double[] end, bool ccw)
        {
            double a1 = Math.Atan2(start[1] - c[1], start[0] - c[0]);
            double a2 = Math.Atan2(end[1] - c[1], end[0] - c[0]);
            // Adjusting the end angle makes the sweep run the given way. When start equals end it
            // becomes a full circle.
            if (ccw && a2 <= a1) a2 += 2 * Math.PI;
            if (!ccw && a2 >= a1) a2 -= 2 * Math.PI;
            // The radius is taken from the start point alone.
            double r = Math.Sqrt((start[0] - c[0]) * (start[0] - c[0])
                               + (start[1] - c[1]) * (start[1] - c[1]));
            // With the centre at the origin, a start at (1,0) and an end at (0,1), ccw gives the
            // 45 degree point and cw gives (-0.707,-0.707).
            return new[] { c[0] + r * Math.Cos((a1 + a2) / 2),
                           c[1] + r * Math.Sin((a1 + a2) / 2) };
        }

        /// <summary>
        /// The middle of a face's outline: the centre of the largest triangle among the
        /// corners taken in threes, or the first corner when there is no full triple.
        /// </summary>
        public static double[] MiddleOf(IList<double[]> corners)
        {
            double best = -1;
            // An empty list throws here.
            double[] mid = corners[0];
            // Corners are read as consecutive triangles, and any trailing one or two are ignored.
            for (int i = 0; i + 2 < corners.Count; i += 3)
            {
                var a = corners[i];
                var b = corners[i + 1];
                var c = corners[i + 2];
                double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
                double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
                double wx = uy * vz - uz * vy;
                double wy = uz * vx - ux * vz;
                double wz = ux * vy - uy * vx;
                // This is the squared length of the cross product, which is enough for comparing.
                // A zero-area first triple still beats the starting -1.
                double area = wx * wx + wy * wy + wz * wz;
                if (area <= best) continue;
                best = area;
                mid = new[] { (a[0] + b[0] + c[0]) / 3, (a[1] + b[1] + c[1]) / 3,
                              (a[2] + b[2] + c[2]) / 3 };
            }
            return mid;
        }

        /// <summary>
        /// A point out of whatever SolidWorks handed back for one, or null unless it is
        /// exactly three finite numbers.
        /// </summary>
        public static double[] Point3(object raw)
        {
            // Strings are enumerable as characters, so they are excluded before the loop.
            if (raw is string || !(raw is System.Collections.IEnumerable)) return null;
            var items = new List<double>();
            foreach (object item in (System.Collections.IEnumerable)raw)
            {
                // Booleans are convertible to 1 or 0, so they are turned away explicitly.
                if (!(item is IConvertible) || item is string || item is bool) return null;
                try { items.Add(Convert.ToDouble(item,
                    System.Globalization.CultureInfo.InvariantCulture)); }
                catch { return null; }
            }
            return items.Count == 3 && items.All(x => !double.IsNaN(x) && !double.IsInfinity(x))
                ? items.ToArray() : null;
        }

        /// <summary>
        /// Index of the nearest distance within reach. -1 when nothing is within reach,
        /// -2 when another distance is as near, so it cannot tell which it came from.
        /// </summary>
        public static int Nearest(IList<double> distances, double within)
        {
            int best = -1;
            for (int i = 0; i < distances.Count; i++)
                if (distances[i] <= within && (best < 0 || distances[i] < distances[best]))
                    best = i;
            // Any other distance within 1e-4 of the best counts as a tie, even one beyond reach.
            // For example, [5, 2, 2.00005] within 3 gives -2.
            return best >= 0 && distances.Where((d, i) => i != best
                && Math.Abs(d - distances[best]) < 1e-4).Any() ? -2 : best;
        }

        /// <summary>
        /// The direction an arc is swept in, from where a point on the arc lies between
        /// its start and end.
        /// </summary>
        public static string ArcDirection(double[] c, double[] start, double[] end, double[] on)
        {
            double Turn(double[] p)
            {
                // Turns are measured from the start in [0, 2pi).
                double t = Atan(p) - Atan(start);
                return t < 0 ? t + 2 * Math.PI : t;
            }
            double Atan(double[] p) => Math.Atan2(p[1] - c[1], p[0] - c[0]);
            // If the point is reached before the end going counter-clockwise, the arc is ccw. For
            // example, start 0, end 90 and on 45 give ccw, and on 200 gives cw.
            return Turn(on) <= Turn(end) ? "ccw" : "cw";
        }
    }
}
