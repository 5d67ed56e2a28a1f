using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    sealed partial class DrawingStageTool : SwTool
    {
        /// <summary>Break the notes into lines that fit the line width. Numbered entries keep their
        /// number at the top of the group, and the continuation lines are indented to the text.</summary>
        internal static string WrapNotes(List<string> notes, int width)
        {
            var lines = new List<string>();
            // Numbers are kept only when every note already starts with one, like "3. " or "3) ".
            // Otherwise any leading numbers are dropped and 1..n are assigned in list order. An
            // empty list gives an empty string.
            bool numbered = notes.All(n => Regex.IsMatch(n.TrimStart(), @"^\d+[.)]\s"));
            for (int i = 0; i < notes.Count; i++)
            {
                string text = notes[i].Trim();
                if (!numbered) text = Regex.Replace(text, @"^\d+[.)]\s*", "");   // renumber 1..n below
                string prefix = numbered ? "" : (i + 1) + ". ";
                // Continuation lines line up under the note text. The indent is the length of the
                // number prefix with its spaces and is never under 3, so "12. " gives 4 spaces and
                // "1. " gives 3.
                string indent = new string(' ', Math.Max(3, numbered ? Regex.Match(text, @"^\d+[.)]\s*").Length : prefix.Length));
                var words = (prefix + text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string cur = "";
                foreach (var word in words)
                {
                    // A line can only break before a word that is not its first, so a single word
                    // longer than the width stays whole on an over-long line. The indent counts
                    // toward the width.
                    if (cur.Length > 0 && cur.Length + 1 + word.Length > width)
                    { lines.Add(cur); cur = indent + word; }
                    else cur = cur.Length == 0 ? word : cur + " " + word;
                }
                if (cur.Length > 0) lines.Add(cur);
            }
            return string.Join("\n", lines);
        }

        static void GeneralNotes(DrawingDoc drw, Args spec, List<string> steps, List<string> problems,
                                 Func<string, Dictionary<string, object>, string, Dictionary<string, object>> run)
        {
            var notes = spec.StrList("notes");
            // Hole-chart pointer notes ("HOLE POSITIONS (TAGS AND TABLE): SEE SHEET 3...") belong with
            // the other notes: they are taken off the sheet and re-typed at the end of the general
            // notes, numbered like the rest.
            var pointers = new List<Layout.Ann>();
            try
            {
                pointers = Layout.Annotations(drw)
                    .Where(x => x.View == "(sheet)" && x.Kind == "note" && !x.Hidden
                                && Regex.IsMatch((x.Text ?? "").Trim(), @"^(HOLE )?(POSITIONS \(TAGS AND TABLE\)|POSITIONS TABLE|TABLE): SHEET \S.*$")).ToList();
                // Copied so that appending pointer lines does not change the list spec returned.
                notes = notes.ToList();
                // This is the same test as in WrapNotes, so an added pointer line takes the next
                // number: with four numbered notes it becomes "5. HOLE POSITIONS: ...".
                bool numbered = notes.Count > 0 && notes.All(n => Regex.IsMatch(n.TrimStart(), @"^\d+[.)]\s"));
                if (notes.Count > 0)
                    foreach (var p in pointers)
                    {
                        // collapse to one line per note: HOLE POSITIONS: SEE THE TABLES ON SHEET 3.
                        string ptext = p.Text.Trim();
                        string sheet = Regex.Match(ptext, @": SHEET (.+)$").Groups[1].Value.Trim();
                        string head = ptext.StartsWith("HOLE") ? "HOLE" : "FEATURE";
                        string line = ptext.Contains("(TAGS AND TABLE)")
                            ? head + " POSITIONS: TAGS ON THE VIEWS, VALUES IN THE TABLES ON SHEET " + sheet + "."
                            : head + " POSITIONS: SEE THE TABLES ON SHEET " + sheet + ".";
                        // A line already present, in any letter case, is not added again, so a
                        // repeated run leaves one copy.
                        if (notes.Any(n => n.IndexOf(line, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        notes.Add(numbered ? notes.Count + 1 + ". " + line : line);
                    }
            }
            catch { pointers = new List<Layout.Ann>(); }
            // Returning here, before the pointer notes are deleted, leaves them on the sheet when
            // there are no general notes to take them in.
            if (notes.Count == 0) return;
            if (pointers.Count > 0)
            {
                try   // the pointers now read as part of the general notes
                {
                    var model = (ModelDoc2)drw; model.ClearSelection2(true);
                    bool any = false;
                    foreach (var p in pointers) any |= (bool)p.A.Select3(true, null);
                    if (any && model.Extension.DeleteSelection2(0)) steps.Add(pointers.Count + " table pointer note(s) taken into the general notes");
                    model.ClearSelection2(true);
                }
                catch { }
            }
            string text = WrapNotes(notes, 85);
            try
            {
                int count = ((string[])drw.GetSheetNames() ?? new string[0]).Length;
                // The letter N is kept as typed and only the total after OF becomes the sheet
                // count: "SHEET N OF 2" on a three-sheet drawing reads "SHEET N OF 3".
                text = System.Text.RegularExpressions.Regex.Replace(text, @"(SHEET\s+N\s+OF\s+)\d+",
                    m => m.Groups[1].Value + count, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }
            // Off a notes sheet the anchor rises 6 mm per line from 20 mm, so 10 lines put it at
            // 80 mm.
            int lines = text.Split('\n').Length;
            bool notesSheet = false;   // a sheet whose name ends in NOTES gets the heading on top
            try { notesSheet = ((Sheet)drw.GetCurrentSheet()).GetName().EndsWith("NOTES", StringComparison.OrdinalIgnoreCase); } catch { }
            double sheetH = U.Mm(Layout.SheetSize(drw)[1]);
            var company = spec.Obj("company");
            // Without a company entry the default heading is used. An empty notes_heading
            // suppresses the heading.
            string heading = company?.Str("notes_heading", null) ?? "NOTES: (UNLESS OTHERWISE SPECIFIED)";
            run("drawing_add_note", new Dictionary<string, object> { ["text"] = (notesSheet && heading.Length > 0 ? heading + "\n" : "") + text,
                ["position_mm"] = new object[] { 32.0, notesSheet ? sheetH - 22.0 : 20.0 + 6.0 * lines } }, "general notes");
            // size and place the note just added, found by the start of its first line
            try
            {
                string head = notes[0].Length > 20 ? notes[0].Substring(0, 20) : notes[0];
                // The added note is found by the first 20 characters of the first note, and the
                // first sheet annotation containing them is taken.
                var nb = Layout.Annotations(drw).FirstOrDefault(x => x.View == "(sheet)" && (x.Text ?? "").Contains(head));
                if (nb != null)
                {
                    try
                    {
                        var f = nb.A.GetTextFormat(0) as TextFormat;
                        // Text under 3.5 mm (CharHeight is in metres) is raised to it and never
                        // lowered. The 1 µm margin keeps a stored 3.5 mm from being reset.
                        if (f != null && f.CharHeight < 0.0035 - 0.000001)
                        { f.CharHeight = 0.0035; if (nb.A.SetTextFormat(0, false, f)) steps.Add("general notes at 3.5 mm text height"); }
                    }
                    catch { }
                    double[] nbox = Layout.DrawnBox(nb.A) ?? nb.Box;
                    if (nbox != null)
                    {
                        // a wrapped note block must not overlap the title block or the views
                        double bw = nbox[2] - nbox[0], bh = nbox[3] - nbox[1];
                        double[] spot = Layout.FreeSpot(drw, bw, bh, (nbox[0] + nbox[2]) / 2, (nbox[1] + nbox[3]) / 2, nb.A);
                        var pos = U.Arr(nb.A.GetPosition());
                        // The note moves only when the free spot's centre is more than 1 mm from
                        // the current box centre.
                        if (spot != null && pos != null && (Math.Abs(spot[0] - (nbox[0] + nbox[2]) / 2) > 0.001 || Math.Abs(spot[1] - (nbox[1] + nbox[3]) / 2) > 0.001))
                        {
                            // The anchor is not the box centre, so it is shifted by the
                            // centre-to-spot offset rather than set to the spot.
                            nb.A.SetPosition2(pos[0] + spot[0] - (nbox[0] + nbox[2]) / 2, pos[1] + spot[1] - (nbox[1] + nbox[3]) / 2, 0);
                            steps.Add("general notes moved into free space");
                        }
                    }
                }
            }
            catch (Exception ex) { problems.Add("general notes position: " + ex.Message); }
        }

        /// <summary>The notes spot is occupied: move the whole notes block (every line of the annotation
        /// group) into the first free spot on the sheet, testing with check_drawing's own outline range.</summary>
        internal static string PlaceNotesBlock(DrawingDoc drw)
        {
            // the notes block: the sheet annotation with the most lines
            Layout.Ann notes = Layout.Annotations(drw).Where(x => x.View == "(sheet)")
                .OrderByDescending(x => (x.Text ?? "").Count(c => c == '\n')).FirstOrDefault();
            if (notes == null) return null;
            double[] box = Layout.DrawnBox(notes.A) ?? notes.Box;
            if (box == null) return null;
            // The title block is taken as the 190 x 75 mm corner at the bottom right of the sheet.
            // Sizes are in metres.
            double[] sheet = Layout.SheetSize(drw), title = new[] { sheet[0] - 0.19, 0, sheet[0], 0.075 };
            bool overTitle = !Layout.InsideRect(box, Layout.Border(sheet), 0.001) || Layout.Overlap(box, title, 0.002);
            bool overView = Dwg.Views(drw).Select(Layout.Outline).Any(r => Layout.Overlap(box, r, 0.002));
            if (!overTitle && !overView) return null;
            double w = box[2] - box[0], h = box[3] - box[1];
            double[] spot = Layout.FreeSpot(drw, w, h, (box[0] + box[2]) / 2, (box[1] + box[3]) / 2, notes.A);
            var pos = U.Arr(notes.A.GetPosition());                 // every line of the annotation follows its anchor
            if (pos == null) return null;
            if (spot != null)
            {
                notes.A.SetPosition2(pos[0] + spot[0] - (box[0] + box[2]) / 2, pos[1] + spot[1] - (box[1] + box[3]) / 2, 0);
                ((ModelDoc2)drw).GraphicsRedraw2();
                return string.Format("notes block moved into free space ({0:0}, {1:0} mm)",
                    U.Mm(spot[0] - (box[0] + box[2]) / 2), U.Mm(spot[1] - (box[1] + box[3]) / 2));
            }
            // nothing free on this sheet: the block moves to another sheet with room for it (sheets
            // named ...NOTES first); the home sheet then points at it.
            var model = (ModelDoc2)drw;
            var home = ((Sheet)drw.GetCurrentSheet()).GetName();
            string mt = (notes.Text ?? "").Replace("\r", "");
            TextFormat notesFmt = null;
            try { notesFmt = notes.A.GetTextFormat(0) as TextFormat; } catch { }
            // Sheets ending in NOTES are tried first, then the rest in reverse name order. The
            // home sheet is skipped.
            foreach (var name in ((string[])drw.GetSheetNames() ?? new string[0])
                     .Where(n => n != home).OrderByDescending(n => n.EndsWith("NOTES", StringComparison.OrdinalIgnoreCase)).ThenByDescending(n => n))
            {
                try
                {
                    drw.ActivateSheet(name);
                    Layout.SheetSize(drw);       // the current-sheet outline is stale without this
                    // The search starts with the block's lower-left corner near 30 mm from the
                    // left edge and 80 mm up.
                    double[] nspot = Layout.FreeSpot(drw, w, h, 0.03 + w / 2, 0.08 + h / 2, null);
                    if (nspot == null) continue;
                    var nn = model.InsertNote(mt) as Note;
                    if (nn == null) continue;
                    var nann = (Annotation)nn.GetAnnotation();
                    if (notesFmt != null) try { nann.SetTextFormat(0, false, notesFmt); } catch { }   // same size as the home sheet's notes
                    // centre the pasted block; when it reads no drawn box yet, its extent is used
                    var nb = Layout.DrawnBox(nann);
                    if (nb == null)
                    {
                        var e = U.Arr(nn.GetExtent());
                        // The extent holds two corners of x, y and z each. Min and max turn them
                        // into a left, bottom, right, top box.
                        nb = e != null && e.Length >= 6 ? new[] { Math.Min(e[0], e[3]), Math.Min(e[1], e[4]), Math.Max(e[0], e[3]), Math.Max(e[1], e[4]) } : null;
                    }
                    var p0 = U.Arr(nann.GetPosition());
                    if (nb != null && p0 != null) nann.SetPosition2(p0[0] + nspot[0] - (nb[0] + nb[2]) / 2, p0[1] + nspot[1] - (nb[1] + nb[3]) / 2, 0);
                    // Selection and deletion work on the active sheet, so the home sheet is
                    // reactivated. The original is deleted only after its copy exists on the other
                    // sheet.
                    drw.ActivateSheet(home);
                    model.ClearSelection2(true);
                    if (notes.A.Select3(false, null)) model.Extension.DeleteSelection2(0);
                    model.ClearSelection2(true);
                    // Room for a 90 x 6 mm pointer is looked for, centred 3 mm above the old
                    // block's bottom edge.
                    double[] hspot = Layout.FreeSpot(drw, 0.09, 0.006, (box[0] + box[2]) / 2, box[1] + 0.003, null);
                    var pointer = model.InsertNote("GENERAL NOTES: SEE SHEET " + name) as Note;
                    // Without a free spot, the pointer stays where it was inserted.
                    if (pointer != null && hspot != null)
                    {
                        var ann = (Annotation)pointer.GetAnnotation();
                        var pb = U.Arr(pointer.GetExtent());
                        var ph = U.Arr(ann.GetPosition());
                        if (pb != null && pb.Length >= 6 && ph != null) ann.SetPosition2(ph[0] + hspot[0] - (pb[0] + pb[3]) / 2, ph[1] + hspot[1] - (pb[1] + pb[4]) / 2, 0);
                    }
                    model.GraphicsRedraw2();
                    return "notes block moved to sheet " + name + " (no room on " + home + "); " + home + " points to it";
                }
                catch { }
            }
            try { drw.ActivateSheet(home); } catch { }
            return null;
        }

        /// <summary>A general-notes listing that is really there: a visible note, not the DRAFT stamp,
        /// with at least half as many non-empty lines as there are notes (and at least two).</summary>
        internal static bool NotesPresent(DrawingDoc drw, Args spec)
        {
            int want = spec.StrList("notes").Count;
            if (want < 2) return true;                 // one note or none: nothing to check
            var s = Layout.AllSheets(drw);
            // Any sheet counts. The line floor is want/2 with integer division and never under 2:
            // 5 notes need 2 non-empty lines, 9 need 4.
            return s.Annotations.Any(x => x.Kind == "note" && !x.Hidden
                     && !(x.Text ?? "").TrimStart().StartsWith("DRAFT", StringComparison.OrdinalIgnoreCase)
                     && (x.Text ?? "").Replace("\r", "").Split('\n').Count(l => l.Trim().Length > 0) >= Math.Max(2, want / 2));
        }

        /// <summary>The notes go on a sheet of their own: a new first sheet named NOTES carries an
        /// isometric, the model views move to the sheets after it in their original order, and the
        /// sheet references in the notes are renumbered to match the new numbering.</summary>
        internal static string NotesSheet(DrawingDoc drw, Func<string, Dictionary<string, object>, string, Dictionary<string, object>> run)
        {
            var names = ((string[])drw.GetSheetNames() ?? new string[0]).ToList();
            // With fewer than two sheets, or a sheet named NOTES or ending in "- NOTES" such as "1
            // - NOTES", the drawing is left as it is. "GENERAL NOTES" does not count.
            if (names.Count < 2 || names.Any(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|-\s*)NOTES$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))) return null;   // already split
            drw.ActivateSheet(names[0]);
            if (run("drawing_view", new Dictionary<string, object> { ["action"] = "add_sheet", ["name"] = "NOTES" },
                    "notes sheet added") == null) return null;
            // add_sheet appends at the end: put the notes sheet first
            try { drw.ReorderSheets(new[] { "NOTES" }.Concat(names).ToArray()); } catch { }
            // The names are read again, so the numbering follows the actual order even when the
            // reorder failed.
            var full = ((string[])drw.GetSheetNames() ?? new string[0]).ToList();
            var renamed = new List<string>();
            for (int i = 0; i < full.Count; i++)             // the numbered-sheet convention: "1 - SHEET 1 OF 2"
            {
                // The old leading number is stripped first so numbers do not stack. "1 - SHEET 1
                // OF 2" in second place becomes "2 - SHEET 1 OF 2", and "NOTES" becomes "1 -
                // NOTES".
                string bare = System.Text.RegularExpressions.Regex.Replace(full[i], @"^\d+\s*-\s*", "").Trim();
                string want = (i + 1) + " - " + bare;
                if (want == full[i]) continue;
                drw.ActivateSheet(full[i]);
                ((Sheet)drw.GetCurrentSheet()).SetName(want);
                renamed.Add(full[i] + " -> " + want);
            }
            if (renamed.Count > 0)                           // sheet references in the notes follow the renaming
                foreach (var name in (string[])drw.GetSheetNames() ?? new string[0])
                    try
                    {
                        drw.ActivateSheet(name);
                        foreach (var n in Layout.Annotations(drw).Where(x => x.View == "(sheet)" && x.Kind == "note"
                                 && (x.Text ?? "").IndexOf("SHEET ", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            var note = n.A.GetSpecificAnnotation() as Note;
                            if (note == null) continue;
                            string old = note.GetText() ?? "", fixedText = old;
                            // Longer old names are replaced first, so a name that starts another,
                            // like "1 - A" inside "1 - AB", cannot rewrite part of the longer
                            // reference. After each replacement, the \x01 after "SHEET " keeps
                            // that reference from matching any later old name.
                            foreach (var pr in renamed.Select(x => x.Split(new[] { " -> " }, StringSplitOptions.None)).Where(x => x.Length == 2).OrderByDescending(x => x[0].Length))
                                // \x01 marks a reference already renamed, so it is not renamed again
                                fixedText = fixedText.Replace("SHEET " + pr[0], "SHEET \x01" + pr[1]);
                            fixedText = fixedText.Replace("\x01", "");
                            if (fixedText != old) note.SetText(fixedText);
                        }
                    }
                    catch { }
            // After renumbering, the notes sheet is "1 - NOTES", so it is found by its suffix,
            // with "NOTES" as the fallback.
            string notes = ((string[])drw.GetSheetNames() ?? new string[0]).FirstOrDefault(n => n.EndsWith("NOTES", StringComparison.OrdinalIgnoreCase)) ?? "NOTES";
            drw.ActivateSheet(notes);
            double[] sheet = Layout.SheetSize(drw);
            // The view is first placed at 72 % of the sheet width and 60 % of its height, then
            // refitted below.
            var iso = run("drawing_view", new Dictionary<string, object> { ["action"] = "model", ["orientation"] = "*Isometric", ["independent"] = true,
                                           ["position_mm"] = new object[] { U.Mm(sheet[0]) * 0.72, U.Mm(sheet[1]) * 0.6 } }, "isometric on the notes sheet");
            try
            {
                if (iso != null && iso.TryGetValue("created", out var nm) && Dwg.Find(drw, Convert.ToString(nm)) is View nv)
                {
                    var r0 = Layout.Outline(nv);
                    if (r0 != null)
                    {
                        // the isometric goes in the right half of the sheet above the title block: its scale
                        // is stepped down to standard scales until it fits, then it is centred there.
                        double[] area = new[] { sheet[0] * 0.5, 0.085, sheet[0] - 0.02, sheet[1] - 0.02 };
                        // At most six steps are taken. The loop ends once the outline takes no
                        // more than 90 % of the area's width and height. The area starts 85 mm
                        // above the bottom and stops 20 mm short of the top and right edges.
                        for (int g = 0; g < 6 && (r0[2] - r0[0] > (area[2] - area[0]) * 0.9 || r0[3] - r0[1] > (area[3] - area[1]) * 0.9); g++)
                        {
                            nv.UseSheetScale = 0;
                            // When no standard scale is returned, the scale is halved, so 0.5
                            // becomes 0.25.
                            nv.ScaleDecimal = Layout.Standard(nv.ScaleDecimal * 0.70) is double[] sc ? sc[0] / sc[1] : nv.ScaleDecimal * 0.5;
                            r0 = Layout.Outline(nv) ?? r0;
                        }
                        var nm2 = U.Arr(nv.Position);
                        // The view is shifted by the difference of centres, as its position is not
                        // the outline centre.
                        if (nm2 != null) nv.Position = new[] { nm2[0] + (area[0] + area[2]) / 2 - (r0[0] + r0[2]) / 2, nm2[1] + (area[1] + area[3]) / 2 - (r0[1] + r0[3]) / 2 };
                    }
                }
            }
            catch { }
            // the other sheets may carry their own isometric: those pictures (and their "ISOMETRIC"
            // labels) go, so that it is on the notes sheet once.
            var extra = new List<string>();
            // Other isometrics are removed only when the new one was created.
            if (iso != null && iso.ContainsKey("created"))
                foreach (var other in ((string[])drw.GetSheetNames() ?? new string[0]).Where(n => n != notes))
                    try
                    {
                        drw.ActivateSheet(other);
                        // A snapshot is taken, since views are deleted inside the loop.
                        foreach (var v in Dwg.Views(drw).ToList())
                        {
                            if (v.Type != (int)swDrawingViewTypes_e.swDrawingNamedView) continue;
                            var tf = U.Arr(v.ModelToViewTransform.ArrayData);
                            if (tf == null || tf.Length < 9) continue;
                            if (new[] { tf[2], tf[5], tf[8] }.Any(z => Math.Abs(Math.Abs(z) - 1) < 0.001)) continue;   // an orthographic view, not an isometric
                            // a view with anything but notes on it is kept
                            if (((object[])v.GetAnnotations() ?? new object[0]).OfType<Annotation>().ToList().Any(x => !(x.GetType() == (int)swAnnotationType_e.swNote))) continue;
                            // A view with no annotations at all also passes the test above and is
                            // removed. Its outline is read before the delete, because the label
                            // search needs it.
                            var r = Layout.Outline(v);
                            string vname = v.GetName2();
                            if (run("drawing_view", new Dictionary<string, object> { ["action"] = "delete", ["view"] = vname }, "second isometric " + vname + " removed (" + other + ")") != null)
                            {
                                extra.Add(vname + " (" + other + ")");
                                if (r != null)
                                {
                                    // A label is removed when its box overlaps the view's span
                                    // widened by 10 mm on each side and its top edge lies between
                                    // 30 mm below and 2 mm above the view's bottom edge.
                                    foreach (var ann in Layout.Annotations(drw)
                                             .Where(x => x.View == "(sheet)" && x.Kind == "note" && x.Box != null
                                                 && (x.Text ?? "").TrimStart().StartsWith("ISOMETRIC", StringComparison.OrdinalIgnoreCase)
                                                 && x.Box[2] > r[0] - 0.01 && x.Box[0] < r[2] + 0.01 && x.Box[3] < r[1] + 0.002 && x.Box[3] > r[1] - 0.03).ToList())
                                    { ((ModelDoc2)drw).ClearSelection2(true); if (ann.A.Select3(false, null)) ((ModelDoc2)drw).Extension.DeleteSelection2(0); ((ModelDoc2)drw).ClearSelection2(true); }
                               }
                            }
                        }
                    }
                    catch { }
            try { drw.ActivateSheet(notes); } catch { }
            return "notes sheet '" + notes + "' first, the views from sheet 2 on" + (renamed.Count > 0 ? " (" + string.Join(", ", renamed) + ")" : "")
                   + (extra.Count > 0 ? "; the isometric is on it only (removed " + string.Join(", ", extra) + ")" : "");
        }
    }
}
