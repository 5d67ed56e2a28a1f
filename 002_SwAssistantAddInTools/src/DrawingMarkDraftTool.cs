/*
 * Marks a drawing as a draft and later releases it, keeping its own bookkeeping as JSON in a
 * custom property so that release can undo what mark did. Each call loads that state and works
 * against one snapshot of the sheet's annotations. Mark appends a (P) tag to named annotations,
 * and optionally to every feature control frame. It places a DRAFT note unless one exists, stores
 * the open items, sets Status to DRAFT and writes the state back. Release strips the tags from
 * every recorded name, deletes the recorded note and table, removes the property and empties
 * Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Pragmatic DRAFT / revision-A markings for a drawing (no PDM Professional needed): every
    /// drawn dimension, tolerance, feature control frame and note proposed or still to be confirmed
    /// gets a visible "(P)" tag, the sheet gets a DRAFT note, the open items (with the proposal,
    /// its basis and who approves) are kept with the drawing, and the document's Status property
    /// becomes DRAFT.
    /// </summary>
    internal sealed class DrawingMarkDraftTool : SwTool
    {
        /// <summary>
        /// Custom property that carries the marking state as JSON from a mark call to later mark
        /// and release calls.
        /// </summary>
        internal const string Property = "RAVE_DRAFT";
        /// <summary>
        /// Text appended to tagged annotations. TagIt treats any text already containing it as
        /// tagged, and Untag removes every occurrence.
        /// </summary>
        const string Tag = "(P)";
        /// <summary>
        /// Text part index passed to Gtol.GetText and Gtol.SetText when frames are tagged and
        /// untagged.
        /// </summary>
        const int GtolTextPart = 2;

        public override string Name => "drawing_mark_draft";

        public override string Description =>
            "DRAFT drawing markings. " +
            "action=mark: tag proposed (not yet approved) dimensions, tolerances, feature control frames and notes with " +
            "(P) (all_frames: every feature control frame on the sheet), add the 'DRAFT - NOT FOR MANUFACTURE' note, keep " +
            "the open items (item, proposed value, basis, who approves) with the drawing - no table on the sheet, they are " +
            "listed in the answer - and set the drawing's Status property to DRAFT. " +
            "action=release: only after the engineer approved every open item and the values were updated - removes the (P) " +
            "tags and the note and clears the DRAFT status.";

        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("What to do.", "mark", "release")),
            ("annotations", S.Arr(
                S.Str("Annotation name from drawing_list_annotations, 'RD1@Drawing View1' when the name is in several views"),
                "mark: annotations carrying proposed values - tagged (P).")),
            ("all_frames", S.Bool("mark: tag every feature control frame on the sheet (P) - on a DRAFT every frame is a proposal.")),
            ("open_items", S.Arr(S.Obj(new[] { "item", "proposed" },
                    ("item", S.Str("What needs approval, e.g. 'Cap bore diameter tolerance'.")),
                    ("proposed", S.Str("Proposed value, e.g. 'Ø9.6 +0.1/-0.1'.")),
                    ("basis", S.Str("Source and page, standard, or engineering-practice reasoning.")),
                    ("approver", S.Str("Who must approve, e.g. 'Design owner', 'Quality', 'Supplier'."))),
                "mark: every open item (all of them, not only new ones).")),
            ("note_position_mm", S.Arr(S.Num(""), "mark: position of the DRAFT note (default: top-left corner).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drawing = Dwg.Active(ctx);
            var doc = (ModelDoc2)drawing;
            // The empty configuration name selects the document-level custom properties, which
            // hold both Status and the marking state.
            var props = doc.Extension.CustomPropertyManager[""];
            var state = Load(props);
            // The snapshot is taken once. Annotations added later in this call, such as a new
            // DRAFT note, are not in it.
            var anns = Layout.Annotations(drawing, false);

            // Resolves "name" or "name@view" against the snapshot, ignoring case. "RD1@Drawing
            // View1" matches RD1 only in that view, while plain "RD1" takes the first RD1 found in
            // any view.
            Layout.Ann Find(string name)
            {
                var parts = (name ?? "").Split('@');
                return anns.FirstOrDefault(x => string.Equals(x.Name, parts[0].Trim(), StringComparison.OrdinalIgnoreCase) &&
                    (parts.Length < 2 || string.Equals(x.View, parts[1].Trim(), StringComparison.OrdinalIgnoreCase)));
            }

            // Decides whether the drawing has a datum scheme. Datum tags and feature control
            // frames count, as does a table whose title or top-left cell contains DATUM. Any error
            // while reading a table counts as no.
            bool Refers(Layout.Ann x)
            {
                if (x.Kind == "datumtag" || x.Kind == "gtol") return true;
                try
                {
                    return x.Kind == "tableannotation" && x.A.GetSpecificAnnotation() is TableAnnotation table &&
                        string.Concat(table.Title, " ", table[0, 0]).IndexOf("DATUM", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { return false; }
            }

            // Release touches only names recorded in the state, so a (P) added outside this tool
            // stays.
            if (a.ReqStr("action") == "release")
            {
                var untagged = 0;
                foreach (var name in state.Tagged)
                {
                    var ann = Find(name);
                    // Untag returns true for any dimension, frame or note even if it carried no
                    // tag, so untagged counts the recorded annotations that were processed.
                    if (ann != null && Untag(ann.A)) untagged++;
                }
                // Delete returns 0 when a name is empty or no longer on the sheet, so removed
                // ranges from 0 to 2.
                var removed = Delete(doc, anns, state.Note) + Delete(doc, anns, state.Table);
                props.Delete2(Property);
                // Status is overwritten with an empty value rather than deleted.
                props.Add3("Status", (int)swCustomInfoType_e.swCustomInfoText, "", (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
                doc.GraphicsRedraw2();
                return ToolResult.Data(new Dictionary<string, object>
                {
                    ["released_markings"] = true,
                    ["untagged"] = untagged,
                    ["removed"] = removed,
                    ["hint"] = "Now record the release with drawing_revise (revision, description, approver per the company scheme).",
                });
            }

            // tagged lists only annotations tagged in this call, while state.Tagged accumulates
            // every recorded name from this and earlier calls.
            var tagged = new List<string>();
            var missing = new List<string>();
            foreach (var name in a.StrList("annotations"))
            {
                var ann = Find(name);
                // Names that cannot be resolved are reported as not_found and are not recorded in
                // the state.
                if (ann == null) { missing.Add(name); continue; }
                if (TagIt(ann.A)) tagged.Add(name);
                // The name is recorded even when it was already tagged, so release still finds it.
                // The case-insensitive check keeps the list free of duplicates.
                if (!state.Tagged.Contains(name, StringComparer.OrdinalIgnoreCase)) state.Tagged.Add(name);
            }
            if (a.Bool("all_frames"))
            {
                foreach (var f in anns.Where(x => x.Kind == "gtol"))
                {
                    if (TagIt(f.A)) tagged.Add(f.Name);
                    // Frames are recorded by name and view, so release finds each one.
                    var key = string.IsNullOrEmpty(f.View) ? f.Name : f.Name + "@" + f.View;
                    if (!state.Tagged.Contains(key, StringComparer.OrdinalIgnoreCase)) state.Tagged.Add(key);
                }
            }

            // The sheet size is combined below with positions converted by U.M. size[1] - 0.015
            // and 0.02 place the default note near the top-left corner.
            var size = Layout.SheetSize(drawing);
            // The open items live in the answer: an open-items table left on the sheet is removed.
            if (state.Table != null)
            {
                // The state drops the table name even when the delete found nothing to remove.
                Delete(doc, anns, state.Table);
                state.Table = null;
            }

            // A drawing with datums gets its datum scheme marked proposed as well.
            var hasDatums = anns.Any(Refers);
            if (hasDatums)
            {
                // An existing DRAFT note gets the datum line appended once; notes that already
                // carry it are skipped, so repeated calls do not duplicate it. Errors while
                // editing a note are ignored.
                foreach (var n in anns.Where(x => x.Kind == "note" && (x.Text ?? "").Contains("DRAFT - NOT FOR MANUFACTURE") && !(x.Text ?? "").Contains("DATUM SCHEME PROPOSED")))
                {
                    try { var note = n.A.GetSpecificAnnotation() as Note; if (note != null) { var t = (note.GetText() ?? "").TrimEnd(); note.SetText(t + "\nDATUM SCHEME PROPOSED (P)"); } } catch { }
                }
            }
            // A note only goes on the sheet when no markings note is already there.
            if (state.Note == null || Find(state.Note) == null)
            {
                // Any note containing the DRAFT text counts, even one this tool did not create,
                // and in that case state.Note is left unchanged.
                var already = anns.Any(x => x.Kind == "note" && (x.Text ?? "").Contains("DRAFT - NOT FOR MANUFACTURE"));
                if (!already)
                {
                    var pos = a.Vec("note_position_mm");
                    // The datum line is written into a new note directly, because the append loop
                    // above only saw notes already in the snapshot.
                    var txt = "DRAFT - NOT FOR MANUFACTURE\n(P) = PROPOSED VALUE, PENDING APPROVAL" + (hasDatums ? "\nDATUM SCHEME PROPOSED (P)" : "");
                    if (doc.InsertNote(txt) is Note note)
                    {
                        var na = ((Annotation)note.GetAnnotation());
                        // note_position_mm is given in millimetres and converted with U.M, and its
                        // first two values are used as x and y.
                        na.SetPosition2(pos != null ? U.M(pos[0]) : 0.02, pos != null ? U.M(pos[1]) : size[1] - 0.015, 0);
                        // The note's name is stored so that release and later mark calls can find
                        // it.
                        state.Note = na.GetName();
                    }
                }
            }

            // A non-empty open_items replaces the whole stored list, which is why callers pass
            // every item. An absent or empty list keeps the stored one.
            var items = a.Objects("open_items");
            if (items.Count > 0)
            {
                state.Items = items.Count;
                state.List = items.Select(i => (object)new Dictionary<string, object>
                {
                    // item and proposed are required. basis defaults to an empty string and
                    // approver to "Design owner".
                    ["item"] = i.ReqStr("item"),
                    ["proposed"] = i.ReqStr("proposed"),
                    ["basis"] = i.Str("basis", ""),
                    ["approver"] = i.Str("approver", "Design owner"),
                }).ToList();
            }

            // DeleteAndAdd makes each mark replace the previous Status and state values.
            props.Add3("Status", (int)swCustomInfoType_e.swCustomInfoText, "DRAFT", (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            // The keys written here (note, table, tagged, items, open_items) are the ones Load
            // reads back. table is always null at this point, because mark removes any table.
            props.Add3(Property, (int)swCustomInfoType_e.swCustomInfoText,
                Json.Serialize(new Dictionary<string, object> { ["note"] = state.Note, ["table"] = state.Table, ["tagged"] = state.Tagged, ["items"] = state.Items, ["open_items"] = state.List }),
                (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            doc.GraphicsRedraw2();

            var data = new Dictionary<string, object>
            {
                ["status"] = "DRAFT",
                ["tagged"] = tagged,
                ["open_items"] = state.Items,
                ["note"] = state.Note,
                ["hint"] = "No table on the sheet: list the open items in your summary.",
            };
            // not_found appears only when some requested names could not be resolved.
            if (missing.Count > 0) data["not_found"] = missing;
            return ToolResult.Data(data);
        }

        /// <summary>
        /// Marking state kept between calls. Note and Table hold annotation names, Tagged holds
        /// "name" or "name@view" keys, Items holds the open-item count and List holds the stored
        /// open items.
        /// </summary>
        sealed class State
        {
            public string Note, Table;
            public List<string> Tagged = new List<string>();
            public int Items;
            public List<object> List = new List<object>();
        }

        /// <summary>
        /// Reads the JSON state from the property. A missing property or any read or parse error
        /// yields an empty State, so the drawing is then treated as unmarked.
        /// </summary>
        static State Load(CustomPropertyManager props)
        {
            var s = new State();
            try
            {
                string raw, value; bool resolved, linked;
                props.Get6(Property, false, out value, out raw, out resolved, out linked);
                // An empty value means the drawing was never marked or has been released.
                if (string.IsNullOrEmpty(raw)) return s;
                var o = new Args(Json.Deserialize<Dictionary<string, object>>(raw));
                s.Note = o.Str("note", null);
                s.Table = o.Str("table", null);
                s.Tagged = o.StrList("tagged");
                s.Items = o.Int("items", 0);
                // A missing open_items list falls back to an empty list.
                s.List = o.List("open_items") ?? new List<object>();
            }
            catch { }
            return s;
        }

        /// <summary>Appends (P) to a dimension/GD&amp;T/note text; returns false when already tagged.</summary>
        static bool TagIt(Annotation ann)
        {
            // Dispatches on the concrete annotation type. Anything other than a dimension, frame
            // or note is left unchanged and reported as false.
            switch (ann.GetSpecificAnnotation())
            {
                case DisplayDimension dim:
                {
                    // Dimensions get the tag in their prefix text: a prefix "Ø" becomes "Ø (P)",
                    // and an empty prefix becomes " (P)".
                    var t = dim.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                    if (t.Contains(Tag)) return false;
                    dim.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, t.TrimEnd() + " " + Tag);
                    return true;
                }
                case Gtol g:
                {
                    var t = g.GetText(GtolTextPart) ?? "";
                    if (t.Contains(Tag)) return false;
                    // Trim drops the leading space when the frame text was empty, leaving just
                    // "(P)".
                    g.SetText(GtolTextPart, (t + " " + Tag).Trim());
                    return true;
                }
                case Note note:
                {
                    var t = note.GetText() ?? "";
                    if (t.Contains(Tag)) return false;
                    note.SetText(t + " " + Tag);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Removes the (P) again (the approved value is already in the text).</summary>
        static bool Untag(Annotation ann)
        {
            // Removes " (P)" first, then any bare "(P)", then trims. "Ø (P)" therefore returns to
            // "Ø", and a frame text of "(P)" becomes empty.
            string Strip(string s) => (s ?? "").Replace(" " + Tag, "").Replace(Tag, "").Trim();
            switch (ann.GetSpecificAnnotation())
            {
                case DisplayDimension dim: dim.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, Strip(dim.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix))); return true;
                case Gtol g: g.SetText(GtolTextPart, Strip(g.GetText(GtolTextPart))); return true;
                case Note note: note.SetText(Strip(note.GetText())); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Deletes one annotation found by name (ignoring case) by selecting and deleting it. It
        /// returns 1 on success, and 0 when the name is empty or absent, the annotation cannot be
        /// selected, or the delete fails.
        /// </summary>
        static int Delete(ModelDoc2 doc, List<Layout.Ann> anns, string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var ann = anns.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (ann == null) return 0;
            // The selection is cleared before and after, so the delete acts only on this
            // annotation and leaves nothing selected.
            doc.ClearSelection2(true);
            if (!ann.A.Select3(false, null)) return 0;
            var ok = doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
            doc.ClearSelection2(true);
            return ok ? 1 : 0;
        }
    }
}
