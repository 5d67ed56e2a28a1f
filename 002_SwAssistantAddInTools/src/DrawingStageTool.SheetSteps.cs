/*
 * Runs the per-sheet steps of a drawing stage on the open drawing `drw`. Each step records what it
 * changed in `steps` and what went wrong in `problems` or `failures`, and several hand their work
 * to other registered tools through `CallTool` or `call`. DetailSmallSizes finds linear dimensions
 * too small on paper, groups them, opens a detail view per group and re-creates the dimensions
 * there, deleting an original only when its copy reads the same value. Other steps merge repeated
 * sizes, mark table positions theoretically exact, correct view scale labels, set the sheet scale
 * from the main view and arrange dimensions. GateOn runs the drawing check and turns its issues
 * into failures, each code and text pair kept once.
 */
using System;
using System.Collections;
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
            /// Runs on every sheet through `EachSheet`; any exception outside the per-dimension
            /// handling ends that sheet's pass and is logged as a problem.
            /// </summary>
            internal void DetailSmallSizes()
            {
                EachSheet(sheetName =>
                {
                    try
                    {
                        // Annotations are read once per sheet, before any detail view exists, so
                        // dimensions added into new details are never picked up again by this
                        // loop.
                        List<Layout.Ann> anns = Layout.Annotations(drw, false);
                        // Only part views that are not themselves details are scanned, so no
                        // detail of a detail is made; ToList fixes the set before new views are
                        // created inside the loop.
                        foreach (View v in Dwg.Views(drw)
                            .Where(x => (object)x.ReferencedDocument is PartDoc
                                        && x.Type != (int)swDrawingViewTypes_e.swDrawingDetailView)
                            .ToList())
                        {
                            double scale = v.ScaleDecimal;
                            // Picks visible, non-ordinate linear dimensions over 0.05 mm whose
                            // paper size (value times view scale) is under 2.5 mm, for example 1.2
                            // mm at scale 2 gives 2.4 and qualifies, at scale 2.5 gives 3.0 and
                            // does not; entries whose geometry cannot be read are dropped.
                            List<(Layout.Ann Ann, DimensionLayout.Geo Geo)> small = anns
                                .Where(x => x.View == v.GetName2() && x.Kind == "dimension" && !x.Hidden
                                            && x.ValueMm.HasValue && !Layout.Ordinate(x)
                                            && (x.DimType ?? "").Contains("linear") && x.ValueMm.Value > 0.05
                                            && x.ValueMm.Value * scale < 2.5)
                                .Select(x => (x, DimensionLayout.Read(x)))
                                .Where(q => q.Item2 != null)
                                .ToList();
                            if (small.Count == 0) continue;

                            // One anchor point per dimension: the midpoint between its extension
                            // ends along the measured direction, and the feature coordinate across
                            // it; indices into `pts` and `small` stay aligned.
                            List<double[]> pts = small
                                .Select(q => q.Geo.Horizontal
                                    ? new[] { (q.Geo.A + q.Geo.B) / 2, q.Geo.Feature }
                                    : new[] { q.Geo.Feature, (q.Geo.A + q.Geo.B) / 2 })
                                .ToList();

                            // Clusters returns groups of indices into `pts`, formed with a 0.012
                            // distance in the same sheet units as the points.
                            foreach (List<int> cluster in DrawingRules.Clusters(pts, 0.012))
                            {
                                double cx = cluster.Average(i => pts[i][0]);
                                double cy = cluster.Average(i => pts[i][1]);
                                // Reach is the largest Chebyshev distance from the cluster centre
                                // plus half of each dimension's paper length; a point 0.003 off
                                // centre for a 2 mm size at scale 1 adds 0.001, giving 0.004.
                                double reach = cluster.Max(i =>
                                    Math.Max(Math.Abs(pts[i][0] - cx), Math.Abs(pts[i][1] - cy))
                                    + small[i].Ann.ValueMm.Value / 1000 * scale / 2);
                                // The circle is reach plus 0.003, clamped to 0.004–0.015: reach
                                // 0.004 gives 0.007, reach 0.02 gives 0.015.
                                double radius = Math.Min(0.015, Math.Max(0.004, reach + 0.003));
                                double smallest = cluster.Min(i => small[i].Ann.ValueMm.Value);
                                // The detail scale comes from the view scale and the smallest size
                                // in the cluster; a non-positive result means no usable scale and
                                // the cluster is skipped.
                                double detailScale = DrawingRules.DetailScale(scale, smallest, 5);
                                if (detailScale <= 0) continue;

                                // The circle centre and radius go in millimetres, radius rounded
                                // to 0.1 mm, and the scale is written as a whole number ratio such
                                // as "4:1".
                                Dictionary<string, object> created = CallTool("drawing_view", new Dictionary<string, object>
                                {
                                    ["action"] = "detail",
                                    ["view"] = v.GetName2(),
                                    ["through_sheet_mm"] = new List<object> { U.Mm(cx), U.Mm(cy) },
                                    ["radius_mm"] = Math.Round(U.Mm(radius), 1),
                                    ["scale"] = string.Format("{0:0}:1", detailScale)
                                }, string.Format("detail at {0:0}:1 for {1} size(s) under 2.5 mm on paper in {2} ({3})",
                                    detailScale, cluster.Count, v.GetName2(),
                                    string.Join(", ", cluster.Select(i => string.Format("{0:0.##}", small[i].Ann.ValueMm)))));

                                object createdName;
                                // The new view's name is taken from the tool's "created" entry;
                                // without it the cluster is abandoned.
                                string name = created != null && created.TryGetValue("created", out createdName)
                                    ? Convert.ToString(createdName)
                                    : null;
                                if (name == null) continue;

                                // If the detail cannot be found or has no outline, every dimension
                                // below is skipped, `moved` stays 0 and the view is deleted at the
                                // end.
                                View detail = Dwg.AllViews(drw).FirstOrDefault(x => x.GetName2() == name);
                                double[] outline = detail == null ? null : Layout.Outline(detail);
                                int moved = 0;
                                // Attached edges, faces and vertices are registered against the
                                // part model so the dimension tool can address them by id,
                                // prefixed E, F or V.
                                ModelDoc2 model = v.ReferencedDocument;
                                foreach (int index in cluster)
                                {
                                    Layout.Ann ann = small[index].Ann;
                                    DimensionLayout.Geo geo = small[index].Geo;
                                    try
                                    {
                                        var entityIds = new List<object>();
                                        // A non-array result is treated as no entities.
                                        foreach (object entity in ann.A.GetAttachedEntities3() as object[] ?? new object[0])
                                        {
                                            if (entity is Edge || entity is Face2 || entity is Vertex)
                                                entityIds.Add(runCtx.Entities.Register(model, entity,
                                                    entity is Edge ? "E" : entity is Face2 ? "F" : "V"));
                                        }
                                        if (entityIds.Count == 0 || outline == null) continue;

                                        // Uses the outline as left, bottom, right, top: horizontal
                                        // sizes centred above the top edge, each successful one
                                        // stacking 6 mm higher (moved 2 puts it 18 mm up);
                                        // vertical sizes 6 mm right of the right edge at mid
                                        // height.
                                        Dictionary<string, object> added = CallTool("drawing_add_dimension", new Dictionary<string, object>
                                        {
                                            ["view"] = name,
                                            ["entity_ids"] = entityIds,
                                            ["direction"] = geo.Horizontal ? "horizontal" : "vertical",
                                            ["position_mm"] = new List<object>
                                            {
                                                U.Mm(geo.Horizontal ? (outline[0] + outline[2]) / 2 : outline[2] + 0.006),
                                                U.Mm(geo.Horizontal ? outline[3] + 0.006 + 0.006 * moved : (outline[1] + outline[3]) / 2)
                                            }
                                        }, string.Format("{0} ({1}) {2:0.##} made again in {3}", ann.Name, ann.View, ann.ValueMm, name));

                                        object value;
                                        // The copy counts only if its reported value is within
                                        // 0.01 mm of the original, e.g. 1.505 against 1.50; then
                                        // the original is deleted by its "name@view" reference and
                                        // counted as moved.
                                        if (added != null && added.TryGetValue("value_mm", out value) && value != null
                                            && Math.Abs(Convert.ToDouble(value, CultureInfo.InvariantCulture) - ann.ValueMm.Value) <= 0.01)
                                        {
                                            CallTool("drawing_delete_annotations", new Dictionary<string, object>
                                            {
                                                ["names"] = new List<object> { ann.Name + "@" + ann.View }
                                            }, ann.Name + " (" + ann.View + ") now in " + name);
                                            moved++;
                                        }
                                        else
                                        {
                                            // A copy with a different value is deleted from the
                                            // detail and the original stays in the parent view.
                                            object copy;
                                            if (added != null && added.TryGetValue("dimension", out copy) && copy != null)
                                            {
                                                CallTool("drawing_delete_annotations", new Dictionary<string, object>
                                                {
                                                    ["names"] = new List<object> { Convert.ToString(copy) + "@" + name }
                                                }, "the copy in " + name + " read another value - removed");
                                            }
                                        }
                                    }
                                    catch { }
                                }
                                // A detail in which no size survived is deleted, so no empty
                                // detail circle is left on the sheet.
                                if (moved == 0)
                                {
                                    CallTool("drawing_view", new Dictionary<string, object>
                                    {
                                        ["action"] = "delete",
                                        ["view"] = name
                                    }, name + " removed: none of the sizes could be made in it");
                                }
                            }
                        }
                    }
                    catch (Exception ex) { problems.Add("small sizes to details: " + ex.Message); }
                });
            }

            /// <summary>
            /// Merges repeated radii across the drawing and logs the merged names under this
            /// sheet's name.
            /// </summary>
            internal void MergeRepeatedRadiiOn(string sheetName)
            {
                List<string> merged = DimensionLayout.MergeRepeatedRadii(drw);
                if (merged.Count > 0) steps.Add("repeated radii merged (" + sheetName + "): " + string.Join(", ", merged));
            }

            /// <summary>
            /// True when KindOf(a) is in featureKinds and InDerivedView(a) is false.
            /// IsSectionItem and IsSectionCheck are true when InDerivedView(a) is true.
            /// </summary>
            internal bool IsFeatureItem(Args a)
            {
                return featureKinds.Contains(KindOf(a)) && !InDerivedView(a);
            }

            /// <summary>
            /// Same test as IsFeatureItem, so item and check agree for every argument set.
            /// </summary>
            internal bool IsFeatureCheck(Args a)
            {
                return featureKinds.Contains(KindOf(a)) && !InDerivedView(a);
            }

            /// <summary>
            /// Calls the arrange tool with no arguments; the sheet name only appears in the message
            /// when the drawing has more than one sheet.
            /// </summary>
            internal void ArrangeFeaturesOn(string sheetName)
            {
                call("drawing_arrange", new Dictionary<string, object>(),
                    sheets.Length > 1 ? "dimension arrangement (" + sheetName + ")" : "dimension arrangement");
            }

            /// <summary>
            /// The complement of IsFeatureItem within featureKinds: the same kinds, but only in
            /// derived views, so each such item falls into exactly one group.
            /// </summary>
            internal bool IsSectionItem(Args a)
            {
                return featureKinds.Contains(KindOf(a)) && InDerivedView(a);
            }

            /// <summary>
            /// Same test as IsSectionItem.
            /// </summary>
            internal bool IsSectionCheck(Args a)
            {
                return featureKinds.Contains(KindOf(a)) && InDerivedView(a);
            }

            /// <summary>
            /// Same call as ArrangeFeaturesOn; only the stage that invokes it differs.
            /// </summary>
            internal void ArrangeSectionsOn(string sheetName)
            {
                call("drawing_arrange", new Dictionary<string, object>(),
                    sheets.Length > 1 ? "dimension arrangement (" + sheetName + ")" : "dimension arrangement");
            }

            /// <summary>
            /// Acts only when a visible geometric tolerance with a position characteristic exists;
            /// each hole chart is then retitled unless its title already says "THEORETICALLY
            /// EXACT".
            /// </summary>
            internal void HoleTableTitleOn(string sheetName)
            {
                try
                {
                    List<Layout.Ann> anns = Layout.Annotations(drw, false);
                    bool hasPosition = anns.Any(x =>
                    {
                        if (x.Kind != "gtol" || x.Hidden) return false;
                        Gtol gtol = x.A.GetSpecificAnnotation() as Gtol;
                        return gtol != null && SpecTolerances.Characteristic(gtol) == "position";
                    });
                    if (!hasPosition) return;

                    foreach (Layout.Ann holeTable in anns.Where(x =>
                    {
                        if (x.Kind != "tableannotation") return false;
                        TableAnnotation t = x.A.GetSpecificAnnotation() as TableAnnotation;
                        return t != null && t.Type == (int)swTableAnnotationType_e.swTableAnnotation_HoleChart;
                    }))
                    {
                        // The filter above has already shown this annotation is a hole chart
                        // table.
                        TableAnnotation table = (TableAnnotation)holeTable.A.GetSpecificAnnotation();
                        // A hidden title counts as empty, so a hidden "HOLE TABLE" becomes "HOLES
                        // - THEORETICALLY EXACT (TED)" and is made visible.
                        string title = table.TitleVisible ? table.Title ?? "" : "";
                        if (title.IndexOf("THEORETICALLY EXACT", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            table.TitleVisible = true;
                            table.Title = (title.Trim().Length > 0 ? title.Trim() : "HOLES") + " - THEORETICALLY EXACT (TED)";
                            steps.Add("hole table locations stated exact in its title (" + sheetName + ")");
                        }
                    }
                }
                catch (Exception ex) { problems.Add("table locations note: " + ex.Message); }
            }

            /// <summary>
            /// Has no try block, so a failing table call propagates to the caller; the phrase check
            /// makes repeat runs leave the cell unchanged.
            /// </summary>
            internal void ProfileTableTitleOn(string sheetName)
            {
                foreach (Layout.Ann general in Layout.Annotations(drw, false).Where(x =>
                {
                    if (x.Kind != "tableannotation") return false;
                    TableAnnotation t = x.A.GetSpecificAnnotation() as TableAnnotation;
                    return t != null && t.Type == (int)swTableAnnotationType_e.swTableAnnotation_General;
                }))
                {
                    TableAnnotation table = (TableAnnotation)general.A.GetSpecificAnnotation();
                    // The heading is read from the top-left cell; only tables whose heading starts
                    // with "CENTRE POSITIONS FROM" are changed.
                    string heading = table[0, 0] ?? "";
                    if (heading.StartsWith("CENTRE POSITIONS FROM", StringComparison.OrdinalIgnoreCase)
                        && heading.IndexOf("THEORETICALLY EXACT", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        table[0, 0] = heading.Trim() + " - THEORETICALLY EXACT (TED)";
                        steps.Add("positions table stated exact in its title (" + sheetName + ")");
                    }
                }
            }

            /// <summary>
            /// Runs three merges first, then corrects scale labels, so the labels are read after
            /// those changes.
            /// </summary>
            internal void MergeSizesAndLabelsOn(string sheetName)
            {
                List<string> merged = DimensionLayout.MergeRepeatedRadii(drw);
                if (merged.Count > 0) steps.Add("repeated radii merged (" + sheetName + "): " + string.Join(", ", merged));
                List<string> frames = DimensionLayout.MergeDuplicateFrames(drw);
                if (frames.Count > 0) steps.Add("identical frames grouped (" + sheetName + "): " + string.Join("; ", frames));
                List<string> rounded = DimensionLayout.RoundToNominal(drw);
                if (rounded.Count > 0) steps.Add(string.Format("{0} value(s) shown as their nominal ({1})", rounded.Count, sheetName));

                foreach (View v in Dwg.Views(drw))
                {
                    // Annotations are re-read for each view, so each pass sees the drawing as
                    // already changed.
                    foreach (Layout.Ann label in Layout.Annotations(drw, false)
                        .Where(x => x.View == v.GetName2() && x.Kind == "note" && (x.Text ?? "").Contains(" - SCALE ")))
                    {
                        try
                        {
                            Note note = label.A.GetSpecificAnnotation() as Note;
                            if (note == null) continue;
                            string text = note.GetText() ?? "";
                            // The standard form of the view's own scale replaces whatever ratio
                            // the label showed.
                            string scaleText = "SCALE " + Layout.Text(Layout.Standard(v.ScaleDecimal));
                            // Any "SCALE a:b" ratio, decimals allowed, is rewritten; a label
                            // "DETAIL A - SCALE 2:1" on a view now at 4:1 gets that view's ratio.
                            string updated = Regex.Replace(text, @"SCALE \d+(?:\.\d+)?\s*:\s*\d+(?:\.\d+)?", scaleText);
                            double sheetScale = 0;
                            try
                            {
                                // Sheet.GetProperties2 holds the sheet scale numerator and
                                // denominator at indexes 2 and 3; on any error the sheet scale
                                // stays 0 and no suffix is removed.
                                double[] props = U.Arr(((Sheet)drw.GetCurrentSheet()).GetProperties2());
                                if (props != null && props.Length > 3 && props[3] > 0) sheetScale = props[2] / props[3];
                            }
                            catch { }
                            // When the view scale matches the sheet scale, the whole separator and
                            // ratio are removed, hyphen, en or em dash alike, so "SECTION A-A -
                            // SCALE 1:2" becomes "SECTION A-A".
                            if (sheetScale > 0 && Math.Abs(v.ScaleDecimal - sheetScale) < 1e-6)
                                updated = Regex.Replace(updated, @"\s*[-–—]\s*SCALE \d+(?:\.\d+)?\s*:\s*\d+(?:\.\d+)?", "");
                            // The note is written only when the text actually changed.
                            if (updated != text)
                            {
                                note.SetText(updated);
                                steps.Add("label of " + v.GetName2() + " now reads " + scaleText);
                            }
                        }
                        catch { }
                    }
                }
            }

            internal void ArrangeLayoutOn(string sheetName)
            {
                call("drawing_arrange", new Dictionary<string, object>(),
                    sheets.Length > 1 ? "dimension arrangement (" + sheetName + ")" : "dimension arrangement");
            }

            /// <summary>
            /// The main view is the first non-derived, non-projected view where one of xf[2],
            /// xf[5], xf[8] has magnitude 1 within 0.001, so it looks straight along a model axis.
            /// </summary>
            internal void SheetScaleFromMainViewOn(string sheetName)
            {
                try
                {
                    View main = Dwg.Views(drw).FirstOrDefault(v =>
                    {
                        if (Dwg.IsDerivedResult(v) || v.Type == (int)swDrawingViewTypes_e.swDrawingProjectedView) return false;
                        double[] xf = U.Arr(v.ModelToViewTransform.ArrayData);
                        return xf != null && new[] { xf[2], xf[5], xf[8] }.Any(z => Math.Abs(Math.Abs(z) - 1) < 0.001);
                    });
                    // Nothing is done when no such view exists or it already follows the sheet
                    // scale.
                    if (main == null || main.UseSheetScale != 0) return;

                    Sheet sheet = (Sheet)drw.GetCurrentSheet();
                    double[] props = U.Arr(sheet.GetProperties2());
                    double[] scale = Layout.Standard(main.ScaleDecimal);
                    // If the sheet already has the main view's standardised scale, only the view
                    // is linked to it.
                    if (Math.Abs(props[2] / props[3] - scale[0] / scale[1]) < 1e-9)
                    {
                        main.UseSheetScale = 1;
                        return;
                    }
                    // Rewrites the sheet with its paper size, template, projection angle, width
                    // and height kept and the main view's scale, then links the view so both stay
                    // equal.
                    sheet.SetProperties2((int)props[0], (int)props[1], scale[0], scale[1], props[4] != 0, props[5], props[6], true);
                    main.UseSheetScale = 1;
                    steps.Add(sheetName + ": sheet scale " + Layout.Text(scale) + " (its main view's own scale)");
                }
                catch (Exception ex) { problems.Add(sheetName + ": sheet scale: " + ex.Message); }
            }

            /// <summary>
            /// Case-insensitive; any name other than mainSheet counts as another sheet.
            /// </summary>
            internal bool IsOtherSheet(string name)
            {
                return !string.Equals(name, mainSheet, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Records each message returned by UnalignDatums as a step.
            /// </summary>
            internal void UnalignDatumsOn(string sheetName)
            {
                try
                {
                    steps.AddRange(Layout.UnalignDatums(drw));
                }
                catch (Exception ex) { problems.Add("datum symbols: " + ex.Message); }
            }

            /// <summary>
            /// Four independent steps, each in its own try, so a failure in one is logged and the
            /// rest still run.
            /// </summary>
            internal void LayoutCheckedOn(string sheetName)
            {
                try
                {
                    // Level tags are view notes whose trimmed text is "L" and one or two digits,
                    // such as "L3" or "L12"; only views with two or more are rearranged.
                    var groups = Layout.Annotations(drw, false)
                        .Where(x => x.Kind == "note" && x.View != "(sheet)" && Regex.IsMatch((x.Text ?? "").Trim(), @"^L\d{1,2}$"))
                        .ToList()
                        .GroupBy(x => x.View)
                        .Where(g => g.Count() >= 2);
                    foreach (var group in groups)
                    {
                        View view = Dwg.Views(drw).FirstOrDefault(v => v.GetName2() == group.Key);
                        if (view == null) continue;
                        // FanTags receives the view and the trimmed tag texts of that group.
                        DrawingDimensionPlanTool.FanTags(drw, view, group.Select(x => x.Text.Trim()).ToList());
                        steps.Add("level tags of " + group.Key + " in one row in their leaders' order (" + sheetName + ")");
                    }
                }
                catch (Exception ex) { problems.Add("level tags: " + ex.Message); }
                try
                {
                    // Same datum pass as UnalignDatumsOn.
                    steps.AddRange(Layout.UnalignDatums(drw));
                }
                catch (Exception ex) { problems.Add("datum symbols: " + ex.Message); }
                try
                {
                    // A null result from either helper means nothing to log.
                    string title = SheetHeading(drw);
                    if (title != null) steps.Add(title);
                }
                catch (Exception ex) { problems.Add("sheet heading: " + ex.Message); }
                try
                {
                    string notes = PlaceNotesBlock(drw);
                    if (notes != null) steps.Add(notes + " (" + sheetName + ")");
                }
                catch (Exception ex) { problems.Add("notes block: " + ex.Message); }
            }

            /// <summary>
            /// Asks the draft-marking tool to mark every frame; the sheet name joins the message
            /// only when there is more than one sheet.
            /// </summary>
            internal void DraftFramesOn(string sheetName)
            {
                call("drawing_mark_draft", new Dictionary<string, object>
                {
                    ["action"] = "mark",
                    ["all_frames"] = true
                }, sheets.Length > 1 ? "every frame marked (P) (" + sheetName + ")" : "every frame marked (P)");
            }

            /// <summary>
            /// Runs the check tool directly and reads the first text item of its result as a JSON
            /// object; text not starting with "{" ends the gate quietly.
            /// </summary>
            internal void GateOn(string sheetName)
            {
                Dictionary<string, object> report;
                try
                {
                    string text = tools["drawing_check"].Execute(runCtx, new Args(new Dictionary<string, object>())).Content
                        .Where(x => object.Equals(x["type"], "text"))
                        .Select(x => x["text"] as string)
                        .FirstOrDefault();
                    report = text != null && text.TrimStart().StartsWith("{") ? Json.ParseObject(text) : null;
                }
                catch (Exception ex)
                {
                    // Only an exception from the check itself becomes a failure, with code
                    // "check_failed".
                    failures.Add(new { sheet = sheetName, code = "check_failed", what = ex.Message });
                    return;
                }
                if (report == null) return;

                try
                {
                    // Adds this sheet's visible annotation count to the run total; counting errors
                    // are ignored.
                    annotations += Layout.Annotations(drw, false).Count(x => !x.Hidden);
                }
                catch { }

                object issuesValue;
                if (!report.TryGetValue("issues", out issuesValue)) return;
                IEnumerable issues = issuesValue as IEnumerable;
                if (issues == null) return;

                foreach (Dictionary<string, object> issue in issues.OfType<Dictionary<string, object>>())
                {
                    object value;
                    string code = issue.TryGetValue("code", out value) ? Convert.ToString(value) : "";
                    string severity = issue.TryGetValue("severity", out value) ? Convert.ToString(value) : "";
                    // Info issues and codes outside `codes` are ignored; a missing code reads as
                    // "".
                    if (severity == "info" || !codes.Contains(code)) continue;
                    string what = issue.TryGetValue("what", out value) ? Convert.ToString(value) : "";
                    // In the notes stage, border overruns count only for sheet-level annotations,
                    // whose text contains "((sheet)".
                    if (stage == "notes" && code == "outside_border" && what.IndexOf("((sheet)", StringComparison.Ordinal) < 0) continue;
                    // Gated by the result of reported.Add on "code|what", so an issue repeated on
                    // a later gate is recorded once.
                    if (reported.Add(code + "|" + what))
                        failures.Add(new { sheet = sheetName, code = code, what = what });
                }
            }

            /// <summary>
            /// Reads a number from the environment by key, 0 when absent.
            /// </summary>
            internal double ExtentMm(string key)
            {
                return env.Num(key, 0);
            }

            /// <summary>
            /// Accepts visible dimensions with a value that are not angular, diameter or radial and
            /// sit on a named sheet other than mainSheet.
            /// </summary>
            internal bool IsOverallCandidate(Layout.Ann x)
            {
                return x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue
                       && x.DimType != "angular" && x.DimType != "diameter" && x.DimType != "radial"
                       && x.Sheet != null && !string.Equals(x.Sheet, mainSheet, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
