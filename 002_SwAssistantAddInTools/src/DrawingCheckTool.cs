/*
 * Runs a fixed, rule-based quality check on the active drawing and returns a structured report.
 * Execute gathers annotations from every sheet through Layout.AllSheets and passes them, with the
 * source model and view-model list, to CheckSheet. CheckSheet inspects the current sheet's format,
 * scales, view outlines and annotations itself, while the feature-coverage, GD&T,
 * manufacturing-requirement, property and release checks use the full annotation list. Every
 * finding goes through SheetCheck.Add as a severity/code/message entry, and the report is clean
 * only when no entry has severity "error". A StepClock marks each phase so the time spent per step
 * can be reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Quality check of the active drawing - the editing loop's verification step.</summary>
    internal sealed class DrawingCheckTool : ReadTool
    {
        /// <summary>
        /// Tool identifier used to call this check; the description below lists the checks
        /// CheckSheet carries out.
        /// </summary>
        public override string Name { get { return "drawing_check"; } }
        public override string Description { get { return "Quality check of the active drawing (no AI, deterministic): missing sheet format/title block, views overlapping each other or leaving the sheet, annotations overlapping or off the sheet, duplicate / imported / impossible dimensions, dangling annotations, views without dimensions, empty title-block properties, model features not defined on the drawing, missing datums / true position / basic dimensions, undefined datum references, drafting rules (dimension lines crossing extension lines, dimensions inside views, overall sizes on details), and for a RELEASE drawing the release gate (no DRAFT/(P) items, general tolerance, material, title block, revision). A drawing is not done until this returns clean = true."; } }

        /// <summary>
        /// The only argument is the optional boolean "release", which forces the release gate even
        /// when the drawing's status properties do not ask for it.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None, new ValueTuple<string, object>("release", S.Bool("Also apply the release gate (automatic when the drawing's Status property is RELEASED)."))); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Execute creates the clock and passes it on, so timing covers both the all-sheet
            // gathering and the per-sheet checks.
            var clock = new StepClock("drawing_check");
            // The set bundles annotations from all sheets with the source model and the list of
            // view models, which CheckSheet needs for its drawing-wide checks.
            var set = Layout.AllSheets(Dwg.Active(ctx));
            clock.Mark("all sheets' annotations");
            var result = CheckSheet(ctx, a, set.Annotations, set.Model, set.ViewModels, clock);
            clock.Done();
            return result;
        }

        /// <summary>
        /// Per-run state: issues must be assigned before Add is called, sheetName before OnSheet,
        /// and props before Prop.
        /// </summary>
        sealed class SheetCheck
        {
            public List<Dictionary<string, object>> issues;
            public string sheetName;
            public CustomPropertyManager props;
            /// <summary>
            /// Each issue is a three-key dictionary, so counting by severity at the end is a plain
            /// string comparison on "severity".
            /// </summary>
            internal void Add(string severity, string code, string what)
            {
                issues.Add(new Dictionary<string, object> { ["severity"] = severity, ["code"] = code, ["what"] = what });
            }

            /// <summary>
            /// Ordinal string comparison against the current sheet's name, used as the filter for
            /// the all-sheet annotation list.
            /// </summary>
            internal bool OnSheet(Layout.Ann ann)
            {
                return ann.Sheet == sheetName;
            }

            internal string Prop(string n)
            {
                string resolved; string value;
                // Reads the resolved (evaluated) value. A missing property or any exception gives
                // an empty string, so callers can test Length or Trim without null checks.
                try { bool wasResolved, linked; props.Get6(n, false, out value, out resolved, out wasResolved, out linked); value = resolved ?? ""; } catch { value = ""; }
                return value;
            }
        }

        // The checks of the current sheet; clock comes from the all-sheets caller.
        internal ToolResult CheckSheet(ToolContext ctx, Args a, List<Layout.Ann> allAnnotations, ModelDoc2 sourceModel, List<string[]> viewModels = null, StepClock clock = null)
        {
            // A direct caller may omit the clock; a fresh one is then created so the Mark calls
            // below always have a target.
            clock = clock ?? new StepClock("drawing_check sheet");
            var check = new SheetCheck();
            var d = Dwg.Active(ctx);
            var doc = (ModelDoc2)d;
            var sheet = (Sheet)d.GetCurrentSheet();
            // Size and outlines are in metres: the 0.008 tolerance below is reported as 8 mm, and
            // U.Mm converts them for messages.
            var size = Layout.SheetSize(d);
            check.issues = new List<Dictionary<string, object>>();
            var format = sheet.GetTemplateName();
            // A blank template name means no sheet format; the orientation check only runs when a
            // format exists.
            if (string.IsNullOrWhiteSpace(format))
                check.Add("error", "no_sheet_format", "The sheet has no sheet format (no border / title block). Use drawing_setup with the company sheet format.");
            else if (SheetFormats.WrongOrientation(format, size[0], size[1]))
                check.Add("error", "sheet_format_orientation", "The sheet format " + System.IO.Path.GetFileName(format) + " is made for the other orientation of this paper - its border and title block run off the sheet. Run drawing_setup without sheet_format: it puts the matching format on.");
            var views = Dwg.Views(d).ToList();
            // An empty drawing is an error only when no source model was supplied either.
            if (views.Count == 0 && sourceModel == null)
                check.Add("error", "no_views", "The drawing has no views.");

            try
            {
                // Elements 2 and 3 are the scale's two sides, checked as a ratio; a zero second
                // side skips the sheet check. Any exception in this block silently skips all scale
                // checks.
                var sp = U.Arr(sheet.GetProperties2());
                if (sp[3] > 0 && !Layout.IsStandard(sp[2] / sp[3]))
                    check.Add("error", "non_standard_scale", string.Format("Sheet scale {0:0.###}:{1:0.###} is not an ISO 5455 scale - use {2} (drawing_setup scale).", sp[2], sp[3], Layout.Text(Layout.Standard(sp[2] / sp[3]))));
                // Only views with their own scale are checked, because views using the sheet scale
                // were already covered above.
                foreach (var v0 in views.Where(v => v.UseSheetScale == 0 && v.ScaleDecimal > 0 && !Layout.IsStandard(v.ScaleDecimal)))
                    check.Add("error", "non_standard_scale", string.Format("View {0} is at a scale that is not an ISO 5455 scale ({1:0.####}) - use {2}.", v0.GetName2(), v0.ScaleDecimal, Layout.Text(Layout.Standard(v0.ScaleDecimal))));
            }
            catch { }
            // Views whose outline cannot be read are dropped here, so they escape the off-sheet
            // and spacing checks and are absent from the "views" list in the result.
            var outlines = views.Select(v => (v, outline: Layout.Outline(v))).Where(t => t.outline != null).ToList();
            // A 1 mm tolerance lets an outline touch the sheet edge without being flagged.
            foreach (var (v, outline) in outlines.Where(o => !Layout.Inside(o.outline, size, 0.001)))
                check.Add("error", "view_off_sheet", string.Format("View {0} extends outside the sheet (outline {1} mm, sheet {2} x {3}).", v.GetName2(), string.Join(", ", Layout.Mm(outline)), U.Mm(size[0]), U.Mm(size[1])));
            // Each unordered pair is tested once: with 4 views that is 6 comparisons, and a pair
            // closer than 8 mm is reported once.
            for (var i = 0; i < outlines.Count; i++)
                for (var j = i + 1; j < outlines.Count; j++)
                    if (Layout.Overlap(outlines[i].outline, outlines[j].outline, 0.008))
                        check.Add("error", "views_too_close", "Views " + outlines[i].v.GetName2() + " and " + outlines[j].v.GetName2() + " overlap or are closer than 8 mm - no room for dimensions.");
            clock.Mark("format, scales, views");

            check.sheetName = sheet != null ? sheet.GetName() : null;
            // The caller's all-sheet list is reused, filtered to this sheet, only when every
            // record carries a sheet name; otherwise the current sheet is read again through
            // Layout.Annotations.
            var ann = (allAnnotations != null && check.sheetName != null && allAnnotations.Count > 0 &&
                       allAnnotations.All(r => r.Sheet != null)
                ? allAnnotations.Where(check.OnSheet).ToList()
                : Layout.Annotations(d));
            clock.Mark("sheet annotations");
            // Flags maps each annotation to a list of flag strings, and the first word of each
            // string is its issue code.
            var flags = Layout.Flags(d, ann);
            clock.Mark("annotation flags");
            // Hidden annotations never produce flag issues.
            foreach (var kv in flags.Where(kv => kv.Value.Count > 0 && !kv.Key.Hidden))
                foreach (var f in kv.Value)
                {
                    var code = f.Split(' ')[0];
                    // Only these two codes are downgraded to warnings; every other flag counts
                    // against clean.
                    var sev = code == "imported_model_dimension" || code == "dimension_inside_view"
                        ? "warning" : "error";
                    check.Add(sev, code, kv.Key.Name + " (" + kv.Key.View + ": " + kv.Key.Text + ") - " + f);
                }
            // Named views with "iso" in the name are skipped, and the inner condition excludes
            // named views as well, so only non-named views can be reported for missing dimensions.
            foreach (var v in views.Where(v => v.Type != (int)swDrawingViewTypes_e.swDrawingNamedView
                || !v.GetName2().ToLowerInvariant().Contains("iso")))
            {
                if (!ann.Any(an => an.View == v.GetName2() && an.Kind == "dimension" && !an.Hidden)
                    && v.Type != (int)swDrawingViewTypes_e.swDrawingNamedView)
                {
                    // Severity depends on view type: a bare detail is an error, a bare section a
                    // warning, and any other view only info.
                    if (v.Type == (int)swDrawingViewTypes_e.swDrawingDetailView)
                        check.Add("error", "detail_without_dimensions", "Detail " + v.GetName2() + " has no dimensions - dimension what it enlarges or delete it.");
                    else if (v.Type == (int)swDrawingViewTypes_e.swDrawingSectionView)
                        check.Add("warning", "view_without_dimensions", "Section " + v.GetName2() + " has no dimensions - dimension what the cut reveals (depths, walls, grooves) or delete it.");
                    else
                        check.Add("info", "view_without_dimensions", "View " + v.GetName2() + " has no dimensions - is it needed?");
                }
            }
            // Drawing-wide checks use the all-sheet list when it was supplied, and otherwise this
            // sheet's annotations.
            var all = allAnnotations ?? ann;
            if (!all.Any(an => an.Kind == "dimension" && !an.Hidden))
                check.Add("error", "no_dimensions", "The drawing has no dimensions.");
            clock.Mark("views without dimensions");
            Dictionary<string, object> definition = null;
            try
            {
                // Cover matches feature dimensions against the annotations; the Status values read
                // afterwards ("missing", "partial", "covered") decide which issue each feature
                // gets.
                var feats = Definition.Features(sourceModel ?? Definition.ModelOf(d));
                Definition.Cover(feats, all);
                foreach (var f in feats.Where(f => f.Status == "missing"))
                    check.Add("info", "model_dimension_not_imported", "Feature " + f.Name + ": construction dimensions are not directly imported; verify its manufacturing requirements instead.");
                foreach (var f in feats.Where(f => f.Status == "partial"))
                    check.Add("warning", "feature_partly_defined", "Feature " + f.Name + " (" + f.Type + "): not shown - " + string.Join(", ", f.Dims.Where(dim => !dim.Covered).Select(dim => string.Format("{0}={1:0.###}", dim.Name, dim.Value))) + " (fine only if defined another way).");
                var g = Definition.GdtState(all);
                // Datum letters are compared case-insensitively, so a reference "a" is satisfied
                // by a datum symbol "A".
                foreach (var def in g.ReferencedDatums.Where(d0 => !g.Datums.Contains(d0, StringComparer.OrdinalIgnoreCase)))
                    check.Add("error", "undefined_datum", "Datum " + def + " is referenced in a feature control frame but no datum feature symbol " + def + " is on the drawing.");
                if (g.FramesWithoutDatums > 0)
                    check.Add("warning", "frame_without_datums", string.Format("{0} orientation/location frame(s) have no datum reference.", g.FramesWithoutDatums));
                // A frame with a blank characteristic symbol controls nothing.
                foreach (var a0 in ann.Where(an => an.Kind == "gtol" && !an.Hidden))
                {
                    try
                    {
                        var gt = a0.A.GetSpecificAnnotation() as Gtol;
                        if (gt != null && SpecTolerances.BlankSymbol(gt))
                            check.Add("error", "frame_symbol_blank", a0.Name + " (" + a0.View + "): the feature control frame shows no characteristic symbol - set it (parallelism, position, ...) or delete the frame.");
                    }
                    catch { }
                }
                // The definition summary stays null if the block below catches a ToolException;
                // other exception types are not caught here and leave CheckSheet.
                definition = new Dictionary<string, object> { ["features"] = feats.Count, ["features_covered"] = feats.Count(f0 => f0.Status == "covered"), ["datums"] = g.Datums, ["frames"] = g.Frames, ["true_position_frames"] = g.PositionFrames, ["basic_dimensions"] = g.BasicDimensions };
            }
            catch (ToolException ex) { check.Add("error", "definition_unavailable", ex.Message); }
            clock.Mark("feature definition");
            try
            {
                // A failed refresh is ignored so that the requirement check still runs; each
                // failure string it returns becomes its own error.
                try { if (ManufacturingRequirements.RefreshAppMade((ModelDoc2)d, all, ctx.App, sourceModel, viewModels)) check.Add("info", "manufacturing_requirements_refreshed", "SydaVik's proposed requirements were updated to the current annotations."); } catch { }
                foreach (var failure in ManufacturingRequirements.Check((ModelDoc2)d, all, ctx.App, sourceModel, viewModels))
                    check.Add("error", "manufacturing_requirement_unverified", failure);
            }
            catch (Exception ex)
            {
                // Any exception from the requirement check becomes a single error, which keeps
                // clean false.
                check.Add("error", "manufacturing_verification_failed", ex.Message);
            }
            clock.Mark("requirements");

            var empty = new List<string>();
            // Blank custom properties are gathered from the drawing and from the model of the
            // first view, recorded as "drawing:Name" or "model:Name".
            foreach (var (where, m) in new[] { ("drawing", (ModelDoc2)d), ("model", views.FirstOrDefault()?.ReferencedDocument) })
            {
                if (m == null) continue;
                var cpm = ((ModelDoc2)m).Extension[""];
                // A document whose property names are not an object array contributes nothing.
                if (!(cpm.GetNames() is object[] names)) continue;
                foreach (var n in names.OfType<string>())
                {
                    cpm.Get6(n, false, out _, out string val, out _, out _);
                    if (string.IsNullOrWhiteSpace(val)) empty.Add(where + ":" + n);
                }
            }
            if (empty.Count > 0)
                check.Add("warning", "empty_properties", "Empty custom properties (title block fields may show blank): " + string.Join(", ", empty.Take(30)));
            try
            {
                // Title-block overflow problems are warnings, and a failure while measuring them
                // is ignored.
                foreach (var overflow in TitleBlock.Overflows(d))
                    check.Add("warning", "title_block_text_overflow", overflow);
            }
            catch { }
            foreach (var v in views.Where(v => v.Type == (int)swDrawingViewTypes_e.swDrawingDetailView))
            {
                var os = Layout.Outline(v);
                if (os == null) continue;
                // Span is the larger outline side divided by the view scale, in mm. Example: a
                // 0.04 m wide outline at scale 2 gives 20 mm, so a 25 mm dimension exceeds 21 mm
                // (5% margin) and is flagged.
                var span = U.Mm(Math.Max(os[2] - os[0], os[3] - os[1]) / Math.Max(1e-6, v.ScaleDecimal));
                // Angular dimensions and dimensions without a millimetre value are not compared
                // with the span.
                foreach (var an in ann.Where(an => an.View == v.GetName2() && an.Kind == "dimension" && !an.Hidden && an.ValueMm.HasValue && an.DimType != "angular"))
                    if (an.ValueMm.Value > span * 1.05)
                        check.Add("error", "detail_overall_dimension", string.Format("{0} ({1}: {2}) measures {3:0.##} mm but the detail shows only {4:0.#} mm - put it on the parent view; a detail carries only its feature.", an.Name, v.GetName2(), an.Text, an.ValueMm, span));
            }
            // Prop reads from this manager, so it has to be set before the release-gate tests.
            check.props = doc.Extension[""];
            // The gate opens on the argument, on a Status starting with "RELEASE" (so "RELEASED"
            // counts), or on RAVE_STATUS equal to "RELEASE".
            var releaseGate = a.Bool("release", false) || check.Prop("Status").Trim().StartsWith("RELEASE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(check.Prop("RAVE_STATUS"), "RELEASE", StringComparison.OrdinalIgnoreCase);
            if (releaseGate)
            {
                if (check.Prop("RAVE_DRAFT").Length > 0 || all.Any(an => an.Kind == "note" && (an.Text ?? "").Contains("DRAFT - NOT FOR MANUFACTURE")))
                    check.Add("error", "release_draft_markings", "DRAFT markings are still on the drawing: approve the open items, update the values, then drawing_mark_draft action=release.");
                if (all.Any(an => an.Kind == "note" && (an.Text ?? "").Contains("(P)")))
                    check.Add("error", "release_proposed_values", "Proposed (P) values remain - they need approval before release.");
                // Case-insensitive substring search over note texts from all sheets; a single
                // matching word is enough.
                bool hasNoteWith(params string[] words)
                {
                    return all.Any(an => an.Kind == "note" && words.Any(w => (an.Text ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                if (!hasNoteWith("2768", "8062", "GENERAL TOLERANC"))
                    check.Add("error", "release_no_general_tolerance", "No general tolerance note (ISO 2768-1/-2 or ISO 8062-3 by process, per the company conventions).");
                // Material comes from the first non-blank custom property of the first view's
                // model whose name contains "material"; with no referenced model it is empty and
                // only a note can satisfy the check.
                string matSource = views.FirstOrDefault()?.ReferencedDocument is ModelDoc2 m0
                    ? (m0.Extension[""].GetNames() as object[] ?? Array.Empty<object>()).OfType<string>()
                        .Where(n => n.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(n => { m0.Extension[""].Get6(n, false, out _, out string val, out _, out _); return val; })
                        .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "" : "";
                if (matSource.Length == 0 && !hasNoteWith("MATERIAL"))
                    check.Add("error", "release_no_material", "No material: set the model's material property (title block) or a material note.");
                if (empty.Count > 0)
                    check.Add("error", "release_empty_title_block", "Title-block properties are empty: " + string.Join(", ", empty.Take(30)));
                // Either property name or a revision table is enough to pass.
                if (check.Prop("Revision").Length == 0 && check.Prop("Rev").Length == 0 && Dwg.RevisionTable(d) == null)
                    check.Add("error", "release_no_revision", "No revision: set the Revision property or add a revision table (drawing_revise).");
            }
            clock.Mark("properties, details, release gate");
            // Clean is derived from the full issue list, before the 120-entry cap below.
            int errors = check.issues.Count(i => (string)i["severity"] == "error");
            // The errors and warnings counts cover all issues even when the issues list is
            // truncated; dimension_count covers only visible dimensions on the current sheet.
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["clean"] = errors == 0,
                ["errors"] = errors,
                ["warnings"] = check.issues.Count(i => (string)i["severity"] == "warning"),
                ["sheet_format"] = format,
                ["sheet_mm"] = new[] { U.Mm(size[0]), U.Mm(size[1]) },
                ["views"] = outlines.Select(o => { var b = Layout.Mm(o.outline); return (object)new { name = o.v.GetName2(), outline_mm = b, scale = U.R(o.v.ScaleDecimal, 4) }; }).ToList(),
                ["dimension_count"] = ann.Count(x0 => x0.Kind == "dimension" && !x0.Hidden),
                ["definition"] = definition,
                ["issues"] = check.issues.Take(120).ToList(),
            });
        }
    }
}
