/*
 * Reads an IDF board file and its matching .emp component library into memory. Board outline loops
 * become polygons in millimetres, with arcs sampled into extra vertices, and each placement
 * becomes a Part with its height and a footprint outline moved into board coordinates. Read fills
 * Lines, Unit, Loops and Parts. OnBoard then uses Loops: the lowest-labelled loop is the board
 * edge and later loops are cutouts, each tested with the even-odd Inside check. The classes at the
 * end only hold zone, feature and check-result values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA
{
    // Board (.emn) + components (.emp) parsed for Z-height control.
    public class Idf
    {
        public string Path;
        public string[] Lines;
        public int OutlineStart, OutlineEnd;
        public string HeaderLine3;
        public double Unit = 1;   // mm per IDF unit
        public List<List<double[]>> Loops = new List<List<double[]>>();
        public List<Part> Parts = new List<Part>();

        public class Part { public string Ref, Geom, Pn, Side; public double X, Y, Rot, H; public List<double[]> Outline = new List<double[]>(); }

        /// <summary>
        /// Splits a line on whitespace, but keeps a double-quoted run as one token with its quotes
        /// removed, so `A "B C" D` gives A, B C and D.
        /// </summary>
        static string[] Tok(string l)
        {
            return System.Text.RegularExpressions.Regex.Matches(l, "\"([^\"]*)\"|(\\S+)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        // Appends one outline vertex; b is the sweep in degrees from the previous vertex.
        // A 360-degree entry counts as a circle only when it is the loop's second point;
        // it becomes 48 points with no repeated closing vertex.
        private static void AddPt(List<double[]> pt, double x, double y, double b)
        {
            if (pt.Count == 1 && Math.Abs(Math.Abs(b) - 360.0) < 1e-6)
            {
                // full-circle idiom: start point is the center
                double cx = pt[0][0], cy = pt[0][1], rr = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                // The centre point is dropped, so the loop holds only ring samples; the radius is
                // the distance from the centre to the given point.
                pt.Clear();
                for (int j = 0; j < 48; j++) pt.Add(new[] { cx + rr * Math.Cos(2 * Math.PI * j / 48), cy + rr * Math.Sin(2 * Math.PI * j / 48) });
                return;
            }
            if (pt.Count > 0 && Math.Abs(b) > 1e-6)
            {
                double x0 = pt[pt.Count - 1][0], y0 = pt[pt.Count - 1][1], ang = b * Math.PI / 180;
                double chord = Math.Sqrt((x - x0) * (x - x0) + (y - y0) * (y - y0));
                if (chord > 1e-9)
                {
                    // Radius from chord and sweep: a chord of 2 with a 90-degree sweep gives r = 1
                    // / sin 45° ≈ 1.414.
                    double r = chord / 2 / Math.Sin(Math.Abs(ang) / 2);
                    double mx = (x0 + x) / 2, my = (y0 + y) / 2, h = Math.Sqrt(Math.Max(r * r - chord * chord / 4, 0));
                    double nx = -(y - y0) / chord, ny = (x - x0) / chord;
                    // Picks the side of the chord for the centre. The normal points left of the
                    // travel direction, so a positive sweep under 180 degrees, or a negative one
                    // of 180 or more, puts the centre on the left.
                    int sign = ang > 0 == Math.Abs(ang) < Math.PI ? 1 : -1;
                    double cx = mx + sign * h * nx, cy = my + sign * h * ny;
                    // entities may be listed in either direction, so sample from the start point's own angle
                    double a0 = Math.Atan2(y0 - cy, x0 - cx);
                    // Sixteen segments add 15 interior samples; the arc's endpoint is appended
                    // below.
                    int seg = 16;
                    for (int s = 1; s < seg; s++) pt.Add(new[] { cx + r * Math.Cos(a0 + ang * s / seg), cy + r * Math.Sin(a0 + ang * s / seg) });
                }
            }
            // Straight edges, arcs and the first point all end by adding the given vertex.
            pt.Add(new[] { x, y });
        }

        public static Idf Read(string path)
        {
            var d = new Idf { Path = path, Lines = System.IO.File.ReadAllLines(path) };
            // The header's last token selects the unit: THOU scales by 0.0254, and any other value
            // is taken as millimetres.
            d.HeaderLine3 = d.Lines[2];
            d.Unit = Tok(d.Lines[2]).Last().ToUpperInvariant() == "THOU" ? 0.0254 : 1;
            d.OutlineStart = Array.FindIndex(d.Lines, l => l.StartsWith(".BOARD_OUTLINE"));
            d.OutlineEnd = Array.IndexOf(d.Lines, ".END_BOARD_OUTLINE");
            var byLoop = new Dictionary<int, List<double[]>>();
            // Starts two lines after .BOARD_OUTLINE, skipping that line and the one after it.
            for (int i = d.OutlineStart + 2; i < d.OutlineEnd; i++)
            {
                var c = d.Lines[i].Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (c.Length < 4) continue;
                // The first field is the loop label; points are grouped per label in file order.
                // The angle field is in degrees and is not scaled.
                int k = int.Parse(c[0]);
                double x = double.Parse(c[1], Maths.CI) * d.Unit, y = double.Parse(c[2], Maths.CI) * d.Unit, b = double.Parse(c[3], Maths.CI);
                if (!byLoop.TryGetValue(k, out var pt)) byLoop[k] = pt = new List<double[]>();
                AddPt(pt, x, y, b);
            }
            // Loops are ordered by ascending label, so the lowest label becomes Loops[0], which
            // OnBoard treats as the outer edge.
            foreach (var k in byLoop.Keys.OrderBy(k => k)) d.Loops.Add(byLoop[k]);
            // If no .emp file exists, every Part keeps a height of 0 and an empty outline.
            var emp = System.IO.Path.ChangeExtension(path, ".emp");
            var shapes = new Dictionary<string, Tuple<double, List<double[]>>>();
            if (System.IO.File.Exists(emp))
            {
                var el = System.IO.File.ReadAllLines(emp);
                for (int i = 0; i < el.Length; i++)
                {
                    if (!el[i].StartsWith(".ELECTRICAL") && !el[i].StartsWith(".MECHANICAL")) continue;
                    var nm = Tok(el[i + 1]);
                    // A section's second line gives the two key names, the unit and the height, at
                    // token positions 0 to 3.
                    double ku = nm[2].ToUpperInvariant() == "THOU" ? 0.0254 : 1;
                    var oline = new List<double[]>();
                    int k = i + 2;
                    for (; k < el.Length && !el[k].StartsWith(".END"); k++)
                    {
                        var c = el[k].Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                        // Only loop-0 points form the footprint; a missing angle field counts as a
                        // straight edge.
                        if (c.Length >= 3 && c[0] == "0") AddPt(oline, double.Parse(c[1], Maths.CI) * ku, double.Parse(c[2], Maths.CI) * ku, c.Length >= 4 ? double.Parse(c[3], Maths.CI) : 0);
                    }
                    shapes[nm[0] + "\u0001" + nm[1]] = Tuple.Create(double.Parse(nm[3], Maths.CI) * ku, oline);
                    // Resumes at the .END line, and the outer i++ steps past it.
                    i = k;
                }
            }
            int pi = Array.IndexOf(d.Lines, ".PLACEMENT");
            if (pi >= 0)
                for (int i = pi + 1; i + 1 < d.Lines.Length && !d.Lines[i].StartsWith(".END"); i += 2)
                {
                    var a = Tok(d.Lines[i]);
                    var b = Tok(d.Lines[i + 1]);
                    if (a.Length < 3 || b.Length < 5) continue;
                    var p = new Part { Geom = a[0], Pn = a[1], Ref = a[2], X = double.Parse(b[0], Maths.CI) * d.Unit, Y = double.Parse(b[1], Maths.CI) * d.Unit, Rot = double.Parse(b[3], Maths.CI), Side = b[4] };
                    Tuple<double, List<double[]>> sh;
                    if (shapes.TryGetValue(a[0] + "\u0001" + a[1], out sh))
                    {
                        p.H = sh.Item1;
                        // Rotates each footprint point by Rot, then negates x for BOTTOM parts
                        // before translating. With Rot 0 on BOTTOM, the point (1,0) lands at (X-1,
                        // Y).
                        double ap = Math.Cos(p.Rot * Math.PI / 180), bp = Math.Sin(p.Rot * Math.PI / 180), f = p.Side == "BOTTOM" ? -1 : 1;
                        foreach (var o in sh.Item2) p.Outline.Add(new[] { p.X + f * (o[0] * ap - o[1] * bp), p.Y + o[0] * bp + o[1] * ap });
                    }
                    d.Parts.Add(p);
                }
            return d;
        }

        public static bool Inside(List<double[]> poly, double x, double y)
        {
            bool r = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // Counts edges that cross a horizontal ray running right from the point; an odd
                // count means inside. The y test guarantees that the divisor is nonzero.
                if ((poly[i][1] > y) != (poly[j][1] > y) && x < poly[j][0] + (y - poly[j][1]) * (poly[i][0] - poly[j][0]) / (poly[i][1] - poly[j][1])) r = !r;
            }
            return r;
        }
        public bool OnBoard(double x, double y)
        {
            // Requires at least one loop; a point inside any later loop counts as off-board.
            if (!Inside(Loops[0], x, y)) return false;
            for (int k = 1; k < Loops.Count; k++) if (Inside(Loops[k], x, y)) return false;
            return true;
        }
    }

    public class ZoneDef { public int Kind; public double Lo, Hi; public string Key; }

    public class ZFeature
    {
        public string Name, Side, BoardSide, Kind;
        public double Height, Min = double.NaN;
        public List<List<double[]>> Polys = new List<List<double[]>>();
    }
    public class CheckRow { public string Result, Ref, Side, Pn, Detail; public double H; }
}
