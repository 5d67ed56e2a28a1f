/*
 * Exposes sketch creation as a tool with three parts: a fixed name, the description shown to
 * callers and an argument schema, plus an Execute that hands all SOLIDWORKS work to
 * SketchOps.Create. Create selects the plane or face and enters sketch mode. It then calls back
 * into Execute's lambda, which passes each entity object to the SketchBuilder. Unless fully_define
 * is false, Create then fully defines the sketch, closes it and returns a summary dictionary. The
 * tool keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// create_sketch: brings the semantic sketch entities into a sketch through SolidWorks
    /// modeling operations only (SketchManager). The sketch is then fully defined unless
    /// fully_define=false, with relations and driving dimensions from the sketch origin, so
    /// it is immediately editable with set_dimension.
    /// </summary>
    internal sealed class CreateSketchTool : SwTool
    {
        public override string Name { get { return "create_sketch"; } }

        public override string Description
        {
            get
            {
                // This is caller-facing text only. Nothing in this class enforces the mm units,
                // the plane-to-axis mapping or the closed-profile rule it states, so the text has
                // to be kept in step with the code that reads the points.
                return "Create a 2D sketch on a plane or planar face with lines, rectangles, circles, "
                     + "arcs, slots, polygons, polylines, splines and centerlines, then exit the sketch. "
                     + "Sizes get driving dimensions and the sketch is fully defined relative to the origin "
                     + "by default (relations + position dimensions), so it can be edited later with "
                     + "set_dimension. All values in mm. coordinates='sketch' (default): 2D [x,y] in the "
                     + "sketch plane - Front: x→X, y→Y; Top: x→X, y→-Z; Right: x→-Z, y→Y. coordinates='model': 3D [x,y,z] model points projected onto the "
                     + "sketch (best for sketches on faces; use face centers from find_entities). Profiles "
                     + "for extrude must be closed. Revolve profiles need exactly one centerline as the axis.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // The leading arrays name the required keys: only entities at the top level, and
                // only type inside each entity. Plane, face_id and every geometry field are
                // therefore optional, and a missing one is dealt with where it is read. Create
                // treats coordinates as model only for the exact string model; any other value,
                // including none, gives sketch coordinates. Create defaults fully_define to true,
                // matching the text here.
                return S.Obj(new[] { "entities" },
                    new ValueTuple<string, object>("plane", S.Str("'front', 'top', 'right' or a plane feature name.")),
                    new ValueTuple<string, object>("face_id", S.Str("Planar face id to sketch on (instead of plane).")),
                    Feat.SketchFaceSelector,
                    new ValueTuple<string, object>("name", S.Str("Name for the sketch, e.g. 'BaseProfile'.")),
                    new ValueTuple<string, object>("coordinates", S.Str("Coordinate space for points.", "sketch", "model")),
                    new ValueTuple<string, object>("fully_define", S.Bool("Add relations and position dimensions so the sketch is fully defined relative to the origin (default true).")),
                    new ValueTuple<string, object>("entities", S.Arr(
                        S.Obj(new[] { "type" },
                            new ValueTuple<string, object>("type", S.Str("Entity type.",
                                "line", "centerline", "rectangle", "center_rectangle", "circle", "arc",
                                "slot", "polygon", "polyline", "spline", "point")),
                            new ValueTuple<string, object>("start", S.Arr(S.Num(), "line/centerline/arc/slot start point")),
                            new ValueTuple<string, object>("end", S.Arr(S.Num(), "line/centerline/arc/slot end point")),
                            new ValueTuple<string, object>("corner1", S.Arr(S.Num(), "rectangle corner")),
                            new ValueTuple<string, object>("corner2", S.Arr(S.Num(), "rectangle opposite corner")),
                            new ValueTuple<string, object>("center", S.Arr(S.Num(), "center point (center_rectangle, circle, arc, polygon) or the point location")),
                            new ValueTuple<string, object>("width", S.Num("center_rectangle width or slot width (mm)")),
                            new ValueTuple<string, object>("height", S.Num("center_rectangle height (mm)")),
                            new ValueTuple<string, object>("radius", S.Num("circle/polygon radius (mm)")),
                            new ValueTuple<string, object>("diameter", S.Num("circle/polygon diameter (mm), alternative to radius")),
                            new ValueTuple<string, object>("direction", S.Str("arc direction from start to end", "ccw", "cw")),
                            new ValueTuple<string, object>("sides", S.Int("polygon side count")),
                            new ValueTuple<string, object>("inscribed", S.Bool("polygon: radius is to vertices (true) or flats (false)")),
                            new ValueTuple<string, object>("points", S.Arr(S.Arr(S.Num(), "point"), "polyline/spline points")),
                            new ValueTuple<string, object>("closed", S.Bool("polyline: close back to the first point (default true)")),
                            new ValueTuple<string, object>("construction", S.Bool("make construction geometry")),
                            new ValueTuple<string, object>("dimension", S.Bool("add driving dimensions (default true)"))),
                        "Sketch entities.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // The lambda runs inside Create only after the target is selected and the sketch is
            // open for editing, with AddToDB set and inference switched off. If Create throws
            // first, for a drawing or when sketch mode is not entered, no entity is added.
            var summary = SketchOps.Create(ctx, doc, a, b =>
            {
                // Entities are added in array order, one Add call each. A failing Add propagates
                // out of Create, whose finally block still restores the preferences and closes the
                // sketch.
                foreach (var e in a.Objects("entities")) b.Add(e);
            });
            // The summary holds sketch, segments_created, definition and dimensions, plus
            // defined_by and warnings when present.
            return ToolResult.Data(summary);
        }
    }
}
