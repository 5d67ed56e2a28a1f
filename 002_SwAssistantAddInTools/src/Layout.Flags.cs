using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static partial class Layout
    {
        /// <summary>The flags for every annotation in one drawing document (one page, or the
        /// whole drawing - the caller says): its place on the sheet, its leader, its value, the
        /// edges it is attached to, and duplicates and overlaps among the annotations.</summary>
        public static Dictionary<Ann, List<string>> Flags(DrawingDoc drw, List<Ann> anns)
        {
            // Every annotation gets an entry, hidden ones included, so callers can index any
            // annotation they passed in; those not checked keep an empty list.
            var flags = anns.ToDictionary(a => a, a => new List<string>());
            var size = SheetSize(drw);
            var views = Dwg.Views(drw).ToList();
            // Keyed by view name, so ToDictionary throws if two views share a name. The section
            // and detail lookup groups by name instead.
            var outlines = views.ToDictionary(v => v.GetName2(), Outline);
            var modelWidth = views.ToDictionary(v => v.GetName2(), ModelSize);

            // Hidden notes, center marks and centerlines have no place in the report.
            var locals = anns.Where(a => !a.Hidden && a.Kind != "centermarksym" && a.Kind != "centerline").ToList();
            // Section and detail views by name: the model they reference gives the nominal values.
            var owners = views.Where(v => v.Type == 2 || v.Type == 3)
                .GroupBy(v => v.GetName2()).ToDictionary(g => g.Key, g => g.First());
            // The nominal values of each view's model, read once.
            var nominals = new Dictionary<string, List<double>>();
            foreach (var a in locals)
            {
                // The else-if chain gives an annotation at most one placement flag, and off_sheet
                // takes precedence.
                if (!Inside(a.Box, size, 0)) flags[a].Add("off_sheet");
                else if (a.View != "(sheet)" && !InsideRect(a.Box, Border(size), 0))
                    flags[a].Add("outside_border");
                else if (a.View == "(sheet)")
                {
                    // a note on the sheet itself (the revision table is the one) must keep its
                    // whole drawn body inside the border: the drawn body (DrawnBox), not the
                    // selection box
                    var bx = a.Kind == "tableannotation" ? DrawnBox(a.A) ?? a.Box : a.Box;
                    // The 0.001 allows 1 mm of slack for sheet notes and tables. Annotations in
                    // views get none.
                    if (!InsideRect(bx, Border(size), 0.001)) flags[a].Add("outside_border");
                }
                if (a.Dangling) flags[a].Add("dangling");
                // A dimension that is neither a reference dimension nor owned by the drawing
                // came in from the model
                if (a.Kind == "dimension" && !a.Reference && !DrawingOwned(a))
                    flags[a].Add("imported_model_dimension");
                // A dimension over 1.5 times the part's size, or not above zero, reads as a unit
                // failure or a pick of the wrong object. An ordinate at zero is its own base.
                if (a.Kind == "dimension" && a.ValueMm.HasValue && a.DimType != "angular"
                    && !(Ordinate(a) && Math.Abs(a.ValueMm.Value) < 1e-6) && modelWidth.TryGetValue(a.View, out var mv) && mv > 0
                    && (a.ValueMm.Value <= 0 || a.ValueMm.Value > U.Mm(mv) * 1.5))
                    flags[a].Add($"suspicious_value ({a.ValueMm.Value:0.###} mm vs part size {U.Mm(mv):0.#} mm)");
                // A leader over 40 mm of open sheet is a note half way to somewhere else
                if (a.Kind != "dimension" && a.Kind != "tableannotation" && !a.Tag && a.Box != null)
                    try
                    {
                        // Only the first leader is checked. At least six values means at least two
                        // points.
                        if (a.A.GetLeaderCount() > 0
                            && U.Arr(a.A.GetLeaderPointsAtIndex(0)) is double[] lp && lp.Length >= 6)
                        {
                            var bx = a.Box;
                            double Gap(double x, double v2)
                            {
                                // Distance from the point to the nearest box edge. It is zero when
                                // the point is inside the box.
                                double dx = Math.Max(0, Math.Max(bx[0] - x, x - bx[2])), dy = Math.Max(0, Math.Max(bx[1] - v2, v2 - bx[3]));
                                return Math.Sqrt(dx * dx + dy * dy);
                            }
                            // Leader points come as x,y,z triples, so the last point's x and y sit
                            // at Length-3 and Length-2. The larger gap of the two ends counts.
                            // With a box from x 0.10 to 0.12 and an end at x 0.17 inside the box's
                            // height, the gap is 0.05 m, or 50 mm, so it is flagged.
                            var knee = Math.Max(Gap(lp[0], lp[1]), Gap(lp[lp.Length - 3], lp[lp.Length - 2]));
                            if (knee > 0.040) flags[a].Add($"long_leader ({U.Mm(knee):0} mm from its text to what it points at - put it beside its feature)");
                        }
                    }
                    catch { }
                // A dimension in a section or detail view is checked against the nominal values
                // of the model that view references.
                if (a.Kind == "dimension" && owners.TryGetValue(a.View, out var fv))
                    try
                    {
                        List<double> nom;
                        // The nominal values are cached per view, but only when NominalValues
                        // returns. If it throws, no entry is stored, and the next dimension in
                        // that view tries again.
                        if (!nominals.TryGetValue(a.View, out nom))
                            nominals[a.View] = nom = NominalValues(fv.ReferencedDocument);
                        var bad = NonNominal(a, nom);
                        if (bad != null) flags[a].Add(bad);
                    }
                    catch { }
                // A diameter or radius whose text sits far from its circle: the same 40 mm
                // tidiness test the other leaders take
                if (a.Kind == "dimension" && (a.DimType == "diameter" || a.DimType == "radial") && a.Box != null)
                    try
                    {
                        // Only the first circular edge attached is measured.
                        var ed = (a.A.GetAttachedEntities3() as object[] ?? new object[0])
                            .OfType<Edge>().FirstOrDefault(e => e.GetCurve() is Curve c && c.IsCircle());
                        var vw = views.FirstOrDefault(x => x.GetName2() == a.View);
                        if (ed != null && vw != null)
                        {
                            // CircleParams holds the centre in 0-2, the axis in 3-5 and the radius
                            // in 6. The radius is scaled to the sheet by the view scale. Text 60
                            // mm from the centre of a 10 mm radius at scale 2 gives 60 - 20 = 40
                            // mm, which is not flagged because the test is strictly greater.
                            var cp = U.Arr(((Curve)ed.GetCurve()).CircleParams);
                            if (cp != null && cp.Length >= 7)
                            {
                                var ctr = ModelToSheetM(vw, new[] { cp[0], cp[1], cp[2] });
                                var bx = a.Box;
                                var px = (bx[0] + bx[2]) / 2; var py = (bx[1] + bx[3]) / 2;
                                // text-to-centre less the radius: the leader's own reach, measured
                                // to the arc
                                var reach = Math.Sqrt(Math.Pow(px - ctr[0], 2) + Math.Pow(py - ctr[1], 2))
                                            - cp[6] * vw.ScaleDecimal;
                                if (reach > 0.040) flags[a].Add($"long_leader ({U.Mm(reach):0} mm from its arc - put the text beside the arc)");
                            }
                        }
                    }
                    catch { }
                // A dimension on a line the view does not draw dimensions nothing the reader sees
                // (section and detail views are left out of this test).
                if (a.Kind == "dimension" && a.Dim != null)
                    try
                    {
                        var vw = views.FirstOrDefault(x => x.GetName2() == a.View);
                        // Types 2 and 3 are the section and detail views, which skip this test.
                        // The tangent-edge test below does not skip them.
                        if (vw != null && vw.Type != 2
                            && vw.Type != 3
                            && (a.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Edge>().Any(e => !Dwg.IsVisible(vw, e)))
                            flags[a].Add("on_hidden_line (a line this view does not draw - dimension it in the view from the other side, a section, or a view where it shows)");
                        // A round's tangent line is not an edge of the part either.
                        if (vw != null
                            && (a.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Edge>().Any(e => Dwg.IsFaintTangent(vw, e)))
                            flags[a].Add("on_tangent_edge (a round's tangent line, not an edge of the part - dimension the face or the edge that bounds it)");
                    }
                    catch { }
                // On a section view the size belongs to the cut face, not to an edge behind the
                // cutting plane.
                if (a.Kind == "dimension" && a.Dim != null)
                    try
                    {
                        var sv = views.FirstOrDefault(x => x.GetName2() == a.View);
                        // Only section views (type 2) are tested.
                        if (sv != null && sv.Type == 2
                            && (a.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Edge>()
                                .Any(e => BehindCut(sv, e)))
                            flags[a].Add("on_background_edge (an edge behind the cutting plane - dimension the cut face's line, the hatched outline)");
                    }
                    catch { }
                // 90° between lines that really are perpendicular is implied
                if (a.Kind == "dimension" && a.DimType == "angular" && a.ValueMm.HasValue && Math.Abs(a.ValueMm.Value - 90) < 0.01)
                    flags[a].Add("implied_right_angle (90° is implied - delete it)");
                // A straight dimension outside its view but within 5 mm of the outline is too
                // close to it (section and detail views are left out).
                if (a.Kind == "dimension" && a.Box != null
                    && a.DimType != "diameter" && a.DimType != "radial" && a.DimType != "angular")
                    try
                    {
                        var owner = views.FirstOrDefault(x => x.GetName2() == a.View);
                        var o = owner == null ? null : Outline(owner);
                        if (o != null && owner.Type != 3 && owner.Type != 2)   // not a detail circle, not a section plane
                        {
                            var bx = a.Box;
                            // True when the box lies wholly beyond the outline on at least one
                            // side. A box that overlaps the outline is left to the view-overlap
                            // test further down.
                            bool crosses = bx[2] < o[0] || bx[0] > o[2] || bx[3] < o[1] || bx[1] > o[3];
                            double gx = Math.Max(0, Math.Max(o[0] - bx[2], bx[0] - o[2]));
                            double gy = Math.Max(0, Math.Max(o[1] - bx[3], bx[1] - o[3]));
                            // The larger of the two axis gaps is used. A box 3 mm left of the
                            // outline gives gx 0.003 and gy 0, so it is flagged; at 5 mm or more
                            // it is not.
                            if (crosses && Math.Max(gx, gy) < 0.005)
                                flags[a].Add($"too_close_to_view ({U.Mm(Math.Max(gx, gy)):0.#} mm from the outline - the first dimension line goes about 10 mm from the view)");
                        }
                    }
                    catch { }
            }

            // The same dimension placed twice: every placement after the first is flagged.
            foreach (var g in locals.Where(a => a.Dim != null).GroupBy(a => a.Dim.FullName).Where(grp => grp.Count() > 1))
                foreach (var dup in g.Skip(1))
                    flags[dup].Add($"duplicate (same dimension as {g.First().Name} in {g.First().View})");

            // The same measurement twice under different names: dimensions of one kind whose
            // shown values agree.
            foreach (var g in locals.Where(a => a.Kind == "dimension" && a.ValueMm.HasValue && !ExcludedFromValueCheck(a)
                    && a.DimType != "angular").Select(a => (a,
                    key: Num(a.Text ?? (a.Source != null && a.Source.Contains("F4.")
                        ? Space(a.Source.Substring(a.Source.IndexOf("F4.") + 3)) : a.Stated)
                        ?? a.A.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix)
                        + U.Mm(a.ValueMm.Value).ToString("0.##"))))
                .Where(x => x.key != null)
                .GroupBy(x => (x.a.DimType == "radial" ? "diameter" : x.a.DimType == "diameter" ? "diameter" : "linear") + "\n" + x.key)
                .Where(grp => grp.Count() > 1))
                foreach (var dup in g.Skip(1).Select(x => x.a))
                    if (!flags[dup].Any(f => f.StartsWith("duplicate ")))
                        flags[dup].Add($"duplicate_value (the same feature as {g.First().a.Name} in {g.First().a.View}, {dup.ValueMm:0.###})");

            // The depth a hole's callout already gives, stated again as its own dimension: a
            // straight dimension within 0.051 mm of that depth, attached to something on the
            // hole's axis.
            try
            {
                var cheads = new List<(Ann a, double[] acy, double crad, double dep)>();
                foreach (var cd in locals.Where(x => x.Kind == "dimension" && (x.DimType == "diameter" || x.DimType == "radial")))
                    try
                    {
                        var dd = cd.A.GetSpecificAnnotation() as DisplayDimension;
                        if (dd == null) continue;
                        // Prefix, suffix and both callout lines are searched together. The depth
                        // symbol becomes a token so the regex can take the number after it. A
                        // comma decimal is accepted, so "↓12,5" gives 12.5.
                        var t = string.Join(" ", new[] { swDimensionTextParts_e.swDimensionTextPrefix,
                            swDimensionTextParts_e.swDimensionTextSuffix, swDimensionTextParts_e.swDimensionTextCalloutAbove,
                            swDimensionTextParts_e.swDimensionTextCalloutBelow }.Select(p => dd.GetText((int)p) ?? ""))
                            .Replace("↓", "<HOLE-DEPTH>");
                        var m = Regex.Match(t, @"<HOLE-DEPTH>\s*(\d+(?:[.,]\d+)?)");
                        double dep;
                        // A diameter without a depth figure is no hole callout here.
                        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dep)) continue;
                        var hed = (cd.A.GetAttachedEntities3() as object[] ?? new object[0])
                            .OfType<Edge>().FirstOrDefault(e => e.GetCurve() is Curve c && c.IsCircle());
                        if (hed == null) continue;
                        var ccp = U.Arr(((Curve)hed.GetCurve()).CircleParams);
                        if (ccp == null || ccp.Length < 7) continue;
                        // Only the axis direction and the radius are kept for the axis test; the
                        // depth is kept for the value test.
                        cheads.Add((cd, new[] { ccp[3], ccp[4], ccp[5] }, ccp[6], dep));
                    }
                    catch { }
                if (cheads.Count > 0)
                    foreach (var dup in locals.Where(x => x.Kind == "dimension" && x.ValueMm.HasValue && (x.DimType == "linear" || x.DimType == "horlinear" || x.DimType == "vertlinear")))
                    {
                        var ents = dup.A.GetAttachedEntities3() as object[] ?? new object[0];
                        // The 0.051 mm tolerance lets a callout rounded to two decimals match: a
                        // callout depth of 12.5 against a dimension of 12.55 differs by 0.05 and
                        // is flagged. The callout figure is compared with ValueMm, so it is read
                        // as millimetres.
                        var hit = cheads.FirstOrDefault(h => Math.Abs(dup.ValueMm.Value - h.dep) < 0.051
                            && ents.Any(e => AxMate(e, h.acy, h.crad)));
                        // FirstOrDefault on a tuple list gives a default tuple when nothing
                        // matches, and its a is null, so this test means a hole was found.
                        if (hit.a != null) flags[dup].Add($"duplicate_value (the depth its hole's callout {hit.a.Name} in {hit.a.View} gives, {dup.ValueMm:0.###})");
                    }
            }
            catch { }

            var boxes = locals.Where(a => a.Kind != "tableannotation")
                              .ToDictionary(a => a, a => a.Box);
            // Tables overwrite their selection box with the drawn box when there is one.
            foreach (var a in locals)
                if (a.Kind == "tableannotation")
                    boxes[a] = DrawnBox(a.A) ?? a.Box;     // the drawn body - selection covers it all
            // Each pair is tested once and only locals[i] gets the flag, so an overlap is reported
            // on the earlier annotation in list order and not on the later one.
            for (int i = 0; i < locals.Count; i++)
                for (int j = i + 1; j < locals.Count; j++)
                    // Two ordinate dimensions of one view are never an overlap (the inset keeps
                    // touching edges clean).
                    if (!(Ordinate(locals[i]) && Ordinate(locals[j]) && locals[i].View == locals[j].View)
                        && Overlap(boxes[locals[i]], boxes[locals[j]], -0.0003))
                        flags[locals[i]].Add("overlaps " + locals[j].Name);
            // An annotation must keep out of every view other than its own.
            foreach (var a in locals)
                foreach (var kv in outlines)
                    if (kv.Key != a.View && Overlap(boxes[a], kv.Value, -0.0005))
                        flags[a].Add("overlaps view " + kv.Key);

            var viewOutline = views.ToDictionary(v => v.GetName2(), v => outlines[v.GetName2()]);
            DimensionLayout.Flag(flags, locals, viewOutline);

            // A datum tag at a dimension's arrow or on its dimension line reads as that size's
            // median plane.
            foreach (var t in locals.Where(a => a.Kind == "datumtag" && a.Box != null))
                try
                {
                    var b = t.Box;
                    // Only tags attached to a face or edge take this test.
                    if (!((t.A.GetAttachedEntities3() as object[] ?? new object[0])
                            .Any(e => e is Face2 || e is Edge))) continue;
                    foreach (var g in locals.Where(x => x.View == t.View && x.Kind == "dimension")
                                 .Select(DimensionLayout.Read).Where(geo => geo != null))
                    {
                        // Each dimension line is x1,y1,x2,y2. Both ends are tested against the tag
                        // box grown by 3 mm on every side.
                        bool atArrow = g.DimLines.SelectMany(l => new[] { new[] { l[0], l[1] }, new[] { l[2], l[3] } })
                            .Any(p => p[0] >= b[0] - 3e-3 && p[0] <= b[2] + 3e-3 && p[1] >= b[1] - 3e-3 && p[1] <= b[3] + 3e-3);
                        bool onLine = g.DimLines.Any(l => DimensionLayout.SegmentHitsBox(l, b, -0.0015));
                        // The break gives a tag at most one datum_on_dimension flag, naming the
                        // first dimension found.
                        if (atArrow || onLine)
                        { flags[t].Add($"datum_on_dimension ({g.Ann.Name}: in line with its arrow it reads as that size's median plane - move the symbol along its face, clear of the arrows)"); break; }
                    }
                }
                catch { }
            // Flags are in the order the checks ran, since each check appends.
            return flags;
        }
    }
}
