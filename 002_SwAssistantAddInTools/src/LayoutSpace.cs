using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // The state and steps SpaceViews shares between its passes (one sheet at a time).
    static partial class Layout
    {
        static DrawingDoc spacing;
        static double[] spaceFrame, spaceTitle, titleZone;
        static List<string> overlaps;
        static Dictionary<string, double[]> outline;
        static Dictionary<string, View> byName, viewByName;
        static Dictionary<string, string> parentOf;
        static HashSet<string> independent;
        static string main;
        static List<double[]> boxes, viewBoxes;
        static List<Ann> sheetItems, placed;
        static Dictionary<Ann, double[]> boxOf;
        static HashSet<Ann> stacked;

        // Sheet-level notes and tables, and their boxes (tables by their drawn lines).
        static void TakeSheetItems()
        {
            sheetItems = Annotations(spacing, false).Where(x => x.View == "(sheet)" && !x.Hidden && x.Box != null).ToList();
            boxes = sheetItems.Select(x => x.Kind == "tableannotation" ? DrawnBox(x.A) ?? x.Box : x.Box).ToList();
        }

        // Each root view with the views aligned to it (through parents), roots first by name.
        static List<(string, List<string>)> ChainUnits()
        {
            string Root(string v)
            {
                string p;
                while (!independent.Contains(v) && parentOf.TryGetValue(v, out p) && outline.ContainsKey(p)) v = p;
                return v;
            }
            return outline.Keys.GroupBy(Root).Select(g => (g.Key, new[] { g.Key }.Concat(g.Where(v => v != g.Key)).ToList())).ToList();
        }

        static double[] EnvelopeBox(List<string> members)
        {
            var bs = members.Where(outline.ContainsKey).Select(m => outline[m]).ToList();
            return new[] { bs.Min(b => b[0]), bs.Min(b => b[1]), bs.Max(b => b[2]), bs.Max(b => b[3]) };
        }

        static void RecordMove(string view, double dx, double dy)
        {
            var o = outline[view];
            outline[view] = new[] { o[0] + dx, o[1] + dy, o[2] + dx, o[3] + dy };
        }

        static bool TooClose((string, List<string>) unit) { return TooClose(EnvelopeBox(unit.Item2), unit.Item1, true); }

        // A unit's box closer than 5 mm to another unit, outside the frame, in the title block,
        // or (keep) over a sheet note or table.
        static bool TooClose(double[] box, string root, bool keep)
        {
            if (!InsideRect(box, spaceFrame, -0.002) || Overlap(box, spaceTitle, 0.002)) return true;
            foreach (var u in ChainUnits().Where(u => u.Item1 != root))
                if (Overlap(box, EnvelopeBox(u.Item2), 0.005)) return true;
            return keep && boxes != null && boxes.Any(b => b != null && Overlap(box, b, 0.002));
        }

        // Slides a projected view along its alignment (away from its parent) until it is clear.
        static bool MoveAlong(string mover, List<string> line, List<(string, List<string>)> units)
        {
            string parent;
            if (!parentOf.TryGetValue(mover, out parent) || !outline.ContainsKey(parent)) return false;
            var o = outline[mover]; var q = outline[parent];
            double dx = (o[0] + o[2] - q[0] - q[2]) / 2, dy = (o[1] + o[3] - q[1] - q[3]) / 2;
            bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
            double sign = (horizontal ? dx : dy) >= 0 ? 1 : -1;
            var others = outline.Where(kv => kv.Key != mover).Select(kv => kv.Value).ToList();
            for (double step = 0.005; step < 0.6; step += 0.005)
            {
                double mx = horizontal ? sign * step : 0, my = horizontal ? 0 : sign * step;
                var nb = new[] { o[0] + mx, o[1] + my, o[2] + mx, o[3] + my };
                if (!InsideRect(nb, spaceFrame, -0.002) || Overlap(nb, spaceTitle, 0.002)) return false;
                if (others.Any(b => Overlap(nb, b, 0.005))) continue;
                var v = byName[mover]; var p = U.Arr(v.Position);
                v.Position = new[] { p[0] + mx, p[1] + my };
                RecordMove(mover, mx, my);
                return true;
            }
            return false;
        }

        static bool OnView(Ann a) { return a.View != null && outline.ContainsKey(a.View); }

        static bool IsBalloon(Ann a)
        {
            try { return a.Kind == "note" && a.A.GetSpecificAnnotation() is Note n && n.IsBalloon(); } catch { return false; }
        }

        // A frame or note sitting against the balloon's box, moved with it.
        static bool IsRider(Ann r, Ann balloon, double[] b)
        {
            return r != balloon && r.View == balloon.View && (r.Kind == "gtol" || r.Kind == "note") && !IsBalloon(r) && Overlap(boxOf[r], b, 0.001);
        }

        // The point a frame or symbol's leader points at, in mm (null without a leader).
        static double[] GeoTip(Ann x)
        {
            try
            {
                if (x.A.GetLeaderCount() == 0) return null;
                var pts = U.Arr(x.A.GetLeaderPointsAtIndex(0));
                return pts == null || pts.Length < 3 ? null : new[] { U.Mm(pts[0]), U.Mm(pts[1]), U.Mm(pts[2]) };
            }
            catch { return null; }
        }

        // Moves an annotation to the free spot nearest (x, y); reports it when there is none.
        static bool MoveAnnotation(Ann a, double[] b, double x, double y, string why)
        {
            var held = viewBoxes.Concat(placed.Where(o => o != a).Select(o => boxOf[o])).ToList();
            var spot = FreeSpotAmong(held, spaceFrame, titleZone, b[2] - b[0], b[3] - b[1], x, y, 0.002);
            var p = U.Arr(a.A.GetPosition());
            if (spot == null || p == null) { overlaps.Add(a.Kind + " " + a.Name + " (" + a.View + ") " + why + " and has no free space"); return false; }
            double dx = spot[0] - (b[0] + b[2]) / 2, dy = spot[1] - (b[1] + b[3]) / 2;
            a.A.SetPosition2(p[0] + dx, p[1] + dy, p.Length > 2 ? p[2] : 0.0);
            boxOf[a] = new[] { b[0] + dx, b[1] + dy, b[2] + dx, b[3] + dy };
            return true;
        }

        // Reference and basic dimensions may repeat a value shown elsewhere.
        static bool ExcludedFromValueCheck(Ann a) { return a.Reference || IsBasic(a); }

        // The number a dimension text shows ("Ø12,5" -> "12.5"), or null.
        static string Num(string text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\d+(?:[.,]\d+)?");
            return m.Success ? m.Value.Replace(',', '.') : null;
        }

        static double DistanceToBox(double[] p, double[] b) { return DistanceToBox(p[0], p[1], b); }

        static string Space(string text) { return System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s+", " ").Trim(); }

        // An edge or face on the same axis direction with the same radius as a hole (circle/cylinder params).
        static bool AxMate(object e, double[] axis, double radius)
        {
            try
            {
                double[] p = null;
                if (e is Edge ed && ed.GetCurve() is Curve c && c.IsCircle()) p = U.Arr(c.CircleParams);
                else if (e is Face2 f && f.GetSurface() is Surface s && s.IsCylinder()) p = U.Arr(s.CylinderParams);
                return p != null && p.Length >= 7 && Math.Abs(Math.Abs(p[3] * axis[0] + p[4] * axis[1] + p[5] * axis[2]) - 1) < 1e-3 && Math.Abs(p[6] - radius) < 1e-5;
            }
            catch { return false; }
        }

        // No dimension line or extension line crosses the box, and no other box overlaps it.
        static bool IsClear(double[] box, List<DimensionLayout.Geo> geos, List<double[]> others)
        {
            return !geos.Any(g => g.Extensions.Concat(g.DimLines).Any(l => DimensionLayout.SegmentHitsBox(l, box, -0.001)))
                && !others.Any(o => o != null && Overlap(box, o, 0.001));
        }
    }
}
