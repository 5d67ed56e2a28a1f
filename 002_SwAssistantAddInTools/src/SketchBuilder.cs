/*
 * Builds geometry in the active SolidWorks sketch from an Args parameter bag. The constructor
 * captures the active sketch and its model-to-sketch transform. Add reads the entity "type" and
 * turns each input point into sketch-plane coordinates through P. It then calls the matching
 * SketchManager create method, optionally dimensions the new segments through Dim, and marks them
 * as construction geometry if asked. Failures throw ToolException, dimensioning problems are only
 * appended to Warnings, and Created keeps a running total across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Adds sketch entities (line, rectangle, circle, arc, slot, polygon, spline,
    /// point, polyline) to the active 2D sketch and dimensions each new segment.</summary>
    internal sealed class SketchBuilder
    {
        private readonly ISldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly SketchManager _sm;
        private readonly Sketch _sketch;
        private readonly bool _modelCoords;
        /// <summary>
        /// _toSketch maps model space into sketch space; _toModel is its inverse, used to place
        /// dimension text and to probe the sketch plane.
        /// </summary>
        private readonly MathTransform _toSketch, _toModel;
        private readonly MathUtility _math;
        /// <summary>
        /// Created accumulates over every Add call on this builder and is never reset.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        public int Created { get; private set; }

        public SketchBuilder(ISldWorks app, ModelDoc2 doc, bool modelCoords)
        {
            _app = app; _doc = doc; _sm = doc.SketchManager;
            // A builder cannot be constructed unless a sketch is open for editing.
            _sketch = _sm.ActiveSketch ?? throw new ToolException("No active sketch.");
            _modelCoords = modelCoords;
            _math = (MathUtility)app.GetMathUtility();
            _toSketch = _sketch.ModelToSketchTransform;
            _toModel = (MathTransform)_toSketch.Inverse();
        }

        // ---------------- coordinates & dimensioning ----------------

        /// <summary>Returns a sketch-plane [x,y] in mm.</summary>
        private double[] P(Args e, string key)
        {
            var v = e.Vec(key) ?? throw new ToolException($"Missing point '{key}'.");
            if (_modelCoords)
            {
                // In model mode a two-component point is promoted to three components only when
                // the sketch normal lines up with a model axis.
                if (v.Length == 2)
                {   // promote [x,y] using the base plane (found by probing)
                    int? k = AxisOfPlane();
                    if (k != null)
                    {
                        int a = k.Value;
                        // ToModel(0,0) is the model position of the sketch origin, and its
                        // component on the normal axis is the plane offset, scaled by 1000 to
                        // match the input vector's units; e.g. normal z with origin at model z
                        // 0.02 turns [5,7] into [5,7,20].
                        double offset = ToModel(0, 0)[a] * 1000.0;   // plane offset along normal
                        v = a == 0 ? new[] { offset, v[0], v[1] }
                          : a == 1 ? new[] { v[0], offset, v[1] }
                          : new[] { v[0], v[1], offset };
                    }
                }
                // A two-component point on a plane that is not axis-aligned stays at length 2 and
                // fails here.
                if (v.Length != 3) throw new ToolException($"'{key}' must be [x,y,z] in model mm when coordinates='model'.");
                var s = Transform(new[] { U.M(v[0]), U.M(v[1]), U.M(v[2]) }, _toSketch);
                // The third sketch-space component is dropped, since entities are created at z =
                // 0.
                return new[] { s[0], s[1] };
            }
            // In sketch mode any components beyond the first two are ignored.
            if (v.Length < 2) throw new ToolException($"'{key}' must be [x,y] in sketch mm.");
            return new[] { U.M(v[0]), U.M(v[1]) };
        }

        private double[] Transform(double[] p, MathTransform t)
        {
            var pt = (MathPoint)_math.CreatePoint(p);
            var r = (MathPoint)pt.MultiplyTransform(t);
            return U.Arr(r.ArrayData);
        }

        /// <summary>Sketch-plane (x,y) -> model space.</summary>
        private double[] ToModel(double x, double y) => Transform(new[] { x, y, 0 }, _toModel);

        /// <summary>Which model axis (0=x,1=y,2=z) is the sketch normal, or null for an off
        /// plane (model coords then genuinely ambiguous for a 2-D point).</summary>
        private int? AxisOfPlane()
        {
            // The sketch origin and the sketch +z point are both mapped into model space; their
            // difference is the plane normal.
            double[] o = Transform(new double[] { 0, 0, 0 }, _toModel);
            double[] n = Transform(new double[] { 0, 0, 1 }, _toModel);
            var d = new[] { n[0] - o[0], n[1] - o[1], n[2] - o[2] };
            for (int i = 0; i < 3; i++)
                if (Math.Abs(Math.Abs(d[i]) - 1.0) < 1e-6) return i;
            return null;
        }

        private double Len(Args e, string key, string altDiameterKey = null)
        {
            // The primary key wins over the diameter key; a diameter is halved after U.M.
            if (e.Has(key)) return U.M(e.ReqNum(key));
            if (altDiameterKey != null && e.Has(altDiameterKey)) return U.M(e.ReqNum(altDiameterKey)) / 2.0;
            throw new ToolException($"Missing '{key}'.");
        }

        private void Dim(SketchSegment seg, double tx, double ty)
        {
            // Selection is cleared first so AddDimension2 acts on this segment alone, and cleared
            // again afterwards so later selections start empty.
            _doc.ClearSelection2(true);
            if (!seg.Select4(false, null)) { Warnings.Add("could not select a segment for dimensioning"); return; }
            // Text positions are given in sketch coordinates and converted, because AddDimension2
            // is passed model-space coordinates here.
            var p = ToModel(tx, ty);
            if (_doc.AddDimension2(p[0], p[1], p[2]) == null)
                Warnings.Add("a dimension could not be added");
            _doc.ClearSelection2(true);
        }

        /// <summary>
        /// A null or non-array result yields no segments; items that are not SketchSegment and
        /// construction segments are filtered out.
        /// </summary>
        private static IEnumerable<SketchSegment> Segs(object o) =>
            ((object[])(o as object[] ?? new object[0])).OfType<SketchSegment>().Where(s => !s.ConstructionGeometry);

        // ---------------- entity dispatch ----------------

        public void Add(Args e)
        {
            string type = e.ReqStr("type").ToLowerInvariant();
            // Dimensioning is on by default and construction is off by default.
            bool dim = e.Bool("dimension", true);
            bool construction = e.Bool("construction", false);
            var created = new List<SketchSegment>();

            switch (type)
            {
                case "line":
                case "centerline":
                {
                    var a = P(e, "start"); var b = P(e, "end");
                    var s = type == "line"
                        ? _sm.CreateLine(a[0], a[1], 0, b[0], b[1], 0)
                        : _sm.CreateCenterLine(a[0], a[1], 0, b[0], b[1], 0);
                    if (s == null) throw new ToolException("Could not create line.");
                    created.Add(s);
                    // Only "line" is dimensioned, never "centerline"; the text sits 0.003 off the
                    // midpoint in both x and y.
                    if (dim && type == "line") Dim(s, (a[0] + b[0]) / 2 + 0.003, (a[1] + b[1]) / 2 + 0.003);
                    break;
                }
                case "rectangle":
                case "center_rectangle":
                {
                    object o; double cx, cy, w, h;
                    if (type == "rectangle")
                    {
                        var c1 = P(e, "corner1"); var c2 = P(e, "corner2");
                        o = _sm.CreateCornerRectangle(c1[0], c1[1], 0, c2[0], c2[1], 0);
                        cx = (c1[0] + c2[0]) / 2; cy = (c1[1] + c2[1]) / 2;
                        w = Math.Abs(c2[0] - c1[0]); h = Math.Abs(c2[1] - c1[1]);
                    }
                    else
                    {
                        var c = P(e, "center");
                        w = U.M(e.ReqNum("width")); h = U.M(e.ReqNum("height"));
                        // The second corner handed to CreateCenterRectangle is the center offset
                        // by half the width and half the height.
                        o = _sm.CreateCenterRectangle(c[0], c[1], 0, c[0] + w / 2, c[1] + h / 2, 0);
                        cx = c[0]; cy = c[1];
                    }
                    var segs = Segs(o).ToList();
                    // Fewer than four non-construction segments counts as failure.
                    if (segs.Count < 4) throw new ToolException("Could not create rectangle.");
                    created.AddRange(segs);
                    if (dim)
                    {   // one horizontal (width) + one vertical (height)
                        // IsHorizontal is false for non-lines, so vr is simply the first segment
                        // that is not a horizontal line.
                        var hz = segs.FirstOrDefault(s => IsHorizontal(s));
                        var vr = segs.FirstOrDefault(s => !IsHorizontal(s));
                        // Text goes below the rectangle by at least 0.005 or 15% of the height;
                        // e.g. h = 0.02 gives max(0.005, 0.003) = 0.005.
                        if (hz != null) Dim(hz, cx, cy - h / 2 - Math.Max(0.005, h * 0.15));
                        if (vr != null) Dim(vr, cx - w / 2 - Math.Max(0.005, w * 0.15), cy);
                    }
                    break;
                }
                case "circle":
                {
                    var c = P(e, "center"); double r = Len(e, "radius", "diameter");
                    var s = _sm.CreateCircleByRadius(c[0], c[1], 0, r)
                        ?? throw new ToolException("Could not create circle.");
                    created.Add(s);
                    // Text is placed diagonally out from the center, 1.2 radii along both x and y.
                    if (dim) Dim(s, c[0] + r * 1.2, c[1] + r * 1.2);
                    break;
                }
                case "arc":
                {
                    var c = P(e, "center"); var a = P(e, "start"); var b = P(e, "end");
                    // Any direction other than exactly "cw" gives counterclockwise (1).
                    short dir = e.Str("direction", "ccw") == "cw" ? (short)-1 : (short)1;
                    var s = _sm.CreateArc(c[0], c[1], 0, a[0], a[1], 0, b[0], b[1], 0, dir)
                        ?? throw new ToolException("Could not create arc.");
                    created.Add(s);
                    if (dim) Dim(s, c[0] + 0.004, c[1] + 0.004);
                    break;
                }
                case "slot":
                {
                    var a = P(e, "start"); var b = P(e, "end");
                    short type_ = 1;
                    double w = U.M(e.ReqNum("width"));
                    // The end point is passed twice, and the dim flag goes straight to
                    // CreateSketchSlot rather than through Dim.
                    var ret = _sm.CreateSketchSlot(0, 0, w, a[0], a[1], 0, b[0], b[1], 0, b[0], b[1], 0, type_, dim);
                    if (ret == null) throw new ToolException("Could not create slot.");
                    // Returning here skips the construction step, so a slot adds exactly one to
                    // Created whatever its segment count.
                    Created++; return;
                }
                case "polygon":
                {
                    var c = P(e, "center"); double r = Len(e, "radius", "diameter");
                    int sides = e.Int("sides", 6);
                    // The second point lies one radius along sketch +x from the center; sides
                    // default to 6 and inscribed to true; polygons are not dimensioned.
                    object o = _sm.CreatePolygon(c[0], c[1], 0, c[0] + r, c[1], 0, sides, e.Bool("inscribed", true));
                    var segs = Segs(o).ToList();
                    if (segs.Count == 0) throw new ToolException("Could not create polygon.");
                    created.AddRange(segs);
                    break;
                }
                case "spline":
                {
                    // Each list item is wrapped in a one-key Args so P parses it under the same
                    // coordinate mode as named points.
                    var pts = e.List("points").Select(p => new Args(new Dictionary<string, object> { ["p"] = p })).Select(p => P(p, "p")).ToList();
                    if (pts.Count < 2) throw new ToolException("A spline needs at least 2 points.");
                    // The spline data is flattened to x,y,0 triples in point order.
                    var data = pts.SelectMany(p => new[] { p[0], p[1], 0.0 }).ToArray();
                    var s = _sm.CreateSpline2(data, true) ?? throw new ToolException("Could not create spline.");
                    created.Add(s);
                    break;
                }
                case "point":
                {
                    // A point is read from the "center" key and returns early, so neither
                    // construction nor dimensioning applies.
                    var c = P(e, "center");
                    if (_sm.CreatePoint(c[0], c[1], 0) == null) throw new ToolException("Could not create point.");
                    Created++; return;
                }
                case "polyline":
                {
                    var pts = e.List("points").Select(p => new Args(new Dictionary<string, object> { ["p"] = p })).Select(p => P(p, "p")).ToList();
                    // drop consecutive duplicate vertices
                    bool Same(double[] u, double[] v) => Math.Abs(u[0] - v[0]) < 1e-9 && Math.Abs(u[1] - v[1]) < 1e-9;
                    // Iterating backwards keeps unvisited indices valid while removing; e.g.
                    // [A,A,B] becomes [A,B].
                    for (int i = pts.Count - 1; i > 0; i--) if (Same(pts[i], pts[i - 1])) pts.RemoveAt(i);
                    // A trailing copy of the first vertex is removed so the closing edge is added
                    // only once below; e.g. a square given as five points ending at its start
                    // yields four lines.
                    if (e.Bool("closed", true) && pts.Count > 2 && Same(pts[pts.Count - 1], pts[0])) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count < 2) throw new ToolException("A polyline needs at least 2 points.");
                    // Closing needs more than two points, so two points always produce a single
                    // line even when closed is true.
                    if (e.Bool("closed", true) && pts.Count > 2) pts.Add(pts[0]);
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        var s = _sm.CreateLine(pts[i][0], pts[i][1], 0, pts[i + 1][0], pts[i + 1][1], 0)
                            ?? throw new ToolException("Could not create polyline segment.");
                        created.Add(s);
                    }
                    break;
                }
                default:
                    throw new ToolException($"Unknown sketch entity type '{type}'.");
            }

            // The construction flag is applied after dimensioning, to every segment collected in
            // created.
            if (construction)
                foreach (var s in created) s.ConstructionGeometry = true;
            // Counts segments, not entities, so one rectangle adds its segment count.
            Created += created.Count;
        }

        private static bool IsHorizontal(SketchSegment s)
        {
            var l = s as SketchLine; if (l == null) return false;
            // parameterless properties must not go through dynamic dispatch -> explicit casts
            var a = (SketchPoint)l.GetStartPoint2();
            var b = (SketchPoint)l.GetEndPoint2();
            // Horizontal means start and end Y agree within 1e-9 in the sketch points' own
            // coordinates.
            return Math.Abs(a.Y - b.Y) < 1e-9;
        }
    }
}
