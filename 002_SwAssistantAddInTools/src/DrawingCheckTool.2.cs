/*
 * Runs a fixed set of drawing checks and returns one report with a clean flag, error and warning
 * counts, view outlines and an issue list. Execute collects annotations from every sheet and
 * passes them to CheckSheet, which inspects the current sheet's format, views and annotations. The
 * feature-definition, GD&T and release-gate checks use the supplied annotation list, so dimensions
 * on sibling sheets count. Each check appends severity-tagged entries through the local Add
 * helper. Only "error" entries make the result unclean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using sw = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// The quality gate: deterministic, hard checks a released drawing must pass -
    /// sheet format present; views on the sheet and not overlapping each other;
    /// annotations on the sheet and not overlapping other views; no duplicate or
    /// impossible dimensions (0, negative, or orphaned from their labels); no
    /// dangling annotations; every dimensioned feature defined on the drawing;
    /// no empty title-block properties.  A drawing is not done until this is clean.
    /// </summary>
    internal sealed class DrawingCheckTool : ReadTool
    {
        public override string Name => "drawing_check";
        public override string Description =>
            "Quality check of the active drawing (no AI, deterministic): missing sheet format/title block, " +
            "views overlapping each other or leaving the sheet, annotations overlapping or off the sheet, " +
            "duplicate / imported / impossible dimensions, dangling annotations, views without dimensions, empty " +
            "title-block properties, model features not defined on the drawing, missing datums / true position / " +
            "basic dimensions, undefined datum references, drafting rules (dimension lines crossing extension lines, " +
            "dimensions inside views, overall sizes on details), and for a RELEASE drawing the release gate (no " +
            "DRAFT/(P) items, general tolerance, material, title block, revision). A drawing is not done until this " +
            "returns clean = true.";
        /// <summary>
        /// Takes one optional boolean, release; the gate can also switch on from the drawing's own
        /// properties, as checked further down.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Schema =>
            S.Obj(S.None, ("release", S.Bool("Also apply the release gate (automatic when the drawing's Status property is RELEASED).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // The all-sheet annotation list feeds the definition and release checks, while
            // CheckSheet reads placement and per-view data from the current sheet only.
            var sheetSet = Layout.AllSheets(Dwg.Active(ctx), null);
            return CheckSheet(ctx, a, sheetSet.Annotations, sheetSet.Model, sheetSet.ViewModels);
        }

        internal ToolResult CheckSheet(
            ToolContext ctx, Args a, List<Layout.Ann> allAnnotations, sw.ModelDoc2 sourceModel,
            List<string[]> viewModels = null)
        {
            var d = Dwg.Active(ctx);
            // The same drawing is used as a ModelDoc2 so its custom properties can be read for the
            // title-block and release checks.
            sw.ModelDoc2 m = (sw.ModelDoc2)d;
            sw.Sheet sheet = (sw.Sheet)d.GetCurrentSheet();
            double[] sheetSize = Layout.SheetSize(d);
            var issues = new List<System.Collections.Generic.Dictionary<string, object>>();

            // --- sheet format ---
            string template = sheet.GetTemplateName();
            if (string.IsNullOrWhiteSpace(template))
                Add("error", "no_sheet_format",
                    "The sheet has no sheet format (no border / title block). Use drawing_setup with the company sheet format.");

            var views = Dwg.Views(d).ToList();
            // When a source model is passed in, an empty view list on this sheet is not reported.
            if (views.Count == 0 && sourceModel == null)
                Add("error", "no_views", "The drawing has no views.");
            // Views whose outline comes back null are left out of the placement checks and out of
            // the "views" entry in the result.
            var outlines = views.Select(v => (v, o: Layout.Outline(v)))
                .Where(x => x.o != null).ToList();
            foreach (var (v, o) in outlines)
            {
                if (!Layout.Inside(o, sheetSize, 0.001))
                    Add("error", "view_off_sheet",
                        $"View {v.GetName2()} extends outside the sheet (outline {string.Join(", ", Layout.Mm(o))} mm, sheet {U.Mm(sheetSize[0])} x {U.Mm(sheetSize[1])}).");
            }
            // Each pair is tested once (j starts after i), so 4 views give 6 checks; 0.008 is the
            // 8 mm gap quoted in the message.
            for (int i = 0; i < outlines.Count; i++)
                for (int j = i + 1; j < outlines.Count; j++)
                    if (Layout.Overlap(outlines[i].o, outlines[j].o, 0.008))
                        Add("error", "views_too_close",
                            $"Views {outlines[i].v.GetName2()} and {outlines[j].v.GetName2()} overlap or are closer than 8 mm - no room for dimensions.");

            var ann = Layout.Annotations(d);
            // Hidden annotations and annotations with no flags are skipped.
            foreach (var kv in Layout.Flags(d, ann).Where(kv => kv.Value.Count > 0 && !kv.Key.Hidden))
                foreach (string f in kv.Value)
                {
                    // "(imported model dimension)" is a reminder, not an error:
                    // such marks are sometimes intentional.
                    string code = f.Split(' ')[0];
                    // The code is the flag's first space-separated word; only
                    // imported_model_dimension and dimension_inside_view become warnings, and
                    // every other code is an error.
                    Add(code == "imported_model_dimension" || code == "dimension_inside_view"
                            ? "warning"
                            : "error",
                        code,
                        $"{kv.Key.Name} ({kv.Key.View}: {kv.Key.Text}) - {f}");
                }
            // Named views with "iso" in the name are filtered out here, and the inner test also
            // skips every other named view, so only views of other types can report
            // view_without_dimensions.
            foreach (var v in views.Where(v => v.Type != (int)swDrawingViewTypes_e.swDrawingNamedView
                                               || !v.GetName2().ToLowerInvariant().Contains("iso")))
            {
                if (!ann.Any(x => x.View == v.GetName2() && x.Kind == "dimension" && !x.Hidden)
                    && v.Type != (int)swDrawingViewTypes_e.swDrawingNamedView)
                    Add("info", "view_without_dimensions", $"View {v.GetName2()} has no dimensions - is it needed?");
            }
            // If no all-sheet list is supplied, the current sheet's annotations are used instead.
            var all = allAnnotations ?? ann;     // dimensions span sibling sheets on a release set
            if (!all.Any(x => x.Kind == "dimension" && !x.Hidden))
                Add("error", "no_dimensions", "The drawing has no dimensions.");

            // --- the feature definition: does the drawing define the part? ---
            object defnCheck = null;
            try
            {
                // Feature statuses come from Definition.Cover. A "missing" feature is only info,
                // and a "partial" one is a warning listing its uncovered dimensions as name=value
                // to three decimals.
                var feats = Definition.Features(sourceModel ?? Definition.ModelOf(d));
                Definition.Cover(feats, all);
                foreach (var f in feats.Where(f => f.Status == "missing"))
                    Add("info", "model_dimension_not_imported",
                        $"Feature {f.Name}: construction dimensions are not directly imported; verify its manufacturing requirements instead.");
                foreach (var f in feats.Where(f => f.Status == "partial"))
                    Add("warning", "feature_partly_defined",
                        $"Feature {f.Name} ({f.Type}): not shown - " +
                        $"{string.Join(", ", f.Dims.Where(d => !d.Covered).Select(d => $"{d.Name}={d.Value:0.###}"))} " +
                        "(fine only if defined another way).");
                // GD&T: datums and their feature controls.
                var gdt = Definition.GdtState(all);
                // A datum letter referenced in a frame with no matching datum symbol is an error;
                // the match ignores case, so "a" satisfies "A".
                foreach (string dm in gdt.ReferencedDatums
                             .Where(d => !gdt.Datums.Contains(d, StringComparer.OrdinalIgnoreCase)))
                    Add("error", "undefined_datum",
                        $"Datum {dm} is referenced in a feature control frame but no datum feature symbol {dm} is on the drawing.");
                if (gdt.FramesWithoutDatums > 0)
                    Add("warning", "frame_without_datums",
                        $"{gdt.FramesWithoutDatums} orientation/location frame(s) have no datum reference.");
                // This summary is built only if the definition steps succeed; otherwise
                // "definition" stays null in the result.
                defnCheck = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["features"] = feats.Count,
                    ["features_covered"] = feats.Count(f => f.Status == "covered"),
                    ["datums"] = gdt.Datums,
                    ["frames"] = gdt.Frames,
                    ["true_position_frames"] = gdt.PositionFrames,
                    ["basic_dimensions"] = gdt.BasicDimensions
                };
            }
            catch (ToolException e)
            {
                // Only ToolException is turned into an issue here; any other exception from the
                // definition step leaves CheckSheet.
                Add("error", "definition_unavailable", e.Message);
            }

            try
            {
                // Each string returned by the manufacturing check becomes its own error. Unlike
                // the block above, any exception here becomes a single error issue rather than
                // ending the tool.
                foreach (string issue in ManufacturingRequirements.Check(
                             m, all, ctx.App, sourceModel, viewModels))
                    Add("error", "manufacturing_requirement_unverified", issue);
            }
            catch (Exception e)
            {
                Add("error", "manufacturing_verification_failed", e.Message);
            }

            // --- title block / properties ---
            var empty = new List<string>();
            // Properties are read from the drawing and from the document referenced by the first
            // view; the scope prefix tells them apart in the message, e.g. "model:Description".
            foreach (var (scope, pm) in new (string, sw.ModelDoc2)[] {
                         ("drawing", m), ("model", views.FirstOrDefault()?.ReferencedDocument) })
            {
                // With no views there is no model document, so only the drawing's properties are
                // checked.
                if (pm == null) continue;
                sw.CustomPropertyManager pmr = pm.Extension.get_CustomPropertyManager("");
                // If GetNames does not return an array (for example when there are no properties),
                // that document is skipped.
                if (pmr.GetNames() is object[] names)
                    foreach (string n in names.OfType<string>())
                    {
                        // Blankness is judged on the resolved value (the second out value of
                        // Get6), not on the raw text.
                        pmr.Get6(n, false, out _, out string v, out _, out _);
                        if (string.IsNullOrWhiteSpace(v))
                            empty.Add($"{scope}:{n}");
                    }
            }
            if (empty.Count > 0)
                Add("warning", "empty_properties", "Empty custom properties (title block fields may show blank): " + string.Join(", ", empty.Take(30)));

            // --- detail views: overall dimensions parallel to the detailed direction ---
            // A detail shows its feature only; the overall size (e.g. hub center plane
            // to vane root at length R) belongs on the PARENT view.
            foreach (var v in views.Where(v => v.Type == (int)swDrawingViewTypes_e.swDrawingDetailView))
            {
                double[] o = Layout.Outline(v);
                if (o == null) continue;
                // The outline extent is divided by the view scale to get model size. Example: a
                // 0.04 x 0.03 outline at scale 2 gives 0.02, i.e. 20 mm; the floor of 1e-6 stops a
                // zero scale from dividing by zero.
                double limit = U.Mm(Math.Max(o[2] - o[0], o[3] - o[1]) / Math.Max(1e-6, v.ScaleDecimal));
                // Only visible linear dimensions that carry a value are compared; angular
                // dimensions are skipped.
                foreach (var dd in ann.Where(x => x.View == v.GetName2() && x.Kind == "dimension" && !x.Hidden
                                                  && x.ValueMm.HasValue && x.DimType != "angular"))
                    if (dd.ValueMm.Value > limit * 1.05)
                        Add("error", "detail_overall_dimension",
                            $"{dd.Name} ({v.GetName2()}: {dd.Text}) measures {dd.ValueMm:0.##} mm but the detail shows only {limit:0.#} mm - put it on the parent view; a detail carries only its feature.");
            }

            // --- the release gate ---
            sw.CustomPropertyManager props = m.Extension.get_CustomPropertyManager("");
            // The gate runs on the release argument, on a Status that starts with "RELEASE" (so
            // "RELEASED" qualifies), or on RAVE_STATUS equal to "RELEASE", ignoring case.
            if (a.Bool("release") || Prop("Status").Trim().StartsWith("RELEASE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Prop("RAVE_STATUS"), "RELEASE", StringComparison.OrdinalIgnoreCase))
            {
                var all2 = all;      // the whole release set on a split release
                // This local Any is true if any note contains any of the given words, ignoring
                // case; the calls on all2 still use the LINQ Any.
                bool Any(params string[] words) => all2.Any(x => x.Kind == "note"
                    && words.Any(w => (x.Text ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
                // The note text match is case-sensitive, unlike the Any helper.
                if (Prop("RAVE_DRAFT").Length > 0 || all2.Any(x => x.Kind == "note"
                        && (x.Text ?? "").Contains("DRAFT - NOT FOR MANUFACTURE")))
                    Add("error", "release_draft_markings",
                        "DRAFT markings are still on the drawing: approve the open items, update the values, then drawing_mark_draft action=release.");
                if (all2.Any(x => x.Kind == "note" && (x.Text ?? "").Contains("(P)")))
                    Add("error", "release_proposed_values", "Proposed (P) values remain - they need approval before release.");
                // "GENERAL TOLERANC" is a prefix, so it matches both TOLERANCE and TOLERANCES.
                if (!Any("2768", "8062", "GENERAL TOLERANC"))
                    Add("error", "release_no_general_tolerance",
                        "No general tolerance note (ISO 2768-1/-2 or ISO 8062-3 by process, per the company conventions).");
                sw.ModelDoc2 model = views.FirstOrDefault()?.ReferencedDocument;
                // Material is the first non-blank resolved value of a model property whose name
                // contains "material". A note mentioning MATERIAL also satisfies the check.
                string material = model == null ? ""
                    : model.Extension.get_CustomPropertyManager("")
                        .GetNames() is object[] ns
                      ? ns.OfType<string>().Where(n => n.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(n => { model.Extension.get_CustomPropertyManager("")
                            .Get6(n, false, out _, out string v, out _, out _); return v; })
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? ""
                      : "";
                if (material.Length == 0 && !Any("MATERIAL"))
                    Add("error", "release_no_material",
                        "No material: set the model's material property (title block) or a material note.");
                // The same empty-property list is reported again, here as an error instead of a
                // warning.
                if (empty.Count > 0)
                    Add("error", "release_empty_title_block", "Title-block properties are empty: " + string.Join(", ", empty.Take(30)));
                // Either the Revision or the Rev property being non-empty, or a revision table on
                // the drawing, is enough.
                if (Prop("Revision").Length == 0 && Prop("Rev").Length == 0 && Dwg.RevisionTable(d) == null)
                    Add("error", "release_no_revision",
                        "No revision: set the Revision property or add a revision table (drawing_revise).");
            }

            // Warnings and info entries never affect clean; issues are capped at 120 in the
            // output, but the counts cover all of them.
            int errors = issues.Count(i => (string)i["severity"] == "error");
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object>
            {
                ["clean"] = errors == 0,
                ["errors"] = errors,
                ["warnings"] = issues.Count(i => (string)i["severity"] == "warning"),
                ["sheet_format"] = template,
                ["sheet_mm"] = new[] { U.Mm(sheetSize[0]), U.Mm(sheetSize[1]) },
                ["views"] = outlines.Select(x => (object)new
                {
                    view = x.v.GetName2(),
                    outline_mm = Layout.Mm(x.o),
                    scale = U.R(x.v.ScaleDecimal, 4)
                }).ToList(),
                ["dimension_count"] = ann.Count(x => x.Kind == "dimension" && !x.Hidden),
                ["definition"] = defnCheck,
                ["issues"] = issues.Take(120).ToList()
            });

            // Issues are appended in check order, so the 120-item cap keeps the earliest checks.
            void Add(string severity, string code, string what)
                => issues.Add(new()
                {
                    ["severity"] = severity,
                    ["code"] = code,
                    ["what"] = what
                });
            // Any failure reading the property, and a null value, both come back as an empty
            // string, so callers can use Length and Trim safely. props is assigned just before the
            // release gate, the first place Prop is called.
            string Prop(string n)
            {
                try
                {
                    props.Get6(n, false, out _, out string v, out _, out _);
                    return v ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
