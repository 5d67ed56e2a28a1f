/*
 * Lists the annotations of the active drawing sheet with their problem flags, optionally narrowed
 * to one view or to flagged entries only. Layout.Flags receives the full annotation list before
 * any filter is applied, so the flags come from the whole sheet even when a view is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingListAnnotationsTool : ReadTool
    {
        public override string Name { get { return "drawing_list_annotations"; } }
        public override string Description
        {
            get
            {
                return "Every annotation on the active drawing sheet (dimensions, notes, GD&T, datums, symbols) with its name "
                     + "(use it with drawing_delete_annotations), view, value/text, approximate box in sheet mm, and problem flags: "
                     + "imported_model_dimension, duplicate, duplicate_value, suspicious_value, off_sheet, overlaps, dangling.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    "view", S.Str("Only this view ('(sheet)' for sheet-level notes)."),
                    "only_flagged", S.Bool("Only annotations with problems (default false)."));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc dwg = Dwg.Active(ctx);
            List<Layout.Ann> anns = Layout.Annotations(dwg, false);
            // Looked up for each annotation that is listed. An entry with an empty list counts as
            // unflagged.
            var flags = Layout.Flags(dwg, anns);
            string view = a.Str("view");
            // With no view given, every view is included; the view name match ignores case. The
            // returned count is the number of rows left after both filters.
            var rows = anns.Where(x => view == null || string.Equals(x.View, view, StringComparison.OrdinalIgnoreCase))
                           .Where(x => !a.Bool("only_flagged", false) || flags[x].Count > 0)
                           .Select(x => (object)Layout.Row(x, flags[x])).ToList();
            return ToolResult.Data(new Dictionary<string, object> { { "count", rows.Count }, { "annotations", rows } });
        }
    }
}
