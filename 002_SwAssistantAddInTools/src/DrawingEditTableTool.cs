/*
 * Finds a table annotation on the active drawing sheet by name, optionally writes some of its
 * cells, and returns the whole table. Each requested cell goes through the same steps: range
 * check, conversion of Ø and ↓ to SOLIDWORKS' diameter and depth tokens, write, rebuild, and
 * read-back. A cell that reverts stops the run with an explanation. Tokens are turned back into Ø
 * and ↓ in error messages and in the returned rows, so callers only see the plain symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Read or edit a hole/positions/general table by its annotation name and cell coordinates. Without "cells" the
    /// table is returned; with "cells" (0-based row/column, new "text") those cells are set.
    /// </summary>
    internal sealed class DrawingEditTableTool : SwTool
    {
        public override string Name { get { return "drawing_edit_table"; } }
        public override string Description
        {
            get
            {
                return "Read or edit a table on the active drawing (hole table, positions/levels table, general table) by its annotation "
                     + "name from drawing_list_annotations: without cells it returns every row; cells [{row, column, text}] set those "
                     + "cells (row 0 is the first row; Ø as 'Ø' and depth as '↓' are written as SOLIDWORKS' symbols). A hole table's "
                     + "SIZE must read the hole's true size and depth.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "table" },
                    "table", S.Str("The table's annotation name (drawing_list_annotations), e.g. 'DetailItem287'."),
                    "cells", S.Arr(S.Obj(new[] { "row", "column", "text" },
                        "row", S.Int("Row index (0 = first)."), "column", S.Int("Column index (0 = first)."),
                        "text", S.Str("New text.")), "Cells to set (none: read the table)."));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc dwg = Dwg.Active(ctx);
            string name = a.ReqStr("table");
            // Only annotations of kind tableannotation are matched, and the name comparison
            // ignores case, so 'detailitem287' finds 'DetailItem287'. The first match wins.
            Layout.Ann ann = Layout.Annotations(dwg, false).FirstOrDefault(x => x.Kind == "tableannotation" && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                             ?? throw new ToolException("No table '" + name + "' on this sheet (drawing_list_annotations lists the tables as kind tableannotation).");
            // The annotation must also cast to TableAnnotation. A name match whose specific
            // annotation is of another type ends here.
            SolidWorks.Interop.sldworks.TableAnnotation table = ann.A.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.TableAnnotation;
            if (table == null) throw new ToolException("'" + name + "' is not a table.");

            List<string> changed = new List<string>();
            foreach (Args c in a.Objects("cells"))
            {
                // A missing row or column defaults to -1, which the range check below rejects just
                // like an index at or past RowCount or ColumnCount.
                int row = c.Int("row", -1), col = c.Int("column", -1);
                if (row < 0 || col < 0 || row >= table.RowCount || col >= table.ColumnCount)
                    throw new ToolException(string.Format("Cell {0},{1} is outside the table ({2} rows x {3} columns).", row, col, table.RowCount, table.ColumnCount));
                // Both Ø and ⌀ map to the diameter token, and ↓ maps to the depth token. Missing
                // text becomes an empty cell. Example: 'Ø6 ↓10' is written as '<MOD-DIAM>6
                // <HOLE-DEPTH>10'.
                string want = (c.Str("text") ?? "").Replace("Ø", "<MOD-DIAM>").Replace("⌀", "<MOD-DIAM>").Replace("↓", "<HOLE-DEPTH>");
                table[row, col] = want;
                // The rebuild lets SOLIDWORKS recompute the table before the read-back. If the
                // rebuild fails, the failure is ignored so the check below still runs.
                try { ((ModelDoc2)dwg).ForceRebuild3(false); } catch { }
                // SOLIDWORKS may recompute a table and restore its own values after the edit: read what the cell holds now.
                string kept = table[row, col] ?? "";
                // The comparison trims both sides and is case-sensitive. An exception here leaves
                // cells set earlier in the loop changed; nothing is rolled back.
                if (!string.Equals(kept.Trim(), want.Trim(), StringComparison.Ordinal))
                    throw new ToolException(string.Format("Cell {0},{1} did not keep the new text (it reads '{2}' again): ", row, col,
                                kept.Replace("<MOD-DIAM>", "Ø").Replace("<HOLE-DEPTH>", "↓")) +
                          (table.Type == (int)swTableAnnotationType_e.swTableAnnotation_HoleChart
                               ? "SOLIDWORKS recomputes its hole table. Delete the table (drawing_delete_annotations) and place the holes again with "
                                 + "drawing_dimension_plan kind hole_table - SydaVik then writes its own table with each hole's true size and depth."
                               : "SOLIDWORKS recomputes this table."));
                // The report uses the caller's text, not the token form that was written.
                changed.Add(string.Format("{0},{1} = {2}", row, col, c.Str("text")));
            }
            var rows = new List<object>();
            // Every cell is read back after all edits, with tokens converted back to symbols, so
            // the output matches the style of the input.
            for (int r = 0; r < table.RowCount; r++)
            {
                List<string> cols = new List<string>();
                for (int k = 0; k < table.ColumnCount; k++)
                    cols.Add((table[r, k] ?? "").Replace("<MOD-DIAM>", "Ø").Replace("<HOLE-DEPTH>", "↓"));
                rows.Add(cols);
            }
            ((ModelDoc2)dwg).GraphicsRedraw2();
            return ToolResult.Data(new Dictionary<string, object> { { "table", name }, { "changed", changed }, { "rows", rows } });
        }
    }
}
