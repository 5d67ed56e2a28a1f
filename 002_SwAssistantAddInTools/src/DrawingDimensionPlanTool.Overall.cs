/*
 * Adds one or two overall dimensions to a drawing view, each spanning the lowest and highest
 * points along its direction. The points come from the two entities named in the item, or else
 * from every visible vertex in the view. Each point is mapped into sheet coordinates through the
 * view's model-to-view transform. The direction comes from the item, from the item's axis as seen
 * in the view, or from how far apart the points lie. Each dimension is placed just outside the
 * view outline, and its ends on circular edges get an arc end condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>Adds an overall dimension between the extreme entities of the view (the two
        /// named entities, or else all visible vertices), horizontally, vertically or both.
        /// Returns each added dimension's direction and mm value.</summary>
        private static object Overall(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, View v,
            Args item)
        {
            var mu = (MathUtility)ctx.App.GetMathUtility();
            MathTransform xf = v.ModelToViewTransform;
            // Wraps a model point in a MathPoint and multiplies it by xf, which is fetched once
            // above and reused for every point.
            double[] Sheet(double[] p) =>
                U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(p)).MultiplyTransform(xf)).ArrayData);
            // With no outline, m is all zeros, so dimensions are placed relative to the sheet
            // origin.
            double[] m = Layout.Outline(v) ?? new double[4];
            var named = item.StrList("entities");
            var ext = new List<(object E, double X, double Y, bool Circ)>();
            // Only exactly two names take this path; any other count falls through to the vertex
            // survey and ignores the names.
            if (named.Count == 2)
            {
                foreach (string n in named)
                {
                    object e = Resolve(ctx, v, n)
                        ?? throw new ToolException(
                            $"overall: '{n}' is not an entity of this model.");
                    double[] pt = PointMm(e);
                    double[] s = Sheet(new[] { U.M(pt[0]), U.M(pt[1]), U.M(pt[2]) });
                    // Circ records a circular edge so an arc end condition can be set on that end
                    // after the dimension exists.
                    ext.Add((e, s[0], s[1],
                        e is Edge ce && ce.GetCurve() is Curve cv && cv.IsCircle()));
                }
            }
            else
            {
                // A null result counts as empty, and entities that are not vertices are dropped by
                // OfType.
                foreach (Vertex vx in (v.GetVisibleEntities2(null, 3) as object[]
                    ?? new object[0]).OfType<Vertex>())
                {
                    double[] s = Sheet(U.Arr(vx.GetPoint()));
                    ext.Add((vx, s[0], s[1], false));
                }
                // With fewer than two points there is no span to dimension.
                if (ext.Count < 2)
                {
                    throw new ToolException("overall: the view shows no vertices; give " +
                        "the survey's extents edges.");
                }
            }
            string want = item.Str("direction", named.Count == 2 ? "auto" : "both");
            if (want == "auto" && named.Count == 2)
            {
                // With two entities, follow the item's axis as it appears in the view.
                double[] a = AxisOf(ctx, v, item);
                if (a != null)
                {
                    double[] s = InView(ctx, v, a);
                    // A large out-of-view component means the axis lies mostly along the view
                    // normal.
                    if (Math.Abs(s[2]) > 0.7)
                    {
                        // The axis points into the paper, so the view cannot show its span.
                        throw new ToolException(
                            $"overall: the {item.Str("axis") ?? "item's"} axis runs " +
                            $"into the paper in {v.GetName2()}.");
                    }
                    // For example, s = (0.6, 0.3, 0.1) gives "horizontal".
                    want = Math.Abs(s[0]) >= Math.Abs(s[1]) ? "horizontal" : "vertical";
                }
            }
            // This compares only the first two points. For example, (0, 0) and (0.05, 0.08) give
            // "vertical".
            if (want == "auto")
            {
                want = Math.Abs(ext[1].X - ext[0].X) >= Math.Abs(ext[1].Y - ext[0].Y)
                    ? "horizontal" : "vertical";
            }
            var added = new List<object>();
            foreach (string d in want == "both" ? new[] { "horizontal", "vertical" } : new[] { want })
            {
                bool horiz = d == "horizontal";
                // The lowest and the highest entity along the direction are the dimension's ends.
                var small = horiz ? ext.OrderBy(p => p.X).First() : ext.OrderBy(p => p.Y).First();
                var big = horiz ? ext.OrderByDescending(p => p.X).First()
                    : ext.OrderByDescending(p => p.Y).First();
                // The same entity is found at both ends when, for example, every point shares this
                // coordinate; that direction is skipped.
                if (small.E == big.E)
                {
                    continue;
                }
                doc.ClearSelection2(true);
                // The second call appends to the selection, so exactly the two ends are selected
                // when the dimension is created.
                if (!v.SelectEntity(small.E, false) || !v.SelectEntity(big.E, true))
                {
                    doc.ClearSelection2(true);
                    throw new ToolException("overall: its edges are not visible in this view.");
                }
                // The text sits at the outline's midpoint, 0.012 beyond its top or right edge. A
                // failed creation casts to null and that direction is left out.
                var dd = (horiz
                    ? doc.AddHorizontalDimension2((m[0] + m[2]) / 2, m[3] + 0.012, 0)
                    : doc.AddVerticalDimension2(m[2] + 0.012, (m[1] + m[3]) / 2, 0)) as DisplayDimension;
                doc.ClearSelection2(true);
                if (dd != null)
                {
                    var arcs = new List<int>();
                    try
                    {
                        Dimension q = dd.GetDimension2(0);
                        if (small.Circ)
                        {
                            // End 1 belongs to the smaller extreme and end 2 to the larger; the
                            // returned codes are reported as arc_codes.
                            arcs.Add(q.SetArcEndCondition(1, 3));
                        }
                        if (big.Circ)
                        {
                            arcs.Add(q.SetArcEndCondition(2, 3));
                        }
                    }
                    catch { }
                    try { doc.ForceRebuild3(false); } catch { }
                    // A missing Dimension reads as 0.
                    double sv = dd.GetDimension2(0)?.SystemValue ?? 0;
                    added.Add(new { direction = d, value_mm = Math.Round(U.Mm(sv), 2),
                        arc_codes = arcs.Count > 0 ? arcs : null });
                }
            }
            // The tool fails only when no direction produced a dimension.
            if (added.Count == 0)
            {
                throw new ToolException("overall: SOLIDWORKS could not dimension the " +
                    "extremes in this view.");
            }
            return added;
        }
    }
}
