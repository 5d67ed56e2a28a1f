/*
 * Moves a batch of drawing annotations to requested sheet positions in two passes. The first pass
 * matches each placement to exactly one annotation on the active sheet and checks the count,
 * duplicates and sheet bounds, so any bad input throws before anything moves. The second pass
 * applies the moves in order and records the position read back after each one. If SOLIDWORKS
 * refuses a move, an error result lists the moves already made, which stay applied, and the later
 * ones are skipped.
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
        public override string Description =>
            "Precisely reposition existing drawing annotations in one batch for aligned, readable dimension groups. "
            + "Preserves dimension values and feature attachments. Use names from drawing_list_annotations; validates all targets before starting. "
            + "Reports partial progress if SOLIDWORKS refuses a move. Then recheck the layout visually.";
        public override Dictionary<string, object> Schema => S.Obj(new[] { "placements" },
            ("placements", S.Arr(S.Obj(new[] { "name", "position_mm" },
                ("name", S.Str("Exact annotation name.")), ("view", S.Str("View name when annotation name is ambiguous.")),
                ("position_mm", S.Arr(S.Num(), "Text anchor [x,y] in sheet mm, from lower-left."))), "1 to 60 placements on the active sheet.")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx); var doc = (ModelDoc2)drw; var size = Layout.SheetSize(drw); var annotations = Layout.Annotations(drw);
            var placements = a.Objects("placements"); if (placements.Count < 1 || placements.Count > 60) throw new ToolException("Provide between 1 and 60 placements.");
            var targets = new List<(Layout.Ann Annotation, double[] Position)>();
            foreach (var p in placements)
            {
                var name = p.ReqStr("name"); var view = p.Str("view", null);
                // A null view matches every view, so a name shared by two views needs the view to
                // make the match unique.
                var matches = annotations.Where(x => x.Name == name && (view == null || x.View == view)).ToList();
                if (matches.Count != 1) throw new ToolException("Annotation name is missing or ambiguous: " + name);
                // A second placement that resolves to the same annotation is rejected, so each
                // annotation is moved at most once.
                if (targets.Any(x => x.Annotation == matches[0])) throw new ToolException("Duplicate annotation target: " + name);
                // Both axes are bounded by the sheet size from the origin, and points on the edges
                // are accepted.
                var pos = Dwg.Pos(p, "position_mm"); if (pos.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || pos[0] < 0 || pos[1] < 0 || pos[0] > size[0] || pos[1] > size[1]) throw new ToolException("Annotation position must be within the sheet: " + name);
                targets.Add((matches[0], pos));
            }
            var moved = new List<object>();
            foreach (var t in targets)
            {
                if (!t.Annotation.A.SetPosition2(t.Position[0], t.Position[1], 0))
                {
                    var failure = ToolResult.Data(new { moved, failedAnnotation = t.Annotation.Name, followingMovesStopped = "SOLIDWORKS refused this position. Earlier moves remain applied; inspect before retrying." });
                    failure.IsError = true; return failure;
                }
                // The position is read back rather than echoed, because SOLIDWORKS may place the
                // annotation differently; it is null when nothing comes back.
                var actual = U.Arr(t.Annotation.A.GetPosition());
                moved.Add(new { name = t.Annotation.Name, view = t.Annotation.View, position_mm = actual == null ? null : actual.Select(U.Mm).ToArray() });
            }
            // The view is redrawn once, after all the moves succeed.
            doc.GraphicsRedraw2();
            return ToolResult.Data(new { moved, next_step = "Run drawing_check and inspect dimension alignment, spacing, leaders and legibility. Positions alone do not establish aesthetic quality." });
        }
    }
}
