/*
 * Places numbered tag notes beside the entities that a tag table lists, and builds, positions and
 * supports that table on a SolidWorks drawing sheet. `PlaceTags` resolves each row's entity,
 * gathers fallback entity ids, and moves each note off geometry and other annotations before
 * adding it through the `drawing_add_note` tool. `InsertTable` fills a table annotation, and
 * `MoveTableToFreeSpot` shifts it into open sheet space. The predicates sort annotations into
 * those that a hole or surface table covers. `FindOrCreateTagView` reuses or creates a matching
 * view for the tags. The smaller classes hold the state that their predicates and geometry helpers
 * share through fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        private sealed partial class TagTable
        {
            /// <summary>
            /// Builds each tag as `letter` plus the 1-based row index, so with letter "H" and three
            /// rows the tags are H1, H2 and H3. The returned list holds only the tags whose note
            /// was added, so it can be shorter than `rows`.
            /// </summary>
            internal List<string> PlaceTags(View tv)
            {
                List<string> placed = new List<string>();
                // Holds occupied boxes as min/max corner arrays, taken from the view geometry and
                // from every annotation that has a box.
                List<double[]> taken = new List<double[]>();
                // If gathering fails part way, `taken` keeps whatever was added, and an empty list
                // turns nudging off in `Nudge`.
                try
                {
                    taken.AddRange(Layout.GeometryBoxes(tv));
                    taken.AddRange(Layout.Annotations(drw, false).Where(x => x.Box != null).Select(x => x.Box));
                }
                catch
                {
                }
                double[] border = null;
                double[] titleZone = null;
                try
                {
                    double[] sheet = Layout.SheetSize(drw);
                    border = Layout.Border(sheet);
                    // The extra box spans from sheet width minus 0.19 up to the width, and from 0
                    // to 0.075 in height. It is passed to `FreeSpotAmong` beside the border.
                    titleZone = new double[] { sheet[0] - 0.19, 0d, sheet[0], 0.075 };
                }
                catch
                {
                }

                // Returns the requested position unchanged when there is no border, no occupied
                // box, no free spot, or a free spot farther than 0.012 from the request. For
                // example, a converted request at (0.100, 0.050) and a spot at (0.105, 0.058) are
                // about 0.0094 apart, so the spot is used. A spot at (0.110, 0.060) is about
                // 0.0141 away, so it is rejected.
                List<object> Nudge(double[] mm)
                {
                    if (border == null || taken.Count == 0)
                    {
                        return mm.Cast<object>().ToList();
                    }
                    double[] spot = Layout.FreeSpotAmong(taken, border, titleZone, 0.007, 0.0045, U.M(mm[0]), U.M(mm[1]), 0.0008);
                    if (spot == null || Math.Sqrt(Math.Pow(spot[0] - U.M(mm[0]), 2) + Math.Pow(spot[1] - U.M(mm[1]), 2)) > 0.012)
                    {
                        return mm.Cast<object>().ToList();
                    }
                    // Reserves a box of 0.007 by 0.0045, the same size that was searched for,
                    // centred on the spot so later tags in this loop avoid it. Positions returned
                    // unchanged are not reserved.
                    taken.Add(new double[] { spot[0] - 0.0035, spot[1] - 0.00225, spot[0] + 0.0035, spot[1] + 0.00225 });
                    return new List<object> { U.Mm(spot[0]), U.Mm(spot[1]) };
                }

                for (int i = 0; i < rows.Count; i++)
                {
                    string tag = letter + (i + 1).ToString();
                    // Resolves from the row's own id first and falls back to the id at the same
                    // index in `ids`. The target can still be null.
                    object target = Resolve(ctx, tv, rows[i].Item1) ?? (i < ids.Count ? Resolve(ctx, tv, ids[i]) : null);
                    List<string> candidates = new List<string> { rows[i].Item1 };
                    // For hole tables, a circular edge that is hidden in the view is replaced by a
                    // visible edge of the same radius. That edge goes first in the candidates, so
                    // the tag attaches to something drawn.
                    if (holes)
                    {
                        Edge edge = target as Edge;
                        if (edge != null && !Dwg.EdgeKeyVisible(tv, edge))
                        {
                            ModelDoc2 model = tv.ReferencedDocument;
                            if (model != null)
                            {
                                try
                                {
                                    // Element 6 of the circle parameters is the radius, and
                                    // candidate edges must match it within 1e-6.
                                    double radius = U.Arr(((Curve)edge.GetCurve()).CircleParams)[6];
                                    // Searches the edges of the adjacent cylindrical or conical
                                    // faces. The hidden edge itself is among them but fails the
                                    // visibility test.
                                    Edge visible = (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0])
                                        .OfType<Face2>()
                                        .Where(f =>
                                        {
                                            Surface s = f.GetSurface() as Surface;
                                            return s != null && (s.IsCylinder() || s.IsCone());
                                        })
                                        .SelectMany(f => (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                                        .FirstOrDefault(e =>
                                        {
                                            Curve c = e.GetCurve() as Curve;
                                            return c != null && c.IsCircle() && Math.Abs(U.Arr(c.CircleParams)[6] - radius) < 1e-06 && Dwg.EdgeKeyVisible(tv, e);
                                        });
                                    if (visible != null)
                                    {
                                        // Registering the visible edge yields a fresh entity id,
                                        // which is tried before the row's id.
                                        candidates.Insert(0, ctx.Entities.Register(model, visible, "E"));
                                        target = visible;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    // For a face target, the two shortest edges of the face are added as later
                    // fallbacks. An edge whose registration throws `ToolException` is skipped.
                    Face2 face = target as Face2;
                    if (face != null)
                    {
                        ModelDoc2 owner = tv.ReferencedDocument;
                        if (owner != null)
                        {
                            foreach (Edge shortest in (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().OrderBy(x => EdgeLength(x)).Take(2))
                            {
                                try
                                {
                                    candidates.Add(ctx.Entities.Register(owner, shortest, "E"));
                                }
                                catch (ToolException)
                                {
                                }
                            }
                        }
                    }
                    // Tries candidates in order and stops at the first note that succeeds. After a
                    // failure, the document selection is cleared before the next candidate is
                    // tried.
                    foreach (string id in candidates)
                    {
                        try
                        {
                            // Starts from the position `Beside` gives for the target with 4d, then
                            // nudges it off occupied areas.
                            List<object> at = Nudge(Beside(ctx, tv, target, 4d));
                            Run(tools, ctx, "drawing_add_note", new Dictionary<string, object>
                            {
                                ["text"] = tag,
                                ["view"] = tv.GetName2(),
                                ["entity_id"] = id,
                                ["position_mm"] = at
                            });
                            placed.Add(tag);
                            break;
                        }
                        catch (ToolException)
                        {
                            doc.ClearSelection2(true);
                        }
                    }
                }
                return placed;
            }

            /// <summary>
            /// Matches a visible diameter dimension whose half value equals a hole radius within
            /// 1e-6, such as 0.010 against radius 0.005. Its combined texts must also contain a
            /// count followed by X, × or x, as in "4X" or "2 ×".
            /// </summary>
            internal bool IsCountedHoleCallout(Layout.Ann x)
            {
                if (x.Kind == "dimension" && !x.Hidden && x.DimType == "diameter" && x.Dim != null
                    && holeRadii.Any(r => Math.Abs(x.Dim.SystemValue / 2d - r) < 1e-06))
                {
                    DisplayDimension dimension = x.A.GetSpecificAnnotation() as DisplayDimension;
                    if (dimension != null)
                    {
                        return Regex.IsMatch(dimension.GetText(1) + " " + dimension.GetText(0), "\\d+\\s*[X×x]");
                    }
                }
                return false;
            }

            /// <summary>
            /// Hole tables accept every annotation. Otherwise the annotation must be attached to a
            /// planar face lying in one of `tabledPlanes`.
            /// </summary>
            internal bool OnTabledPlane(Layout.Ann x)
            {
                if (holes)
                {
                    return true;
                }
                return (x.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Face2>().Any(f =>
                {
                    try
                    {
                        Surface surface = f.GetSurface() as Surface;
                        if (surface == null || !surface.IsPlane())
                        {
                            return false;
                        }
                        double[] q = U.Arr(surface.PlaneParams);
                        if (q == null || q.Length < 6)
                        {
                            return false;
                        }
                        // Both arrays hold a normal in 0..2 and a point in 3..5. A normal dot
                        // product of magnitude 1 accepts parallel planes facing either way. The
                        // second test measures the face's point along p's normal; for example,
                        // normal (0,0,1) through z = 0.02 matches a face through (0.1, 0.3, 0.02)
                        // with distance 0.
                        return tabledPlanes.Any(p =>
                            Math.Abs(Math.Abs(p[0] * q[0] + p[1] * q[1] + p[2] * q[2]) - 1d) < 1e-06
                            && Math.Abs(p[0] * (q[3] - p[3]) + p[1] * (q[4] - p[4]) + p[2] * (q[5] - p[5])) < 1e-07);
                    }
                    catch
                    {
                        // A face whose surface data throws is treated as not lying on a tabled
                        // plane.
                        return false;
                    }
                });
            }

            /// <summary>
            /// Requires a visible geometric tolerance whose characteristic is "position" for hole
            /// tables or "surface_profile" otherwise. For hole tables, `OnTabledPlane` then always
            /// passes.
            /// </summary>
            internal bool IsTabledTolerance(Layout.Ann x)
            {
                if (x.Kind == "gtol" && !x.Hidden)
                {
                    Gtol gtol = x.A.GetSpecificAnnotation() as Gtol;
                    if (gtol != null && SpecTolerances.Characteristic(gtol) == (holes ? "position" : "surface_profile"))
                    {
                        return OnTabledPlane(x);
                    }
                }
                return false;
            }

            /// <summary>
            /// Inserts at (x, y) with a top-left anchor. Rows are then added before the last row
            /// until `RowCount` reaches `total`, with at most 200 tries and a stop when `InsertRow`
            /// fails. Columns are added after the last one, with at most 10 tries.
            /// </summary>
            internal TableAnnotation InsertTable(double x, double y)
            {
                TableAnnotation table = drw.InsertTableAnnotation2(false, x, y, (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft, "", total, cols);
                if (table == null)
                {
                    return null;
                }
                for (int i = 0; table.RowCount < total && i < 200; i++)
                {
                    if (!table.InsertRow((int)swTableItemInsertPosition_e.swTableItemInsertPosition_Before, table.RowCount - 1))
                    {
                        break;
                    }
                }
                for (int i = 0; table.ColumnCount < cols && i < 10; i++)
                {
                    table.InsertColumn2((int)swTableItemInsertPosition_e.swTableItemInsertPosition_After, table.ColumnCount - 1, "", 0);
                }
                // Row 0 becomes a merged title row and row 1 the header row, so data row r of
                // `cells` is written to table row r + 2.
                table.MergeCells(0, 0, 0, cols - 1);
                table.Text[0, 0] = title;
                table.Text[1, 0] = "TAG";
                table.Text[1, 1] = "X";
                table.Text[1, 2] = "Y";
                if (cols > 3)
                {
                    // The fourth header reads "SIZE" for hole tables and "SIZE X × Y" otherwise.
                    table.Text[1, 3] = holes ? "SIZE" : "SIZE X × Y";
                }
                for (int row = 0; row < cells.Count; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        table.Text[row + 2, col] = cells[row][col];
                    }
                }
                return table;
            }

            /// <summary>
            /// Treats (px, py) as the table's top-left corner, matching the anchor in
            /// `InsertTable`, so the requested centre is (px + w/2, py − h/2). Returns true when no
            /// box can be measured and false when no spot or no position is available.
            /// </summary>
            internal bool MoveTableToFreeSpot(TableAnnotation tb, double px, double py)
            {
                Annotation annotation = tb.GetAnnotation();
                double[] box = Layout.DrawnBox(annotation);
                if (box == null)
                {
                    return true;
                }
                double width = box[2] - box[0];
                double height = box[3] - box[1];
                double[] spot = Layout.FreeSpot(drw, width, height, px + width / 2d, py - height / 2d, annotation);
                double[] position = U.Arr(annotation.GetPosition());
                if (spot == null || position == null)
                {
                    return false;
                }
                // Shifts the anchor by the gap between the spot and the current box centre. For
                // example, box (0.10, 0.20)–(0.16, 0.24) has centre 0.13, so a spot at x = 0.15
                // moves the anchor by +0.02 in x.
                annotation.SetPosition2(position[0] + (spot[0] - (box[0] + box[2]) / 2d), position[1] + (spot[1] - (box[1] + box[3]) / 2d), 0d);
                return true;
            }

            internal View FindOrCreateTagView()
            {
                string orient = DrawingViewTool.OrientationName(v);
                // Without an orientation name, no view is matched or created.
                if (orient.Length == 0)
                {
                    return null;
                }
                // Reuses any non-sheet view other than v with the same orientation and a scale
                // within 1e-6 of v's.
                View existing = Dwg.Views(drw).FirstOrDefault(x =>
                    x.Type != (int)swDrawingViewTypes_e.swDrawingSheet
                    && x.GetName2() != v.GetName2()
                    && DrawingViewTool.OrientationName(x) == orient
                    && Math.Abs(x.ScaleDecimal - v.ScaleDecimal) < 1e-06);
                if (existing != null)
                {
                    return existing;
                }
                try
                {
                    double[] sheet = Layout.SheetSize(drw);
                    // Creates an independent model view with v's orientation and standardised
                    // scale. It starts at 72% of the sheet width and 58% of its height before
                    // being moved.
                    Dictionary<string, object> created = Run(tools, ctx, "drawing_view", new Dictionary<string, object>
                    {
                        ["action"] = "model",
                        ["orientation"] = orient,
                        ["independent"] = true,
                        ["scale"] = Layout.Text(Layout.Standard(v.ScaleDecimal)),
                        ["position_mm"] = new object[] { U.Mm(sheet[0]) * 0.72, U.Mm(sheet[1]) * 0.58 }
                    }) as Dictionary<string, object>;
                    // The new view's name is read from the result's "created" entry, and a missing
                    // entry leaves the view null.
                    string name = created != null && created.TryGetValue("created", out object value) ? Convert.ToString(value) : null;
                    View nv = name != null ? Dwg.Find(drw, name) : null;
                    if (nv != null)
                    {
                        try
                        {
                            double[] outline = Layout.Outline(nv);
                            // Occupied areas are the outlines of all other views plus the boxes of
                            // annotations that belong to other views.
                            List<double[]> taken = Dwg.Views(drw)
                                .Where(x => x.GetName2() != nv.GetName2())
                                .Select(x => Layout.Outline(x))
                                .Where(b => b != null)
                                .ToList();
                            taken.AddRange(Layout.Annotations(drw, false).Where(x => x.View != nv.GetName2() && x.Box != null).Select(x => x.Box));
                            double[] size = Layout.SheetSize(drw);
                            if (outline != null)
                            {
                                // Searches for a space 0.02 larger than the outline in each
                                // direction, with the same extra box as tag placement, near the
                                // view's current centre.
                                double[] spot = Layout.FreeSpotAmong(taken, Layout.Border(size), new double[] { size[0] - 0.19, 0d, size[0], 0.075 },
                                    outline[2] - outline[0] + 0.02, outline[3] - outline[1] + 0.02,
                                    (outline[0] + outline[2]) / 2d, (outline[1] + outline[3]) / 2d, 0.008);
                                if (spot != null)
                                {
                                    double[] at = U.Arr(nv.Position);
                                    // Moves the view by the offset between the found spot and its
                                    // outline centre.
                                    nv.Position = new double[] { at[0] + spot[0] - (outline[0] + outline[2]) / 2d, at[1] + spot[1] - (outline[1] + outline[3]) / 2d };
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (nv != null)
                    {
                        double[] box = Layout.Outline(nv);
                        if (box != null)
                        {
                            try
                            {
                                // Labels the view just below its outline, 25 left of centre and 6
                                // under the bottom, in the units of `position_mm`. If the note
                                // fails, the view is still returned.
                                Run(tools, ctx, "drawing_add_note", new Dictionary<string, object>
                                {
                                    ["text"] = "TAG LOCATIONS - SCALE " + Layout.Text(Layout.Standard(nv.ScaleDecimal)),
                                    ["position_mm"] = new object[] { U.Mm((box[0] + box[2]) / 2d) - 25d, U.Mm(box[1]) - 6d }
                                });
                            }
                            catch (ToolException)
                            {
                            }
                        }
                    }
                    return nv;
                }
                catch (ToolException)
                {
                    // Only a `ToolException` from the tools yields null here.
                    return null;
                }
            }
        }

        /// <summary>
        /// Decides whether an entity lies off every plane in `originPlanes`, using `table` for
        /// context and view.
        /// </summary>
        private sealed class OriginPlaneCheck
        {
            public List<double[]> originPlanes;
            public TagTable table;

            /// <summary>
            /// Circular edges, and entities with no point, count as off the planes. Otherwise the
            /// point must be more than 1e-5 from each plane, measured along the plane's normal in
            /// 0..2 from its point in 3..5.
            /// </summary>
            internal bool OffOriginPlanes(string id)
            {
                object entity = Resolve(table.ctx, table.v, id);
                Edge edge = entity as Edge;
                if (edge != null)
                {
                    Curve curve = edge.GetCurve() as Curve;
                    if (curve != null && curve.IsCircle())
                    {
                        return true;
                    }
                }
                double[] pm = PointMm(entity);
                if (pm == null)
                {
                    return true;
                }
                return !originPlanes.Any(pl =>
                    Math.Abs(pl[0] * (U.M(pm[0]) - pl[3]) + pl[1] * (U.M(pm[1]) - pl[4]) + pl[2] * (U.M(pm[2]) - pl[5])) < 1e-05);
            }
        }

        /// <summary>
        /// Flags notes in the table's view whose trimmed text, with null read as empty, appears in
        /// `moved`.
        /// </summary>
        private sealed class MovedNoteCheck
        {
            public List<string> moved;
            public TagTable table;

            internal bool IsMovedNote(Layout.Ann x)
            {
                if (x.View == table.v.GetName2() && x.Kind == "note")
                {
                    return moved.Contains((x.Text ?? "").Trim());
                }
                return false;
            }
        }

        /// <summary>
        /// Holds an axis through `o` with direction `u`, the circular end edges of a hole with
        /// their axial positions, and the hole's cylinder face.
        /// </summary>
        private sealed class HoleAxis
        {
            public double[] o;
            public double[] u;
            public List<(Edge, double)> ends;
            public Face2 cyl;

            /// <summary>
            /// Projects p onto the axis. With o = (0,0,0) and u = (0,0,1), the point (1,2,5) gives
            /// 5, which is a length only if u has unit length.
            /// </summary>
            internal double Along(double[] p)
            {
                return (p[0] - o[0]) * u[0] + (p[1] - o[1]) * u[1] + (p[2] - o[2]) * u[2];
            }

            /// <summary>
            /// Places a circular edge on the axis by projecting its centre, elements 0..2 of the
            /// circle parameters.
            /// </summary>
            internal (Edge, double) EndOf((Edge, Curve) x)
            {
                double[] circle = U.Arr(x.Item2.CircleParams);
                return (x.Item1, Along(new double[] { circle[0], circle[1], circle[2] }));
            }

            /// <summary>
            /// Gathers every rim at the same axial position within 1e-6. For each rim, it checks
            /// the first tessellation normal of the adjacent face that is not the cylinder. The
            /// result is false as soon as a normal's dot with u, times `outward`, is −0.3 or more.
            /// It is true only if at least one normal was read and all of them were below that. For
            /// example, outward 1, u (0,0,1) and normal (0,0,−1) give −1, which is below −0.3.
            /// </summary>
            internal bool IsClosedEnd((Edge, double) end, double outward)
            {
                List<Edge> rims = ends.Where(x => Math.Abs(x.Item2 - end.Item2) < 1e-06).Select(x => x.Item1).ToList();
                bool found = false;
                foreach (Edge rim in rims)
                {
                    Face2 face = (rim.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().FirstOrDefault(f => !f.IsSame(cyl));
                    float[] normal = (face != null ? face.GetTessNorms() : null) as float[];
                    if (normal != null && normal.Length >= 3)
                    {
                        found = true;
                        if ((normal[0] * u[0] + normal[1] * u[1] + normal[2] * u[2]) * outward >= -0.3)
                        {
                            return false;
                        }
                    }
                }
                return found;
            }
        }

        private sealed class CharBound
        {
            public char c;

            /// <summary>
            /// Compares UTF-16 code values, so 'Z' is below 'a'.
            /// </summary>
            internal bool IsBelow(char u)
            {
                return u < c;
            }
        }

        private sealed partial class FeatureScope
        {
            public View v;
            public HashSet<Edge> shown;
            public ToolContext ctx;
            public ModelDoc2 model;
            public DrawingDoc drw;
            public string baseX;
            public string baseY;
            public double[] o;
            public double atX;
            public double atY;
            /// <summary>
            /// Each entry packs six values with a nested triple. `centres` maps keys to a point and
            /// a number.
            /// </summary>
            public List<(string, string, double, string, double, string[], string[], (double, double, double[]))> feats;
            public ModelDoc2 doc;
            public Dictionary<string, object> report;
            public Dictionary<string, (double[], double)> centres;

            internal double[] ToSheet(double[] m)
            {
                return Layout.ModelToSheetM(v, m);
            }

            internal Edge RimEdge(Face2 rf)
            {
                if (shown == null)
                {
                    // The visible edge set is built on the first call and reused by later calls.
                    shown = new HashSet<Edge>((v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge) as object[] ?? new object[0]).OfType<Edge>());
                }
                // Keeps the circular edges whose axis, passed through `InView`, has a third
                // component above 0.99 in magnitude.
                List<Edge> rims = (rf.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Where(x =>
                {
                    Curve c = x.GetCurve() as Curve;
                    if (c != null && c.IsCircle())
                    {
                        double[] d = U.Arr(c.CircleParams);
                        if (d != null)
                        {
                            return Math.Abs(InView(ctx, v, new double[] { d[3], d[4], d[5] })[2]) > 0.99;
                        }
                    }
                    return false;
                }).ToList();
                Surface surface = rf.GetSurface() as Surface;
                // Accepts a cylindrical face, or a planar face with at least one such rim whose
                // edges are all circular.
                bool isHole = surface != null
                    && (surface.IsCylinder()
                        || surface.IsPlane() && rims.Count > 0 && (rf.GetEdges() as object[] ?? new object[0]).OfType<Edge>().All(x =>
                        {
                            Curve e = x.GetCurve() as Curve;
                            return e != null && e.IsCircle();
                        }));
                if (!isHole)
                {
                    return null;
                }
                // Prefers a rim that is the same object as a visible edge, falls back to the first
                // rim, and returns null when there are no rims.
                return rims.FirstOrDefault(x => shown.Any(s => ctx.App.IsSame(s, x) == (int)swObjectEquality.swObjectSame))
                    ?? rims.FirstOrDefault();
            }

            internal string Register(Edge ed)
            {
                return ctx.Entities.Register(model, ed, "E");
            }

            /// <summary>
            /// Lists the names of dimension annotations that belong to view v.
            /// </summary>
            internal List<string> ViewDimensionNames()
            {
                return Layout.Annotations(drw, false)
                    .Where(x => x.View == v.GetName2() && x.Kind == "dimension")
                    .Select(x => x.Name)
                    .ToList();
            }
        }
    }
}
