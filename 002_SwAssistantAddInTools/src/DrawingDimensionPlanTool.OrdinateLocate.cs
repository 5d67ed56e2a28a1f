/*
 * Builds ordinate dimensions on a drawing view that locate each requested feature from an origin,
 * and can also add grouped width and height dimensions. It first fixes an X base and a Y base:
 * named origins seen edge-on come first, then a turned part's axis or end edge, then the leftmost
 * and lowest long straight edges. Each feature is then reduced to a centre (round) or its nearest
 * sides and extents (rectangular face), in sheet coordinates, in the Plot tuple. The local
 * Ordinates function makes one row per direction from those values. A report dictionary is
 * returned, or null with the reason in why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static SwAssistant.AddIn.Tools.U;
using Plot = System.ValueTuple<string, string, double, string, double,
    string[], string[], System.ValueTuple<double, double, double[]>>;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>
        /// Ordinate dimensions that locate each feature in a view. The origin is a wall seen
        /// edge-on: a named straight edge or plane face. On a turned part it is the axis or the
        /// end face; otherwise the leftmost and lowest straight edges. A round feature is located
        /// by its centre, a rectangular face by its side nearest the origin.
        /// </summary>
        private static object OrdinateLocate(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, View v,
            List<string> ids, List<string> origins, bool sizes, out string why)
        {
            // why is set at once so every return path leaves the out parameter assigned; it is
            // only overwritten on failure.
            why = "";
            var o = Layout.Outline(v);
            // The outline o is used later as [left, bottom, right, top] in sheet coordinates:
            // heights come from o[3]-o[1] and rows are placed beyond o[3] and o[0].
            if (o == null || v.ReferencedDocument == null) { why = "the view has no outline"; return null; }
            var model = v.ReferencedDocument;
            var scope = new FeatureScope { v = v, ctx = ctx, model = model, drw = drw, doc = doc, o = o };
            // These local functions forward to the shared FeatureScope, so sheet projection, rim
            // lookup and edge registration all use the same view and model state.
            double[] P(double[] m) => scope.ToSheet(m);
            Edge RingEdge(Face2 f) => scope.RimEdge(f);
            string EdgeRef(Edge e) => scope.Register(e);
            // A drawing preference is switched on before any dimension is created; a failure to
            // set it is ignored.
            try { doc.Extension.SetUserPreferenceToggle(259, 0, true); } catch { }

            string baseX = null, baseY = null;
            double atX = 0, atY = 0;    // the coordinate at that base, for the others
            // Blank and repeated origin names are dropped. Within each direction the first origin
            // that qualifies wins, and later ones are ignored.
            foreach (string s in origins.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                try
                {
                    object go = Resolve(ctx, v, s);
                    if (go is Edge e && e.GetCurve() is Curve ec && ec.IsLine())
                    {
                        // Both end points are projected to the sheet. A line whose sheet x is
                        // constant but whose y varies is a vertical wall seen edge-on, so it can
                        // only serve as the X base.
                        double[] p = Arr(e.GetCurveParams2()); if (p == null || p.Length < 6) continue;
                        var a = P(new[] { p[0], p[1], p[2] }); var b = P(new[] { p[3], p[4], p[5] });
                        if (Math.Abs(a[0] - b[0]) < 1e-6 && Math.Abs(a[1] - b[1]) > 1e-6) { if (baseX == null) { baseX = s; atX = a[0]; } }
                        else if (Math.Abs(a[1] - b[1]) < 1e-6 && Math.Abs(a[0] - b[0]) > 1e-6) { if (baseY == null) { baseY = s; atY = a[1]; } }
                        continue;
                    }
                    // A plane face counts only if its normal, turned into view space, lies within
                    // about 25 degrees of a sheet axis (component above 0.9), so the face appears
                    // as an edge. Its box centre gives the base coordinate.
                    if (go is Face2 f && f.GetSurface() is Surface fs && fs.IsPlane())
                    {
                        var n = InView(ctx, v, Arr(f.Normal));
                        var bx = Arr(f.GetBox());
                        var ce = P(new[] { (bx[0] + bx[3]) / 2, (bx[1] + bx[4]) / 2, (bx[2] + bx[5]) / 2 });
                        if (Math.Abs(n[0]) > .9 && baseX == null) { baseX = s; atX = ce[0]; }
                        else if (Math.Abs(n[1]) > .9 && baseY == null) { baseY = s; atY = ce[1]; }
                        continue;
                    }
                }
                catch { }
            }

            string turnedHow = null;
            // The turned-part search runs only when a direction is still missing and the
            // referenced model is a part.
            if ((baseX == null || baseY == null) && model is PartDoc turnedPart)
            {
                var turned = PartFeatureSurveyTool.TurnedAxis(turnedPart);
                if (turned != null)
                    try
                    {
                        var (axO, axD, frac) = turned.Value;
                        var ad = InView(ctx, v, axD);
                        var onAxis = (v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge) as object[] ?? new object[0])
                            .OfType<Edge>().ToList();
                        // The axis points out of the sheet, so the view looks down it. The largest
                        // circle centred on the axis supplies a single centre that serves as both
                        // bases.
                        if (Math.Abs(ad[2]) > .9)
                        {
                            Edge big = null; double bigD = 0;
                            foreach (var e in onAxis)
                            {
                                if (!(e.GetCurve() is Curve c) || !c.IsCircle()) continue;
                                // r[6] is the circle's radius. Only circles larger than the best
                                // so far are tested, which is why the diameter shown is 2*bigD.
                                var r = Arr(c.CircleParams); if (r == null || r.Length < 7 || r[6] <= bigD) continue;
                                // The perpendicular distance from the circle centre to the axis is
                                // the length of dlt with its axial part removed. For example, with
                                // axO (0,0,0), axD (0,0,1) and a centre at (0,0,0.02), ax is 0.02
                                // and the remainder is 0, so the circle is on the axis.
                                var dlt = new[] { r[0] - axO[0], r[1] - axO[1], r[2] - axO[2] };
                                var ax = dlt[0] * axD[0] + dlt[1] * axD[1] + dlt[2] * axD[2];
                                if (Math.Sqrt(Math.Pow(dlt[0] - ax * axD[0], 2) + Math.Pow(dlt[1] - ax * axD[1], 2) + Math.Pow(dlt[2] - ax * axD[2], 2)) < 1e-5) { big = e; bigD = r[6]; }
                            }
                            if (big != null)
                            {
                                string def = ctx.Entities.Register(model, big, "E");
                                var cp = Arr(((Curve)big.GetCurve()).CircleParams);
                                var cc = P(new[] { cp[0], cp[1], cp[2] });
                                if (baseX == null) { baseX = def; atX = cc[0]; }
                                if (baseY == null) { baseY = def; atY = cc[1]; }
                                turnedHow = $"turned part ({Math.Round(frac * 100)}% about its axis): " +
                                    $"from the axis (the centre of its Ø{Mm(2 * bigD):0.##})";
                            }
                        }
                        else if (Math.Abs(ad[0]) > .9 || Math.Abs(ad[1]) > .9)
                        {
                            // When the axis runs along sheet x, the leftmost vertical straight
                            // edge becomes the X base. When it runs along sheet y, the lowest
                            // horizontal one becomes the Y base.
                            var across = Math.Abs(ad[0]) > .9;
                            // 1e9 is a sentinel so that any real sheet coordinate replaces it.
                            var extreme = 1e9; Edge extE = null;
                            foreach (var e in onAxis)
                            {
                                if (!(e.GetCurve() is Curve c) || !c.IsLine()) continue;
                                var p = Arr(e.GetCurveParams2()); if (p == null || p.Length < 6) continue;
                                var a = P(new[] { p[0], p[1], p[2] }); var b = P(new[] { p[3], p[4], p[5] });
                /* a line along the axis, at the extreme of the cross coordinate */
                                if (across && Math.Abs(a[0] - b[0]) < 1e-6 && Math.Abs(a[1] - b[1]) > 1e-6 && a[0] < extreme) { extreme = a[0]; extE = e; }
                                if (!across && Math.Abs(a[1] - b[1]) < 1e-6 && Math.Abs(a[0] - b[0]) > 1e-6 && a[1] < extreme) { extreme = a[1]; extE = e; }
                            }
                            if (extE != null)
                            {
                                string def = ctx.Entities.Register(model, extE, "E");
                                if (across && baseX == null) { baseX = def; atX = extreme; }
                                if (!across && baseY == null) { baseY = def; atY = extreme; }
                                /* the other direction is the AXIS itself: passing through it and
                   marking a location from it would split the dimension in two, and it
                   is on the axis anyway - "Ø" is how it is tied to it */
                                if (across) baseY = baseY ?? "-"; else baseX = baseX ?? "-";
                                turnedHow = $"turned part ({Math.Round(frac * 100)}% about its axis): lengths from the end face; " +
                                    $"nothing across the axis (on the axis needs no location; diameters as Ø)";
                            }
                        }
                    }
                    catch { }
            }
            // The "-" marker keeps the cross-axis direction empty. It is cleared here, but because
            // turnedHow is already set, the fallback loop below is skipped and that direction
            // stays without a base.
            if (baseX == "-") baseX = null;
            if (baseY == "-") baseY = null;

            if (baseX == null || baseY == null)
            {
                // The fallback tries twice. A vertical line must first span more than half the
                // outline height, then more than 15%. For example, on an outline 0.1 high, the
                // first pass needs more than 0.05.
                if (turnedHow == null)
                foreach (double frac in new[] { 0.5, 0.15 })
                {
                    // The loop stops once both bases are set, so the relaxed 15% pass runs only
                    // for a direction still missing.
                    if (baseX != null && baseY != null) break;
                    try
                    {
                        var ex = 1e9; var ey = 1e9; Edge ex_ = null, ey_ = null;
                        foreach (var ed in (v.GetVisibleEntities2(null, 1) as object[] ?? new object[0]).OfType<Edge>())
                        {
                            if (!(ed.GetCurve() is Curve c) || !c.IsLine()) continue;
                            var p = Arr(ed.GetCurveParams2()); if (p == null || p.Length < 6) continue;
                            var a = P(new[] { p[0], p[1], p[2] }); var b2 = P(new[] { p[3], p[4], p[5] });
                            if (Math.Abs(a[0] - b2[0]) < 1e-6 && Math.Abs(a[1] - b2[1]) > frac * (o[3] - o[1]) && a[0] < ex) { ex = a[0]; ex_ = ed; }
                            if (Math.Abs(a[1] - b2[1]) < 1e-6 && Math.Abs(a[0] - b2[0]) > frac * (o[2] - o[0]) && a[1] < ey) { ey = a[1]; ey_ = ed; }
                        }
                        // A base found only in the relaxed pass records a note in turnedHow so the
                        // report explains the weaker origin.
                        if (baseX == null && ex_ != null) { baseX = ctx.Entities.Register(model, ex_, "E"); atX = ex; if (frac < 0.5) turnedHow = "no long outer wall line: from the leftmost/lowest straight edge - name the datum faces for a better origin"; }
                        if (baseY == null && ey_ != null) { baseY = ctx.Entities.Register(model, ey_, "E"); atY = ey; if (frac < 0.5) turnedHow = "no long outer wall line: from the leftmost/lowest straight edge - name the datum faces for a better origin"; }
                    }
                    catch { }
                }
            }
            // One base is enough to continue; only the lack of both stops the tool.
            if (baseX == null && baseY == null)
            {
                why = "no origin wall is seen edge-on in " + v.GetName2() + " and no straight edge or turned axis to start from - name the datum faces (origin) or use a view that shows a wall edge-on"; return null;
            }
            var feats = new List<Plot>();
            string shown = null;
            var centres = new Dictionary<string, (double[] c, double diameter)>();
            foreach (var s in ids)
            {
                try
                {
                    string sid = s;
                    // When a face has a rim edge, that edge replaces the face, and its registered
                    // id replaces the caller's id in the output.
                    object go = Resolve(ctx, v, sid);
                    /* a FACE: its side recess, its bore, a step between two diameters are an
               EDGE - the ring it bounds, not the face whose outline is that same ring */
                    if (go is Face2 gf) { var ring = RingEdge(gf); if (ring != null) { go = ring; sid = ctx.Entities.Register(model, ring, "E"); } }
                    // A circular edge is located by its centre. The same id is used as both side
                    // references, and no size data is stored, so it is left out of the size
                    // groups.
                    if (go is Edge ce && ce.GetCurve() is Curve cc && cc.IsCircle())
                    {
                        var ca = Arr(cc.CircleParams);
                        centres[sid] = (new[] { ca[0], ca[1], ca[2] }, ca[6]);
                        var cn = P(new[] { ca[0], ca[1], ca[2] });
                        feats.Add((sid, sid, cn[0], sid, cn[1], null, null, 0, 0, null)); continue;
                    }
                    if (!(go is Face2 f)) continue;
                    var xe = new List<(Edge e, double at)>(); var ye = new List<(Edge e, double at)>();
                    foreach (var ed in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        if (!(ed.GetCurve() is Curve c) || !c.IsLine()) continue;
                        var p = Arr(ed.GetCurveParams2()); if (p == null || p.Length < 6) continue;
                        var a = P(new[] { p[0], p[1], p[2] }); var b = P(new[] { p[3], p[4], p[5] });
                        if (Math.Abs(a[0] - b[0]) < 1e-6 && Math.Abs(a[1] - b[1]) > 1e-6) xe.Add((ed, a[0]));
                        else if (Math.Abs(a[1] - b[1]) < 1e-6 && Math.Abs(a[0] - b[0]) > 1e-6) ye.Add((ed, a[1]));
                    }
                    // A face needs at least two vertical and two horizontal straight edges; any
                    // other face is skipped without a message.
                    if (xe.Count < 2 || ye.Count < 2) continue;
                    xe = xe.OrderBy(x => x.at).ToList(); ye = ye.OrderBy(x => x.at).ToList();
                    // Of the outermost sides, the one nearer the base is located. For example,
                    // with sides at 0.10 and 0.14 and atX 0.05, the distances are 0.05 and 0.09,
                    // so the side at 0.10 is chosen.
                    var sx = Math.Abs(xe[0].at - atX) <= Math.Abs(xe[xe.Count - 1].at - atX) ? xe[0] : xe[xe.Count - 1];
                    var sy = Math.Abs(ye[0].at - atY) <= Math.Abs(ye[ye.Count - 1].at - atY) ? ye[0] : ye[ye.Count - 1];
                    // Sheet lengths are divided by the view scale to give model sizes. For
                    // example, 0.02 on the sheet at scale 0.5 gives 0.04.
                    double sc = v.ScaleDecimal;
                    feats.Add((sid, EdgeRef(sx.e), sx.at,
                        EdgeRef(sy.e), sy.at,
                        new[] { EdgeRef(xe[0].e), EdgeRef(xe[xe.Count - 1].e) },
                        new[] { EdgeRef(ye[0].e), EdgeRef(ye[ye.Count - 1].e) },
                        (xe[xe.Count - 1].at - xe[0].at) / sc, (ye[ye.Count - 1].at - ye[0].at) / sc,
                        new[] { xe[0].at, ye[0].at, xe[xe.Count - 1].at, ye[ye.Count - 1].at }));
                }
                catch { }
            }
            // Features that fail to resolve or read are dropped one by one; only an empty list
            // ends the tool.
            if (feats.Count == 0) { why = "none of its features shows its sides or its circle in " + v.GetName2(); return null; }
            // One ordinate row over every feature side (or centre) from the base, above or left of the view.
            object Ordinates(bool horizontal)
            {
                string baseId = horizontal ? baseX : baseY;
                // A direction without a base yields 0, so one missing direction does not fail the
                // report.
                if (baseId == null) return 0;
                double at0 = horizontal ? atX : atY;
                // Offsets whose absolute value after Mm is 1e-3 or less are dropped, so a feature
                // lying on the base itself gets no ordinate.
                var targets = feats.Where(f => f.Item2 != null && f.Item4 != null)
                    .Select(f => (Id: horizontal ? f.Item2 : f.Item4, Value: Mm(((horizontal ? f.Item3 : f.Item5) - at0) / v.ScaleDecimal)))
                    .Where(t => Math.Abs(t.Value) > 1e-3).ToList();
                if (targets.Count == 0) return 0;
                // The row sits 0.01 beyond the outline, above it for X and to its left for Y, and
                // starts at the base coordinate.
                var row = MakeOrdinateRow(ctx, drw, doc, v, baseId, horizontal, horizontal ? new[] { at0, o[3] + 0.01 } : new[] { o[0] - 0.01, at0 },
                    targets, 0, out List<Layout.Ann> fresh, out int crowded);
                // The count is the new annotations minus one, never below zero.
                return row == null ? 0 : Math.Max(0, fresh.Count - 1);
            }
            var report = new Dictionary<string, object>();
            report["x_ordinates"] = Ordinates(true);
            report["y_ordinates"] = Ordinates(false);
            // Both values are ints because Ordinates only ever returns 0 or an int count.
            if ((int)report["x_ordinates"] + (int)report["y_ordinates"] == 0)
            { why = "SOLIDWORKS made no ordinates to its features in " + v.GetName2(); return null; }

            var desc = new List<string>();
            // Features are grouped by width and height rounded to two decimals after Mm. Only the
            // first feature in each group is dimensioned.
            if (sizes)
                /* features of one size: one width and one height dimension for the group, with its count */
                foreach (var grp in feats.Where(f => f.Item6 != null)
                        .GroupBy(f => (Math.Round(Mm(f.Item8), 2), Math.Round(Mm(f.Item9), 2))))
                    try
                    {
                        var first = grp.First(); int k = grp.Count();
                        foreach (var (names, xd) in new[] { (first.Item6, true), (first.Item7, false) })
                        {
                            // Selection is cleared before the named edges are selected, because
                            // the dimension is built from whatever is currently selected.
                            doc.ClearSelection2(true);
                            Dwg.SelectInView(ctx, drw, v, names, false, false);
                            var bb = first.Item10;
                            /* the width above the feature, the height to its right */
                            double lx = (bb[0] + bb[2]) / 2, ly = (bb[1] + bb[3]) / 2;
                            // The width is placed 0.004 above the feature's top and the height
                            // 0.004 right of its right side, both in sheet coordinates.
                            var d = (xd ? doc.AddHorizontalDimension2(lx, bb[3] + 0.004, 0)
                                        : doc.AddVerticalDimension2(bb[2] + 0.004, ly, 0)) as DisplayDimension;
                            doc.ClearSelection2(true);
                            if (d != null)
                            {
                                /* "4X Ø5": the count IS the result, the next drawer does not
                                   have to add it up, and the note shows it ON the drawing */
                                if (k > 1) { try { d.SetText(1, string.Format("{0}X ", k)); } catch { } }
                                // Each entry is the optional count followed by the measured value
                                // through Mm, rounded to two decimals.
                                desc.Add(string.Format("{0}{1}", k > 1 ? k + "X " : "", Math.Round(Mm(d.GetDimension2(0)?.SystemValue ?? 0), 2)));
                            }
                        }
                    }
                    catch { doc.ClearSelection2(true); }
            report["sizes"] = desc;
            report["features"] = feats.Count;
            if (turnedHow != null) report["located_from"] = turnedHow;
            // The view is redrawn once, after all annotations have been added.
            doc.GraphicsRedraw2();
            return report;
        }
    }
}
