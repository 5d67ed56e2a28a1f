/*
 * Dimensions stacked planar faces by their height above a planar origin face. LevelsTable measures
 * each listed face's unsigned distance from the origin plane and groups the distances into levels.
 * A single shared level gets one baseline dimension with an "NX " count prefix. Otherwise each
 * level gets an Ln note and a row in a height table beside the view, and FanTags first lines those
 * notes up outside the view outline and swaps their slots until no two leaders cross. Lengths are
 * in sheet metres, and most per-item API failures are caught and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>
        /// Rearranges the notes in view v whose trimmed text is one of tags. It does nothing unless
        /// the view has an outline and at least two such notes have usable leaders and positions.
        /// </summary>
        internal static void FanTags(DrawingDoc drw, View v, List<string> tags)
        {
            // o is used as min x, min y, max x, max y, so o[2] and o[3] below are the right and
            // top edges.
            var o = Layout.Outline(v);
            if (o == null) return;
            var noted = Layout.Annotations(drw, false).Where(a => a.Kind == "note" || a.Kind == "noteanchor").ToList();
            var ms = new List<(Layout.Ann A, double X, double Y, double W, double H)>();
            foreach (var a in noted)
            {
                try
                {
                    var nt = a.A.GetSpecificAnnotation() as Note;
                    // A note counts only if it is in this view and matches a tag exactly after
                    // trimming; several notes with the same tag all move.
                    if (nt == null || a.View != v.GetName2() || !tags.Contains((nt.GetText() ?? "").Trim())) continue;
                    var arr = (U.Arr(a.A.GetLeaderPointsAtIndex(0)));
                    // Leader points come as x,y,z triples, so six values are the least that give a
                    // start and an end point.
                    if (arr == null || arr.Length < 6) continue;
                    var pos = U.Arr(a.A.GetPosition());
                    if (pos == null) continue;
                    double D(double[] r) { return Math.Pow(r[0] - pos[0], 2) + Math.Pow(r[1] - pos[1], 2); }
                    // The barb is whichever leader end lies farther from the note position, by
                    // squared distance. For a note at (0,0) with ends (0.001,0) and (0.02,0.01),
                    // the second end is chosen.
                    var barb = D(new[] { arr[0], arr[1] }) >= D(new[] { arr[arr.Length - 3], arr[arr.Length - 2] })
                        ? new[] { arr[0], arr[1] } : new[] { arr[arr.Length - 3], arr[arr.Length - 2] };
                    // Without a drawn box the note is taken as 5 mm wide and 3.5 mm tall, hanging
                    // below and right of its position.
                    var bx = a.Box ?? new[] { pos[0], pos[1] - 0.0035, pos[0] + 0.005, pos[1] };
                    ms.Add((a, barb[0], barb[1], bx[2] - bx[0], bx[3] - bx[1]));
                }
                catch { }
            }
            if (ms.Count < 2) return;
            // The row runs along the longer side of the outline: above the top edge for a wide
            // view, right of the right edge for a tall one. Ordering by barb keeps the leaders
            // roughly parallel to start with.
            bool wide = (o[2] - o[0]) >= (o[3] - o[1]);
            var row = (wide ? ms.OrderBy(i => i.X) : ms.OrderBy(i => i.Y)).ToList();
            // Proper segment intersection by cross-product signs. Each segment's ends must fall
            // strictly on opposite sides of the other, beyond 1e-12, so touching or collinear
            // leaders are not counted as crossing.
            bool Crosses(double[] bh, double[] bx, double[] r, double[] by)
            {
                double Cr(double[] cx, double[] cy, double[] dd) { return (cy[0] - cx[0]) * (dd[1] - cx[1]) - (cy[1] - cx[1]) * (dd[0] - cx[0]); }
                double d1 = Cr(r, by, bh), d2 = Cr(r, by, bx), d3 = Cr(bh, bx, r), d4 = Cr(bh, bx, by);
                return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12))
                    && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
            }
            var at = new List<double>();
            double rowEnd = double.MinValue;
            foreach (var it in row)
            {
                // Each note is centred on its barb where it can be, but starts at least 3 mm past
                // the previous note's end. Two 5 mm notes with barbs at 0.010 and 0.012 start at
                // 0.0075 and 0.0155.
                double p = Math.Max(wide ? it.X - it.W / 2 : it.Y - it.H / 2, rowEnd + 0.003);
                at.Add(p);
                rowEnd = p + (wide ? it.W : it.H);
            }
            double rowLimit = wide ? o[2] + 0.010 : o[3] + 0.010;
            // If the row ends more than 10 mm past the far outline edge, the whole row slides back
            // by the overshoot and the gaps are kept.
            if (rowEnd > rowLimit) for (int k = 0; k < at.Count; k++) at[k] -= rowEnd - rowLimit;
            // Slot k is the leader end for row position k, placed 5 mm outside the outline.
            double[] Slot(int k) { return wide ? new[] { at[k], o[3] + 0.005 } : new[] { o[2] + 0.005, at[k] }; }
            // Swaps exchange notes between fixed slots, since at is never reordered. A pass is
            // repeated until it makes no swap, up to 20 passes.
            for (int pass = 0; pass < 20; pass++)
            {
                bool sw = false;
                for (int a = 0; a < row.Count; a++)
                    for (int w = a + 1; w < row.Count; w++)
                        if (Crosses(Slot(a), new[] { row[a].X, row[a].Y }, Slot(w), new[] { row[w].X, row[w].Y }))
                        {
                            var t = row[a]; row[a] = row[w]; row[w] = t; sw = true;
                        }
                if (!sw) break;
            }
            for (int i = 0; i < row.Count; i++)
            {
                try
                {
                    var a = row[i].A;
                    var bx = a.Box ?? new double[4];
                    var pos = U.Arr(a.A.GetPosition());
                    if (pos == null) continue;
                    double dx = wide ? at[i] : o[2] + 0.005;
                    double dy = wide ? o[3] + 0.005 : at[i];
                    // Shifts the note by the offset that brings its box's lower-left corner onto
                    // its slot.
                    a.A.SetPosition2(pos[0] + (dx - bx[0]), pos[1] + (dy - bx[1]), 0);
                }
                catch { }
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
        }
        /// <summary>
        /// Returns an anonymous result object, or null when nothing can be placed; origin and ids
        /// are entity ids resolved within v.
        /// </summary>
        static object LevelsTable(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, Dictionary<string, SwTool> tools, View v, string origin, List<string> ids, Args item)
        {
            var f = Resolve(ctx, v, origin) as Face2;
            // Heights are measured along the origin's plane normal, so a non-planar origin gives
            // null.
            if (!(f?.GetSurface() is Surface su) || !su.IsPlane()) return null;
            var pp = U.Arr(su.PlaneParams);
            if (pp == null || pp.Length < 6) return null;
            // PlaneParams holds the normal in its first three values and a point on the plane in
            // the next three.
            var n = new[] { pp[0], pp[1], pp[2] }; var p0 = new[] { pp[3], pp[4], pp[5] };
            // True for a plane whose normal is parallel to n in either direction (squared dot
            // above 0.999) and whose point lies within 1e-6 of the origin plane. In effect this
            // finds the datum plane that coincides with the origin face, assuming unit normals.
            bool OnFace(double[] q)
            {
                return q != null && q.Length >= 6
                    && Math.Pow(q[0] * pp[0] + q[1] * pp[1] + q[2] * pp[2], 2) > 0.999
                    && Math.Pow((q[3] - pp[3]) * pp[0] + (q[4] - pp[4]) * pp[1] + (q[5] - pp[5]) * pp[2], 2) < 1e-12;
            }
            var hs = new List<(string Id, double H)>();
            foreach (var id in ids)
            {
                if (!(Resolve(ctx, v, id) is Face2 ff)) continue;
                var bx = U.Arr(ff.GetBox());
                if (bx == null || bx.Length < 6) continue;
                // A face's height is taken at its point closest to its bounding-box centre.
                // Because the distance is unsigned, faces on both sides of the origin fold into
                // the same levels.
                var pt = U.Arr(ff.GetClosestPointOn((bx[0] + bx[3]) / 2, (bx[1] + bx[4]) / 2, (bx[2] + bx[5]) / 2));
                if (pt == null || pt.Length < 3) continue;
                hs.Add((id, Math.Abs((pt[0] - p0[0]) * n[0] + (pt[1] - p0[1]) * n[1] + (pt[2] - p0[2]) * n[2])));
            }
            // Fewer than six resolved faces returns null.
            if (hs.Count < 6) return null;
            try
            {
                // When no datum plane coincides with the origin face, want ends in "DATUM ", and
                // then any visible table headed "LEVELS FROM" counts as already present.
                string want = "LEVELS FROM DATUM " + (DatumPlanes(drw).FirstOrDefault(q => OnFace(q.Item2)).Item1 ?? "").Trim().ToUpperInvariant();
                foreach (var an in Layout.AllSheets(drw, null, false).Annotations
                    .Where(a => a.Kind == "tableannotation" && !a.Hidden))
                {
                    var ta = an.A.GetSpecificAnnotation() as TableAnnotation;
                    if (ta == null) continue;
                    if (!(ta[0, 0] ?? "").Trim().StartsWith("LEVELS FROM", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!want.EndsWith("DATUM ", StringComparison.Ordinal)
                        && !string.Equals((ta[0, 0] ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // Sheet and view are activated before returning or adding annotations, so
                        // later inserts land on v.
                        drw.ActivateSheet(SheetOf(v));
                        drw.ActivateView(v.GetName2());
                    }
                    catch { }
                    // The title and column-header rows are not levels, so a table of 2 + N rows
                    // reports N.
                    return new { levels = ta.RowCount - 2, table = an.Name,
                        already = "a levels table from this datum is on the drawing - kept, no second one" };
                }
                try
                {
                    drw.ActivateSheet(SheetOf(v));
                    drw.ActivateView(v.GetName2());
                }
                catch { }
            }
            catch { }
            // Heights are grouped by millimetres rounded to two decimals and sorted ascending;
            // 0.0100000 m and 0.0100004 m both become level 10.00.
            var lv = hs.GroupBy(x => Math.Round(U.Mm(x.H), 2)).OrderBy(g => g.Key).ToList();
            // One shared height gets a baseline dimension to a single face. Only a ToolException
            // is caught here; it, or a dimension that cannot be found, falls through to the table
            // path.
            if (lv.Count == 1)
            {
                try
                {
                    var u = InView(ctx, v, U.Arr(f.Normal));
                    var o0 = Layout.Outline(v) ?? new double[4];
                    // The dimension runs along the origin normal as it appears in the view:
                    // vertical when the normal's y component is at least its x.
                    bool vert = Math.Abs(u[1]) >= Math.Abs(u[0]);
                    var pf = Beside(ctx, v, Resolve(ctx, v, lv[0].First().Id), 12);
                    var dres = Run(tools, ctx, "drawing_dimension_chain", new Dictionary<string, object>
                    {
                        ["view"] = v.GetName2(),
                        ["origin_entity_id"] = origin,
                        ["entity_ids"] = new List<object> { lv[0].First().Id },
                        ["style"] = "baseline",
                        ["direction"] = vert ? "vertical" : "horizontal",
                        ["position_mm"] = pf.Cast<object>().ToList()
                    }) as Dictionary<string, object>;
                    if (dres != null && dres.TryGetValue("dimensions", out var dd)
                        && dd is System.Collections.IEnumerable ds)
                        foreach (var dd2 in ds.OfType<Dictionary<string, object>>())
                            if (dd2.TryGetValue("name", out var nm) && doc.Extension.SelectByID2(Convert.ToString(nm) + "@" + v.GetName2(),
                                "DIMENSION", 0, 0, 0, false, 0, null, 0)
                                && (((SelectionMgr)doc.SelectionManager).GetSelectedObject6(1, -1) is DisplayDimension dm))
                            {
                                // The prefix carries the face count, so six coplanar faces read
                                // "6X ".
                                dm.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, hs.Count + "X ");
                                doc.ClearSelection2(true);
                                return new { levels = 1, faces = hs.Count, dimension = Convert.ToString(nm) };
                            }
                    doc.ClearSelection2(true);
                }
                catch (ToolException) { doc.ClearSelection2(true); }
            }
            // A tolerance becomes a ± suffix on each height, and ra_um, when given, adds a third
            // FINISH column.
            var ra = item.Obj("tolerance");
            var raw = item.Raw.TryGetValue("ra_um", out var raV) ? Convert.ToString(raV, CultureInfo.InvariantCulture) : null;
            string TolText() { return ra == null ? "" : " \u00B1" + Convert.ToString(ra, CultureInfo.InvariantCulture); }
            string RaText() { return raw ?? ""; }
            int cols = raw != null ? 3 : 2;
            var tags = new List<string>(); var rows = new List<string[]>();
            // Levels are tagged L1, L2 and so on in ascending height. Each tag goes on the first
            // face of its level where adding the note succeeds. A level whose faces all fail still
            // gets a table row but no tag.
            for (int i = 0; i < lv.Count; i++)
            {
                string tg = "L" + (i + 1);
                foreach (var lx in lv[i])
                {
                    try
                    {
                        var tagPos = Beside(ctx, v, Resolve(ctx, v, lx.Id), 12);
                        Run(tools, ctx, "drawing_add_note", new Dictionary<string, object>
                        {
                            ["text"] = tg,
                            ["view"] = v.GetName2(),
                            ["entity_id"] = lx.Id,
                            ["position_mm"] = tagPos.Cast<object>().ToList()
                        });
                        tags.Add(tg); break;
                    }
                    catch (ToolException) { doc.ClearSelection2(true); }
                }
                // Each row always holds three cells; only the first cols of them are written.
                rows.Add(new[] { tg, lv[i].Key.ToString("0.00", CultureInfo.InvariantCulture) + TolText(), RaText() });
            }
            // If no tag could be placed, no table is made and the result is null.
            if (tags.Count == 0) return null;
            try
            {
                // A failure while laying out the tags does not stop the table.
                FanTags(drw, v, tags);
            }
            catch { }
            var ov = Layout.Outline(v) ?? new double[4];
            int tr = rows.Count + 2;
            var ta2 = drw.InsertTableAnnotation2(false, ov[2] + 0.010, ov[3], 1, "", tr, cols);
            if (ta2 == null) return new { tags, table = (string)null, note = "SOLIDWORKS could not insert the levels table" };
            // If SOLIDWORKS creates fewer rows or columns than asked, rows are added before the
            // last row (up to 200 passes) and columns after the last one (up to 10 passes).
            for (int pass = 0; ta2.RowCount < tr && pass < 200; pass++) if (!ta2.InsertRow((int)swTableItemInsertPosition_e.swTableItemInsertPosition_Before, ta2.RowCount - 1)) break;
            for (int pass = 0; ta2.ColumnCount < cols && pass < 10; pass++) ta2.InsertColumn2((int)swTableItemInsertPosition_e.swTableItemInsertPosition_After, ta2.ColumnCount - 1, "", 0);
            // An explicit datum argument wins; otherwise the datum plane on the origin face is
            // used, and failing both the header names the origin face.
            string datum = item.Str("datum", null);
            if (string.IsNullOrWhiteSpace(datum))
                try
                {
                    datum = DatumPlanes(drw).Where(d => OnFace(d.Item2))
                        .Select(d => d.Item1).FirstOrDefault();
                }
                catch { datum = null; }
            // The title row is merged across every column before its text is set.
            ta2.MergeCells(0, 0, 0, cols - 1);
            ((ITableAnnotation)ta2)[0, 0] = string.IsNullOrWhiteSpace(datum) ? "LEVELS FROM THE ORIGIN FACE" : "LEVELS FROM DATUM " + datum.Trim().ToUpperInvariant();
            ((ITableAnnotation)ta2)[1, 0] = "TAG"; ((ITableAnnotation)ta2)[1, 1] = "HEIGHT";
            if (cols > 2) ((ITableAnnotation)ta2)[1, 2] = "FINISH";
            for (int i = 0; i < rows.Count; i++)
                for (int k = 0; k < cols; k++) ((ITableAnnotation)ta2)[i + 2, k] = rows[i][k];
            try
            {
                var an = ta2.GetAnnotation();
                var bx = Layout.DrawnBox(an);
                if (bx != null)
                {
                    double w = bx[2] - bx[0], hgt = bx[3] - bx[1];
                    // The table is moved to a free spot of its drawn size, preferably centred 15
                    // mm right of the outline and top-aligned with it. The move shifts its
                    // position by the gap between that spot and the box centre.
                    var sp = Layout.FreeSpot(drw, w, hgt, ov[2] + 0.015 + w / 2, ov[3] - hgt / 2, an);
                    var pos = U.Arr(an.GetPosition());
                    if (sp != null && pos != null)
                        an.SetPosition2(pos[0] + (sp[0] - (bx[0] + bx[2]) / 2), pos[1] + (sp[1] - (bx[1] + bx[3]) / 2), 0);
                }
            }
            catch { }
            // Reports the number of levels, the number of tags placed and the new table's
            // annotation name.
            return new { levels = rows.Count, tags = tags.Count, table = ta2.GetAnnotation().GetName() };
        }
    }
}
