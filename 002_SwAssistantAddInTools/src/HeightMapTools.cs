/*
 * Two chat tools share one height-map flow. The inspect tool reads the open assembly through
 * HeightMapRun.Read and returns the board, the IDF it found, the parts near the board with their
 * roles, the settings and proposed questions, and it saves nothing. The build tool merges the
 * answers into the remembered Settings and saves them. It then gets a confirmation in SOLIDWORKS
 * unless engineer_confirmed is set. It either measures on the SOLIDWORKS main thread, possibly on
 * a temporary lean copy, or reloads the saved measurement .tsv. Finally it builds zones from the
 * measurement and the board's IDF and writes the output files. A remake only works after an
 * earlier build in the same output folder has saved that .tsv.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ELBELIA;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Height map (PCB edition): measure the room above/below the board to housings, covers,
    // screws and thermal pads, make the zones, and write IDF .emn/.emp (keep-outs + thermal
    // outlines) for Xpedition. Non-AI: the SW geometry work runs through ctx.OnMain.

    internal sealed class HeightMapInspectTool : SwTool
    {
        public override string Name { get { return "height_map_inspect"; } }
        public override string Description
        {
            get
            {
                return "Height map for the PCB layout engineer (maximum allowed component height on each side of the board, from the mechanics) - step 1, read-only: reads the open assembly, finds the PCB, the parts near it and their roles (housing / thermal pad / screw / ignore), the board's IDF (.emn from Xpedition), the settings (margin, thermal window, grid, height steps), and whether the assembly is lean enough to measure as it is or gets a temporary lean copy. Returns the questions to ask the engineer before height_map_build.";
            }
        }

        /// <summary>
        /// Execute loads Settings but never saves them, so overrides passed here last only for this
        /// call.
        /// </summary>
        public override ToolRisk Risk { get { return ToolRisk.Read; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("assembly", S.Str("An open assembly (part of its name); default the active document.")),
                    ("board", S.Str("The PCB component (name or part of it), or \"selected\" for the part selected in SOLIDWORKS; default the most likely board.")),
                    ("include_hidden", S.Bool("Also use hidden components (older mechanics versions kept hidden): the map then fits all of them.")));
            }
        }

        /// <summary>
        /// This tool does not override OffMainThread, unlike the build tool, and it calls
        /// SOLIDWORKS directly without ctx.OnMain.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var s = Settings.Load();
            // The remembered include_hidden value is the default, and the argument overrides it
            // only in this in-memory copy.
            s.IncludeHidden = a.Bool("include_hidden", s.IncludeHidden);
            var doc = HeightMapRun.Assembly(ctx.App, a.Str("assembly"));
            // No role overrides are passed (null), whereas the build tool passes the roles given
            // in the chat.
            var v = HeightMapRun.Read(ctx.App, doc, s, a.Str("board"), null);
            var r = new Dictionary<string, object> {
                ["assembly"] = doc.GetPathName(), ["parts_in_assembly"] = v.Leaves,
                ["board"] = v.Board.Comp.Name2, ["board_file"] = v.Board.Comp.GetPathName(), ["board_size"] = v.Board.ToString().Trim(),
                ["other_boards"] = v.Boards.Where(b => b.Comp.Name2 != v.Board.Comp.Name2).Take(5).Select(b => b.Comp.Name2 + "  " + b.ToString().Trim()).ToList(),
                ["board_idf"] = v.Idf ?? "(not found - ask the engineer for the board's .emn from Xpedition)",
                ["parts_near_board"] = HeightMapRun.PartTable(v),
                ["settings"] = HeightMapRun.SettingsInfo(s),
                ["assembly_is_lean"] = v.Lean, ["lean_check"] = (v.Lean ? "measured as it is: " : "a temporary lean assembly is made first: ") + v.LeanWhy,
                ["left_out"] = new Dictionary<string, object> { ["board_components"] = v.InBoard, ["away_from_board"] = v.Away, ["hidden"] = v.Hidden, ["ignored"] = v.Ignored } };
            // A board warning and a note about lightweight parts that were resolved appear only
            // when Read reported them.
            if (v.BoardWarning != null) r["warning"] = v.BoardWarning;
            if (v.Resolved > 0) r["note"] = v.Resolved + " lightweight part(s) that may be the board were resolved to read their shape (nothing saved).";
            var questions = new List<Dictionary<string, object>>();
            // The board question is added only when the candidate count is not exactly one, and it
            // proposes the board Read picked.
            if (v.Boards.Count != 1) questions.Add(Q("Which part is the PCB?", v.Board.Comp.Name2));
            questions.Add(Q("The board's IDF (.emn) from Xpedition (it gives the Xpedition coordinates and the outline)?", v.Idf ?? "(path to the board's .emn)"));
            // Rows are grouped by category, and each group lists up to 12 file names followed by a
            // count of the rest. For example, 15 screw rows give 12 names and " (+3)".
            questions.Add(Q("Roles of the parts near the board (housing / thermal / screw / ignore)?",
                string.Join("; ", v.Rows.GroupBy(x => x.Cat).Select(g => g.Key.ToString().ToLowerInvariant() + ": " + string.Join(", ", g.Take(12).Select(x => Path.GetFileName(x.File))) + (g.Count() > 12 ? " (+" + (g.Count() - 12) + ")" : "")))));
            // Any grid at or below 0.25 mm is called final and anything coarser is called draft.
            // For example, 0.5 gives "draft; 0.25 for the final file".
            questions.Add(Q("Margin, thermal window, grid and height steps?", "margin " + Maths.F(s.Margin) + " mm, thermal window " + Maths.F(s.ThermalMin) + "/+" + Maths.F(s.ThermalMax) + " mm, grid " + Maths.F(s.Grid) + " mm (" + (s.Grid <= 0.25 ? "final" : "draft; 0.25 for the final file") + "), height steps " + s.Steps));
            // This question is added only when hidden components stay excluded and Read actually
            // left some out.
            if (!s.IncludeHidden && v.Hidden > 0) questions.Add(Q("Also use the " + v.Hidden + " hidden component(s) near the board (older mechanics versions)?", "no"));
            r["questions"] = questions;
            r["next"] = "Ask the engineer these questions with the proposed answers (ask_user), then height_map_build with the answers and engineer_confirmed=true. Without an answer height_map_build asks in SOLIDWORKS itself.";
            return ToolResult.Data(r);
        }

        /// <summary>
        /// Builds one question entry in the shape the caller passes on, holding the question and
        /// its proposed answer.
        /// </summary>
        private static Dictionary<string, object> Q(string question, string proposed)
        {
            return new Dictionary<string, object> { ["question"] = question, ["proposed_answer"] = proposed };
        }
    }

    internal sealed class HeightMapBuildTool : SwTool
    {
        public override string Name { get { return "height_map_build"; } }
        public override string Description
        {
            get
            {
                return "Height map for the PCB layout engineer - step 2: measures the room above and below the board to the housings, covers, screws and thermal pads, makes the zones and writes '<PCB> HEIGHT MAP.emn' + .emp (IDF placement keep-outs with the maximum height, TIM_<side>_<min>-<max> outlines for thermal areas) for Xpedition, a view-only skyline .emn/.emp, a preview page, the check of the current layout and the measurement. A large assembly is first copied into a temporary lean assembly with only the board and the parts the map needs (lean=auto). Pass engineer_confirmed=true only when the engineer answered height_map_inspect's questions; otherwise SydaVik asks in SOLIDWORKS. remake=true re-makes the files from the last measurement with new settings/roles (seconds, no SOLIDWORKS reading). Roles and settings are remembered (shared with the Height Map app). No AI is used; a big assembly takes minutes.";
            }
        }

        /// <summary>
        /// Execute runs off the SOLIDWORKS main thread, so every API call below is wrapped in
        /// ctx.OnMain, while the zone building and file writing run on the worker.
        /// </summary>
        public override bool OffMainThread { get { return true; } }
        public override bool RecordsUndo { get { return false; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("assembly", S.Str("An open assembly (part of its name); default the active document.")),
                    ("board", S.Str("The PCB component (name or part of it) or \"selected\"; default the most likely board.")),
                    ("board_idf", S.Str("The board's .emn from Xpedition (default: the one height_map_inspect found).")),
                    ("output_folder", S.Str("Where the files go (default: a 'Height map' folder beside the board's .emn).")),
                    ("roles", new Dictionary<string, object> { { "type", "object" },
                        { "description", "Part file name -> housing | thermal | screw | ignore (only the ones the engineer set or changed)." },
                        { "additionalProperties", S.Str("housing, thermal, screw or ignore", "housing", "thermal", "screw", "ignore") } }),
                    ("margin_mm", S.Num("Safety gap taken off the room to housings, covers and screws (default as last used, 0.4).")),
                    ("thermal_window_mm", S.Arr(S.Num("mm"), "Thermal pads: allowed part height = today's pad underside + [min, max] (default [-0.2, 0.2]).")),
                    ("grid_mm", S.Num("Spacing of the measuring points: 0.5 for drafts, 0.25 for the final file.")),
                    ("range_mm", S.Num("How far from the board to look (default 60); farther = no limit.")),
                    ("height_steps_mm", S.Str("Allowed heights, rounded down to these steps, e.g. \"0 0.5 1 1.5 2 ... 20 21 ... 40\" (default as last used).")),
                    ("include_hidden", S.Bool("Also use hidden components (older mechanics versions).")),
                    ("lean", S.Str("auto (default: a lean copy only for a large assembly), make (always) or skip (measure the assembly as it is).", "auto", "make", "skip")),
                    ("keep_lean_assembly", S.Bool("Save the lean assembly in the output folder instead of closing it unsaved (default false).")),
                    ("remake", S.Bool("Re-make the files from the last measurement (settings and roles change; geometry is not read again).")),
                    ("engineer_confirmed", S.Bool("true only when the engineer answered the questions (board, IDF, roles, settings); otherwise SydaVik asks in SOLIDWORKS.")));
            }
        }

        /// <summary>
        /// The steps run in a fixed order: read, resolve the IDF, validate, confirm, remember the
        /// settings, measure or reload, then write. Each early return happens before anything is
        /// saved or written to disk.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Inputs from the chat (each remembered for next time): board, IDF, roles, settings.
            var sw = Stopwatch.StartNew();
            var notes = new List<string>();
            var log = new List<string>();
            var s = Settings.Load();
            // Apply merges the chat arguments into the loaded settings, and Roles extracts the
            // per-file role overrides that are passed to Read.
            HeightMapRun.Apply(s, a);
            var roles = HeightMapRun.Roles(a);
            bool remake = a.Bool("remake");
            HeightMapRun.Survey v = null;
            ModelDoc2 doc = null;
            string why = null;
            try
            {
                why = ctx.OnMain(() => { doc = HeightMapRun.Assembly(ctx.App, a.Str("assembly")); v = HeightMapRun.Read(ctx.App, doc, s, a.Str("board"), roles); return null; }) as string;
            }
            catch (Exception e) when (remake) { why = (e.InnerException ?? e).Message; }
            // The IDF path is taken from the argument first, then the one Read found, then the
            // remembered last IDF, but only for a remake, where v may be null. Quotes around a
            // pasted path are trimmed off.
            string idf = a.Str("board_idf") ?? v?.Idf ?? (s.LastIdf.Length > 0 && remake ? s.LastIdf : null);
            idf = idf == null ? null : idf.Trim().Trim('"');
            if (string.IsNullOrEmpty(idf) || !File.Exists(idf))
                return ToolResult.Error("The board's IDF (.emn from Xpedition) is needed for the Xpedition coordinates and the outline" + (string.IsNullOrEmpty(idf) ? "" : " - not found: " + idf) + ". Ask the engineer for it and pass board_idf.");
            // The output folder defaults to "Height map" beside the IDF, and "." is used when the
            // IDF path has no directory.
            string outDir = (a.Str("output_folder") == null ? null : a.Str("output_folder").Trim().Trim('"')) ?? Path.Combine(Path.GetDirectoryName(idf) ?? ".", "Height map");
            // Every output name derives from the IDF file name. For example, "Main.emn" gives
            // "Main measurement.tsv" and "Main HEIGHT MAP.emn".
            string pcb = Path.GetFileNameWithoutExtension(idf);
            string tsv = Path.Combine(outDir, pcb + " measurement.tsv");
            // A remake needs the earlier .tsv, and a normal run needs a successful read. The order
            // of these checks lets a remake go ahead even when the assembly could not be read.
            if (remake && !File.Exists(tsv)) return ToolResult.Error("No earlier measurement to re-make from (" + tsv + "). Call without remake.");
            if (!remake && v == null) return ToolResult.Error(why ?? "Could not read the assembly.");
            // Without engineer_confirmed the inputs are summarised in a bubble in SOLIDWORKS, and
            // only an answer beginning with "Yes" (in any case) continues.
            if (!a.Bool("engineer_confirmed"))
            {
                string qq = "Height map for " + (v != null ? HeightMapRun.Leafname(v.Board.Comp.Name2) : pcb) + " - IDF " + Path.GetFileName(idf) + "; "
                    + (v != null ? HeightMapRun.Summary(v, s)
                                 : "re-made from the last measurement: margin " + Maths.F(s.Margin) + " mm, thermal window " + Maths.F(s.ThermalMin) + "/+" + Maths.F(s.ThermalMax) + " mm")
                    + (v != null && !remake ? (v.Lean ? ". Measured on this assembly." : ". Measured on a temporary lean copy (only the board and these parts).") : ".")
                    + " Make it?";
                // Point by the model the bubble sits beside - the SW mouse is not where the engineer looks.
                var tip = ctx.OnMain(() => { try { ModelDoc2 act = ctx.App.ActiveDoc as ModelDoc2; return (act == null ? (Point?)null : ViewMath.ViewCenter(act)) ?? Cursor.Position; } catch { return Cursor.Position; } });
                RaveCursor.Hide();                       // the ring must not sit on the asking buttons
                var ans = AskBubble.Ask((Point)tip, qq, new List<string> { "Yes, make it", "No - I'll change the inputs in the chat" }, 600);
                // A different answer, a timeout or a closed bubble all return an error that tells
                // the caller to ask in the chat instead.
                if (!ans.Answered || !(ans.Text ?? "").StartsWith("Yes", StringComparison.OrdinalIgnoreCase))
                    return ToolResult.Error("The engineer did not confirm the height-map inputs (" + (ans.Answered ? "answered: " + ans.Text : ans.TimedOut ? "no answer in time" : "the question was closed") + "). Ask in the chat (board, IDF, roles, margin, thermal window, grid, height steps), then call again with the answers and engineer_confirmed=true.");
                notes.Add("The engineer confirmed the inputs in SOLIDWORKS.");
            }
            // Roles are keyed by bare file name so they match the same part in other folders. They
            // are saved before measuring, so a run that fails still remembers them.
            foreach (var kv in roles) s.CatByFile[Path.GetFileName(kv.Key)] = kv.Value.ToString();
            s.LastIdf = idf; s.LastOut = outDir;
            s.Save();
            Directory.CreateDirectory(outDir);
            var result = new Dictionary<string, object> { ["board_idf"] = idf, ["output_folder"] = outDir };
            ELBELIA.Measure m;
            if (remake)
            {
                // When the assembly could be read, the current roles are handed to Load so role
                // changes take effect without re-measuring. Otherwise Load gets null.
                m = ELBELIA.Measure.Load(tsv, v == null ? null : v.Rows.ToDictionary(r => r.File, r => r.Cat, StringComparer.OrdinalIgnoreCase));
                result["measured"] = "re-made from the last measurement " + tsv;
            }
            else
            {
                var leanArg = (a.Str("lean", "auto") ?? "auto").ToLowerInvariant();
                // "make" always creates the lean copy, "auto" creates it only when Read judged the
                // assembly not lean, and "skip" or any other value never does. The value is
                // lower-cased, so "AUTO" counts as auto.
                bool makeLean = leanArg == "make" || (leanArg == "auto" && !v.Lean);
                result["lean_check"] = (v.Lean ? "lean: " : "large: ") + v.LeanWhy;
                if (v.BoardWarning != null) notes.Add(v.BoardWarning);
                if (v.Needed.Count == 0) notes.Add("No housing, cover, screw or thermal pad is over the board within " + ELBELIA.Maths.F(s.Range) + " mm: the map has no limits.");
                ModelDoc2 lean = null;
                try
                {
                    m = (ELBELIA.Measure)ctx.OnMain(() =>
                    {
                        // These locals start as the assembly as read and are switched to the lean
                        // copy when one is made.
                        Sw msw = v.Sw; var b = v.Board; var rows = v.Rows; ModelDoc2 target = doc;
                        if (makeLean)
                        {
                            // The roles are captured by file name (case-insensitive) from the
                            // original survey, because the rows of the lean copy are re-derived.
                            var roleOf = v.Rows.ToDictionary(r => r.File, r => r.Cat, StringComparer.OrdinalIgnoreCase);
                            lean = HeightMapRun.MakeLean(ctx.App, v, roleOf, notes);
                            target = lean; msw = Sw.Of(ctx.App);
                            // The lean copy is loaded into a fresh Sw and the board is found again
                            // by file path, since the component names there can differ.
                            if (!msw.Load(lean)) throw new ToolException("The lean assembly could not be read.");
                            var bpath = v.Board.Comp.GetPathName();
                            b = msw.FindBoards().FirstOrDefault(x => string.Equals(x.Comp.GetPathName(), bpath, StringComparison.OrdinalIgnoreCase)) ?? throw new ToolException("The board was not found in the lean assembly.");
                            rows = msw.Rows(b, s);
                            foreach (var r in rows) r.Cat = roleOf.TryGetValue(r.File, out var c) ? c : Category.Ignore;   // categories are the names' business, not the lean's
                            // If any needed part was hidden, hidden parts are turned on for the
                            // lean measurement. This happens after s.Save, so it affects this run
                            // and the reported settings but is not remembered.
                            if (!s.IncludeHidden && v.Needed.Any(l => !l.Visible)) s.IncludeHidden = true;
                        }
                        // The measurement is saved to the .tsv at once, which is what a later
                        // remake reloads.
                        var mm = PcbBuildTool.Quiet(ctx.App, target, () => ELBELIA.Measure.Run(msw, b, rows, s, log.Add));
                        mm.Save(tsv);
                        return mm;
                    });
                }
                finally
                {
                    // The finally block makes sure the lean copy is closed, saved or not, even
                    // when measuring throws, and then the original assembly is made active again.
                    if (lean != null) ctx.OnMain(() =>
                    {
                        if (a.Bool("keep_lean_assembly"))
                        {
                            string path = Path.Combine(outDir, pcb + " lean assembly.SLDASM");
                            int err = 0, warn = 0;
                            // The save is silent, and on failure the SOLIDWORKS error code is
                            // reported instead of the path.
                            bool ok = lean.Extension.SaveAs3(path, 0, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent), null, null, ref err, ref warn);
                            result["lean_assembly"] = ok ? path : "not saved (SOLIDWORKS error " + err + ")";
                        }
                        else result["lean_assembly"] = "temporary (closed without saving)";
                        ctx.App.CloseDoc(lean.GetTitle());
                        int e1 = 0; if (doc != null) ctx.App.ActivateDoc3(doc.GetTitle(), false, 0, ref e1);
                        return null;
                    });
                }
                result["measured"] = makeLean ? "on the temporary lean assembly" : "on the assembly as it is";
            }
            // The zones combine the measurement, the settings and the IDF blocks, which provide
            // the board outline and the IDF coordinates.
            var idfBlocks = ELBELIA.Idf.Read(idf);
            var z = ELBELIA.Zones.Make(m, s, idfBlocks, log.Add);
            // A match below 0.95 only adds a warning and the files are still written. For example,
            // 0.93 shows as "93%".
            if (z.Match < 0.95) notes.Add("WARNING: the board matches the IDF outline only " + (z.Match * 100).ToString("F0", Maths.CI) + "% - is it the right IDF for this PCB?");
            string outEmn = Path.Combine(outDir, pcb + " HEIGHT MAP.emn");
            string written = z.WriteIdf(outEmn);
            string outEmp = Path.ChangeExtension(outEmn, ".emp");
            // The .emp is written after WriteIdf, so this header-only text with the current time
            // stamp is what that file holds.
            string stamp = ".HEADER\r\nLIBRARY_FILE 3.0 \"SOLIDWORKS height map\" " + DateTime.Now.ToString("yyyy/MM/dd.HH:mm:ss", Maths.CI) + " 1\r\n.END_HEADER\r\n";
            File.WriteAllText(outEmp, stamp);
            z.WriteJson(Path.Combine(outDir, pcb + " zones.json"));
            string outEmnView = Path.Combine(outDir, pcb + " HEIGHT MAP view.emn");
            string view = z.WriteViewIdf(outEmnView);
            string outCsv = Path.Combine(outDir, pcb + " layout check.csv");
            // Part number and detail are quoted, and height is written with three decimals in the
            // culture given by Maths.CI. For example, 4.5 gives "4.500".
            File.WriteAllLines(outCsv, new[] { "result,refdes,side,part,height_mm,detail" }.Concat(z.Check.Select(r => string.Format(Maths.CI, "{0},{1},{2},\"{3}\",{4:F3},\"{5}\"", r.Result, r.Ref, r.Side, r.Pn, r.H, r.Detail))));
            string outHtml = Path.Combine(outDir, pcb + " height map preview.html");
            z.WritePreview(outHtml, outEmn, written);
            result["files"] = new Dictionary<string, object> {
                ["for_xpedition"] = new[] { outEmn, Path.ChangeExtension(outEmn, ".emp") }, ["view_only"] = new[] { outEmnView, Path.ChangeExtension(outEmnView, ".emp") },
                ["preview"] = outHtml, ["layout_check"] = outCsv, ["zones"] = Path.Combine(outDir, pcb + " zones.json"), ["measurement"] = tsv };
            result["keepouts"] = written;
            result["view_only_blocks"] = view + " (for IDF viewers and reviews - NOT for importing into the layout)";
            // Rot counts quarter turns, so Rot 3 is reported as 270, and a negative Mir is
            // reported as mirrored.
            result["idf_match"] = (z.Match * 100).ToString("F1", Maths.CI) + "% (rotation " + (z.Rot * 90) + ", " + (z.Mir < 0 ? "mirrored" : "not mirrored") + "); board +n side = IDF " + z.SideName[0];
            result["features"] = z.Features.Select(f => f.Name + " (" + f.Polys.Count + ")").ToList();
            // The layout check results are tallied by result string, and up to 15 examples are
            // listed, leaving out the NO HEIGHT rows.
            result["current_layout"] = new Dictionary<string, object> { ["too_tall"] = z.Check.Count(r => r.Result == "TOO TALL"), ["too_low"] = z.Check.Count(r => r.Result == "TOO LOW"), ["no_height"] = z.Check.Count(r => r.Result == "NO HEIGHT"),
                ["first"] = z.Check.Where(r => r.Result != "NO HEIGHT").Take(15).Select(r => r.Result + " " + r.Ref + " " + r.Side + " " + r.H.ToString("F2", Maths.CI) + " mm: " + r.Detail).ToList() };
            // Repeated conflict messages are collapsed and at most ten are returned.
            var conflicts = z.Conflicts.Distinct().ToList();
            if (conflicts.Count > 0) result["conflicts"] = conflicts.Take(10).ToList();
            result["settings"] = HeightMapRun.SettingsInfo(s);
            // Log lines that start with "  read " are dropped from the reply.
            result["log"] = log.Where(l => !l.StartsWith("  read ")).ToList();
            notes.Add("Send the layout engineer only '" + Path.GetFileName(outEmn) + "' (+ .emp). Connectors through housing openings are always flagged - waived in Xpedition."); result["notes"] = notes;
            // Elapsed time is rounded to whole seconds and covers the confirmation wait as well as
            // the measurement.
            result["seconds"] = Math.Round(sw.Elapsed.TotalSeconds);
            return ToolResult.Data(result);
        }
    }
}
