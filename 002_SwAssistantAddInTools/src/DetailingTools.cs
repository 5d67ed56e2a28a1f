using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Notes for assembly drawings: general notes, material/finish/'UNLESS OTHERWISE SPECIFIED…' blocks, or a callout with a leader to an edge/face.</summary>
    internal sealed class DrawingNoteTool : SwTool
    {
        public override string Name { get { return "drawing_add_note"; } }
        public override string Description
        {
            get { return "Add a note: on the drawing sheet (general notes, material/finish, 'UNLESS OTHERWISE SPECIFIED…', assembly instructions), or - with view and entity_id - a callout with a LEADER pointing at an edge or face in a view (colour, area or side callouts such as 'OUTER SIDE')."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "text", "position_mm" }, new (string, object)[] {
                    ("text", S.Str("Note text; use \\n for new lines.")),
                    ("position_mm", S.Arr(S.Num(), "Position [x,y] of the text on the sheet (mm).")),
                    ("view", S.Str("Leader callout: the view the note belongs to.")),
                    ("entity_id", S.Str("Leader callout: the edge/face/vertex the leader points at (find_entities with document=<model>).")),
                    ("height_mm", S.Num("Text height (default: document standard).")),
                    ("append_to", S.Str("Name of an existing sheet note (the general notes block) to add these lines to, numbered on from its last line - one notes list, not a second block.")),
                });
            }
        }
        /// <summary>
        /// Matches a leading "1. " or "2) " style number; whitespace must follow, so a line like
        /// "10.5 mm" does not count as numbered.
        /// </summary>
        private static readonly Regex NumberedLine = new Regex(@"^(\d+)[.)]\s");

        /// <summary>The sheet's general-notes block, by name or inferred from its content.</summary>
        private static Layout.Ann NotesBlock(DrawingDoc drw, string name)
        {
            // Only visible notes placed on the sheet itself are candidates; notes inside views are
            // never extended.
            var notes = Layout.Annotations(drw).Where(x => x.View == "(sheet)" && x.Kind == "note" && !x.Hidden).ToList();
            // A name given by the caller must match, ignoring case; a wrong name throws instead of
            // silently creating a second block.
            if (name != null) return notes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ToolException("No sheet note named '" + name + "' on this sheet (drawing_list_annotations lists them).");
            // With no name, the longest sheet note with at least three numbered lines is taken;
            // null when none qualifies, which leads to inserting a new note.
            return notes.Where(x => (x.Text ?? "").Split('\n').Count(l => NumberedLine.IsMatch(l.Trim())) >= 3).OrderByDescending(x => (x.Text ?? "").Length).FirstOrDefault();
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Selection is cleared first so the new note does not attach to whatever the user had
            // selected.
            var drw = Dwg.Active(ctx); var doc = (ModelDoc2)drw; doc.ClearSelection2(true);
            var leader = a.Has("entity_id");
            // Literal "\n" sequences from the caller become real line breaks before symbol
            // encoding.
            var text = SwSymbols.Encode(DrawingDimensionPlanTool.CountStyle(a.ReqStr("text").Replace("\\n", "\n")));
            // Appending is tried only for notes without a leader, when append_to is given or the
            // text starts with a number. A block starting with DRAFT is left alone, and with no
            // usable block the code falls through to a new note.
            if (!leader && (a.Has("append_to") || NumberedLine.IsMatch(text.TrimStart()))) { var block = NotesBlock(drw, a.Str("append_to")); if (block != null && !(block.Text ?? "").TrimStart().StartsWith("DRAFT", StringComparison.OrdinalIgnoreCase) && block.A.GetSpecificAnnotation() is Note n0)
            {
                // CR and trailing whitespace are stripped so new lines follow the last line
                // without a blank gap.
                var lines = (n0.GetText() ?? "").Replace("\r", "").TrimEnd().Split('\n').ToList();
                // Continues from the highest existing number, or 0 if none: a block numbered 1-4
                // given two lines yields "5." and "6.", with numbered_to 6.
                var next = lines.Select(l => NumberedLine.Match(l.Trim())).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
                var added = 0;
                // Blank input lines are dropped and use up no number.
                foreach (var raw in text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    // Any number the caller wrote is removed and replaced by the running number.
                    lines.Add(next + 1 + "." + " " + NumberedLine.Replace(raw, "").Trim()); next++; added++;
                }
                n0.SetText(string.Join("\n", lines)); doc.GraphicsRedraw2();
                return ToolResult.Data(new Dictionary<string, object> { { "note", block.Name }, { "appended", added }, { "numbered_to", next } });
            } }
            // With entity_id, the entity is selected in the view so the inserted note gets it as
            // its leader target.
            if (leader) Dwg.SelectInView(ctx, drw, Dwg.Find(drw, a.ReqStr("view")), new[] { a.Str("entity_id") }, false, true);
            else ((ModelDoc2)drw).Extension.SelectByID2("", "SHEET", 0, 0, 0, false, 0, null, 0);
            var note = doc.InsertNote(text) as Note ?? throw new ToolException("Could not insert the note.");
            // Height is changed only when requested; otherwise the document standard applies.
            if (a.Has("height_mm")) note.SetHeight(U.M(a.Num("height_mm", 3.5)));
            var pos = Dwg.Pos(a, "position_mm"); var ann = (Annotation)note.GetAnnotation();
            // Leader setup failures are ignored here; the result reports whether a leader actually
            // exists.
            if (leader) { try { ann.SetLeader3((int)swLeaderStyle_e.swSTRAIGHT, 0, true, false, false, false); } catch { } }
            ann.SetPosition2(pos[0], pos[1], 0);
            doc.ClearSelection2(true);
            // The leader flag is read back from the annotation, not assumed from the request.
            var r = new Dictionary<string, object> { { "note", (string)ann.GetName() } }; if (leader) { bool has = false; try { has = (bool)ann.GetLeader(); } catch { } r["leader"] = has; }
            return ToolResult.Data(r);
        }
    }

    /// <summary>Revision table management and revision symbols following the company conventions
    /// (revision table at the top right, triangle revision symbols).</summary>
    internal sealed class DrawingReviseTool : SwTool
    {
        public override string Name { get { return "drawing_revise"; } }
        public override string Description
        {
            get { return "Revise the active drawing following the company conventions: adds a revision row (creating a revision table if missing), fills its description/date/approver columns, and places a revision symbol (triangle 'delta') next to each changed item. Call after the model/annotations were updated."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "revision", "description", "changes" }, new (string, object)[] {
                    ("revision", S.Str("New revision label, e.g. 'B' or '02'.")),
                    ("description", S.Str("Change description for the revision table.")),
                    ("changes", S.Arr(S.Obj(new[] { "position_mm" }, new (string, object)[] {
                        ("position_mm", S.Arr(S.Num(), "Where to place the revision triangle [x,y] (sheet mm), next to the changed dimension/feature.")),
                        ("what", S.Str("Short note of what changed here."))
                    }), "Locations of changes.")),
                    ("columns", new Dictionary<string, object> { { "type", "object" }, { "additionalProperties", new Dictionary<string, object> { { "type", "string" } } },
                        { "description", "Extra column values by column title, e.g. {\"DATE\":\"2026-09-26\",\"APPROVED\":\"MR\",\"ECO\":\"1234\"}." } }),
                    ("table_position_mm", S.Arr(S.Num(), "Where to put a new revision table (default top-right).")),
                    ("sync_properties", S.Bool("Also move the Revision property of the drawing and of its model from the previous revision to the new one (default true).")),
                    ("symbol_shape", S.Str("Revision symbol shape (default triangle, per company conventions).", new[] { "triangle", "circle", "hexagon", "square" }))
                });
            }
        }
        private static swBalloonStyle_e Shape(string s)
        {
            // Null or unrecognised shapes fall back to the triangle.
            switch (s ?? "") { case "circle": return swBalloonStyle_e.swBS_Circular; case "hexagon": return swBalloonStyle_e.swBS_Hexagon; case "square": return swBalloonStyle_e.swBS_Square; default: return swBalloonStyle_e.swBS_Triangle; }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx); var doc = (ModelDoc2)drw; var sheet = (Sheet)drw.GetCurrentSheet();
            var table = sheet.RevisionTable as RevisionTableAnnotation; var created = false;
            if (table == null)
            {
                var d = U.Arr(sheet.GetProperties2());
                // Sheet properties 5 and 6 are used as width and height in metres; the length
                // check guards index 6, and 0.42 x 0.297 m is used when unavailable.
                var w = d != null && d.Length > 6 ? d[5] : 0.42;
                var h = d != null && d.Length > 6 ? d[6] : 0.297;
                var p = a.Vec("table_position_mm");
                // By default the table's top-right anchor sits 10 mm in from the sheet corner,
                // e.g. (0.41, 0.287) m on a 0.42 x 0.297 m sheet.
                table = sheet.InsertRevisionTable2(true, p != null ? U.M(p[0]) : w - U.M(10), p != null ? U.M(p[1]) : h - U.M(10), (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight, "", (int)swRevisionTableSymbolShape_e.swRevisionTable_TriangleSymbol, true) as RevisionTableAnnotation
                    ?? throw new ToolException("Could not insert a revision table.");
                created = true;
            }
            var tbl = (TableAnnotation)table;
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Column titles are matched ignoring case; every value is converted to a string.
            var colArgs = a.Obj("columns"); if (colArgs != null) foreach (var kv in colArgs.Raw) columns[kv.Key] = Convert.ToString(kv.Value);
            var rev = a.ReqStr("revision");
            // Captured before the new row is added; this is the value the Revision properties are
            // moved from.
            var previous = Revise.Current(drw);
            var filled = Revise.AddRow(table, rev, a.ReqStr("description"), columns);
            var updated = new List<string>();
            // No previous revision means no property sync, e.g. on the first revision.
            if (!string.IsNullOrEmpty(previous) && a.Bool("sync_properties", true))
            {
                updated.AddRange(Revise.SetProperties(doc, previous, rev).Select(p => doc.GetTitle() + ": " + p));
                // Models opened read-only are skipped rather than failing the whole revision.
                foreach (var model in Revise.Models(ctx.App, doc).Where(m => !m.IsOpenedReadOnly())) updated.AddRange(Revise.SetProperties(model, previous, rev).Select(p => model.GetTitle() + ": " + p));
            }

            int symbols = 0;
            foreach (var ch in a.Objects("changes"))
            {
                var pos = Dwg.Pos(ch, "position_mm");
                // Each symbol is inserted with nothing selected.
                doc.ClearSelection2(true);
                var note = drw.InsertRevisionSymbol(pos[0], pos[1]);
                // Failed insertions are skipped and not counted; every symbol gets the same shape.
                if (note != null) { note.SetBalloon((int)Shape(a.Str("symbol_shape", "triangle")), 0); symbols++; }
            }
            doc.ForceRebuild3(false);
            return ToolResult.Data(new Dictionary<string, object> { { "revision", rev }, { "revision_table_created", created }, { "columns_filled", filled },
                { "revision_symbols", symbols }, { "columns", Enumerable.Range(0, tbl.ColumnCount).Select(c => tbl.GetColumnTitle(c)).ToArray() }, { "previous_revision", previous }, { "revision_properties_updated", updated },
                { "hint", "Save the drawing and its model. If this item is used in assemblies, run revision_cascade (preview, then apply) so the drawings above it whose BOM shows its revision are revised too." } });
        }
    }

}
