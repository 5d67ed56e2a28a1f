/*
 * Recovers drawing items left unplaced because no usable face could be picked in any view, and
 * applies DimXpert schemes sheet by sheet. RecoverUnselected first collects planar faces of
 * heights, size and locate items from notPlaced. It then tries adding an opposite-side model view
 * for each non-section view, and, unless company auto_sections is off, cuts up to two section
 * views chosen to cross as many remaining faces as possible. Each new view is followed by
 * PlaceItems on just the items it took over, and a view that places nothing is deleted again. Once
 * they have switched sheets, both recovery and ApplyDimXpert finish by activating firstSheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SwConst = SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Composite that builds a drawing from one spec.  Items whose faces could not be
    /// selected in any existing view get a view from the other side or a section
    /// through them, and DimXpert schemes are applied sheet by sheet.
    /// </summary>
    internal sealed partial class DrawingStageTool : SwTool
    {
        private sealed partial class StageRun
        {
            /// <summary>
            /// Only items accepted by mine are matched against notPlaced entries. Each candidate
            /// tuple holds the item, its notPlaced entry and its resolved face, so the entry can
            /// later be removed from notPlaced and the item updated. The method changes notPlaced,
            /// the items' view and sheet values, and the drawing itself.
            /// </summary>
            internal void RecoverUnselected(Func<Args, bool> mine)
            {
                RecoverScope scope = new RecoverScope();
                scope.owner = this;
                List<Args> mineItems = System.Linq.Enumerable.ToList<Args>(System.Linq.Enumerable.Where<Args>(items, mine));
                List<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>> candidates = new List<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>();
                foreach (object entry in System.Linq.Enumerable.ToList<object>(notPlaced))
                {
                    MissEntry miss = new MissEntry();
                    miss.dict = entry as IDictionary<string, object>;
                    if (miss.dict != null)
                    {
                        // Only entries whose reason contains this phrase, in any letter case, are
                        // considered. A missing reason becomes empty and never matches.
                        if ((miss.Get("reason") ?? "").IndexOf("could be selected", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            miss.kind = miss.Get("kind");
                            if (miss.kind == "heights" || miss.kind == "size" || miss.kind == "locate")
                            {
                                miss.item = System.Linq.Enumerable.FirstOrDefault<Args>(mineItems, new Func<Args, bool>(miss.MatchesItem));
                                // A locate item with six or more locate entities is left alone.
                                // When no item matched, the count is taken as zero and the entry
                                // goes on.
                                if (miss.kind == "locate" && (miss.item?.StrList("entities").Count(new Func<string, bool>(miss.IsLocateEntity)) ?? 0) >= 6)
                                {
                                    continue;
                                }
                                string faceRef = miss.item?.StrList("entities").FirstOrDefault(new Func<string, bool>(miss.IsFaceEntity));
                                SolidWorks.Interop.sldworks.Face2 face = null;
                                // Only the first face entity is resolved. Resolution errors are
                                // swallowed, so one bad reference drops just that entry.
                                try { face = (faceRef != null) ? runCtx.Entities.Resolve(model, faceRef) as SolidWorks.Interop.sldworks.Face2 : null; }
                                catch { }
                                // Only planar faces are kept; the facing test below reads one
                                // Normal per face.
                                if (face != null && ((SolidWorks.Interop.sldworks.Surface)face.GetSurface()).IsPlane())
                                {
                                    candidates.Add(new ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>(miss.item, entry, face));
                                }
                            }
                        }
                    }
                }
                // Returns before any sheet is switched, so firstSheet is not reactivated on this
                // path.
                if (candidates.Count == 0) return;
                scope.mu = (SolidWorks.Interop.sldworks.MathUtility)ctx.App.GetMathUtility();
                // Views with a referenced model that are not derived results. The list serves the
                // opposite-orientation check and the choice of section base views, and it is
                // rebuilt after each new view.
                List<SolidWorks.Interop.sldworks.View> views = System.Linq.Enumerable.ToList<SolidWorks.Interop.sldworks.View>(System.Linq.Enumerable.Where<SolidWorks.Interop.sldworks.View>(Dwg.AllViews(drw), (SolidWorks.Interop.sldworks.View v) => v.ReferencedDocument != null && !Dwg.IsDerivedResult(v)));
                scope.left = System.Linq.Enumerable.ToList<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(candidates);
                // Section views are never used as the base for an opposite view. The loop stops as
                // soon as every candidate has been handled.
                foreach (SolidWorks.Interop.sldworks.View view in System.Linq.Enumerable.ToList<SolidWorks.Interop.sldworks.View>(System.Linq.Enumerable.Where<SolidWorks.Interop.sldworks.View>(views, (SolidWorks.Interop.sldworks.View v) => v.Type != (int)SwConst.swDrawingViewTypes_e.swDrawingSectionView)))
                {
                    if (scope.left.Count == 0)
                    {
                        break;
                    }
                    try
                    {
                        // Elements 2, 5 and 8 of the transform form the view's third axis in model
                        // coordinates. Negating them gives the direction seen from the other side.
                        // A null name means OrientationName knows no such direction, so the view
                        // is skipped.
                        double[] xf = U.Arr(view.ModelToViewTransform.ArrayData);
                        string opposite = DrawingStageTool.OrientationName(new double[] { -xf[2], -xf[5], -xf[8] });
                        if (opposite == null)
                        {
                            continue;
                        }
                        // Skips the view when some existing view already has the opposite
                        // orientation, so the same standard view is not added twice.
                        if (System.Linq.Enumerable.Any<SolidWorks.Interop.sldworks.View>(views, (SolidWorks.Interop.sldworks.View other) => { double[] otherXf = U.Arr(other.ModelToViewTransform.ArrayData); return otherXf != null && DrawingStageTool.OrientationName(new double[] { otherXf[2], otherXf[5], otherXf[8] }) == opposite; }))
                        {
                            continue;
                        }
                        // A face counts as facing away when the dot product of its normal with the
                        // view axis is below -0.5, more than 120 degrees apart. For example,
                        // normal (0,0,-1) against axis (0,0,1) gives -1 and is taken. A face whose
                        // normal cannot be read is excluded.
                        List<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>> facing = System.Linq.Enumerable.ToList<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(System.Linq.Enumerable.Where<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(scope.left, (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> h) => { try { double[] fs = U.Arr(h.Item3.Normal); return fs[0] * xf[2] + fs[1] * xf[5] + fs[2] * xf[8] < -0.5; } catch { return false; } }));
                        if (facing.Count == 0)
                        {
                            continue;
                        }
                        try
                        {
                            // The new view goes on the sheet of the view it mirrors. A failure to
                            // switch sheets is ignored.
                            drw.ActivateSheet(DrawingDimensionPlanTool.SheetOf(view));
                        }
                        catch
                        {
                        }
                        Dictionary<string, object> result = RunTool("drawing_view", new Dictionary<string, object>
                        {
                            ["action"] = "model",
                            ["orientation"] = opposite,
                            ["independent"] = true
                        }, string.Format("{0} view - {1} seen from the other side ({2} item(s) face away there)", opposite, view.GetName2(), facing.Count));
                        // Only a result holding created counts as success; otherwise the next base
                        // view is tried.
                        string created = (result != null && result.TryGetValue("created", out object createdObj)) ? Convert.ToString(createdObj) : null;
                        if (created == null)
                        {
                            continue;
                        }
                        foreach (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> hit in facing)
                        {
                            // Entries leave notPlaced, and the items are pointed at the new view
                            // and the base view's sheet, before PlaceItems retries just these
                            // items.
                            notPlaced.Remove(hit.Item2);
                            hit.Item1.Raw["view"] = created;
                            hit.Item1.Raw["sheet"] = DrawingDimensionPlanTool.SheetOf(view);
                        }
                        HashSet<Args> again = new HashSet<Args>(System.Linq.Enumerable.Select<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, Args>(facing, (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> h) => h.Item1));
                        int before = placed.Count;
                        PlaceItems((Args i) => again.Contains(i), "in the new " + created);
                        // If PlaceItems added nothing to placed, the new view is deleted again.
                        if (placed.Count == before)
                        {
                            RunTool("drawing_view", new Dictionary<string, object> { ["action"] = "delete", ["view"] = created }, created + " removed: it showed none of them either");
                        }
                        // Collects the feature names still present in notPlaced entries. Entries
                        // that are not dictionaries or have no feature are ignored.
                        HashSet<string> still = new HashSet<string>(System.Linq.Enumerable.Where<string>(System.Linq.Enumerable.Select<IDictionary<string, object>, string>(System.Linq.Enumerable.OfType<IDictionary<string, object>>(notPlaced), (IDictionary<string, object> d) => { return d.TryGetValue("feature", out object feature) ? Convert.ToString(feature) : null; }), (string f) => f != null));
                        // A candidate stays in scope.left only while some notPlaced entry names
                        // its feature, or its FeatureKey when the item has no feature value.
                        scope.left = System.Linq.Enumerable.ToList<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(System.Linq.Enumerable.Where<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(scope.left, (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> h) => still.Contains(h.Item1.Str("feature", null) ?? DrawingStageTool.FeatureKey(h.Item1))));
                        // Rebuilt so the new view takes part in later orientation checks and can
                        // serve as a section base.
                        views = System.Linq.Enumerable.ToList<SolidWorks.Interop.sldworks.View>(System.Linq.Enumerable.Where<SolidWorks.Interop.sldworks.View>(Dwg.AllViews(drw), (SolidWorks.Interop.sldworks.View v) => v.ReferencedDocument != null && !Dwg.IsDerivedResult(v)));
                    }
                    catch
                    {
                    }
                }
                // Section recovery runs unless company.auto_sections is explicitly false. A
                // missing company object or key counts as true.
                if (!(spec.Obj("company")?.Bool("auto_sections", true) ?? true))
                {
                    try { drw.ActivateSheet(firstSheet); }
                    catch { }
                    return;
                }
                // At most two section views are cut, and the loop stops early once no candidate is
                // left.
                for (int round = 0; round < 2 && scope.left.Count > 0; round++)
                {
                    SectionPass pass = new SectionPass();
                    pass.scope = scope;
                    // best holds the view, the cut direction (true for vertical), the cut
                    // coordinate, the indexes into scope.left that the cut crosses, and the centre
                    // of the chosen face's model box in millimetres.
                    ValueTuple<SolidWorks.Interop.sldworks.View, bool, double, List<int>, double[]> best = new ValueTuple<SolidWorks.Interop.sldworks.View, bool, double, List<int>, double[]>(null, false, 0.0, null, null);
                    foreach (SolidWorks.Interop.sldworks.View view in views)
                    {
                        ViewCandidate candidate = new ViewCandidate();
                        candidate.pass = pass;
                        candidate.view = view;
                        // Views without an outline are skipped.
                        if (Layout.Outline(candidate.view) != null)
                        {
                            // Each remaining candidate is paired with its index in scope.left.
                            // That index identifies it in extents, in best, and in the Label and
                            // Entry lookups.
                            List<ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int>> shown = candidate.pass.scope.left
                                .Select((ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> h, int idx) => new ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int>(h, idx))
                                .Where(new Func<ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int>, bool>(candidate.FaceInView))
                                .ToList();
                            if (shown.Count != 0)
                            {
                                Dictionary<int, double[]> extents = shown.ToDictionary(
                                    (ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int> x) => x.Item2,
                                    new Func<ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int>, double[]>(candidate.FaceExtent));
                                foreach (ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int> shownFace in shown)
                                {
                                    // Each shown face is tried as the centre of both a vertical
                                    // and a horizontal cut.
                                    foreach (bool vertical in new[] { true, false })
                                    {
                                        double[] box = extents[shownFace.Item2];
                                        // A vertical cut sits midway between the first and third
                                        // box values, a horizontal one midway between the second
                                        // and fourth. For extent [10, 20, 30, 50], a vertical cut
                                        // is at 20 and a horizontal one at 35.
                                        double at = vertical ? (box[0] + box[2]) / 2.0 : (box[1] + box[3]) / 2.0;
                                        // Counts every shown face whose extent spans the cut
                                        // coordinate, widened by 0.0002 on each side. The face the
                                        // cut is centred on is always included.
                                        List<int> crossed = shown
                                            .Where((ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int> x) => vertical
                                                ? extents[x.Item2][0] - 0.0002 <= at && at <= extents[x.Item2][2] + 0.0002
                                                : extents[x.Item2][1] - 0.0002 <= at && at <= extents[x.Item2][3] + 0.0002)
                                            .Select((ValueTuple<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, int> x) => x.Item2)
                                            .ToList();
                                        bool onItemSheet = DrawingDimensionPlanTool.SameSheet(DrawingDimensionPlanTool.SheetOf(candidate.view), shownFace.Item1.Item1.Str("sheet", null));
                                        // A cut wins when it crosses more faces than the best so
                                        // far. On a tie it wins only if its view is on the item's
                                        // sheet and the best view is not; otherwise the earlier
                                        // cut stays.
                                        if (best.Item1 == null || crossed.Count > best.Item4.Count || (crossed.Count == best.Item4.Count && onItemSheet && !DrawingDimensionPlanTool.SameSheet(DrawingDimensionPlanTool.SheetOf(best.Item1), shownFace.Item1.Item1.Str("sheet", null))))
                                        {
                                            // GetBox gives two opposite corners as x1, y1, z1, x2,
                                            // y2, z2. Their midpoint, converted with U.Mm, is the
                                            // point the section passes through.
                                            double[] faceBox = U.Arr(shownFace.Item1.Item3.GetBox());
                                            best = new ValueTuple<SolidWorks.Interop.sldworks.View, bool, double, List<int>, double[]>(candidate.view, vertical, at, crossed, new double[] { U.Mm((faceBox[0] + faceBox[3]) / 2.0), U.Mm((faceBox[1] + faceBox[4]) / 2.0), U.Mm((faceBox[2] + faceBox[5]) / 2.0) });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No view shows any remaining face, so no section can help.
                    if (best.Item1 == null)
                    {
                        break;
                    }
                    try { drw.ActivateSheet(DrawingDimensionPlanTool.SheetOf(best.Item1)); }
                    catch { }
                    // The section is cut from the chosen view at that view's scale, through the
                    // face centre. The name passed is always A.
                    Dictionary<string, object> sectionResult = RunTool("drawing_view", new Dictionary<string, object>
                    {
                        ["action"] = "section",
                        ["view"] = best.Item1.GetName2(),
                        ["name"] = "A",
                        ["cut"] = best.Item2 ? "vertical" : "horizontal",
                        ["keep_scale"] = true,
                        ["through_model_mm"] = best.Item5.Cast<object>().ToList()
                    }, "section through " + string.Join(", ", best.Item4.Select(new Func<int, string>(pass.scope.Label))) + " (no view showed them)");
                    string sectionName = (sectionResult != null && sectionResult.TryGetValue("created", out object sectionObj)) ? Convert.ToString(sectionObj) : null;
                    // A failed section ends section recovery entirely.
                    if (sectionName == null)
                    {
                        break;
                    }
                    // covered must be read before scope.left is reduced below, because best's
                    // indexes refer to its current order.
                    List<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>> covered = best.Item4.Select(new Func<int, ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(pass.scope.Entry)).ToList();
                    foreach (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> coveredItem in covered)
                    {
                        // As with the opposite views, entries leave notPlaced and the items are
                        // pointed at the section and the base view's sheet before the retry.
                        notPlaced.Remove(coveredItem.Item2);
                        coveredItem.Item1.Raw["view"] = sectionName;
                        coveredItem.Item1.Raw["sheet"] = DrawingDimensionPlanTool.SheetOf(best.Item1);
                    }
                    // Except drops the covered tuples by equality, leaving the rest for the second
                    // round.
                    pass.scope.left = System.Linq.Enumerable.ToList<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(System.Linq.Enumerable.Except<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>>(pass.scope.left, covered));
                    pass.again = new HashSet<Args>(System.Linq.Enumerable.Select<ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2>, Args>(covered, (ValueTuple<Args, object, SolidWorks.Interop.sldworks.Face2> h) => h.Item1));
                    int placedBefore = placed.Count;
                    PlaceItems(new Func<Args, bool>(pass.IsAgain), "in the new " + sectionName);
                    // A section that places nothing is deleted, and no second round is tried.
                    if (placed.Count == placedBefore)
                    {
                        RunTool("drawing_view", new Dictionary<string, object> { ["action"] = "delete", ["view"] = sectionName }, sectionName + " removed: it showed none of them either");
                        break;
                    }
                }
                // Reached after both stages however the section loop ended, and also on the early
                // exit when auto sections are off.
                try { drw.ActivateSheet(firstSheet); }
                catch { }
            }

            /// <summary>
            /// Projects all eight corners of the face's model bounding box to the sheet through
            /// Layout.ModelToSheet, after converting each value with U.Mm. Returns the enclosing
            /// rectangle as [minX, minY, maxX, maxY]. Using every corner keeps the rectangle around
            /// the whole box whatever the view's rotation.
            /// </summary>
            internal double[] SheetBox(SolidWorks.Interop.sldworks.View v, SolidWorks.Interop.sldworks.Face2 f)
            {
                double[] box = U.Arr(f.GetBox());
                List<double> xs = new List<double>();
                List<double> ys = new List<double>();
                foreach (double x in new[] { box[0], box[3] })
                {
                    foreach (double y in new[] { box[1], box[4] })
                    {
                        foreach (double z in new[] { box[2], box[5] })
                        {
                            double[] pt = Layout.ModelToSheet(ctx, v, new[] { U.Mm(x), U.Mm(y), U.Mm(z) });
                            xs.Add(pt[0]);
                            ys.Add(pt[1]);
                        }
                    }
                }
                return new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
            }

            /// <summary>
            /// Decides from the item's view value alone or from the view it names. A blank value
            /// gives false, and a name matching no view in the drawing also gives false.
            /// </summary>
            internal bool IsInDerivedView(Args item)
            {
                string v = item.Str("view", null);
                if (string.IsNullOrWhiteSpace(v))
                {
                    return false;
                }
                // A value starting with the word section or detail, in any letter case, counts as
                // derived without looking at the drawing.
                if (Regex.IsMatch(v, "^\\s*(section|detail)\\b", RegexOptions.IgnoreCase))
                {
                    return true;
                }
                // Any other name is looked up among all views, trimmed and without regard to
                // letter case, and counts only if that view is a section or detail view.
                SolidWorks.Interop.sldworks.View view = System.Linq.Enumerable.FirstOrDefault<SolidWorks.Interop.sldworks.View>(Dwg.AllViews(drw), (SolidWorks.Interop.sldworks.View x) => string.Equals(x.GetName2(), v.Trim(), StringComparison.OrdinalIgnoreCase));
                return view != null && (view.Type == (int)SwConst.swDrawingViewTypes_e.swDrawingSectionView || view.Type == (int)SwConst.swDrawingViewTypes_e.swDrawingDetailView);
            }

            /// <summary>
            /// Does nothing unless dimxpert is set. categories limits which DimXpert categories may
            /// run. When sheetOneOnly is true, all of them run on sheets[0]; otherwise each later
            /// sheet gets its own list.
            /// </summary>
            internal void ApplyDimXpert(string[] categories, bool sheetOneOnly)
            {
                if (!dimxpert) return;
                // material_modifiers defaults to false, also when the spec has no dimensioning
                // object.
                bool modifiers = (spec.Obj("dimensioning") ?? new Args(null)).Bool("material_modifiers", false);
                // With at most one sheet, the tool runs once, with no view list and no sheet
                // switch.
                if (sheets.Length <= 1)
                {
                    RunTool("drawing_apply_dimxpert", new Dictionary<string, object> { ["material_modifiers"] = modifiers, ["include"] = categories.Cast<object>().ToList() }, "DimXpert scheme (" + string.Join(", ", categories) + ")");
                    return;
                }
                List<ValueTuple<int, List<string>>> plan;
                if (!sheetOneOnly)
                {
                    // Plans sheets from index 1 on, with sheet i reading sheetSpecs[i - 1]. A
                    // sheet without a spec, or with an empty include list, uses the default five
                    // categories. The list is then intersected with categories in include order:
                    // with categories [sizes, geometric] and no include, the result is [geometric,
                    // sizes].
                    plan = System.Linq.Enumerable.Range(1, sheets.Length - 1).Select(delegate(int i)
                    {
                        List<string> include = i - 1 < sheetSpecs.Count ? sheetSpecs[i - 1].StrList("include") : null;
                        List<string> chosen = (include != null && include.Count > 0)
                            ? include
                            : new List<string> { "geometric", "sizes", "distances", "hole_callouts", "basic" };
                        return new ValueTuple<int, List<string>>(i, chosen.Intersect(categories).ToList());
                    }).ToList();
                }
                else
                {
                    // Index 0 is sheets[0], which gets every requested category.
                    plan = new List<ValueTuple<int, List<string>>> { new ValueTuple<int, List<string>>(0, categories.ToList()) };
                }
                // Steps whose category list is empty are skipped.
                foreach (ValueTuple<int, List<string>> step in plan.Where((ValueTuple<int, List<string>> s) => s.Item2.Count > 0))
                {
                    int sheetIndex = step.Item1;
                    List<string> cats = step.Item2;
                    drw.ActivateSheet(sheets[sheetIndex]);
                    // The views passed are the ones Dwg.Views returns after the sheet switch.
                    RunTool("drawing_apply_dimxpert", new Dictionary<string, object> { ["material_modifiers"] = modifiers, ["views"] = Dwg.Views(drw).Select((SolidWorks.Interop.sldworks.View v) => v.GetName2()).Cast<object>().ToList(), ["include"] = cats.Cast<object>().ToList() }, "DimXpert scheme on " + sheets[sheetIndex] + " (" + string.Join(", ", cats) + ")");
                }
                try
                {
                    // Returns the drawing to firstSheet, ignoring any failure.
                    drw.ActivateSheet(firstSheet);
                }
                catch
                {
                }
            }
        }
    }
}
