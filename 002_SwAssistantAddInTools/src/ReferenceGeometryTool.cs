/*
 * Creates an axis, a reference point or a coordinate system from named references. The reference
 * list must not be empty. The selection is cleared and the last feature's name is recorded, then
 * the type decides how the references are selected and which insert call runs; each failure
 * becomes a ToolException. On success the selection is cleared again, and the new feature is
 * obtained through Sel.New from the recorded name and the type string before going to Feat.Finish.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class ReferenceGeometryTool : SwTool
    {
        public override string Name { get { return "reference_geometry"; } }
        public override string Description
        {
            get
            {
                return "Reference geometry beyond planes: 'axis' (from a cylindrical face, a linear edge, "
                    + "two planes, or two points), 'point' (arc/face center, intersection, projection, "
                    + "along a curve), 'coordinate_system' (origin vertex/point + X and optional Y "
                    + "direction edges; used for mass properties, export and mates).";
            }
        }
        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "type", "references" },
                    new S.Field("type", S.Str("What to create.", "axis", "point", "coordinate_system")),
                    new S.Field("references", S.Arr(S.Str("Entity id or plane/feature name"),
                        "References. coordinate_system: [origin, x_direction, y_direction?].")),
                    new S.Field("point_type", S.Str("point: construction method.",
                        "center_edge", "face_center", "intersection", "projection", "along_curve")),
                    new S.Field("distance_mm", S.Num("point along_curve: distance from the curve start.")),
                    new S.Field("count", S.Int("point along_curve: number of points (default 1).")),
                    new S.Field("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var m = ctx.Doc;
            var refs = a.StrList("references");
            // This check runs before any selection, so an empty list leaves the document's
            // selection untouched.
            if (refs.Count == 0)
                throw new ToolException("Provide references.");
            Sel.Clear(m);
            var prev = Feat.Last(m)?.Name;
            switch (a.ReqStr("type"))
            {
                case "axis":
                    // Every reference is selected with mark 0. The kind of axis follows from what
                    // is selected, such as one cylindrical face or two planes, as the error
                    // message lists.
                    foreach (var r in refs) Sel.Add(ctx, m, r, 0);
                    if (!m.InsertAxis2(true))
                        throw new ToolException(
                            "Axis failed. Use a cylindrical face, a linear edge, two planes or two points.");
                    break;
                case "point":
                    foreach (var r in refs) Sel.Add(ctx, m, r, 0);
                    var ptype = a.Str("point_type", "center_edge");
                    // point_type defaults to center_edge. That value, like any unrecognised one,
                    // maps to an arc or ellipse center point.
                    var pt = ptype == "face_center" ? swRefPointType_e.swRefPoint_FaceCenter
                        : ptype == "intersection" ? swRefPointType_e.swRefPoint_Intersection
                        : ptype == "projection" ? swRefPointType_e.swRefPoint_Projection
                        : ptype == "along_curve" ? swRefPointType_e.swRefPoint_AlongCurve_UseValue
                        : swRefPointType_e.swRefPoint_ArcOrEllipseCenter;
                    // distance_mm and count are passed for every point type and default to 0 mm
                    // and 1. A null or empty returned array counts as failure.
                    object[] pts = m.FeatureManager.InsertReferencePoint((int)pt, 0,
                        U.M(a.Num("distance_mm", 0)), a.Int("count", 1)) as object[];
                    if (pts == null || pts.Length == 0)
                        throw new ToolException("Reference point failed for these references.");
                    break;
                case "coordinate_system":
                    // Marks 1, 2 and 4 give the origin, the X direction and the optional Y
                    // direction their roles. Any references after the third are ignored.
                    Sel.Add(ctx, m, refs[0], 1);
                    if (refs.Count > 1) Sel.Add(ctx, m, refs[1], 2);
                    if (refs.Count > 2) Sel.Add(ctx, m, refs[2], 4);
                    if (m.FeatureManager.InsertCoordinateSystem(false, false, false) == null)
                        throw new ToolException("Coordinate system failed.");
                    break;
                default:
                    // This is reached after the selection was cleared, so an unknown type leaves
                    // nothing selected.
                    throw new ToolException("type must be axis, point or coordinate_system.");
            }
            Sel.Clear(m);
            return ToolResult.Data(Feat.Finish(m, Sel.New(m, prev, a.ReqStr("type")), a, null));
        }
    }
}
