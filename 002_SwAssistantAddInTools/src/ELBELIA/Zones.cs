/*
 * Turns per-cell obstacle hits into height keep-out zones for a board's IDF file. Make classifies
 * each on-board grid cell of both board sides into a shared zone definition (a quantised height
 * limit or a thermal window), absorbs small islands, fits the grid onto the IDF outline by trying
 * every quarter turn with and without mirroring, traces each zone's cells into hole-free polygons,
 * and checks the IDF's placed parts against the map. The writers (keep-out IDF, view-only IDF with
 * library, JSON, HTML preview) read the Defs, Cell, By, Features and alignment fields that Make
 * fills, so they expect an object built by Make.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ELBELIA
{
    // ============================================================
    //  Zone grid: one height, or a thermal window, per grid cell
    // ============================================================
    public class Zones
    {
        /// <summary>
        /// Cell values that are not zone indices. FREE marks a cell with no thermal hit and no
        /// other hit but at least one screw hit flagged In. NOLIMIT marks every other cell without
        /// a zone, including cells whose limit reaches the top step. Ceil gives both an infinite
        /// ceiling, and BuildFeatures and CheckLayout skip them.
        /// </summary>
        const int NOLIMIT = -1, FREE = -2;

        public Measure M;
        public Settings S;
        public Idf I;
        /// <summary>
        /// Rot counts quarter turns (0 to 3) and Mir is +1 or -1 (v mirrored). With Tx and Ty they
        /// define ToIdf; Align sets all of them.
        /// </summary>
        public int Rot, Mir;
        /// <summary>
        /// Match is the fraction (0 to 1) of sampled on-board cells that fall inside the IDF
        /// outline under the chosen pose.
        /// </summary>
        public double Tx, Ty, Match;
        /// <summary>
        /// Allowed-height steps from the settings. QDown quantises to them, and the last entry also
        /// scales the preview colours.
        /// </summary>
        double[] steps;

        /// <summary>
        /// Maps a kind:lo:hi key to its index in Defs, so equal zones share one definition.
        /// </summary>
        Dictionary<string, int> defIdx = new Dictionary<string, int>();
        public List<ZoneDef> Defs = new List<ZoneDef>();
        /// <summary>
        /// Cell[side][i * NJ + j] holds a Defs index, NOLIMIT or FREE. Side 0 is the board's +N
        /// side and side 1 its -N side.
        /// </summary>
        public int[][] Cell = new int[2][];     // per side
        /// <summary>
        /// Stays -1 where nothing limits the cell, which includes FREE cells; thermal cells hold
        /// the pad's index.
        /// </summary>
        public int[][] By = new int[2][];       // index of the limiting component
        /// <summary>
        /// Make adds one message per affected grid cell, so repeats count cells in the preview.
        /// </summary>
        public List<string> Conflicts = new List<string>();
        public List<ZFeature> Features = new List<ZFeature>();
        /// <summary>
        /// IDF side name (TOP or BOTTOM) for board side 0 and 1; Align sets it from the mirror
        /// sign.
        /// </summary>
        public string[] SideName = new string[2];

        /// <summary>
        /// Returns the Defs index for this kind (Make uses 1 for a height limit and 2 for a thermal
        /// window) and range, adding a definition on first use. Bounds are rounded to 3 decimals
        /// before keying, so 2.5004 and 2.4996 both give key "1:2.5:2.5" and share one entry.
        /// </summary>
        int Def(int kind, double lo, double hi)
        {
            string key = kind + ":" + Math.Round(lo, 3).ToString(Maths.CI) + ":" + Math.Round(hi, 3).ToString(Maths.CI);
            int i;
            if (!defIdx.TryGetValue(key, out i))
            {
                i = Defs.Count;
                Defs.Add(new ZoneDef { Kind = kind, Lo = Math.Round(lo, 3), Hi = Math.Round(hi, 3), Key = key });
                defIdx[key] = i;
            }
            return i;
        }

        /// <summary>
        /// Upper bound of a cell's zone, or infinity for NOLIMIT and FREE, so unlimited neighbours
        /// never win Despeck's lowest-ceiling search.
        /// </summary>
        double Ceil(int z) { return z < 0 ? double.PositiveInfinity : Defs[z].Hi; }
        /// <summary>
        /// Returns the last step in list order that is at most a (with 1e-9 slack), or NaN once a
        /// reaches the last step, which Make treats as no limit. With steps {0, 1, 2.5, 5}: 3.2
        /// gives 2.5, 5 gives NaN, and -0.3 gives steps[0] because f starts there.
        /// </summary>
        double QDown(double a)
        {
            if (a >= steps[steps.Length - 1]) return double.NaN;
            double f = steps[0]; foreach (double s in steps) if (s <= a + 1e-9) f = s;
            return f;
        }

        /// <summary>
        /// For each side, each on-board cell's hit list is reduced to its first thermal hit, its
        /// first other hit (ok) and whether any screw hit is flagged In, all taken in list order.
        /// The later steps depend on this order: Despeck runs per side, Align sets SideName and the
        /// transform, BuildFeatures then uses SideName, and CheckLayout uses both.
        /// </summary>
        public static Zones Make(Measure m, Settings s, Idf idf, Action<string> log)
        {
            var z = new Zones { M = m, S = s, I = idf };
            z.steps = s.StepList();
            // Cells are row-major, i * NJ + j, matching Nb and the cell-centre formula U0 +
            // i*Step, V0 + j*Step used in Align and Png.
            int ncell = m.NI * m.NJ;
            for (int sd = 0; sd < 2; sd++)
            {
                var cell = new int[ncell]; var by = new int[ncell];
                z.Cell[sd] = cell; z.By[sd] = by;
                for (int i = 0; i < ncell; i++)
                {
                    // Off-board cells keep NOLIMIT, so Despeck's flood fill, which only follows
                    // cells with its own non-negative value, never crosses them.
                    cell[i] = NOLIMIT; by[i] = -1;
                    if (!m.OnBoard[i]) continue;
                    var hh = m.Hits[sd][i]; if (hh == null) continue;

                    Hit ok = null, thermal = null;
                    bool screw = false;
                    foreach (Hit h in hh)
                    {
                        Category c = m.ObstCat[h.O];
                        // A screw hit not flagged In falls through to the last branch and can
                        // become ok like any other part.
                        if (c == Category.Thermal) { if (thermal == null) thermal = h; }
                        else if (c == Category.Screw && h.In) screw = true;
                        else if (ok == null) ok = h;
                    }

                    // The thermal window wins when the pad is no farther than the ok hit (1e-6
                    // tolerance) or there is no ok hit at all; otherwise ok sets a plain height
                    // limit.
                    if (thermal != null && (ok == null || thermal.D <= ok.D + 1e-6))
                    {
                        // Thermal pad under/near the board: fixed window above
                        // the rounded pad distance.  If a taller part is only a
                        // little above the pad, the window ends at that part.
                        double D = Math.Round(thermal.D / s.ThermalRound) * s.ThermalRound;
                        // With ThermalRound 0.5, ThermalMin 0.2, ThermalMax 1.0 and a pad at 3.14,
                        // D = 3.0 and the window is 3.2 to 4.0. A part at 3.6 trims it to 3.2-3.6.
                        // A part at 3.15 gives hi < lo, logs a conflict and collapses the window
                        // to 3.15-3.15.
                        double lo = D + s.ThermalMin, hi = D + s.ThermalMax;
                        if (ok != null && ok.D < hi)
                        {
                            hi = ok.D;
                            if (hi < lo)
                            {
                                // The message reports the untrimmed upper bound D + ThermalMax,
                                // not hi.
                                z.Conflicts.Add(string.Format(Maths.CI,
                                    "pad window {0:F2}-{1:F2} mm does not fit under {2}",
                                    lo, D + s.ThermalMax, m.ObstName[ok.O]));
                                lo = hi;
                            }
                        }
                        // Negative bounds are clamped to 0 before the definition is keyed.
                        cell[i] = z.Def(2, Math.Max(lo, 0d), Math.Max(hi, 0d));
                        by[i] = thermal.O;
                    }
                    else if (ok != null)
                    {
                        // A pad that lost to a nearer part is reported only when ObstVisible is
                        // false for that part.
                        if (thermal != null && !m.ObstVisible[ok.O])
                            z.Conflicts.Add("thermal pad is behind the hidden (older) part " + m.ObstName[ok.O]);
                        // The limit is the part distance minus the margin, rounded down to a step.
                        // With Margin 0.3 and steps {0, 1, 2.5, 5}, a part at 2.9 gives QDown(2.6)
                        // = 2.5. NaN leaves the cell unlimited, and a height zone always has Lo =
                        // Hi.
                        double q = z.QDown(ok.D - s.Margin);
                        cell[i] = double.IsNaN(q) ? NOLIMIT : z.Def(1, Math.Max(q, 0d), Math.Max(q, 0d));
                        by[i] = ok.O;
                    }
                    else cell[i] = screw ? FREE : NOLIMIT;
                }
                // Runs on each side as soon as its cells are filled, before any alignment or
                // geometry.
                z.Despeck(sd);
            }
            z.Align();
            z.BuildFeatures();
            z.CheckLayout();

            // Rot * 90 gives degrees; SideName[0] tells which IDF side the board's +n side became.
            log(string.Format(Maths.CI, "Matched to the IDF outline: {0:F1}% (rotation {1}, {2}); board +n side = IDF {3}.",
                z.Match * 100, z.Rot * 90, z.Mir < 0 ? "mirrored" : "not mirrored", z.SideName[0]));
            log(string.Format("{0} features (one per height and side), {1} outlines.",
                z.Features.Count, z.Features.Sum(f => f.Polys.Count)));
            return z;
        }

        // Single tiny cells get the zone of their surroundings.
        void Despeck(int sd)
        {
            int NI = M.NI, NJ = M.NJ;
            int[] cA = Cell[sd];
            // At most three passes; a pass that merges nothing ends the loop early.
            for (int pass = 0; pass < 3; pass++)
            {
                var seen = new bool[cA.Length]; bool changed = false;
                for (int start = 0; start < cA.Length; start++)
                {
                    // Each 4-connected group of cells sharing one zone index is flood filled once
                    // per pass. NOLIMIT, FREE and off-board cells start no group.
                    if (seen[start] || cA[start] < 0 || !M.OnBoard[start]) continue;
                    int v = cA[start];
                    var comp = new List<int>(); var st = new Stack<int>(); st.Push(start); seen[start] = true;
                    while (st.Count > 0)
                    {
                        int c = st.Pop(); comp.Add(c);
                        foreach (int n in Nb(c, NI, NJ))
                            if (!seen[n] && cA[n] == v) { seen[n] = true; st.Push(n); }
                    }
                    // Groups of MinRegionCells cells or more stay as they are.
                    if (comp.Count >= S.MinRegionCells) continue;
                    // nn becomes the different, non-negative, on-board neighbouring zone with the
                    // lowest ceiling; on ties the first one found stays. The island merges only if
                    // that ceiling is not above its own, so a merge never raises an allowed
                    // height. For example, a 2-cell island at 2.5 next to zones at 1 and 5 becomes
                    // the 1 zone.
                    int nn = -1;
                    foreach (int c in comp)
                        foreach (int n in Nb(c, NI, NJ))
                            if (cA[n] >= 0 && cA[n] != v && M.OnBoard[n]) { if (nn < 0 || Ceil(cA[n]) < Ceil(nn)) nn = cA[n]; }
                    if (nn >= 0 && Ceil(nn) <= Ceil(v))
                    {
                        // Only height islands, or islands next to a thermal
                        // window, are merged into their lower neighbour: a small
                        // thermal pad is never lost to a plain height zone.
                        if (Defs[v].Kind == 1 || Defs[nn].Kind == 2)
                        {
                            foreach (int c in comp) cA[c] = nn;
                            changed = true;
                        }
                    }
                }
                if (!changed) break;
            }
        }

        /// <summary>
        /// 4-neighbours of row-major cell c, skipping those past the grid edges. For NJ = 10, c =
        /// 23 (i 2, j 3) yields 13, 33, 22 and 24.
        /// </summary>
        static IEnumerable<int> Nb(int c, int NI, int NJ)
        {
            int i = c / NJ, j = c % NJ;
            if (i > 0) yield return c - NJ;
            if (i < NI - 1) yield return c + NJ;
            if (j > 0) yield return c - 1;
            if (j < NJ - 1) yield return c + 1;
        }

        /// <summary>
        /// Splits a cell set into 4-connected components by depth-first search. done.Add both tests
        /// and marks a cell, so each cell is pushed once.
        /// </summary>
        List<HashSet<int>> Regions(HashSet<int> set)
        {
            var list = new List<HashSet<int>>();
            var done = new HashSet<int>();
            int NI = M.NI, NJ = M.NJ;
            foreach (int s in set)
            {
                if (done.Contains(s)) continue;
                var part = new HashSet<int>(); var st = new Stack<int>(); st.Push(s); done.Add(s);
                while (st.Count > 0)
                {
                    int c = st.Pop(); part.Add(c);
                    foreach (int n in Nb(c, NI, NJ)) if (set.Contains(n) && done.Add(n)) st.Push(n);
                }
                list.Add(part);
            }
            return list;
        }

        /// <summary>
        /// Traces the set's boundary on the lattice of cell corners. Cell (i, j) spans corners (i,
        /// j) to (i+1, j+1), and each side facing a cell outside the set becomes a directed edge
        /// stored under its start corner. Edges are chained and consumed until the start corner
        /// returns, so each edge lands in exactly one loop; outer loops and hole loops come out
        /// with opposite signs of Area.
        /// </summary>
        List<List<int[]>> Loops(HashSet<int> set)
        {
            int NI = M.NI, NJ = M.NJ;
            Func<int, int, bool> In = (i, j) => i >= 0 && j >= 0 && i < NI && j < NJ && set.Contains(i * NJ + j);
            var edges = new Dictionary<long, List<int[]>>();
            // Packs a corner into one key. This is unambiguous only while both indices are
            // non-negative and j stays below 100000, which holds for corner indices up to NJ when
            // NJ < 100000.
            Func<int, int, long> K = (i, j) => (long)i * 100000 + j;
            // going around +u,+v with the area on the left
            Action<int, int, int, int> Edge = (a, b, c, d) =>
            {
                long k = K(a, b); List<int[]> l;
                if (!edges.TryGetValue(k, out l)) edges[k] = l = new List<int[]>();
                l.Add(new[] { c, d });
            };
            foreach (int cell in set)
            {
                int i = cell / NJ, j = cell % NJ;
                // The cell's four sides become edges only where the neighbour across that side is
                // outside the set.
                if (!In(i, j - 1)) Edge(i, j, i + 1, j);
                if (!In(i + 1, j)) Edge(i + 1, j, i + 1, j + 1);
                if (!In(i, j + 1)) Edge(i + 1, j + 1, i, j + 1);
                if (!In(i - 1, j)) Edge(i, j + 1, i, j);
            }
            var loops = new List<List<int[]>>();
            while (edges.Count > 0)
            {
                // A new loop starts at whichever corner the dictionary yields first; collinear
                // points are dropped afterwards anyway.
                var f = edges.First(); long sk = f.Key; int sa = (int)(sk / 100000), sb = (int)(sk % 100000);
                int[] next = f.Value[f.Value.Count - 1]; f.Value.RemoveAt(f.Value.Count - 1);
                if (f.Value.Count == 0) edges.Remove(sk);
                var loop = new List<int[]> { new[] { sa, sb } };
                int[] prev = new[] { sa, sb }; int[] cur = next;
                while (!(cur[0] == sa && cur[1] == sb))
                {
                    loop.Add(cur);
                    // Each corner on a closed cell boundary has as many edges leaving it as
                    // entering it, so the lookup finds an unused outgoing edge until the loop
                    // closes.
                    var cand = edges[K(cur[0], cur[1])];
                    int[] pick;
                    // A corner has two outgoing edges only where two set cells touch diagonally.
                    // The turn direction then decides which one is taken, so the choice is
                    // deterministic.
                    if (cand.Count == 1) pick = cand[0];
                    else
                    {
                        // t is the cross product of incoming and outgoing direction. Arriving with
                        // direction (0, 1), the edge towards (+1, 0) gives t = -1, which sorts
                        // first.
                        int dx = cur[0] - prev[0], dy = cur[1] - prev[1];
                        pick = cand.OrderBy(o =>
                        {
                            int cx = o[0] - cur[0], cy = o[1] - cur[1];
                            int t = dx * cy - dy * cx;
                            return t > 0 ? 2 : (t == 0 ? 1 : 0); // right, then straight, then left
                        }).First();
                    }
                    cand.Remove(pick);
                    if (cand.Count == 0) edges.Remove(K(cur[0], cur[1]));
                    prev = cur; cur = pick;
                }
                // drop midpoint vertices
                var outp = new List<int[]>();
                // Keeps only corners where the direction changes (non-zero cross product of the
                // two adjacent edges), so a straight run of five cell sides becomes one segment.
                for (int t = 0; t < loop.Count; t++)
                {
                    int[] a = loop[(t - 1 + loop.Count) % loop.Count], b = loop[t], c = loop[(t + 1) % loop.Count];
                    if ((b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]) != 0) outp.Add(b);
                }
                loops.Add(outp);
            }
            return loops;
        }

        // Negative area = hole.
        static double Area(List<int[]> l)
        {
            // Shoelace sum over consecutive vertex pairs. The unit square (0,0),(1,0),(1,1),(0,1)
            // gives 1, and the same points reversed give -1.
            double s = 0;
            for (int k = 0; k < l.Count; k++)
            {
                int[] a = l[(k - 1 + l.Count) % l.Count], b = l[k];
                s += (double)a[0] * b[1] - (double)b[0] * a[1];
            }
            return s / 2;
        }

        // holes confuse most programs: cut the region in two through the middle of a hole
        List<List<int[]>> SimplePieces(HashSet<int> region)
        {
            // Works through a stack of cell sets. A set without holes contributes its first
            // positive-area loop; a set with a hole is cut along a corner row through its first
            // hole, and each connected part of both halves goes back on the stack until no piece
            // has a hole.
            var stack = new Stack<HashSet<int>>(); stack.Push(region);
            var res = new List<List<int[]>>();
            int NJ = M.NJ;
            while (stack.Count > 0)
            {
                var set = stack.Pop();
                var loops = Loops(set);
                var holes = loops.Where(l => Area(l) < 0).ToList();
                if (holes.Count == 0) { res.Add(loops.First(l => Area(l) > 0)); continue; }
                // lo and hi are the first hole's lowest and highest corner rows. For a hole on
                // corner rows 4 to 7, cut = 5, and cells of rows up to 4 and of rows 5 onwards go
                // to different halves. In each half the hole then touches the cut edge, so it is
                // open.
                int lo = holes[0].Min(p => p[0]), hi = holes[0].Max(p => p[0]);
                int cut = (lo + hi) / 2;
                foreach (var half in new[] { new HashSet<int>(set.Where(c => c / NJ < cut)),
                                             new HashSet<int>(set.Where(c => c / NJ >= cut)) })
                    foreach (var r in Regions(half)) stack.Push(r);
            }
            return res;
        }

        // Real coordinates, slightly pulled in, exactly as the loops run
        // (counter-clockwise around the higher side).
        List<double[]> Shrink(List<int[]> loop)
        {
            // Corner index k maps to U0 - Step/2 + k*Step, half a step before the centre of cell
            // k, so the loop runs along the cell borders.
            var pts = loop.Select(p => new[]
            {
                M.U0 - M.Step / 2 + p[0] * M.Step,
                M.V0 - M.Step / 2 + p[1] * M.Step
            }).ToList();
            var outp = new List<double[]>();
            for (int i = 0; i < pts.Count; i++)
            {
                // Each vertex moves EPS along the sum of the unit left normals of its two edges,
                // and the left side is the area side. At a square corner that shift is (EPS, EPS)
                // diagonally, so both edges move in by exactly EPS, and outlines of neighbouring
                // zones end up 2*EPS apart instead of sharing an edge.
                double[] a = pts[(i - 1 + pts.Count) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                double lx1 = b[0] - a[0], ly1 = b[1] - a[1], lx2 = c[0] - b[0], ly2 = c[1] - b[1];
                double l1 = Math.Sqrt(lx1 * lx1 + ly1 * ly1), l2 = Math.Sqrt(lx2 * lx2 + ly2 * ly2);
                outp.Add(new[] { Math.Round(b[0] + EPS * (-ly1 / l1 - ly2 / l2), 4),
                                 Math.Round(b[1] + EPS * ( lx1 / l1 + lx2 / l2), 4) });
            }
            return outp;
        }
        const double EPS = 0.005; // mm

        // ---------------- MCAD features ----------------

        // One feature per height and side; each connected region of it
        // becomes one or more outlines without holes.
        void BuildFeatures()
        {
            for (int sd = 0; sd < 2; sd++)
            {
                // Groups this side's on-board cells by zone index; NOLIMIT and FREE cells form no
                // feature.
                var groups = new Dictionary<int, HashSet<int>>();
                for (int c = 0; c < Cell[sd].Length; c++)
                {
                    int z = Cell[sd][c];
                    if (z < 0 || !M.OnBoard[c]) continue;
                    HashSet<int> set;
                    if (!groups.TryGetValue(z, out set)) groups[z] = set = new HashSet<int>();
                    set.Add(c);
                }
                // Height features come before thermal ones, each group ordered by upper then lower
                // bound. This fixes the order of the output records and the HM_ numbering in
                // WriteViewIdf.
                foreach (var g in groups
                        .OrderBy(k => Defs[k.Key].Kind)
                        .ThenBy(k => Defs[k.Key].Hi)
                        .ThenBy(k => Defs[k.Key].Lo))
                {
                    var d = Defs[g.Key];
                    string side = SideName[sd];
                    var f = new ZFeature { Side = side, BoardSide = sd == 0 ? "+N" : "-N",
                                           Kind = d.Kind == 1 ? "MAX" : "TIM", Height = d.Hi };
                    // A 0 height feature gets a "no parts" name. Thermal features also carry their
                    // lower bound in Min, which WriteIdf and WriteJson use.
                    if (d.Kind == 1) f.Name = side + " " + (d.Hi == 0 ? "0 - no parts" : Maths.F(d.Hi));
                    else { f.Min = d.Lo; f.Name = "TIM " + side + " " + Maths.F(d.Lo) + "-" + Maths.F(d.Hi); }
                    // Each connected region of the zone becomes one or more hole-free outlines,
                    // each inset by Shrink.
                    foreach (var r in Regions(g.Value))
                        foreach (var outline in SimplePieces(r))
                            f.Polys.Add(Shrink(outline));
                    Features.Add(f);
                }
            }
        }

        // ---------------- Align to the IDF ----------------

        static readonly int[] cR = { 1, 0, -1, 0 }, sR = { 0, 1, 0, -1 };

        /// <summary>
        /// Mirrors v by Mir, rotates by Rot quarter turns using the cosine and sine tables cR and
        /// sR, then translates. With Rot 1 and Mir 1, the point (2, 3) goes to (Tx - 3, Ty + 2).
        /// </summary>
        public double[] ToIdf(double u, double v)
        {
            return new[] { cR[Rot] * u - sR[Rot] * Mir * v + Tx,
                           sR[Rot] * u + cR[Rot] * Mir * v + Ty };
        }
        /// <summary>
        /// Inverse of ToIdf: removes the translation, rotates back by Rot quarter turns, then
        /// multiplies by Mir, which undoes the mirror because Mir is ±1.
        /// </summary>
        public double[] ToUv(double x, double y)
        {
            double dx = x - Tx, dy = y - Ty;
            return new[] { cR[Rot] * dx + sR[Rot] * dy, (-sR[Rot] * dx + cR[Rot] * dy) * Mir };
        }

        /// <summary>
        /// For each of the eight poses, the transformed cell centres' bounding box is centred on
        /// the bounding box of I.Loops[0]. The score is the fraction of probe cells that I.OnBoard
        /// accepts, and the strict &gt; keeps the first pose found on ties.
        /// </summary>
        void Align()
        {
            var pts = new List<double[]>();
            for (int c = 0; c < M.OnBoard.Length; c++) if (M.OnBoard[c])
                pts.Add(new[] { M.U0 + (c / M.NJ) * M.Step, M.V0 + (c % M.NJ) * M.Step });
            // Keeps every k-th cell with k = max(1, count / 3000): 7500 cells give k = 2 and 3750
            // probes. The bounding boxes still use all cells.
            var probe = pts.Where((p, k) => k % Math.Max(1, pts.Count / 3000) == 0).ToList();
            double minx = I.Loops[0].Min(p => p[0]), maxx = I.Loops[0].Max(p => p[0]);
            double miny = I.Loops[0].Min(p => p[1]), maxy = I.Loops[0].Max(p => p[1]);
            double best = -1;
            for (int r = 0; r < 4; r++)
                foreach (int mr in new[] { 1, -1 })
                {
                    Rot = r; Mir = mr; Tx = 0; Ty = 0;
                    var tr = pts.Select(p => ToIdf(p[0], p[1])).ToList();
                    // The mean of the gaps at the low and high ends, which puts the centres of the
                    // two boxes on top of each other.
                    double cx = (minx - tr.Min(p => p[0]) + maxx - tr.Max(p => p[0])) / 2;
                    double cy = (miny - tr.Min(p => p[1]) + maxy - tr.Max(p => p[1])) / 2;
                    Tx = cx; Ty = cy;
                    double f = (double)probe.Count(p => { var q = ToIdf(p[0], p[1]); return I.OnBoard(q[0], q[1]); }) / probe.Count;
                    if (f > best) { best = f; bestRot = r; bestMir = mr; bestTx = cx; bestTy = cy; }
                }
            Rot = bestRot; Mir = bestMir; Tx = bestTx; Ty = bestTy; Match = best;
            // An unmirrored pose maps the board's +n side to TOP; a mirrored pose maps it to
            // BOTTOM.
            SideName[0] = Mir == 1 ? "TOP" : "BOTTOM";
            SideName[1] = Mir == 1 ? "BOTTOM" : "TOP";
        }
        /// <summary>
        /// Best pose seen so far during Align.
        /// </summary>
        int bestRot, bestMir; double bestTx, bestTy;

        // ---------------- check the current .idf ----------------

        public List<CheckRow> Check = new List<CheckRow>();

        /// <summary>
        /// Compares each IDF part with the map on its side. A part at or below 0 height gets NO
        /// HEIGHT, a part with fewer than 3 outline points is skipped, and a part within all limits
        /// gets no row.
        /// </summary>
        void CheckLayout()
        {
            foreach (var p in I.Parts)
            {
                if (p.H <= 0) { Check.Add(new CheckRow { Result = "NO HEIGHT", Ref = p.Ref, Side = p.Side, Pn = p.Pn, H = p.H,
                                Detail = "height 0 in the library - Xpedition cannot check it" }); continue; }
                if (p.Outline.Count < 3) continue;
                // Any part whose side differs from SideName[0] is checked against side 1.
                int sd = SideName[0] == p.Side ? 0 : 1;
                double lim = double.PositiveInfinity, thermLow = double.NaN;
                int limBy = -1;
                double minx = p.Outline.Min(v => v[0]), maxx = p.Outline.Max(v => v[0]);
                double miny = p.Outline.Min(v => v[1]), maxy = p.Outline.Max(v => v[1]);
                // Samples the outline's bounding box at the centres of half-step squares. Points
                // inside the outline are mapped back to grid space and then to the nearest cell.
                double step = M.Step / 2;
                // The .idf outline can be larger than the measured board.
                // Only what is above the measured board counts for the height limit.
                for (double x = minx + step / 2; x < maxx; x += step)
                    for (double y = miny + step / 2; y < maxy; y += step)
                    {
                        if (!Idf.Inside(p.Outline, x, y)) continue;
                        double[] u = ToUv(x, y);
                        // Rounding picks the nearest cell, because cell centres sit at U0 + i*Step
                        // and V0 + j*Step.
                        int i = (int)Math.Round((u[0] - M.U0) / M.Step), j = (int)Math.Round((u[1] - M.V0) / M.Step);
                        if (i < 0 || j < 0 || i >= M.NI || j >= M.NJ) continue;
                        int c = i * M.NJ + j;
                        int z = Cell[sd][c];
                        // NOLIMIT and FREE cells set no limit.
                        if (z < 0) continue;
                        // lim is the lowest upper bound under the part, and limBy is the component
                        // that set it.
                        if (Defs[z].Hi < lim) { lim = Defs[z].Hi; limBy = By[sd][c]; }
                        // thermLow is the highest lower bound among the thermal windows under the
                        // part.
                        if (Defs[z].Kind == 2 && (double.IsNaN(thermLow) || Defs[z].Lo > thermLow))
                            thermLow = Defs[z].Lo;
                    }
                string who = limBy >= 0 ? " (" + Leafname(M.ObstName[limBy]) + ")" : "";
                if (p.H > lim + 1e-6)
                    Check.Add(new CheckRow { Result = "TOO TALL", Ref = p.Ref, Side = p.Side, Pn = p.Pn, H = p.H,
                        Detail = "limit " + Maths.F(lim) + " mm" + who });
                else if (!double.IsNaN(thermLow) && p.H < thermLow - 1e-6)
                    Check.Add(new CheckRow { Result = "TOO LOW", Ref = p.Ref, Side = p.Side, Pn = p.Pn, H = p.H,
                        Detail = "thermal zone needs at least " + Maths.F(thermLow) + " mm" });
            }
            // Rows are sorted TOO TALL, then TOO LOW, then NO HEIGHT, each group by reference.
            Check = Check.OrderBy(r => r.Result == "TOO TALL" ? 0 : r.Result == "TOO LOW" ? 1 : 2)
                         .ThenBy(r => r.Ref).ToList();
        }

        /// <summary>
        /// Text after the last '/', or the whole name when there is none, since LastIndexOf then
        /// returns -1.
        /// </summary>
        static string Leafname(string n) { return n.Substring(n.LastIndexOf('/') + 1); }

        // ---------------- write files ----------------

        // Board outline with one height keep-out per outline, plus a labelled
        // outline for each thermal window.
        public string WriteIdf(string path)
        {
            var o = new List<string>();
            // Writes a new header with the current time, reuses the source's third header line,
            // and copies the source's outline lines verbatim by index range.
            o.Add(".HEADER"); o.Add("BOARD_FILE 3.0 \"SOLIDWORKS height map\" " + DateTime.Now.ToString("yyyy/MM/dd.HH:mm:ss") + " 1");
            o.Add(I.HeaderLine3); o.Add(".END_HEADER");
            for (int i = I.OutlineStart; i <= I.OutlineEnd; i++) o.Add(I.Lines[i]);
            int nk = 0, nt = 0;
            double u = I.Unit;
            foreach (var f in Features)
                foreach (var poly in f.Polys)
                {
                    var pts = poly.Select(p => ToIdf(p[0], p[1])).ToList();
                    double a2 = 0;
                    // Twice the signed area in IDF coordinates. A mirrored pose reverses the
                    // winding, so loops with negative area are reversed and every keep-out runs
                    // counter-clockwise.
                    for (int i = 0; i < pts.Count; i++) { var p = pts[(i - 1 + pts.Count) % pts.Count]; a2 += p[0] * pts[i][1] - pts[i][0] * p[1]; }
                    if (a2 < 0) pts.Reverse();
                    // Coordinates are divided by I.Unit. Each point record is loop 0, x, y and a 0
                    // included angle, the straight-segment form of an IDF 3.0 point.
                    var coords = pts.Select(q => string.Format(Maths.CI, "0 {0:F4} {1:F4} 0", q[0] / u, q[1] / u)).ToList();
                    // Repeats the first point to close the outline.
                    coords.Add(coords[0]);
                    o.Add(".PLACE_KEEPOUT MCAD");
                    // Side and height, with the height also divided by I.Unit.
                    o.Add(string.Format(Maths.CI, "{0} {1:F4}", f.Side, f.Height / u));
                    o.AddRange(coords);
                    o.Add(".END_PLACE_KEEPOUT");
                    nk++;
                    // Thermal windows also get an outline labelled TIM_side_min-max with the same
                    // points.
                    if (f.Kind == "TIM")
                    {
                        o.Add(".OTHER_OUTLINE MCAD");
                        o.Add(string.Format(Maths.CI, "TIM_{0}_{1}-{2} {3:F4} {0}", f.Side, Maths.F(f.Min), Maths.F(f.Height), f.Height / u));
                        o.AddRange(coords);
                        o.Add(".END_OTHER_OUTLINE");
                        nt++;
                    }
                }
            File.WriteAllLines(path, o.ToArray());
            return string.Format("{0} height keep-outs and {1} thermal labels", nk, nt);
        }

        // A second IDF, for viewing only: each outline becomes a mechanical
        // part in a generated library (.emp) with the zone's height, placed
        // at the outline's centre.
        public string WriteViewIdf(string path)
        {
            var o = new List<string>();
            o.Add(".HEADER"); o.Add("BOARD_FILE 3.0 \"SOLIDWORKS height map - VIEW ONLY\" " + DateTime.Now.ToString("yyyy/MM/dd.HH:mm:ss") + " 1");
            o.Add(I.HeaderLine3); o.Add(".END_HEADER");
            for (int i = I.OutlineStart; i <= I.OutlineEnd; i++) o.Add(I.Lines[i]);

            var pl = new List<string>(); pl.Add(".PLACEMENT");
            var emp = new List<string>();
            emp.Add(".HEADER"); emp.Add("LIBRARY_FILE 3.0 \"SOLIDWORKS height map - VIEW ONLY\" " + DateTime.Now.ToString("yyyy/MM/dd.HH:mm:ss") + " 1");
            emp.Add(".END_HEADER");
            int n = 0;
            foreach (var f in Features)
                foreach (var piece in f.Polys)
                {
                    n++;
                    var pts = piece.Select(p => ToIdf(p[0], p[1])).ToList();
                    double a2 = 0; for (int i = 0; i < pts.Count; i++) { var p = pts[(i - 1 + pts.Count) % pts.Count]; a2 += p[0] * pts[i][1] - pts[i][0] * p[1]; }
                    if (a2 < 0) pts.Reverse();
                    // The vertex average, not the area centroid, serves as the placement point.
                    double cx = pts.Average(p => p[0]), cy = pts.Average(p => p[1]);
                    bool bottom = f.Side == "BOTTOM";
                    // Points become relative to that centre. Negating x for BOTTOM reverses the
                    // winding, so the order is reversed again to restore it.
                    var poly = pts.Select(q => new[] { bottom ? -(q[0] - cx) : q[0] - cx, q[1] - cy }).ToList();
                    if (bottom) poly.Reverse();
                    poly.Add(poly[0]);
                    // n runs across all features, so names like HM_TOP_0007 are unique in the
                    // file. Quotes are stripped from the label because it is written inside
                    // quotes.
                    string name = string.Format("HM_{0}_{1:0000}", f.Side, n), label = f.Name.Replace("\"", ""), shape = string.Format("HM{0}{1}", f.Side[0], n);
                    // Heights below 0.05 are raised to 0.05, so a 0 mm zone becomes a 0.05 mm
                    // block.
                    double h = Math.Max(f.Height, 0.05);

                    // Library shapes are declared MM and use undivided coordinates; only the
                    // placement record divides by I.Unit.
                    emp.Add(".MECHANICAL"); emp.Add(string.Format(Maths.CI, "\"{0}\" \"{1}\" MM {2:F4}", name, label, h));
                    foreach (var q in poly) emp.Add(string.Format(Maths.CI, "0 {0:F4} {1:F4} 0", q[0], q[1]));
                    emp.Add(".END_MECHANICAL");

                    pl.Add(string.Format("\"{0}\" \"{1}\" {2}", name, label, shape));
                    // Placement at the shape's centre on the feature's side, with zero rotation.
                    pl.Add(string.Format(Maths.CI, "{0:F4} {1:F4} 0.0000 0.000 {2} MCAD", cx / I.Unit, cy / I.Unit, f.Side));
                }
            pl.Add(".END_PLACEMENT");
            o.AddRange(pl);

            File.WriteAllLines(path, o.ToArray());
            // The library is written next to the board file with the same base name and an .emp
            // extension.
            File.WriteAllLines(Path.ChangeExtension(path, ".emp"), emp.ToArray());
            return string.Format("{0} height blocks", n);
        }

        public void WriteJson(string path)
        {
            // Polygons are written in grid coordinates after Shrink, not in IDF coordinates; min
            // becomes null when Min is NaN.
            var data = new Dictionary<string, object>
            {
                { "board", M.BoardName }, { "board_path", M.BoardPath },
                { "assembly", new[] { M.Assembly, M.Config } },
                { "axes", new[] { "u=part " + M.AxisNames[0], "v=part " + M.AxisNames[1], "n=part " + M.AxisNames[2] } },
                { "n_faces", new double[] { M.NBot, M.NTop } },
                { "step", M.Step },
                { "settings", new Dictionary<string, object> { { "margin", S.Margin }, { "thermal_window", new[] { S.ThermalMin, S.ThermalMax } } } },
                { "idf", I.Path },
                { "align", new Dictionary<string, object> { { "rot_deg", Rot * 90 }, { "mirror", Mir }, { "tx", Tx }, { "ty", Ty }, { "match", Match } } },
                { "sides", new Dictionary<string, object> { { "+N", SideName[0] }, { "-N", SideName[1] } } },
                { "features", Features.Select(f => new Dictionary<string, object>
                {
                    { "name", f.Name }, { "side", f.Side }, { "board_side", f.BoardSide }, { "kind", f.Kind }, { "height", f.Height },
                    { "min", double.IsNaN(f.Min) ? null : (object)f.Min },
                    { "polygons", f.Polys.Select(p => p.Select(q => new[] { q[0], q[1] }).ToArray()).ToArray() }
                }).ToArray() },
                { "conflicts", Conflicts.Distinct().ToArray() }
            };
            // Raises the serializer's length cap, whose default would make Serialize throw on
            // large polygon lists.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(path, ser.Serialize(data));
        }

        // ---------------- preview html ----------------

        static Color Col(ZoneDef d, double top)
        {
            // Thermal windows have one fixed colour, and 0 height zones another.
            if (d.Kind == 2) return Color.FromArgb(200, 70, 200);
            if (d.Hi == 0) return Color.FromArgb(90, 20, 20);
            // Log scale against the top step, capped at 1, then linear interpolation between four
            // colour stops. For top 10 and Hi 2, f = ln 3 / ln 11 ≈ 0.458, which falls between .35
            // and .6 with t ≈ 0.43 and gives about (237, 159, 48).
            double f = Math.Min(1, Math.Log(1 + d.Hi) / Math.Log(1 + top));
            var stops = new[] { new double[] { 0, 170, 30, 30 }, new double[] { .35, 235, 120, 40 },
                                new double[] { .6, 240, 210, 60 }, new double[] { 1, 60, 160, 90 } };
            for (int i = 1; i < stops.Length; i++)
                if (f <= stops[i][0])
                {
                    double t = (f - stops[i - 1][0]) / (stops[i][0] - stops[i - 1][0]);
                    return Color.FromArgb(
                        (int)(stops[i - 1][1] + t * (stops[i][1] - stops[i - 1][1])),
                        (int)(stops[i - 1][2] + t * (stops[i][2] - stops[i - 1][2])),
                        (int)(stops[i - 1][3] + t * (stops[i][3] - stops[i - 1][3])));
                }
            // Reached only when f lies above every stop, for example NaN; it is the last stop's
            // colour.
            return Color.FromArgb(60, 160, 90);
        }

        string Png(int sd, out int W, out int H)
        {
            // IDF-space bounding box of the four grid corners, so the image covers the whole grid
            // under any pose.
            var corners = new List<double[]>();
            foreach (int i in new[] { 0, M.NI }) foreach (int j in new[] { 0, M.NJ })
                corners.Add(ToIdf(M.U0 - M.Step / 2 + i * M.Step, M.V0 - M.Step / 2 + j * M.Step));
            double minx = corners.Min(p => p[0]), maxx = corners.Max(p => p[0]);
            double miny = corners.Min(p => p[1]), maxy = corners.Max(p => p[1]);
            // One pixel per grid step in each direction.
            W = (int)Math.Round((maxx - minx) / M.Step);
            H = (int)Math.Round((maxy - miny) / M.Step);
            using (var bmp = new Bitmap(W, H))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                double top = steps[steps.Length - 1];
                for (int c = 0; c < M.OnBoard.Length; c++) if (M.OnBoard[c])
                {
                    int z = Cell[sd][c];
                    // FREE cells are white like the background, and NOLIMIT cells light grey.
                    // Off-board cells are never drawn and stay white.
                    Color col = z == FREE ? Color.White : (z < 0 ? Color.FromArgb(226, 232, 226) : Col(Defs[z], top));
                    var p = ToIdf(M.U0 + (c / M.NJ) * M.Step, M.V0 + (c % M.NJ) * M.Step);
                    // y is measured down from maxy, so IDF y points up in the image.
                    int px = (int)((p[0] - minx) / M.Step), py = (int)((maxy - p[1]) / M.Step);
                    if (px >= 0 && px < W && py >= 0 && py < H) bmp.SetPixel(px, py, col);
                }
                // The PNG is returned as base64 for an inline data URI.
                using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
            }
        }

        /// <summary>
        /// HTML-encodes text, with null treated as empty.
        /// </summary>
        static string H(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        public void WritePreview(string path, string idfOut, string idfSummary)
        {
            // Both sides are drawn in IDF coordinates, seen from the top.
            int w, ht;
            // The image of whichever board side maps to IDF TOP is shown first.
            string imgTop = Png(SideName[0] == "TOP" ? 0 : 1, out w, out ht);
            string imgBot = Png(SideName[0] == "TOP" ? 1 : 0, out w, out ht);
            double top = steps[steps.Length - 1];
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Height map preview</title><style>");
            sb.Append("body{font:14px Segoe UI,Arial,sans-serif;margin:24px;max-width:1900px;color:#222;background:#fff}img{image-rendering:pixelated;width:100%;border:1px solid #ccc}");
            sb.Append(".sw{display:inline-block;width:14px;height:14px;margin:0 3px 0 10px;vertical-align:middle;border:1px solid #999}table{border-collapse:collapse;margin:8px 0 24px}td,th{border:1px solid #ccc;padding:3px 8px;text-align:left}");
            sb.Append(".grid{display:grid;grid-template-columns:1fr 1fr;gap:24px}@media(max-width:1200px){.grid{grid-template-columns:1fr}}.bad{color:#a00;font-weight:600}</style></head><body>");
            sb.AppendFormat("<h1>Height map - {0}</h1>", H(Path.GetFileNameWithoutExtension(M.BoardPath)));
            sb.AppendFormat(Maths.CI, "<p>Assembly: {0} ({1}), {2}<br>Board IDF: {3} - matched with {4:F1}% overlap; board +n side = IDF {5}.<br>Settings: margin {6} mm, thermal window {7} / +{8} mm, grid {9} mm.<br>Xpedition file: <b>{10}</b> ({11}).</p>",
                H(M.Assembly), H(M.Config), DateTime.Now.ToString("yyyy-MM-dd HH:mm"), H(I.Path), Match * 100, SideName[0],
                Maths.F(S.Margin), Maths.F(S.ThermalMin), Maths.F(S.ThermalMax), Maths.F(M.Step), H(idfOut), H(idfSummary));
            sb.Append("<p>Both pictures are seen from the TOP, in Xpedition coordinates (x right, y up). Allowed component height in mm:<br>");
            // One legend swatch per step, coloured through Col as a height zone.
            foreach (double sstep in steps)
                sb.AppendFormat("<span class=\"sw\" style=\"background:{0}\"></span>{1} ", ColorTranslator.ToHtml(Col(new ZoneDef { Kind = 1, Hi = sstep }, top)), Maths.F(sstep));
            sb.Append("<span class=\"sw\" style=\"background:#c846c8\"></span>thermal window " +
                      "<span class=\"sw\" style=\"background:#e2e8e2\"></span>no limit</p>");
            sb.AppendFormat("<div class=\"grid\"><div><h2>TOP</h2><img src=\"data:image/png;base64,{0}\"></div><div><h2>BOTTOM (seen from top)</h2><img src=\"data:image/png;base64,{1}\"></div></div>", imgTop, imgBot);

            sb.Append("<h2>Current layout of this IDF against the map</h2>");
            if (Check.Count == 0) sb.Append("<p>All parts fit.</p>");
            else
            {
                sb.AppendFormat("<p>{0} too tall, {1} too low (thermal), {2} without a height.</p><table><tr><th>Result</th><th>Ref</th><th>Side</th><th>Part</th><th>Height</th><th>Detail</th></tr>",
                    Check.Count(r => r.Result == "TOO TALL"), Check.Count(r => r.Result == "TOO LOW"), Check.Count(r => r.Result == "NO HEIGHT"));
                // At most 400 rows are listed; the counts above cover all rows.
                foreach (var r in Check.Take(400))
                    sb.AppendFormat(Maths.CI, "<tr><td class=\"bad\">{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4:F2}</td><td>{5}</td></tr>",
                        r.Result, H(r.Ref), r.Side, H(r.Pn), r.H, H(r.Detail));
                sb.Append("</table>");
            }

            sb.Append("<h2>Features (one per height and side)</h2><table><tr><th>Feature</th><th>Outlines</th></tr>");
            foreach (var f in Features) sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", H(f.Name), f.Polys.Count);
            sb.Append("</table>");

            sb.Append("<h2>Conflicts</h2>");
            // Conflict messages are added once per grid cell, so each group's size is its cell
            // count.
            var conf = Conflicts.GroupBy(c => c).OrderByDescending(g => g.Count()).ToList();
            if (conf.Count == 0) sb.Append("<p>none</p>");
            else
            {
                sb.Append("<table><tr><th>Problem</th><th>Grid cells</th></tr>");
                foreach (var g in conf) sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", H(g.Key), g.Count());
                sb.Append("</table>");
            }
            sb.Append("<h2>Components that set the limits</h2><table><tr><th>Side</th><th>Component</th><th>Role</th><th>Grid cells</th></tr>");
            // The 25 components that limit the most cells on each side.
            for (int sd = 0; sd < 2; sd++)
                foreach (var g in By[sd].Where(b => b >= 0).GroupBy(b => b).OrderByDescending(x => x.Count()).Take(25))
                    sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>",
                        SideName[sd], H(Leafname(M.ObstName[g.Key])), M.ObstCat[g.Key], g.Count());
            sb.Append("</table></body></html>");
            // UTF-8 without a byte order mark, matching the meta charset.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
