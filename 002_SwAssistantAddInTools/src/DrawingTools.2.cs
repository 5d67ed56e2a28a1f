/*
 * Two drawing tools that write to the active drawing. The note tool selects the sheet, inserts the
 * text, optionally sets its height and moves the note to the requested sheet position. The revise
 * tool finds the current sheet's revision table, or creates one near the top-right corner. It then
 * adds a row with the new revision and any extra column values. When a previous revision exists it
 * optionally updates the Revision property on the drawing and its writable models. Last, it places
 * one revision symbol per listed change and rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>General/technical notes on a drawing sheet (e.g. "UNLESS OTHERWISE SPECIFIED…",
    /// material specification, assembly instructions).</summary>
    internal sealed class DrawingNoteTool : SwTool
    {
        public override string Name { get { return "drawing_add_note"; } }
        public override string Description { get { return "Add a note on the drawing sheet (general notes, material/finish, 'UNLESS OTHERWISE SPECIFIED…', assembly instructions)."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "text", "position_mm" },
                    S.P("text", S.Str("Note text; use \\n for new lines.")),
                    S.P("position_mm", S.Arr(S.Num(""), "Position [x,y] on the sheet (mm).")),
                    S.P("height_mm", S.Num("Text height (default: document standard).")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc dwg = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)dwg;
            // Clearing first and then selecting the sheet keeps an earlier selection from becoming
            // what the note attaches to.
            doc.ClearSelection2(true);
            doc.Extension.SelectByID2("", "SHEET", 0, 0, 0, false, 0, null, 0);
            // The escape sequence backslash-n in the argument is turned into a real line break, so
            // "A\nB" gives a two-line note.
            Note note = doc.InsertNote(a.ReqStr("text").Replace("\\n", "\n")) as Note;
            if (note == null) throw new ToolException("Could not insert the note.");
            // Height is applied only when given; otherwise the note keeps the document's standard
            // height. U.M converts millimetres to the API's metres.
            if (a.Has("height_mm")) note.SetHeight(U.M(a.Num("height_mm", 3.5)));
            // The note is inserted first and moved afterwards, because the note only exists as an
            // annotation once inserted.
            double[] p = Dwg.Pos(a, "position_mm");
            ((Annotation)note.GetAnnotation()).SetPosition2(p[0], p[1], 0);
            // Drops the sheet selection made above so it does not leak into the next tool.
            doc.ClearSelection2(true);
            // The annotation name lets later calls refer to this note.
            return ToolResult.Data(new Dictionary<string, object> { { "note", ((Annotation)note.GetAnnotation()).GetName() } });
        }
    }

    /// <summary>Revises a drawing: adds a revision row (creating a revision table if missing),
    /// fills the Revision/description and extra columns, carries the Revision property over
    /// and places a revision symbol next to every changed item.</summary>
    internal sealed class DrawingReviseTool : SwTool
    {
        public override string Name { get { return "drawing_revise"; } }
        public override string Description { get { return "Revise the active drawing following the company conventions: adds a revision row (creating a revision table if missing), fills its description/date/approver columns, and places a revision symbol (triangle 'delta') next to each changed item. Call after the model/annotations were updated."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "revision", "description", "changes" },
                    S.P("revision", S.Str("New revision label, e.g. 'B' or '02'.")),
                    S.P("description", S.Str("Change description for the revision table.")),
                    S.P("changes", S.Arr(S.Obj(new[] { "position_mm" },
                            S.P("position_mm", S.Arr(S.Num(""), "Where to place the revision triangle [x,y] (sheet mm), next to the changed dimension/feature.")),
                            S.P("what", S.Str("Short note of what changed here."))), "Locations of changes.")),
                    S.P("columns", new Dictionary<string, object> { { "type", "object" }, { "additionalProperties", new Dictionary<string, object> { { "type", "string" } } }, { "description", "Extra column values by column title, e.g. {\"DATE\":\"2026-09-26\",\"APPROVED\":\"MR\",\"ECO\":\"1234\"}." } }),
                    S.P("table_position_mm", S.Arr(S.Num(""), "Where to put a new revision table (default top-right).")),
                    S.P("sync_properties", S.Bool("Also move the Revision property of the drawing and of its model from the previous revision to the new one (default true).")),
                    S.P("symbol_shape", S.Str("Revision symbol shape (default triangle, per company conventions).", new[] { "triangle", "circle", "hexagon", "square" })));
            }
        }

        /// <summary>
        /// Maps the symbol_shape text to a balloon style: "circle" gives Circular, while any
        /// unrecognised value, such as "star", falls back to Triangle.
        /// </summary>
        private static swBalloonStyle_e Shape(string s)
        {
            return s == "circle" ? swBalloonStyle_e.swBS_Circular
                 : s == "hexagon" ? swBalloonStyle_e.swBS_Hexagon
                 : s == "square" ? swBalloonStyle_e.swBS_Square
                 : swBalloonStyle_e.swBS_Triangle;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc dwg = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)dwg;
            Sheet sheet = (Sheet)dwg.GetCurrentSheet();
            // The as-cast yields null when the sheet has no revision table, which triggers
            // creation below.
            RevisionTableAnnotation table = sheet.RevisionTable as RevisionTableAnnotation;
            bool created = false;
            if (table == null)
            {
                // Sheet.GetProperties2 holds the sheet width and height in metres at indexes 5 and
                // 6. With fewer than seven entries, 420 × 297 mm is assumed.
                double[] size = U.Arr(sheet.GetProperties2());
                double width = size != null && size.Length > 6 ? size[5] : 0.420;
                double height = size != null && size.Length > 6 ? size[6] : 0.297;
                double[] tp = a.Vec("table_position_mm");
                // With no table_position_mm, the anchor is set 10 mm in from the top-right corner;
                // for a 420 × 297 mm sheet that is (0.410, 0.287) m.
                table = sheet.InsertRevisionTable2(true, tp != null ? U.M(tp[0]) : width - 0.010, tp != null ? U.M(tp[1]) : height - 0.010, 2, "", 3, true) as RevisionTableAnnotation;
                if (table == null) throw new ToolException("Could not insert a revision table.");
                created = true;
            }
            // Kept as a TableAnnotation so the column titles can be listed in the result.
            TableAnnotation t = (TableAnnotation)table;
            // Keys are case-insensitive, so "date" and "DATE" name the same column and the later
            // value wins. Values are stored as text via Convert.ToString.
            var extraCols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Args cols = a.Obj("columns");
            if (cols != null) foreach (var kv in cols.Raw) extraCols[kv.Key] = Convert.ToString(kv.Value);
            string revision = a.ReqStr("revision");
            // The previous revision is captured before Revise.AddRow adds the new row.
            string oldRevision = Revise.Current(dwg);
            var filled = Revise.AddRow(table, revision, a.ReqStr("description"), extraCols);
            List<string> propertiesUpdated = new List<string>();
            // Property sync runs only when a previous revision was found and sync_properties is
            // not false. With no old value there is nothing to rename from.
            if (!string.IsNullOrEmpty(oldRevision) && a.Bool("sync_properties", true))
            {
                // Each reported property is prefixed with its document title, so entries from the
                // drawing and its models can be told apart.
                propertiesUpdated.AddRange(Revise.SetProperties(doc, oldRevision, revision).Select(p => doc.GetTitle() + ": " + p));
                // Models opened read-only are skipped.
                foreach (ModelDoc2 model in Revise.Models(ctx.App, doc).Where(m => !m.IsOpenedReadOnly()))
                    propertiesUpdated.AddRange(Revise.SetProperties(model, oldRevision, revision).Select(p => model.GetTitle() + ": " + p));
            }
            int placed = 0;
            // Each change gets its own symbol at its own position. The selection is cleared before
            // each insert so the previous symbol is not selected.
            foreach (Args ch in a.Objects("changes"))
            {
                double[] p = Dwg.Pos(ch, "position_mm");
                doc.ClearSelection2(true);
                Note rev = dwg.InsertRevisionSymbol(p[0], p[1]) as Note;
                // The shape comes from the top-level symbol_shape, so every symbol in one call
                // looks the same. Only inserts that return a Note are counted, so revision_symbols
                // can be lower than the number of changes.
                if (rev != null) { rev.SetBalloon((int)Shape(a.Str("symbol_shape", "triangle")), 0); placed++; }
            }
            doc.ForceRebuild3(false);
            return ToolResult.Data(new Dictionary<string, object> {
                { "revision", revision },
                { "revision_table_created", created },
                { "columns_filled", filled },
                { "revision_symbols", placed },
                { "columns", Enumerable.Range(0, t.ColumnCount).Select(c => t.GetColumnTitle(c)).ToArray() },
                { "previous_revision", oldRevision },
                { "revision_properties_updated", propertiesUpdated },
                { "hint", "Save the drawing and its model. If this item is used in assemblies, run revision_cascade (preview, then apply) so the drawings above it whose BOM shows its revision are revised too." }
            });
        }
    }
}
