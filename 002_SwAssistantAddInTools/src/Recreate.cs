using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class Recreate
    {
        /// <summary>
        /// The field order matches MEMORYSTATUSEX, so it must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual,
                AvailExtended;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus s);

        /// <summary>
        /// Null when the machine has room to work - at least 4 GB of physical memory and
        /// 6 GB of commit free - or when the memory status cannot be read; otherwise a
        /// note asking to close other programs.
        /// </summary>
        public static string ShortOfMemory()
        {
            // GlobalMemoryStatusEx fails unless Length holds the structure size.
            MemoryStatus s = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            // A failed read never blocks the work.
            if (!GlobalMemoryStatusEx(ref s)) return null;
            // Sizes are in units of 2^30 bytes.
            double physical = s.AvailPhys / (1024.0 * 1024.0 * 1024.0);
            // AvailPage is the free commit.
            double commit = s.AvailPage / (1024.0 * 1024.0 * 1024.0);
            if (physical >= 4.0 && commit >= 6.0) return null;
            return $"the PC is short of memory ({physical:0.0} GB RAM and {commit:0.0} GB commit " +
                   "free) - close other programs and run it again";
        }

        /// <summary>
        /// The opened part to work with. An empty name means the part that is active;
        /// anything else is first looked for among the documents already open - matched
        /// on whole path or title, and on the title without its extension for a relative
        /// name - and then, for a part file that exists, opened hidden and read-only, with
        /// a close action handed back to the caller.
        /// </summary>
        public static ModelDoc2 Part(ToolContext ctx, string name, out System.Action close)
        {
            // The default close is a no-op, so callers can always invoke it.
            close = () => { };
            ModelDoc2 doc;
            if (string.IsNullOrWhiteSpace(name)) doc = ctx.Doc;
            else
            {
                // Quotes are stripped so a copied quoted path still matches.
                name = name.Trim().Trim('"');
                string stem = System.IO.Path.GetFileNameWithoutExtension(name);
                doc = (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>()
                    .FirstOrDefault(d => string.Equals(d.GetPathName(), name,
                        System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.GetTitle(), name,
                            System.StringComparison.OrdinalIgnoreCase)
                        || (!System.IO.Path.IsPathRooted(name) && string.Equals(
                            System.IO.Path.GetFileNameWithoutExtension(d.GetTitle()), stem,
                            System.StringComparison.OrdinalIgnoreCase)));
                // Only an existing .sldprt file is opened from disk.
                if (doc == null && System.IO.File.Exists(name)
                    && name.EndsWith(".sldprt", System.StringComparison.OrdinalIgnoreCase))
                {
                    int errors = 0, warnings = 0;
                    // Part windows are hidden for this open only.
                    ctx.App.DocumentVisible(false, (int)swDocumentTypes_e.swDocPART);
                    try
                    {
                        doc = ctx.App.OpenDoc6(name, (int)swDocumentTypes_e.swDocPART,
                            (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                            | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
                            "", ref errors, ref warnings);
                    }
                    finally
                    {
                        // Visibility is restored even when OpenDoc6 throws, so later parts open
                        // visibly.
                        ctx.App.DocumentVisible(true, (int)swDocumentTypes_e.swDocPART);
                    }
                    // The title is captured now, so close acts on this document even if doc
                    // changes later.
                    if (doc != null) { string title = doc.GetTitle();
                        close = () => ctx.App.CloseDoc(title); }
                }
                if (doc == null)
                    throw new ToolException("No open part '" + name + "', and no part file with that path.");
            }
            if (!(doc is PartDoc))
            {
                // This closes a document opened here. For one that was already open, close stays
                // the no-op.
                close();
                throw new ToolException("'" + doc.GetTitle() + "' is not a part.");
            }
            return doc;
        }

        /// <summary>
        /// Solid bodies of a part to work on. An empty name list takes every body; naming
        /// bodies takes those alone, in the order named.
        /// </summary>
        public static List<Body2> Solids(ModelDoc2 doc, List<string> names = null)
        {
            List<Body2> all = (((PartDoc)doc).GetBodies2(
                    (int)swBodyType_e.swSolidBody, false) as object[] ?? new object[0]).OfType<Body2>().ToList();
            // This check runs even when names are given.
            if (all.Count == 0) throw new ToolException("'" + doc.GetTitle() + "' has no solid body.");
            if (names == null || names.Count == 0) return all;
            return names.Select(n =>
            {
                // Names match without regard to case. A name given twice returns the same body
                // twice.
                Body2 b = all.FirstOrDefault(x => string.Equals(x.Name, n,
                    System.StringComparison.OrdinalIgnoreCase));
                if (b == null) throw new ToolException("'" + doc.GetTitle() + "' has no body '" +
                    n + "'. Bodies: " + string.Join(", ", all.Select(x => x.Name)));
                return b;
            }).ToList();
        }

        /// <summary>Volume of a body in cubic millimetres: getMassProperties reads metres.</summary>
        public static double VolumeMm3(Body2 b)
        {
            // Element 3 is the volume in cubic metres, and 1e9 converts it, so 1e-6 m3 becomes
            // 1000 mm3. When nothing comes back, the volume is 0.
            var m = U.Arr(b.GetMassProperties(1)); return (m ?? new double[12])[3] * 1e9;
        }
    }
}
