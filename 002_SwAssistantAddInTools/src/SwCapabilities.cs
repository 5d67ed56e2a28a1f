/*
 * Works out which SOLIDWORKS API members the running release has beyond a fixed baseline list. Get
 * reads the revision string. For a revision not yet seen, it either reads a per-revision list from
 * a file in the settings folder or builds one: it reflects over the interop assemblies that
 * ScriptInterop.Folder locates, removes every entry found in the embedded baseline, and writes the
 * sorted result to that file. The resulting Info is held in a static field under a lock, so calls
 * for the same revision share one object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Which SOLIDWORKS API exists in the INSTALLED release: reflecting the
    /// installed interops against the 2022 baseline (sw-api-baseline-2022.txt)
    /// gives the members added since. The result is cached per revision.
    /// </summary>
    internal static class SwCapabilities
    {
        /// <summary>
        /// Revision starts empty and NewMembers starts as an empty list, so callers get usable
        /// values even when nothing was reflected; Error stays null unless building the list threw.
        /// </summary>
        public sealed class Info
        {
            public string Revision = "";
            public int Major;
            public int Year;
            public int ServicePack;
            public string InteropFolder = "";
            public List<string> NewMembers = new List<string>();
            public string Error;
        }

        /// <summary>
        /// Serializes Get, so two callers cannot build and write the same cache file at once.
        /// </summary>
        static readonly object Gate = new object();
        static Info _cached;

        public static (int Major, int Year, int ServicePack) Parse(string revision)
        {
            // Example: "30.1.0" gives major 30, year 1992 + 30 = 2022 and service pack 1. A
            // missing or non-numeric part leaves its value at 0, and a major of 0 gives year 0
            // rather than 1992.
            var p = (revision ?? "").Split('.');
            int major; int.TryParse(p.Length > 0 ? p[0] : "", out major);
            int sp; int.TryParse(p.Length > 1 ? p[1] : "", out sp);
            return (major, major > 0 ? 1992 + major : 0, sp);
        }

        /// <summary>Installed release year, for gating a call that only exists
        /// from a known release without touching the interops (safe on a 2022).</summary>
        public static int InstalledYear(ISldWorks app)
        {
            // Only an exception falls back to 2022; an unparsable revision returns year 0, because
            // Parse does not throw.
            try { return Parse(app.RevisionNumber()).Year; } catch { return 2022; }
        }

        public static Info Get(ISldWorks app)
        {
            lock (Gate)
            {
                var revision = app.RevisionNumber();
                // The cache is keyed on the revision string, so a different revision rebuilds
                // Info.
                if (_cached != null && _cached.Revision == revision) return _cached;

                var version = Parse(revision);
                var info = new Info { Revision = revision, Major = version.Major, Year = version.Year, ServicePack = version.ServicePack };
                try
                {
                    // The file name carries the revision, so each release keeps its own list, and
                    // an existing file is read instead of reflecting again.
                    var cache = Path.Combine(AssistantSettings.Dir, "sw-api-new-" + revision + ".txt");
                    info.InteropFolder = ScriptInterop.Folder(app);
                    if (File.Exists(cache))
                        info.NewMembers = File.ReadAllLines(cache).ToList();
                    else if (info.InteropFolder != null)
                    {
                        var baseline = Baseline();
                        // When no interop folder is found and no file exists, NewMembers stays
                        // empty and Error stays null.
                        info.NewMembers = Installed(info.InteropFolder)
                            .Where(m => !baseline.Contains(m)).OrderBy(m => m).ToList();
                        Directory.CreateDirectory(AssistantSettings.Dir);
                        File.WriteAllLines(cache, info.NewMembers);
                    }
                }
                catch (Exception ex) { info.Error = ex.Message; }

                // Info is cached even when Error is set, so later calls for this revision return
                // the same failure.
                return _cached = info;
            }
        }

        static HashSet<string> Baseline()
        {
            using (var resource = typeof(SwCapabilities).Assembly.GetManifestResourceStream("SwAssistant.AddIn.sw-api-baseline-2022.txt.gz"))
            using (var gzip = new GZipStream(resource, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                var set = new HashSet<string>(StringComparer.Ordinal);
                string line;
                while ((line = reader.ReadLine()) != null) set.Add(line);
                return set;
            }
        }

        /// <summary>Enum values and interface members of the installed interop
        /// assemblies, as "Type.Member"; references are resolved reflection-only by name.</summary>
        static IEnumerable<string> Installed(string folder)
        {
            // This handler resolves each referenced assembly by name in the reflection-only
            // context. The finally block detaches it again.
            ResolveEventHandler resolve = (s, e) => Assembly.ReflectionOnlyLoad(e.Name);
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolve;
            try
            {
                var set = new List<string>();
                foreach (var name in new[] { "SolidWorks.Interop.sldworks", "SolidWorks.Interop.swconst", "SolidWorks.Interop.swdimxpert" })
                {
                    var path = Path.Combine(folder, name + ".dll");
                    if (!File.Exists(path)) continue;
                    var asm = Assembly.ReflectionOnlyLoadFrom(path);
                    Type[] types;
                    try { types = asm.GetExportedTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        if (t.IsEnum) set.AddRange(t.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => t.Name + "." + f.Name));
                        else if (t.IsInterface && t.Name.StartsWith("I"))
                            set.AddRange(t.GetMembers().Select(m => t.Name + "." + Regex.Replace(m.Name, @"^(get_|set_)", "")));
                    }
                }
                return set.Distinct();
            }
            finally { AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolve; }
        }
    }
}
