/*
 * Builds a map from child file name to parent paths by asking SOLIDWORKS for the direct references
 * of each assembly and drawing under the given folders, so Parents can answer which files use a
 * given file. Build fills the map in one pass, capped at maxFiles, and records the folders
 * scanned, how many files were read and whether the cap stopped the scan. The static References is
 * also used on its own to list a document's direct dependencies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // Reverse dependency index for the folder tree. SOLIDWORKS records parent->child file references
    // only, so impact is found by reading every assembly/drawing's children and inverting the map.
    internal sealed class WhereUsedIndex
    {
        /// <summary>
        /// Keyed by child file name case-insensitively, with full parent paths as values, so
        /// same-named files in different folders share one entry.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> _parents =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Folders { get; } = new List<string>();
        public int Files { get; private set; }
        /// <summary>
        /// Set when maxFiles was reached before all candidate files were read.
        /// </summary>
        public bool Truncated { get; private set; }

        // Direct references of a document (its own path excluded); the index keys them on the file NAME.
        public static string[] References(ISldWorks app, string path)
        {
            try
            {
                // The dependency array holds pairs of entries, and only the odd-index entries, the
                // full paths, are kept.
                var deps = app.GetDocumentDependencies2(path, false, true, false) as object[];
                if (deps == null) return new string[0];
                var refs = new List<string>();
                for (int i = 1; i < deps.Length; i += 2) refs.Add(Convert.ToString(deps[i]));
                return refs.Where(p => !string.IsNullOrEmpty(p)
                    && !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            catch { return new string[0]; }
        }

        public static WhereUsedIndex Build(ISldWorks app, IEnumerable<string> folders, int maxFiles)
        {
            var idx = new WhereUsedIndex();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Folders are trimmed of trailing separators and deduplicated case-insensitively, so a
            // folder given with and without a trailing slash is scanned once.
            foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(folder)) continue;
                idx.Folders.Add(folder);
                IEnumerable<string> files;
                // The pattern also matches parts, which the extension check below drops.
                try { files = Directory.EnumerateFiles(folder, "*.sld*", SearchOption.AllDirectories); }
                catch { continue; }
                try
                {
                    foreach (var path in files)
                    {
                        var ext = Path.GetExtension(path).ToUpperInvariant();
                        if (ext != ".SLDASM" && ext != ".SLDDRW") continue;
                        // Lock files starting with ~$ are skipped, and seen stops a file reached
                        // through overlapping folders from being read twice.
                        if (Path.GetFileName(path).StartsWith("~$") || !seen.Add(path)) continue;
                        // The cap is checked before the increment, so at most maxFiles files are
                        // read; with maxFiles 0, none are read and Truncated is set at the first
                        // candidate.
                        if (idx.Files >= maxFiles) { idx.Truncated = true; break; }
                        idx.Files++;
                        foreach (var child in References(app, path))
                        {
                            var name = Path.GetFileName(child);
                            HashSet<string> set;
                            if (!idx._parents.TryGetValue(name, out set))
                                idx._parents[name] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            set.Add(path);
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }
                // Truncation also stops the scan of any remaining folders.
                if (idx.Truncated) break;
            }
            return idx;
        }

        public IEnumerable<string> Parents(string path)
        {
            HashSet<string> set;
            // Lookup is by file name, so paths sharing a name get the same parents, and an unknown
            // name yields an empty sequence.
            return _parents.TryGetValue(Path.GetFileName(path), out set) ? (IEnumerable<string>)set
                : Enumerable.Empty<string>();
        }
    }
}
