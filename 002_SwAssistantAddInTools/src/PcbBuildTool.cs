/*
 * Builds a PCB part and a PCBA assembly in SOLIDWORKS from an IDF board and library file pair, as
 * the pcb_build tool. Execute first settles the board thickness, either from confirmed arguments
 * or from a bubble question, then has IdfBoard rewrite the board files and reloads them. It then
 * tries the CircuitWorks path: OpenDocumentsBlock clears open documents, CircuitWorks is enabled
 * and run, and CircuitWorksAssembly renames its output by designator. When that leaves no
 * assembly, PcbBoardBuilder makes the board and OwnAssembly places the components. SOLIDWORKS
 * calls go through ctx.OnMain, while the bubble waits and the file scans run on the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Build the PCB part and the PCBA assembly from an IDF board.  The
    /// engineer's confirmed thickness goes first: without it SydaVik asks
    /// in a bubble in SOLIDWORKS and stops, because a guessed thickness
    /// modelled silently is worse than no part.  Then the translation
    /// issues are fixed in the .emn/.emp (originals kept), and the board
    /// and components are built by CircuitWorks (SydaVik's own builders
    /// when it is not installed): boards beside the assembly, components
    /// named by designator.
    /// </summary>
    internal sealed class PcbBuildTool : SwTool
    {
        public override string Name { get { return "pcb_build"; } }
        public override string Description
        {
            get
            {
                return "Build the PCB part and the PCBA assembly from an IDF ECAD board (.emn + .emp). " +
                       "The engineer must confirm the board thickness first: pass thickness_mm with " +
                       "engineer_confirmed=true ONLY when the engineer answered it (plan question or chat); " +
                       "otherwise SydaVik asks in a bubble in SOLIDWORKS and waits. Then it fixes the " +
                       "translation issues pcb_inspect lists directly in the .emn/.emp (the confirmed " +
                       "thickness written into the .emn; originals kept as .emn.orig/.emp.orig), turns " +
                       "CircuitWorks on when it is off, builds the components and assembly with CircuitWorks " +
                       "(its board too; SydaVik builds the board when CircuitWorks makes none), names the " +
                       "components by designator and saves <name>_PCB.SLDPRT and <name>_PCBA.SLDASM. " +
                       "builder=sydavik (or no CircuitWorks) builds the components too. A big board takes " +
                       "minutes (about 3 s per new package).";
            }
        }
        /// <summary>
        /// Execute blocks for minutes, waiting on the bubble answer and the build, and the
        /// SOLIDWORKS calls inside it are made through ctx.OnMain.
        /// </summary>
        public override bool OffMainThread { get { return true; } }
        /// <summary>
        /// The build creates and saves new documents rather than editing the engineer's model, and
        /// it declares no undo record.
        /// </summary>
        public override bool RecordsUndo { get { return false; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // board_file is the only required argument. Every other argument falls back to the
                // default that Execute or Load reads for it.
                return S.Obj(new[] { "board_file" },
                  ("board_file", S.Str("The .emn (board) file, full path.")),
                  ("library_file", S.Str("The .emp (library) file (default: the one beside the board).")),
                  ("thickness_mm", S.Num("The finished board thickness the engineer confirmed.")),
                  ("engineer_confirmed", S.Bool("true only when thickness_mm is the engineer's own answer; otherwise SydaVik asks in SOLIDWORKS.")),
                  ("output_folder", S.Str("Where the PCB, PCBA and component parts go (default: a folder named after the board beside the .emn).")),
                  ("builder", S.Str("circuitworks (default; falls back to sydavik when CircuitWorks is not available) or sydavik.", "circuitworks", "sydavik")),
                  ("keepouts", S.Bool("Also model the placement keepouts as features (CircuitWorks; default false).")),
                  ("vias", S.Bool("Cut via holes into the board too (default false: mounting, pin and tooling holes only).")),
                  ("fix", S.Bool("Fix the translation issues in the .emn/.emp (default true).")),
                  ("timeout_min", S.Int("How long the build may take (default 90).")));
            }
        }

        /// <summary>
        /// Quotes are stripped from both paths, so a path pasted with surrounding quotes still
        /// resolves. A missing library_file passes null on to IdfBoard.Load, and the schema
        /// describes the default as the .emp beside the board.
        /// </summary>
        internal static IdfBoard Load(Args a)
        {
            string path = a.ReqStr("board_file").Trim('"');
            if (!System.IO.File.Exists(path))
                throw new ToolException("Board file not found: " + path);
            string lib = a.Str("library_file", null);
            if (lib != null) lib = lib.Trim('"');
            if (lib != null && !System.IO.File.Exists(lib))
                throw new ToolException("Library file not found: " + lib);
            return IdfBoard.Load(path, lib);
        }

        /// <summary>
        /// Execute uses only the first entry of this list, which must carry the question and
        /// proposed_answer keys, because both are cast straight to string.
        /// </summary>
        internal static List<Dictionary<string, object>> Questions(IdfBoard b) { return b.Questions(); }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // The clock starts before the thickness question, so the reported seconds include the
            // time spent waiting for the engineer.
            var clock = Stopwatch.StartNew();
            IdfBoard board = Load(a);
            var notes = new List<string>();

            // Gives the file's thickness in millimetres. THOU values are scaled by 0.0254, so 62
            // thou gives 1.5748 mm, and any other unit is taken as is. This value only feeds the
            // bubble choices and the notes, never the model.
            double fileT = board.Units == "THOU"
                ? board.Thickness * 0.0254 : board.Thickness;

            // The thickness the 3D model carries must be the engineer's own.
            double thickness = a.Num("thickness_mm", double.NaN);
            // A missing thickness_mm reads as NaN, which fails the > 0 test. So an absent, zero or
            // negative value asks the engineer even when engineer_confirmed is true.
            if (!a.Bool("engineer_confirmed", false) || !(thickness > 0))
            {
                Dictionary<string, object> q = Questions(board)[0];
                string proposed = (string)q["proposed_answer"]; // "0.74 mm"
                // The first choice is the first run of digits and dots in the proposed answer,
                // plus " mm". For example, '0.74 mm' stays '0.74 mm'.
                var choices = new List<string>
                {
                    Regex.Match(proposed, @"[\d.]+").Value + " mm",
                };
                // The file's own value is offered only when it is a number and not a standard
                // thickness. It is labelled so the engineer can see where it came from.
                if (!double.IsNaN(fileT) && !IdfBoard.IsStandard(fileT))
                    choices.Add(fileT.ToString("0.####") + " mm (as in the file)");
                // 1.6 mm is added unless the proposal already produced exactly that string. The
                // list holds at most three entries, so Take(4) keeps them all.
                if (!choices.Contains("1.6 mm")) choices.Add("1.6 mm");

                // The question goes in a bubble over the active document in
                // SOLIDWORKS, the engineer answers in place (no dialog, no
                // focus change), and the build starts from that answer.
                Point tip = Point.Empty;
                // The anchor is found inside OnMain: it is the centre of the active document's
                // view. The mouse position is used instead when there is no document, no centre,
                // or the lookup throws.
                ctx.OnMain(() =>
                {
                    try
                    {
                        var doc = ctx.App.ActiveDoc as ModelDoc2;
                        Point? c = doc == null ? (Point?)null : ViewMath.ViewCenter(doc);
                        tip = c.HasValue ? c.Value : Cursor();
                    }
                    catch { tip = Cursor(); }
                    return null;
                });
                RaveCursor.Hide();
                // 600 is the wait limit handed to AskBubble; TimedOut reports when it ran out. The
                // wait happens on this thread, not inside OnMain.
                AskBubble.Answer ans = AskBubble.Ask(tip,
                    (string)q["question"], choices.Take(4).ToList(), 600);
                // An unanswered bubble ends the tool with an error before any file is changed. The
                // error says whether the bubble timed out or was closed.
                if (!ans.Answered)
                    return ToolResult.Error("The engineer did not confirm the board thickness (" +
                        (ans.TimedOut ? "no answer in time" : "the question was closed") +
                        "). Ask in the chat, then call pcb_build with thickness_mm and engineer_confirmed=true.");
                // first number in the engineer's own answer
                Match m = Regex.Match(ans.Text ?? "", @"\d+(?:[.,]\d+)?");
                if (!m.Success)
                    return ToolResult.Error("The engineer answered '" + ans.Text +
                                            "' - no thickness in it. Ask again in the chat.");
                // A comma decimal is accepted: '1,6 mm' matches '1,6', becomes '1.6' and parses
                // invariantly to 1.6. Any later numbers in the answer are ignored.
                thickness = double.Parse(m.Value.Replace(',', '.'),
                    System.Globalization.CultureInfo.InvariantCulture);
                notes.Add(string.Format(
                    "Board thickness confirmed by the engineer in SOLIDWORKS: {0:0.###} mm (the file said {1:0.####} mm).",
                    thickness, fileT));
            }
            else
                notes.Add(string.Format(
                    "Board thickness {0:0.###} mm (the engineer's answer; the file said {1:0.####} mm).",
                    thickness, fileT));

            // This check covers both the confirmed argument and the bubble answer. An answer such
            // as '16' or '0.05' stops the build here, before Fix or Save touches the files.
            if (thickness < 0.1 || thickness > 10)
                return ToolResult.Error(
                    string.Format("A board thickness of {0} mm is not plausible (0.1 - 10 mm).", thickness));

            // ---- fix the translation issues in the .emn/.emp -------------
            object issues = board.Summary()["issues"];
            List<string> fixedIn = new List<string>();
            List<string> keptOrig = new List<string>();
            // The issues were read from the unfixed board just above, so issues_found describes
            // the files as they arrived.
            if (a.Bool("fix", true))
            {
                // Fix takes the confirmed thickness and returns the changes it made. Files are
                // saved only when it changed something, and Save gets true when any change starts
                // with 'library' or 'names'. keptOrig receives what Save returns.
                fixedIn = board.Fix(thickness);
                if (fixedIn.Count > 0)
                    keptOrig = board.Save(fixedIn.Any(f => f.StartsWith("library") || f.StartsWith("names")));
            }
            else
            {
                // With fix=false, only the thickness is written. SetThickness returns null when it
                // changed nothing, and then no file is saved.
                string set = board.SetThickness(thickness);
                if (set != null) { fixedIn.Add(set); keptOrig = board.Save(false); }
            }
            // The board is reloaded from disk, so everything after this point, including the
            // CircuitWorks run on BoardPath, reads the files as just saved.
            board = IdfBoard.Load(board.BoardPath, board.LibraryPath);

            // ---- output folder: named after the board, beside it ---------
            string name = System.IO.Path.GetFileNameWithoutExtension(board.BoardPath);
            // An output_folder argument is used as given. Otherwise boards\main.emn yields a
            // boards\main folder, which holds main_PCB.SLDPRT and main_PCBA.SLDASM.
            string outDir = a.Str("output_folder", null) ??
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(board.BoardPath) ?? ".", name);
            System.IO.Directory.CreateDirectory(outDir);
            string pcbPath = System.IO.Path.Combine(outDir, name + "_PCB.SLDPRT");
            string pcbaPath = System.IO.Path.Combine(outDir, name + "_PCBA.SLDASM");
            // The time limit is at least 5 minutes. The deadline only stops SydaVik's own
            // component build. The designator naming on the CircuitWorks path has its own
            // 20-minute cap.
            DateTime deadline = DateTime.UtcNow.AddMinutes(
                Math.Max(5, a.Int("timeout_min", 90)));

            // Only the known fields are filled now. The pcb, pcba, builder, problems, notes and
            // seconds fields are added as the build proceeds.
            var result = new Dictionary<string, object>
            {
                ["board_file"] = board.BoardPath,
                ["library_file"] = board.LibraryPath,
                ["thickness_mm"] = thickness,
                ["fixed_in_files"] = fixedIn,
                ["originals_kept"] = keptOrig,
                ["issues_found"] = issues,
            };

            // Any builder value other than "sydavik" tries CircuitWorks first.
            bool cwCanDo = a.Str("builder", "circuitworks") != "sydavik";
            string cwAsm = null;    // the assembly file CircuitWorks wrote
            string cwFail = null;   // why CircuitWorks could not build, if it could not
            var cwDialogs = new List<string>();

            if (cwCanDo)
            {
                // Whether CircuitWorks was loaded before this call decides whether its options are
                // prepared now and restored afterwards.
                bool installed = (bool)ctx.OnMain(() => CircuitWorks.IsLoaded(ctx.App));
                Dictionary<string, byte[]> saved = null;
                object cw = null;
                // A non-null block is the reason CircuitWorks cannot run. In that case neither
                // PrepareOptions nor Ensure is called, and cw stays null.
                string block = OpenDocumentsBlock(ctx, notes);
                if (block != null) cwFail = block;
                else
                {
                    // Options are prepared only when CircuitWorks was not loaded. saved then holds
                    // what RestoreOptions puts back; otherwise it stays null and is still passed
                    // to RestoreOptions.
                    if (!installed)
                        saved = (Dictionary<string, byte[]>)ctx.OnMain(() =>
                            CircuitWorks.PrepareOptions(ctx.App, outDir,
                                a.Bool("keepouts", false), notes));
                    // OnMain returns a single object, so a failure reason comes back as a string
                    // starting with '!'. The check below splits it off and clears cw.
                    cw = ctx.OnMain(() =>
                    {
                        string why;
                        object c = CircuitWorks.Ensure(ctx.App, notes, out why);
                        return c != null ? c : (object)("!" + why);
                    });
                    if (cw is string && ((string)cw).StartsWith("!"))
                    { cwFail = ((string)cw).Substring(1); cw = null; }
                }
                if (cw != null)
                {
                    try
                    {
                        // These are the candidate folders for the finished assembly: a
                        // circuitworks subfolder, the output folder itself, then whatever folders
                        // CircuitWorks reports. Duplicates are removed, ignoring case, before the
                        // search.
                        var dirs = new List<string> { System.IO.Path.Combine(outDir, "circuitworks"), outDir };
                        dirs.AddRange((List<string>)ctx.OnMain(() => CircuitWorks.OutputDirs(ctx.App)));
                        // The start time is set two seconds back, so an assembly stamped just
                        // before the start still counts as new.
                        DateTime before = DateTime.Now.AddSeconds(-2);

                        // The watcher collects the dialogs seen while Process runs. They are
                        // copied out under its lock before the watcher is disposed.
                        using (var dw = new DialogWatcher())
                        {
                            object ok = ctx.OnMain(() =>
                                (object)CircuitWorks.Process(ctx.App, cw, board.BoardPath,
                                    System.IO.Path.Combine(outDir, "circuitworks.log")));
                            lock (dw.Seen) cwDialogs.AddRange(dw.Seen);
                            // Anything but a boolean true counts as failure, yet the folder search
                            // below still runs. An assembly saved despite a reported failure is
                            // therefore still used.
                            if (!(ok is bool) || !(bool)ok)
                                cwFail = "CircuitWorks reported that the build failed.";
                        }

                        // The assembly it built: the newest one named after
                        // the board, written since the build started.
                        cwAsm = dirs.Distinct(StringComparer.OrdinalIgnoreCase)
                            .Where(System.IO.Directory.Exists)
                            .SelectMany(d => System.IO.Directory.GetFiles(d, "*.sldasm"))
                            .Where(f => System.IO.File.GetLastWriteTime(f) >= before
                                 && !string.Equals(f, pcbaPath, StringComparison.OrdinalIgnoreCase)
                                 && System.IO.Path.GetFileNameWithoutExtension(f)
                                        .StartsWith(name, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(System.IO.File.GetLastWriteTime)
                            .FirstOrDefault();
                        // The pcbaPath exclusion above stops a main_PCBA.SLDASM left by an earlier
                        // run, whose name also starts with the board name, from being taken as
                        // CircuitWorks' output. When nothing matches and no reason was set yet, a
                        // failure is recorded so the fallback builds.
                        if (cwAsm == null && cwFail == null)
                            cwFail = "CircuitWorks finished without saving an assembly.";
                    }
                    catch (Exception ex)
                    { cwFail = "CircuitWorks failed: " + (ex.InnerException ?? ex).Message; }
                    finally { CircuitWorks.RestoreOptions(saved); }

                    // This is the same log path given to Process. Up to 40 non-blank lines go into
                    // the result, and read errors are ignored.
                    string log2 = System.IO.Path.Combine(outDir, "circuitworks.log");
                    if (System.IO.File.Exists(log2))
                        try { result["circuitworks_log"] = System.IO.File.ReadAllLines(log2)
                                .Where(l => l.Trim().Length > 0).Take(40).ToList(); } catch { }
                }
                else CircuitWorks.RestoreOptions(saved);
                if (cwDialogs.Count > 0)
                    result["circuitworks_messages_answered"] = cwDialogs;
                // The note announces the fallback. A reported failure that still left an assembly,
                // however, goes down the CircuitWorks path below.
                if (cwFail != null)
                    notes.Add(cwFail + " SydaVik builds the components itself.");
            }

            // problems collects non-fatal findings from whichever path runs, and only the first 40
            // reach the result.
            var problems = new List<string>();
            object pcba;
            // A found assembly takes the CircuitWorks path. Otherwise PcbBoardBuilder makes the
            // board first, because OwnAssembly inserts it from pcbPath; OwnAssembly stops at the
            // deadline.
            if (cwAsm != null) pcba = ctx.OnMain(() => CircuitWorksAssembly(ctx.App, board,
                cwAsm, pcbPath, pcbaPath, thickness, a.Bool("vias", false), problems, result));
            else
            {
                result["pcb"] = ctx.OnMain(() =>
                    PcbBoardBuilder.Board(ctx.App, board, thickness, pcbPath, a.Bool("vias", false)));
                pcba = ctx.OnMain(() => OwnAssembly(ctx.App, board, pcbPath, pcbaPath,
                    System.IO.Path.Combine(outDir, "components"), thickness, problems,
                    () => DateTime.UtcNow > deadline));
            }
            result["pcba"] = pcba;

            // Toggle 18 is the same preference that WithRenaming switches off. It is read after
            // WithRenaming has put it back, so the note explains why the tree shows file names.
            if ((bool)ctx.OnMain(() => ctx.App.GetUserPreferenceToggle(18)))
                notes.Add("The components are named by designator (R2898, C1346 ...). " +
                          "SOLIDWORKS shows those names only when Tools > Options > External References " +
                          "> 'Update component names when documents are replaced' is off; it is on here, " +
                          "so the tree shows file names.");

            // The label reads built_by from result["pcb"]. CircuitWorksAssembly sets it to
            // "CircuitWorks" when it kept CircuitWorks' board; any other pcb entry gives the
            // second label.
            result["builder"] = cwAsm != null
                ? ((result["pcb"] as Dictionary<string, object>) != null &&
                   ((Dictionary<string, object>)result["pcb"]).TryGetValue("built_by", out object pb) && (string)pb == "CircuitWorks"
                        ? "CircuitWorks (board, components, assembly) + SydaVik (fixes, names)"
                        : "CircuitWorks (components, assembly) + SydaVik (board)")
                : (object)"SydaVik";
            if (problems.Count > 0)
                result["problems"] = problems.Take(40).ToList();
            result["notes"] = notes;
            result["seconds"] = Math.Round(clock.Elapsed.TotalSeconds);
            return ToolResult.Data(result);
        }

        /// <summary>
        /// Returns the mouse's screen position, which is the fallback anchor for both bubbles.
        /// </summary>
        private static System.Drawing.Point Cursor()
        {
            return System.Windows.Forms.Cursor.Position;
        }

        // CircuitWorks builds only with no document open, and must not take
        // an open document down with it: closing is the engineer's OK in a
        // bubble in the same place the thickness question appears.
        private static string OpenDocumentsBlock(ToolContext ctx, List<string> notes)
        {
            // Only visible documents count. Each one is recorded as its title and its
            // unsaved-changes flag, both read in a single OnMain call.
            var open = (List<ValueTuple<string, bool>>)ctx.OnMain(() =>
                ((object[])(ctx.App.GetDocuments() as object[] ?? new object[0])).OfType<ModelDoc2>()
                 .Where(d => d.Visible)
                 .Select(d => (d.GetTitle(), d.GetSaveFlag())).ToList());
            // A null return means CircuitWorks may run, either because nothing is open or because
            // the documents were closed. Any string returned is the reason it may not run.
            if (open.Count == 0) return null;

            var dirty = open.Where(o => o.Item2).Select(o => o.Item1).ToList();
            // Documents with unsaved changes block the build outright, without asking. The reason
            // lists at most five titles, as in '... and A, B have unsaved changes'.
            if (dirty.Count > 0)
                return "CircuitWorks builds only with no document open, and " +
                       string.Join(", ", dirty.Take(5)) +
                       (dirty.Count == 1 ? " has" : " have") +
                       " unsaved changes (SydaVik never closes those).";

            // The bubble is anchored exactly as the thickness question is: at the view centre, or
            // at the mouse position.
            Point tip = Point.Empty;
            ctx.OnMain(() =>
            {
                try
                {
                    var doc = ctx.App.ActiveDoc as ModelDoc2;
                    Point? c = doc == null ? (Point?)null : ViewMath.ViewCenter(doc);
                    tip = c.HasValue ? c.Value : Cursor();
                }
                catch { tip = Cursor(); }
                return null;
            });
            RaveCursor.Hide();
            AskBubble.Answer ans = AskBubble.Ask(tip,
                string.Format("CircuitWorks builds only with no document open. Close the {0} open document(s) (all saved)?", open.Count),
                new List<string> { "Close them", "Keep them open" }, 300);
            // Only an answer containing 'close' and not containing 'keep' counts as consent. A
            // timeout, a closed bubble or 'Keep them open' all leave the documents open.
            if (!ans.Answered || (ans.Text ?? "").IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0
                || (ans.Text ?? "").IndexOf("keep", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The open documents stay open, so CircuitWorks cannot build.";

            // Documents are closed by title, each in its own try, so one failure does not stop the
            // rest. The note still reports the full count.
            ctx.OnMain(() =>
            {
                foreach (var o in open)
                    try { ctx.App.CloseDoc(o.Item1); } catch { }
                return null;
            });
            notes.Add(string.Format("Closed {0} saved document(s) for CircuitWorks, with the engineer's OK.", open.Count));
            return null;
        }

        /// <summary>
        /// CircuitWorks wrote a finished assembly referencing its own board
        /// part.  That board is saved as the PCB (SydaVik builds and places
        /// one when there is none), every component is named by its board
        /// designator and the assembly is saved as the PCBA.
        /// </summary>
        private static object CircuitWorksAssembly(ISldWorks app, IdfBoard board, string cwAsm,
                                                   string pcbPath, string pcbaPath, double thicknessMm,
                                                   bool vias, List<string> problems,
                                                   Dictionary<string, object> result)
        {
            int err = 0, w = 0;
            // The assembly is opened silently. A null result throws with the open error code.
            ModelDoc2 doc = app.OpenDoc6(cwAsm, (int)swDocumentTypes_e.swDocASSEMBLY,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref w)
                ?? throw new ToolException(string.Format("Could not open CircuitWorks' assembly {0} (error {1}).", cwAsm, err));
            app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swUserDecision, ref err);
            AssemblyDoc asm = (AssemblyDoc)doc;
            string boardName = System.IO.Path.GetFileNameWithoutExtension(board.BoardPath);

            // The occurrence CircuitWorks placed for the board, by the name
            // it took from the board file.
            var cwBoard = Quiet(app, doc, () => ((object[])(asm.GetComponents(true) as object[] ?? new object[0])).OfType<Component2>()
                .FirstOrDefault(c => (c.GetPathName() ?? "").EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(c.GetPathName()),
                        "^" + Regex.Escape(boardName) + @"(_\d+)?$", RegexOptions.IgnoreCase)));

            // A board without its model in memory is resolved, and its file
            // opened when it still has none.
            if (cwBoard != null && cwBoard.GetModelDoc2() == null)
            {
                // Setting the component fully resolved loads a lightweight board. A failure is
                // ignored, because the next check opens the part file instead.
                try { cwBoard.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved); }
                catch { }
            }
            if (cwBoard != null && cwBoard.GetModelDoc2() == null)
            {
                // Opening the part file gives the component a model in memory. The assembly is
                // then activated again after the part opens.
                app.OpenDoc6(cwBoard.GetPathName(), (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref w);
                app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swUserDecision, ref err);
            }
            Component2 b = cwBoard; // may be null if CircuitWorks filed it differently
            ModelDoc2 bDoc = (b != null ? b.GetModelDoc2() : null) as ModelDoc2;
            string boardComp;
            if (bDoc != null)
            {
                // CircuitWorks' board part is saved under pcbPath; NameByDesignator later skips
                // the board by that path. A failed save throws with the error code.
                if (!bDoc.Extension.SaveAs3(pcbPath,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                        null, null, ref err, ref w))
                    throw new ToolException(string.Format("Could not save CircuitWorks' board as {0} (error {1}).",
                        System.IO.Path.GetFileName(pcbPath), err));
                // GetPartBox gives min x, y, z then max x, y, z. The z extent after U.Mm is
                // compared with the confirmed thickness at 0.01 mm tolerance: 1.57 against 1.6
                // becomes a problem, but the board is kept.
                object box = (bDoc as PartDoc) != null ? (bDoc as PartDoc).GetPartBox(true) : null;
                var info = new Dictionary<string, object> { ["file"] = pcbPath, ["built_by"] = "CircuitWorks" };
                if (box is double[] b2)
                {
                    double sx = U.Mm(b2[3] - b2[0]), sy = U.Mm(b2[4] - b2[1]), sz = U.Mm(b2[5] - b2[2]);
                    info["size_mm"] = string.Format("{0:0.#} x {1:0.#} x {2:0.###}", sx, sy, sz);
                    if (Math.Abs(sz - thicknessMm) > 0.01)
                        problems.Add(string.Format("CircuitWorks' board is {0:0.###} mm thick, not the confirmed {1:0.###} mm",
                            sz, thicknessMm));
                }
                result["pcb"] = info;
                boardComp = cwBoard.Name2;
            }
            else
            {
                // Not found as a known occurrence: build the board with
                // SydaVik and place it in the assembly ourselves.
                result["pcb"] = PcbBoardBuilder.Board(app, board, thicknessMm, pcbPath, vias);
                // The assembly is activated again after the board build, before InsertBoard adds
                // the new part to it.
                app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swUserDecision, ref err);
                boardComp = InsertBoard(app, doc, asm, pcbPath);
            }

            // Components: CircuitWorks' copies of the same parts, renamed by
            // designator.
            int named = WithRenaming(app, () =>
                Quiet(app, doc, () => NameByDesignator(doc, asm, board, thicknessMm, problems, pcbPath)));
            doc.ForceRebuild3(false);
            // The board is left out of the count by name: any file starting with the board name is
            // skipped, which includes the saved main_PCB part.
            int allCount = Quiet(app, doc, () => ((object[])(asm.GetComponents(true) as object[] ?? new object[0])).OfType<Component2>()
                .Count(c => !System.IO.Path.GetFileNameWithoutExtension(c.GetPathName() ?? "")
                                .StartsWith(boardName, StringComparison.OrdinalIgnoreCase)));
            // The expected count is the placements not marked UNPLACED. For example, 120 expected
            // with 117 present yields '3 placed component(s) missing'.
            int placedN = board.Placements.Count(p => p.Status != "UNPLACED");
            SaveAsmAs(doc, pcbaPath);
            return new Dictionary<string, object>
            {
                ["file"] = pcbaPath,
                ["components"] = allCount,
                ["expected_components"] = placedN,
                ["board_component"] = boardComp,
                ["named_by_designator"] = named,
                ["circuitworks_assembly"] = cwAsm,
                ["check"] = allCount == placedN ? "every placed component is in the assembly"
                            : string.Format("{0} placed component(s) missing - see problems", placedN - allCount),
            };
        }

        /// <summary>
        /// Opens the part so it is in memory, activates the assembly again, and inserts the part.
        /// Fails with an exception when SOLIDWORKS adds nothing.
        /// </summary>
        private static string InsertBoard(ISldWorks app, ModelDoc2 doc, AssemblyDoc asm, string pcbPath)
        {
            int err = 0, w = 0;
            app.OpenDoc6(pcbPath, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref w);
            app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swUserDecision, ref err);
            Component2 c = asm.AddComponent5(pcbPath, 0, "", false, "", 0, 0, 0)
                ?? throw new ToolException("SOLIDWORKS could not insert the board into the assembly.");
            MathUtility m = app.GetMathUtility();
            // The sixteen values are the identity rotation, zero translation and scale 1 in the
            // SOLIDWORKS transform layout, so the board's axes coincide with the assembly's.
            c.Transform2 = m.CreateTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 });
            doc.ClearSelection2(true);
            // FixComponent acts on the selection, so exactly the new component is selected between
            // the two clears.
            c.Select4(false, null, false);
            asm.FixComponent();
            doc.ClearSelection2(true);
            return c.Name2;
        }

        /// <summary>
        /// Saves the assembly under a new path in the current version, silently. A failed save
        /// throws with the error code.
        /// </summary>
        private static void SaveAsmAs(ModelDoc2 doc, string path)
        {
            int err = 0, w = 0;
            if (!doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null, null, ref err, ref w))
                throw new ToolException(string.Format("Could not save the PCBA {0} (error {1}).",
                    System.IO.Path.GetFileName(path), err));
        }

        /// <summary>
        /// Do the renaming with the option that updates component names
        /// from their documents off, and put it back afterwards.
        /// </summary>
        private static int WithRenaming(ISldWorks app, Func<int> rename)
        {
            int pref = 18;   // update component names when documents are replaced
            // The preference is switched off only when it was on, and switched back on in finally.
            // An exception from rename therefore does not leave the engineer's setting changed.
            // The count that rename returns is passed through.
            bool was = app.GetUserPreferenceToggle(pref);
            try
            {
                if (was) app.SetUserPreferenceToggle(pref, false);
                return rename();
            }
            finally { if (was) app.SetUserPreferenceToggle(pref, true); }
        }

        /// <summary>
        /// Run an action with the feature tree and the graphics frozen, so
        /// SOLIDWORKS does not redraw after every change.
        /// </summary>
        internal static T Quiet<T>(ISldWorks app, ModelDoc2 doc, Func<T> act)
        {
            // Each switch sits in its own try, so a missing view or a failing property does not
            // stop the action or the restore.
            FeatureManager fm = doc.FeatureManager;
            ModelView mv = doc.ActiveView as ModelView;
            bool commandWasInProgress = false;
            // CommandInProgress is set and cleared only when it was not already set. A caller
            // already inside a command keeps it on after this returns.
            try { commandWasInProgress = app.CommandInProgress; } catch { }
            try
            {
                try { fm.EnableFeatureTree = false; fm.EnableFeatureTreeWindow = false; } catch { }
                try { if (mv != null) mv.EnableGraphicsUpdate = false; } catch { }
                try { if (!commandWasInProgress) app.CommandInProgress = true; } catch { }
                return act();
            }
            finally
            {
                // All three switches are restored even when act throws, and the exception still
                // propagates.
                try { if (!commandWasInProgress) app.CommandInProgress = false; } catch { }
                try { fm.EnableFeatureTree = true; fm.EnableFeatureTreeWindow = true; } catch { }
                try { if (mv != null) mv.EnableGraphicsUpdate = true; } catch { }
            }
        }

        /// <summary>
        /// The component's feature is found by its current Name2. Success means the name reads back
        /// equal, ignoring case. No feature, or a set that throws, gives false.
        /// </summary>
        private static bool Rename(AssemblyDoc asm, Component2 c, string want)
        {
            Feature f = asm.FeatureByName(c.Name2 ?? "") as Feature;
            if (f == null) return false;
            try { f.Name = want; }
            catch { return false; }
            return string.Equals(f.Name, want, StringComparison.OrdinalIgnoreCase);
        }

        private static int NameByDesignator(ModelDoc2 doc, AssemblyDoc asm, IdfBoard board,
                                            double thicknessMm, List<string> problems, string boardPath)
        {
            // Placements are filed by 1 mm grid cell and board side, so a
            // component is matched only against the cells around it.
            double toMm = board.Units == "THOU" ? 0.0254 : 1.0;
            // Builds a cell key from whole-millimetre grid coordinates and the side. A top
            // placement at 31.34, 12.9 mm gives '31|12|1'.
            string Cell(int x, int y, bool top) { return x + "|" + y + "|" + (top ? 1 : 0); }
            var byCell = new Dictionary<string, List<IdfBoard.Placement>>();
            foreach (IdfBoard.Placement pl in board.Placements)
            {
                // Any placement whose side is not BOTTOM is filed as top, and is only matched
                // against top-side components.
                string key = Cell((int)Math.Floor(pl.X * toMm), (int)Math.Floor(pl.Y * toMm), pl.Side != "BOTTOM");
                List<IdfBoard.Placement> L;
                if (!byCell.TryGetValue(key, out L)) byCell[key] = L = new List<IdfBoard.Placement>();
                L.Add(pl);
            }
            // Placements already given to a component are skipped, so each placement names at most
            // one component.
            var used = new HashSet<IdfBoard.Placement>();
            IdfBoard.Placement Nearest(double x, double y, bool top, string file)
            {
                // Searches the 5 x 5 cells around the component's cell for the closest unused
                // placement within 1.5 mm, comparing squared distances. A same-file placement has
                // its squared distance quartered. At 2 mm, d = 4 is rejected, but quartered it
                // becomes 1 and wins.
                IdfBoard.Placement best = null; double bd = 2.25; // (1.5 mm)^2
                for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++)
                {
                    List<IdfBoard.Placement> L;
                    if (!byCell.TryGetValue(Cell((int)Math.Floor(x) + dx, (int)Math.Floor(y) + dy, top), out L)) continue;
                    foreach (IdfBoard.Placement pl in L)
                    {
                        if (used.Contains(pl)) continue;
                        double d = (pl.X * toMm - x) * (pl.X * toMm - x) + (pl.Y * toMm - y) * (pl.Y * toMm - y);
                        // a placement of the same part file counts as closer
                        if (string.Equals(PcbBoardBuilder.SafeName(pl.Package + "_" + pl.PartNumber), file,
                                StringComparison.OrdinalIgnoreCase))
                            d *= 0.25;
                        if (d < bd) { bd = d; best = pl; }
                    }
                }
                return best;
            }
            int named = 0, renameMiss = 0;
            var sw = Stopwatch.StartNew();
            foreach (Component2 c in (asm.GetComponents(true) as object[] ?? new object[0])
                                     .OfType<Component2>())
            {
                // This 20-minute cap is checked once per component and is separate from the tool's
                // deadline.
                if (sw.Elapsed > TimeSpan.FromMinutes(20))
                { problems.Add(string.Format("naming by designator stopped after 20 minutes ({0} named)", named)); break; }
                // The board is skipped by the path it was saved under, pcbPath in both callers'
                // flow.
                if (string.Equals(c.GetPathName(), boardPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Transform2 ArrayData holds nine rotation values, then the translation. t[8], the
                // z part of the component's z axis, marks top side when positive, and t[9] and
                // t[10] are its x and y.
                double[] t = c.Transform2 != null ? c.Transform2.ArrayData as double[] : null;
                if (t == null) continue;
                bool st = t[8] > 0;
                string file = System.IO.Path.GetFileNameWithoutExtension(c.GetPathName() ?? "");
                IdfBoard.Placement designator = Nearest(U.Mm(t[9]), U.Mm(t[10]), st, file);
                // A component with no placement within reach keeps the name it already has.
                if (designator == null) continue;
                used.Add(designator);
                // renameMiss stops the loop only while nothing has been renamed. Twenty-one
                // failures before the first success end it; failures after one success are
                // tolerated.
                if (Rename(asm, c, PcbBoardBuilder.SafeName(designator.RefDes)))
                    named++;
                else if (++renameMiss > 20 && named == 0)
                { problems.Add("SOLIDWORKS refused to rename the components (Tools > Options > External References: 'Update component names when documents are replaced' may be on)"); break; }
            }
            return named;
        }

        /// <summary>
        /// Build the PCBA by itself, for when CircuitWorks is not available:
        /// one part per package, instanced in batches, named by designator.
        /// </summary>
        private static object OwnAssembly(ISldWorks app, IdfBoard board, string pcbPath, string pcbaPath,
                                          string compDir, double thicknessMm, List<string> problems,
                                          Func<bool> stop)
        {
            // Returns a part file per package key; the stop test is passed on, so files may cover
            // fewer packages than the board uses.
            Dictionary<string, string> files = PcbBoardBuilder.Components(app, board, compDir, problems, stop);
            string tmpl = app.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
            // The assembly is created from the default template, so a missing or unset template
            // ends the build with an error.
            if (string.IsNullOrEmpty(tmpl) || !System.IO.File.Exists(tmpl))
                throw new ToolException("No default assembly template is set in SOLIDWORKS (Tools > Options > Default Templates).");
            ModelDoc2 doc = app.NewDocument(tmpl, 0, 0, 0) as ModelDoc2
                ?? throw new ToolException("SOLIDWORKS could not create the assembly.");
            AssemblyDoc asm = (AssemblyDoc)doc;
            // The board goes in first, fixed at the origin, because every component transform is
            // placed relative to it.
            string boardComp = InsertBoard(app, doc, asm, pcbPath);

            double toMm = board.Units == "THOU" ? 0.0254 : 1.0;
            // Only placed placements whose package key has a built file are instanced. The rest
            // are absent from the assembly but still counted in expected_components.
            List<IdfBoard.Placement> ours = board.Placements
                .Where(p => p.Status != "UNPLACED" && files.ContainsKey(IdfBoard.Key(p.Package, p.PartNumber)))
                .ToList();
            int placed = 0;
            var placedComps = new List<ValueTuple<Component2, string>>();
            // Components are added in batches of 500, so 1234 placements go in as 500, 500 and
            // 234. The stop test runs before each batch.
            const int batch = 500;
            for (int i = 0; i < ours.Count; i += batch)
            {
                if (stop()) { problems.Add("stopped at the time limit"); break; }
                var group = ours.Skip(i).Take(batch).ToList();
                // Transform's values are flattened in group order, so AddComponents3 lines them up
                // with files2 and the empty configuration names by position.
                double[] xf = group.SelectMany(p => PcbBoardBuilder.Transform(p, thicknessMm, toMm)).ToArray();
                string[] files2 = group.Select(p => files[IdfBoard.Key(p.Package, p.PartNumber)]).ToArray();
                string[] cfgs = group.Select(p => "").ToArray();
                object res = asm.AddComponents3(files2, xf, cfgs);
                object[] arr = res as object[];
                // A null result records a problem and moves on to the next batch. Otherwise
                // results are matched to placements by index, and only entries that are components
                // are counted.
                if (arr == null) { problems.Add(string.Format("AddComponents3 placed none of a batch of {0}", group.Count)); continue; }
                for (int k = 0; k < arr.Length && k < group.Count; k++)
                    if (arr[k] is Component2 c) { placed++; placedComps.Add(ValueTuple.Create(c, PcbBoardBuilder.SafeName(group[k].RefDes))); }
            }
            // Renaming runs in one pass after all batches, with the name-update preference off and
            // redraws frozen. The count is of renames that read back correctly.
            int named = WithRenaming(app, () => Quiet(app, doc, () => placedComps.Count(pc => Rename(asm, pc.Item1, pc.Item2))));
            doc.ForceRebuild3(false);
            SaveAsmAs(doc, pcbaPath);
            return new Dictionary<string, object>
            {
                ["file"] = pcbaPath,
                ["components"] = placed,
                ["expected_components"] = board.Placements.Count(p => p.Status != "UNPLACED"),
                ["packages_built"] = files.Count,
                ["named_by_designator"] = named,
                ["board_component"] = boardComp,
            };
        }
    }
}
