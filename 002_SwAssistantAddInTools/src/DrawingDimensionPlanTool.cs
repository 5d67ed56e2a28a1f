/*
 * Places a plan of drawing annotations (dimensions, datums, tolerance frames, finishes and tables)
 * on the active drawing. Execute sorts the requested items by kind, narrows each item's candidate
 * views to those that fit it, and tries Place on up to a few views until one succeeds, reporting
 * placed and unplaced items. MakeOrdinateRow builds one ordinate dimension row by inserting a zero
 * on a base entity and extending it with EditOrdinate. It finds the new annotations by diffing
 * sheet annotation names, maps their values back to entity ids and records the row in the shared
 * OrdinateSets list under a lock. RebuildOrdinateSet deletes a recorded row and remakes it through
 * MakeOrdinateRow without the dropped values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// Places a dimension plan on the active drawing, one item per feature, each on a view that shows it.
    /// A new dimension is found by comparing the sheet's annotation names before and after it is inserted.
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>
        /// Ordinate type codes passed as the first argument of AddOrdinateDimension2;
        /// MakeOrdinateRow picks one by its horizontal flag.
        /// </summary>
        private const int OrdinateHorizontal = 3;
        private const int OrdinateVertical = 2;

        /// <summary>
        /// Returns the sets recorded for one document as a new list, built under the same lock that
        /// MakeOrdinateRow and RebuildOrdinateSet take, so callers can iterate it while the shared
        /// list changes.
        /// </summary>
        internal static List<OrdinateSet> OrdinateSetsOf(ModelDoc2 doc)
        {
            // This key must match the Doc value MakeOrdinateRow stores, which is built by the same
            // expression.
            var key = doc.GetPathName() ?? doc.GetTitle();
            lock (OrdinateSets) return OrdinateSets.Where(x => x.Doc == key).ToList();
        }

        /// One ordinate dimension over the target ids, and the set it is (with its base and zero).
        internal static OrdinateSet MakeOrdinateRow(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc,
            View v, string baseId, bool horizontal, double[] at, List<(string Id, double Value)> targets,
            double baseCoord, out List<Layout.Ann> fresh, out int crowded)
        {
            // The out values are set first so that the early null return still yields an empty
            // list and zero crowded.
            fresh = new List<Layout.Ann>();
            crowded = 0;
            // Where a value sits along the row.
            double Along(double[] b) => horizontal ? (b[0] + b[2]) / 2 : (b[1] + b[3]) / 2;
            // The snapshot must be taken before the insert: any name missing from it afterwards
            // counts as new. DimsOnView also activates the view.
            var before = DimsOnView(drw, v);
            doc.ClearSelection2(true);
            // Only the base entity is selected, so the ordinate that is inserted is the zero of
            // the row.
            Dwg.SelectInView(ctx, drw, v, new[] { baseId }, false, true);
            drw.AddOrdinateDimension2(horizontal ? OrdinateHorizontal : OrdinateVertical, at[0], at[1], 0);
            doc.ClearSelection2(true);
            // The first new annotation on this view is taken as the zero; without one the row
            // cannot be extended and null is returned.
            var baseAnn = Layout.Annotations(drw, false).FirstOrDefault(x => x.View == v.GetName2() && !before.Contains(x.Name));
            if (baseAnn == null) return null;
            // The zero is selected alone (no append), then each target is appended; EditOrdinate
            // adds the appended entities to that ordinate. If the zero cannot be selected the set
            // holds only the zero.
            if (baseAnn.A.Select3(false, null))
            {
                // Duplicate ids are selected once, and a target that cannot be selected is skipped
                // so that it does not stop the rest of the row.
                foreach (var id in targets.Select(t => t.Id).Distinct())
                {
                    try { Dwg.SelectInView(ctx, drw, v, new[] { id }, true, false); } catch (ToolException) { }
                }
                drw.EditOrdinate();
                doc.ClearSelection2(true);
            }
            // fresh includes the zero as well as every added value, which is why
            // RebuildOrdinateSet reports fresh.Count - 1.
            fresh = Layout.Annotations(drw, false).Where(x => x.View == v.GetName2() && !before.Contains(x.Name)).ToList();
            var set = new OrdinateSet
            {
                Doc = doc.GetPathName() ?? doc.GetTitle(),
                View = v.GetName2(),
                Horizontal = horizontal,
                BaseId = baseId,
                At = at,
                BaseCoord = baseCoord,
                Targets = targets.ToList(),
                Names = fresh.Select(x => x.Name).ToList(),
                Zero = baseAnn.Name,
            };
            // Each measured value is matched to the first target whose offset from the base is
            // Near it, e.g. a target at 42 with baseCoord 10 matches a value of 32. A value with
            // no match stays out of Member; the tuple default has a null Id, hence the check.
            foreach (var l in fresh.Where(x => x.ValueMm.HasValue))
            {
                var t = targets.FirstOrDefault(q => Dwg.Near(q.Value - baseCoord, l.ValueMm.Value));
                if (t.Id != null) set.Member[l.Name] = t.Id;
            }
            // Crowded values are jogged so that they stay readable.
            try
            {
                // Only annotations with a box are tested, and Crowded's indices refer to this
                // boxed list, not to fresh. The midpoints along the row are compared against the
                // threshold passed to Crowded.
                var boxed = fresh.Where(x => x.Box != null).ToList();
                var jog = DrawingRules.Crowded(boxed.Select(x => Along(x.Box)).ToList(), 0.0045);
                if (jog.Count > 0)
                {
                    // Every crowded value is jogged, then the zero too; a failure on one is
                    // ignored so that the others still jog.
                    foreach (int i in jog)
                    {
                        try
                        {
                            (boxed[i].A.GetSpecificAnnotation() as DisplayDimension)?.AutoJogOrdinate();
                        }
                        catch { /* a type that cannot jog is left as it is */ }
                    }
                    try { (baseAnn.A.GetSpecificAnnotation() as DisplayDimension)?.AutoJogOrdinate(); }
                    catch { }
                    try { doc.GraphicsRedraw2(); } catch { }
                    // After the redraw all boxed annotations of the view are reread, including
                    // ones outside this row, and crowded counts what is still crowded.
                    var after = Layout.Annotations(drw, false).Where(x => x.View == v.GetName2() && x.Box != null).ToList();
                    crowded = DrawingRules.Crowded(after
                                  .Select(x => Along(x.Box)).ToList(), 0.0045).Count;
                }
            }
            catch { }
            // A set recorded earlier for the same document, view and direction, with an anchor
            // Near the same point, is replaced, so remaking a row at its old place leaves one
            // entry.
            lock (OrdinateSets)
            {
                OrdinateSets.RemoveAll(x => x.Doc == set.Doc && x.View == set.View
                    && x.Horizontal == horizontal && x.BaseId != null
                    && Dwg.Near(x.At[0], at[0]) && Dwg.Near(x.At[1], at[1]));
                OrdinateSets.Add(set);
            }
            return set;
        }

        /// Deletes an ordinate set and makes it again without the dropped values; the whole set goes
        /// when nothing is left or its zero is dropped.
        internal static string RebuildOrdinateSet(ToolContext ctx, DrawingDoc drw, OrdinateSet set,
            ICollection<string> drop)
        {
            // The drawing COM object is used through both interfaces: ModelDoc2 for selection,
            // deletion and redraw.
            var doc = (ModelDoc2)drw;
            var v = Dwg.AllViews(drw).FirstOrDefault(x => x.GetName2() == set.View);
            // If the view no longer exists nothing is deleted and the set stays registered.
            if (v == null) return null;
            // A failed sheet switch is ignored; the view is still activated by name.
            try { drw.ActivateSheet(SheetOf(v)); } catch { }
            drw.ActivateView(v.GetName2());
            // Names recorded for the set (the zero included) are looked up among the annotations
            // still on the view.
            var stale = Layout.Annotations(drw, false).Where(x => x.View == set.View && set.Names.Contains(x.Name)).ToList();
            doc.ClearSelection2(true);
            // The first successful Select3 starts a new selection and later ones append, since
            // picks becomes nonzero; annotations that fail to select are skipped.
            int picks = 0;
            foreach (var a in stale)
            {
                try { if (a.A.Select3(picks > 0, null)) picks++; }
                catch { }
            }
            if (picks > 0)
            {
                // Children are deleted with the selection; COM errors are swallowed and the
                // rebuild goes on.
                try { doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children); }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            doc.ClearSelection2(true);
            // drop holds annotation names; those found in Member become target ids, and any other
            // name is ignored here. E.g. if Member maps "D3" to "E7", every target with id "E7" is
            // left out.
            var dropIds = new HashSet<string>(drop.Where(set.Member.ContainsKey).Select(n => set.Member[n]));
            var rest = set.Targets.Where(t => !dropIds.Contains(t.Id)).ToList();
            // The set leaves the registry before the remake; MakeOrdinateRow registers the new
            // one.
            lock (OrdinateSets) OrdinateSets.Remove(set);
            // Nothing is remade when no targets are left or the zero itself is dropped; the count
            // reported includes the zero.
            if (rest.Count == 0 || drop.Contains(set.Zero))
            {
                return string.Format("ordinate set of {0} ({1}) deleted as a whole ({2} values)",
                    set.View, set.Horizontal ? "X" : "Y", stale.Count);
            }
            // The row is remade with the same base, direction, anchor and baseCoord, so only the
            // dropped values change.
            var made = MakeOrdinateRow(ctx, drw, doc, v, set.BaseId, set.Horizontal, set.At, rest,
                set.BaseCoord, out var fresh, out var crowded);
            // When the remake fails the old row is already deleted and nothing is registered in
            // its place.
            return made == null
                ? "ordinate set of " + set.View + " deleted; making it again without " + string.Join(", ", drop) + " failed"
                : string.Format("ordinate set of {0} ({1}) made again without {2}: {3} value(s)",
                    set.View, set.Horizontal ? "X" : "Y", string.Join(", ", drop), fresh.Count - 1);
        }
        public override string Name => "drawing_dimension_plan";

        public override string Description =>
            "Place a dimension plan on the active drawing - one item per feature, with model "
          + "entity ids from part_feature_survey / find_entities: overall (an overall size "
          + "between the two edges of the survey's extents for one axis - entities [min, max] - "
          + "else the view's outermost vertices), datum (symbol on a face), hole (Ø with nX and "
          + "THRU or depth, on the view where the hole is a circle), locate (ordinate positions "
          + "of holes/features from a datum edge or face - six or more features become a "
          + "POSITIONS table: a tag on each and its X, Y and size, never a forest of stacked "
          + "dimensions), heights (ordinate heights of machined levels from datum A, in a view "
          + "where they are edge-on), size (one circular edge = Ø, two entities = distance; "
          + "optional tolerance), frame (geometric tolerance on a face), roughness (Ra symbol "
          + "on a face), hole_table (a table of the holes on one view from an origin). Each "
          + "item picks its view itself (view, else its sheet, else any). Returns placed and "
          + "unplaced items with the reason. Run drawing_arrange afterwards.";

        /// <summary>
        /// The tool's argument schema: an object whose required member is items.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(
            new[] { "items" },
            ("items", Items()));

        /// <summary>
        /// Each item is an object whose only required member is kind; the remaining members apply
        /// to particular kinds, as their texts state.
        /// </summary>
        internal static Dictionary<string, object> Items() => S.Arr(S.Obj(
            new[] { "kind" },
            ("kind", S.Str("What to place.", "overall", "datum", "hole", "locate", "heights", "size", "frame",
                "roughness", "hole_table", "callout", "hatch")),
            ("feature", S.Str("The feature it defines, in words (for the report), e.g. 'mounting ear holes'.")),
            ("sheet", S.Str("Sheet to place it on (default: the first sheet whose views show it).")),
            ("view", S.Str("Exact view name (default: chosen).")),
            ("entity", S.Str("datum/frame/roughness: the face id; hole: the hole's circular edge id; callout: the feature's floor face id (a groove's or pocket's bottom).")),
            ("text", S.Str("callout: the text as it must read, in the company's format, e.g. '↧ 1.5 W2.5' (a groove 1.5 deep, 2.5 wide).")),
            ("entities", S.Arr(S.Str("id"), "size: 1-2 ids; locate: the features' edges (circles: their centres); heights: the level faces; hole_table: hole edges.")),
            ("origin", S.Str("locate/heights/hole_table: the datum entity the values start from (edge, face or vertex id).")),
            ("origin_2", S.Str("locate: a second datum face for the other axis when origin is a face (e.g. origin = datum B's face, origin_2 = datum C's).")),
            ("datum", S.Str("locate/heights: how the origin reads in the table title, e.g. 'B|C' or 'A'.")),
            ("origin_model_mm", S.Vec3("hole_table/locate: model point of the table origin when no origin id is given (the nearest visible vertex is used).")),
            ("label", S.Str("datum: the letter.")),
            ("count", S.Int("hole: how many identical holes (shown as 'nX').")),
            ("suffix", S.Str("hole: text after the size, e.g. 'THRU' or '↓ 12' (default: none).")),
            ("pattern", S.Str("hatch: the hatch pattern (default ANSI31, grey, 45°).")),
            ("callout_text", S.Str("hole: the whole callout as the company writes it, e.g. '4 x Ø4.5 THRU ALL' - placed as written (the app fills it from the company conventions).")),
            ("direction", S.Str("locate: horizontal, vertical or both (default both); heights: auto.", "horizontal", "vertical", "both", "auto")),
            ("characteristic", S.Str("frame: flatness, parallelism, perpendicularity, position, surface_profile, line_profile, ...")),
            ("sizes", S.Arr(S.Obj(new[] { "entity", "text" }, ("entity", S.Str("A hole edge id of this item.")), ("text", S.Str("Its size as it must read, e.g. 'Ø7.00 ↓8.19 [AS CAST]'."))),
                "hole_table: the true size of each hole (the app fills it from the survey) - a drafted cored hole is misread by SOLIDWORKS' table (Ø6.95 ↓0.23).")),
            ("tolerance_mm", S.Num("frame: zone size.")),
            ("datums", S.Arr(S.Str("letter"), "frame: datum references.")),
            ("ra_um", S.Num("roughness: Ra in µm, e.g. 1.6.")),
            ("tolerance", S.Obj(S.None,
                ("type", S.Str("bilateral, symmetric, limit, fit or basic.")), ("plus_mm", S.Num("")), ("minus_mm", S.Num("")), ("fit", S.Str(""))))),
            "The plan, one item per feature.");

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var doc = (ModelDoc2)drw;
            // Tools are indexed by Name for Place; ToDictionary throws if two tools share a name.
            var bodies = ToolCatalog.All().ToDictionary(x => x.Name);
            // The sheet active at the start is restored once all items are processed.
            string wanted = ((Sheet)drw.GetCurrentSheet()).GetName();
            var placed = new List<object>();
            var skipped = new List<object>();
            var cutOf = new Dictionary<string, (double[] Leg, double Width)?>();
            // OrderBy is stable, so items of one kind keep their given order; unknown kinds come
            // last via OrderOf.
            foreach (var item in a.Objects("items").OrderBy(x => OrderOf(x.ReqStr("kind"))))
            {
                string kind = item.ReqStr("kind");
                bool Shows(string k, ModelDoc2 m, View view) => Fits(ctx, view, item, k);
                var feature = item.Str("feature", kind);
                string why = null; bool ok = false;
                var views = Candidates(drw, item, kind).ToList();
                var fitting = views.Where(v => Shows(kind, doc, v)).ToList();
                // The reason is set but processing goes on; with no fitting view the loop below
                // does nothing and the item is skipped with this reason.
                if (fitting.Count == 0)
                    why = $"none of the {views.Count} candidate view(s) ({string.Join(", ", views.Take(6).Select(v => v.GetName2()))}) shows it the way a {kind} needs (a hole as a circle, a face or level edge-on, pads face-on)";
                var entsOf = new Dictionary<View, List<string>>();
                // For these kinds the view is chosen by how many of the entity ids are visible in
                // it. The first three ids are a cheap probe, so views where none of them are
                // visible are passed over before the full check.
                if (kind == "heights" || kind == "locate" || kind == "hole_table")
                {
                    string sheet = item.Str("sheet", null);
                    var wantedIds = item.StrList("entities");
                    var probe = wantedIds.Take(3).ToList();
                    View best = null; List<string> bestIds = null; bool bestSheet = false;
                    var seen = new List<(View V, List<string> Ids, bool OnSheet)>();
                    foreach (var v in fitting)
                    {
                        bool onSheet = sheet != null && SameSheet(SheetOf(v), sheet);
                        // The search stops once the best view is complete and on the requested
                        // sheet and the current view is not, or (below) at the first view that
                        // shows every id. E.g. with 5 ids, view A showing 3 then view B showing 5
                        // stops at B.
                        if (best != null && bestSheet && !onSheet && bestIds.Count == wantedIds.Count) break;
                        if (VisibleIds(ctx, drw, doc, v, probe).Count == 0) continue;
                        var vis = VisibleIds(ctx, drw, doc, v, wantedIds);
                        seen.Add((v, vis, onSheet));
                        if (best == null || vis.Count > bestIds.Count) { best = v; bestIds = vis; bestSheet = onSheet; }
                        if (vis.Count == wantedIds.Count) break;
                    }
                    if (best == null && fitting.Count > 0)
                        why = "none of its first entities (" + string.Join(", ", probe) + ") could be selected in the fitting view(s) " + string.Join(", ", fitting.Take(6).Select(v => v.GetName2()));
                    // Only views that passed the probe are kept: the best first, then those on the
                    // requested sheet, then by visible count, at most four. If none passed, the
                    // item is skipped with the reason above.
                    fitting = seen.OrderByDescending(x => x.V == best ? 1 : 0).ThenByDescending(x => x.OnSheet)
                                  .ThenByDescending(x => x.Ids.Count).Select(x => x.V).Take(4).ToList();
                    // Each view keeps its own visible ids, so entsOf has an entry for every view
                    // tried below.
                    foreach (var s in seen) entsOf[s.V] = s.Ids;
                }
                if (kind == "frame" || kind == "datum" || kind == "roughness" || kind == "size"
                    || kind == "hole" || kind == "callout" || kind == "hatch")
                {
                    var targets = new List<string>();
                    var one = item.Str("entity", null);
                    if (one != null) targets.Add(one);
                    targets.AddRange(item.StrList("entities"));
                    targets = targets.Distinct().ToList();
                    // Views aligned with the front view are tried first; the stable sort keeps the
                    // order otherwise.
                    fitting = fitting.OrderBy(v => v.IsAlignedFront() ? 0 : 1).ToList();
                }
                foreach (var v in fitting)
                {
                    try
                    {
                        // The view's own sheet is activated before placing on it.
                        drw.ActivateSheet(SheetOf(v));
                        var ents = (kind == "heights" || kind == "locate" || kind == "hole_table") ? entsOf[v] : null;
                        var made = Place(ctx, drw, doc, bodies, v, item, kind, ents);
                        // Ids not visible in the chosen view are reported as not_in_view, or null
                        // when all were visible.
                        var here = (kind == "heights" || kind == "locate" || kind == "hole_table")
                            ? item.StrList("entities").Except(ents).ToList() : new List<string>();
                        placed.Add(new { feature, kind, sheet = SheetOf(v), view = v.GetName2(), result = made,
                            not_in_view = here.Count > 0 ? here : null });
                        ok = true; break;
                    }
                    catch (Exception e) { why = e.Message; doc.ClearSelection2(true); }
                }
                // The default reason applies only when no earlier step recorded one.
                if (!ok) skipped.Add(new { feature, kind, reason = why ?? "no view shows it the way this item needs (a hole as a circle, a level or face edge-on)" });
            }
            // A failed switch back to the starting sheet is ignored.
            try { drw.ActivateSheet(wanted); } catch { }
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["placed"] = placed.Count, ["unplaced"] = skipped.Count,
                ["items"] = placed, ["not_placed"] = skipped,
                ["next"] = skipped.Count > 0
                    ? "Place the unplaced items another way (another view, a section through them) or list them as open."
                    : "Run drawing_arrange, then drawing_check.",
            });
        }

        /// The sheet a view is ON, as it is named in the document - not the sheet that is currently active.
        // Names of the annotations already on the sheet, before something is added to the view.
        static HashSet<string> DimsOnView(DrawingDoc drw, View v)
        {
            // The view is activated and the names of all annotations returned are collected
            // unfiltered; callers filter by view afterwards.
            drw.ActivateView(v.GetName2());
            return new HashSet<string>(Layout.Annotations(drw, false).Select(x => x.Name));
        }

        // Datums first (the others refer to them), then sizes and positions, frames and finishes last.
        static readonly string[] PlaceOrder = { "datum", "overall", "size", "hole", "callout", "locate", "heights", "hole_table", "hatch", "frame", "roughness" };
        /// <summary>
        /// An unknown kind gets PlaceOrder.Length and sorts after all known kinds, e.g. "hatch"
        /// gives 8 and "foo" gives 11.
        /// </summary>
        static int OrderOf(string kind) { int i = Array.IndexOf(PlaceOrder, kind); return i < 0 ? PlaceOrder.Length : i; }

        internal static string SheetOf(View v)
        {
            // A view whose sheet cannot be read yields an empty name.
            try { return v.Sheet.GetName(); }
            catch { return ""; }
        }

        /// Two sheet names are the same sheet when they are spelt the same, with or without a leading
        /// number prefix such as "01 - ".
        internal static bool SameSheet(string actual, string wanted)
        {
            // Bare strips a leading number-and-dash prefix, so "01 - Details" becomes "Details".
            string Bare(string n) => Regex.Replace((n ?? "").Trim(), @"^\d+\s*-\s*", "");
            // Names equal apart from case match at once.
            if (string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            var x = Bare(actual); var y = Bare(wanted);
            // A bare name must be non-empty, so two names that are nothing but a prefix do not
            // match. E.g. "01 - Details" and "details" match.
            return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// A circular edge, or a cylindrical or conical face.
        private static bool Round(object e)
        {
            // Any exception while reading the geometry makes the entity count as not round.
            try
            {
                var g = e as Edge;
                if (g != null
                    && g.GetCurve() is Curve curve
                    && curve.IsCircle()) return true;
                var f = e as Face2;
                return f != null
                    && f.GetSurface() is Surface surface
                    && (surface.IsCylinder() || surface.IsCone());
            }
            catch { return false; }
        }

        /// The normalized name of a geometric tolerance characteristic.
        internal static string Characteristic(string name)
        {
            // Lowercased, with runs of spaces or hyphens turned into one underscore, e.g. "True
            // Position" gives "true_position" and then "position".
            string s = Regex.Replace(name.Trim().ToLowerInvariant(), @"[\s\-]+", "_");
            // Any name with "profile" maps to line_profile if it also has "line", else to
            // surface_profile.
            if (s.Contains("profile")) return s.Contains("line") ? "line_profile" : "surface_profile";
            // runout is a RUNOUT characteristic - it must NOT fall through to the plain
            // position/circularity mapping below.
            if (s.Contains("runout")) return s.Contains("total") ? "total_runout" : "circular_runout";
            if (s == "parallel") return "parallelism";
            if (s == "perpendicular" || s == "squareness") return "perpendicularity";
            if (s == "flat") return "flatness";
            if (s == "roundness") return "circularity";
            if (s == "true_position") return "position";    // ASME's name for position
            // A name not matched above is returned in its normalized form, e.g. "flatness" stays
            // as it is.
            return s;
        }
    }
}
