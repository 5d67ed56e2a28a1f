/*
 * Builds a SOLIDWORKS hole table for one drawing view and provides the helpers that check it and
 * shape hole callout text. HoleTable picks a table origin: a named vertex, the vertex nearest a
 * datum corner, or a sketch point laid on that corner. It selects the origin with mark 1 and each
 * resolvable hole with mark 2, then inserts the table beside the view's outline. FixSizes matches
 * each table row to a model hole by X/Y location and rewrites SIZE cells that Misread rejects. If
 * a rebuild brings wrong sizes back, the table is deleted and PositionsTable builds a replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>
        /// Returns an anonymous result object with the hole count, the table kind and whether the
        /// table was moved or corrected; failures before a table exists throw ToolException. A
        /// non-null visible list replaces the request's "entities" list as the hole ids everywhere
        /// below.
        /// </summary>
        static object HoleTable(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, View v, Args item, List<string> visible)
        {
            // Entity ids are resolved against the referenced model document, not the drawing.
            var me = v.ReferencedDocument;
            SelectionMgr selMgr = doc.SelectionManager;
            // Selection is cleared before the view is activated so stale picks cannot join the
            // origin and hole marks read by InsertHoleTable2.
            doc.ClearSelection2(true);
            drw.ActivateView(v.GetName2());

            object origin;
            // the origin: the entity the request names, if any
            var oLabel = item.Str("origin");
            // origin stays null when the request gives no "origin" label.
            origin = oLabel != null ? ctx.Entities.Resolve(me, oLabel) : null;
            // a sketched origin point, made only when no model vertex can take it
            double[] expectOrigin = null;
            SketchPoint tableOriginPoint = null;
            // Any origin that is not a model vertex (a face, an edge or nothing) is replaced below
            // by a view vertex or a sketch point.
            if (!(origin is Vertex))
            {
                string originOf2 = item.Str("origin_2");
                var originFace2 = originOf2 != null ? ctx.Entities.Resolve(me, originOf2) as Face2 : null;
                // The target point is chosen in this order: an explicit "origin_model_mm" vector;
                // else the datum corner when the origin is null or a face; else the named entity's
                // own point.
                double[] target = item.Vec("origin_model_mm") ?? ((origin == null || origin is Face2) ? DatumCorner(ctx, drw, v, origin as Face2, originFace2) : null)
                                  ?? (origin != null ? PointMm(origin) : null);
                var vertices = (v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Vertex) as object[] ?? new object[0])
                               .OfType<Vertex>().ToList();
                if (vertices.Count == 0 && target == null)
                    throw new ToolException("hole_table: the view shows no vertex for the origin.");
                // With no target the first visible vertex is taken; otherwise the vertex nearest
                // the target in the view plane, which is null when the view shows no vertex.
                Vertex originVertex = target == null ? vertices.First()
                    : vertices.OrderBy(vt => PlanarDist(ctx, v, vt, target)).FirstOrDefault();
                origin = originVertex;
                // when no vertex lies within 0.5 mm of the datum corner, a sketch point
                // is laid on the corner instead
                if (target != null && (originVertex == null || PlanarDist(ctx, v, originVertex, target) > 0.5))
                {
                    // the corner goes through the sheet into the view's sketch
                    try
                    {
                        // The model point is mapped to sheet coordinates and then into the view's
                        // sketch space, because the point is created in the active view's sketch.
                        var sheetPt = Layout.ModelToSheet(ctx, v, target);
                        // The view is activated again just before sketching so the point lands in
                        // this view's sketch.
                        drw.ActivateView(v.GetName2());
                        var local = Layout.SheetToViewSketch(ctx, v, sheetPt[0], sheetPt[1]);
                        // AddToDB lets CreatePoint place the point exactly, with no snapping. It
                        // is switched off again here and in the catch, so later sketching is not
                        // left in that mode.
                        doc.SketchManager.AddToDB = true;
                        var pt = doc.SketchManager.CreatePoint(local[0], local[1], 0);
                        doc.SketchManager.AddToDB = false;
                        // expectOrigin keeps the corner so FixSizes measures from it.
                        // tableOriginPoint marks the point as created here, so it can be dropped
                        // on a retry.
                        if (pt != null) { origin = pt; expectOrigin = target; tableOriginPoint = pt; }
                    }
                    catch { try { doc.SketchManager.AddToDB = false; } catch { } tableOriginPoint = null; }
                }
                // origin is null here only when a target existed, no vertex was found and the
                // sketch point could not be made.
                if (origin == null) throw new ToolException("hole_table: the view shows no vertex for the origin.");
            }

            // selection data keeps the origin and the holes apart in one pick list
            SelectData sd = selMgr.CreateSelectData();
            // Vertices and edges select as Entity and sketch points through their own Select4;
            // both use append false, so the origin replaces any selection.
            Func<object, bool> selectOrigin = dv =>
            {
                var e = dv as Entity;
                if (e == null) { var spt = dv as SketchPoint; return spt != null && spt.Select4(false, sd); }
                return e.Select4(false, sd);
            };
            // Mark 1 tells InsertHoleTable2 which pick is the origin; holes carry mark 2.
            sd.Mark = 1;
            sd.View = v;
            doc.ClearSelection2(true);
            if (!selectOrigin(origin))
            {
                // the sketched point did not take the pick: withdraw it and retry on the
                // view's origin vertex
                if (tableOriginPoint != null)
                {
                    DropPoint(doc, tableOriginPoint);
                    tableOriginPoint = null;
                    expectOrigin = null;
                    // The sketched origin is abandoned, and with it the corner offset, in favour
                    // of the vertex OriginVertex returns.
                    origin = OriginVertex(v, item);
                }
                if (origin == null || !selectOrigin(origin))
                    throw new ToolException("hole_table: the origin could not be selected in this view.");
            }

            int holes = 0;
            // Each hole gets a fresh SelectData with mark 2 and append true, so it adds to the
            // origin pick instead of replacing it.
            Func<object, bool> selectHole = dv =>
            {
                var e = dv as Entity; if (e == null) return false;
                var sd2 = selMgr.CreateSelectData();
                sd2.Mark = 2;
                sd2.View = v;
                return e.Select4(true, sd2);
            };
            // Ids that do not resolve to an Entity, or whose selection fails, are skipped and not
            // counted.
            foreach (var id in visible ?? item.StrList("entities"))
            {
                var e = ctx.Entities.Resolve(me, id) as Entity;
                if (e != null && selectHole(e)) holes++;
            }
            if (holes == 0)
            {
                // The origin pick is cleared before throwing so it does not linger in the drawing.
                doc.ClearSelection2(true);
                throw new ToolException("hole_table: none of the holes is visible in this view.");
            }

            // The outline is read as [xmin, ymin, xmax, ymax] in sheet metres; the table is
            // anchored 10 mm right of the view's right edge at its top. With no outline, all zeros
            // put the anchor at (0.01, 0).
            double[] box = Layout.Outline(v) ?? new double[4];
            // The template is looked for in "lang/english" beside the SOLIDWORKS executable; if
            // absent, the path is built under the full executable path instead, without a further
            // check.
            string template = Path.Combine(Path.GetDirectoryName(ctx.App.GetExecutablePath()) ?? "",
                "lang", "english", "standard hole table--letters.sldholtbt");
            if (!File.Exists(template))
                template = Path.Combine(ctx.App.GetExecutablePath() ?? "", "lang", "english", "standard hole table--letters.sldholtbt");

            // the next free tag letter labels this table's holes
            string tag = NextTagLetter(drw);
            // The same tag letter and template are used again on the retry, so both attempts label
            // holes alike.
            var table = v.InsertHoleTable2(false, box[2] + 0.01, box[3], 1, tag, template);
            doc.ClearSelection2(true);
            // A table that failed to come off a sketched origin gets one retry off the view's
            // origin vertex; without a sketched origin there is no retry.
            if (table == null && tableOriginPoint != null)
            {
                // no table came off the sketch point: the sketched origin is withdrawn
                // and the table made off the view's origin vertex
                DropPoint(doc, tableOriginPoint);
                tableOriginPoint = null;
                expectOrigin = null;
                origin = OriginVertex(v, item);
                var originEnt = origin as Entity;
                // The retry reuses the mark-1 SelectData and reselects the holes with mark 2; the
                // reported count still comes from the first pass.
                if (originEnt != null && originEnt.Select4(false, sd))
                {
                    foreach (var id in visible ?? item.StrList("entities"))
                    {
                        var e = ctx.Entities.Resolve(me, id) as Entity;
                        if (e != null)
                        {
                            var sd2 = selMgr.CreateSelectData();
                            sd2.Mark = 2;
                            sd2.View = v;
                            e.Select4(true, sd2);
                        }
                    }
                    table = v.InsertHoleTable2(false, box[2] + 0.01, box[3], 1, tag, template);
                    doc.ClearSelection2(true);
                }
            }
            if (table == null)
                throw new ToolException("SOLIDWORKS could not create the hole table (origin and holes selected: " + holes + ").");
            // A datum text such as " a,b " gives the title "HOLES - LOCATIONS FROM DATUMS A,B"; a
            // blank or missing one gives "THE TABLE ORIGIN". Any failure in setting the title is
            // ignored.
            try { var htt = (TableAnnotation)table; htt.TitleVisible = true; htt.Title = "HOLES - LOCATIONS FROM " + (item.Str("datum") is string dt2 && dt2.Trim().Length > 0 ? "DATUMS " + dt2.Trim().ToUpperInvariant() : "THE TABLE ORIGIN"); } catch { }
            // SOLIDWORKS may misread a hole's size when it reads the model back. When
            // the truth says otherwise, the table cell is corrected and the drawing rebuilt.
            int fixed0 = 0;
            // A failing size check leaves fixed0 at 0, so the table is kept as SOLIDWORKS made it.
            try { fixed0 = FixSizes(ctx, v, (TableAnnotation)table, origin, item, visible ?? item.StrList("entities"), expectOrigin); } catch { }
            if (fixed0 > 0)
            {
                // a rebuild must follow the edit, or SOLIDWORKS recomputes the cell back
                try
                {
                    doc.ForceRebuild3(false);
                    // After the rebuild, the check runs again on the same rows; any further
                    // correction means SOLIDWORKS put a misread size back.
                    if (FixSizes(ctx, v, (TableAnnotation)table, origin, item, visible ?? item.StrList("entities"), expectOrigin) > 0)
                    {
                        // SOLIDWORKS' recompute put the wrong size back into the table:
                        // the table goes and a SydaVik table is made in its place
                        var tableEntityIds = new List<string>(visible ?? item.StrList("entities"));
                        // The replacement takes a copy of the request, with the corner forced as
                        // "origin_model_mm", so its locations are measured from the same point as
                        // before.
                        var repair = new Dictionary<string, object>(item.Raw);
                        if (expectOrigin != null) repair["origin_model_mm"] = expectOrigin.Cast<object>().ToList();
                        var patch = new Args(repair);
                        doc.ClearSelection2(true);
                        var oldAnn = ((TableAnnotation)table).GetAnnotation();
                        // The old table is removed through its annotation before the replacement
                        // is built.
                        if (oldAnn != null && oldAnn.Select3(false, null)) doc.Extension.DeleteSelection2(0);
                        doc.ClearSelection2(true);
                        // The sketched origin point is removed before the replacement table is
                        // made.
                        if (tableOriginPoint != null) { DropPoint(doc, tableOriginPoint); tableOriginPoint = null; }
                        var byName = ToolCatalog.All().ToDictionary(t => t.Name, t => t);
                        string repairErr;
                        // PositionsTable gets the whole tool catalog by name and the hole flag; a
                        // null result comes with its reason in repairErr.
                        var tt = PositionsTable(ctx, drw, doc, byName, v, item.Str("origin"), tableEntityIds, patch, out repairErr, holes: true);
                        if (tt != null) return new { holes, table = "SydaVik hole table (SOLIDWORKS' kept reverting a corrected size)", own = tt };
                        return new { holes, table = (string)null, note = "SOLIDWORKS' hole table misread a hole and could not be replaced: " + repairErr };
                    }
                }
                catch (Exception ex) { return new { holes, table = "hole table", sizes_corrected = fixed0, note = "the size check after a rebuild failed: " + ex.Message }; }
            }
            // the table is moved into free paper space beside the view
            bool tableMoved = false;
            try
            {
                var tAnn = ((TableAnnotation)table).GetAnnotation();
                var box2 = Layout.DrawnBox(tAnn);
                if (box2 != null)
                {
                    // FreeSpot is asked for a centre point. The preferred centre sits 15 mm right
                    // of the view's right edge with the table's top at the view's top. For a view
                    // edge at x 0.20, top 0.25 and a 0.08 by 0.04 table, it is (0.255, 0.23).
                    double w = box2[2] - box2[0], h = box2[3] - box2[1];
                    var spot = Layout.FreeSpot(drw, w, h, box[2] + 0.015 + w / 2, box[3] - h / 2, tAnn);
                    var pos = U.Arr(tAnn.GetPosition());
                    if (spot != null && pos != null)
                    {
                        // The annotation position is not the box centre, so it is shifted by the
                        // gap between the free spot and the drawn box's centre. For a box centred
                        // at (0.25, 0.22) and a spot at (0.255, 0.23), the position moves by
                        // (+0.005, +0.01).
                        tAnn.SetPosition2(pos[0] + (spot[0] - (box2[0] + box2[2]) / 2), pos[1] + (spot[1] - (box2[1] + box2[3]) / 2), 0);
                        tableMoved = true;
                    }
                }
            }
            catch { }
            return new { holes, table = "hole table", placed_in_free_space = tableMoved, sizes_corrected = fixed0 };
        }

        // Reads table cells against the model and fixes the SIZE column where
        // SOLIDWORKS got it wrong. Only a placement (X LOC/Y LOC) match counts: the
        // entity link in the table is not trusted on its own.
        static int FixSizes(ToolContext ctx, View v, TableAnnotation t, object origin, Args item, List<string> ids, double[] originMm = null)
        {
            // For each hole id, the size given in the request's "sizes" list is kept here; a later
            // entry for the same entity overwrites an earlier one.
            var declared = new Dictionary<string, string>();   // entity → the size SydaVik declared
            foreach (var s in item.Objects("sizes"))
            {
                var ent = s.Str("entity");
                var text = s.Str("text");
                if (ent != null && text != null) declared[ent] = text;
            }

            var doc = v.ReferencedDocument;
            // Without a corner, the origin entity's own point is used; when neither gives a point,
            // nothing is checked and 0 is returned.
            var oMm = originMm ?? PointMm(origin);
            if (oMm == null || doc == null) return 0;
            var oSheet = Layout.ModelToSheet(ctx, v, oMm);
            // Sheet offsets are divided by the view scale to get model distances; the floor of
            // 1e-9 keeps a zero scale from dividing by zero. At scale 0.5, a 0.01 m sheet offset
            // becomes 0.02 m, that is 20 mm.
            double s2 = Math.Max(1e-9, v.ScaleDecimal);

            // where SOLIDWORKS reads each hole: sheet offset from the origin (metres→mm)
            var truths = new List<(double dx, double dy, string truth)>();
            foreach (var id in ids)
            {
                string decl;
                // A declared size takes priority. Otherwise HoleTruth on the circular edge
                // supplies it, and ids that are not edges or yield no size are skipped.
                if (!declared.TryGetValue(id, out decl))
                {
                    // a hole without a declared size: its truth is the model geometry
                    var circ = ctx.Entities.Resolve(doc, id) as Edge;
                    if (circ == null) continue;
                    var t0 = HoleTruth(circ);
                    if (t0 == null) continue;
                    decl = t0;
                }
                var pm = PointMm(ctx.Entities.Resolve(doc, id));
                if (pm == null) continue;
                var a = Layout.ModelToSheet(ctx, v, pm);
                truths.Add((U.Mm((a[0] - oSheet[0]) / s2), U.Mm((a[1] - oSheet[1]) / s2), decl));
            }
            if (truths.Count == 0) return 0;

            // the table's columns: X LOC, Y LOC, SIZE (header text aside)
            int cX = -1, cY = -1, cSize = -1, first = -1;
            // The header row is the first of the top three rows holding all three headings. Spaces
            // are stripped and case folded, so "X LOC" reads as "XLOC".
            for (int r = 0; r < Math.Min(3, t.RowCount) && first < 0; r++)
            {
                int cx = -1, cy = -1, cs = -1;
                for (int c = 0; c < t.ColumnCount; c++)
                {
                    var h = (t[r, c] ?? "").ToUpperInvariant().Replace(" ", "");
                    if (h == "XLOC" || h == "X") cx = c;
                    else if (h == "YLOC" || h == "Y") cy = c;
                    else if (h == "SIZE") cs = c;
                }
                if (cx >= 0 && cy >= 0 && cs >= 0) { cX = cx; cY = cy; cSize = cs; first = r; }
            }
            // With no such header row nothing is corrected and 0 is returned.
            if (first < 0) return 0;

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int fixedCount = 0;
            // Rows after the header are read with invariant culture. Rows whose X or Y is blank or
            // not a plain number are skipped.
            for (int r = first + 1; r < t.RowCount; r++)
            {
                double rx, ry;
                if (!double.TryParse(t[r, cX], System.Globalization.NumberStyles.Float, inv, out rx) ||
                    !double.TryParse(t[r, cY], System.Globalization.NumberStyles.Float, inv, out ry)) continue;
                // the model hole this row describes: nearest location within 0.6 mm
                var best = truths.OrderBy(tr => Math.Abs(tr.dx - rx) + Math.Abs(tr.dy - ry)).First();
                if (Math.Abs(best.dx - rx) + Math.Abs(best.dy - ry) > 0.6) continue;
                var current = t[r, cSize] ?? "";
                // The diameter and depth signs are written as SOLIDWORKS tags so the cell renders
                // them as symbols.
                if (Misread(current, best.truth))
                {
                    ((ITableAnnotation)t)[r, cSize] = best.truth.Replace("Ø", "<MOD-DIAM>").Replace("⌀", "<MOD-DIAM>").Replace("↓", "<HOLE-DEPTH>");
                    fixedCount++;
                }
            }
            return fixedCount;
        }

        // The name of a dimension already on the hole (a circular edge, or a cylindrical
        // or conical face) in this view, or null
        static string HoleCallout(DrawingDoc drw, View v, object entity)
        {
            // Any API failure while searching ends in null, the same as finding no dimension.
            try
            {
                List<Edge> circles;
                var edge = entity as Edge;
                // A circular edge is used by itself; a cylindrical or conical face contributes all
                // of its circular edges; anything else has no callout.
                if (edge != null && (edge.GetCurve() as Curve) is Curve cv && cv.IsCircle())
                    circles = new List<Edge> { edge };
                else
                {
                    var face = entity as Face2;
                    if (face != null && (face.GetSurface() as Surface) is Surface sf && (sf.IsCylinder() || sf.IsCone()))
                        circles = (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Where(e => (e.GetCurve() as Curve) is Curve c && c.IsCircle()).ToList();
                    else return null;
                }
                if (circles.Count == 0) return null;
                // Edge keys let edges read from dimensions match the hole's edges without
                // comparing COM objects directly.
                var keys = new HashSet<string>(circles.Select(Dwg.EdgeKey).Where(k => k != null));
                var rad = circles.Max(e => ((e.GetCurve() as Curve).CircleParams as double[])?[6] ?? 0);

                // The hole axis comes from the face itself or, for an edge, from the first
                // adjacent face for which CylAxis returns an axis.
                double[] hcOwn = entity is Face2 hf ? CylAxis(hf) : (circles[0].GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>()
                                     .Select(CylAxis).FirstOrDefault(x => x != null);
                // Only dimensions drawn in this same view are considered, and the first match
                // wins.
                foreach (var a in Layout.Annotations(drw, false).Where(x => x.Kind == "dimension" && x.View == v.GetName2()))
                {
                    var at = a.A.GetAttachedEntities3() as object[] ?? new object[0];
                    var ae = at.OfType<Edge>().ToList();
                    if (ae.Any(e => keys.Contains(Dwg.EdgeKey(e)))) return a.Name;
                    // a dimension off a plane the hole's axis runs along
                    if (hcOwn != null && at.OfType<Face2>().Any(fc => PlaneAlong(fc, hcOwn))) return a.Name;
                    // a dimension that tells how many go to the hole: "4"/"8X"/"12x" over a dia.
                    var tx = "";
                    try { if (a.A.GetSpecificAnnotation() is DisplayDimension dd) tx = dd.GetText(1) + " " + dd.GetText(3); } catch { }
                    if (ae.Any(e => keys.Contains(Dwg.EdgeKey(e))) && System.Text.RegularExpressions.Regex.IsMatch(tx + " " + a.Text, @"\d+\s*[X×x]\b|\d+\s*[X×x]\s*<MOD-DIAM>|\d+[X×x]\s*Ø"))
                        return a.Name;
                }
            }
            catch { }
            // A null result means no dimension in the view refers to this hole.
            return null;
        }

        // Each visible datum tag on the sheets: its letter and the plane of the face it
        // attaches to (for a tag on an edge, the adjacent plane face seen edge-on in its view).
        internal static List<(string letter, double[] normalPoint)> DatumPlanes(DrawingDoc drw)
        {
            // Tags are collected from every sheet, not just the active one.
            var datums = new List<(string, double[])>();
            try
            {
                // Hidden tags and tags with a blank label are skipped; labels are trimmed and
                // uppercased, so " a " becomes "A".
                foreach (var tag in Layout.AllSheets(drw).Annotations.Where(x => x.Kind == "datumtag" && !x.Hidden))
                {
                    try
                    {
                        var dt = tag.A.GetSpecificAnnotation() as DatumTag;
                        var letter = dt?.GetLabel()?.Trim().ToUpperInvariant() ?? "";
                        if (letter.Length == 0) continue;
                        var ents = tag.A.GetAttachedEntities3() as object[] ?? new object[0];
                        var faces = ents.OfType<Face2>().ToList();
                        if (faces.Count == 0)
                        {
                            var seg = ents.OfType<Edge>().FirstOrDefault();
                            if (seg != null)
                            {
                                var vw = Dwg.AllViews(drw).FirstOrDefault(x => x.GetName2() == tag.View);
                                // Elements 2, 5 and 8 form the third column of the view's
                                // model-to-view rotation. A plane normal whose dot product with it
                                // is below 0.02 is seen edge-on. With no matching view, any plane
                                // face passes.
                                double[] t3 = vw == null ? null : U.Arr(vw.ModelToViewTransform.ArrayData);
                                faces = (seg.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().Where(f =>
                                {
                                    try
                                    {
                                        var pp = U.Arr(((Surface)f.GetSurface()).PlaneParams);
                                        return ((Surface)f.GetSurface()).IsPlane() && pp != null && (t3 == null || Math.Abs(pp[0] * t3[2] + pp[1] * t3[5] + pp[2] * t3[8]) < 0.02);
                                    }
                                    catch { return false; }
                                }).ToList();
                            }
                        }
                        // Only the first attached or adjacent face gives the tag's plane.
                        foreach (var fa in faces.Take(1))
                        {
                            var sf = fa.GetSurface() as Surface;
                            if (sf == null || !sf.IsPlane()) continue;
                            var pp = U.Arr(sf.PlaneParams);
                            // PlaneParams gives the unit normal followed by a point on the plane,
                            // which is the layout SamePlane reads.
                            if (pp != null && pp.Length >= 6) datums.Add((letter, pp));
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // A failure on one tag skips only that tag; the list may be empty.
            return datums;
        }

        // The circles of the ordinate sets (label, key, handle, model point, diameter)
        // and the sets themselves.
        internal static readonly List<(string Label, string Key, string Handle, double[] Point, double Dia)> CircleOrdinates = new List<(string, string, string, double[], double)>();
        /// <summary>
        /// Both lists are static, so their contents are shared by all calls in the process.
        /// </summary>
        internal static readonly List<OrdinateSet> OrdinateSets = new List<OrdinateSet>();
        /// <summary>
        /// Normals are taken as unit vectors. Parallel means |n·m| lies within 1e-6 of 1 in either
        /// direction. Same level means q's point lies within 1e-7 model units of p's plane along
        /// p's normal.
        /// </summary>
        internal static bool SamePlane(double[] p, double[] q)
        {
            return p != null && q != null && p.Length >= 6 && q.Length >= 6
                   && Math.Abs(Math.Abs(p[0] * q[0] + p[1] * q[1] + p[2] * q[2]) - 1) < 1e-6   // parallel
                   && Math.Abs(p[0] * (q[3] - p[3]) + p[1] * (q[4] - p[4]) + p[2] * (q[5] - p[5])) < 1e-7; // same level
        }
        // a count before a hole callout is written "2X"
        internal static string CountStyle(string text)
        {
            // "4 x Ø6" becomes "4X Ø6" and "2×<MOD-DIAM>" becomes "2X<MOD-DIAM>". A count right
            // after a letter, digit or dot, as in "M6x1", is left alone, and so is an uppercase X.
            return Regex.Replace(text ?? "", @"(?<![\w.])(\d+)\s*[×x](?=\s*(?:[Ø⌀<RM]|$)|\s+[A-Z])", "$1X");
        }
        // DEPTH/DEEP/DP around a number becomes the depth symbol, whatever its case
        internal static string HoleSymbols(string text)
        {
            var t = CountStyle(text);
            // A depth word before a number becomes the symbol: "DEPTH 10" becomes
            // "<HOLE-DEPTH>10".
            t = Regex.Replace(t, @"\b(?:DEPTH|DEEP|DP)\.?\s*(?=\d)", "<HOLE-DEPTH>", RegexOptions.IgnoreCase);
            // A depth word after a number moves the symbol before it: "10 DEEP" becomes
            // "<HOLE-DEPTH>10". The result then goes through SwSymbols.Encode.
            t = Regex.Replace(t, @"(\d+(?:\.\d+)?)\s*(?:DEEP|DP)\b", "<HOLE-DEPTH>$1", RegexOptions.IgnoreCase);
            return SwSymbols.Encode(t);
        }
        internal static string CalloutText(string text, int count)
        {
            var t = (text ?? "").Trim();
            // Only text starting with a diameter sign, optionally preceded by a count, is a
            // callout; anything else returns null.
            if (!Regex.IsMatch(t, @"^(\d+\s*[xX]\s*)?[Ø⌀]\s*\d")) return null;
            var hasCount = Regex.IsMatch(t, @"^\d+\s*[xX]\s*[Ø⌀]");
            // "Ø6 THRU" with count 4 gives "4X Ø6 THRU". "2X Ø6" keeps its own count, and a count
            // of 1 adds nothing.
            return (count > 1 && !hasCount ? count + "X " : "") + t;
        }
        internal static bool Misread(string table, string truth)
        {
            // A THRU table cell is wrong only when the truth is not THRU and carries a depth mark.
            if (table.ToUpperInvariant().Contains("THRU"))
                return !truth.ToUpperInvariant().Contains("THRU") && (truth.Contains("↓") || truth.Contains("<HOLE-DEPTH>") || truth.ToUpperInvariant().Contains("DEEP"));
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // the diameter and the depth: the leading numbers
            double[] Dia(string s)
            {
                // Up to the first two numbers below 40 are taken, so values of 40 or more are
                // skipped; "Ø6.6 ↓12" gives [6.6, 12].
                return Regex.Matches(s, @"(\d+(?:\.\d+)?)").Cast<Match>()
                    .Select(m => double.Parse(m.Groups[1].Value, inv)).Where(v => v < 40).Take(2).ToArray();
            }
            var t = Dia(table);
            var tr = Dia(truth);
            // When either text has no usable number, nothing is judged misread.
            if (t.Length == 0 || tr.Length == 0) return false;
            // A table reading Ø6.5 against a truth of Ø6.6 differs by 0.1, more than 0.08, so it
            // counts as misread.
            if (Math.Abs(t[0] - tr[0]) > 0.08) return true;                      // a different diameter
            // a depth the truth has and the table lacks
            if (tr.Length > 1 && tr[1] >= 1 && (t.Length < 2 || t[1] < 1)) return true;
            return false;
        }
    }
}
