/*
 * Helpers for drawing tools in a SolidWorks add-in. They find the active drawing, list views on
 * the current sheet or on every sheet, and resolve a user-typed view name by an exact match and
 * then a looser one. They also walk parent/derived-view chains and put a model edge or edge-on
 * planar face into the drawing selection by picking at its projected sheet points and checking
 * each pick. Visibility checks compare position-based edge keys with the view's visible entities,
 * read through Visible and cached per ViewId in the shared visibleEdges dictionary for 30 seconds
 * under a lock. ViewEntities turns entity ids into candidate lists, with visible edges first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Shared helpers for the drawing tools.
    internal static partial class Dwg
    {
        // Cached visible-edge keys and drawn-circle keys per view, with the time they were read.
        private static readonly Dictionary<string, (DateTime At, HashSet<string> Edges, HashSet<string> Circles)> visibleEdges =
            new Dictionary<string, (DateTime At, HashSet<string> Edges, HashSet<string> Circles)>();

        /// <summary>
        /// Casts the tool context's document to a drawing; a part, an assembly or no document at
        /// all ends in a ToolException rather than a null return.
        /// </summary>
        public static DrawingDoc Active(ToolContext ctx)
        {
            return ctx.Doc as DrawingDoc
                ?? throw new ToolException("The active document is not a drawing. Open or create one first.");
        }

        // Views on the CURRENT sheet, so the list matches what the user sees.
        public static IEnumerable<View> Views(DrawingDoc drw)
        {
            // The first entry GetFirstView returns is the sheet itself, so the loop starts from
            // its successor; with no sheet entry v stays null and nothing is yielded.
            View v = drw.GetFirstView() as View;          // first entry is the sheet = paper
            for (v = v?.GetNextView() as View; v != null; v = v.GetNextView() as View)
                yield return v;
        }

        // Every view on every sheet, the sheets themselves left out.
        public static IEnumerable<View> AllViews(DrawingDoc drw)
        {
            // The code treats GetViews as an array holding one inner array per sheet, each with a
            // sheet entry plus its views; a null result becomes an empty sequence.
            return (drw.GetViews() as object[] ?? new object[0])
                .OfType<object[]>().SelectMany(s => s.OfType<View>())
                .Where(v => v.Type != (int)swDrawingViewTypes_e.swDrawingSheet);
        }

        // First view whose name matches, searching the whole drawing; reports which sheet it is on.
        public static View FindAnySheet(DrawingDoc drw, string name, out string sheet)
        {
            // Two passes run over all sheets: case-insensitive exact names first, then Loosely. An
            // exact match on a later sheet therefore wins over a loose match on an earlier one.
            // The reported sheet name comes from the sheet entry in the same group, or from the
            // current sheet if that group has none.
            foreach (object[] list in (drw.GetViews() as object[] ?? new object[0]).OfType<object[]>())
            {
                List<View> group = list.OfType<View>().ToList();
                View hit = group.FirstOrDefault(v => v.Type != (int)swDrawingViewTypes_e.swDrawingSheet
                    && string.Equals(v.GetName2(), name, StringComparison.OrdinalIgnoreCase));
                if (hit != null) { string n = group.FirstOrDefault(v => v.Type == (int)swDrawingViewTypes_e.swDrawingSheet)?.GetName2(); sheet = n ?? ((Sheet)drw.GetCurrentSheet()).GetName(); return hit; }
            }
            // Fall back to lenient match across all sheets.
            foreach (object[] list in (drw.GetViews() as object[] ?? new object[0]).OfType<object[]>())
            {
                List<View> group = list.OfType<View>().ToList();
                View hit = group.FirstOrDefault(v => v.Type != (int)swDrawingViewTypes_e.swDrawingSheet && Loosely(v, name));
                if (hit != null) { string n = group.FirstOrDefault(v => v.Type == (int)swDrawingViewTypes_e.swDrawingSheet)?.GetName2(); sheet = n ?? ((Sheet)drw.GetCurrentSheet()).GetName(); return hit; }
            }
            // Reached only when neither pass matched on any sheet.
            throw new ToolException("View '" + name + "' not found. Use get_drawing_info.");
        }

        // The view this one is derived from (detail -> its parent section/view); null for a root view.
        public static View Parent(View v)
        {
            // Any exception from GetBaseView is treated as "no parent", so callers can walk chains
            // without guarding each step.
            try { return v.GetBaseView() as View; } catch { return null; }
        }

        // Names of every view that traces back to this one — anything downstream of
        // it (a detail cut from a section, a section broken off a detail, ...).
        public static List<string> Dependents(DrawingDoc drw, View v)
        {
            // For each view, walks its ancestor chain (not the view itself) and matches the target
            // by exact, case-sensitive name. The loop is capped at 12 steps, so a very deep chain
            // stops early and a cyclic chain cannot loop forever. Example: Detail B's parent is
            // Section A-A, whose parent is Front; Dependents(Front) lists both Section A-A and
            // Detail B.
            string name = v.GetName2();
            return AllViews(drw)
                .Where(x =>
                {
                    View p = Parent(x);
                    for (int i = 0; p != null && i < 12; i++, p = Parent(p))
                        if (p.GetName2() == name) return true;
                    return false;
                })
                .Select(x => x.GetName2())
                .ToList();
        }

        // "swDrawingSectionView" -> "SectionView".
        public static string TypeName(View v)
        {
            // If Type is not a named enum member, ToString yields the number, which passes through
            // unchanged.
            return ((swDrawingViewTypes_e)v.Type).ToString().Replace("swDrawing", "");
        }

        // A section/detail view is *meant* to be a cut, so its outline is not
        // evidence of anything.
        public static bool IsDerivedResult(View v)
        {
            // Only section and detail view types count; every other type returns false.
            return v.Type == (int)swDrawingViewTypes_e.swDrawingSectionView
                || v.Type == (int)swDrawingViewTypes_e.swDrawingDetailView;
        }

        /// <summary>
        /// Searches the current sheet only, unlike FindAnySheet. An empty name picks the first view
        /// after the sheet entry. The error message lists every view name on the sheet so the
        /// caller can retry with a real one.
        /// </summary>
        public static View Find(DrawingDoc drw, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                View first = Views(drw).FirstOrDefault(v => v.Type != (int)swDrawingViewTypes_e.swDrawingSheet);
                return first ?? throw new ToolException("The drawing has no views.");
            }
            List<View> all = Views(drw).ToList();
            // A case-insensitive exact match is tried over all views before any loose match, so a
            // loose rule cannot shadow an exact name.
            View v = all.FirstOrDefault(x => string.Equals(x.GetName2(), name, StringComparison.OrdinalIgnoreCase))
                  ?? all.FirstOrDefault(x => Loosely(x, name));
            if (v == null) throw new ToolException(
                "View '" + name + "' not found. Views on this sheet: "
                + string.Join(", ", all.Select(x => "'" + x.GetName2() + "'")) + ".");
            return v;
        }

        // SolidWorks suffixes dependent views with their parent's name in parentheses -
        // "Section View A-A (Front View)".  "section A" should find it,
        // and not "section B-B" finding "Section View A-A (Top View)".
        public static bool Loosely(View v, string name)
        {
            // A null name or an empty or blank request never matches.
            string got = v.GetName2() ?? "";
            string req = (name ?? "").Trim();
            if (req.Length == 0) return false;
            // Accepts the full base name without its parent suffix: "Section View A-A" matches
            // "Section View A-A (Front View)".
            if (got.StartsWith(req + " (", StringComparison.OrdinalIgnoreCase)) return true;

            // Takes "detail" or "section", an optional "view", and one or two letters, optionally
            // repeated after a dash. The backreference makes "Section B-B" valid and "Section B-C"
            // not, and IgnoreCase covers the backreference as well.
            Match m = Regex.Match(req, @"^(detail|section)\s+(?:view\s+)?([A-Z]{1,2})(?:-\2)?$",
                RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            string letter = m.Groups[2].Value.ToUpperInvariant();
            // Trace: "section A" gives letter "A", so the check is whether the name starts with
            // "Section View A-A" or equals "Section View A". That finds "Section View A-A (Front
            // View)", while "section B-B" looks for "Section View B-B" and so skips it.
            if (!m.Groups[1].Value.Equals("detail", StringComparison.OrdinalIgnoreCase))
                return got.StartsWith("Section View " + letter + "-" + letter, StringComparison.OrdinalIgnoreCase)
                    || got.Equals("Section View " + letter, StringComparison.OrdinalIgnoreCase);
            // The trailing space after the letter stops "detail C" from matching "Detail View CD
            // (...)", while the equality test covers a detail name with no parent suffix.
            return got.StartsWith("Detail View " + letter + " ", StringComparison.OrdinalIgnoreCase)
                || got.Equals("Detail View " + letter, StringComparison.OrdinalIgnoreCase);
        }

        // ---- Selecting on the drawing the way SolidWorks does ------------------------------------
        // Selects the sheet line that `edge` draws in `view`: sample points along the edge,
        // pick at each one's sheet position and keep the pick only if it lies along the edge
        // (and, for a circle, is the same circle).  A wrong pick is deselected again.
        public static bool SelectEdgeTrace(ToolContext ctx, DrawingDoc drw, View view, Edge edge, bool append)
        {
            // Only edges with an underlying curve can be sampled; anything else fails at once.
            object crvObj = edge.GetCurve();
            Curve curve = crvObj as Curve;
            if (curve == null) return false;
            double[] ep = U.Arr(edge.GetCurveParams2());
            // Entries 6 and 7 are used as the start and end curve parameters, so fewer than 8
            // entries means the edge cannot be sampled.
            if (ep == null || ep.Length < 8) return false;
            MathUtility mu = (MathUtility)ctx.App.GetMathUtility();
            MathTransform xf = view.ModelToViewTransform;
            double p0 = ep[6], p1 = ep[7];
            ModelDoc2 m = (ModelDoc2)drw;
            SelectionMgr sm = (SelectionMgr)m.SelectionManager;
            double[] outline = Layout.Outline(view);    // [xmin,ymin,xmax,ymax]
            // The count before picking marks where new selections begin. If something is already
            // selected, picks are appended so earlier selections survive.
            int start = sm.GetSelectedObjectCount2(-1);

            // Model point -> sheet point; point on the edge at a curve parameter.
            double[] H(double[] p) => U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(p)).MultiplyTransform(xf)).ArrayData);
            double[] At(double t) { double[] q = U.Arr(curve.Evaluate2(t, 0)); return q == null || q.Length < 3 ? null : new[] { q[0], q[1], q[2] }; }

            // How far inside the outline a sample lies (negative = outside).
            double Out(double t) { double[] mm = At(p0 + (p1 - p0) * t); if (mm == null || outline == null) return 0; double[] pp = H(mm); return Math.Min(Math.Min(pp[0] - outline[0], outline[2] - pp[0]), Math.Min(pp[1] - outline[1], outline[3] - pp[1])); }
            // Fractions of the parameter range, starting mid-edge and moving outward. They are
            // sorted by inset, smallest first, and outside samples go last as MaxValue. Example:
            // 0.5 at 0.02 inside, 0.3 at 0.01 inside and 0.7 outside give the order 0.3, 0.5, then
            // 0.7 last. Without an outline every score is 0, and the stable sort keeps the listed
            // order.
            double[] len = { 0.5, 0.3, 0.7, 0.15, 0.85, 0.05, 0.95 };
            foreach (double tt in len.OrderBy(t => { double o = Out(t); return o < 0 ? double.MaxValue : o; }).ToArray())
            {
                double[] p3 = At(p0 + (p1 - p0) * tt);
                // A second point 1% further along gives the edge's local direction on the sheet,
                // used later to check a picked line's direction.
                double[] q = At(p0 + (p1 - p0) * (tt + 0.01));
                if (p3 == null || q == null) continue;
                double[] pa = H(p3), pb = H(q);
                // Samples whose sheet position falls outside the view outline are skipped, so a
                // pick cannot land on a neighbouring view.
                if (outline != null && (pa[0] < outline[0] || pa[0] > outline[2] || pa[1] < outline[1] || pa[1] > outline[3])) continue;
                double lx = pb[0] - pa[0], ly = pb[1] - pa[1], len3 = Math.Sqrt(lx * lx + ly * ly);

                // Picks whatever edge lies at the sheet point. A failed pick, or one that leaves
                // the selection count unchanged, moves on to the next sample.
                if (!m.Extension.SelectByID2("", "EDGE", pa[0], pa[1], 0, append || start > 0, 0, null, 0)) continue;
                int cnt = sm.GetSelectedObjectCount2(-1);
                if (cnt <= start) continue;

                // Index cnt is the newest selection, the one this pick just added.
                object off = sm.GetSelectedObject6(cnt, -1);    // whatever we just got
                bool settled = off is Edge || off is SilhouetteEdge;

                // A picked line must run along the edge's direction on the sheet.
                if (len3 > 1e-9)
                {
                    // Applies only when the pick is a straight model edge. The cross product
                    // divided by both lengths is the sine of the angle between the picked line and
                    // the edge's local direction, so below 0.05 means within about 2.9 degrees. A
                    // silhouette pick is not an Edge and keeps its earlier result.
                    Edge other = sm.GetSelectedObject6(cnt, -1) as Edge;
                    Curve oc = other?.GetCurve() as Curve;
                    if (oc != null && oc.IsLine())
                    {
                        double[] op = U.Arr(other.GetCurveParams2());
                        double[] oa = H(new[] { op[0], op[1], op[2] }), ob = H(new[] { op[3], op[4], op[5] });
                        double ox = ob[0] - oa[0], oy = ob[1] - oa[1], ol = Math.Sqrt(ox * ox + oy * oy);
                        settled = ol > 1e-9 && Math.Abs(ox * ly - oy * lx) / (ol * len3) < 0.05;
                    }
                }

                // A circle must be picked as the same circle: equal radius, centre on the same axis.
                if (settled && curve.IsCircle())
                {
                    Edge picked = sm.GetSelectedObject6(cnt, -1) as Edge;
                    Curve pc = picked?.GetCurve() as Curve;
                    if (pc != null && !pc.IsLine())
                    {
                        try
                        {
                            double[] mine = U.Arr(curve.CircleParams);
                            double[] theirs = pc.IsCircle() ? U.Arr(pc.CircleParams) : null;
                            settled = false;
                            if (theirs != null && mine != null && theirs.Length >= 7 && mine.Length >= 7)
                            {
                                // along is the centre offset projected on this circle's axis;
                                // taking it away leaves the offset across the axis. Same radius
                                // within 1e-6 and a cross-axis offset below 1e-5 passes, so a
                                // coaxial circle of equal radius at another depth is accepted, as
                                // it draws the same circle. A picked curve that is not a circle
                                // fails.
                                double dx = theirs[0] - mine[0], dy = theirs[1] - mine[1], dz = theirs[2] - mine[2];
                                double along = dx * mine[3] + dy * mine[4] + dz * mine[5];
                                settled = Math.Abs(mine[6] - theirs[6]) < 1e-6
                                    && Math.Sqrt(Math.Pow(dx - along * mine[3], 2) + Math.Pow(dy - along * mine[4], 2) + Math.Pow(dz - along * mine[5], 2)) < 1e-5;
                            }
                        }
                        catch { settled = false; }
                    }
                }

                if (settled) return true;
                // Removes a rejected pick so the selection count returns to its starting value
                // before the next sample.
                sm.DeSelect2(cnt, -1);
            }
            return false;
        }

        // Selects the line a planar face draws in `view` when it is seen edge-on: sample
        // points on the face, pick at each and keep a line that runs along the face's
        // trace through the sample point and is not behind a cut.
        public static bool SelectTrace(ToolContext ctx, DrawingDoc drw, View view, Face2 face, bool append)
        {
            Surface surf = face.GetSurface() as Surface;
            if (surf == null || !surf.IsPlane()) return false;
            MathUtility mu = (MathUtility)ctx.App.GetMathUtility();
            MathTransform xf = view.ModelToViewTransform;
            // The face normal in view space; its third component points out of the sheet. A ratio
            // of at most 0.001 means the plane is seen edge-on and draws as a line.
            double[] n = U.Arr(((MathVector)((MathVector)mu.CreateVector(U.Arr(face.Normal))).MultiplyTransform(xf)).ArrayData);
            double nl = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            if (nl < 1e-12 || Math.Abs(n[2]) / nl > 0.001) return false;     // not seen edge-on
            // Rotates the sheet-space normal by 90 degrees to get the direction of the face's
            // trace. Example: a normal of (1,0,0) gives direction (0,1), a vertical line.
            double dx = -n[1] / nl, dy = n[0] / nl;                            // the face's line on the sheet
            ModelDoc2 m = (ModelDoc2)drw;
            SelectionMgr sm = (SelectionMgr)m.SelectionManager;
            double[] outline = Layout.Outline(view);
            // The box is read as [xmin,ymin,zmin,xmax,ymax,zmax].
            double[] box = U.Arr(face.GetBox());
            if (box == null || box.Length < 6) return false;

            double[] H(double[] p) => U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(p)).MultiplyTransform(xf)).ArrayData);

            List<double[]> pts = new List<double[]>();
            foreach (double s in new[] { 0.5, 0.35, 0.65, 0.2, 0.8, 0.1, 0.9, 0.03, 0.97 })
                foreach (double r in new[] { 0.5, 0.25, 0.75 })
                {
                    // At s = 0.5 the y and z fractions vary by r (0.25/0.75, 0.5/0.5, 0.75/0.25).
                    // At other s the fractions are fixed at (s, s, 1-s), so each r repeats the
                    // same guess. Each guess is snapped onto the face, making up to 27 sample
                    // points.
                    double[] guess = { box[0] + (box[3] - box[0]) * s, box[1] + (box[4] - box[1]) * (s == 0.5 ? r : s), box[2] + (box[5] - box[2]) * (s == 0.5 ? 1 - r : 1 - s) };
                    double[] on = U.Arr(face.GetClosestPointOn(guess[0], guess[1], guess[2]));
                    if (on != null && on.Length >= 3) pts.Add(new[] { on[0], on[1], on[2] });
                }
            int start = sm.GetSelectedObjectCount2(-1);
            // Same ordering as in SelectEdgeTrace: samples nearest the outline border first,
            // outside samples last.
            if (outline != null)
                pts = pts.OrderBy(p =>
                {
                    double[] pp = H(p);
                    double d = Math.Min(Math.Min(pp[0] - outline[0], outline[2] - pp[0]), Math.Min(pp[1] - outline[1], outline[3] - pp[1]));
                    return d < 0 ? double.MaxValue : d;
                }).ToList();

            foreach (double[] p in pts)
            {
                double[] q = H(p);
                if (outline != null && (q[0] < outline[0] || q[0] > outline[2] || q[1] < outline[1] || q[1] > outline[3])) continue;
                if (!m.Extension.SelectByID2("", "EDGE", q[0], q[1], 0, append || start > 0, 0, null, 0)) continue;
                int cnt = sm.GetSelectedObjectCount2(-1);
                if (cnt <= start) continue;

                object got = sm.GetSelectedObject6(cnt, -1);
                bool ok = got is Edge || got is SilhouetteEdge;
                Edge picked = got as Edge;
                Curve pc = picked?.GetCurve() as Curve;
                if (pc != null)
                {
                    // A curved pick cannot be the straight trace of a plane, so it is rejected.
                    if (!pc.IsLine()) ok = false;
                    else
                    {
                        double[] cp = U.Arr(picked.GetCurveParams2());
                        double[] a = H(new[] { cp[0], cp[1], cp[2] }), b = H(new[] { cp[3], cp[4], cp[5] });
                        double lx = b[0] - a[0], ly = b[1] - a[1], ll = Math.Sqrt(lx * lx + ly * ly);
                        // Two tests, both using the trace direction (dx, dy) as a unit vector. The
                        // sine of the angle between the picked line and the trace must be below
                        // 0.02. The sample point must lie within 0.00025 sheet units of the picked
                        // line, which is 0.25 mm as sheet coordinates are in metres. A line hidden
                        // by a cut is refused after that.
                        ok = ll > 1e-9 && Math.Abs(lx * dy - ly * dx) / ll < 0.02;
                        if (ok) ok = Math.Abs((q[0] - a[0]) * ly - (q[1] - a[1]) * lx) / ll < 0.00025;
                        if (ok && Layout.BehindCut(view, picked)) ok = false;
                    }
                }
                // A silhouette pick has no model curve, so it is accepted on type alone.
                if (ok) return true;
                sm.DeSelect2(cnt, -1);
            }
            return false;
        }

        // A circle seen face-on in the view, keyed by its sheet centre and radius; null otherwise.
        private static string DrawnCircle(View v, object e)
        {
            // Any failure, including an entity that is not an Edge, yields null instead of
            // throwing.
            try
            {
                Curve c = ((Edge)e).GetCurve() as Curve;
                double[] cp = c != null && c.IsCircle() ? U.Arr(c.CircleParams) : null;
                if (cp == null) return null;
                double[] xf = U.Arr(v.ModelToViewTransform.ArrayData);
                // Transform entries 2, 5 and 8 are used as the view direction. An axis dot product
                // of at least 0.999 means the circle faces the viewer and draws as a circle, not
                // as an ellipse or line.
                if (Math.Abs(cp[3] * xf[2] + cp[4] * xf[5] + cp[5] * xf[8]) < 0.999) return null;
                // Projects the centre through rotation, then scale (entry 12), then translation
                // (entries 9 and 10) to get sheet coordinates.
                double x = (cp[0] * xf[0] + cp[1] * xf[3] + cp[2] * xf[6]) * xf[12] + xf[9];
                double y = (cp[0] * xf[1] + cp[1] * xf[4] + cp[2] * xf[7]) * xf[12] + xf[10];
                // Values are multiplied by 100000 and rounded, so centres closer than 0.01 mm in
                // sheet metres share a key. Example: x = 0.123456 gives 12346. The radius is the
                // model radius and is not scaled.
                return string.Join(",", new[] { x * 100000, y * 100000, cp[6] * 100000 }
                    .Select(d => Math.Round(d).ToString(CultureInfo.InvariantCulture)));
            }
            catch { return null; }
        }

        // Direction-independent key of an edge's end points (plus centre and radius for a circle).
        public static string EdgeKey(object e)
        {
            try
            {
                // Entries 0-2 and 3-5 are used as the end points.
                double[] cp = U.Arr(((Edge)e).GetCurveParams2());
                double[] s = { cp[0], cp[1], cp[2] };
                double[] t = { cp[3], cp[4], cp[5] };
                // Sorts the two end points by x, then y, then z, with a 1e-9 tolerance, so an edge
                // gives the same key whichever way it runs.
                if (s[0] > t[0] + 1e-9 || (Math.Abs(s[0] - t[0]) <= 1e-9 && (s[1] > t[1] + 1e-9 || (Math.Abs(s[1] - t[1]) <= 1e-9 && s[2] > t[2]))))
                {
                    double[] tmp = s; s = t; t = tmp;
                }
                // Rounded to 7 decimals so small floating noise between two reads of the same edge
                // does not change the key.
                string key = string.Join(",", s.Concat(t).Select(x => Math.Round(x, 7).ToString(CultureInfo.InvariantCulture)));
                Curve c = (Curve)((Edge)e).GetCurve();
                // A closed circle has equal end points, so its centre and radius are appended to
                // tell apart circles that start at the same point.
                if (c.IsCircle())
                {
                    double[] cc = U.Arr(c.CircleParams);
                    if (cc != null)
                        key = key + "|c" + string.Join(",", new[] { cc[0], cc[1], cc[2], cc[6] }
                            .Select(x => Math.Round(x, 7).ToString(CultureInfo.InvariantCulture)));
                }
                return key;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null means the keys could not be read, and callers then treat everything as visible.
        /// </summary>
        public static HashSet<string> VisibleEdgeKeys(View v)
        {
            string id = ViewId(v);
            if (id == null) return null;
            return Visible(v, id)?.Edges;
        }

        // Keys of the view's visible edges and drawn circles, cached for 30 seconds.
        private static (HashSet<string> Edges, HashSet<string> Circles)? Visible(View v, string id)
        {
            // Only the lookup and the store are locked. Two threads can both miss and both
            // compute, and the later write wins, which is harmless as both hold the same data.
            lock (visibleEdges)
            {
                if (visibleEdges.TryGetValue(id, out var hit) && (DateTime.UtcNow - hit.At).TotalSeconds < 30)
                    return (hit.Edges, hit.Circles);
            }
            HashSet<string> edges = null, circles = null;
            try
            {
                // Errors while reading visible entities are swallowed and leave the sets null.
                object[] ents = v.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge) as object[];
                if (ents != null)
                {
                    edges = new HashSet<string>(ents.Select(EdgeKey).Where(k => k != null));
                    circles = new HashSet<string>(ents.Select(e => DrawnCircle(v, e)).Where(k => k != null));
                }
            }
            catch { }
            // Empty or failed reads are not cached, so the next call tries again.
            if (edges == null || edges.Count == 0) return null;
            lock (visibleEdges)
                visibleEdges[id] = (DateTime.UtcNow, edges, circles);
            return (edges, circles);
        }

        private static string ViewId(View v)
        {
            try
            {
                // The key combines name, referenced model path and the rotation part of the
                // transform rounded to 4 decimals. A reoriented view or a swapped model therefore
                // gets a fresh cache entry instead of stale keys.
                return v.GetName2() + "|" + v.ReferencedDocument?.GetPathName() + "|"
                    + string.Join(",", U.Arr(v.ModelToViewTransform.ArrayData).Take(9).Select(x => Math.Round(x, 4)));
            }
            catch { return null; }
        }

        public static void ActivateOwnSheet(DrawingDoc drw, View view)
        {
            try
            {
                // Switches only when the view's sheet differs from the current one; failures are
                // ignored and the current sheet stays active.
                string own = view.Sheet?.GetName();
                if (!string.IsNullOrEmpty(own) && own != ((Sheet)drw.GetCurrentSheet())?.GetName())
                    drw.ActivateSheet(own);
            }
            catch { }
        }

        public static bool EdgeKeyVisible(View v, Edge e)
        {
            // Only part views are checked. Assembly views, and views whose keys cannot be read,
            // count as visible.
            if (!(v.ReferencedDocument is PartDoc)) return true;
            HashSet<string> keys = VisibleEdgeKeys(v);
            if (keys == null) return true;
            string key = EdgeKey(e);
            // A key that cannot be built counts as not visible.
            return key != null && keys.Contains(key);
        }

        // An edge between two faces whose normals agree at its midpoint.
        public static bool IsTangentEdge(Edge e)
        {
            try
            {
                // Only edges with exactly two adjacent faces can be tangent; boundary edges return
                // false.
                List<Face2> faces = (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList();
                if (faces.Count != 2) return false;
                Curve c = e.GetCurve() as Curve;
                if (c == null) return false;
                double[] cp = U.Arr(e.GetCurveParams2());
                if (cp == null || cp.Length < 8) return false;
                // The midpoint of the parameter range, where both face normals are sampled.
                double[] mid = U.Arr(c.Evaluate2((cp[6] + cp[7]) / 2, 0));
                double[] N(Face2 f)
                {
                    double[] ev = U.Arr(((Surface)f.GetSurface()).EvaluateAtPoint(mid[0], mid[1], mid[2]));
                    if (ev == null || ev.Length < 6) return null;
                    return new[] { ev[3], ev[4], ev[5] };
                }
                if (mid == null || mid.Length < 3) return false;
                double[] n1 = N(faces[0]), n2 = N(faces[1]);
                if (n1 == null || n2 == null) return false;
                double len = Math.Sqrt((n1[0] * n1[0] + n1[1] * n1[1] + n1[2] * n1[2]) * (n2[0] * n2[0] + n2[1] * n2[1] + n2[2] * n2[2]));
                // The absolute dot product over the product of lengths is the cosine of the angle
                // between the normals, so opposed normals also count. Above 0.9998 means within
                // about 1.1 degrees.
                return len > 1e-12 && Math.Abs(n1[0] * n2[0] + n1[1] * n2[1] + n1[2] * n2[2]) / len > 0.9998;
            }
            catch { return false; }
        }

        // A tangent edge that is drawn as more than a dot and has no adjacent plane seen edge-on.
        public static bool IsFaintTangent(View v, Edge e)
        {
            if (!IsTangentEdge(e)) return false;
            try
            {
                double[] xf = U.Arr(v.ModelToViewTransform.ArrayData);
                if (xf == null || xf.Length < 13) return false;
                // The view direction in model space, taken from the third transform column.
                double[] look = { xf[2], xf[5], xf[8] };
                double[] cp = U.Arr(e.GetCurveParams2());
                if (cp != null && cp.Length >= 6)
                {
                    double[] a = Layout.ModelToSheetM(v, new[] { cp[0], cp[1], cp[2] });
                    double[] b = Layout.ModelToSheetM(v, new[] { cp[3], cp[4], cp[5] });
                    // If both end points project within 0.3 mm on the sheet, the edge draws as a
                    // dot and is not reported.
                    if (Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2)) < 0.0003) return false;
                }
                foreach (Face2 f in (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                {
                    Surface s = f.GetSurface() as Surface;
                    if (s == null || !s.IsPlane()) continue;
                    double[] pp = U.Arr(s.PlaneParams);
                    // A neighbouring plane whose normal is nearly perpendicular to the view
                    // direction (below 0.02) is seen edge-on, so it draws this edge as its own
                    // line.
                    if (pp != null && pp.Length >= 3 && Math.Abs(pp[0] * look[0] + pp[1] * look[1] + pp[2] * look[2]) < 0.02) return false;
                }
                return true;
            }
            catch { return false; }
        }

        public static bool IsVisible(View v, object entity)
        {
            // Same fallbacks as EdgeKeyVisible: views of non-parts, and views with unreadable
            // keys, count as visible.
            if (!(v.ReferencedDocument is PartDoc)) return true;
            HashSet<string> keys = VisibleEdgeKeys(v);
            if (keys == null) return true;
            if (entity is Edge)
            {
                string key = EdgeKey(entity);
                if (key != null && keys.Contains(key)) return true;
                // Falls back to the drawn-circle key, so a face-on circle counts as visible when
                // any visible edge draws a circle with the same sheet centre and radius.
                var vis = Visible(v, ViewId(v));
                if (vis.HasValue)
                {
                    string circle = DrawnCircle(v, entity);
                    if (circle != null) return vis.Value.Circles.Contains(circle);
                }
                return false;
            }
            Face2 face = entity as Face2;
            // A face counts as visible if any of its edges does. Entities that are neither edges
            // nor faces count as visible.
            if (face != null)
                return (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Any(e => IsVisible(v, e));
            return true;
        }

        // Resolves each id to the entities to pick in `view`.  A planar face becomes its edges
        // that lie in the sheet plane (visible ones first), since the face shows as a line.
        public static List<List<object>> ViewEntities(ToolContext ctx, View view, IList<string> ids, MathTransform componentXform = null)
        {
            // Throws when the view's model is not loaded, because ids cannot be resolved without
            // it.
            ModelDoc2 model = view.ReferencedDocument ?? throw new ToolException("View '" + view.GetName2() + "' has no loaded model.");
            MathUtility mu = (MathUtility)ctx.App.GetMathUtility();

            // Model direction -> sheet direction, through the component's placement when there is one.
            double[] ToSheet(double[] d)
            {
                MathVector vec = (MathVector)mu.CreateVector(d);
                // An assembly component's own transform is applied first, then the view transform.
                if (componentXform != null) vec = (MathVector)vec.MultiplyTransform(componentXform);
                return U.Arr(((MathVector)vec.MultiplyTransform(view.ModelToViewTransform)).ArrayData);
            }

            List<List<object>> result = new List<List<object>>();
            foreach (string id in ids)
            {
                object ent = ctx.Entities.Resolve(model, id);
                Face2 face = ent as Face2;
                if (face != null && ((Surface)face.GetSurface()).IsPlane())
                {
                    double[] n = ToSheet(U.Arr(face.Normal));
                    // A plane whose normal points noticeably out of the sheet is seen face-on and
                    // would not show as a line, so the caller is told to use another view.
                    if (Math.Abs(n[2]) > 0.001 * Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]))
                        throw new ToolException("Face '" + id + "' is seen face-on in view '" + view.GetName2() + "' - use a view where it shows as a line.");
                    List<object> edges = new List<object>();
                    foreach (Edge ed in (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        if (!((Curve)ed.GetCurve()).IsLine()) continue;
                        double[] s = U.Arr(((Vertex)ed.GetStartVertex())?.GetPoint());
                        double[] t = U.Arr(((Vertex)ed.GetEndVertex())?.GetPoint());
                        if (s == null || t == null) continue;
                        double[] d = ToSheet(new[] { t[0] - s[0], t[1] - s[1], t[2] - s[2] });
                        double len = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                        // Keeps straight edges whose sheet direction has practically no
                        // out-of-sheet part, meaning they lie along the plane's drawn line.
                        if (len > 1e-9 && Math.Abs(d[2]) / len < 0.001) edges.Add(ed);
                    }
                    // If no straight edge qualifies, curved edges of the face are offered instead.
                    if (edges.Count == 0)
                        edges.AddRange((face.GetEdges() as object[] ?? new object[0]).OfType<Edge>()
                            .Where(e => !((Curve)e.GetCurve()).IsLine()));
                    if (edges.Count == 0)
                        throw new ToolException("Face '" + id + "' has no edge to pick in view '" + view.GetName2() + "'.");
                    // Visible edges go first; the stable sort keeps face order within each group.
                    // Any other entity becomes a one-item list.
                    result.Add(edges.OrderBy(e => IsVisible(view, e) ? 0 : 1).ToList());
                    continue;
                }
                result.Add(new List<object> { ent });
            }
            return result;
        }

        public static double[] Pos(Args a, string key = "position_mm")
        {
            // Input is millimetres from the sheet's lower-left corner. It is converted with U.M to
            // sheet units, and z is always 0.
            double[] mm = a.Vec(key, null) ?? throw new ToolException("Provide " + key + " [x,y] on the sheet (mm from the lower-left corner).");
            return new[] { U.M(mm[0]), U.M(mm[1]), 0.0 };
        }

        public static Dictionary<string, object> ViewInfo(View v, DrawingDoc drw = null)
        {
            // Outline, parent, orientation, dependents and dimensions are each added only when
            // present. The orientation is read only for root views, and its failures are ignored.
            double[] ol = U.Arr(v.GetOutline());
            Dictionary<string, object> info = new Dictionary<string, object>
            {
                ["name"] = v.GetName2(),
                ["type"] = ((swDrawingViewTypes_e)v.Type).ToString().Replace("swDrawing", ""),
                ["model"] = Path.GetFileName(v.GetReferencedModelName() ?? ""),
                ["scale"] = U.R(v.ScaleDecimal, 4),
            };
            if (ol != null && ol.Length >= 4)
                info["outline_mm"] = new[] { U.Mm(ol[0]), U.Mm(ol[1]), U.Mm(ol[2]), U.Mm(ol[3]) };
            View parent = Parent(v);
            if (parent != null)
                info["parent"] = parent.GetName2();
            else
            {
                try
                {
                    string orient = v.GetOrientationName();
                    if (!string.IsNullOrEmpty(orient)) info["orientation"] = orient;
                }
                catch { }
            }
            if (drw != null)
            {
                // Dependents are listed only when the drawing is passed in, as finding them means
                // scanning every sheet.
                List<string> deps = Dependents(drw, v);
                if (deps != null && deps.Count > 0) info["dependents"] = deps;
            }
            List<string> dims = new List<string>();
            // Each dimension is written as its full name and its system value passed through U.Mm.
            for (DisplayDimension dd = v.GetFirstDisplayDimension5(); dd != null; dd = dd.GetNext5())
            {
                Dimension dim = dd.GetDimension2(0);
                if (dim != null) dims.Add(string.Format("{0} = {1}", dim.FullName, U.Mm(dim.SystemValue)));
            }
            info["dimensions"] = dims;
            return info;
        }

        public static RevisionTableAnnotation RevisionTable(DrawingDoc drw)
        {
            // Reads the revision table of the current sheet only.
            return ((Sheet)drw.GetCurrentSheet()).RevisionTable;
        }
    }
}
