using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        static bool EntityVisibleIn(ToolContext ctx, View v, string id)
        {
            try { var e = Resolve(ctx, v, id); return e != null && Dwg.IsVisible(v, e); } catch { return false; }
        }

        // Where an entity sits on the sheet (mm).
        static double[] EntityCenterMm(ToolContext ctx, View v, string id)
        {
            var p = PointMm(Resolve(ctx, v, id));
            return p == null ? null : U.Mm(Layout.ModelToSheetM(v, U.Mm(p).Select(x => x / 1e6).ToArray()));
        }

        // Edges drawn in the view come first.
        static int EdgeRank(ToolContext ctx, View v, Edge e) { return Dwg.EdgeKeyVisible(v, e) ? 1 : 0; }

        // A planar face's plane (normal and offset), the same for every face on it.
        static string HatchableKey(Face2 f)
        {
            var p = f?.GetSurface() is Surface s && s.IsPlane() ? U.Arr(s.PlaneParams) : null;
            if (p == null || p.Length < 6) return null;
            double sign = p[0] + p[1] + p[2] < 0 ? -1 : 1;
            return string.Join(",", new[] { p[0] * sign, p[1] * sign, p[2] * sign, sign * (p[0] * p[3] + p[1] * p[4] + p[2] * p[5]) }
                .Select(x => Math.Round(x, 6).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        static List<SketchHatch> DrawingHatches(DrawingDoc drw)
        {
            return Dwg.AllViews(drw).SelectMany(v => ((v.GetSketch() as Sketch)?.GetSketchHatches() as object[] ?? new object[0]).OfType<SketchHatch>()).ToList();
        }

        static string HatchedPlane(SketchHatch h) { try { return HatchableKey(h.GetFace() as Face2); } catch { return null; } }

        // A vertex's distance (mm) from a model point, measured in the view's plane.
        static double PlanarDist(ToolContext ctx, View v, Vertex vt, double[] mm)
        {
            var p = U.Arr(vt.GetPoint());
            var d = InView(ctx, v, new[] { U.Mm(p[0]) - mm[0], U.Mm(p[1]) - mm[1], U.Mm(p[2]) - mm[2] });
            return Math.Sqrt(d[0] * d[0] + d[1] * d[1]);
        }

        // A cylinder's or cone's axis: point and direction (model metres), else null.
        static double[] CylAxis(Face2 f)
        {
            var s = f?.GetSurface() as Surface;
            var p = s == null ? null : s.IsCylinder() ? U.Arr(s.CylinderParams) : s.IsCone() ? U.Arr(s.ConeParams) : null;
            return p == null || p.Length < 6 ? null : p.Take(6).ToArray();
        }

        // A plane the axis runs in.
        static bool PlaneAlong(Face2 f, double[] axis)
        {
            var p = f.GetSurface() is Surface s && s.IsPlane() ? U.Arr(s.PlaneParams) : null;
            return p != null && p.Length >= 6 && Math.Abs(p[0] * axis[3] + p[1] * axis[4] + p[2] * axis[5]) < 1e-6
                && Math.Abs(p[0] * (axis[0] - p[3]) + p[1] * (axis[1] - p[4]) + p[2] * (axis[2] - p[5])) < 1e-7;
        }

        // What PositionsTable hands its tags and table steps.
        private sealed partial class TagTable
        {
            public ToolContext ctx;
            public ModelDoc2 doc;
            public DrawingDoc drw;
            public View v;
            public Dictionary<string, SwTool> tools;
            public List<(string id, double x, double y, double w, double hgt)> rows;
            public List<string> ids;
            public bool holes;
            public List<double> holeRadii;
            public string letter, title;
            public List<string[]> cells;
            public int cols, total;
            public List<double[]> tabledPlanes;
        }
    }
}
