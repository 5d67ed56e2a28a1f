/*
 * Reports the active drawing's state: its title, sheet names, current sheet and that sheet's
 * format. When the current sheet returns at least seven properties, it adds the scale, projection
 * and size. It then lists every view, the revision table rows with the current revision, and the
 * document's custom properties.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingInfoTool : ReadTool
    {
        public override string Name { get { return "get_drawing_info"; } }
        public override string Description => "Active drawing: sheets (size, scale, format), views with outlines (sheet mm) and dimensions, revision table rows, and custom properties. Use the outlines to place annotations with position_mm.";

        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None); }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)drw;
            Sheet sheet = (Sheet)drw.GetCurrentSheet();
            double[] props = U.Arr(sheet.GetProperties2());
            var data = new Dictionary<string, object>
            {
                { "title", doc.GetTitle() },
                { "sheets", drw.GetSheetNames() },
                { "current_sheet", sheet.GetName() },
                { "sheet_format", sheet.GetTemplateName() }
            };
            if (props != null && props.Length >= 7)
            {
                // The scale text comes from properties 2 and 3, so values 1 and 2 give '1:2'. A
                // non-zero property 4 means first angle.
                data["sheet_scale"] = string.Format("{0}:{1}", props[2], props[3]);
                data["projection"] = props[4] != 0 ? "first angle" : "third angle";
                data["sheet_size_mm"] = new double[] { U.Mm(props[5]), U.Mm(props[6]) };
            }

            data["views"] = Dwg.Views(drw).Select(v => Dwg.ViewInfo(v, drw)).ToList();
            RevisionTableAnnotation rt = Dwg.RevisionTable(drw);
            if (rt != null)
            {
                TableAnnotation table = (TableAnnotation)rt;
                var rows = new List<object>();
                // Each row becomes an array of cell texts indexed by column, in table order.
                for (int r = 0; r < table.RowCount; r++)
                {
                    rows.Add(Enumerable.Range(0, table.ColumnCount).Select(c => table[r, c]).ToArray());
                }

                data["revision_table"] = new Dictionary<string, object> { { "current_revision", Revise.Current(drw) }, { "rows", rows } };
            }
            else
            {
                // A drawing without a revision table still gets the key, set to null, so callers
                // can tell that none exists.
                data["revision_table"] = null;
            }

            // An empty configuration name reads the custom properties of the document itself.
            data["custom_properties"] = Props.Read(doc, "");
            return ToolResult.Data(data);
        }
    }
}
