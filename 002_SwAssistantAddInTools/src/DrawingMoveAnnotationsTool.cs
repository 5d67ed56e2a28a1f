/*
 * Moves a batch of existing annotations on the active drawing sheet in two passes. The first pass
 * resolves each placement to exactly one annotation and checks its position against the sheet
 * size. The second pass then moves them in request order. A refused move stops the batch and
 * returns an error result listing the moves already made. Otherwise the view is redrawn once at
 * the end, and each result reports the position read back and, for tables, the drawn box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingMoveAnnotationsTool : SwTool
    {
        public override string Name => "drawing_move_annotations";
        public override string Description => "Precisely reposition existing drawing annotations in one batch for aligned, readable dimension groups. Preserves dimension values and feature attachments. Use names from drawing_list_annotations; validates all targets before starting. Reports partial progress if SOLIDWORKS refuses a move. Then recheck the layout visually.";

        public override Dictionary<string, object> Schema => S.Obj(
            new[] { "placements" },
            "placements", S.Arr(S.Obj(
                new[] { "name", "position_mm" },
                "name", S.Str("Exact annotation name."),
                "view", S.Str("View name when annotation name is ambiguous."),
                "position_mm", S.Arr(S.Num(""), "Text anchor [x,y] in sheet mm, from lower-left. A table's anchor is its corner, not its centre - the result gives the box it draws.")), "1 to 60 placements on the active sheet."));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var m = (ModelDoc2)drw;
            var s = Layout.SheetSize(drw);
            var anns = Layout.Annotations(drw, false);
            var placements = a.Objects("placements");
            // A count of 0 or 61 is rejected before any name is looked up.
            if (placements.Count < 1 || placements.Count > 60) throw new ToolException("Provide between 1 and 60 placements.");

            // Validate every target AND every resulting position BEFORE the first
            // move. A refused position never clamps silently.
            var resolved = new List<(Layout.Ann T, double[] P)>();
            foreach (var placement in placements)
            {
                var name = placement.ReqStr("name");
                var view = placement.Str("view");
                // The view filter applies only when a view is given. A name shared by two views
                // with no view supplied yields two hits and fails below.
                var hits = anns.Where(x => x.Name == name && (view == null || x.View == view)).ToList();
                if (hits.Count != 1) throw new ToolException("Annotation name is missing or ambiguous: " + name);
                // Comparing by reference catches the same annotation listed twice, even when one
                // entry names its view and the other does not.
                if (resolved.Any(x => ReferenceEquals(x.T, hits[0]))) throw new ToolException("Duplicate annotation target: " + name);
                if (hits[0].Kind == "gtol" && hits[0].Riding)
                    throw new ToolException(name + " hangs under its dimension and moves with it - move that dimension instead.");
                var p = Dwg.Pos(placement, "position_mm");
                // NaN and infinity are checked first because every comparison with NaN is false,
                // so NaN would pass the bounds tests. The edges are inclusive: 0 and the exact
                // sheet width or height are accepted.
                if (p.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || p[0] < 0 || p[1] < 0 || p[0] > s[0] || p[1] > s[1])
                    throw new ToolException("Annotation position must be within the sheet: " + name);
                resolved.Add((hits[0], p));
            }

            var results = new List<object>();
            foreach (var (t, p) in resolved)
            {
                // A false return aborts at this target. Moves already applied are not reverted,
                // and `moved` lists only those.
                if (!t.A.SetPosition2(p[0], p[1], 0))
                {
                    var r = ToolResult.Data(new
                    {
                        moved = results,
                        failed = t.Name,
                        message = "SOLIDWORKS refused this position. Earlier moves remain applied; inspect before retrying."
                    });
                    r.IsError = true;
                    return r;
                }
                // The position is read back rather than echoing the request. If none comes back,
                // `position_mm` is null.
                var now = U.Arr(t.A.GetPosition());
                double[] box = null;
                // Any failure measuring the table is swallowed and leaves `box_mm` null. Otherwise
                // each value is converted and rounded to 0.1.
                if (t.Kind == "tableannotation") { try { box = Layout.DrawnBox(t.A); } catch { } }
                results.Add(new { name = t.Name, view = t.View, position_mm = now == null ? null : now.Select(U.Mm).ToArray(),
                    box_mm = box != null ? box.Select(v => Math.Round(U.Mm(v), 1)).ToArray() : null });
            }
            // The redraw happens only on the success path, not after a refused move.
            m.GraphicsRedraw2();
            return ToolResult.Data(new
            {
                moved = results,
                next = "Run drawing_check and inspect dimension alignment, spacing, leaders and legibility. Positions alone do not establish aesthetic quality."
            });
        }
    }
}
