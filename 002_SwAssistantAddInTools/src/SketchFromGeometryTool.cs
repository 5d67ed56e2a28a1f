/*
 * Creates a sketch from existing model edges, either by converting them or by offsetting them. It
 * gathers the edges first, then lets SketchOps.Create open the sketch and run a callback that
 * selects the edges and applies one SketchManager operation. The segment count is captured from
 * inside that callback. The action, edge count and segment count are added to the summary returned
 * by Create.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>sketch_from_geometry: a sketch from existing edges, converted or offset (walls, grooves, lips; in context, other components' edges).</summary>
    internal sealed class SketchFromGeometryTool : SwTool
    {
        public override string Name => "sketch_from_geometry";
        public override string Description =>
            "Create a 2D sketch from existing model edges: 'convert' copies them into the sketch (Convert Entities), " +
            "'offset' offsets them by offset_mm (Offset Entities) - walls, grooves, lips. Sketch on a plane (front/top/right " +
            "or a plane name) or a planar face (face_id). Edges from edge_ids, the edges of face_ids, or an 'edges' selector; " +
            "while a part is edited in context (in_context), edges of other components. Returns the sketch and its dimensions.";

        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("action", S.Str("convert (default) or offset (default when offset_mm is given).", "convert", "offset")),
            ("plane", S.Str("'front', 'top', 'right' or a plane feature name.")),
            ("face_id", S.Str("Planar face id to sketch on (instead of plane).")),
            Feat.SketchFaceSelector,
            ("name", S.Str("Name for the sketch.")),
            ("edge_ids", S.Arr(S.Str("Edge id"), "Edges to use (find_entities ids).")),
            ("face_ids", S.Arr(S.Str("Face id"), "Faces whose edges to use.")),
            Feat.EdgeSelector,
            ("offset_mm", S.Num("offset: distance (positive outward).")),
            ("reverse", S.Bool("offset: to the other side.")),
            ("both_directions", S.Bool("offset: to both sides.")),
            ("fully_define", S.Bool("Fully define the sketch relative to the origin (default true).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Offset becomes the default only when offset_mm is given. Otherwise the default is
            // convert.
            string action = a.Str("action", a.Has("offset_mm") ? "offset" : "convert");
            // An explicit offset with no distance is refused before any sketch is made.
            if (action == "offset" && !a.Has("offset_mm")) throw new ToolException("offset needs offset_mm.");
            // The edges are gathered before the sketch opens, and their count also goes into the
            // error text and the summary.
            var edges = Feat.Edges(ctx, doc, a);
            int segments = 0;
            var summary = SketchOps.Create(ctx, doc, a, b =>
            {
                var sm = doc.SketchManager;
                // The selection is cleared first, so that only these edges, each appended in turn,
                // feed the operation. Any edge that cannot be selected stops the tool.
                doc.ClearSelection2(true);
                foreach (var e in edges)
                    if (!((Entity)e).Select4(true, null)) throw new ToolException("Could not select an edge.");
                // The offset_mm value is passed through U.M and negated when reverse is set.
                // both_directions is passed straight on.
                bool ok = action == "offset"
                    ? sm.SketchOffset2(U.M(a.Num("offset_mm", 0)) * (a.Bool("reverse", false) ? -1 : 1), a.Bool("both_directions", false), false, 0, 0, true)
                    : sm.SketchUseEdge3(false, false);
                if (!ok) throw new ToolException($"SOLIDWORKS could not {action} the {edges.Count} edge(s) into the sketch.");
                // The count comes from the active sketch after the operation. It is 0 when there
                // is no sketch or no segments.
                segments = (sm.ActiveSketch?.GetSketchSegments() as object[])?.Length ?? 0;
            });
            summary["action"] = action;
            summary["edges"] = edges.Count;
            summary["segments_created"] = segments;
            return ToolResult.Data(summary);
        }
    }
}
