/*
 * Works out which of the model's feature dimensions a drawing already shows, sums up its GD&T
 * annotations, and lists the drawing templates and sheet formats found on disk. For a drawing,
 * ModelOf finds the model behind its views, Features reads each feature's dimensions, Cover marks
 * them against the drawing's dimension annotations and sets each feature's status, and FeatureRow
 * turns a feature into a plain dictionary. Features keeps a single static cache entry and hands
 * out copies, so Cover's changes never reach the cache. GdtState reads the same annotation list on
 * its own. FindDrawingTemplatesTool reads the folder settings, scans them for .drwdot and .slddrt
 * files and lists company files before stock ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>The manufacturing definition of the model - every feature with the
    /// dimensions that locate it - set against what the drawing already defines. A
    /// manufacturing drawing must address ALL features; this makes it checkable.</summary>
    internal static class Definition
    {
        /// <summary>One defining dimension of a feature and whether the drawing covers it.</summary>
        public sealed class Dim
        {
            public string Name;      // D1@Sketch2
            public string Kind;      // diameter / linear / angular / ...
            public double Value;     // mm / deg
            public bool Covered;
            public string CoveredBy; // "d3 (Top)"
        }

        public sealed class Feat
        {
            public string Name;
            public string Type;
            public bool Hole;        // a hole/pattern - the drawing must show its diameter and location
            public string Status;    // covered / partial / missing / no_own_dimensions
            public List<Dim> Dims = new List<Dim>();
        }

        /// <summary>The part or assembly the drawing's views are showing.</summary>
        public static ModelDoc2 ModelOf(DrawingDoc drw)
        {
            // Searches Dwg.Views first. Dwg.AllViews is searched only when no view there has a
            // referenced document.
            var m = Dwg.Views(drw).Select(v => v.ReferencedDocument).FirstOrDefault(mm => mm != null)
                 ?? Dwg.AllViews(drw).Select(v => v.ReferencedDocument).FirstOrDefault(mm => mm != null);
            return m ?? throw new ToolException("The drawing has no views with a loaded model.");
        }

        /// <summary>
        /// A single cache entry for the whole process. A different document, a new update stamp, a
        /// changed feature count or another active configuration gives a new key, and the model is
        /// read again.
        /// </summary>
        private static string _cacheKey;   // path|title|stamp|feature count|config
        private static List<Feat> _cache;

        /// <summary>The model's features with their defining dimensions. Cached per
        /// document.</summary>
        public static List<Feat> Features(ModelDoc2 model)
        {
            string key = null;
            // If any getter throws, key stays null. The model is then read fresh and nothing is
            // cached.
            try
            {
                key = string.Join("|", model.GetPathName(), model.GetTitle(), model.GetUpdateStamp(),
                    model.FeatureManager.GetFeatureCount(true), model.ConfigurationManager?.ActiveConfiguration?.Name);
            }
            catch { }
            // The caller gets a copy because Cover writes Covered, CoveredBy and Status in place.
            // Handing out the cached list would carry one drawing's coverage into the next call.
            if (key != null && key == _cacheKey && _cache != null) return Copy(_cache);
            var list = Read(model);
            if (key != null) { _cacheKey = key; _cache = Copy(list); }
            return list;
        }

        /// <summary>
        /// Copies Name, Type, Status and Hole, plus each dimension's Name, Kind and Value. Covered
        /// and CoveredBy start at false and null, so Cover must run before they mean anything.
        /// </summary>
        private static List<Feat> Copy(List<Feat> feats)
        {
            return feats.Select(f => new Feat
            {
                Name = f.Name, Type = f.Type, Status = f.Status, Hole = f.Hole,
                Dims = f.Dims.Select(d => new Dim { Name = d.Name, Kind = d.Kind, Value = d.Value }).ToList(),
            }).ToList();
        }

        /// <summary>
        /// Skips system features, sketches, reference planes and axes, mate groups and suppressed
        /// features. Every other top-level feature becomes one Feat, even if it has no dimensions.
        /// </summary>
        private static List<Feat> Read(ModelDoc2 model)
        {
            var list = new List<Feat>();
            foreach (Feature top in Tree.TopLevel(model))
            {
                string t = top.GetTypeName2();
                if (Tree.SystemTypes.Contains(t) || t == "ProfileFeature" || t == "RefPlane"
                    || t == "RefAxis" || t == "MateGroup" || top.IsSuppressed()) continue;
                var f = new Feat { Name = top.Name, Type = t };
                // Dimensions are deduplicated by full name across the feature and its
                // sub-features, so a dimension reachable from both is listed once.
                var seen = new System.Collections.Generic.HashSet<string>();
                // A baseless hole has no sketch of its own - its diameter and depth are
                // the wizard's dimension pages, and line dimensions may live on the
                // SubFeature instead. Either way the top-level feature is the one whose
                // name the drawing says, so its dimensions are collected too.
                foreach (Feature owner in new[] { top }.Concat(Tree.SubFeatures(top)))
                    for (object dobj = owner.GetFirstDisplayDimension(); dobj is DisplayDimension dd;
                         dobj = owner.GetNextDisplayDimension(dobj))
                    {
                        // Only the first dimension of each display dimension is read. Null ones
                        // are skipped.
                        var dim = dd.GetDimension2(0);
                        if (dim == null || !seen.Add(dim.FullName)) continue;
                        // Kind comes from the enum name. For example swAngularDimension loses "sw"
                        // and "Dimension" and becomes "angular". A type value with no enum name
                        // stays as its digits.
                        bool ang = dd.GetType() == (int)swDimensionType_e.swAngularDimension;
                        f.Dims.Add(new Dim
                        {
                            Name = dim.FullName,
                            Kind = ((swDimensionType_e)dd.GetType()).ToString().Replace("sw", "")
                                .Replace("Dimension", "").ToLowerInvariant(),
                            Value = ang ? U.Deg(dim.SystemValue) : U.Mm(dim.SystemValue),
                        });
                    }
                // A feature counts as a hole by its type, and a cut carrying a ⌀
                // dimension is one as well (its sketch diameter IS the hole's size).
                f.Hole = HoleTypes.Contains(t)
                    || ((t == "Cut" || t == "ICE" || t == "RevCut")
                        && f.Dims.Any(x => x.Kind == "diameter" || x.Kind == "radial"));
                // Status stays unset here and is filled in later by Cover.
                list.Add(f);
            }
            return list;
        }

        /// <summary>
        /// The comparison ignores case. Every pattern type counts as a hole, whatever it patterns.
        /// </summary>
        private static readonly HashSet<string> HoleTypes = new HashSet<string>(
            new[] { "HoleWzd", "AdvHoleWzd", "SimpleHole", "CirPattern", "LPattern",
                    "SketchPattern", "CurvePattern", "TablePattern" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Marks each dimension covered by a drawing annotation's defining
        /// dimension, and rolls the features up.</summary>
        public static void Cover(List<Feat> feats, List<Layout.Ann> anns)
        {
            // Only visible, attached dimension annotations that carry a dimension object can cover
            // anything. Notes and other annotation kinds never do.
            var own = anns.Where(a => a.Kind == "dimension" && !a.Hidden && !a.Dangling
                && a.Dim != null).ToList();
            foreach (var f in feats)
            {
                foreach (var d in f.Dims)
                {
                    // Both fields are reset first, so calling Cover again on the same list leaves
                    // no stale coverage.
                    d.Covered = false;
                    d.CoveredBy = null;
                    // Matches on the dimension's full name, ignoring case. When several
                    // annotations repeat one dimension, the first one found is recorded.
                    var hit = own.FirstOrDefault(a =>
                        string.Equals(a.Dim.FullName, d.Name, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) { d.Covered = true; d.CoveredBy = hit.Name + " (" + hit.View + ")"; }
                }
                // Example: three dimensions with two covered give "partial". Zero dimensions give
                // "no_own_dimensions", whatever the drawing shows.
                f.Status = f.Dims.Count == 0 ? "no_own_dimensions"
                    : f.Dims.All(d => d.Covered) ? "covered"
                    : f.Dims.Any(d => d.Covered) ? "partial" : "missing";
            }
        }

        /// <summary>GD&T state of the drawing: datums, feature control frames and
        /// whether position frames reference datums.</summary>
        public sealed class Gdt
        {
            public List<string> Datums = new List<string>();
            public List<string> Frames = new List<string>();
            /// <summary>
            /// Counts frames that were recognised as true-position frames.
            /// </summary>
            public int PositionFrames;
            /// <summary>
            /// Counts frames with no datum reference, leaving out frames whose symbol matches the
            /// form patterns tested in GdtState.
            /// </summary>
            public int FramesWithoutDatums;
            /// <summary>
            /// Counts dimensions whose tolerance type is basic.
            /// </summary>
            public int BasicDimensions;
            /// <summary>Datums the frames actually reference.</summary>
            public HashSet<string> ReferencedDatums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hidden annotations are skipped. Dangling ones are not filtered out here, unlike in
        /// Cover.
        /// </summary>
        public static Gdt GdtState(List<Layout.Ann> anns)
        {
            var g = new Gdt();
            foreach (var a in anns.Where(x => !x.Hidden))
            {
                var spec = a.A.GetSpecificAnnotation();
                if (spec is DatumTag tag) g.Datums.Add(tag.GetLabel());
                else if (spec is Gtol gtol)
                {
                    short fc = gtol.GetFrameCount();
                    // Runs at least once, even when the frame count is zero or negative, so a
                    // frame whose count reads 0 is still inspected.
                    for (short i = 1; i <= Math.Max((short)1, fc); i++)
                    {
                        var syms = new System.Collections.Generic.List<string>();
                        // Symbols from both getters are merged. SafeArr turns a failing getter
                        // into no entries, so one failure does not lose the other's symbols.
                        syms.AddRange(SafeArr(() => gtol.GetFrameSymbols(i)));
                        syms.AddRange(SafeArr(() => gtol.GetFrameSymbols3(i)));
                        // A frame is a position frame if any symbol equals "23" or contains
                        // "POSI".
                        bool pos = syms.Any(x => x == "23" || x.IndexOf("POSI", StringComparison.OrdinalIgnoreCase) >= 0);
                        // Otherwise the first symbol that is neither empty nor "0" is used. If
                        // there is none, the symbol is empty.
                        string sym = pos ? "POSITION" : syms.FirstOrDefault(x => x.Length > 0 && x != "0") ?? "";
                        // Null entries become empty strings. A result that is not an object array
                        // gives no values.
                        var vals = (gtol.GetFrameValues(i) as object[])?.Select(o => o?.ToString() ?? "").ToArray() ?? new string[0];
                        // A frame with neither a symbol nor any values is treated as empty and is
                        // not counted.
                        if (sym.Length == 0 && vals.Length == 0) continue;
                        // Values from index 2 onward are read as datum references: angle-bracket
                        // tags are stripped and blanks dropped. For example "<x>A " becomes "A".
                        var refs = vals.Skip(2).Select(v => Regex.Replace(v, "<[^>]+>", "").Trim()).Where(v => v.Length > 0).ToList();
                        foreach (var r in refs) g.ReferencedDatums.Add(r);
                        if (pos) g.PositionFrames++;
                        // Frames matching FLAT, STRAIGHT, CIRC or CYL are exempt from the count of
                        // frames without datums.
                        if (refs.Count == 0 && !Regex.IsMatch(sym, "FLAT|STRAIGHT|CIRC|CYL", RegexOptions.IgnoreCase))
                            g.FramesWithoutDatums++;
                        // Example: symbol "<IGTOL-FLAT>", first value "0.05" and no references
                        // give the row "FLAT 0.05 | ".
                        g.Frames.Add(Regex.Replace(sym, "<IGTOL-|>", "") + " " + (vals.Length > 0 ? vals[0] : "")
                            + " | " + string.Join(" | ", refs));
                    }
                }
                else if (a.Dim != null)
                {
                    // Any failure reading the tolerance is ignored, and the dimension is just not
                    // counted.
                    try { if (a.Dim.Tolerance.Type == (int)swTolType_e.swTolBASIC) g.BasicDimensions++; }
                    catch { }
                }
            }
            return g;
        }

        /// <summary>
        /// Turns object, int or short arrays into strings using the invariant culture. Any other
        /// result, null, or an exception gives an empty sequence.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> SafeArr(Func<object> get)
        {
            try
            {
                var o = get();
                if (o is object[] a) return a.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                if (o is int[] b) return b.Select(x => x.ToString(CultureInfo.InvariantCulture));
                if (o is short[] c) return c.Select(x => x.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
            return Enumerable.Empty<string>();
        }

        /// <summary>A feature row for the checklist.</summary>
        public static object FeatureRow(Feat f)
        {
            // The keys here are the field names callers see in the checklist output. "by" is null
            // for a dimension that is not covered.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "feature", f.Name },
                { "type", f.Type },
                { "status", f.Status },
                { "hole_or_pattern", f.Hole },
                { "dimensions", f.Dims.Select(d => new System.Collections.Generic.Dictionary<string, object>
                    { { "name", d.Name }, { "kind", d.Kind }, { "value", d.Value }, { "covered", d.Covered }, { "by", d.CoveredBy } }).ToList() },
            };
        }
    }

    /// <summary>Find what the drawing template provides: the default template, the
    /// sheet formats installed on the machine, and the company's own templates from
    /// the known locations (SOLIDWORKS file locations + the default drawing template's
    /// folder + extra paths passed in). A drawing starts from these, not from scratch.</summary>
    internal sealed class FindDrawingTemplatesTool : ReadTool
    {
        public sealed override string Name { get { return "find_drawing_templates"; } }

        public sealed override string Description
        {
            get
            {
                return "Find the drawing templates (.drwdot) and sheet formats (.slddrt) available on this machine - "
                    + "from the SOLIDWORKS file locations, the default drawing template and any extra folders "
                    + "(e.g. the company's PDM template folder) - and flag which are the company's own (not "
                    + "SOLIDWORKS stock). Before a new drawing: propose the matching company template/sheet format "
                    + "to the engineer and use it only after they confirm.";
            }
        }

        public sealed override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.P("extra_folders", S.Arr(S.Str("Folder"), "More folders to search, e.g. a template folder in the vault or project.")));
            }
        }

        /// <summary>
        /// Reads the folder settings, builds the list of directories to search, then scans it
        /// twice: once for templates and once for sheet formats.
        /// </summary>
        public sealed override ToolResult Execute(ToolContext ctx, Args a)
        {
            var app = ctx.App;
            // An unreadable or null preference becomes "", so the Split and IsNullOrWhiteSpace
            // checks below never see null.
            string Pref(swUserPreferenceStringValue_e p)
            {
                try { return app.GetUserPreferenceStringValue((int)p) ?? ""; }
                catch { return ""; }
            }
            // A path counts as stock if it contains a SOLIDWORKS Corp folder, or matches the
            // ProgramData templates or lang folder of a four-digit SOLIDWORKS version. Everything
            // else is reported as company-made.
            bool stock(string p)
            {
                return p.IndexOf(@"\SOLIDWORKS Corp\", StringComparison.OrdinalIgnoreCase) >= 0
                    || System.Text.RegularExpressions.Regex.IsMatch(p, @"\\ProgramData\\SOLIDWORKS\\SOLIDWORKS \d{4}\\(templates|lang)\\",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            // Both settings can hold several folders separated by ';'.
            var tplFolders = Pref(swUserPreferenceStringValue_e.swFileLocationsDocumentTemplates).Split(';');
            var sheetFolders = Pref(swUserPreferenceStringValue_e.swFileLocationsSheetFormat).Split(';');
            string defaultTemp = Pref(swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            var extras = a.StrList("extra_folders");
            // Blank entries are dropped, the rest trimmed and deduplicated ignoring case, and only
            // folders that exist are kept. The default template's own folder is searched as well.
            var dirs = tplFolders.Concat(sheetFolders).Concat(extras).Concat(new[] { string.IsNullOrWhiteSpace(defaultTemp) ? "" : System.IO.Path.GetDirectoryName(defaultTemp) })
                .Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(System.IO.Directory.Exists).ToList();

            // Searches each folder recursively and takes at most 300 files per folder. Folders
            // that fail to enumerate are skipped.
            System.Collections.Generic.List<object> Scan(string pattern)
            {
                // Files found twice through overlapping folders appear once. Company files sort
                // first, because false orders before true, then by file name, and only the first
                // 150 are kept.
                return dirs.SelectMany(d =>
                {
                    try { return System.IO.Directory.EnumerateFiles(d, pattern, System.IO.SearchOption.AllDirectories).Take(300).ToList(); }
                    catch { return Enumerable.Empty<string>(); }
                }).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(p => new { p, stock = stock(p) }).OrderBy(x => x.stock).ThenBy(x => System.IO.Path.GetFileName(x.p)).Take(150)
                    .Select(x => (object)new System.Collections.Generic.Dictionary<string, object>
                    { { "path", x.p }, { "name", System.IO.Path.GetFileNameWithoutExtension(x.p) }, { "company", !x.stock },
                      { "modified", System.IO.File.GetLastWriteTime(x.p).ToString("yyyy-MM-dd") } }).ToList();
            }
            var temps = Scan("*.drwdot");
            var sheets = Scan("*.slddrt");
            // The company counts cover only the 150 listed entries, not every file found.
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object>
            {
                { "default_drawing_template", defaultTemp },
                { "searched_folders", dirs },
                { "company_templates", temps.Count(t => (bool)((System.Collections.Generic.Dictionary<string, object>)t)["company"]) },
                { "company_sheet_formats", sheets.Count(t => (bool)((System.Collections.Generic.Dictionary<string, object>)t)["company"]) },
                { "templates", temps },
                { "sheet_formats", sheets },
                { "next", "Match against the company conventions (title block fields, sheet sizes). Propose the "
                    + "template + sheet format as plan parameters (basis 'measured', with the path) and let the "
                    + "engineer confirm; once confirmed, record them in the company conventions (save_company_conventions, "
                    + "section Drawing standards) so the question is not asked again. If none are company-made, ask "
                    + "the engineer where they are." },
            });
        }
    }
}
