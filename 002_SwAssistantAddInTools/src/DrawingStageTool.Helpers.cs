/*
 * Geometry and annotation helpers for a SolidWorks drawing pass: they test whether circular edges,
 * faces and circle ordinates sit on given axes or profiled planes, and use those tests to make
 * dimensions basic. Sheet-level passes merge repeated radii and duplicate frames, apply tolerances
 * read from a spec, and delete the second size of a feature dimensioned twice. Results go into
 * caller-owned lists (steps, problems, made, proposed) rather than return values. Per-item
 * try/catch blocks let a failing annotation or face be skipped without stopping the rest of the
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingStageTool : SwTool
    {
        /// <summary>
        /// Value written to Dim.Tolerance.Type to make a dimension basic, and compared against it
        /// to skip dimensions that already are.
        /// </summary>
        private const int ToleranceBasic = 1;

        /// <summary>
        /// Perpendicular distance from a point to the line through origin along dir: the projection
        /// onto dir is subtracted and the length of the remainder is returned. dir must be unit
        /// length, or the projection is scaled wrongly. Only the first three elements of each array
        /// are read, so longer arrays such as circle parameters can be passed. Example: point
        /// (3,4,5), origin (0,0,0), dir (0,0,1) gives along 5, remainder (3,4,0) and distance 5.
        /// </summary>
        private static double DistanceFromAxis(double[] point, double[] origin, double[] dir)
        {
            double dx = point[0] - origin[0];
            double dy = point[1] - origin[1];
            double dz = point[2] - origin[2];
            double along = dx * dir[0] + dy * dir[1] + dz * dir[2];
            double ox = dx - along * dir[0];
            double oy = dy - along * dir[1];
            double oz = dz - along * dir[2];
            return Math.Sqrt(ox * ox + oy * oy + oz * oz);
        }

        /// <summary>Axis direction of the first listed axis the circular edge sits on (same radius, centre on the axis).</summary>
        private static double[] CoaxialAxis(Edge e, List<(double[] origin, double[] dir, double radius)> axes)
        {
            var curve = e.GetCurve() as Curve;
            if (curve == null || !curve.IsCircle()) return null;
            // CircleParams holds the centre in elements 0-2 and the radius in element 6, which is
            // why the whole array is passed as the point below.
            var circle = U.Arr(curve.CircleParams);
            if (circle == null) return null;
            foreach (var axis in axes)
            {
                // The radius must match within 1e-6 and the centre must lie within 1e-5 of the
                // axis line; the first axis in list order that passes wins.
                if (Math.Abs(circle[6] - axis.radius) > 1e-6) continue;
                if (DistanceFromAxis(circle, axis.origin, axis.dir) < 1e-5) return axis.dir;
            }
            return null;
        }

        private static bool IsOfDocument((string doc, string view, string name, double[] centre, double radius) circleOrd, string docKey)
        {
            return circleOrd.doc == docKey;
        }

        private static bool IsCircleOrdinateOnAxis(Layout.Ann x,
            List<(string doc, string view, string name, double[] centre, double radius)> circleOrds,
            List<(double[] origin, double[] dir, double radius)> axes)
        {
            // Same test as CoaxialAxis, applied to the centre and radius recorded for an ordinate
            // matched by view and name; the doc field is not compared here.
            return circleOrds.Any(c => c.view == x.View && c.name == x.Name
                && axes.Any(ax => Math.Abs(ax.radius - c.radius) <= 1e-6 && DistanceFromAxis(c.centre, ax.origin, ax.dir) < 1e-5));
        }

        /// <summary>True when the face, or an edge between exactly two faces, lies on one of the profiled planes.</summary>
        private static bool TouchesProfiledFace(object entity, List<double[]> profiled)
        {
            // With no profiled planes nothing can match, so the face lookups are skipped.
            if (profiled.Count == 0) return false;
            Face2[] faces;
            var face = entity as Face2;
            if (face != null)
            {
                faces = new[] { face };
            }
            else
            {
                var edge = entity as Edge;
                // An edge contributes its adjacent faces; any other entity type yields no faces
                // and so returns false.
                faces = edge == null
                    ? new Face2[0]
                    : (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToArray();
            }
            foreach (var f in faces)
            {
                // A face whose surface cannot be read is skipped, and the remaining faces are
                // still checked.
                try
                {
                    var surface = f.GetSurface() as Surface;
                    if (surface == null || !surface.IsPlane()) continue;
                    var plane = U.Arr(surface.PlaneParams);
                    if (plane == null || plane.Length < 6) continue;
                    foreach (var p in profiled)
                    {
                        // Plane params hold the unit normal in 0-2 and a point in 3-5. The first
                        // test needs the normals parallel or opposite (|dot| near 1). The second
                        // projects the gap between the two plane points onto the profiled normal,
                        // so it is near 0 only when the face is coplanar. Example: profiled normal
                        // (0,0,1) at z 0.01 and a face point at z 0.01 give 0.
                        if (Math.Abs(Math.Abs(p[0] * plane[0] + p[1] * plane[1] + p[2] * plane[2]) - 1.0) < 1e-6
                            && Math.Abs(p[0] * (plane[3] - p[3]) + p[1] * (plane[4] - p[4]) + p[2] * (plane[5] - p[5])) < 1e-7)
                        {
                            // A face entity returns on its first match; an edge counts only when
                            // it borders exactly two faces.
                            if (!(entity is Edge) || faces.Length == 2) return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Makes dimensions basic when they size a feature on one of the axes or a profiled face. A dimension on an
        /// axis whose measuring direction runs along that axis is left alone.
        /// </summary>
        private static void MarkBasicDimensions(DrawingDoc drw, Func<Layout.Ann, bool> isCandidate, Func<double[], bool> isAxis,
            List<(double[] origin, double[] dir, double radius)> axes,
            List<(string doc, string view, string name, double[] centre, double radius)> circleOrds,
            List<double[]> profiled, List<string> made)
        {
            foreach (var x in Layout.Annotations(drw, false).Where(isCandidate))
            {
                try
                {
                    // Dimensions that are already basic are left untouched and not reported again.
                    if (x.Dim.Tolerance.Type == ToleranceBasic) continue;
                    var attached = x.A.GetAttachedEntities3() as object[] ?? new object[0];
                    // A dimension qualifies through a coaxial attached edge, an attached entity on
                    // a profiled plane, or a circle ordinate on an axis; it needs only one of
                    // these.
                    if (!attached.OfType<Edge>().Any(e => CoaxialAxis(e, axes) != null)
                        && !attached.Any(e => TouchesProfiledFace(e, profiled))
                        && !IsCircleOrdinateOnAxis(x, circleOrds, axes))
                        continue;
                    // The along-axis exemption is checked only when no profiled face is attached,
                    // so profiled-face dimensions always become basic.
                    if (!attached.Any(e => TouchesProfiledFace(e, profiled)))
                    {
                        var dir = attached.OfType<Edge>().Select(e => CoaxialAxis(e, axes)).FirstOrDefault(isAxis);
                        if (dir != null)
                        {
                            var geo = DimensionLayout.Read(x);
                            if (geo != null)
                            {
                                var view = Dwg.Views(drw).FirstOrDefault(v => v.GetName2() == x.View);
                                if (view != null)
                                {
                                    var t = U.Arr(view.ModelToViewTransform.ArrayData);
                                    if (t != null && t.Length >= 9)
                                    {
                                        // The first three columns of the model-to-view transform
                                        // give the axis direction's horizontal (h) and vertical
                                        // (w) components in the view. A horizontal dimension with
                                        // |h| > 0.9 (axis within about 26 degrees of horizontal)
                                        // measures along the axis and is skipped; the vertical
                                        // case uses w.
                                        double h = dir[0] * t[0] + dir[1] * t[3] + dir[2] * t[6];
                                        double w = dir[0] * t[1] + dir[1] * t[4] + dir[2] * t[7];
                                        if ((geo.Horizontal ? Math.Abs(h) : Math.Abs(w)) > 0.9) continue;
                                    }
                                }
                            }
                        }
                    }
                    x.Dim.Tolerance.Type = ToleranceBasic;
                    // Recorded as name, view in brackets, and the value with up to two decimals.
                    made.Add(string.Format("{0} ({1}) {2:0.##}", x.Name, x.View, x.ValueMm));
                }
                catch
                {
                }
            }
        }

        private static bool IsUnlistedFirstSheet(string n, List<string> names)
        {
            // Matches names such as "Sheet1", "SHEET 01 - main" or "1", with an optional "SHEET"
            // word and an optional leading zero, but not "10" or "Sheet12", since the 1 must be
            // followed by whitespace, end of text or a dash, colon or dot.
            return Regex.IsMatch(n, "^\\s*(SHEET\\s*)?0?1(\\s|$|[-–—:.])", RegexOptions.IgnoreCase)
                && !names.Contains(n, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Walks from a face across its edges until planar faces are reached, at most depth steps.</summary>
        private static void CollectNearPlanarFaces(Face2 f, int depth, List<Face2> near)
        {
            // Only planar faces are added to near; they end the walk at that face. Non-planar
            // faces are not recorded as visited, so depth alone bounds the recursion.
            if (f == null || near.Contains(f)) return;
            var surface = f.GetSurface() as Surface;
            if (surface != null && surface.IsPlane())
            {
                near.Add(f);
                return;
            }
            // Example: with depth 1 from a cylindrical face, its neighbours across each edge are
            // checked; planar ones are collected, and non-planar ones stop at depth 0.
            if (depth <= 0) return;
            foreach (var edge in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
            {
                foreach (var next in (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                {
                    CollectNearPlanarFaces(next, depth - 1, near);
                }
            }
        }

        private static bool IsPlaneNormalAlong((Face2 face, double[] normal, double[] plane) q, double[] d)
        {
            // The normal must be parallel or opposite to d within 1e-4 on |dot|; a missing normal
            // or plane fails the test.
            return q.normal != null && q.plane != null
                && Math.Abs(Math.Abs(q.normal[0] * d[0] + q.normal[1] * d[1] + q.normal[2] * d[2]) - 1.0) < 0.0001;
        }

        private static (Face2 face, double offsetMm) PlaneOffsetMm((Face2 face, double[] normal, double[] plane) q, double[] d)
        {
            // Signed distance of the plane's point (elements 3-5) along d, passed through U.Mm;
            // flipping d flips the sign.
            return (q.face, U.Mm(q.plane[3] * d[0] + q.plane[4] * d[1] + q.plane[5] * d[2]));
        }

        private static bool IsShownDimensionOf(Layout.Ann x, string view)
        {
            return x.View == view && x.Kind == "dimension" && !x.Hidden;
        }

        private static bool FaceCentreInOutline(Face2 fc, View v, double[] outline)
        {
            if (outline == null) return false;
            // GetBox gives two opposite corners, so their midpoint is the box centre. It is mapped
            // to sheet coordinates and tested inclusively against outline as [minX, minY, maxX,
            // maxY].
            var box = U.Arr(fc.GetBox());
            if (box == null || box.Length < 6) return false;
            var c = Layout.ModelToSheetM(v, new[] { (box[0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0 });
            return c[0] >= outline[0] && c[0] <= outline[2] && c[1] >= outline[1] && c[1] <= outline[3];
        }

        /// <summary>Merges repeated radii and duplicate frames, then applies the tolerances from the spec on the active sheet.</summary>
        private static void ApplySpecTolerancesOnSheet(DrawingDoc drw, Args spec, bool dimxpert, int sheetCount, bool generalNote,
            List<string> steps, List<string> problems, List<string> proposed, string sheetName)
        {
            // Both merges run before the early return below, so they happen even when no
            // tolerances are requested.
            var radii = DimensionLayout.MergeRepeatedRadii(drw);
            if (radii.Count > 0)
                steps.Add("repeated radii merged (" + sheetName + "): " + string.Join(", ", radii));
            var frames = DimensionLayout.MergeDuplicateFrames(drw);
            if (frames.Count > 0)
                steps.Add("duplicate frames merged (" + sheetName + "): " + string.Join(", ", frames));
            if (!dimxpert && !spec.Has("tolerances")) return;
            try
            {
                // The minus value defaults to the plus value only for type "symmetric", otherwise
                // to 0; pairs with both sides 0 are dropped. Example: plus_mm 0.1 with type
                // "symmetric" gives (0.1, 0.1), and without a type gives (0.1, 0).
                var tols = spec.Objects("dimension_plan")
                    .Select(i => i.Obj("tolerance"))
                    .Where(t => t != null)
                    .Select(t => (plus: t.Num("plus_mm", 0.0), minus: t.Num("minus_mm", t.Str("type", null) == "symmetric" ? t.Num("plus_mm", 0.0) : 0.0)))
                    .Where(t => t.plus > 0.0 || t.minus > 0.0)
                    .ToList();
                // Frame items need a characteristic and a positive tolerance_mm; the
                // characteristic is normalised through DrawingDimensionPlanTool.Characteristic.
                var frameTols = spec.Objects("dimension_plan")
                    .Where(i => ItemKind(i) == "frame" && i.Str("characteristic", null) != null && i.Num("tolerance_mm", 0.0) > 0.0)
                    .Select(i => (characteristic: DrawingDimensionPlanTool.Characteristic(i.Str("characteristic", null)), tolerance: i.Num("tolerance_mm", 0.0)))
                    .ToList();
                // A missing "tolerances" object is replaced by an empty Args so Apply always
                // receives one.
                var result = SpecTolerances.Apply(drw, spec.Obj("tolerances") ?? new Args(null), generalNote, tols, frameTols);
                var applied = result.Item1;
                var issues = result.Item2;
                proposed.AddRange(result.Item3);
                if (applied.Count > 0)
                    steps.Add("tolerances from the spec (" + sheetName + "): " + string.Join("; ", applied));
                // Issues are reported only for drawings with at most one sheet; with more sheets
                // they are dropped, while applied steps and proposals are still kept.
                if (sheetCount <= 1)
                    problems.AddRange(issues.Select(m => "tolerances: " + m));
            }
            catch (Exception ex)
            {
                // Any failure while reading the spec or applying becomes one problem entry; the
                // merge steps above are already recorded.
                problems.Add("tolerances: " + ex.Message);
            }
        }

        private static bool IsProfileFrameOnTabledEntity(Args i, HashSet<string> tabledIds)
        {
            if (ItemKind(i) != "frame") return false;
            if (!Regex.IsMatch(i.Str("characteristic", null) ?? "", "profile", RegexOptions.IgnoreCase)) return false;
            // The single "entity" and every item of "entities" are checked; null entries never
            // match.
            return new[] { i.Str("entity", null) }.Concat(i.StrList("entities")).Any(e => e != null && tabledIds.Contains(e));
        }

        /// <summary>
        /// Deletes the second size of a feature dimensioned twice and the depth already given by a hole callout.
        /// Ordinates and dimensions under a datum tag are kept.
        /// </summary>
        private static void RemoveDuplicateSizes(DrawingDoc drw, string why, List<string> problems,
            Action<string, Dictionary<string, object>, string> runTool, string sheetName)
        {
            try
            {
                var anns = Layout.Annotations(drw, false);
                // Flags maps each annotation to its list of flag strings, which the prefixes below
                // are matched against.
                var flags = Layout.Flags(drw, anns);
                var viewType = Dwg.Views(drw).ToDictionary(v => v.GetName2(), v => v.Type);
                var doomed = new List<string>();
                foreach (var e in flags)
                {
                    // A non-ordinate dimension repeating its hole callout's depth is deleted
                    // outright, before the datum-tag check further down.
                    if (e.Key.Kind == "dimension" && !Layout.Ordinate(e.Key)
                        && e.Value.Any(s => s.StartsWith("duplicate_value (the depth its hole's callout ")))
                    {
                        var key = e.Key.Name + "@" + e.Key.View;
                        if (!doomed.Contains(key)) doomed.Add(key);
                        continue;
                    }
                    var flag = e.Value.FirstOrDefault(s => s.StartsWith("duplicate_value (the same feature as "));
                    if (flag == null || e.Key.Kind != "dimension") continue;
                    // The flag text names the other annotation: the name runs to the first space,
                    // and the view runs lazily up to the first ", ".
                    var m = Regex.Match(flag, "the same feature as (\\S+) in (.+?), ");
                    var other = m.Success ? anns.FirstOrDefault(x => x.Name == m.Groups[1].Value && x.View == m.Groups[2].Value) : null;
                    if (other == null) continue;
                    Layout.Ann loser;
                    if (e.Key.DimType == "diameter" || e.Key.DimType == "radial")
                    {
                        // For diameters and radii the higher DimensionRank is kept, and a tie
                        // keeps the other annotation. If only the deleted one says THRU, " THRU"
                        // is appended to the keeper's text slot 2, so "Ø6" becomes "Ø6 THRU" and
                        // an empty slot becomes "THRU".
                        var keeper = DimensionRank(e.Key) > DimensionRank(other) ? e.Key : other;
                        loser = ReferenceEquals(keeper, other) ? e.Key : other;
                        if ((loser.Text ?? "").IndexOf("THRU", StringComparison.OrdinalIgnoreCase) >= 0
                            && (keeper.Text ?? "").IndexOf("THRU", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            var dd = keeper.A.GetSpecificAnnotation() as DisplayDimension;
                            if (dd != null)
                            {
                                try
                                {
                                    dd.SetText(2, ((dd.GetText(2) ?? "").TrimEnd() + " THRU").TrimStart());
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the current annotation is deleted unless it lies in the
                        // preferred view type and the other does not.
                        loser = InPreferredView(e.Key, viewType) && !InPreferredView(other, viewType) ? other : e.Key;
                    }
                    // Ordinates are never deleted: the pick swaps to the other annotation, and a
                    // pair of two ordinates is left alone.
                    if (Layout.Ordinate(loser))
                    {
                        var kept = ReferenceEquals(loser, other) ? e.Key : other;
                        if (Layout.Ordinate(kept)) continue;
                        loser = kept;
                    }
                    var target = loser;
                    // A dimension overlapping a datum tag box, with a 0.003 margin, is kept.
                    if (target.Box != null && anns.Any(x => x.Kind == "datumtag" && x.Box != null && Layout.Overlap(x.Box, target.Box, 0.003)))
                        continue;
                    var loserKey = target.Name + "@" + target.View;
                    var keptAnn = ReferenceEquals(target, other) ? e.Key : other;
                    // Both annotations of a pair can be flagged against each other; skipping when
                    // the kept one is already listed stops both copies from being deleted.
                    if (!doomed.Contains(loserKey) && !doomed.Contains(keptAnn.Name + "@" + keptAnn.View))
                        doomed.Add(loserKey);
                }
                // Names are passed as "name@view" to the delete tool through runTool, together
                // with the step text.
                if (doomed.Count > 0)
                    runTool("drawing_delete_annotations",
                        new Dictionary<string, object> { ["names"] = doomed.Cast<object>().ToList() },
                        "the same feature dimensioned twice (" + why + ") - kept one (" + sheetName + "): deleted " + string.Join(", ", doomed));
            }
            catch (Exception ex)
            {
                problems.Add("duplicate sizes: " + ex.Message);
            }
        }

        private static void FitTitleBlock(DrawingDoc drw, List<string> fitted)
        {
            fitted.AddRange(TitleBlock.Fit(drw));
        }

        private static void ReapplySpecTolerances(DrawingDoc drw, Args spec, bool generalAfter,
            List<(double plus, double minus)> tolsAfter, List<(string characteristic, double tolerance)> framesAfter,
            List<string> steps, string sheetName)
        {
            // General-tolerance entries are left out of the step text; only the applied list
            // (Item1) is used here.
            var applied = SpecTolerances.Apply(drw, spec.Obj("tolerances"), generalAfter, tolsAfter, framesAfter).Item1
                .Where(c => !c.StartsWith("general tolerance"))
                .ToList();
            if (applied.Count > 0)
                steps.Add("tolerances from the spec again after the agent (" + sheetName + "): " + string.Join("; ", applied));
        }

        private static bool IsLinearDimensionInScaledView(Layout.Ann x, Dictionary<string, double> scaleOf)
        {
            // Linear means a visible dimension with a value that is not angular, diameter or
            // radial, in a view that has a known scale.
            return x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue
                && x.DimType != "angular" && x.DimType != "diameter" && x.DimType != "radial"
                && scaleOf.ContainsKey(x.View);
        }

        private static bool FaceOnPlane(Face2 f, double[] plane)
        {
            try
            {
                var surface = f.GetSurface() as Surface;
                if (surface == null || !surface.IsPlane()) return false;
                var p = U.Arr(surface.PlaneParams);
                // DrawingDimensionPlanTool.SamePlane decides coincidence, and any API failure
                // counts as not on the plane.
                return p != null && DrawingDimensionPlanTool.SamePlane(plane, p);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSameValue((string name, double valueMm) r, Layout.Ann d)
        {
            // Values within 0.005 are treated as equal; d.ValueMm must have a value, or .Value
            // throws.
            return Math.Abs(r.valueMm - d.ValueMm.Value) < 0.005;
        }

        private static bool IsViewOfTypeOnSheet(View v, int type, string sheet)
        {
            return v.Type == type && DrawingDimensionPlanTool.SameSheet(DrawingDimensionPlanTool.SheetOf(v), sheet);
        }

        private static void AddSheetSize(DrawingDoc drw, List<(string sheet, string size)> sizes, string n)
        {
            var size = Layout.SheetSize(drw);
            // The larger side is written first, so portrait and landscape sheets of one size give
            // the same string, rounded to whole numbers.
            sizes.Add((n, string.Format("{0}x{1}",
                Math.Round(U.Mm(Math.Max(size[0], size[1]))),
                Math.Round(U.Mm(Math.Min(size[0], size[1]))))));
        }

        private static void CollectBlankTitleFields(DrawingDoc drw, List<string> blank)
        {
            // Only the first item of each blank field entry is kept.
            blank.AddRange(TitleBlock.BlankFields(drw).Select(x => x.Item1));
        }

        private static bool IsNearSize(double v, double size)
        {
            return Math.Abs(v - size) <= 0.1;
        }

        private static bool MatchesSize(Layout.Ann x, double s)
        {
            return Math.Abs(x.ValueMm.Value - s) <= 0.05;
        }

        private static bool IsLabelOf(Layout.Ann x, View v)
        {
            return x.View == v.GetName2() && Layout.IsViewLabel(x) && x.Box != null;
        }

        private static bool IsJustBelow(Layout.Ann x, View v, Layout.Ann label, double[] o)
        {
            // Finds an annotation of the view, other than its label, whose box top lies no more
            // than 0.002 above and less than 0.04 below o[1], and whose x range overlaps o[0] to
            // o[2].
            return x.View == v.GetName2() && !ReferenceEquals(x, label) && x.Box != null
                && x.Box[3] <= o[1] + 0.002 && o[1] - x.Box[3] < 0.04
                && x.Box[2] > o[0] && x.Box[0] < o[2];
        }

        private static double[] ModelDirectionToView(MathUtility mu, View v, double[] n)
        {
            var vector = (MathVector)mu.CreateVector(n);
            // The direction is transformed as a MathVector, so the transform's translation does
            // not shift it; only its orientation changes.
            return U.Arr(((MathVector)vector.MultiplyTransform(v.ModelToViewTransform)).ArrayData);
        }
    }
}
