using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Rule engine for what drilled holes to show in a drawing and how. Pure functions with no
    /// SolidWorks dependencies, so every threshold can be tested against synthetic geometry.
    /// </summary>
    internal static class DrawingRules
    {
        /// <summary>
        /// Standard enlargement ratios available for detail views, smallest first.
        /// </summary>
        public static readonly double[] Enlargements = { 2.0, 5.0, 10.0, 20.0, 50.0 };

        /// <summary>
        /// Slide a section line until it misses every blocked zone and keeps clear of every
        /// model plane. <paramref name="zones"/> are intervals given by their two ends in either
        /// order; <paramref name="planes"/> are the positions of actual model geometry and may be
        /// empty.
        ///
        /// Returns NaN when nothing valid exists within <paramref name="maxShift"/> rather than
        /// the best available.
        /// </summary>
        public static double ClearCut(double s, IList<double[]> zones, IList<double> planes, double maxShift,
            double margin = 0.0003, double planeGap = 0.00005)
        {
            zones = zones ?? new List<double[]>();
            planes = planes ?? new List<double>();

            bool Clear(double x)
            {
                // The 0.999 factor makes a candidate placed exactly at a zone end plus or minus
                // margin count as clear, even after floating-point rounding. Without it, the zone
                // candidates built below could fail their own test.
                return !zones.Any(z => x > Math.Min(z[0], z[1]) - margin * 0.999 && x < Math.Max(z[0], z[1]) + margin * 0.999)
                    && !planes.Any(p => Math.Abs(p - x) < planeGap);
            }
            if (Clear(s))
            {
                return s;
            }

            // Candidates derived from the geometry rather than from a fixed step, then nearest-
            // first, so the answer is the smallest move that clears everything.
            var candidates = new List<double>();
            foreach (var z in zones)
            {
                candidates.Add(Math.Min(z[0], z[1]) - margin);
                candidates.Add(Math.Max(z[0], z[1]) + margin);
            }
            foreach (var p in planes)
            {
                // Plane candidates sit 2*planeGap + 0.0004 away, which is 0.0005 with the
                // defaults. That is well outside the planeGap band that Clear rejects.
                candidates.Add(p - 2 * planeGap - 0.0004);
                candidates.Add(p + 2 * planeGap + 0.0004);
            }
            foreach (var c in candidates.OrderBy(c => Math.Abs(c - s)))
            {
                // Each candidate is rechecked because stepping off one zone can land in another
                // zone or near a plane. The 1e-12 lets a move of exactly maxShift pass.
                if (Math.Abs(c - s) <= maxShift + 1e-12 && Clear(c))
                {
                    return c;
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// The distances worth writing on a part: every pairwise difference among the circle
        /// centre offsets along each direction, plus the radii and diameters.
        /// </summary>
        /// <returns>Sorted ascending, distinct, zero included.</returns>
        /// <remarks>
        /// Offsets are per-direction, never a full grid. Each direction is also cut off at
        /// <paramref name="maxPerDirection"/> distinct offsets, because the pair count grows
        /// with the square of the count.
        /// </remarks>
        public static List<double> Nominals(IEnumerable<IList<double>> offsetsPerDirection, IEnumerable<double> radii,
            int maxPerDirection = 400)
        {
            var pitches = new List<double> { 0 };
            foreach (var offs in offsetsPerDirection ?? new List<IList<double>>())
            {
                // Truncation happens after sorting, so the largest offsets are dropped. With 400
                // offsets a direction yields 79,800 pairs.
                var uniq = offs.Distinct().OrderBy(x => x).Take(maxPerDirection).ToList();
                for (int i = 0; i < uniq.Count; i++)
                {
                    for (int j = i + 1; j < uniq.Count; j++)
                    {
                        // Rounded to four decimals so nearly equal pitches merge into one value.
                        pitches.Add(Math.Round(uniq[j] - uniq[i], 4));
                    }
                }
            }
            foreach (var r in radii ?? new List<double>())
            {
                pitches.Add(Math.Round(r, 4));
                pitches.Add(Math.Round(2 * r, 4));
            }
            return pitches.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Nearest nominal value, so a dimension can say how far off design it is. NaN when the
        /// table is empty rather than an arbitrary number.
        /// </summary>
        public static double Nearest(double value, IList<double> sorted)
        {
            if (sorted == null || sorted.Count == 0)
            {
                return double.NaN;
            }
            int lo = 0, hi = sorted.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sorted[mid] < value)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            double best = sorted[lo];
            // lo is the first entry not below value, or the last entry if all are below. On an
            // exact tie the larger entry is kept: with {0, 5, 10} and 7.5, the result is 10.
            if (lo > 0 && Math.Abs(sorted[lo - 1] - value) < Math.Abs(best - value))
            {
                best = sorted[lo - 1];
            }
            return best;
        }

        /// <summary>True when <paramref name="value"/> is within <paramref name="tolMm"/> of a nominal.</summary>
        public static bool IsNominal(double value, IList<double> sorted, double tolMm = 0.01)
        {
            // The absolute value lets negative offsets match the non-negative nominals.
            double n = Nearest(Math.Abs(value), sorted);
            return !double.IsNaN(n) && Math.Abs(n - Math.Abs(value)) <= tolMm;
        }

        /// <summary>
        /// Angular coverage of a set of angles, in degrees, accounting for wrap-around: eight
        /// evenly spaced holes with one missing read as 270.
        /// </summary>
        public static double Coverage(IEnumerable<double> anglesDeg)
        {
            // In C#, % keeps the sign of the dividend, so -90 % 360 is -90. Adding 360 and taking
            // the remainder again maps every angle into [0, 360).
            var a = (anglesDeg ?? Array.Empty<double>()).Select(x => ((x % 360) + 360) % 360).OrderBy(x => x).ToList();
            if (a.Count < 2)
            {
                return 0;
            }
            // The wrap-around gap runs from the last angle back to the first. For seven angles 0
            // to 270 in 45-degree steps, the wrap gap is 90, so coverage is 270. Identical angles
            // give a gap of 360 and coverage 0.
            double largestGap = 360 - (a[a.Count - 1] - a[0]);
            for (int i = 1; i < a.Count; i++)
            {
                largestGap = Math.Max(largestGap, a[i] - a[i - 1]);
            }
            return Math.Max(0, 360 - largestGap);
        }

        /// <summary>Read as a diameter: more than 185 degrees present.</summary>
        public static bool ReadsAsDiameter(double coverageDeg)
        {
            return coverageDeg > 185;
        }

        /// <summary>
        /// Effectively all the way around: at least 350 degrees present.
        /// </summary>
        public static bool Full(double coverageDeg)
        {
            return coverageDeg >= 350;
        }

        /// <summary>
        /// Indexes of positions whose gap to a neighbour, in ascending order, is smaller than
        /// <paramref name="minGap"/>. Both members of each close pair are returned, sorted by index.
        /// </summary>
        public static List<int> Crowded(IList<double> positions, double minGap)
        {
            var order = Enumerable.Range(0, positions.Count).OrderBy(i => positions[i]).ToList();
            var flagged = new HashSet<int>();
            for (int k = 1; k < order.Count; k++)
            {
                // Only sorted neighbours are compared. In a chain of close positions every member
                // is flagged, and the set keeps each index once.
                if (positions[order[k]] - positions[order[k - 1]] < minGap)
                {
                    flagged.Add(order[k - 1]);
                    flagged.Add(order[k]);
                }
            }
            return flagged.OrderBy(i => i).ToList();
        }

        /// <summary>
        /// Separate overlapping positions along one axis while keeping the whole spread centred.
        /// Relative order is preserved: a position never ends up past one that was larger.
        /// </summary>
        public static List<double> Stagger(IList<double> positions, double minGap)
        {
            var order = Enumerable.Range(0, positions.Count).OrderBy(i => positions[i]).ToList();
            var placed = new double[positions.Count];
            double last = double.NegativeInfinity;
            foreach (int idx in order)
            {
                // This pass only ever pushes positions forward. For {0, 0, 0} with minGap 1 it
                // gives {0, 1, 2}. The mean shift of 1 then yields {-1, 0, 1}. Equal positions
                // keep index order because OrderBy is stable.
                placed[idx] = Math.Max(positions[idx], last + minGap);
                last = placed[idx];
            }
            // Shift the whole run back by the average displacement so its centre stays put.
            if (order.Count > 0)
            {
                double shift = order.Average(i => placed[i] - positions[i]);
                foreach (int idx in order)
                {
                    placed[idx] -= shift;
                }
            }
            return placed.ToList();
        }

        /// <summary>
        /// Smallest standard enlargement that makes the smallest feature read at
        /// <paramref name="targetPaperMm"/> on paper, and is at least 1.5x the parent view. When
        /// none reaches the target, the largest one that is at least 1.5x the parent view; zero
        /// when no enlargement qualifies.
        /// </summary>
        public static double DetailScale(double parentScale, double smallestModelMm, double targetPaperMm = 5.0)
        {
            if (smallestModelMm <= 0)
            {
                // FirstOrDefault and LastOrDefault on double return 0 when no ratio is at least
                // 1.5x the parent. For example, parent 40 needs 60, which exceeds 50, so the
                // result is 0.
                return Enlargements.FirstOrDefault(s => s >= parentScale * 1.5 - 1e-9);
            }
            foreach (double s in Enlargements)
            {
                // Example: parent 2 needs at least 3, and a 0.4 feature reads 2 at 5x and 4 at
                // 10x, so 20 is chosen.
                if (s >= parentScale * 1.5 - 1e-9 && smallestModelMm * s >= targetPaperMm - 1e-9)
                {
                    return s;
                }
            }
            return Enlargements.LastOrDefault(s => s >= parentScale * 1.5 - 1e-9);
        }

        /// <summary>
        /// Group point indices by closeness along two axes, single-link: anything within
        /// <paramref name="reach"/> on BOTH axes of any member joins the group.
        /// </summary>
        public static List<List<int>> Clusters(IList<double[]> points, double reach)
        {
            var groups = new List<List<int>>();
            var remaining = Enumerable.Range(0, points.Count).ToList();
            while (remaining.Count > 0)
            {
                var group = new List<int> { remaining[0] };
                remaining.RemoveAt(0);
                // group.Count is re-read on every pass, so members added in this loop are scanned
                // too. That makes membership transitive (single-link), not limited to neighbours
                // of the seed.
                for (int k = 0; k < group.Count; k++)
                {
                    // ToList snapshots the matches so that removing from remaining does not modify
                    // the sequence being enumerated.
                    foreach (int j in remaining.Where(j =>
                        Math.Abs(points[j][0] - points[group[k]][0]) <= reach &&
                        Math.Abs(points[j][1] - points[group[k]][1]) <= reach).ToList())
                    {
                        group.Add(j);
                        remaining.Remove(j);
                    }
                }
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// The owner a part is turned about, or null when nothing is. Each owner's unfolded faces
        /// must number at least two and cover at least a quarter of the total area; its folded
        /// faces are then added, and the owner with the largest share of the total area wins.
        /// The share is returned rounded to three decimals.
        /// </summary>
        public static (string owner, double ratio) Turned(IList<(string owner, string key, double areaMm2, bool folded)> faces)
        {
            // The total includes folded faces and faces with a null owner. For example, with a
            // total of 100, 30 unfolded over two faces plus 10 folded gives 0.4.
            double total = faces.Sum(f => f.areaMm2);
            if (total <= 0)
            {
                return (null, 0);
            }
            string winner = null;
            double winRatio = 0;
            foreach (var grp in faces.Where(f => !f.folded && f.owner != null).GroupBy(f => f.owner))
            {
                double area = grp.Sum(f => f.areaMm2);
                if (grp.Count() < 2 || area / total < 0.25)
                {
                    continue;
                }
                // Folded faces never help an owner qualify. They only raise the share of an owner
                // that already qualified.
                double folded = faces.Where(f => f.folded && f.owner == grp.Key).Sum(f => f.areaMm2);
                double ratio = (area + folded) / total;
                // The strict comparison means that on equal shares the owner grouped first wins.
                if (ratio > winRatio)
                {
                    winner = grp.Key;
                    winRatio = ratio;
                }
            }
            return (winner, Math.Round(winRatio, 3));
        }
    }
}
