/*
 * Adds and repairs dimensions on the drawing as one stage run, working from the part model behind
 * it and from the stage's frame items. AddBasicLocations gathers the axes of cylinders that share
 * a radius with position-toleranced features, and the planes of profile-toleranced faces that have
 * datums, then lets BasicScope dimension them sheet by sheet. FixNominalSizes looks in section and
 * detail views for linear dimensions that are not model sizes and tries to redimension them
 * between the two flat faces they measure. DimensionSectionContents gives undimensioned section
 * and detail views a wall and up to two depths, and records views that get none in emptyCuts. All
 * three share the run's model, items, steps and problems lists and call other tools through
 * RunTool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingStageTool : SwTool
    {
        private sealed partial class StageRun
        {
            /// <summary>
            /// Builds a BasicScope and fills it with the axes, the circle ordinates for this
            /// document and the profiled planes, then runs its DimensionSheet on every sheet. It
            /// does this only when at least one axis or plane was found.
            /// </summary>
            internal void AddBasicLocations()
            {
                // Any exception anywhere in the step, including an out-of-range index into the
                // parameter arrays, ends the whole step with a single problems entry.
                try
                {
                    var scope = new BasicScope();
                    scope.run = this;
                    // Each tuple holds an axis point (x, y, z), an axis direction (x, y, z) and a
                    // radius, taken from a cylinder's parameters.
                    scope.axes = new List<(double[], double[], double)>();
                    PartDoc part = model as PartDoc;
                    // A model that is not a part gives an empty body array, so no axes are
                    // collected and only profiled planes can start the sheet pass.
                    object[] bodies = (part != null ? part.GetBodies2((int)swBodyType_e.swSolidBody, true) : null) as object[] ?? new object[0];
                    // Only frame items whose characteristic text contains "position" in any case
                    // are used here; for example, "True Position" matches.
                    foreach (Args item in items.Where(i => ItemKind(i) == "frame" && Regex.IsMatch(i.Str("characteristic", null) ?? "", "position", RegexOptions.IgnoreCase)))
                    {
                        string id = item.Str("entity", null);
                        object entity = id != null ? runCtx.Entities.Resolve(model, id) : null;
                        // The -1 stays in place when the entity is neither a circular edge nor a
                        // cylindrical face, and the check below then skips the item.
                        double radius = -1d;
                        Edge edge = entity as Edge;
                        Curve curve = edge != null ? edge.GetCurve() as Curve : null;
                        if (curve != null && curve.IsCircle())
                        {
                            // Element 6 of the circle parameters is the radius; the first six are
                            // the centre and the axis.
                            radius = U.Arr(curve.CircleParams)[6];
                        }
                        else
                        {
                            Face2 entityFace = entity as Face2;
                            if (entityFace != null)
                            {
                                Surface entitySurface = entityFace.GetSurface() as Surface;
                                if (entitySurface != null && entitySurface.IsCylinder())
                                    radius = U.Arr(entitySurface.CylinderParams)[6];
                            }
                        }
                        // An unresolved entity, a non-circular edge or a non-cylindrical face all
                        // leave radius at -1 and are dropped here.
                        if (radius <= 0d) continue;
                        foreach (Body2 body in bodies.OfType<Body2>())
                        {
                            foreach (Face2 face in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                            {
                                Surface surface = face.GetSurface() as Surface;
                                if (surface == null || !surface.IsCylinder()) continue;
                                double[] p = U.Arr(surface.CylinderParams);
                                // Every cylinder in the part whose radius matches within 1e-6
                                // counts, not only the toleranced one. For example, a 0.003 radius
                                // picks up all 0.003 cylinders. Two position frames with the same
                                // radius add the same axes twice.
                                if (p != null && Math.Abs(p[6] - radius) < 1e-06)
                                    scope.axes.Add((new double[] { p[0], p[1], p[2] }, new double[] { p[3], p[4], p[5] }, p[6]));
                            }
                        }
                    }
                    // Unsaved documents have an empty path, so the title is used as the key
                    // instead. IsOfDocument compares circle ordinates against this key.
                    scope.docKey = doc.GetPathName() ?? doc.GetTitle();
                    // CircleOrdinates is a static list shared with DrawingDimensionPlanTool, so it
                    // is locked while it is read. A filtered copy is taken so that the sheet pass
                    // never holds the lock.
                    lock (DrawingDimensionPlanTool.CircleOrdinates)
                    {
                        scope.circleOrds = DrawingDimensionPlanTool.CircleOrdinates.Where(scope.IsOfDocument).ToList();
                    }
                    scope.profiled = new List<double[]>();
                    // A profile frame counts only if it names datums, either as a list or as one
                    // non-blank string. Profile frames without datums get no basic dimensions.
                    foreach (Args frame in items.Where(i => ItemKind(i) == "frame"
                        && Regex.IsMatch(i.Str("characteristic", null) ?? "", "profile", RegexOptions.IgnoreCase)
                        && (i.StrList("datums").Count > 0 || !string.IsNullOrWhiteSpace(i.Str("datums", null)))))
                    {
                        // The single entity and the entity list are merged, blanks are dropped and
                        // duplicates are removed, so each face is resolved once per frame.
                        foreach (string id in new string[] { frame.Str("entity", null) }.Concat(frame.StrList("entities")).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                        {
                            // A failure on one id skips only that id, so one unresolvable face
                            // does not stop the rest.
                            try
                            {
                                Face2 face = runCtx.Entities.Resolve(model, id) as Face2;
                                if (face == null) continue;
                                Surface surface = face.GetSurface() as Surface;
                                if (surface == null || !surface.IsPlane()) continue;
                                double[] plane = U.Arr(surface.PlaneParams);
                                // The six values are the plane's normal followed by a point on it.
                                if (plane != null && plane.Length >= 6)
                                    scope.profiled.Add(plane);
                            }
                            catch
                            {
                            }
                        }
                    }
                    scope.made = new List<string>();
                    // Nothing is done on the sheets when there is nothing to dimension, and then
                    // no step is reported either.
                    if (scope.axes.Count > 0 || scope.profiled.Count > 0)
                        ForEachSheet(scope.DimensionSheet);
                    if (scope.made.Count > 0)
                        steps.Add("basic (theoretically exact) dimensions of the position- and profile-toleranced features: " + string.Join(", ", scope.made));
                }
                catch (Exception ex)
                {
                    problems.Add("basic locations: " + ex.Message);
                }
            }

            /// <summary>
            /// On every sheet, this looks at the linear dimensions in section and detail views of
            /// parts that Layout.NonNominal flags. It tries to add a new dimension between the pair
            /// of flat faces whose distance is a nominal model size close to the shown value. When
            /// that succeeds the old dimension is deleted; otherwise the dimension is reported as a
            /// step and left for the stage's agent.
            /// </summary>
            internal void FixNominalSizes()
            {
                ForEachSheet(sheetName =>
                {
                    try
                    {
                        // The annotations are read once per sheet, before any dimensions are added
                        // or deleted, so the loop below works on this snapshot.
                        List<Layout.Ann> anns = Layout.Annotations(drw, false);
                        foreach (View view in Dwg.Views(drw).Where(x => (x.Type == (int)swDrawingViewTypes_e.swDrawingSectionView || x.Type == (int)swDrawingViewTypes_e.swDrawingDetailView) && x.ReferencedDocument is PartDoc).ToList())
                        {
                            ModelDoc2 viewModel = view.ReferencedDocument;
                            List<double> nominal = Layout.NominalValues(viewModel);
                            // Views whose model yields no nominal values are skipped entirely.
                            if (nominal == null) continue;
                            double[] xf = U.Arr(view.ModelToViewTransform.ArrayData);
                            foreach (Layout.Ann ann in anns.Where(q => q.View == view.GetName2() && (q.DimType ?? "").Contains("linear")).ToList())
                            {
                                // Annotations for which NonNominal returns null are left alone;
                                // only flagged ones go on.
                                if (Layout.NonNominal(ann, nominal) == null) continue;
                                // The label reads, for example, "D1 (Section View A-A) 12.04", and
                                // it is used in every message about this annotation.
                                string label = string.Format("{0} ({1}) {2:0.###}", ann.Name, ann.View, ann.ValueMm);
                                string replacement = null;
                                try
                                {
                                    if ((ann.DimType ?? "").Contains("linear"))
                                    {
                                        DimensionLayout.Geo geo = DimensionLayout.Read(ann);
                                        if (geo != null && xf != null && xf.Length >= 9 && ann.Box != null)
                                        {
                                            var dir = new DirectionScope();
                                            // Row-major 3x3 rotation: column 0 is the model
                                            // direction that shows as the view's x and column 1
                                            // shows as its y. The dimension's horizontal or
                                            // vertical reading picks which column is used.
                                            dir.d = geo.Horizontal ? new double[] { xf[0], xf[3], xf[6] } : new double[] { xf[1], xf[4], xf[7] };
                                            dir.dl = Math.Sqrt(dir.d[0] * dir.d[0] + dir.d[1] * dir.d[1] + dir.d[2] * dir.d[2]);
                                            // Each component is passed through dir.Unit, which
                                            // uses the length dl computed just above.
                                            dir.d = dir.d.Select(dir.Unit).ToArray();
                                            dir.near = new List<Face2>();
                                            // Candidate faces come from what the dimension is
                                            // attached to. A face is taken as it is, an edge gives
                                            // its two adjacent faces, and a vertex gives the
                                            // adjacent faces of each of its edges, each passed to
                                            // Collect with depth 1.
                                            foreach (object attached in ann.A.GetAttachedEntities3() as object[] ?? new object[0])
                                            {
                                                Face2 attachedFace = attached as Face2;
                                                if (attachedFace != null)
                                                {
                                                    dir.Collect(attachedFace, 1);
                                                    continue;
                                                }
                                                Edge attachedEdge = attached as Edge;
                                                if (attachedEdge != null)
                                                {
                                                    foreach (Face2 adjacent in (attachedEdge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                                                        dir.Collect(adjacent, 1);
                                                    continue;
                                                }
                                                Vertex attachedVertex = attached as Vertex;
                                                if (attachedVertex != null)
                                                {
                                                    foreach (Edge vertexEdge in (attachedVertex.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                                                    {
                                                        foreach (Face2 adjacent in (vertexEdge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                                                            dir.Collect(adjacent, 1);
                                                    }
                                                }
                                            }
                                            // Each collected face is paired with its normal and
                                            // plane parameters; dir.Across filters the triples and
                                            // dir.Offset turns the rest into a face and a
                                            // position. The cast to Surface throws for a
                                            // non-planar face, and the surrounding catch then
                                            // abandons this annotation.
                                            List<(Face2, double)> planes = dir.near
                                                .Select<Face2, (Face2, double[], double[])>(f => (f, U.Arr(f.Normal), U.Arr(((Surface)f.GetSurface()).PlaneParams)))
                                                .Where(dir.Across)
                                                .Select(dir.Offset)
                                                .ToList();
                                            Face2 first = null;
                                            Face2 second = null;
                                            double best = double.MaxValue;
                                            // The pair chosen is the one whose gap is closest to
                                            // the shown value. For example, with the shown value
                                            // 12.04 and offsets 3.0, 15.0 and 20.0: 3–15 gives gap
                                            // 12 and off 0.04; 3–20 gives 17, off 4.96, which is
                                            // rejected; 15–20 gives 5, which is rejected. So 3–15
                                            // wins if 12 is nominal.
                                            for (int x = 0; x < planes.Count; x++)
                                            {
                                                for (int y = x + 1; y < planes.Count; y++)
                                                {
                                                    double gap = Math.Abs(planes[x].Item2 - planes[y].Item2);
                                                    double off = Math.Abs(gap - ann.ValueMm.Value);
                                                    // A gap must be above 0.01, within 0.3 of the shown
                                                    // value, better than the best so far, and itself a
                                                    // nominal size within 0.01.
                                                    if (gap > 0.01 && off < 0.3 && off < best && DrawingRules.IsNominal(gap, nominal, 0.01))
                                                    {
                                                        first = planes[x].Item1;
                                                        second = planes[y].Item1;
                                                        best = off;
                                                    }
                                                }
                                            }
                                            if (first != null)
                                            {
                                                // Both faces are registered in the view's model
                                                // under the "F" prefix, so drawing_add_dimension can
                                                // resolve them by id.
                                                string[] ids = { runCtx.Entities.Register(viewModel, first, "F"), runCtx.Entities.Register(viewModel, second, "F") };
                                                // The new dimension is placed at the centre of the
                                                // old one's box. The box is converted with U.Mm, and
                                                // its direction follows the old dimension's
                                                // orientation.
                                                Dictionary<string, object> result = RunTool("drawing_add_dimension", new Dictionary<string, object>
                                                {
                                                    ["view"] = view.GetName2(),
                                                    ["entity_ids"] = ids.Cast<object>().ToList(),
                                                    ["direction"] = geo.Horizontal ? "horizontal" : "vertical",
                                                    ["position_mm"] = new List<object> { U.Mm((ann.Box[0] + ann.Box[2]) / 2d), U.Mm((ann.Box[1] + ann.Box[3]) / 2d) }
                                                }, label + " is no size of the model - dimensioned between the faces that define it");
                                                // The new dimension is kept only if the value the
                                                // tool reports is itself nominal within 0.01.
                                                if (result != null && result.TryGetValue("value_mm", out object value) && value != null
                                                    && DrawingRules.IsNominal(Convert.ToDouble(value, CultureInfo.InvariantCulture), nominal, 0.01))
                                                {
                                                    replacement = string.Format("{0:0.##}", Convert.ToDouble(value, CultureInfo.InvariantCulture));
                                                }
                                                else if (result != null && result.TryGetValue("dimension", out object dimName) && dimName != null)
                                                {
                                                    // A new dimension that is still not nominal is
                                                    // deleted by its name at the view, so the old one
                                                    // stays and is reported below.
                                                    RunTool("drawing_delete_annotations", new Dictionary<string, object>
                                                    {
                                                        ["names"] = new List<object> { Convert.ToString(dimName) + "@" + view.GetName2() }
                                                    }, "the new one is not nominal either - removed");
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                // The old annotation is deleted only after its replacement has
                                // been placed and checked. Any exception in the attempt leaves
                                // replacement null, so the annotation falls through to the report.
                                if (replacement != null)
                                {
                                    RunTool("drawing_delete_annotations", new Dictionary<string, object>
                                    {
                                        ["names"] = new List<object> { ann.Name + "@" + ann.View }
                                    }, label + " replaced by " + replacement + " between its faces");
                                }
                                else
                                {
                                    steps.Add(label + " is no size of the model and no pair of its flat faces gives one - left for the stage's agent (the gate's non_nominal_value)");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        problems.Add("nominal sizes: " + ex.Message);
                    }
                });
            }

            /// <summary>
            /// For every section or detail view of a part that has no annotation yet, this finds
            /// flat faces seen edge-on and pairs them into walls (opposite normals) and depths
            /// (same normal). It sends the thinnest wall and up to two distinct depths to
            /// drawing_dimension_plan. Views where nothing is placed are added to emptyCuts.
            /// </summary>
            internal void DimensionSectionContents()
            {
                ForEachSheet(sheetName =>
                {
                    try
                    {
                        List<Layout.Ann> anns = Layout.Annotations(drw, false);
                        foreach (View current in Dwg.Views(drw).Where(x => (x.Type == (int)swDrawingViewTypes_e.swDrawingSectionView || x.Type == (int)swDrawingViewTypes_e.swDrawingDetailView) && x.ReferencedDocument is PartDoc).ToList())
                        {
                            ViewScope viewScope;
                            viewScope.v = current;
                            var scope = new SectionScope();
                            scope.run = this;
                            scope.name = viewScope.v.GetName2();
                            // Any existing annotation in the view means it is already dimensioned,
                            // and it is skipped before any geometry work.
                            if (anns.Any(scope.IsOfView)) continue;
                            scope.vModel = viewScope.v.ReferencedDocument;
                            // A nullable plane; when it has a value, faces are chosen by
                            // Layout.EdgeOnCut instead of the view-direction test.
                            var cut = Layout.SectionPlane(viewScope.v);
                            double[] xf = U.Arr(viewScope.v.ModelToViewTransform.ArrayData);
                            if (xf == null || xf.Length < 9) continue;
                            // Column 2 of the model-to-view rotation is the model direction along
                            // the viewing axis.
                            double[] viewNormal = { xf[2], xf[5], xf[8] };
                            scope.outline = Layout.Outline(viewScope.v);
                            var faces = new List<(Face2, double[], double, double[])>();
                            foreach (object body in ((PartDoc)scope.vModel).GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                            {
                                foreach (object faceObj in ((Body2)body).GetFaces() as object[] ?? new object[0])
                                {
                                    try
                                    {
                                        Face2 face = (Face2)faceObj;
                                        Surface surface = face.GetSurface() as Surface;
                                        if (surface == null || !surface.IsPlane()) continue;
                                        double[] normal = U.Arr(face.Normal);
                                        // The conditional operator binds more loosely than ||. So
                                        // with a cut, only EdgeOnCut decides; without one, a face
                                        // is kept only if it is edge-on (|normal·viewNormal| <
                                        // 0.001), inside the outline and visible.
                                        if (cut.HasValue
                                            ? !Layout.EdgeOnCut(cut, face)
                                            : !(Math.Abs(normal[0] * viewNormal[0] + normal[1] * viewNormal[1] + normal[2] * viewNormal[2]) < 0.001) || !scope.InOutline(face, ref viewScope) || !Dwg.IsVisible(viewScope.v, face))
                                            continue;
                                        double[] plane = U.Arr(surface.PlaneParams);
                                        // The stored scalar is the normal dotted with the plane's
                                        // root point, that is, the plane's signed distance from
                                        // the origin along its own normal.
                                        faces.Add((face, normal, normal[0] * plane[3] + normal[1] * plane[4] + normal[2] * plane[5], U.Arr(face.GetBox())));
                                        // Reaching 300 faces ends only the loop over the current
                                        // body's faces.
                                        if (faces.Count >= 300) break;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            var walls = new List<(Face2, Face2, double)>();
                            var depths = new List<(Face2, Face2, double)>();
                            for (int y = 0; y < faces.Count; y++)
                            {
                                for (int z = y + 1; z < faces.Count; z++)
                                {
                                    var first = faces[y];
                                    var second = faces[z];
                                    double dot = Dot(first.Item2, second.Item2);
                                    // For opposite normals n and -n, gap = -(n·p1 - n·p2) = n·(p2
                                    // - p1). For example, n=+x at x=0 and -x at x=0.003 gives
                                    // 0.003. The gap must lie between 0.0002 and 0.012 metres
                                    // before U.Mm converts it.
                                    if (dot < -0.9999)
                                    {
                                        double gap = -(first.Item3 + second.Item3);
                                        if (gap > 0.0002 && gap < 0.012 && Overlaps(first.Item4, second.Item4, first.Item2))
                                            walls.Add((first.Item1, second.Item1, U.Mm(gap)));
                                    }
                                    else if (dot > 0.9999)
                                    {
                                        // For parallel faces the depth is the distance between the
                                        // two planes, which must be between 0.0002 and 0.015
                                        // metres. Both pair kinds also need Overlaps to accept the
                                        // face boxes along the first normal.
                                        double gap = Math.Abs(first.Item3 - second.Item3);
                                        if (gap > 0.0002 && gap < 0.015 && Overlaps(first.Item4, second.Item4, first.Item2))
                                            depths.Add((first.Item1, second.Item1, U.Mm(gap)));
                                    }
                                }
                            }
                            var plan = new List<object>();
                            // Only the single thinnest wall goes into the plan.
                            foreach (var wall in walls.OrderBy(w => w.Item3).Take(1))
                            {
                                plan.Add(new Dictionary<string, object>
                                {
                                    ["kind"] = "size",
                                    ["feature"] = string.Format("{0}: wall {1:0.##}", scope.name, wall.Item3),
                                    ["view"] = scope.name,
                                    ["sheet"] = sheetName,
                                    ["entities"] = new List<object> { scope.Register(wall.Item1), scope.Register(wall.Item2) }
                                });
                            }
                            // Depths are grouped by their value rounded to 0.01 mm, so equal
                            // depths count once; the two smallest distinct ones are kept.
                            foreach (var depth in depths.GroupBy(x => Math.Round(x.Item3, 2)).Select(g => g.First()).OrderBy(x => x.Item3).Take(2))
                            {
                                plan.Add(new Dictionary<string, object>
                                {
                                    ["kind"] = "size",
                                    ["feature"] = string.Format("{0}: depth {1:0.##}", scope.name, depth.Item3),
                                    ["view"] = scope.name,
                                    ["sheet"] = sheetName,
                                    ["entities"] = new List<object> { scope.Register(depth.Item1), scope.Register(depth.Item2) }
                                });
                            }
                            int placedCount = 0;
                            if (plan.Count > 0)
                            {
                                // The plan tool places the items; its "placed" count decides
                                // whether the view counts as revealing anything.
                                Dictionary<string, object> result = RunTool("drawing_dimension_plan", new Dictionary<string, object>
                                {
                                    ["items"] = plan
                                }, string.Format("{0} had no dimension - what it cuts ({1} item(s))", scope.name, plan.Count));
                                if (result != null && result.TryGetValue("placed", out object count))
                                    placedCount = Convert.ToInt32(count);
                                try
                                {
                                    // The sheet is activated again after the plan tool, so the
                                    // rest of this sheet's work happens on it; failures are
                                    // ignored.
                                    drw.ActivateSheet(sheetName);
                                }
                                catch
                                {
                                }
                            }
                            // A view with no placed dimension, whether no plan was made or nothing
                            // in it was placed, is reported under the code view_reveals_nothing.
                            if (placedCount == 0)
                            {
                                emptyCuts.Add(new
                                {
                                    sheet = sheetName,
                                    code = "view_reveals_nothing",
                                    what = scope.name + " has no dimension and SydaVik found no wall or depth in it that the other views do not give - give it the size it was made for, or delete it (drawing_view action=delete)."
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        problems.Add("section contents: " + ex.Message);
                    }
                });
            }
        }
    }
}
