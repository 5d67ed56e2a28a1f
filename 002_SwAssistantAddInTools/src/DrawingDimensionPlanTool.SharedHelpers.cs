/*
 * Shared drawing-dimension helpers: they fingerprint a face by its area and its two largest
 * bounding-box extents, read a view's orientation name, an arc edge's radius and a cylindrical
 * face's parameters. OrdinateSet holds the data for one group of ordinate dimensions that share a
 * base. Each helper catches every exception and returns a fallback (null, an empty string or -1)
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // 图纸标注编排：基准、坐标尺寸组与几何辅助。
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        // ---------- 共用 ----------
        // 「面积|最长两维(mm,降序)」—— 面的几何指纹。失败返回 null。
        internal static string FaceFingerprint(Face2 f)
        {
            try
            {
                dynamic b = f.GetBox();
                // GetBox gives the min corner then the max corner, so each extent is a max minus
                // its min.
                double[] ext = (double[])b;
                var dims = new[]
                {
                    ext[3] - ext[0],
                    ext[4] - ext[1],
                    ext[5] - ext[2],
                };
                var top = dims.OrderByDescending(x => x).Take(2).Select(x => Math.Round(x * 1000, 1));
                double area = Math.Round(f.GetArea() * 1e6, 0);
                // Example: a flat 0.02 by 0.01 m face gives area 200 mm² and extents 20, 10 and 0,
                // so "200|20x10".
                return area + "|" + string.Join("x", top);
            }
            catch { return null; }
        }

        // 视图方向名。
        internal static string ViewDirLabel(View x)
        {
            try { return x.GetOrientationName() ?? ""; } catch { return ""; }
        }

        // 圆弧半径（CircleParams 第 7 个是半径）。
        internal static double CurveRadius(Edge e)
        {
            // A failure returns -1, which no real radius can equal.
            try { return U.Arr(((Curve)e.GetCurve()).CircleParams)[6]; } catch { return -1; }
        }

        // 圆柱孔的圆柱参数（非圆柱面返回 null）。
        internal static double[] HoleCylinder(Face2 f)
        {
            try
            {
                Surface s = f.GetSurface() as Surface;
                return s != null && s.IsCylinder() ? U.Arr(s.CylinderParams) : null;
            }
            catch { return null; }
        }

        // 一组共用基准的坐标尺寸。
        internal sealed class OrdinateSet
        {
            public string Doc, View;
            public bool Horizontal;
            public string BaseId;
            public double[] At;
            public double BaseCoord;
            public List<(string Id, double Value)> Targets = new List<(string, double)>();
            public List<string> Names = new List<string>();
            public Dictionary<string, string> Member = new Dictionary<string, string>();
            public string Zero;
        }
    }
}
