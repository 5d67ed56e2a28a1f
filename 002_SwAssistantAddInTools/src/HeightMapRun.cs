/*
 * Finds the PCB in an open SOLIDWORKS assembly, gathers the parts close enough to it to matter for
 * a height map, and can copy the board and those parts into a new assembly. Assembly picks the
 * document, then Read loads it and resolves thin lightweight candidates before it chooses a board.
 * Read then builds the board's Frame and uses Near to sort every leaf part into in-board, away,
 * ignored, hidden or needed, and records the counts in a Survey. LeanCheck, FindIdf and MakeLean
 * work from that Survey afterwards. Apply and Roles turn tool arguments into the Settings and role
 * overrides that Read takes in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ELBELIA;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    public static class HeightMapRun
    {
        /// <summary>
        /// Largest number of unneeded parts an assembly may hold and still pass LeanCheck.
        /// </summary>
        internal const int MaxDropped = 3;

        /// <summary>
        /// Keeps the text after the last '/', so "Sub-1/Part-2" gives "Part-2"; a name without '/'
        /// comes back whole, because LastIndexOf gives -1 and the substring starts at 0.
        /// </summary>
        internal static string Leafname(string n) => n.Substring(n.LastIndexOf('/') + 1);

        /// <summary>
        /// Judges whether the assembly holds little beyond the board and the needed parts; the
        /// result ends up in Survey.Lean and LeanWhy.
        /// </summary>
        public static (bool ok, string why) LeanCheck(int leaves, int needed, int lightweightNeeded)
        {
            // The board is one of the leaves, so it is subtracted: 20 leaves with 15 needed gives
            // 4 dropped, which exceeds MaxDropped and fails. Clamping at 0 keeps the count from
            // going negative.
            var dropped = Math.Max(0, leaves - 1 - needed);
            // Lightweight needed parts fail the check first, whatever the dropped count.
            if (lightweightNeeded > 0) return (false,
                $"{lightweightNeeded} of the {needed} parts the map needs are lightweight in this assembly " +
                "(no shape to read)");
            if (dropped > MaxDropped) return (false,
                $"{dropped} of its {leaves} parts are not needed for the map (the board's own components, parts " +
                "away from the board, hidden or ignored parts)");
            return (true, dropped == 0 ? "it holds only the board and the parts the map needs"
                : $"it holds the board, the parts the map needs and {dropped} other part(s)");
        }

        /// <summary>
        /// Maps the role words an engineer may type, ignoring case and outer spaces, to a Category;
        /// null, blank or unknown text gives null, and Roles turns that null into an error.
        /// </summary>
        public static Category? Role(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "housing" or "mechanics" or "cover" => Category.Housing,
            "thermal" or "tim" or "thermal pad" => Category.Thermal,
            "screw" or "screws" or "fastener" => Category.Screw,
            "ignored" or "ignore" or "none" => Category.Ignore,
            _ => null
        };

        /// <summary>
        /// With a name, returns the first open document of type 2 whose path or title contains the
        /// name, ignoring case. With no name, the active document must itself be of that type. The
        /// error messages show type 2 is handled as an assembly.
        /// </summary>
        internal static ModelDoc2 Assembly(ISldWorks app, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                foreach (var d0 in (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>())
                {
                    if (((IModelDoc2)d0).GetType() != 2) continue;
                    if ((d0.GetPathName() ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                        || (d0.GetTitle() ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return d0;
                }
                throw new ToolException($"No open assembly matches '{name}'.");
            }
            var a = app.ActiveDoc as ModelDoc2;
            if (a != null && ((IModelDoc2)a).GetType() == 2) return a;
            throw new ToolException("Make the assembly with the PCB and the mechanics the active document in SOLIDWORKS.");
        }

        /// <summary>
        /// Changes the suppression state of likely boards among the visible lightweight leaves and
        /// returns how many calls returned 2; Read stores this in Survey.Resolved.
        /// </summary>
        internal static int ResolveBoardCandidates(Sw sw)
        {
            var visible = sw.Leaves.Where(l => l.Visible && Lightweight(l.C)).ToList();
            var thin = visible.Where(l => l.C.GetBox(false, false) is double[] b && ThinBox(b)).ToList();
            // Thin, flat parts are preferred. Only when there are none does the code fall back to
            // file names containing PCB, BRD or board, and then it takes at most 30.
            var list = thin.Count > 0 ? thin
                     : visible.Where(l => Regex.IsMatch(Path.GetFileName(l.C.GetPathName() ?? ""),
                                                        "PCB|BRD|board", RegexOptions.IgnoreCase)).Take(30).ToList();
            return list.Count(l => l.C.SetSuppression2(2) == 2);
        }

        /// <summary>
        /// Takes a box as min xyz then max xyz in metres and sorts its three sizes. The thinnest
        /// must be 0.3 to 6 mm and the other two must span at least 1500 mm². For a 100 × 80 × 1.6
        /// mm board, d = 0.0016, 0.08, 0.1 and 0.08 × 0.1 × 1e6 = 8000, so it passes.
        /// </summary>
        internal static bool ThinBox(double[] bx)
        {
            var d = new[] { bx[3] - bx[0], bx[4] - bx[1], bx[5] - bx[2] }.OrderBy(x => x).ToArray();
            return d[0] >= 0.0003 && d[0] <= 0.006 && d[1] * d[2] * 1e6 >= 1500;
        }

        /// <summary>
        /// True for both lightweight states; a suppression query that throws counts as not
        /// lightweight.
        /// </summary>
        internal static bool Lightweight(Component2 c)
        {
            try { var s = c.GetSuppression2(); return s == (int)swComponentSuppressionState_e.swComponentLightweight
                                                     || s == (int)swComponentSuppressionState_e.swComponentFullyLightweight; }
            catch { return false; }
        }

        /// <summary>
        /// The board's coordinate frame: ToFrame maps assembly coordinates to x = U, y = V, z =
        /// board normal, and the limits are the board body's box in those axes.
        /// </summary>
        internal sealed class Frame
        {
            public double[] ToFrame;
            public double U0, U1, V0, V1, NTop, NBot;
        }

        /// <summary>
        /// Picks the board's thin axis t and the next two axes in cyclic order. With t = 2, u = 0
        /// and v = 1. pcb2m holds 1s in its rotation part so that u, v and t land on frame x, y and
        /// z, and index 12 sets the scale.
        /// </summary>
        internal static Frame FrameOf(BoardChoice b)
        {
            int t = b.Thin, u = (t + 1) % 3, v = (t + 2) % 3;
            var pcb2m = new double[16]; pcb2m[u * 3] = 1; pcb2m[v * 3 + 1] = 1; pcb2m[t * 3 + 2] = 1; pcb2m[12] = 1;
            // Near compares mapped assembly corners against the body-box limits, so the
            // composition has to take assembly points into the board component's space and then
            // reorder the axes.
            var asm2pcb = Maths.Inv((double[])b.Comp.Transform2.ArrayData);
            // The body box is read in the component's own space, so its min/max in u, v and t give
            // the outline limits and the bottom and top faces.
            var box = (double[])b.Body.GetBodyBox();
            return new Frame
            {
                ToFrame = Maths.Then(asm2pcb, pcb2m),
                U0 = box[u], U1 = box[u + 3], V0 = box[v], V1 = box[v + 3],
                NTop = box[t + 3], NBot = box[t]
            };
        }

        /// <summary>
        /// A leaf counts as near when its box overlaps the board outline in U and V, and reaches no
        /// more than rangeMm (converted to metres) above the top face or below the bottom face.
        /// </summary>
        internal static bool Near(Leaf l, Frame f, double rangeMm)
        {
            if (!(l.C.GetBox(false, false) is double[] b)) return false;
            var mn = new[] { 1e9, 1e9, 1e9 };
            var mx = new[] { -1e9, -1e9, -1e9 };
            // Maps all 8 corners of the assembly-space box and takes their min and max. For a
            // rotated part this gives a box at least as large as the real one.
            for (int i = 0; i < 8; i++)
            {
                var p = Maths.Xf(new[] { (i & 1) == 0 ? b[0] : b[3], (i & 2) == 0 ? b[1] : b[4], (i & 4) == 0 ? b[2] : b[5] }, f.ToFrame);
                for (int k = 0; k < 3; k++) { mn[k] = Math.Min(mn[k], p[k]); mx[k] = Math.Max(mx[k], p[k]); }
            }
            if (mx[0] < f.U0 || mn[0] > f.U1 || mx[1] < f.V0 || mn[1] > f.V1) return false;
            // With a 5 mm range and NTop = 0.0016 m, a part whose lowest point is at 0.008 m is
            // above 0.0066 m and is rejected.
            return !(mn[2] > f.NTop + rangeMm / 1000.0) && !(mx[2] < f.NBot - rangeMm / 1000.0);
        }

        /// <summary>Everything needed to report on the board and the mechanics near it.</summary>
        internal sealed class Survey
        {
            /// <summary>
            /// Filled by Read. Rows lists the part files near the board, and Needed lists the near
            /// leaves that are neither ignored nor excluded as hidden.
            /// </summary>
            public ModelDoc2 Doc;
            public Sw Sw;
            public List<BoardChoice> Boards;
            public BoardChoice Board;
            public List<PartRow> Rows = new List<PartRow>();
            public List<Leaf> Needed = new List<Leaf>();
            public Settings S;
            /// <summary>
            /// Leaves counts every leaf. The others count the leaves skipped for belonging to the
            /// board, lying away from it, being hidden, or having an ignored role.
            /// </summary>
            public int Leaves, InBoard, Away, Hidden, Ignored;
            public int Resolved;
            public int LightweightNeeded;
            public bool Lean;
            public string LeanWhy;
            public string Idf;

            /// <summary>
            /// Warns only when the board has an empty Root and more than 15 part files are near it.
            /// </summary>
            public string BoardWarning =>
                Board.Root.Length == 0 && Rows.Count > 15
                    ? $"The board is not in its own sub-assembly (PCBA), so the {Rows.Count} part files near it - its " +
                      "electronic components too - all count as mechanics. Put the PCBA in a sub-assembly, or set the " +
                      "components to ignore."
                    : null;
        }

        /// <summary>
        /// board may be "selected", a name, or empty for the first board found. roles maps a file
        /// name or full path to a Category that replaces the guessed one.
        /// </summary>
        internal static Survey Read(ISldWorks app, ModelDoc2 doc, Settings s, string board,
                                    Dictionary<string, Category> roles)
        {
            var v = new Survey { Doc = doc, S = s, Sw = Sw.Of(app) };
            PcbBuildTool.Quiet(app, doc, () =>
            {
                // Load must succeed before Leaves, board search or selection are used.
                if (!v.Sw.Load(doc)) throw new ToolException("The active document is not an assembly.");
                v.Leaves = v.Sw.Leaves.Count;
                // Runs before FindBoards, so candidates that were lightweight have already been
                // changed when boards are looked for.
                v.Resolved = ResolveBoardCandidates(v.Sw);
                v.Boards = v.Sw.FindBoards();
                // An exact component name is tried before any name or file-name substring, so a
                // short name such as "PCB" still finds its exact match when other boards also
                // contain it.
                if (string.Equals(board, "selected", StringComparison.OrdinalIgnoreCase))
                    v.Board = v.Sw.FromSelection() ?? throw new ToolException(
                        "Select the PCB (the part or one of its faces) in SOLIDWORKS first. It must be a thin flat " +
                        "body, 0.3-6 mm thick.");
                else if (!string.IsNullOrWhiteSpace(board))
                    v.Board = v.Boards.FirstOrDefault(x => x.Comp.Name2.Equals(board, StringComparison.OrdinalIgnoreCase))
                              ?? v.Boards.FirstOrDefault(x => x.Comp.Name2.IndexOf(board, StringComparison.OrdinalIgnoreCase) >= 0
                                                              || Path.GetFileName(x.Comp.GetPathName() ?? "")
                                                                     .IndexOf(board, StringComparison.OrdinalIgnoreCase) >= 0)
                              ?? throw new ToolException("No board-like part matches '" + board + "'. Boards found: "
                                                         + string.Join(", ", v.Boards.Select(x => x.ToString())));
                else
                    v.Board = v.Boards.FirstOrDefault() ?? throw new ToolException(
                        "No PCB found (a thin, flat, large part). Select the PCB in SOLIDWORKS and call with board=\"selected\".");

                var fr = FrameOf(v.Board);
                var rows = v.Sw.Rows(v.Board, s);
                var near = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var needed = new List<Leaf>();
                foreach (var l in v.Sw.Leaves)
                {
                    // The board itself is matched by component name and counted in no tally.
                    if (l.C.Name2 == v.Board.Comp.Name2) continue;
                    if (Sw.InBoard(l, v.Board)) { v.InBoard++; continue; }
                    if (!Near(l, fr, s.Range)) { v.Away++; continue; }
                    // Near leaves are keyed by file path, so every copy of one file marks that
                    // file's row as near.
                    near.Add(l.C.GetPathName() ?? "");
                    needed.Add(l);
                }
                v.Rows = rows.Where(r => near.Contains(r.File)).ToList();
                // An override is looked up by file name first and then by full path; a matched row
                // is marked as set by the engineer.
                if (roles != null)
                    foreach (var r in v.Rows)
                        if (roles.TryGetValue(Path.GetFileName(r.File), out var ro) || roles.TryGetValue(r.File, out ro))
                        { r.Cat = ro; r.AutoCat = false; }

                var catByFile = v.Rows.ToDictionary(r => r.File, r => r.Cat, StringComparer.OrdinalIgnoreCase);
                foreach (var l in needed)
                {
                    // Ignore wins over hidden, so a hidden part with an ignored role counts only
                    // as ignored. Hidden parts count as needed only when IncludeHidden is set.
                    if (catByFile[l.C.GetPathName()] == Category.Ignore) v.Ignored++;
                    else if (!l.Visible && !s.IncludeHidden) v.Hidden++;
                    else v.Needed.Add(l);
                }
                v.LightweightNeeded = v.Needed.Count(l => Lightweight(l.C));
                // The value returned to Quiet is not used.
                return 0;
            });
            (v.Lean, v.LeanWhy) = LeanCheck(v.Leaves, v.Needed.Count, v.LightweightNeeded);
            v.Idf = FindIdf(v.Board, s);
            return v;
        }

        /// <summary>The .emn/.brd the engineer already has for this board, or null.</summary>
        internal static string FindIdf(BoardChoice b, Settings s)
        {
            // num is "PCB" plus digits found in the board file name, for example "PCB1234" from
            // "PCB1234_main". stem drops a trailing "_PCB", "-BRD", " board" or similar, so
            // "Ctrl_PCB" becomes "Ctrl".
            var num = Regex.Match(Path.GetFileName(b.Comp.GetPathName() ?? ""), @"PCB\d+", RegexOptions.IgnoreCase).Value;
            var stem = Regex.Replace(Path.GetFileNameWithoutExtension(b.Comp.GetPathName() ?? ""),
                                     @"[_ -]?(PCB|BRD|board)$", "", RegexOptions.IgnoreCase);
            var here = Path.GetDirectoryName(b.Comp.GetPathName() ?? "");
            // First looks for stem.emn beside the board file and then in its parent folder.
            foreach (var d in new[] { here, here == null ? null : Path.GetDirectoryName(here) }.Where(x => x != null))
            {
                var p = Path.Combine(d, stem + ".emn");
                if (stem.Length > 0 && File.Exists(p)) return p;
            }
            if (num.Length == 0) return null;
            // Next, reuses the last IDF path if it contains num, ignoring case, and still exists.
            if (s.LastIdf.ToUpperInvariant().Contains(num.ToUpperInvariant()) && File.Exists(s.LastIdf)) return s.LastIdf;
            var dirs = new List<string>();
            // Collects the board's folder and its parent, then the last IDF's folder and its
            // parent.
            for (var d = Path.GetDirectoryName(b.Comp.GetPathName()); d != null && dirs.Count < 2; d = Path.GetDirectoryName(d))
                dirs.Add(d);
            if (s.LastIdf.Length > 0)
            {
                var d = Path.GetDirectoryName(s.LastIdf);
                if (d != null) { dirs.Add(d); var d2 = Path.GetDirectoryName(d); if (d2 != null) dirs.Add(d2); }
            }
            foreach (var d in dirs)
            {
                try
                {
                    // Searches each folder and its subfolders for num*.emn, skips any path
                    // containing "HEIGHT MAP", and takes the most recently written file. A folder
                    // that throws, for example on access, is skipped.
                    var hit = Directory.GetFiles(d, num + "*.emn", SearchOption.AllDirectories)
                        .Where(x => !x.ToUpperInvariant().Contains("HEIGHT MAP"))
                        .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                    if (hit != null) return hit;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Builds a new, empty assembly with the same components in folders (HOUSING / THERMAL / SCREWS)
        /// at the same place. Nothing in the engineer's file is changed.</summary>
        internal static ModelDoc2 MakeLean(ISldWorks app, Survey v, Dictionary<string, Category> cat, List<string> notes)
        {
            var tpl = app.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
            if (string.IsNullOrEmpty(tpl) || !File.Exists(tpl))
                throw new ToolException("No default assembly template is set in SOLIDWORKS (Tools > Options > Default Templates).");
            var doc = app.NewDocument(tpl, 0, 0, 0) as ModelDoc2
                      ?? throw new ToolException("SOLIDWORKS could not create the lean assembly.");
            var asm = (AssemblyDoc)doc;
            // The board always forms the first group. Needed parts follow in HOUSING, THERMAL,
            // SCREWS order, and each group is added only when it has parts.
            var groups = new List<(string, List<Leaf>)>
            {
                ("PCB", new List<Leaf> { new Leaf { C = v.Board.Comp, Visible = true } })
            };
            foreach (var (role, title) in new[] { (Category.Housing, "HOUSING"), (Category.Thermal, "THERMAL"), (Category.Screw, "SCREWS") })
            {
                // cat is indexed by full path, so it needs an entry for every needed part's file.
                var list = v.Needed.Where(l => cat[l.C.GetPathName()] == role).ToList();
                if (list.Count > 0) groups.Add((title, list));
            }

            double worst = 0;
            int added = 0;
            PcbBuildTool.Quiet(app, doc, () =>
            {
                foreach (var (title, list) in groups)
                {
                    var files = list.Select(l => l.C.GetPathName()).ToArray();
                    var xforms = new double[16 * list.Count];
                    // Each placement takes 16 slots: the rotation, the translation and the scale
                    // copied from the original, with the scale then forced to 1 and the last three
                    // left at 0.
                    for (int i = 0; i < list.Count; i++)
                    {
                        var m = (double[])list[i].C.Transform2.ArrayData;
                        for (int k = 0; k < 13; k++) xforms[16 * i + k] = m[k];
                        xforms[16 * i + 12] = 1;
                    }
                    var cfgs = files.Select(_ => "").ToArray();
                    // Empty configuration names are passed here; each original's configuration is
                    // set afterwards on the component that was added.
                    var placed = asm.AddComponents3(files, xforms, cfgs) as object[];
                    if (placed == null) { notes.Add($"SOLIDWORKS added none of the {list.Count} {title} part(s) to the lean assembly."); continue; }
                    // The selection is cleared before each group, so FixComponent and the new
                    // folder act only on that group's components.
                    doc.ClearSelection2(true);
                    for (int i = 0; i < placed.Length && i < list.Count; i++)
                        if (placed[i] is Component2 c)
                        {
                            added++;
                            var cfg = list[i].C.ReferencedConfiguration;
                            if (!string.IsNullOrEmpty(cfg) && c.ReferencedConfiguration != cfg) c.ReferencedConfiguration = cfg;
                            c.Select4(true, null, false);
                        }
                    asm.FixComponent();                 // the group cannot be shifted by a stray drag
                    // The Containing folder type gathers the currently selected components, which
                    // is why the selection is still held here.
                    var fold = doc.FeatureManager.InsertFeatureTreeFolder2((int)swFeatureTreeFolderType_e.swFeatureTreeFolder_Containing);
                    if (fold != null) fold.Name = title;
                    doc.ClearSelection2(true);
                    for (int i = 0; i < placed.Length && i < list.Count; i++)
                        if (placed[i] is Component2 c)
                        {
                            if (!list[i].Visible) c.Visible = 0;
                            var want = (double[])list[i].C.Transform2.ArrayData;
                            var got = (double[])c.Transform2.ArrayData;
                            // Rotation differences are scaled by 100 and translation differences
                            // in metres by 1000 to get mm. A 0.00002 m shift gives 0.02 mm, which
                            // exceeds 0.01 and produces the note.
                            for (int k = 0; k < 12; k++) worst = Math.Max(worst, Math.Abs(got[k] - want[k]) * (k < 9 ? 100 : 1000));
                        }
                }
                doc.EditRebuild3();
                return 0;
            });
            if (worst > 0.01)
                notes.Add($"A part of the lean assembly is up to {worst:0.###} mm off its place in the original (check the preview).");
            // added − 1 assumes the board was among the added components.
            notes.Add($"Lean assembly: {added} components (the board and {added - 1} parts the map needs), at the same " +
                      "place as in the original, fixed, in folders by role.");
            return doc;
        }

        // --- model parameters ---------------------------------------------------

        internal static string Summary(Survey v, Settings s)
        {
            // th[0] and the last step need a non-empty list; Apply rejects an empty one.
            var th = s.StepList();
            return v.Rows.Count + " parts near the board (" + v.Rows.Count(r => r.Cat == Category.Housing) +
                   " housing, " + v.Rows.Count(r => r.Cat == Category.Thermal) + " thermal, " +
                   v.Rows.Count(r => r.Cat == Category.Screw) + " screws, " + v.Rows.Count(r => r.Cat == Category.Ignore) +
                   " ignored); margin " + Maths.F(s.Margin) + " mm, thermal window " + Maths.F(s.ThermalMin) + "/+" +
                   Maths.F(s.ThermalMax) + " mm, grid " + Maths.F(s.Grid) + " mm, " + th.Length + " height steps (" +
                   Maths.F(th[0]) + "-" + Maths.F(th[th.Length - 1]) + " mm)";
        }

        /// <summary>
        /// Lists at most the first 80 rows. copies shows hidden copies in brackets only when there
        /// are any.
        /// </summary>
        internal static List<Dictionary<string, object>> PartTable(Survey v)
            => v.Rows.Take(80).Select(r => new Dictionary<string, object>
            {
                ["file"] = Path.GetFileName(r.File), ["role"] = r.Cat.ToString().ToLowerInvariant(),
                ["role_from"] = r.AutoCat ? "guessed from folder/name" : "set by the engineer",
                ["copies"] = r.Hidden > 0 ? $"{r.Count} (+{r.Hidden} hidden)" : r.Count.ToString(),
                ["folder"] = r.Folder, ["example"] = r.Example
            }).ToList();

        /// <summary>
        /// Uses the same keys that Apply reads, so the output can be sent back as arguments.
        /// </summary>
        internal static Dictionary<string, object> SettingsInfo(Settings s) => new Dictionary<string, object>
        {
            ["margin_mm"] = s.Margin, ["thermal_window_mm"] = new[] { s.ThermalMin, s.ThermalMax },
            ["grid_mm"] = s.Grid, ["range_mm"] = s.Range, ["height_steps_mm"] = s.Steps,
            ["include_hidden"] = s.IncludeHidden, ["thermal_round_mm"] = s.ThermalRound, ["min_region_cells"] = s.MinRegionCells
        };

        /// <summary>Sets the model parameters from the arguments; keeps the old value for a missing one.</summary>
        internal static void Apply(Settings s, Args a)
        {
            // Any argument that is missing keeps the value already in s.
            s.Margin = a.Num("margin_mm", s.Margin);
            var w = a.Vec("thermal_window_mm", null);
            // The two values are sorted, so [2, -0.5] gives min -0.5 and max 2.
            if (w != null && w.Length == 2) { s.ThermalMin = Math.Min(w[0], w[1]); s.ThermalMax = Math.Max(w[0], w[1]); }
            s.Grid = a.Num("grid_mm", s.Grid);
            s.Range = a.Num("range_mm", s.Range);
            if (a.Has("height_steps_mm"))
            {
                // Accepts a string or a list. A list is joined with spaces in Maths.CI so that
                // StepList can parse it.
                var steps = a.Raw["height_steps_mm"] as string
                            ?? string.Join(" ", (a.List("height_steps_mm") ?? new List<object>()).Select(o => Convert.ToDouble(o, Maths.CI).ToString(Maths.CI)));
                s.Steps = steps;
                // Any exception from StepList, or an empty list, is reported as a ToolException
                // with an example.
                try { if (s.StepList().Length == 0) throw new FormatException(); }
                catch { throw new ToolException("height_steps_mm must be numbers (mm), e.g. \"0 0.5 1 1.5 2 3 4 5 10 20 40\"."); }
            }
            s.IncludeHidden = a.Bool("include_hidden", s.IncludeHidden);
            // The limits are checked after all values have been written into s.
            if (s.Grid < 0.05 || s.Grid > 5) throw new ToolException("grid_mm must be 0.05 - 5 mm (0.5 for drafts, 0.25 for the final file).");
            if (s.Range <= 0) throw new ToolException("range_mm must be above 0.");
        }

        /// <summary>
        /// Keys ignore case, so a later key that differs only in case replaces the earlier one. Any
        /// unknown role word throws an error naming its key.
        /// </summary>
        internal static Dictionary<string, Category> Roles(Args a)
        {
            var o = a.Obj("roles");
            var d = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            if (o == null) return d;
            foreach (var r in o.Raw)
            {
                var c = Role(r.Value as string) ?? throw new ToolException($"Role '{r.Value}' for {r.Key}: use housing, thermal, screw or ignore.");
                d[r.Key] = c;
            }
            return d;
        }
    }
}
