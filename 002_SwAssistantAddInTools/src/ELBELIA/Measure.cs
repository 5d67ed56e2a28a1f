/*
 * Measures, saves and reloads a clearance map for a board inside a SOLIDWORKS assembly. Run lays a
 * grid over the board's top face in the board part frame and tessellates nearby leaf components.
 * It projects their triangles along the board normal onto that grid and records, for each on-board
 * point and each side, the distance to each component. Raster reads the grid from static fields
 * that Run sets first, so Raster is only meaningful after Run has set them. Save writes a
 * tab-separated text file of header, C (component) and R (grid point) lines, which Load parses
 * back, rebuilding the grid from the R coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ELBELIA {
/// <summary>
/// U0, V0, Step, NTop and NBot are in millimetres; a grid point's index is i*NJ+j, with i stepping
/// along axis IU and j along IV.
/// </summary>
public class Measure {
    public string BoardName, BoardPath, Assembly, Config;
    /// <summary>
    /// Indices 0..2 into the board part's X, Y, Z: IU and IV span the board plane, Thin is its
    /// normal.
    /// </summary>
    public int Thin, IU, IV;                          // computed in the board part frame
    public double NTop, NBot, U0, V0, Step;
    public int NI, NJ;
    public bool[] OnBoard;
    /// <summary>
    /// Hits[0] is the +N (top) side and Hits[1] the -N (bottom) side; an entry stays null where no
    /// component came within range.
    /// </summary>
    public List<Hit>[][] Hits = new List<Hit>[2][];  // [+N/-N][i*NJ+j]
    /// <summary>
    /// Only Run fills Obst; Load fills the parallel name, path, folder, visibility and category
    /// lists, which a Hit's O indexes.
    /// </summary>
    public List<Leaf> Obst = new List<Leaf>();
    public List<Category> ObstCat = new List<Category>();
    public List<string> ObstName = new List<string>(), ObstPath = new List<string>(), ObstFolder = new List<string>();
    public List<bool> ObstVisible = new List<bool>();

    /// <summary>
    /// Dispatches on the first tab field; a roleByFile entry for the path overrides the stored
    /// category, and a C line with no category field becomes Housing.
    /// </summary>
    public static Measure Load(string path, Dictionary<string, Category> roleByFile) {
        var m = new Measure();
        var hitLines = new List<string[]>();
        foreach (var ln in File.ReadLines(path)) {
            var t = ln.Split('\t');
            if (t[0] == "# board") m.BoardName = t[1];
            else if (t[0] == "# board_path") m.BoardPath = t[1];
            else if (t[0] == "# assembly") { m.Assembly = t[1]; m.Config = t.Length > 2 ? t[2] : ""; }
            else if (t[0] == "# axes") {
                // Each axes field ends in its axis letter, so its index in "XYZ" is the axis
                // number.
                var ax = t.Skip(1).Select(s => "XYZ".IndexOf(s[s.Length - 1])).ToArray();
                m.IU = ax[0]; m.IV = ax[1]; m.Thin = ax[2];
            } else if (t[0] == "# n_faces") { m.NBot = double.Parse(t[1], Maths.CI); m.NTop = double.Parse(t[2], Maths.CI); }
            else if (t[0] == "# step") m.Step = double.Parse(t[1], Maths.CI);
            else if (t[0] == "C") {
                m.ObstFolder.Add(t[2]); m.ObstVisible.Add(t[3] == "1"); m.ObstName.Add(t[4]);
                m.ObstPath.Add(t[5]);
                var role = roleByFile != null && roleByFile.TryGetValue(t[5], out var rr) ? rr
                    : (t.Length > 6 ? (Category)Enum.Parse(typeof(Category), t[6]) : Category.Housing);
                m.ObstCat.Add(role);
            }
            else if (t[0] == "R") hitLines.Add(t);
        }
        // reconstruct grid
        double u0 = hitLines.Min(l => double.Parse(l[2], Maths.CI)), v0 = hitLines.Min(l => double.Parse(l[3], Maths.CI));
        double u1 = hitLines.Max(l => double.Parse(l[2], Maths.CI)), v1 = hitLines.Max(l => double.Parse(l[3], Maths.CI));
        m.U0 = u0; m.V0 = v0;
        // For example u from 1.000 to 9.000 with Step 2 gives NI = round(8/2)+1 = 5.
        m.NI = (int)Math.Round((u1 - u0) / m.Step) + 1; m.NJ = (int)Math.Round((v1 - v0) / m.Step) + 1;
        m.OnBoard = new bool[m.NI * m.NJ];
        m.Hits[0] = new List<Hit>[m.NI * m.NJ]; m.Hits[1] = new List<Hit>[m.NI * m.NJ];
        foreach (var t in hitLines) {
            // Any side label other than "+N" goes to the bottom side.
            int side = t[1] == "+N" ? 0 : 1;
            int i = (int)Math.Round((double.Parse(t[2], Maths.CI) - u0) / m.Step);
            int j = (int)Math.Round((double.Parse(t[3], Maths.CI) - v0) / m.Step);
            int idx = i * m.NJ + j;
            m.OnBoard[idx] = true;
            // Shorter R lines mark an on-board point with no hits; hits are triples of distance,
            // component index and I/- inside flag from field 4 on.
            if (t.Length >= 7) {
                var hs = new List<Hit>();
                for (int p = 4; p + 2 < t.Length; p += 3) hs.Add(new Hit { D = float.Parse(t[p], Maths.CI), O = int.Parse(t[p + 1]), In = t[p + 2] == "I" });
                m.Hits[side][idx] = hs;
            }
        }
        return m;
    }

    /// <summary>
    /// Axis letters in u, v, n order, used for the Save header.
    /// </summary>
    public string[] AxisNames { get { var n = new[] { "X", "Y", "Z" }; return new[] { n[IU], n[IV], n[Thin] }; } }

    // ---------- live measurement ----------

    static void Raster(List<double> T, int k, Action<int, int, double> hit) {
        // Projects the triangle at T[k..k+8] onto the u-v plane, tests each grid point in its
        // bounding box with barycentric weights, and passes the interpolated n height to hit.
        double ax = T[k], ay = T[k + 1], az = T[k + 2], bx = T[k + 3], by = T[k + 4], bz = T[k + 5], cx = T[k + 6], cy = T[k + 7], cz = T[k + 8];
        // den is twice the projected signed area; near zero the triangle is edge-on along n, such
        // as a vertical wall, and yields no crossings.
        double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        if (Math.Abs(den) < 1e-14) return;
        // The 1e-9 slack keeps points lying on the box edge; clamping keeps indices inside the
        // grid. Example: gu0=0.0005, gs=0.001, min x=0.0025 gives i0=2.
        int i0 = Math.Max(0, (int)Math.Ceiling((Math.Min(ax, Math.Min(bx, cx)) - gu0) / gs - 1e-9));
        int i1 = Math.Min(gNI - 1, (int)Math.Floor((Math.Max(ax, Math.Max(bx, cx)) - gu0) / gs + 1e-9));
        int j0 = Math.Max(0, (int)Math.Ceiling((Math.Min(ay, Math.Min(by, cy)) - gv0) / gs - 1e-9));
        int j1 = Math.Min(gNJ - 1, (int)Math.Floor((Math.Max(ay, Math.Max(by, cy)) - gv0) / gs + 1e-9));
        for (int i = i0; i <= i1; i++) {
            double u = gu0 + i * gs;
            for (int j = j0; j <= j1; j++) {
                double v = gv0 + j * gs;
                double l1 = ((by - cy) * (u - cx) + (cx - bx) * (v - cy)) / den;
                double l2 = ((cy - ay) * (u - cx) + (ax - cx) * (v - cy)) / den;
                double l3 = 1 - l1 - l2;
                // The same tolerance lets a point on an edge shared by two triangles be hit by
                // both; Run merges such near-equal heights.
                if (l1 < -1e-9 || l2 < -1e-9 || l3 < -1e-9) continue;
                hit(i, j, l1 * az + l2 * bz + l3 * cz);
            }
        }
    }

    /// <summary>
    /// Grid origin, step and size in metres, shared with Raster.
    /// </summary>
    static double gu0, gv0, gs; static int gNI, gNJ;

    // tessellation of all faces of a body, transformed by t
    static List<double> Mesh(Body2 b, double[] t) {
        // Flat list of x, y, z values, nine per triangle; a body with no faces gives an empty
        // list.
        var all = new List<double>();
        if (!(b.GetFaces() is object[] fs)) return all;
        foreach (Face2 f in fs) {
            // Faces without a tessellation are skipped.
            if (!(f.GetTessTriangles(true) is float[] ts)) continue;
            for (int k = 0; k + 2 < ts.Length; k += 3) {
                var p = Maths.Xf(new double[] { ts[k], ts[k + 1], ts[k + 2] }, t);
                all.Add(p[0]); all.Add(p[1]); all.Add(p[2]);
            }
        }
        return all;
    }

    /// <summary>
    /// Builds a fresh Measure from the live assembly; only components whose file appears in rows,
    /// with a category other than Ignore, can become obstructions.
    /// </summary>
    public static Measure Run(Sw sw, BoardChoice b, List<PartRow> rows, Settings s, Action<string> log) {
        var m = new Measure();
        // Throws ArgumentException if two rows name the same file ignoring case.
        var roleByFile = rows.ToDictionary(r => r.File, r => r.Cat, StringComparer.OrdinalIgnoreCase);
        m.BoardName = b.Comp.Name2; m.BoardPath = b.Comp.GetPathName();
        m.Assembly = sw.Doc.GetPathName(); m.Config = sw.Doc.ConfigurationManager.ActiveConfiguration.Name;
        // IU and IV follow Thin cyclically, keeping (u, v, n) right-handed: Thin=2 gives u=X, v=Y.
        m.Thin = b.Thin; m.IU = (b.Thin + 1) % 3; m.IV = (b.Thin + 2) % 3;

        // board frame in board's model coordinates = T_asm * diag(axis,1), translation = board part origin
        var bdf = new double[16]; bdf[m.IU * 3 + 0] = 1; bdf[m.IV * 3 + 1] = 1; bdf[m.Thin * 3 + 2] = 1; bdf[12] = 1;
        // t takes assembly coordinates into the board frame (u, v, n); it is applied to component
        // box corners below.
        var t = Maths.Then(Maths.Inv((double[])b.Comp.Transform2.ArrayData), bdf);

        // box of the board body in board part coordinates
        var box = (double[])b.Body.GetBodyBox();
        // The body box is min x, y, z then max x, y, z, so +3 picks the maximum on an axis.
        double U0 = box[m.IU], U1 = box[m.IU + 3], V0 = box[m.IV], V1 = box[m.IV + 3], nZtop = box[m.Thin + 3], nZbot = box[m.Thin];
        m.NTop = nZtop * 1000; m.NBot = nZbot * 1000; m.Step = s.Grid;
        // Grid points sit at cell centres, half a step in from the box minimum. Example: U from 0
        // to 0.010 m, grid 1 mm: gu0=0.0005, gNI=floor(0.0095/0.001)+1=10.
        gs = s.Grid / 1000.0; gu0 = U0 + gs / 2; gv0 = V0 + gs / 2;
        gNI = (int)Math.Floor((U1 - gu0) / gs) + 1; gNJ = (int)Math.Floor((V1 - gv0) / gs) + 1;
        m.U0 = gu0 * 1000; m.V0 = gv0 * 1000; m.NI = gNI; m.NJ = gNJ;
        // Local copy captured by the lambdas below.
        int NJ = gNJ;

        var onBd = new bool[gNI * gNJ]; int nOn = 0;
        var bt = Mesh(b.Body, bdf);
        for (int k = 0; k + 8 < bt.Count; k += 9) {
            // Only triangles with all three vertices at top-face height mark points on board, so
            // holes and cut-outs in the top face stay off board.
            if (Math.Abs(bt[k + 2] - nZtop) > 1e-6 || Math.Abs(bt[k + 5] - nZtop) > 1e-6 || Math.Abs(bt[k + 8] - nZtop) > 1e-6) continue;
            Raster(bt, k, (i, j, _) => { if (!onBd[i * NJ + j]) { onBd[i * NJ + j] = true; nOn++; } });
        }
        m.OnBoard = onBd;
        log(string.Format(Maths.CI, "Board {0}: {1:F2} mm thick, {2} grid points on board material.", b.Comp.Name2, m.NTop - m.NBot, nOn));

        // obstructions: leaf components near the board; board parts and ignored parts are excluded
        var tris = new List<List<double>>(); var trisComp = new List<int>();
        var meshCache = new Dictionary<string, List<List<double>>>();  // per part file and configuration: reused across leaves
        int totTris = 0, nDone = 0;
        var all = new List<Leaf>();
        foreach (var L in sw.Leaves) {
            if (Sw.InBoard(L, b)) continue;                     // board module: never counts as obstruction
            if (!roleByFile.TryGetValue(L.C.GetPathName(), out var oc) || oc == Category.Ignore) continue;
            if (!L.Visible && !s.IncludeHidden) continue;
            var cbox = (L.C.GetBox(false, false) as double[]);
            if (cbox == null) continue;
            // part bbox corners -> board frame
            var lo = new double[] { 1e9, 1e9, 1e9 }; var hi = new double[] { -1e9, -1e9, -1e9 };
            for (int k2 = 0; k2 < 8; k2++) {
                var c = Maths.Xf(new[] { (k2 & 1) == 0 ? cbox[0] : cbox[3], (k2 & 2) == 0 ? cbox[1] : cbox[4], (k2 & 4) == 0 ? cbox[2] : cbox[5] }, t);
                for (int ax = 0; ax < 3; ax++) { lo[ax] = Math.Min(lo[ax], c[ax]); hi[ax] = Math.Max(hi[ax], c[ax]); }
            }
            // Skip components whose board-frame box misses the board's u-v rectangle.
            if (hi[0] < U0 || lo[0] > U1 || hi[1] < V0 || lo[1] > V1) continue;
            // Also skip those lying more than Range beyond either board face.
            if (lo[2] > nZtop + s.Range / 1000.0 || hi[2] < nZbot - s.Range / 1000.0) continue;
            all.Add(L);
        }
        foreach (var L in all) {
            int oi = m.Obst.Count;
            m.Obst.Add(L); m.ObstCat.Add(roleByFile[L.C.GetPathName()]);
            m.ObstName.Add(L.C.Name2); m.ObstPath.Add(L.C.GetPathName()); m.ObstFolder.Add(L.Folder); m.ObstVisible.Add(L.Visible);
            var tc = Maths.Then((double[])L.C.Transform2.ArrayData, t);  // component -> board frame
            // cached tri-soup in part space, transformed per leaf
            string mkey = L.C.GetPathName() + "|" + L.C.ReferencedConfiguration;
            // Bodies are tessellated once per part file and configuration in part space, then
            // moved into the board frame by tc for each leaf.
            if (!meshCache.TryGetValue(mkey, out var cached)) cached = Sw.Bodies(L.C).Select(x => Mesh(x, Maths.Ident)).ToList();
            meshCache[mkey] = cached;
            foreach (var bm in cached) {
                if (bm.Count == 0) continue;
                var tb = new List<double>(bm.Count);
                for (int k = 0; k + 2 < bm.Count; k += 3) { var p = Maths.Xf(new[] { bm[k], bm[k + 1], bm[k + 2] }, tc); tb.Add(p[0]); tb.Add(p[1]); tb.Add(p[2]); }
                tris.Add(tb); trisComp.Add(oi); totTris += tb.Count / 9;
            }
            if (++nDone % 10 == 0) log($"  read {nDone} of {all.Count} components");
        }
        log($"{all.Count} components, {totTris} triangles read from SOLIDWORKS.");

        // ---- rays: crossings of each body with the grid lines through the board cells ----
        for (int sd = 0; sd < 2; sd++) m.Hits[sd] = new List<Hit>[gNI * gNJ];
        // Start heights sit 0.02 mm inside the board faces, so a surface touching a board face
        // counts as a crossing beyond it with distance 0.
        double zT = nZtop - 2e-5, zB = nZbot + 2e-5, maxD = s.Range / 1000.0;
        for (int k = 0; k < tris.Count; k++) {
            var soup = tris[k];
            int comp = trisComp[k];
            // Per grid point, every height where this body's surface crosses the vertical line.
            var cross = new Dictionary<int, List<double>>();
            for (int q = 0; q + 8 < soup.Count; q += 9)
                Raster(soup, q, (i, j, z) => {
                    int idx = i * NJ + j;
                    if (!onBd[idx]) return;
                    if (!cross.TryGetValue(idx, out var zs)) { zs = new List<double>(); cross[idx] = zs; }
                    zs.Add(z);
                });
            foreach (var kv in cross) {
                var lst = kv.Value;
                lst.Sort();
                var fr = new List<double>();
                foreach (var v in lst)
                    if (fr.Count == 0 || v - fr[fr.Count - 1] > 1e-7) fr.Add(v);
                for (int side = 0; side < 2; side++) {
                    double st = side == 0 ? zT : zB;
                    // An odd number of crossings below the start height means it lies within the
                    // body: distance 0, In set.
                    bool inside = fr.Count(v => v < st) % 2 == 1;
                    double d;
                    if (inside) d = 0;
                    else if (side == 0) { var above = fr.Where(v => v >= st).ToList(); if (above.Count == 0) continue; d = above[0] - nZtop; }
                    else { var below = fr.Where(v => v <= st).ToList(); if (below.Count == 0) continue; d = nZbot - below[below.Count - 1]; }
                    // Components farther than Range on this line are not recorded.
                    if (d > maxD) continue;
                    var list = m.Hits[side][kv.Key];
                    if (list == null) m.Hits[side][kv.Key] = list = new List<Hit>();
                    // Several bodies of one component share O; only its smallest distance is kept.
                    var ex = list.FirstOrDefault(h => h.O == comp);
                    // Metres to millimetres, clamped at 0 because a crossing inside the 0.02 mm
                    // band gives a slightly negative d.
                    float fd = (float)Math.Max(0, d * 1000);
                    if (ex != null) { if (fd < ex.D) { ex.D = fd; ex.In = inside; } }
                    else list.Add(new Hit { D = fd, O = comp, In = inside });
                }
            }
        }
        // Nearest first, since Save writes only the first three hits.
        for (int side = 0; side < 2; side++)
            foreach (var list in m.Hits[side]) list?.Sort((a, c) => a.D.CompareTo(c.D));
        return m;
    }

    public void Save(string path) {
        // UTF-8 without a byte-order mark.
        using (var w = new StreamWriter(path, false, new System.Text.UTF8Encoding(false))) {
            w.WriteLine("# board\t" + BoardName);
            w.WriteLine("# board_path\t" + BoardPath);
            w.WriteLine("# assembly\t" + Assembly + "\t" + Config);
            var an = AxisNames;
            w.WriteLine($"# axes\tu=part {an[0]}\tv=part {an[1]}\tn=part {an[2]}");
            // Bottom then top, the order Load reads them.
            w.WriteLine(string.Format(Maths.CI, "# n_faces\t{0:F4}\t{1:F4}", NBot, NTop));
            w.WriteLine("# step\t" + Maths.F(Step));
            // Load ignores this line.
            w.WriteLine("# method\tmesh (Height Map app)");
            for (int k = 0; k < ObstName.Count; k++)
                w.WriteLine(string.Join("\t", new[] { "C", k.ToString(), ObstFolder[k], ObstVisible[k] ? "1" : "0", ObstName[k], ObstPath[k], ObstCat[k].ToString() }));
            for (int sd = 0; sd < 2; sd++)
                for (int i = 0; i < NI; i++)
                    for (int j = 0; j < NJ; j++) {
                        if (!OnBoard[i * NJ + j]) continue;
                        // Load rebuilds i and j by rounding these coordinates against Step, so
                        // they must lie on the Step grid.
                        var sb = new System.Text.StringBuilder(string.Format(Maths.CI, "R\t{0}\t{1:F3}\t{2:F3}", sd == 0 ? "+N" : "-N", U0 + i * Step, V0 + j * Step));
                        var hs = Hits[sd][i * NJ + j];
                        if (hs != null) foreach (var h in hs.Take(3)) sb.Append(string.Format(Maths.CI, "\t{0:F3}\t{1}\t{2}", h.D, h.O, h.In ? "I" : "-"));
                        w.WriteLine(sb.ToString());
                    }
        }
    }
}
}
