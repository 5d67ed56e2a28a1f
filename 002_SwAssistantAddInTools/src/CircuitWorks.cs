using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// CircuitWorks is one of the SOLIDWORKS Premium add‑ins and may not be loaded.  SydaVik uses it headlessly: it is switched
    /// on with LoadAddIn, then fetched with GetAddInObject and driven late‑bound.
    /// </summary>
    internal static class CircuitWorks
    {
        /// <summary>
        /// Fetching the loaded add-in and finding its registration both use this; a null from
        /// GetAddInObject is how every method here tells that the add-in is off.
        /// </summary>
        public const string Clsid = "{1105472B-3642-4846-BF95-5732389D226C}";

        /// <summary>where CircuitWorks lives: the registered class, else the path SOLIDWORKS derives from its own install</summary>
        public static string DllPath(ISldWorks app)
        {
            try
            {
                // The 64-bit view is opened explicitly, so the same hive is read whatever the
                // bitness of the process. Any failure here, such as a malformed CodeBase, falls
                // through to the install-relative guess.
                using (var reg = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + Clsid + "\\InprocServer32"))
                {
                    var codebase = reg?.GetValue("CodeBase") as string;
                    if (!string.IsNullOrEmpty(codebase))
                    {
                        // CodeBase holds a file URI; LocalPath turns it into a disk path, and a
                        // registration whose file is gone is ignored.
                        var uri = new Uri(codebase); var local = uri.LocalPath;
                        if (File.Exists(local)) return local;
                    }
                }
            }
            catch { }
            try
            {
                var guess = Path.Combine(app.GetExecutablePath() ?? "", "CircuitWorksFull", "cwSWAddIn.dll");
                if (File.Exists(guess)) return guess;
            }
            catch { }
            return null;
        }

        /// <summary>the CircuitWorks object, switching it on if needed; null with a reason</summary>
        public static object Ensure(ISldWorks app, List<string> notes, out string why)
        {
            why = null;
            // Asking first avoids calling LoadAddIn when the add-in already runs, and a running
            // add-in adds no note.
            var cw = app.GetAddInObject(Clsid);
            if (cw != null) return cw;
            var path = DllPath(app);
            if (path == null) { why = "CircuitWorks is not installed with this SOLIDWORKS (it comes with SOLIDWORKS Premium)."; return null; }
            // The load result only explains a failure: success is judged by whether the object can
            // be fetched afterwards.
            var err = app.LoadAddIn(path);
            cw = app.GetAddInObject(Clsid);
            if (cw != null) { notes.Add("CircuitWorks was off: SydaVik turned it on (Tools > Add-Ins > CircuitWorks, active for this session)."); return cw; }
            why = "CircuitWorks could not be turned on: LoadAddIn answered " + ((swLoadAddinError_e)err)
                + (err == 7 ? " (no CircuitWorks licence on this seat)." : ".");
            return null;
        }

        public static bool IsLoaded(ISldWorks app) => app.GetAddInObject(Clsid) != null;

        // ---------------------------------------------------------------- options

        private static string OptionsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CircuitWorks");

        /// <summary>the files CircuitWorks reads its options from: the user files, then the administrator's file named in the
        /// registry for this SOLIDWORKS version</summary>
        private static List<string> OptionFiles(ISldWorks app)
        {
            var files = new List<string> { Path.Combine(OptionsDir, "ecadopt.xml"), Path.Combine(OptionsDir, "ecadoptLocal.xml") };
            try
            {
                // Only the major revision counts: "30.1.0" gives 30, and 1992 + 30 selects the
                // "SOLIDWORKS 2022" key. A null revision is read as 30; an unparsable one skips
                // the administrator file.
                int rev = int.Parse((app.RevisionNumber() ?? "30").Split('.')[0]);
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("Software\\SolidWorks\\SOLIDWORKS {0}\\CircuitWorks", 1992 + rev)))
                {
                    var admin = key?.GetValue("AdminFileName") as string;
                    if (!string.IsNullOrEmpty(admin) && File.Exists(admin)) files.Add(admin);
                }
            }
            catch { }
            var distinct = new List<string>();
            // Removes duplicates case-insensitively while keeping the order, so the user files
            // stay ahead of the administrator's.
            foreach (var f in files) if (!distinct.Contains(f, StringComparer.OrdinalIgnoreCase)) distinct.Add(f);
            return distinct;
        }

        /// <summary>The ECAD output folders named by the option files, followed by CircuitWorks' default assembly models folder</summary>
        public static List<string> OutputDirs(ISldWorks app)
        {
            var dirs = new List<string>();
            foreach (var file in OptionFiles(app))
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    var xml = File.ReadAllText(file);
                    foreach (var tag in new[] { "AssyModelsPath", "BoardPath" })
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(xml, "<" + tag + ">([^<]*)</" + tag + ">"))
                            if (m.Groups[1].Value.Trim().Length > 0) dirs.Add(m.Groups[1].Value.Trim());
                }
                catch { }
            }
            // The default folder always comes last, whatever the option files name.
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolidWorks", "CircuitWorks", "AssemblyModels"));
            // Trailing backslashes are cut before comparing, so "C:\Out\" and "c:\out" collapse
            // into whichever was seen first.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(dirs, (d) => { return d.TrimEnd('\\'); }),
                StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Options CircuitWorks writes to its user file, keyed by file: the bytes to put back afterwards</summary>
        public static Dictionary<string, byte[]> PrepareOptions(ISldWorks app, string outDir, bool keepouts, List<string> notes)
        {
            var changed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // "D:\build" and "D:\build\" both give "D:\build\", so a redirected component path
            // reads "D:\build\components\".
            var outSlash = outDir.TrimEnd('\\') + "\\";
            var enc = new System.Text.UTF8Encoding(false);
            foreach (var file in OptionFiles(app))
            {
                if (!File.Exists(file)) continue;
                // A read-only file is never rewritten, so it never enters the returned map and
                // RestoreOptions leaves it alone.
                if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0) { notes.Add("CircuitWorks options " + file + " are read-only: left as they are."); continue; }
                var bytes = File.ReadAllBytes(file);
                var xml = enc.GetString(bytes).TrimStart('\ufeff');
                // Set only changes tags the file already holds; a tag the file lacks is not added.
                xml = Set(xml, "ShowSetupWizard", "false");
                xml = Set(xml, "PromptBoardSave", "false");
                xml = Set(xml, "PromptComponentSave", "false");
                xml = Set(xml, "ShowErrorPrompt", "false");
                xml = Set(xml, "KeepoutsAsFeatures", keepouts ? "true" : "false");
                // raising the warning thresholds keeps the warnings from interrupting the run
                foreach (var t in new[] { "NewComponentWarning", "HoleWarning", "OutlineWarning", "TraceWarning", "PadWarning", "AreaWarning", "NoteWarning" })
                    xml = Set(xml, t, "1000000");
                // keep the output folders CircuitWorks was configured with when they are writable; otherwise point them into the
                // output folder of this build
                foreach (var (tag, rel, what) in new[] {
                    ("ComponentPath", "components\\", "component library"),
                    ("BoardPath", "circuitworks\\", "board folder"),
                    ("AssyModelsPath", "circuitworks\\", "assembly folder")})
                {
                    var p = Tag(xml, tag);
                    // An empty element reads as "", which Writable rejects, so an empty path is
                    // redirected too; a missing or self-closing element is left.
                    if (p != null && !Writable(p))
                    {
                        xml = Set(xml, tag, outSlash + rel);
                        var why = "The CircuitWorks " + what + " " + p + " cannot be written here: this build uses " + outSlash + rel + ".";
                        if (!notes.Contains(why)) notes.Add(why);
                    }
                }
                // A file needing no change is neither rewritten nor listed for restoring.
                if (xml != enc.GetString(bytes).TrimStart('\ufeff'))
                {
                    // The original bytes are kept before writing; if the write fails the entry is
                    // dropped, since the file still holds them.
                    changed[file] = bytes;
                    try { File.WriteAllBytes(file, enc.GetBytes(xml)); } catch (Exception e) { notes.Add("CircuitWorks options " + file + " could not be changed: " + e.Message); changed.Remove(file); }
                }
            }
            return changed;
        }

        /// <summary>escaped, so an option value holding &amp;, &lt; or &gt; cannot break the file it is written back into</summary>
        private static string Set(string xml, string tag, string value)
        {
            // Every occurrence is replaced, whether text-only or self-closing; an element holding
            // child markup does not match and is kept.
            return System.Text.RegularExpressions.Regex.Replace(xml,
                "<" + tag + ">[^<]*</" + tag + ">|<" + tag + " />",
                "<" + tag + ">" + System.Security.SecurityElement.Escape(value) + "</" + tag + ">");
        }

        private static string Tag(string xml, string tag)
        {
            var m = System.Text.RegularExpressions.Regex.Match(xml, "<" + tag + ">([^<]*)</" + tag + ">");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>whether this identity can create the folder and write into it, probed with a file of its own</summary>
        private static bool Writable(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                System.IO.Directory.CreateDirectory(dir);
                // A random name keeps the probe from overwriting an existing file. CreateDirectory
                // runs first, so a new folder stays behind even when the probe fails.
                var probe = Path.Combine(dir, ".mc-write-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, ""); File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        public static void RestoreOptions(Dictionary<string, byte[]> saved)
        {
            if (saved == null) return;
            foreach (var kv in saved)
                try { File.WriteAllBytes(kv.Key, kv.Value); } catch { }
        }

        // ---------------------------------------------------------------- process

        /// <summary>ProcessECADFiles(swApp, boardFile, logFile, silentMode=true)</summary>
        public static bool Process(ISldWorks app, object cw, string boardFile, string logFile)
        {
            var r = cw.GetType().InvokeMember("ProcessECADFiles",
                System.Reflection.BindingFlags.InvokeMethod, null, cw, new object[] { app, boardFile, logFile, true });
            // A null result converts to false.
            return Convert.ToBoolean(r);
        }
    }
}
