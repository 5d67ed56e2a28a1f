/*
 * Deletes annotations from the active drawing, chosen by exact name, by a filter flag, or both,
 * optionally limited to one view. Execute reads the annotations and their flags from Layout and
 * builds a target list. It then takes back dimensions that carry a tolerance frame, and hands
 * ordinate-set members to DrawingDimensionPlanTool to rebuild their set. Each remaining target is
 * selected and deleted on its own, and the result reports every outcome by name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingDeleteAnnotationsTool : SwTool
    {
        public override string Name => "drawing_delete_annotations";
        public override string Description =>
            "Delete annotations from the active drawing by name (from drawing_list_annotations) and/or by filter. "
            + "Deleting an imported model dimension only removes it from the drawing - the model is not changed. "
            + "Use to clear clutter before placing the key dimensions deliberately.";

        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("names", S.Arr(S.Str("Annotation name"),
                "Exact names from drawing_list_annotations; the same name can exist in several views (RD1 in two views) - qualify it as 'RD1@Drawing View2' or give view.")),
            ("filter", S.Str("Delete every annotation matching this flag.", "imported_dimensions", "all_dimensions", "duplicates", "suspicious", "off_sheet", "dangling")),
            ("view", S.Str("Restrict the names and the filter to one view.")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var model = (ModelDoc2)drw;
            var all = Layout.Annotations(drw, false);
            var flags = Layout.Flags(drw, all);
            string? filter = a.Str("filter");
            string? filterView = a.Str("view");

            // A name such as 'RD1@Drawing View2' splits at the first '@' into name RD1 and view
            // 'Drawing View2'; a leading '@' gives at == 0, so no split. Unqualified names take
            // the view argument, or null for any view. raw is kept so not_found echoes what was
            // given.
            var wanted = a.StrList("names").Select(n =>
            {
                int at = n.IndexOf('@');
                return at > 0
                    ? (name: n.Substring(0, at).Trim(), view: n.Substring(at + 1).Trim(), raw: n)
                    : (name: n.Trim(), view: filterView, raw: n);
            }).ToList();
            if (wanted.Count == 0 && filter == null)
                throw new ToolException("Give names and/or a filter.");

            // A name match is taken before the view check, so 'RD1@Drawing View2' is still taken
            // when view names another view. An unknown filter only throws once an annotation that
            // no name matched reaches the switch.
            var targets = all.Where(x =>
            {
                if (wanted.Any(w => Matches(x, w))) return true;
                if (filter == null) return false;
                if (filterView != null && !x.View.Equals(filterView, StringComparison.OrdinalIgnoreCase))
                    return false;
                var f = flags[x];
                return filter switch
                {
                    "imported_dimensions" => x.Kind == "dimension" && !x.Reference && !Layout.DrawingOwned(x),
                    "all_dimensions" => x.Kind == "dimension",
                    "duplicates" => f.Any(s => s.StartsWith("duplicate")),
                    "suspicious" => f.Any(s => s.StartsWith("suspicious_value")),
                    "off_sheet" => f.Contains("off_sheet"),
                    "dangling" => f.Contains("dangling"),
                    _ => throw new ToolException("Unknown filter."),
                };
            }).ToList();
            // Names that match no annotation in any view; a name matched but later refused or
            // rebuilt is not listed here.
            var unmatched = wanted.Where(w => !all.Any(x => Matches(x, w))).Select(w => w.raw).ToList();

            // Refuse to delete what another annotation is resting on: the frame must belong
            // to something, and deleting the dimension orphans it in the sheet's margin.
            var refused = new List<string>();
            var frameLinks = ManufacturingRequirements.Links(model);
            // Iterates a copy because targets is shrunk inside the loop.
            foreach (var x in targets.Where(t => t.Kind == "dimension" && t.Box != null).ToList())
            {
                // A frame counts as resting on the dimension if the model's frame links map it to
                // 'View/Name', or if it rides in the same view or on the sheet and its box
                // overlaps the dimension's. The dimension's box is widened by 3e-3 on the sides
                // and top and 12e-3 below. Example: with the dimension's box from y 0.100 to
                // 0.105, a frame whose top is 0.090 counts (0.090 > 0.088), while one whose top is
                // 0.087 does not. Frames already in targets are ignored, so deleting both together
                // goes ahead.
                var under = all.Where(g =>
                        g.Kind == "gtol" && !targets.Contains(g) && g.Box != null
                        && (frameLinks.Any(kv => kv.Key.Split('/').Last() == g.Name
                                && Convert.ToString(kv.Value) == x.View + "/" + x.Name)
                            || (g.View == x.View || g.View == "(sheet)")
                            && g.Riding && g.Box[0] < x.Box![2] + 3e-3 && g.Box[2] > x.Box[0] - 3e-3
                            && g.Box[1] < x.Box[3] + 3e-3 && g.Box[3] > x.Box[1] - 12e-3))
                    .ToList();
                if (under.Count == 0) continue;
                targets.Remove(x);
                refused.Add(x.Name + " (" + x.View + ") carries the frame " + string.Join(", ", under.Select(g => g.Name))
                    + " under it - move the dimension instead (the frame goes with it), or delete the frame first and add it again under the new dimension");
            }

            // Ordinate members are never loose: dissolving a set and deleting one of its
            // dimensions strands the datum and baseline, and SolidWorks re-orders the
            // survivors onto its own spacing. A set deleted whole is torn down cleanly;
            // a set partly deleted is rebuilt so the rest land evenly.
            var rebuilt = new List<string>();
            try
            {
                // One try covers every set, so an exception stops the remaining sets. Members
                // already pulled from targets are then never deleted below.
                foreach (var set in DrawingDimensionPlanTool.OrdinateSetsOf(model))
                {
                    var members = targets.Where(t => Layout.Ordinate(t) && t.View == set.View
                                                                        && set.Names.Contains(t.Name)).ToList();
                    if (members.Count == 0) continue;
                    // Members leave targets so the delete loop does not touch them; the rebuild
                    // gets their names to drop from the set.
                    foreach (var m in members) targets.Remove(m);
                    var note = DrawingDimensionPlanTool.RebuildOrdinateSet(ctx, drw, set,
                        members.Select(h => h.Name).ToList());
                    if (note != null) rebuilt.Add(note);
                }
            }
            catch (Exception ex)
            {
                rebuilt.Add("ordinate set rebuild failed: " + ex.Message);
            }
            model.ClearSelection2(true);

            // Select and delete by exact name in the annotation's own view.
            var deleted = new List<string>();
            var gone = new List<string>();
            foreach (var t in targets)
            {
                // Clearing first makes Select3(false, ...) leave exactly one annotation selected
                // for DeleteSelection2.
                model.ClearSelection2(true);
                try
                {
                    // An annotation that will not select is skipped and shows up only in the
                    // failed count.
                    if (!t.A.Select3(false, null)) continue;
                    if (model.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children))
                        deleted.Add(t.Name + " (" + t.View + ": " + t.Text + ")");
                }
                catch (COMException)
                {   // The annotation vanished when another one was deleted:
                    // a lost handle, not a failure.
                    gone.Add(t.Name + " (" + t.View + ")");
                }
            }
            model.ClearSelection2(true);
            model.GraphicsRedraw2();

            // deleted counts both removed and vanished annotations. failed is whatever stayed in
            // targets after refusals and ordinate removals but ended up in neither list.
            return ToolResult.Data(new Dictionary<string, object?>
            {
                ["deleted"] = deleted.Count + gone.Count,
                ["items"] = deleted,
                ["gone_with_their_ordinate_set"] = gone,
                ["ordinate_sets_rebuilt"] = rebuilt.Count > 0 ? rebuilt : null,
                ["not_found"] = unmatched,
                ["failed"] = targets.Count - deleted.Count - gone.Count,
                ["refused"] = refused,
            });
        }

        /// <summary>
        /// Names compare case-insensitively; a null view matches an annotation in any view.
        /// </summary>
        internal static bool Matches(Layout.Ann x, (string name, string? view, string raw) w) =>
            x.Name.Equals(w.name, StringComparison.OrdinalIgnoreCase)
            && (w.view == null || x.View.Equals(w.view, StringComparison.OrdinalIgnoreCase));
    }
}
