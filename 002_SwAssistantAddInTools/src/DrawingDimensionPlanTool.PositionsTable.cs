/*
 * Builds a table of feature positions measured from a chosen origin in a drawing view, tags the
 * features on the drawing, and places the table on the sheet. The origin's two coordinates come,
 * in order of priority, from an origin_model_mm point, from the origin and origin_2 entities (a
 * vertex, a circular edge, a planar face or a straight edge), and finally from the drawing's
 * visible datum tags. Each listed feature then becomes a row: its point in the view's axes minus
 * the origin, plus its extents across the view. Rows are deduplicated, sorted, and handed to a
 * TagTable, which tags the features and inserts the table. When the table finds no free spot
 * beside the view, it moves to a TABLES sheet and is tagged again there, and a note under the view
 * names that sheet. The method returns null with why set when the origin fixes fewer than two
 * axes, when too few rows are read, or when no tag attaches.
 */
namespace SwAssistant.AddIn.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;

    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        // A table of each feature's position from the origin in the view, with tags on
        // the features it was read from.
        private static object PositionsTable(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc,
            Dictionary<string, SwTool> tools, View v, string origin, List<string> ids, Args item,
            out string why, bool holes = false)
        {
            // why stays empty on every path that returns an object; only the three null returns
            // set it.
            why = "";
            List<double[]> originPlanes = null;
            try
            {
                // Only origin entities that resolve to planar faces with at least six plane
                // parameters are collected here; vertices, edges and unresolvable ids drop out
                // silently.
                originPlanes = new[] { origin, item.Str("origin_2", null) }.Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => Resolve(ctx, v, x) as Face2)
                    .Where(f => f != null && f.GetSurface() is Surface sd && sd.IsPlane())
                    .Select(f => U.Arr(((Surface)f.GetSurface()).PlaneParams)).Where(p => p != null && p.Length >= 6).ToList();
                // The feature filter runs only when at least one planar origin face was found. Ids
                // that don't resolve to a face are kept, non-planar faces are dropped, and any
                // exception keeps the id.
                if (originPlanes.Count > 0) ids = ids.Where(id =>
                {
                    try
                    {
                        var f = Resolve(ctx, v, id) as Face2;
                        if (f == null) return true;
                        var s = f.GetSurface() as Surface;
                        if (s == null || !s.IsPlane()) return false;
                        var pp = U.Arr(s.PlaneParams);
                        return pp == null || pp.Length < 6
                            || originPlanes.All(pl => Math.Abs(U.D(U.N(pp[3], pp[4], pp[5]), U.N(pl[3], pl[4], pl[5]))) >= 1.0);
                    }
                    catch { return true; }
                }).ToList();
            }
            catch { }
            // The three model axes expressed in the view, used as the columns of the mapping M
            // below.
            var rx = InView(ctx, v, new double[] { 1, 0, 0 });
            var ry = InView(ctx, v, new double[] { 0, 1, 0 });
            var rz = InView(ctx, v, new double[] { 0, 0, 1 });
            // A model point (mm) in the view's axes.
            double[] M(double[] p) => new[] { p[0] * rx[0] + p[1] * ry[0] + p[2] * rz[0], p[0] * rx[1] + p[1] * ry[1] + p[2] * rz[1], p[0] * rx[2] + p[1] * ry[2] + p[2] * rz[2] };
            // the model point that will read zero either way is the origin entity
            double? ox = null, oy = null;
            // A model point given directly fixes both axes first. The later branches only fill an
            // axis that is still null, so this point always wins.
            var om = item.Vec("origin_model_mm");
            // Worked example: with the view's x along model x and its y along model y, a point of
            // (10, 4, 0) gives ox = 10 and oy = 4.
            if (om != null) { var op = M(om); ox = op[0]; oy = op[1]; }
            // a vertex or a hole's circular edge fixes both coordinates at once
            var datumPlanes = DatumPlanes(drw);
            var fromLabels = new List<string>();
            // Each letter is added at most once, so fromLabels never holds duplicates.
            void MatchDatum(double[] plane) { foreach (var d in datumPlanes) if (SamePlane(d.normalPoint, plane) && !fromLabels.Contains(d.letter)) fromLabels.Add(d.letter); }
            // origin is handled before origin_2. The first entity to fix an axis keeps it, because
            // every assignment below only fills a null.
            foreach (var oid in new[] { origin, item.Str("origin_2", null) }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var oo = Resolve(ctx, v, oid);
                // A vertex or a circular edge gives a single point, which can fill both
                // coordinates at once.
                if (oo is Vertex || (oo is Edge oec && oec.GetCurve() is Curve occ && occ.IsCircle()))
                {
                    var oc = M(PointMm(oo));
                    ox = ox ?? oc[0]; oy = oy ?? oc[1];
                    // continue keeps a circular edge from also going through the straight-edge
                    // branch below.
                    continue;
                }
                // A planar face fixes only the axis its normal points along in the view.
                if (oo is Face2 opf && opf.GetSurface() is Surface ops && ops.IsPlane())
                {
                    var op = U.Arr(ops.PlaneParams);
                    if (op != null && op.Length >= 6)
                    {
                        // orv is the face normal in the view's axes. A component above 0.9 in
                        // magnitude means the normal lies within about 26 degrees of that view
                        // axis.
                        var orv = InView(ctx, v, new[] { op[0], op[1], op[2] });
                        var oc = M(new[] { U.Mm(op[3]), U.Mm(op[4]), U.Mm(op[5]) });
                        // a VERTICAL plane fixes the horizontal axis, a HORIZONTAL one
                        // the vertical - so two faces at two heights give both coordinates
                        if (Math.Abs(orv[0]) > 0.9 || Math.Abs(orv[1]) > 0.9) MatchDatum(op); // a datum plane in a positions origin
                        // Example: a face whose normal maps to (1, 0, 0) in the view is a vertical
                        // line on paper, so its point's x becomes ox. A normal that is mostly out
                        // of the paper fixes nothing.
                        if (Math.Abs(orv[0]) > 0.9 && ox == null) ox = oc[0];
                        else if (Math.Abs(orv[1]) > 0.9 && oy == null) oy = oc[1];
                    }
                }
                // Circular edges never reach this branch because of the continue above, so only
                // non-circular edges get here.
                if (oo is Edge oe)
                {
                    var pp = PointMm(oe);
                    if (pp != null)
                    {
                        // an edge running up the view fixes the horizontal axis, one
                        // running across it the vertical
                        var ocp = U.Arr(oe.GetCurveParams2());
                        // Elements 0–2 and 3–5 of the curve parameters are taken as the edge's two
                        // end points, and their difference gives its direction.
                        if (ocp != null && ocp.Length >= 6)
                        {
                            var oev = InView(ctx, v, new[] { ocp[3] - ocp[0], ocp[4] - ocp[1], ocp[5] - ocp[2] });
                            var oc = M(pp);
                            // A direction mostly along the view's y means the edge is drawn
                            // upright, which fixes the horizontal coordinate.
                            if (Math.Abs(oev[1]) > 0.9) ox = ox ?? oc[0];
                            else if (Math.Abs(oev[0]) > 0.9) oy = oy ?? oc[1];
                        }
                    }
                }
            }
            // This fallback runs only when an axis is still open, and it only fills the missing
            // one.
            if (ox == null || oy == null)
            {
                // still nothing: read the drawing's own datum tags, B first, then C
                try
                {
                    // Each visible datum tag becomes its upper-cased label plus the first face it
                    // is attached to. Tags with no face are skipped. B sorts first, then C, then
                    // the rest in their original order.
                    foreach (var d in Layout.AllSheets(drw).Annotations.Where(x => x.Kind == "datumtag" && !x.Hidden)
                        .Select(x => (
                            L: (x.A.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.DatumTag)?.GetLabel()?.Trim().ToUpperInvariant() ?? "",
                            F: (x.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Face2>().FirstOrDefault()))
                        .Where(d => d.F != null).OrderBy(d => d.L == "B" ? 0 : d.L == "C" ? 1 : 2).ToList())
                    {
                        var lbl = d.L;
                        var s = d.F.GetSurface() as Surface;
                        if (s == null || !s.IsPlane()) continue;
                        var p = U.Arr(s.PlaneParams);
                        if (p == null || p.Length < 6) continue;
                        var v_ = InView(ctx, v, new[] { p[0], p[1], p[2] });
                        var c = M(new[] { U.Mm(p[3]), U.Mm(p[4]), U.Mm(p[5]) });
                        // A tag's letter joins fromLabels only when that tag actually fixed an
                        // axis.
                        if (Math.Abs(v_[0]) > 0.9 && ox == null) { ox = c[0]; if (lbl.Length > 0 && !fromLabels.Contains(lbl)) fromLabels.Add(lbl); }
                        else if (Math.Abs(v_[1]) > 0.9 && oy == null) { oy = c[1]; if (lbl.Length > 0 && !fromLabels.Contains(lbl)) fromLabels.Add(lbl); }
                    }
                }
                catch { }
            }
            // With either axis still unknown, no position can be measured, so the method gives up
            // with a reason.
            if (ox == null || oy == null)
            {
                // Example message: "its origin fixes only the vertical axis in Drawing View1 -
                // give origin ...".
                why = "its origin fixes " + (ox == null && oy == null ? "neither axis" : ox == null ? "only the vertical axis" : "only the horizontal axis")
                    + " in " + v.GetName2() + " - give origin (the datum B face, or a datum hole's edge) and origin_2 (the datum C face), or origin_model_mm.";
                return null;
            }
            // one row per feature: the model point, its two distances from the origin in
            // the view, and its extents across the view.
            var rows = new List<(string id, double x, double y, double w, double hgt)>();
            // Keyed by the row's id, which is the registered face id when there is one, so the
            // label lookup below matches the row.
            var holeLabel = new Dictionary<string, string>();
            var holeRadii = new List<double>();       // every hole's radius, for the callouts that
                                                      // may already be on the drawing (see below)
            foreach (var id_ in ids)
            {
                // Each id becomes at most one row. Ids whose point can't be read are skipped and
                // count against the minimum below.
                var ent = Resolve(ctx, v, id_);
                // In hole mode a circular edge is taken as the hole itself. Its row comes from the
                // circle centre and has zero extents.
                if (holes && ent is Edge edHole && edHole.GetCurve() is Curve chc && chc.IsCircle())
                {
                    // a hole named by its circular edge takes its centre from the circle
                    var hp = U.Arr(chc.CircleParams);
                    // The circle parameters are read as a centre in elements 0–2 and a radius at
                    // index 6, so twice that value is the diameter.
                    if (hp != null && hp.Length >= 7)
                    {
                        var ht = M(new[] { U.Mm(hp[0]), U.Mm(hp[1]), U.Mm(hp[2]) });
                        // HoleTruth's text is preferred. Otherwise the diameter is rounded to two
                        // places and formatted with "0.##", so 6.35 gives "Ø6.35" and 6.0 gives
                        // "Ø6".
                        holeLabel[id_] = HoleTruth(edHole) ?? ("Ø" + Math.Round(U.Mm(hp[6] * 2), 2).ToString("0.##", CultureInfo.InvariantCulture));
                        holeRadii.Add(hp[6]);
                        rows.Add((id_, ht[0] - ox.Value, ht[1] - oy.Value, 0, 0));
                        continue;
                    }
                }
                // Any other entity is measured through a face: the entity itself, or the first
                // face adjacent to an edge. In hole mode that face must be cylindrical.
                var face = ent as Face2
                    ?? ((ent as Edge)?.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>()
                        .FirstOrDefault(q => !holes || q.GetSurface() is Surface hs && hs.IsCylindrical());
                // A face's point is used when there is a face; otherwise the entity's own point is
                // used, and an unreadable point skips the id.
                var pt = face != null ? PointMm(face) : PointMm(ent);
                if (pt == null) continue;
                var c = M(pt);
                // the face's run in the paper's two directions
                double ew = 0, eh = 0;
                // The box extents are projected onto the view axes by summing absolute
                // contributions. With view axes matching model x and y, a 20 × 10 × 5 box gives ew
                // = 20 and eh = 10.
                if (face != null && U.Arr(face.GetBox()) is double[] bb && bb.Length >= 6)
                {
                    var ext = new[] { U.Mm(bb[3] - bb[0]), U.Mm(bb[4] - bb[1]), U.Mm(bb[5] - bb[2]) };
                    ew = Math.Abs(ext[0] * rx[0]) + Math.Abs(ext[1] * ry[0]) + Math.Abs(ext[2] * rz[0]);
                    eh = Math.Abs(ext[0] * rx[1]) + Math.Abs(ext[1] * ry[1]) + Math.Abs(ext[2] * rz[1]);
                }
                // register the face for tagging BEFORE any further query that can fail -
                // an exception there would otherwise leave it unregistered and untagged
                string faceId = null;
                // Registration needs the view's referenced document as a ModelDoc2. A
                // ToolException leaves faceId null, and the row then falls back to the original
                // id.
                if (face != null)
                {
                    var md3 = v.ReferencedDocument as ModelDoc2;
                    if (md3 != null) try { faceId = ctx.Entities.Register(md3, face, "F"); } catch (ToolException) { }
                }
                try
                {
                    // a circular edge's diameter, so the table can say on what
                    var de = face != null ? face.GetEdges() as object[] : null;
                    // A face whose edges are all circles is labelled with the diameter of its
                    // first edge. Any failure just leaves the face without a label.
                    var circ = de != null ? de.OfType<Edge>().ToList() : null;
                    if (circ != null && circ.Count > 0 && circ.All(e =>
                            (e.GetCurve() as Curve) is Curve cc && cc.IsCircle()))
                    {
                        var ec = U.Arr(((Curve)circ[0].GetCurve()).CircleParams);
                        if (ec != null && ec.Length >= 7) holeLabel[faceId ?? id_] = "Ø" + Math.Round(U.Mm(ec[6] * 2), 2).ToString("0.##", CultureInfo.InvariantCulture);
                    }
                }
                catch { }
                // The position is stored relative to the origin. Example: a centre at view (35.2,
                // 12) with the origin at (5.2, 2) gives a row of (30, 10).
                rows.Add((faceId ?? id_, c[0] - ox.Value, c[1] - oy.Value, ew, eh));
            }
            // The first pass drops repeats of the same id at the same position. The second keeps
            // only the first row at each position rounded to 0.1, so (12.04, 5.01) and (12.0, 5.0)
            // become one row.
            rows = rows.GroupBy(r => r.id + "|" + Math.Round(r.x, 1) + "|" + Math.Round(r.y, 1))
                .Select(g => g.First()).GroupBy(r => Math.Round(r.x, 1) + "|" + Math.Round(r.y, 1))
                .Select(g => g.First()).ToList(); // a feature's cap and side are one position
            // Hole tables need at least one row; other tables need six.
            if (rows.Count < (holes ? 1 : 6))
            {
                why = "only " + rows.Count + " of its " + ids.Count + " entities could be read as features in " + v.GetName2()
                    + " (give each feature's top face or one of its edges).";
                return null;
            }
            // Rows are ordered top of the view first (rounded y, descending), then left to right.
            rows = rows.OrderByDescending(r => Math.Round(r.y, 1)).ThenBy(r => r.x).ToList();
            // Cell values are rounded to two places with trailing zeros dropped, so 12.50 reads
            // "12.5".
            Func<double, string> F = s => Math.Round(s, 2).ToString("0.##", CultureInfo.InvariantCulture);
            // Tags read as this letter followed by a one-based row number, for example "A1", "A2".
            var letter = NextTagLetter(drw);
            var cells = new List<string[]>();
            for (int k = 0; k < rows.Count; k++)
            {
                // a row matches its note by the entity it was BUILT from (its face or its
                // edge), never by the entity the model resolves to
                string dmm;
                // A diameter label wins. Otherwise a row gets "w × h" only when both extents
                // exceed 0.01, and an empty cell when they don't.
                var lb = holeLabel.TryGetValue(rows[k].id, out dmm) ? dmm
                    : (rows[k].w > 0.01 && rows[k].hgt > 0.01 ? F(rows[k].w) + " × " + F(rows[k].hgt) : "");
                // The four columns are tag, x, y and label, in that order.
                cells.Add(new[] { letter + (k + 1), F(rows[k].x), F(rows[k].y), lb });
            }
            // tag the features read from
            var tt = new TagTable { ctx = ctx, doc = doc, drw = drw, v = v, tools = tools, rows = rows, ids = ids, holes = holes, holeRadii = holeRadii, letter = letter, cells = cells };
            // Thin local wrappers so the steps below read in order. All of them share the state
            // set on tt.
            List<string> TagFeatures(View tv) => tt.PlaceTags(tv);
            TableAnnotation AddTable(double x, double y) => tt.InsertTable(x, y);
            bool TableInside(TableAnnotation tb, double x, double y) => tt.MoveTableToFreeSpot(tb, x, y);
            View AddSheetMetricView() => tt.FindOrCreateTagView();
            // Kept so that leftover marker notes carrying this letter can be found and deleted
            // later.
            string tagLetter = letter;
            // Tagging happens in the original view first. If no tag attaches at all, no table is
            // made.
            var tagged = TagFeatures(v);
            if (tagged.Count == 0)
            {
                why = "no tag could be attached to its features in " + v.GetName2() + ".";
                return null;
            }
            // The view's outline, or zeros when it can't be read. Index 2 is used as its right
            // edge and index 3 as its top.
            var vo = Layout.Outline(v) ?? new double[4];
            // The table is sized at two rows more than the cells and four columns, matching the
            // four cell fields.
            var total = cells.Count + 2; var cols = 4;
            // a hole diameter already called out on the drawing needs no column of its own
            if (holes && holeRadii.Count > 0) try
            {
                // One counted hole callout anywhere on the sheets is enough to drop the diameter
                // column.
                if (Layout.AllSheets(drw).Annotations.Any(tt.IsCountedHoleCallout))
                    cols = 3;
            }
            catch { }
            // a model point given as the origin names every datum plane it lies on
            if (fromLabels.Count < 2)
            {
                // The given model point is tested against every datum plane: its distance along
                // the plane normal must be below 5e-5 in the plane parameters' units for that
                // datum's letter to be added.
                var mp = item.Vec("origin_model_mm");
                if (mp != null)
                {
                    try
                    {
                        foreach (var (label, plane) in DatumPlanes(drw))
                        {
                            if (plane != null && plane.Length >= 6 && !fromLabels.Contains(label)
                                && Math.Abs(plane[0] * (U.M(mp[0]) - plane[3]) + plane[1] * (U.M(mp[1]) - plane[4])
                                    + plane[2] * (U.M(mp[2]) - plane[5])) < 5e-5)
                                fromLabels.Add(label);
                        }
                        // The view's sheet is made active again before the table work that
                        // follows.
                        drw.ActivateSheet(SheetOf(v));
                    }
                    catch { }
                }
            }
            // An explicit datum argument overrides everything. Otherwise two or more letters give,
            // for example, "DATUMS B | C", and one letter gives "DATUM B" unless a model point was
            // given. Anything else reads "THE ORIGIN".
            var dims = item.Has("datum") ? "DATUMS " + item.Str("datum", null).ToUpperInvariant()
                : fromLabels.Count > 1 ? "DATUMS " + string.Join(" | ", fromLabels.OrderBy(l => l))
                : fromLabels.Count == 1 && !item.Has("origin_model_mm") ? "DATUM " + fromLabels[0]
                : "THE ORIGIN";
            // Set when the drawing already carries a tolerance that IsTabledTolerance accepts; it
            // adds the TED suffix to the title.
            var hasTed = false;
            // Filled only outside hole mode, from rows whose id still resolves to a planar face.
            var tabledPlanes = new List<double[]>();  // the planar faces the rows were read from
            if (!holes)
            {
                foreach (var row in rows)
                {
                    try
                    {
                        if (Resolve(ctx, v, row.id) is Face2 fc)
                        {
                            var s = fc.GetSurface() as Surface;
                            if (s != null && s.IsPlane())
                            {
                                var P = U.Arr(s.PlaneParams);
                                if (P != null && P.Length >= 6) tabledPlanes.Add(P);
                            }
                        }
                    }
                    catch { }
                }
            }
            // IsTabledTolerance reads these planes, so they must be set before the check below.
            tt.tabledPlanes = tabledPlanes;
            try { hasTed = Layout.AllSheets(drw).Annotations.Any(tt.IsTabledTolerance);
            } catch { }
            // The view's sheet is activated because the table is inserted on the active sheet.
            var o = SheetOf(v);
            try { drw.ActivateSheet(o); } catch { }
            // Example: "CENTRE POSITIONS FROM DATUMS B | C - THEORETICALLY EXACT (TED)".
            var title = (holes ? "HOLES - LOCATIONS FROM " : "CENTRE POSITIONS FROM ") + dims + (hasTed ? " - THEORETICALLY EXACT (TED)" : "");
            // the table goes right of the view's own outline, level with its top
            tt.total = total; tt.cols = cols; tt.title = title;
            // The first attempt places the table just right of the view's outline.
            var table = AddTable(vo[2] + 0.01, vo[3]);
            // If insertion fails, the tags stay and the result reports that no table was made.
            if (table == null) return new { tags = tagged, table = (string)null,
                note = "SOLIDWORKS could not insert the positions table" };
            string onSheet = null;
            try
            {
                // When the table can't be moved to a free spot on this sheet, it goes to a
                // separate tables sheet instead.
                if (!TableInside(table, vo[2] + 0.005, vo[3]))
                {
                    var names = drw.GetSheetNames() as string[] ?? new string[0];
                    // An existing sheet whose name ends in TABLES is reused. Otherwise, if names
                    // follow "number - name", the new sheet continues the numbering: with three
                    // sheets it is "4 - TABLES".
                    var tableSheet = names.FirstOrDefault(n => n.EndsWith("TABLES", StringComparison.OrdinalIgnoreCase));
                    if (tableSheet == null) tableSheet = names.Any(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"^\d+\s*-\s*\S"))
                        ? (names.Length + 1) + " - TABLES" : "TABLES";
                    var sn = tableSheet;
                    View tableView = null;   // the sheet's metric isometric, when one comes with it
                    // A sheet is created only when that name doesn't exist yet; an existing one is
                    // just activated in the else branch.
                    if (!(drw.GetSheetNames() as string[] ?? new string[0]).Contains(sn))
                    {
                        Run(tools, ctx, "drawing_view", new Dictionary<string, object> { { "action", "add_sheet" }, { "name", sn } });
                        tableView = AddSheetMetricView();
                        // The first view whose orientation name contains "metric", compared
                        // without case.
                        var metric = Dwg.AllViews(drw)
                            .FirstOrDefault(x => DrawingViewTool.OrientationName(x).IndexOf("metric", StringComparison.OrdinalIgnoreCase) >= 0);
                        var reused = tableView != null;
                        // a metric view already on the sheet is pointed at this view's model
                        if (!reused && metric != null)
                        {
                            try
                            {
                                var sheet = drw.GetCurrentSheet() as Sheet;
                                if (sheet != null)
                                {
                                    // The assignment is read back to confirm that it took.
                                    sheet.CustomPropertyView = v.GetName2();
                                    reused = string.Equals(sheet.CustomPropertyView, v.GetName2(), StringComparison.OrdinalIgnoreCase);
                                }
                                if (!reused)
                                {
                                    var sheetNames = (drw.GetSheetNames() as string[] ?? new string[0]).ToList();
                                    var docExt = ((ModelDoc2)drw).Extension;
                                    // Otherwise two document preferences are set, the integer one
                                    // to the original sheet's one-based index. A missing sheet
                                    // gives IndexOf −1, which becomes 1.
                                    reused = docExt.SetUserPreferenceToggle(614, 0, true)
                                        && docExt.SetUserPreferenceInteger(540, 0, Math.Max(0, sheetNames.IndexOf(o)) + 1);
                                }
                            }
                            catch { reused = false; }
                        }
                        // otherwise the new sheet gets an isometric model view of its own
                        if (!reused)
                        {
                            try
                            {
                                // As a last resort, an isometric model view is placed at 75% of
                                // the sheet width and 62% of its height.
                                var ps = Layout.SheetSize(drw);
                                Run(tools, ctx, "drawing_view", new Dictionary<string, object>
                                    { { "action", "model" }, { "orientation", "*Isometric" },
                                      { "position_mm", new object[] { U.Mm(ps[0]) * 0.75, U.Mm(ps[1]) * 0.62 } } });
                            }
                            catch (ToolException)
                            {
                            }
                        }
                    }
                    else
                    { drw.ActivateSheet(sn); tableView = AddSheetMetricView(); }
                    // The second table starts at the top-left corner inside the sheet border.
                    var band = Layout.Border(Layout.SheetSize(drw));
                    var table2 = AddTable(band[0] + 0.01, band[3] - 0.01);
                    if (table2 != null)
                    {
                        // Its result is ignored, so the table stays where it lands if no free spot
                        // is found.
                        TableInside(table2, band[0] + 0.01, band[3] - 0.01);
                        // the features are tagged again in the view that came along
                        var moved = new List<string>();
                        if (tableView != null)
                        {
                            // Features are tagged again in the new sheet's view, and a failure
                            // there leaves moved empty.
                            try { moved = TagFeatures(tableView); } catch { }
                        }
                        // The original sheet must be active before the first table can be selected
                        // and deleted on it.
                        drw.ActivateSheet(o);
                        // the table beside the view is deleted
                        doc.ClearSelection2(true);
                        // The first table is deleted only if its annotation could be selected.
                        if (table.GetAnnotation().Select3(false, null)) doc.Extension.DeleteSelection2(0);
                        doc.ClearSelection2(true);
                        // leaderless marker notes left behind with the table deleted go too
                        if (moved.Count > 0) try
                        {
                            var anySelected = false;
                            // Only notes with no leader that contain the tag letter are removed,
                            // and only when tags were placed again on the new sheet.
                            foreach (var a in Layout.Annotations(drw).Where(x
                                => x.Kind == "note" && x.Text.IndexOf(tagLetter, StringComparison.Ordinal) >= 0
                                && !x.A.GetLeader()))
                            {
                                try { anySelected |= a.A.Select3(true, null); } catch { }
                            }
                            if (anySelected) doc.Extension.DeleteSelection2(0);
                            doc.ClearSelection2(true);
                            // The reported tags become the ones on the tables sheet.
                            tagged = moved;
                        }
                        catch { }
                        table = table2;
                        onSheet = sn;
                        // a note under the view names the sheet that holds the table
                        try
                        {
                            // The note's wording says whether the tables sheet also holds tags.
                            var noteTitle = moved.Count > 0
                                ? (holes ? "HOLE POSITIONS (TAGS AND TABLE)" : "POSITIONS (TAGS AND TABLE)")
                                : (holes ? "HOLE TABLE" : "POSITIONS TABLE");
                            // The note sits at the view outline's first corner, lowered by 8.
                            Run(tools, ctx, "drawing_add_note", new Dictionary<string, object> {
                                { "text", noteTitle + ": SHEET " + sn },
                                { "position_mm", new object[] { U.Mm(vo[0]), U.Mm(vo[1]) - 8 } } });
                        }
                        catch (ToolException) { }
                    }
                    else
                        drw.ActivateSheet(o);
                }
            }
            catch { try { drw.ActivateSheet(o); } catch { } }
            // sheet is null when the table stayed beside the view, and otherwise names the tables
            // sheet.
            return new { positions = cells.Count, tags = tagged.Count, table = table.GetAnnotation().GetName(), sheet = onSheet };
        }
    }
}
