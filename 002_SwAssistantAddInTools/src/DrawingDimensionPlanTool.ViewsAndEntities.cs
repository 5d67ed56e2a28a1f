/*
 * Helpers for the dimension planner that pick drawing views for a plan item and test entities
 * against a view. Candidates filters and orders the views, using Named for the caller's view name
 * and Orthographic to drop views that do not look along a model axis. Fits then judges one view
 * against the item's kind through InView, whose third component is the direction's share along the
 * view's line of sight. AxisOf, PointMm and Beside supply model axes, model points and label
 * positions on the sheet. DatumFaceIds and VisibleIds change the active sheet and view and the
 * selection, and Run calls another tool and returns its text reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        private static IEnumerable<SolidWorks.Interop.sldworks.View> Candidates(
            SolidWorks.Interop.sldworks.DrawingDoc drw, Args item, string kind)
        {
            // The view pool keeps only views that have a referenced model and pass Orthographic;
            // views matched by name below skip the Orthographic test.
            var all = Dwg.AllViews(drw).Where(v => v.ReferencedDocument != null && Orthographic(v)).ToList();
            var named = item.Str("view");
            var preferred = named == null
                ? new List<SolidWorks.Interop.sldworks.View>()
                : Dwg.AllViews(drw).Where(v => v.ReferencedDocument != null && Named(v, named)).ToList();
            // Removing the named views keeps them from being returned twice by the final
            // concatenation.
            all = all.Except(preferred).ToList();
            // Kinds that sit on faces, or size and locate items whose entity ids all begin with
            // "F", do not trust the named views alone and fall through to the ordered list.
            bool faceFirst =
                kind == "heights" || kind == "datum" || kind == "frame" || kind == "roughness" || kind == "hole" || kind == "callout" || kind == "hatch" ||
                ((kind == "size" || kind == "locate")
                 && item.StrList("entities").Count > 0
                 && item.StrList("entities").All(e => e.StartsWith("F")));
            // Named views of types 3 and 2 only are returned alone, without the rest of the pool
            // as fallbacks.
            if (preferred.Count > 0 && preferred.All(v => v.Type == 3 || v.Type == 2) && !faceFirst)
                return preferred;
            var sheet = item.Str("sheet");
            var onSheet = sheet == null
                ? new List<SolidWorks.Interop.sldworks.View>()
                : all.Where(v => SameSheet(SheetOf(v), sheet)).ToList();
            // OrderBy puts rank 0 first, so views of any other type come before type 2, and type 3
            // views come last; the sort is stable, so ties keep the drawing's order.
            int Rank(SolidWorks.Interop.sldworks.View v) => v.Type == 3 ? 2 : v.Type == 2 ? 1 : 0;
            // The order is the named views, then pool views on the requested sheet, then every
            // other pool view.
            return preferred.Concat(onSheet.OrderBy(Rank)).Concat(all.Except(onSheet).OrderBy(Rank));
        }

        private static bool Named(SolidWorks.Interop.sldworks.View v, string named)
        {
            var name = v.GetName2() ?? "";
            if (string.Equals(name, named, StringComparison.OrdinalIgnoreCase) || Dwg.Loosely(v, named)) return true;
            // Accepts names like "detail A", "Section View B" or "section C-C"; the optional
            // backreference allows the repeated letter after a dash.
            var m = Regex.Match(named.Trim(), @"^(detail|section)\s+(?:view\s+)?([A-Z]{1,2})(?:-\2)?$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            var letter = m.Groups[2].Value.ToUpperInvariant();
            // "detail A" matches "Detail View A" and "Detail View A (…)" but not "Detail View AB",
            // because of the trailing space; "section B" matches names starting "Section View B-B"
            // or exactly "Section View B".
            return m.Groups[1].Value.Equals("detail", StringComparison.OrdinalIgnoreCase)
                ? name.StartsWith("Detail View " + letter + " ", StringComparison.OrdinalIgnoreCase)
                   || name.Equals("Detail View " + letter, StringComparison.OrdinalIgnoreCase)
                : name.StartsWith("Section View " + letter + "-" + letter, StringComparison.OrdinalIgnoreCase)
                   || name.Equals("Section View " + letter, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Orthographic(SolidWorks.Interop.sldworks.View v)
        {
            // Entries 2, 5 and 8 of the transform's array data are tested; if any is within 0.001
            // of ±1, a model axis lies along the view's depth. A failing transform read counts as
            // not orthographic.
            try { var t = U.Arr(v.ModelToViewTransform.ArrayData); return new[] { t[2], t[5], t[8] }.Any(z => Math.Abs(Math.Abs(z) - 1) < 1e-3); }
            catch { return false; }
        }

        private static double[] InView(ToolContext ctx, SolidWorks.Interop.sldworks.View v, double[] dir)
        {
            var m = (SolidWorks.Interop.sldworks.MathUtility)ctx.App.GetMathUtility();
            // The model direction is carried through the view's model-to-view transform and then
            // normalised, so component 2 is the cosine to the line of sight.
            double[] r = U.Arr(((SolidWorks.Interop.sldworks.MathVector)((SolidWorks.Interop.sldworks.MathVector)m.CreateVector(dir)).MultiplyTransform(v.ModelToViewTransform)).ArrayData);
            var n = Math.Sqrt(r[0] * r[0] + r[1] * r[1] + r[2] * r[2]);
            // A near-zero result is returned without being scaled, which avoids dividing by zero.
            return n < 1e-12 ? r : new[] { r[0] / n, r[1] / n, r[2] / n };
        }

        /// <summary>Faces carrying the datum tags of all sheets, ordered by label. A tag attached to an
        /// edge yields the adjacent plane face that is most edge-on in the tag's view.</summary>
        private static List<string> DatumFaceIds(ToolContext ctx, SolidWorks.Interop.sldworks.DrawingDoc drw, SolidWorks.Interop.sldworks.View v)
        {
            var ids = new List<string>();
            try
            {
                var doc = v.ReferencedDocument;
                if (doc != null)
                    foreach (var a in Layout.AllSheets(drw).Annotations.Where(x => x.Kind == "datumtag" && !x.Hidden).OrderBy(x => ((x.A.GetSpecificAnnotation() as SolidWorks.Interop.sldworks.DatumTag)?.GetLabel() ?? "Z").Trim()))
                    {
                        var attached = a.A.GetAttachedEntities3() as object[] ?? new object[0];
                        var f = attached.OfType<SolidWorks.Interop.sldworks.Face2>().FirstOrDefault();
                        if (f == null)
                        {
                            var e = attached.OfType<SolidWorks.Interop.sldworks.Edge>().FirstOrDefault();
                            if (e != null)
                            {
                                // For an edge-attached tag, the tag's own view is found by name so
                                // that "edge-on" is measured where the tag is drawn.
                                var target = Dwg.AllViews(drw).FirstOrDefault(w => w.GetName2() == a.View);
                                if (target != null)
                                    f = (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Face2>()
                                        .Where(fc => (fc.GetSurface() as SolidWorks.Interop.sldworks.Surface) is { } s && s.IsPlane())
                                        .OrderBy(fc => Math.Abs(InView(ctx, target, U.Arr(fc.Normal))[2])).FirstOrDefault();
                            }
                        }
                        if (f == null) continue;
                        // Every face is registered against v's referenced model with prefix "F";
                        // faces that fail to register are skipped.
                        try { ids.Add(ctx.Entities.Register(doc, f, "F")); } catch (ToolException) { }
                    }
                // v's sheet and view are made active again after walking every sheet's
                // annotations. If any step throws, the ids gathered so far are returned.
                drw.ActivateSheet(SheetOf(v));
                drw.ActivateView(v.GetName2());
            }
            catch { }
            return ids;
        }

        private static object Resolve(ToolContext ctx, SolidWorks.Interop.sldworks.View v, string id)
        {
            var doc = v.ReferencedDocument;
            // A null id, or a view with no referenced model, gives null instead of calling the
            // registry.
            return id == null || doc == null ? null : ctx.Entities.Resolve(doc, id);
        }

        private static bool Fits(ToolContext ctx, SolidWorks.Interop.sldworks.View v, Args item, string kind)
        {
            // A hole fits only if its circular edge's axis (circle params 3–5) points within about
            // 8° of the line of sight, so it is drawn as a circle. Unresolved or non-circular
            // entities are rejected.
            if (kind == "hole")
            {
                var e = Resolve(ctx, v, item.Str("entity") ?? item.StrList("entities").FirstOrDefault()) as SolidWorks.Interop.sldworks.Edge;
                var c = e?.GetCurve() as SolidWorks.Interop.sldworks.Curve;
                if (c == null || !c.IsCircle()) return false;
                var p = U.Arr(c.CircleParams); var axis = InView(ctx, v, new[] { p[3], p[4], p[5] });
                return Math.Abs(axis[2]) > 0.99;
            }
            if (kind == "callout" || kind == "hatch")
            {
                var f = Resolve(ctx, v, item.Str("entity")) as SolidWorks.Interop.sldworks.Face2;
                // A planar face must face the viewer on the positive side (component above 0.99);
                // a face seen from behind fails. Non-planar or unresolved entities are accepted.
                if (f?.GetSurface() is SolidWorks.Interop.sldworks.Surface s && s.IsPlane())
                { var n = InView(ctx, v, U.Arr(f.Normal)); return n[2] > 0.99; }
                return true;
            }
            if (kind == "heights" || kind == "datum" || kind == "roughness" || kind == "frame")
            {
                var entity = Resolve(ctx, v, kind == "heights" ? item.Str("origin") : item.Str("entity"));
                // Heights check the "origin" entity and the other kinds check "entity"; a planar
                // face must be edge-on (|component| below 0.02) to show as a line.
                if (entity is SolidWorks.Interop.sldworks.Face2 f && f.GetSurface() is SolidWorks.Interop.sldworks.Surface s && s.IsPlane())
                {
                    var n = InView(ctx, v, U.Arr(f.Normal));
                    return Math.Abs(n[2]) < 0.02;
                }
                return true;
            }
            // Only two-entity overall items are tested: their axis must lie almost in the sheet
            // plane, with less than 0.1 along the line of sight.
            if (kind == "overall" && item.StrList("entities").Count == 2)
            {
                var axis = AxisOf(ctx, v, item);
                return axis != null && Math.Abs(InView(ctx, v, axis)[2]) < 0.1;
            }
            if (kind == "locate" || kind == "hole_table")
            {
                var entity = Resolve(ctx, v, item.StrList("entities").FirstOrDefault());
                // A circular first entity must be seen end-on, as for holes; for hole_table items
                // with other entities the method falls through to true.
                if (entity is SolidWorks.Interop.sldworks.Edge e && e.GetCurve() as SolidWorks.Interop.sldworks.Curve is { } c && c.IsCircle())
                { var p = U.Arr(c.CircleParams); return Math.Abs(InView(ctx, v, new[] { p[3], p[4], p[5] })[2]) > 0.99; }
                if (kind == "locate" && entity is SolidWorks.Interop.sldworks.Face2 f && f.GetSurface() is SolidWorks.Interop.sldworks.Surface s && s.IsPlane())
                {
                    // With six or more entities besides the origin, the planar first face must
                    // face the viewer within 0.9.
                    if (item.StrList("entities").Count(x => x != item.Str("origin")) >= 6) return Math.Abs(InView(ctx, v, U.Arr(f.Normal))[2]) > 0.9;
                    var holes = item.StrList("entities").Where(x => x != item.Str("origin")).Select(x => Resolve(ctx, v, x))
                        .OfType<SolidWorks.Interop.sldworks.Face2>().Where(g => g.GetSurface() as SolidWorks.Interop.sldworks.Surface is { } s2 && s2.IsPlane()).ToList();
                    // Otherwise at least half of the planar faces must be edge-on. For example,
                    // with 3 planar faces, 2 edge-on gives 4 ≥ 3 and fits, while 1 gives 2 < 3 and
                    // does not. No planar faces also fits.
                    var onFace = holes.Count(g => Math.Abs(InView(ctx, v, U.Arr(g.Normal))[2]) < 0.02);
                    return holes.Count == 0 || onFace * 2 >= holes.Count;
                }
            }
            return true;
        }

        /// <summary>The axis named by the caller, otherwise the model axis along which the two
        /// entities lie furthest apart.</summary>
        private static double[] AxisOf(ToolContext ctx, SolidWorks.Interop.sldworks.View v, Args item)
        {
            var named = item.Str("axis");
            // "X" and "Y" are matched case-insensitively; any other named value gives the Z axis.
            if (named != null)
                return named.ToUpperInvariant() == "X" ? new[] { 1.0, 0, 0 }
                    : named.ToUpperInvariant() == "Y" ? new[] { 0.0, 1.0, 0 } : new[] { 0.0, 0, 1.0 };
            // Without a named axis, at least two entity ids are needed; Fits only calls this when
            // there are exactly two.
            var ids = item.StrList("entities");
            var a = PointMm(Resolve(ctx, v, ids[0])); var b = PointMm(Resolve(ctx, v, ids[1]));
            if (a == null || b == null) return null;
            var d = new[] { Math.Abs(b[0] - a[0]), Math.Abs(b[1] - a[1]), Math.Abs(b[2] - a[2]) };
            // Ties go to X, then Y. For example, a=(0,0,0), b=(10,30,30) gives d=(10,30,30); X
            // loses, and Y wins the tie with Z.
            var which = d[0] >= d[1] && d[0] >= d[2] ? 0 : d[1] >= d[2] ? 1 : 2;
            return new[] { which == 0 ? 1.0 : 0.0, which == 1 ? 1.0 : 0.0, which == 2 ? 1.0 : 0.0 };
        }

        private static double[] PointMm(object entity)
        {
            if (entity is SolidWorks.Interop.sldworks.Edge e)
            {
                var c = e.GetCurve() as SolidWorks.Interop.sldworks.Curve;
                // A circular edge gives its centre, from circle params 0–2.
                if (c != null && c.IsCircle()) { var p = U.Arr(c.CircleParams); return new[] { U.Mm(p[0]), U.Mm(p[1]), U.Mm(p[2]) }; }
                var cp = U.Arr(e.GetCurveParams2());
                // Any other edge gives the midpoint of the two points in the first six curve
                // parameters.
                if (cp != null && cp.Length >= 6) return new[] { U.Mm((cp[0] + cp[3]) / 2), U.Mm((cp[1] + cp[4]) / 2), U.Mm((cp[2] + cp[5]) / 2) };
            }
            // A face gives the centre of its bounding box; entities of other types, and null, give
            // null.
            if (entity is SolidWorks.Interop.sldworks.Face2 f) { var b = U.Arr(f.GetBox()); return new[] { U.Mm((b[0] + b[3]) / 2), U.Mm((b[1] + b[4]) / 2), U.Mm((b[2] + b[5]) / 2) }; }
            if (entity is SolidWorks.Interop.sldworks.Vertex x) { var p = U.Arr(x.GetPoint()); return new[] { U.Mm(p[0]), U.Mm(p[1]), U.Mm(p[2]) }; }
            return null;
        }

        /// <summary>Beyond the entity, on the line from the view center through its point on the sheet,
        /// and kept inside the sheet border.</summary>
        private static double[] Beside(ToolContext ctx, SolidWorks.Interop.sldworks.View v, object entity, double outMm)
        {
            // A view without an outline gives a zero rectangle, so its centre is the origin.
            var o = Layout.Outline(v) ?? new double[4];
            double cx = (o[0] + o[2]) / 2, cy = (o[1] + o[3]) / 2;
            var p = PointMm(entity);
            // With no point for the entity, the outline's upper corner (o[2], o[3]) is used as the
            // start point.
            var d = p == null ? new[] { o[2], o[3] } : Layout.ModelToSheet(ctx, v, p);
            // The direction runs from the view centre through the point. For example, centre
            // (0.10, 0.10) and point (0.13, 0.14) give a unit direction (0.6, 0.8).
            double dx = d[0] - cx, dy = d[1] - cy, len = Math.Sqrt(dx * dx + dy * dy);
            // When the point coincides with the centre, the diagonal (1,1)/√2 is used so the label
            // still moves outward.
            if (len < 1e-6) { dx = 1; dy = 1; len = Math.Sqrt(2); }
            double x = d[0] + dx / len * U.M(outMm), y = d[1] + dy / len * U.M(outMm);
            try
            {
                // Leave room for the label between the point and the sheet border.
                var b = Layout.Border(Layout.SheetSize(Dwg.Active(ctx)));
                // The horizontal margin is 0.045 and the vertical margin 0.012, in sheet
                // coordinates; if the border cannot be read, the point is left unclamped.
                x = Math.Min(Math.Max(x, b[0] + 0.045), b[2] - 0.045);
                y = Math.Min(Math.Max(y, b[1] + 0.012), b[3] - 0.012);
            }
            catch { }
            return new[] { U.Mm(x), U.Mm(y) };
        }

        private static object Run(Dictionary<string, SwTool> tools, ToolContext ctx, string name, Dictionary<string, object> args)
        {
            // Only the first content item of type "text" is used; a missing tool name throws from
            // the dictionary lookup.
            var t = tools[name].Execute(ctx, new Args(args)).Content.Where(c => Equals(c["type"], "text"))
                .Select(c => c["text"] as string).FirstOrDefault();
            // Text beginning with "{" is parsed as a JSON object, and if parsing fails the raw
            // text is returned; no text gives null.
            try { return t != null && t.TrimStart().StartsWith("{") ? (object)Json.ParseObject(t) : t; } catch { return t; }
        }

        /// <summary>The ids whose entities can currently be selected in the drawing view.
        /// The drawing selection is cleared afterwards.</summary>
        private static List<string> VisibleIds(ToolContext ctx, SolidWorks.Interop.sldworks.DrawingDoc drw,
            SolidWorks.Interop.sldworks.ModelDoc2 doc, SolidWorks.Interop.sldworks.View v, IEnumerable<string> ids)
        {
            var ok = new List<string>();
            // The view is made active first so that selecting in it works; a failure here is
            // ignored.
            try { drw.ActivateSheet(SheetOf(v)); drw.ActivateView(v.GetName2()); } catch { }
            foreach (var id in ids)
            {
                try
                {
                    List<object> found;
                    // Dwg.ViewEntities yields the id's instances in this view; an id it rejects
                    // counts as having none.
                    try { found = Dwg.ViewEntities(ctx, v, new List<string> { id }, null).FirstOrDefault() ?? new List<object>(); }
                    catch (ToolException) { found = new List<object>(); }
                    doc.ClearSelection2(true);
                    // An instance counts if it is visible, is not a faint tangent edge, and can
                    // actually be selected. The selection is cleared before each try so attempts
                    // do not add up.
                    if (found.Any(o => Dwg.IsVisible(v, o)
                        && (!(o is SolidWorks.Interop.sldworks.Edge line) || !Dwg.IsFaintTangent(v, line))
                        && v.SelectEntity(o, false))) { ok.Add(id); continue; }
                    // A face also counts when one of its visible edges can be selected.
                    var doc2 = v.ReferencedDocument;
                    if (doc2 != null && ctx.Entities.Resolve(doc2, id) is SolidWorks.Interop.sldworks.Face2 f)
                        foreach (var edge in (f.GetEdges() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Edge>().Take(12))
                        {
                            string eid; try { eid = ctx.Entities.Register(doc2, edge, "E"); } catch (ToolException) { continue; }
                            var moved = Dwg.ViewEntities(ctx, v, new List<string> { eid }, null).FirstOrDefault() ?? new List<object>();
                            doc.ClearSelection2(true);
                            if (!Dwg.IsFaintTangent(v, edge) && moved
                                .Any(e => Dwg.IsVisible(v, e) && v.SelectEntity(e, false))) { ok.Add(id); break; }
                        }
                    // In section and detail views, a face still not accepted is tested once more
                    // with Dwg.SelectTrace.
                    if (!ok.Contains(id)
                        && (v.Type == (int)SolidWorks.Interop.swconst.swDrawingViewTypes_e.swDrawingSectionView
                            || v.Type == (int)SolidWorks.Interop.swconst.swDrawingViewTypes_e.swDrawingDetailView)
                        && v.ReferencedDocument is SolidWorks.Interop.sldworks.ModelDoc2 doc3
                        && ctx.Entities.Resolve(doc3, id) is SolidWorks.Interop.sldworks.Face2 plane)
                    {
                        doc.ClearSelection2(true);
                        if (Dwg.SelectTrace(ctx, drw, v, plane, false)) ok.Add(id);
                    }
                }
                catch { }
            }
            // The final clear leaves nothing selected for later steps.
            doc.ClearSelection2(true);
            return ok;
        }
    }
}
