using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Checks and adjusts the notes of a drawing's title block: fields that
    /// run into each other, text heights between sheets, blank linked
    /// properties and empty general tolerance lines.
    /// </summary>
    internal static class TitleBlock
    {
        /// <summary>
        /// Lengths here are in metres, as the SOLIDWORKS API reports them, so MinTextSize is 2.5
        /// mm.
        /// </summary>
        private const int SheetOrPageText = 2;
        private const int AnnotationHidden = 3;
        private const double MinTextSize = 0.0025;
        private const double OverlapSlack = -0.0003;
        private const int PreviewWidth = 30;

        /// <summary>
        /// The visible, non-empty title block notes of the active sheet, each
        /// with the rectangle its extent covers.
        /// </summary>
        private static List<Item> Notes(SolidWorks.Interop.sldworks.DrawingDoc drw)
        {
            var found = new List<Item>();
            // A drawing's first view is the sheet itself, which holds the title block notes.
            var view = drw.GetFirstView() as SolidWorks.Interop.sldworks.View;
            if (view == null) return found;
            foreach (var o in view.GetAnnotations() as object[] ?? new object[0])
            {
                var a = o as SolidWorks.Interop.sldworks.Annotation;
                if (a == null) continue;
                try { if (a.OwnerType != SheetOrPageText) continue; }
                catch { continue; }
                // When visibility cannot be read, the note is kept.
                try { if (a.Visible == AnnotationHidden) continue; }
                catch { /* visibility is not reported on every build */ }
                var n = a.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note;
                if (n == null) continue;
                var text = n.GetText() ?? "";
                if (text.Trim().Length == 0) continue;
                // The extent holds two corner points of three values each; the box keeps only x
                // and y as min x, min y, max x, max y, whatever the corner order.
                double[] e = U.Arr(n.GetExtent());
                if (e == null || e.Length < 6) continue;
                bool linked = false;
                try { linked = (n.PropertyLinkedText ?? "").IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) >= 0; }
                catch { /* not every note is linked */ }
                // Line breaks become spaces so the previews stay on one line.
                found.Add(new Item { A = a, N = n, Text = text.Replace("\r", " ").Replace("\n", " "), Linked = linked,
                    Box = new[] { Math.Min(e[0], e[3]), Math.Min(e[1], e[4]), Math.Max(e[0], e[3]), Math.Max(e[1], e[4]) } });
            }
            return found;
        }

        /// <summary>Every pair of notes whose rectangles overlap.</summary>
        private static List<(Item First, Item Second)> Pairs(List<Item> notes)
        {
            var pairs = new List<(Item First, Item Second)>();
            for (int i = 0; i < notes.Count; i++)
                for (int j = i + 1; j < notes.Count; j++)
                    if (Layout.Overlap(notes[i].Box, notes[j].Box, OverlapSlack))
                        pairs.Add((notes[i], notes[j]));
            return pairs;
        }

        private static string Short(string s)
        {
            // Texts longer than 30 characters keep the first 30 and get an ellipsis.
            return s.Length <= PreviewWidth ? s : s.Substring(0, PreviewWidth) + "…";
        }

        /// <summary>
        /// Copies the character height of every title block note on one sheet
        /// onto the note at the same place on another sheet, so the block
        /// reads the same on both.
        /// </summary>
        public static List<string> CopyHeights(SolidWorks.Interop.sldworks.DrawingDoc drw, string fromSheet, string toSheet)
        {
            // Notes are matched by where they sit on the sheet; one that moved
            // is left alone rather than guessed at.
            string Key(Item x)
            {
                double[] at = U.Arr(x.A.GetPosition());
                // Positions are rounded to whole millimetres, so 0.1234 m becomes 123. Two notes
                // that round to the same key leave the last height read.
                return at == null ? null : $"{Math.Round(at[0] * 1000)}|{Math.Round(at[1] * 1000)}";
            }

            var done = new List<string>();
            // The current sheet is put back in the finally, whichever sheet activation fails.
            string restore = ((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet())?.GetName();
            try
            {
                drw.ActivateSheet(fromSheet);
                var wanted = new Dictionary<string, double>();
                foreach (var base1 in Notes(drw))
                    try
                    {
                        var key = Key(base1);
                        if (key == null) continue;
                        var f = base1.A.GetTextFormat(0) as SolidWorks.Interop.sldworks.TextFormat;
                        if (f != null) wanted[key] = f.CharHeight;
                    }
                    catch { /* stays on the sheet's own size */ }

                drw.ActivateSheet(toSheet);
                // Notes are collected before the format is opened for editing.
                var there = Notes(drw);
                drw.EditTemplate();
                try
                {
                    foreach (var t in there)
                        try
                        {
                            var key = Key(t);
                            double height;
                            if (key == null || !wanted.TryGetValue(key, out height)) continue;
                            var f = t.A.GetTextFormat(0) as SolidWorks.Interop.sldworks.TextFormat;
                            // Heights within 1e-5 m, a hundredth of a millimetre, count as equal
                            // and are not rewritten.
                            if (f == null || Math.Abs(f.CharHeight - height) < 1e-5) continue;
                            double had = f.CharHeight;
                            f.CharHeight = height;
                            if (t.A.SetTextFormat(0, false, f))
                                done.Add($"{toSheet}: title block '{Short(t.Text)}' {U.Mm(had):0.#} -> {U.Mm(height):0.#} mm as on {fromSheet}");
                        }
                        catch { /* a note that will not take the height keeps its own */ }
                }
                finally { drw.EditSheet(); }
                ((SolidWorks.Interop.sldworks.ModelDoc2)drw).GraphicsRedraw2();
            }
            catch { /* a sheet that cannot be activated is left alone */ }
            finally
            {
                try { if (restore != null) drw.ActivateSheet(restore); }
                catch { /* best effort */ }
            }
            return done;
        }

        /// <summary>
        /// Shrinks title block notes that run into each other, a step at a
        /// time, until no pair overlaps or nothing more can be shrunk.
        /// </summary>
        public static List<string> Fit(SolidWorks.Interop.sldworks.DrawingDoc drw)
        {
            var mdoc = (SolidWorks.Interop.sldworks.ModelDoc2)drw;
            var restored = new Dictionary<string, double>();
            var applied = new Dictionary<string, (string Text, double Height)>();
            // Of each pair, the linked note is shrunk when only one of them is
            // linked, otherwise the taller one, or the first on a tie.
            for (int guard = 0; guard < 8; guard++)
            {
                var pairs = Pairs(Notes(drw));
                if (pairs.Count == 0) break;
                // A note that appears in several pairs is shrunk once per round; grouping by
                // annotation name keeps the first choice.
                var to = pairs.Select(p => p.First.Linked != p.Second.Linked ? (p.First.Linked ? p.First : p.Second)
                        : (Height(p.First) >= Height(p.Second) ? p.First : p.Second))
                    .GroupBy(x => x.A.GetName()).Select(g => g.First()).ToList();
                bool moved = false;
                // Title block notes belong to the sheet format, which takes changes only while
                // open for editing; the finally returns to the sheet even when a change throws.
                drw.EditTemplate();
                try
                {
                    foreach (var t in to)
                    {
                        var f = t.A.GetTextFormat(0) as SolidWorks.Interop.sldworks.TextFormat;
                        // A note already at the minimum is skipped; when every chosen note is
                        // skipped, nothing moves and the loop stops.
                        if (f == null || f.CharHeight <= MinTextSize) continue;
                        // Only the height before the first round is kept, so the report shows
                        // original to final height.
                        if (!restored.ContainsKey(t.A.GetName())) restored[t.A.GetName()] = f.CharHeight;
                        f.CharHeight = Math.Max(MinTextSize, f.CharHeight * 0.85);
                        if (t.A.SetTextFormat(0, false, f))
                        {
                            moved = true;
                            applied[t.A.GetName()] = (t.Text, f.CharHeight);
                        }
                    }
                }
                finally { drw.EditSheet(); }
                mdoc.GraphicsRedraw2();
                if (!moved) break;
            }
            // Every key in applied also has an entry in restored, because the height is recorded
            // before it is set.
            return applied.Select(kv => $"title block '{Short(kv.Value.Text)}' text {U.Mm(restored[kv.Key]):0.#} -> {U.Mm(kv.Value.Height):0.#} mm so it fits its field").ToList();
        }

        private static double Height(Item x)
        {
            try { return (x.A.GetTextFormat(0) as SolidWorks.Interop.sldworks.TextFormat)?.CharHeight ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Custom properties the title block prints without a value, each with
        /// whether it is read from the model or from the drawing. A model
        /// property is read from the active configuration when it defines it.
        /// </summary>
        public static List<(string Name, bool IsModel)> BlankFields(SolidWorks.Interop.sldworks.DrawingDoc drw)
        {
            var found = new List<(string Name, bool IsModel)>();
            var view = drw.GetFirstView() as SolidWorks.Interop.sldworks.View;
            if (view == null) return found;
            SolidWorks.Interop.sldworks.ModelDoc2 model = null;
            try
            {
                // The model is the document of the first view that references one; it stays null
                // when none does.
                model = Dwg.Views(drw).Select(v => v.ReferencedDocument).FirstOrDefault(m => m != null);
            }
            catch { /* a drawing without a model view, or an unloaded reference */ }

            foreach (var o in view.GetAnnotations() as object[] ?? new object[0])
            {
                var a = o as SolidWorks.Interop.sldworks.Annotation;
                if (a == null) continue;
                try { if (a.OwnerType != SheetOrPageText) continue; }
                catch { continue; }
                var n = a.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note;
                if (n == null) continue;
                string link = "";
                try { link = n.PropertyLinkedText ?? ""; } catch { }
                if (link.IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A $PRPSHEET link reads the model shown on the sheet and a plain $PRP link reads
                // the drawing, so a non-empty group 1 marks a model property.
                foreach (Match m in Regex.Matches(link, "\\$PRP(SHEET)?:\"([^\"]+)\"", RegexOptions.IgnoreCase))
                {
                    string name = m.Groups[2].Value;
                    // Properties whose names start with SW- are never reported as blank.
                    if (name.StartsWith("SW-", StringComparison.OrdinalIgnoreCase)) continue;
                    bool isModel = m.Groups[1].Value.Length > 0;
                    var owner = isModel ? model : (SolidWorks.Interop.sldworks.ModelDoc2)drw;
                    string sheetValue = "";
                    try { owner?.Extension[""].Get6(name, false, out _, out sheetValue, out _, out _); }
                    catch { }
                    if (isModel && owner != null)
                        try
                        {
                            var cpm = owner.ConfigurationManager.ActiveConfiguration?.CustomPropertyManager;
                            if (cpm != null)
                            {
                                // When the active configuration defines the name, its value
                                // replaces the file-level one, even if it is empty.
                                if (cpm.GetNames() is object[] names && names.OfType<string>().Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    cpm.Get6(name, false, out _, out string v, out _, out _);
                                    sheetValue = v;
                                }
                            }
                        }
                        catch { }
                    if (string.IsNullOrWhiteSpace(sheetValue) && owner != null)
                    {
                        // A drawing property the same note also reads from the
                        // model counts as filled when the model has a value.
                        if (!isModel && link.IndexOf("$PRPSHEET:\"" + name + "\"", StringComparison.OrdinalIgnoreCase) >= 0
                            && !string.IsNullOrWhiteSpace(Value(model, name, true))) continue;
                        // Each name is reported once per source, compared without regard to case,
                        // however many notes print it.
                        if (!found.Any(x => x.IsModel == isModel && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) found.Add((name, isModel));
                    }
                }
            }
            return found;
        }

        /// <summary>One property's value, reading the active configuration's
        /// definition first if asked and falling back to the file-level
        /// property when that is missing or empty.</summary>
        internal static string Value(SolidWorks.Interop.sldworks.ModelDoc2 owner, string name, bool configurationFirst)
        {
            // A missing owner reads as empty, so its properties count as blank.
            if (owner == null) return "";
            string value = "";
            try
            {
                string _;
                bool resolved, deleted;
                if (configurationFirst)
                {
                    var cpm = owner.ConfigurationManager.ActiveConfiguration?.CustomPropertyManager;
                    if (cpm != null
                        && (cpm.GetNames() is object[] configured && configured.OfType<string>().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))))
                    {
                        cpm.Get6(name, false, out _, out value, out resolved, out deleted);
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                }
                owner.Extension[""].Get6(name, false, out _, out value, out resolved, out deleted);
            }
            catch { /* nothing to read a value from */ }
            // Get6 can hand back a null value, which is returned as empty.
            return value ?? "";
        }

        /// <summary>
        /// Fills the "LINEAR: " and "ANGULAR: " lines the title block leaves
        /// empty, on every sheet, and returns the sheets that were changed.
        /// </summary>
        public static List<string> FillGeneralTolerance(SolidWorks.Interop.sldworks.DrawingDoc drw, string linear, string angular)
        {
            var filled = new List<string>();
            var sheets = drw.GetSheetNames() as string[] ?? new string[0];
            string restore = ((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet())?.GetName();
            try
            {
                foreach (var name in sheets)
                {
                    drw.ActivateSheet(name);
                    var notes = new List<SolidWorks.Interop.sldworks.Note>();
                    var view = drw.GetFirstView() as SolidWorks.Interop.sldworks.View;
                    if (view != null)
                        foreach (var o in (view.GetAnnotations() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Annotation>())
                            try
                            {
                                if (o.OwnerType != SheetOrPageText) continue;
                                var n = o.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note;
                                // Only a LINEAR: or ANGULAR: label followed by nothing but spaces
                                // or tabs up to the line end counts as empty.
                                if (n != null && Regex.IsMatch(n.GetText() ?? "", "(LINEAR|ANGULAR):[ \\t]*(\\r?\\n|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                                    notes.Add(n);
                            }
                            catch { }
                    // Sheets with no empty tolerance line are never opened for format editing.
                    if (notes.Count == 0) continue;
                    drw.EditTemplate();
                    try
                    {
                        foreach (var n in notes)
                        {
                            string text = n.GetText() ?? "";
                            var opts = RegexOptions.IgnoreCase | RegexOptions.Multiline;
                            // The lookahead keeps the line break. \r?\n is needed because a
                            // multiline $ matches only before \n, not before the \r of a CRLF line
                            // end. "LINEAR: \r\n" becomes "LINEAR: " + linear + "\r\n".
                            string to = Regex.Replace(text, @"LINEAR:[ \t]*(?=\r?\n|$)", "LINEAR: " + linear, opts);
                            to = Regex.Replace(to, @"ANGULAR:[ \t]*(?=\r?\n|$)", "ANGULAR: " + angular, opts);
                            // A sheet is listed once even when several of its notes change.
                            if (to != text && n.SetText(to) && !filled.Contains(name)) filled.Add(name);
                        }
                    }
                    finally { drw.EditSheet(); }
                }
            }
            finally
            {
                try { if (restore != null) drw.ActivateSheet(restore); }
                catch { /* best-effort restore */ }
            }
            return filled;
        }

        /// <summary>
        /// Deletes a drawing property when a note reads it both through $PRP and through $PRPSHEET
        /// and both the drawing and the model hold a value. Returns the deleted names.
        /// </summary>
        public static List<string> ClearDoubled(SolidWorks.Interop.sldworks.DrawingDoc drw)
        {
            var cleared = new List<string>();
            var view = drw.GetFirstView() as SolidWorks.Interop.sldworks.View;
            if (view == null) return cleared;
            SolidWorks.Interop.sldworks.ModelDoc2 model = null;
            try
            {
                model = Dwg.Views(drw).Select(v => v.ReferencedDocument).FirstOrDefault(m => m != null);
            }
            catch { /* a drawing without a model view, or an unloaded reference */ }
            foreach (var o in view.GetAnnotations() as object[] ?? new object[0])
            {
                var a = o as SolidWorks.Interop.sldworks.Annotation;
                if (a == null) continue;
                var n = a.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.Note;
                if (n == null) continue;
                string link = "";
                try { link = n.PropertyLinkedText ?? ""; } catch { }
                // This pattern is case-sensitive and matches only plain $PRP links, because in
                // $PRPSHEET the colon does not follow $PRP directly.
                foreach (Match m in Regex.Matches(link, "\\$PRP:\"([^\"]+)\""))
                {
                    string name = m.Groups[1].Value;
                    if (link.IndexOf("$PRPSHEET:\"" + name + "\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The model value is read configuration first; the drawing value is read only
                    // at file level.
                    if (string.IsNullOrWhiteSpace(Value(model, name, true)) || string.IsNullOrWhiteSpace(Value((SolidWorks.Interop.sldworks.ModelDoc2)drw, name, false))) continue;
                    try { ((SolidWorks.Interop.sldworks.ModelDoc2)drw).Extension[""].Delete2(name); cleared.Add(name); }
                    catch { /* a property another feature owns is left alone */ }
                }
            }
            return cleared;
        }

        /// <summary>
        /// Lists each overlapping pair once, in note order.
        /// </summary>
        public static List<string> Overflows(SolidWorks.Interop.sldworks.DrawingDoc drw)
        {
            return Pairs(Notes(drw)).Select(p =>
                $"'{Short(p.First.Text)}' runs into '{Short(p.Second.Text)}' in the title block").ToList();
        }

        private sealed class Item
        {
            public SolidWorks.Interop.sldworks.Annotation A;
            public SolidWorks.Interop.sldworks.Note N;
            public double[] Box;
            public string Text;
            public bool Linked;
        }
    }
}
