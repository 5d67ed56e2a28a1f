/*
 * Reads and updates drawing revision data. Table finds the first revision table across the sheets,
 * and Current takes the revision from that table's highest-id row, then from its current-revision
 * text, then from the revision properties gathered by Properties. AddRow appends a revision row
 * and fills its cells by column title, and SetProperties rewrites unlinked revision properties
 * that still hold the old value. Models resolves the drawing's open parts and assemblies through
 * WhereUsedIndex.References. BomRevisions scans BOM features for revision columns and reports the
 * cells in rows whose model file name is in a given set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Drawing revision maintenance: the sheet REVISION TABLE and revision-scheme custom properties.
    internal static class Revise
    {
        // The drawing's primary revision table (first sheet that has one).
        public static RevisionTableAnnotation Table(DrawingDoc drw)
        {
            // A null sheet-name array becomes an empty loop, so the method returns null; sheets
            // are tried in the order GetSheetNames gives them.
            foreach (var name in (drw.GetSheetNames() as object[] ?? new object[0]).Select(Convert.ToString))
            {
                // A sheet whose lookup throws is skipped, so one failing sheet does not hide a
                // revision table on a later sheet.
                try { var rev = drw[name]?.RevisionTable; if (rev != null) return rev; }
                catch { }
            }
            return null;
        }

        // (config, name, resolved value, linked = fed by $PRP or an @ reference)
        public static List<(string Config, string Name, string Value, bool Linked)> Properties(ModelDoc2 doc)
        {
            var list = new List<(string Config, string Name, string Value, bool Linked)>();
            // The empty configuration name selects the document-level property set; drawings read
            // only that set, other documents also read every configuration.
            var configs = new List<string> { "" };
            if (doc.GetType() != (int)swDocumentTypes_e.swDocDRAWING)
                configs.AddRange((doc.GetConfigurationNames() as object[] ?? new object[0]).Select(Convert.ToString));
            foreach (var c in configs)
            {
                var p = doc.Extension.CustomPropertyManager[c];
                if (p == null) continue;
                foreach (var name in (p.GetNames() as object[] ?? new object[0]).OfType<string>()
                    .Where(RevScheme.IsRevisionName))
                {
                    // Get6 puts the raw text into raw and the evaluated text into val; the two
                    // bool outputs are not used.
                    string raw, val; bool a, b; p.Get6(name, false, out raw, out val, out a, out b);
                    // Linked is judged from the raw text alone: a raw value containing $PRP or an
                    // @ reference counts as linked, and SetProperties leaves such properties
                    // untouched.
                    list.Add((c, name, (val ?? "").Trim(), (raw ?? "").Contains("$PRP") || (raw ?? "").Contains("@")));
                }
            }
            return list;
        }

        // The drawing's current revision: the table row with the highest revision id (falling back to
        // the table's "current" letter, then to the revision properties).
        public static string Current(DrawingDoc drw)
        {
            var rev = Table(drw);
            if (rev != null)
            {
                var t = (TableAnnotation)rev;
                // revCol is the first column whose trimmed title starts with REV in any case, such
                // as Rev. or REVISION, and -1 when no title matches.
                int revCol = Enumerable.Range(0, t.ColumnCount)
                    .Where(c => (t.GetColumnTitle(c) ?? "").Trim().StartsWith("REV",
                        StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).First();
                // bestId starts at 0, so ids of 0 or less never win; for ids 3, 7, 5 on rows 1, 2,
                // 3, best ends as row 2.
                int best = -1, bestId = 0;
                for (int r = 0; r < t.RowCount; r++)
                {
                    // Rows whose id lookup throws are skipped.
                    int id; try { id = rev.GetIdForRowNumber(r); } catch { continue; }
                    if (id > bestId) { bestId = id; best = r; }
                }
                // The result is empty when there is no REV column, no row with a positive id, or a
                // blank cell, and each of these sends control to the fallbacks.
                var fromTable = revCol >= 0 && best >= 0 ? (t[best, revCol] ?? "").Trim() : "";
                if (fromTable.Length > 0) return fromTable;
                var cur = rev.CurrentRevision;
                if (!string.IsNullOrWhiteSpace(cur)) return cur.Trim();
            }
            // Last resort: the first non-empty resolved revision property, with the document level
            // ahead of configurations; null when none has a value.
            return Properties((ModelDoc2)drw).Select(p => p.Item3).FirstOrDefault(v => v.Length > 0);
        }

        // Add a revision row, filling REV / DESCRIPTION / DATE and any matching named columns. Returns
        // the titles of the columns it filled.
        public static List<string> AddRow(RevisionTableAnnotation rev, string label, string description,
            IDictionary<string, string> columns)
        {
            // AddRevision returns the new row's id, and zero or less is treated as failure.
            int id = rev.AddRevision(label);
            if (id <= 0)
                throw new ToolException("Could not add revision '" + label + "' "
                    + "(it may already exist or not follow the table's scheme).");
            var table = (TableAnnotation)rev;
            // Cells are addressed by row number, so the id is converted back.
            int row = rev.GetRowNumberForId(id);
            var filled = new List<string>();
            for (int c = 0; c < table.ColumnCount; c++)
            {
                string title = (table.GetColumnTitle(c) ?? "").Trim();
                // Order matters: a title containing DESC is claimed first, then one starting with
                // REV, so caller values under such titles are ignored; the REV cell is written
                // only if it does not already hold label.
                if (title.IndexOf("DESC", StringComparison.OrdinalIgnoreCase) >= 0)
                    { table[row, c] = description ?? ""; filled.Add(title); }
                else if (title.StartsWith("REV", StringComparison.OrdinalIgnoreCase) && table[row, c] != label)
                    { table[row, c] = label; filled.Add(title); }
                else
                {
                    string v;
                    // The lookup uses the trimmed title under the dictionary's own comparer, and a
                    // supplied value takes precedence over the date default.
                    if (columns != null && columns.TryGetValue(title, out v)) { table[row, c] = v; filled.Add(title); }
                    else if (title.IndexOf("DATE", StringComparison.OrdinalIgnoreCase) >= 0
                             && string.IsNullOrWhiteSpace(table[row, c]))
                        { table[row, c] = DateTime.Today.ToString("yyyy-MM-dd"); filled.Add(title); }
                }
            }
            // Titles come in column order, and only columns that were actually written are listed.
            return filled;
        }

        // Write the revision property (auto-detected name) on a document and all its configurations.
        public static List<string> SetProperties(ModelDoc2 doc, string from, string to)
        {
            var done = new List<string>();
            foreach (var p in Properties(doc))
            {
                if (p.Item4 || p.Item3 == to) continue;       // linked, or already correct
                // Only values equal to from, ignoring case, are changed; a null from matches only
                // empty values.
                if (!string.Equals(p.Item3, from ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                // Item1 is the configuration name, empty for the document level. An Add3 result of
                // 0 counts as success, and the entry reads as the property name, or as
                // name@configuration, for example Revision@Default.
                var mgr = doc.Extension.CustomPropertyManager[p.Item1];
                // 30 = text type, 2 = replace value.
                if (mgr.Add3(p.Item2, 30, to, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue) == 0)
                    done.Add(p.Item1.Length == 0 ? p.Item2 : p.Item2 + "@" + p.Item1);
            }
            return done;
        }

        // Parts and assemblies referenced by the drawing that are currently open.
        public static List<ModelDoc2> Models(ISldWorks app, ModelDoc2 drawing)
        {
            // Only dependencies with a .SLDPRT or .SLDASM extension, in any case, are kept;
            // documents that are not open resolve to null and are dropped.
            return WhereUsedIndex.References(app, drawing.GetPathName())
                .Where(p => { var e = Path.GetExtension(p).ToUpperInvariant(); return e == ".SLDPRT" || e == ".SLDASM"; })
                .Select(p => app.GetOpenDocumentByName(p) as ModelDoc2)
                .Where(m => m != null).ToList();
        }
    }

    // BOM table revisions: columns whose title or custom property is a revision name.
    internal static class BomRevisions
    {
        /// <summary>
        /// One revision cell: the model's file name, the trimmed column title and the trimmed text
        /// shown.
        /// </summary>
        public sealed class Hit
        {
            public string Model, Column, Shown;
        }

        // Revision cells of BOM rows that reference a changed model.
        public static List<Hit> Find(ModelDoc2 drawing, ICollection<string> changedFileNames,
            out int tables, out int tablesWithRevision)
        {
            var hits = new List<Hit>();
            tables = 0;
            tablesWithRevision = 0;
            // The feature tree is walked, and BOM tables are reached through BomFeat features.
            for (var f = drawing.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature)
            {
                if (f.GetTypeName2() != "BomFeat") continue;
                var bom = f.GetSpecificFeature2() as BomFeature;
                if (bom == null) continue;
                // One BOM feature can own several table annotations, and each one counts toward
                // tables.
                foreach (var bt in (bom.GetTableAnnotations() as object[] ?? new object[0]).OfType<BomTableAnnotation>())
                {
                    tables++;
                    var t = (TableAnnotation)bt;
                    var revCols = new List<int>();
                    for (int c = 0; c < t.ColumnCount; c++)
                    {
                        string title = (t.GetColumnTitle(c) ?? "").Trim();
                        string pattern = null;
                        // If reading the column's custom property throws, pattern stays null and
                        // only the title is tested.
                        try { pattern = bt.GetColumnCustomProperty(c); } catch { }
                        if (RevScheme.IsRevisionName(title) || RevScheme.IsRevisionName(pattern)) revCols.Add(c);
                    }
                    // Such tables count toward tables but not tablesWithRevision, and they add no
                    // hits.
                    if (revCols.Count == 0) continue;
                    tablesWithRevision++;
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        object names;
                        try { names = bt.GetModelPathNames(r, out _, out _); }
                        catch { continue; }                       // header/title rows have no model
                        // first referenced model whose file name is among the changed ones
                        var model = (names as object[] ?? new object[0]).Select(Convert.ToString)
                            .FirstOrDefault(p => !string.IsNullOrEmpty(p)
                                && changedFileNames.Contains(Path.GetFileName(p)));
                        // Matching is on file name only, so changedFileNames must hold names like
                        // Bracket.SLDPRT, compared by that collection's own equality.
                        if (model == null) continue;
                        // Each revision column of a matching row gives one hit, so a row with two
                        // revision columns gives two hits.
                        foreach (int c in revCols)
                            hits.Add(new Hit { Model = Path.GetFileName(model),
                                Column = (t.GetColumnTitle(c) ?? "").Trim(),
                                Shown = (t[r, c] ?? "").Trim() });
                    }
                }
            }
            return hits;
        }
    }
}
