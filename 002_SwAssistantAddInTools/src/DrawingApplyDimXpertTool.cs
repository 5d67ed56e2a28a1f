/*
 * Brings a part's DimXpert annotations onto drawing views as native annotations, then trims and
 * checks them. It inserts model annotations view by view, either for whole views or only for the
 * named components. Annotations present before and after are compared to find what was added.
 * Added dimensions of categories that were not asked for are deleted, and MMC/LMC modifiers are
 * stripped from frames unless they are kept. The result reports the added items together with
 * checks: a scheme that is missing or did not come onto the drawing, and frames that name a datum
 * no view shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>The part's DimXpert scheme brought onto the drawing as native annotations, by category and view.</summary>
    internal sealed class DrawingApplyDimXpertTool : SwTool
    {
        // Model items to insert per category: datums, frames, DimXpert dimensions, hole callouts.
        static readonly Dictionary<string, int> Kinds = new Dictionary<string, int> {
            { "datums", 2 }, { "geometric", 32 }, { "sizes", 1048576 }, { "distances", 1048576 }, { "basic", 1048576 },
            { "overall", 1048576 }, { "hole_callouts", 16777216 } };

        public override string Name => "drawing_apply_dimxpert";
        public override string Description =>
            "Build the dimensioning base from the model's DimXpert scheme as native drawing annotations: datums, feature control frames, " +
            "size tolerances, toleranced distances, hole callouts, BASIC dimensions and overall dimensions, in the given views (default: the " +
            "model views of the active sheet). With components (assembly drawing), only those parts' schemes. Check the result: any 'MISMATCH' " +
            "must be resolved.";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("include", S.Arr(S.Str("Category.", Kinds.Keys.ToArray()), "What to bring (default: all).")),
            ("views", S.Arr(S.Str("Drawing view name."), "Views to annotate (default: the model views of the active sheet).")),
            ("components", S.Arr(S.Str("Component name."), "Assembly drawing: the parts carrying the controlled interfaces.")),
            ("material_modifiers", S.Bool("Keep MMC/LMC modifiers in the frames (default false: RFS).")));

        /// <summary>
        /// The active drawing is used both as a drawing and as a model document, for selection and
        /// deletion.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var doc = (ModelDoc2)drw;
            var include = a.StrList("include");
            // Asking for nothing means asking for every category.
            if (include.Count == 0) include = Kinds.Keys.ToList();
            var unknown = include.Where(k => !Kinds.ContainsKey(k)).ToList();
            if (unknown.Count > 0) throw new ToolException("Unknown category: " + string.Join(", ", unknown) + ". Use " + string.Join(", ", Kinds.Keys) + ".");
            var names = a.StrList("views");
            // Named views must all exist. By default, only views that reference a model are used.
            var views = names.Count > 0 ? names.Select(n => Dwg.Find(drw, n)).ToList() : Dwg.Views(drw).Where(v => v.ReferencedDocument != null).ToList();
            if (views.Count == 0) throw new ToolException("No model views on this sheet.");
            var components = a.StrList("components");
            // Categories that share a value add it only once, so asking for both sizes and
            // distances adds their shared value a single time.
            int types = include.Select(k => Kinds[k]).Distinct().Sum();
            // Existing annotations are snapshotted by view and name, so only the ones this call
            // inserts are treated as added.
            var before = new HashSet<string>(Layout.Annotations(drw, false).Select(x => x.View + "/" + x.Name));
            int imported = 0;
            doc.ClearSelection2(true);
            foreach (var v in views)
            {
                drw.ActivateView(v.GetName2());
                // With components, a view is used only if at least one of them could be selected
                // in it. The selections append, so several components insert together.
                bool picked = components.Count == 0;
                foreach (var c in components)
                    picked |= doc.Extension.SelectByID2(c + "@" + v.GetName2(), "COMPONENT", 0, 0, 0, true, 0, null, 0);
                if (!picked) continue;
                if (components.Count == 0) doc.Extension.SelectByID2(v.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                // The length of the returned array is added to imported. A null return counts as
                // zero.
                imported += (drw.InsertModelAnnotations3(components.Count > 0 ? 1 : 0, types, false, true, false, false) as object[])?.Length ?? 0;
                doc.ClearSelection2(true);
            }
            var added = Layout.Annotations(drw, false).Where(x => !before.Contains(x.View + "/" + x.Name)).ToList();
            // Sizes, distances, BASIC and overall dimensions come in under one flag: the added ones of a
            // category that was not asked are deleted again.
            foreach (var x in added.Where(x => x.Kind == "dimension" && !(x.A.GetSpecificAnnotation() is DisplayDimension dd && dd.IsHoleCallout())
                && !include.Contains(Category(x, views.FirstOrDefault(v => v.GetName2() == x.View)))).ToList())
            {
                doc.ClearSelection2(true);
                // imported and added shrink only when both the select and the delete succeed.
                if (x.A.Select3(false, null) && doc.Extension.DeleteSelection2(0)) { added.Remove(x); imported--; }
            }
            doc.ClearSelection2(true);
            int rfs = 0;
            if (!a.Bool("material_modifiers", false))
                foreach (var g in added.Select(x => x.A.GetSpecificAnnotation() as Gtol).Where(g => g != null))
                {
                    // Frames with fewer than five values, or with no MMC/LMC marker, are left
                    // alone. The markers are removed from all five values, which are then written
                    // back.
                    var f = (g.GetFrameValues(1) as object[] ?? new object[0]).Select(o => o as string ?? "").ToList();
                    if (f.Count < 5 || !f.Any(t => Regex.IsMatch(t, "<MOD-[ML]MC>"))) continue;
                    f = f.Select(t => Regex.Replace(t, "<MOD-[ML]MC>", "")).ToList();
                    g.SetFrameValues2(1, f[0], f[1], f[2], f[3], f[4]);
                    rfs++;
                }
            var checks = new List<string>();
            var model = Definition.ModelOf(drw);
            // The scheme comparison applies only to a single part drawn without a component
            // filter.
            if (model is PartDoc && components.Count == 0)
            {
                int scheme = DimXpertTools.Get(model, false)?.GetAnnotationCount() ?? 0;
                if (scheme == 0) checks.Add("MISMATCH: the part has no DimXpert scheme - run dimxpert_functional_scheme first");
                else if (added.Count == 0) checks.Add("MISMATCH: the scheme has " + scheme + " annotation(s) and none came onto the drawing");
            }
            var tags = added.Where(x => x.Kind == "datumtag").Select(x => (x.A.GetSpecificAnnotation() as DatumTag)?.GetLabel()).Where(l => l != null).ToList();
            // Single capital letters after a frame's first two values are read as datum
            // references. A letter without a tag, either among the added items or anywhere on the
            // drawing, is reported. For example, a frame naming A and B with only tag A shown
            // reports B.
            foreach (var x in added.Where(x => x.Kind == "gtol"))
                foreach (Match m in Regex.Matches(string.Join(" ", (((Gtol)x.A.GetSpecificAnnotation()).GetFrameValues(1) as object[] ?? new object[0]).Skip(2)), @"\b[A-Z]\b"))
                    if (!tags.Contains(m.Value) && !Layout.Annotations(drw, false).Any(t => t.Kind == "datumtag" && (t.A.GetSpecificAnnotation() as DatumTag)?.GetLabel() == m.Value))
                        checks.Add("frame " + x.Name + " (" + x.View + ") refers to datum " + m.Value + ", which no view shows (inferred datum reference)");
            doc.GraphicsRedraw2();
            return ToolResult.Data(new Dictionary<string, object> {
                ["views"] = views.Select(v => v.GetName2()).ToList(), ["include"] = include, ["imported"] = imported,
                ["added"] = added.Select(x => new Dictionary<string, object> { ["name"] = x.Name, ["view"] = x.View, ["kind"] = x.Kind, ["text"] = x.Text }).ToList(),
                ["modifiers_removed"] = rfs, ["checks"] = checks,
                ["next"] = checks.Count > 0 ? "Resolve every check, then drawing_check." : "Run drawing_arrange, then drawing_check." });
        }

        /// <summary>
        /// A missing view gives no outline, and the dimension then falls to "distances".
        /// </summary>
        static string Category(Layout.Ann x, View v) => Category(x, v == null ? null : Layout.Outline(v), v?.ScaleDecimal ?? 1);

        /// <summary>
        /// The category of a DimXpert dimension: BASIC first, then diameters and radii as sizes; a
        /// straight dimension that spans the model's extent in its direction in the view (the view's
        /// outline over its scale, less the 5 % margin that drawing_check gives a detail) is overall;
        /// any other is a distance.
        /// </summary>
        internal static string Category(Layout.Ann x, double[] outline, double scale)
        {
            if (Layout.IsBasic(x)) return "basic";
            if (x.DimType == "diameter" || x.DimType == "radial") return "sizes";
            var across = Layout.DimOrientation(x);
            if (outline == null || !x.ValueMm.HasValue || across == "") return "distances";
            // Uses the outline's width for a horizontal dimension and its height otherwise,
            // divided by the view scale. The scale is floored at 1e-6 so that zero never divides.
            var extent = U.Mm((across == "h" ? outline[2] - outline[0] : outline[3] - outline[1]) / Math.Max(1e-6, scale));
            // With an extent of 200, any value from 190 up counts as overall, and 189 counts as a
            // distance.
            return Math.Abs(x.ValueMm.Value) >= extent * 0.95 ? "overall" : "distances";
        }
    }
}
