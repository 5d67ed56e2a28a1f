using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // ---------------------------------------------------------------- shared
    internal static partial class Dwg
    {
#if LEFT_OUT_OF_BUILD // other versions of Dwg members; the built ones are in Dwg.cs
        public static DrawingDoc Active(ToolContext ctx)
        {
            return ctx.Doc as DrawingDoc ?? throw new ToolException(
                "The active document is not a drawing. Open or create one first.");
        }

        public static IEnumerable<View> Views(DrawingDoc drw)
        {
            // Views of the current sheet (the first view returned is the sheet itself).
            var v = drw.GetFirstView() as View;
            // The loop advances before yielding, so the first view, the sheet itself, is skipped.
            while ((v = (v as View)?.GetNextView() as View) != null)
                yield return v;
        }

        /// <summary>
        /// All views of all sheets, excluding the sheet views themselves.
        /// </summary>
        public static IEnumerable<View> AllViews(DrawingDoc drw)
        {
            // GetViews() returns one object[] per sheet (null if none exist).
            foreach (var view in ((drw.GetViews() as object[] ?? new object[0]))
                                 .OfType<object[]>()
                                 .SelectMany(s => s.OfType<View>().Where(v => v.Type != 1)))
            {
                yield return view;
            }
        }

        /// <summary>
        /// Any exception from GetBaseView is treated as having no parent.
        /// </summary>
        public static View Parent(View v) { try { return v.GetBaseView() as View; } catch { return null; } }

        public static List<string> Dependents(DrawingDoc drw, View v)
        {
            string name = v.GetName2();
            return AllViews(drw).Where(x =>
            {
                var p = Parent(x);
                // The walk up the parent chain stops after 12 levels, so a deeper ancestor is not
                // reported and a cycle cannot loop forever.
                for (int i = 0; p != null && i < 12; i++, p = Parent(p))
                    if (p.GetName2() == name) return true;
                return false;
            }).Select(x => x.GetName2()).ToList();
        }

        public static string TypeName(View v)
        {
            return ((SwConst.swDrawingViewTypes_e)v.Type).ToString().Replace("swDrawing", "");
        }

        public static bool IsDerivedResult(View v) { return v.Type == 2 || v.Type == 3; }

        public static View Find(DrawingDoc drw, string name)
        {
            if (string.IsNullOrEmpty(name))
                return Views(drw).FirstOrDefault(v => v.Type != 1)
                       ?? throw new ToolException("The drawing has no views.");
            // Only views on the current sheet are searched, and the name comparison ignores case.
            return Views(drw).FirstOrDefault(v => string.Equals(v.GetName2(), name,
                       StringComparison.OrdinalIgnoreCase))
                   ?? throw new ToolException($"View '{name}' not found. Use get_drawing_info.");
        }
#endif
        /// <summary>Two coordinates or values that are the same within a thousandth (mm, or metres on the sheet).</summary>
        public static bool Near(double a, double b, double tol = 1e-3) { return Math.Abs(a - b) <= tol; }

        /// <summary>Select model entities (face or edge) visible in a drawing view.</summary>
        public static void SelectInView(ToolContext ctx, DrawingDoc drw, View view,
            IEnumerable<string> ids, bool append = false, bool trace = false)
        {
            drw.ActivateView(view.GetName2());
            // When appending, the first selection also appends instead of replacing the existing
            // selection.
            bool first = !append;
            // Each id may map to several candidate entities; the first one that selects wins.
            var picks = ViewEntities(ctx, view, ids.ToList());
            int i = 0;
            foreach (var pick in picks)
            {
                // Candidates are tried in order and the first one that selects wins; if none
                // select, the error names the id at the same position.
                if (!(trace && pick.Any(o => o is Edge ed ? SelectEdgeTrace(ctx, drw, view, ed, !first) : o is Face2 f && SelectTrace(ctx, drw, view, f, !first))) && !pick.Any(o => view.SelectEntity(o, !first)))
                    throw new ToolException($"Entity '{ids.ElementAt(i)}' is not visible in view '{view.GetName2()}'. Pick a view where it shows as an edge.");
                first = false; i++;
            }
        }

#if LEFT_OUT_OF_BUILD // other versions of Dwg members; the built ones are in Dwg.cs
        /// <summary>
        /// Resolves ids against the model referenced by the view.
        ///
        /// A planar face is replaced by its straight edges that lie in the view plane,
        /// so it can be picked where it is seen side-on; any other entity is returned as is.
        /// </summary>
        public static List<List<object>> ViewEntities(ToolContext ctx, View view,
            IList<string> ids, MathTransform componentXform = null)
        {
            var compDoc = view.ReferencedDocument
                ?? throw new ToolException($"View '{view.GetName2()}' has no loaded model.");
            var mu = (MathUtility)ctx.App.GetMathUtility();
            // A direction vector goes through the optional component transform first, then into
            // view space; a view-space z near zero means it lies in the view plane.
            Func<double[], double[]> toView = v =>
            {
                var p = (MathVector)mu.CreateVector(v);
                if (componentXform != null) p = (MathVector)p.MultiplyTransform(componentXform);
                return U.Arr(((MathVector)p.MultiplyTransform(view.ModelToViewTransform)).ArrayData);
            };
            var result = new List<List<object>>();
            foreach (string id in ids)
            {
                var o = ctx.Entities.Resolve(compDoc, id);
                var f = o as Face2;
                if (f != null && ((Surface)f.GetSurface()).IsPlane())
                {
                    double[] n = toView(U.Arr(f.Normal));
                    // The face is rejected when its normal has a view z component above 0.001 of
                    // its length, for example a normal of (0,0,1) seen face-on.
                    if (Math.Abs(n[2]) > 1e-3 * Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]))
                        throw new ToolException($"Face '{id}' is seen face-on in view '{view.GetName2()}' - use a view where it shows as a line.");
                    var lines = new List<object>();
                    foreach (Edge e in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        if (!((Curve)e.GetCurve()).IsLine()) continue;
                        double[] p0 = U.Arr(((Vertex)e.GetStartVertex())?.GetPoint());
                        double[] p1 = U.Arr(((Vertex)e.GetEndVertex())?.GetPoint());
                        // Edges with a missing start or end vertex are skipped.
                        if (p0 == null || p1 == null) continue;
                        double[] vec = toView(new[] { p1[0] - p0[0], p1[1] - p0[1], p1[2] - p0[2] });
                        double len = Math.Sqrt(vec[0] * vec[0] + vec[1] * vec[1] + vec[2] * vec[2]);
                        // An edge is kept when its length is above 1e-9 and its view z component
                        // is under 0.001 of that length, for example (1,0,0.0005) passes.
                        if (len > 1e-9 && Math.Abs(vec[2]) / len < 1e-3) lines.Add(e);  // edge lies in the view plane
                    }
                    if (lines.Count == 0)
                        throw new ToolException($"Face '{id}' has no straight edge to pick in view '{view.GetName2()}'.");
                    result.Add(lines);
                }
                else
                {
                    result.Add(new List<object> { o });
                }
            }
            return result;
        }

        public static double[] Pos(Args a, string key = "position_mm")
        {
            double[] xy = a.Vec(key, null) ?? throw new ToolException(
                        $"Provide {key} [x,y] on the sheet (mm from the lower-left corner).");
            // Millimetre sheet coordinates are converted with U.M, and z is always 0.
            return new double[] { U.M(xy[0]), U.M(xy[1]), 0 };
        }

        public static Dictionary<string, object> ViewInfo(View v, DrawingDoc drw = null)
        {
            double[] o = U.Arr(v.GetOutline()); // xmin ymin xmax ymax (m)
            var info = new Dictionary<string, object>
            {
                ["name"] = v.GetName2(),
                ["type"] = ((SwConst.swDrawingViewTypes_e)v.Type).ToString().Replace("swDrawing", ""),
                ["model"] = Path.GetFileName(v.GetReferencedModelName() ?? ""),
                ["scale"] = U.R(v.ScaleDecimal, 4),
            };
            // The outline is added only when at least four values come back.
            if (o != null && o.Length >= 4)
                info["outline_mm"] = new[] { U.Mm(o[0]), U.Mm(o[1]), U.Mm(o[2]), U.Mm(o[3]) };
            View parent = Parent(v);
            if (parent != null) info["parent"] = parent.GetName2();
            else try { string o2 = v.GetOrientationName(); if (o2 != null && o2.Length > 0) info["orientation"] = o2; }
                 catch { }
            // Dependents are listed only when the drawing is passed in, because finding them walks
            // every view on every sheet.
            if (drw != null) { var deps = Dependents(drw, v); if (deps != null && deps.Count > 0) info["dependents"] = deps; }
            var dims = new List<string>();
            for (DisplayDimension dd = v.GetFirstDisplayDimension5(); dd != null; dd = dd.GetNext5())
            {
                var d = dd.GetDimension2(0);
                if (d != null) dims.Add($"{d.FullName} = {U.Mm(d.SystemValue)}");
            }
            info["dimensions"] = dims;
            return info;
        }

        // ------------------------------------------------------ revision table
        public static RevisionTableAnnotation RevisionTable(DrawingDoc drw)
        {
            return ((Sheet)drw.GetCurrentSheet()).RevisionTable;
        }
#endif
    }
}
