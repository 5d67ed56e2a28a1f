/*
 * Edits the views and sheets of the active drawing for a caller that picks one action per call.
 * Execute wraps ExecuteOnce, and for section and detail actions that fail for lack of room it
 * lowers the sheet scale through DrawingSetupTool and runs the action again. ExecuteOnce clears
 * the selection, runs one case of its switch against the SOLIDWORKS drawing API, and, if nothing
 * threw, clears the selection again and forces a rebuild. It then returns each view from Dwg.Views
 * with its type, parent, scale, outline and an on-sheet flag. The static ViewMoves table is shared
 * by every move call and throttles repeated moves of one view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Exposed under the name drawing_view. A new action has to be added in three places: the
    /// action enum in Schema, the Description text and the switch in ExecuteOnce, because the
    /// default case rejects anything it does not know.
    /// </summary>
    internal sealed class DrawingViewTool : SwTool
    {
        public override string Name => "drawing_view";

        /// <summary>
        /// This text works as usage guidance for the caller. It steers the caller toward editing
        /// views instead of deleting and recreating them, and it matches the refusals ExecuteOnce
        /// throws for deleting a view with dependents and for cutting from a derived parent.
        /// </summary>
        public override string Description =>
            "Lay out drawing views. EDIT views instead of deleting and recreating them: move, scale, rotate, "
            + "display, align, crop, edit_section (flip direction, label, partial, depth, exclude fasteners), "
            + "edit_detail (circle center + radius, label). delete is for a view that adds nothing - it is "
            + "refused for a view with dependents (sections/details/projections made from it). Parents are "
            + "base/projected views; sections and details are results, not parents "
            + "for further sections/projections. Actions: move (center to position_mm), scale ('2:1' or 'sheet'), "
            + "delete, rename, align (with another view), display (hidden_removed / hidden_visible / shaded), "
            + "section (full cut vertical/horizontal/at any angle through a point; offset/stepped cut through "
            + "several points; aligned cut bent at a center point; optional partial, depth-limited, flipped, fasteners excluded), "
            + "broken_out (local section inside a view: region + depth), crop (keep only a region of a view), "
            + "break (broken view for long parts), detail (circle around a model/sheet point, radius on the "
            + "sheet, own scale), projected (from a parent view: left/right/above/below), auxiliary (normal to a "
            + "model edge id), model (named orientation like *Isometric), add_sheet (new sheet like the current one; new model views go there), sheets (list), activate_sheet (switch to a sheet by name), rename_sheet (current sheet or 'sheet' -> name). "
            + "New views are placed next to their parent unless position_mm is given. Returns every view's outline so you can check spacing.";

        /// <summary>
        /// Only 'action' is required here. Every other property is optional in the schema, and each
        /// case enforces its own needs through ReqStr, ReqNum or explicit checks. For example,
        /// edit_detail throws unless both a centre and radius_mm are given.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" }, new (string, object)[]
        {
            ("action", S.Str("What to do. 'layout' re-arranges all views (standard group top-left, details/pictorials in a column clear of the title block).",
                "layout", "move", "scale", "rotate", "delete", "rename", "align", "display", "edit_section", "edit_detail", "section", "broken_out", "crop", "break", "detail", "projected", "auxiliary", "model", "add_sheet", "sheets", "activate_sheet", "rename_sheet")),
            ("view", S.Str("The view to act on, or the parent view for section/detail/projected/auxiliary.")),
            ("position_mm", S.Arr(S.Num(""), "Sheet position [x,y] mm (view center).")),
            ("scale", S.Str("'2:1', '1:2'… or 'sheet' to follow the sheet scale.")),
            ("name", S.Str("New name (rename) or label (section/detail, e.g. 'A').")),
            ("align_with", S.Str("align: the view to align with.")),
            ("align", S.Str("align: horizontal or vertical.", "horizontal", "vertical")),
            ("display", S.Str("display mode.", "hidden_removed", "hidden_visible", "shaded", "shaded_edges", "wireframe")),
            ("cut", S.Str("section: cutting line. vertical/horizontal/angled = one straight line; offset = stepped line through path points; aligned = two legs meeting at the middle path point.",
                "vertical", "horizontal", "angled", "offset", "aligned")),
            ("angle_deg", S.Num("section cut=angled: line angle on the sheet, degrees from horizontal. rotate: view rotation on the sheet, degrees counter-clockwise.")),
            ("delete_dependents", S.Bool("delete: also delete every view derived from this one (asks the engineer). Only when the whole family is wrong.")),
            ("keep_scale", S.Bool("section/detail: never reduce the sheet scale to make room (default: up to two standard steps smaller).")),
            ("independent", S.Bool("model: a principal-orientation model view on a sheet that already has a base view (rare - normally project it).")),
            ("allow_derived_parent", S.Bool("section/projected/auxiliary: allow a section or detail view as the parent (rare, e.g. a removed section of a section).")),
            ("path_model_mm", S.Arr(S.Arr(S.Num(""), "[x,y,z]"), "section offset/aligned: model points the cutting line passes through, in order (aligned: end, center, end).")),
            ("path_sheet_mm", S.Arr(S.Arr(S.Num(""), "[x,y]"), "Same as path_model_mm but sheet points.")),
            ("partial", S.Bool("section: partial section (only the cut region).")),
            ("flip", S.Bool("section: look the other way.")),
            ("depth_mm", S.Num("section: section depth (only material within this depth); broken_out: cut depth from the viewer.")),
            ("exclude_fasteners", S.Bool("section of an assembly: do not cut fasteners (standard practice).")),
            ("region_sheet_mm", S.Arr(S.Arr(S.Num(""), "[x,y]"), "broken_out/crop: closed polygon on the sheet (alternative to a circle: through_* + radius_mm).")),
            ("break_positions_mm", S.Arr(S.Num(""), "break: the two break-line positions on the sheet (x for a horizontal break of a long horizontal part, y for vertical).")),
            ("break_direction", S.Str("break: which way the view is shortened.", "horizontal", "vertical")),
            ("through_model_mm", S.Arr(S.Num(""), "section/detail: model point [x,y,z] mm the cut passes through / detail is centered on (default: view center).")),
            ("through_sheet_mm", S.Arr(S.Num(""), "section/detail: sheet point [x,y] mm instead of a model point.")),
            ("radius_mm", S.Num("detail: circle radius on the sheet (mm).")),
            ("side", S.Str("projected: the side the new view SHOWS (view_from_top/bottom/left/right - placed by the sheet's projection method; first angle: the view from below goes above) or where it goes relative to the parent (right, left, above, below).",
                "view_from_top", "view_from_bottom", "view_from_left", "view_from_right", "right", "left", "above", "below")),
            ("edge_id", S.Str("auxiliary: model edge id (find_entities on the model) the view looks normal to.")),
            ("orientation", S.Str("model: named view.", Orientations)),
            ("sheet", S.Str("activate_sheet / rename_sheet: sheet name (rename default: the current sheet).")),
        });

        /// <summary>
        /// The first six entries are the principal orientations; the model case keeps its own list
        /// of those six to test against a base view. The last three are pictorial views and are
        /// never refused for an existing base view.
        /// </summary>
        static readonly string[] Orientations = { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom", "*Isometric", "*Trimetric", "*Dimetric" };

        /// <summary>
        /// Compares only the first two elements, so any third coordinate is ignored. Two points
        /// count as distinct when x or y differs by more than 1e-6; for example [0.1, 0.2] and
        /// [0.1, 0.2000005] are treated as the same point.
        /// </summary>
        internal static bool PointsApart(double[] p, double[] q) => Math.Abs(p[0] - q[0]) > 1e-6 || Math.Abs(p[1] - q[1]) > 1e-6;

        /// <summary>
        /// A null result or an exception both become an empty string. Callers such as the model
        /// case can then test the name against orientation lists for every view without null checks
        /// or try blocks.
        /// </summary>
        internal static string OrientationName(SolidWorks.Interop.sldworks.View x)
        {
            try { return x.GetOrientationName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Per drawing document + view name, the UTC times of recent moves. A view moved back and forth is
        /// refused from the third move within twenty minutes (unless it is off the sheet); the refusal names
        /// what to move instead. Not persisted.
        /// </summary>
        static readonly Dictionary<string, List<DateTime>> ViewMoves = new Dictionary<string, List<DateTime>>();

        /// <summary>
        /// Every action other than delete keeps the tool's default Risk. A delete keeps it only
        /// when delete_dependents is unset and Settings.AutoFlow is on. With AutoFlow off, or with
        /// delete_dependents=true whatever AutoFlow says, a delete is marked Destructive.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a) =>
            a.Str("action") != "delete" || (!a.Bool("delete_dependents") && ctx.Settings.AutoFlow)
                ? Risk : ToolRisk.Destructive;

        // A view derived from another (section, detail, projection, auxiliary, model) is a RESULT, not a
        // base: cutting a second section or projecting a third off it shows the geometry AS CUT and
        // projects a view that never existed. Refuse, naming what to use.
        private static void RequireBaseParent(View parent, Args a)
        {
            // Dwg.IsDerivedResult decides which parents are refused. The section, projected and
            // auxiliary cases call this check; the detail case does not. The message derives the
            // view kind from Dwg.TypeName by removing 'View' and lower-casing, so a type name
            // 'SectionView' would read 'section view'.
            if (Dwg.IsDerivedResult(parent) && !a.Bool("allow_derived_parent"))
                throw new ToolException(
                    $"'{parent.GetName2()}' is a {Dwg.TypeName(parent).Replace("View", "").ToLowerInvariant()} view. "
                    + "Cut sections and project views from a base or projected view (the view that shows the "
                    + "feature true to size); a detail may be taken from a section. Pass allow_derived_parent=true "
                    + "only for a deliberate exception.");
        }

        // Model depth along the VIEW direction: the view's third model axis (in view coords) maps each
        // extent of the part/assembly box; the result is in model UNITS (callers convert explicitly).
        internal static double? ModelDepth(View v)
        {
            // box stays null when the referenced document is neither a part nor an assembly. In
            // that case, or when the box or transform arrays are too short, the method returns
            // null and the caller keeps its own default.
            double[] box = null;
            var m = v.ReferencedDocument;
            if (m is PartDoc pt) box = U.Arr(pt.GetPartBox(true));
            else if (m is AssemblyDoc asmd) box = U.Arr(asmd.GetBox(0));
            var tf = v.ModelToViewTransform;                       // view = M * model (no translation here)
            // The null-conditional turns a missing transform into a null array instead of an
            // exception, so the length check below handles it like any other unusable input.
            var mInv = U.Arr(tf?.ArrayData);
            if (box == null || box.Length < 6 || mInv == null || mInv.Length < 9) return null;
            // Projects the box onto one axis of the rotation, read from elements 2, 5 and 8. Each
            // box edge length (max minus min, box[3..5] minus box[0..2]) is multiplied by the
            // absolute value of that axis component. Example: a 100 x 40 x 20 box with axis (0, 0,
            // 1) gives 20; with axis (0.6, 0, 0.8) it gives 0.6*100 + 0.8*20 = 76.
            return Math.Abs(mInv[2]) * (box[3] - box[0]) + Math.Abs(mInv[5]) * (box[4] - box[1]) + Math.Abs(mInv[8]) * (box[5] - box[2]);
        }

        // Does the view's scale follow the sheet scale? (A view with its own scale must not be "raised" as a
        // unit - that would silently change the view's meaning.)
        private static bool FollowsSheetScale(View parent)
        {
            // A nonzero UseSheetScale counts as following the sheet. If reading the property
            // throws, the view is treated as following it, so Execute may still go on to lower the
            // sheet scale.
            try { return parent.UseSheetScale != 0; }
            catch { return true; }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var action = a.Str("action");
            var reduced = new List<string>();
            // The loop has no exit test; it ends with a return or an escaping exception. The catch
            // filter below takes a retry only for section or detail, only while attempt is below
            // 2, only without position_mm and without keep_scale, and only for a message
            // containing 'No free space', the text the section placement throws. So the action
            // runs at most three times, and any other failure passes through unchanged.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Each pass reruns the whole action with the same Args. A pass that shifted
                    // the section cut has rewritten through_model_mm in a.Raw, so a retry starts
                    // from the shifted point.
                    var result = ExecuteOnce(ctx, a);
                    // reduced lists, in order, every scale text applied by the retries; a
                    // non-empty list adds one note to whichever run finally succeeds.
                    if (reduced.Count > 0)
                        result.AddText("Sheet scale reduced to make room: " + string.Join(", ", reduced)
                                       + ". Check the other views still read well.");
                    return result;
                }
                catch (ToolException ex) when ((action == "section" || action == "detail") && attempt < 2
                        && !a.Has("position_mm") && ex.Message.Contains("No free space")
                        && !a.Bool("keep_scale"))
                {
                    // Standard scale AND as big as possible: if the view does not fit and its scale follows
                    // the sheet scale, reduce the sheet scale one standard step and retry (up to two steps;
                    // the engineer is told).
                    var dDoc = Dwg.Active(ctx);
                    // When the parent view keeps its own scale, changing the sheet scale would not
                    // shrink it, so the original error is rethrown untouched.
                    if (!FollowsSheetScale(Dwg.Find(dDoc, a.ReqStr("view")))) throw;
                    // Sheet properties 2 and 3 are read as numerator and denominator, the same
                    // pair the scale action uses for 'sheet'; for example 1 and 2 give a current
                    // ratio of 0.5.
                    double curr = U.Arr(((Sheet)dDoc.GetCurrentSheet()).GetProperties2())[2]
                                / U.Arr(((Sheet)dDoc.GetCurrentSheet()).GetProperties2())[3];
                    // Layout.IsoScales is scanned in its stored order, and the first entry
                    // strictly below the current ratio is taken. The step therefore depends on
                    // that list's order. The 1e-9 margin keeps the current scale itself from
                    // matching.
                    var smaller = Layout.IsoScales.Where(v => v[0] / v[1] < curr - 1e-9)
                                                 .Select(Layout.Text).FirstOrDefault();
                    // With no smaller standard scale left, nothing can be gained by retrying, so
                    // the original error propagates.
                    if (smaller == null) throw;
                    // The sheet scale is changed by running DrawingSetupTool with only a scale
                    // argument. Its result is discarded, and the next loop pass retries the action
                    // on the rescaled sheet.
                    new DrawingSetupTool().Execute(ctx, new Args(new Dictionary<string, object> { ["scale"] = smaller }));
                    reduced.Add(smaller);
                }
            }
        }

        ToolResult ExecuteOnce(ToolContext ctx, Args a)
        {
            // md is the same drawing seen as a ModelDoc2; it is used for selecting, deleting,
            // sketching and the final rebuild.
            var doc = Dwg.Active(ctx);
            var md = (ModelDoc2)doc;
            string act = a.ReqStr("action");
            // d collects the result. Each case adds its own keys, and the shared tail adds the
            // views list before returning it.
            var d = new Dictionary<string, object> { ["action"] = act };
            // Several cases select with append flags, and some commands act on whatever is
            // selected, such as EditDelete, DeleteSelection2 and the Create*ViewAt methods.
            // Starting empty keeps a stale selection from leaking into them.
            md.ClearSelection2(true);

            switch (act)
            {
                // ------------------------------------------------------------------ arrange all
                case "layout":
                    // Every key AutoLayout returns is copied into the result; a 'views' key among
                    // them would be replaced by the tail's list.
                    foreach (var kv in Layout.AutoLayout(doc)) d[kv.Key] = kv.Value;
                    break;

                // ------------------------------------------------------------------ move
                case "move":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    var target = Dwg.Pos(a, "position_mm");
                    // The throttle key joins GetPathName, or the title when that call returns
                    // null, with the view name. A renamed view therefore starts with an empty
                    // history.
                    string key = (md.GetPathName() ?? md.GetTitle()) + "|" + v.GetName2();
                    var sheetNow = Layout.SheetSize(doc);
                    var before = U.Arr(v.Position);
                    var outline = Layout.Outline(v);
                    // offSheet is judged before the move, with 0.001 tolerance. A view already
                    // partly off the sheet is exempt from both the throttle and the rollback
                    // below, so it can be moved back without being refused.
                    bool offSheet = outline != null && !Layout.Inside(outline, sheetNow, 0.001);
                    // The lock serialises access to the static dictionary, which every move call
                    // shares.
                    lock (ViewMoves)
                    {
                        // Only timestamps younger than twenty minutes survive, so the stored list
                        // is pruned on each move of this view. Example: moves at minutes 0 and 5
                        // are recorded. A move at minute 10 finds two and is refused without being
                        // recorded. A move at minute 21 finds only the one from minute 5 and goes
                        // ahead.
                        var recent = ViewMoves.TryGetValue(key, out var times)
                            ? times.Where(t => (DateTime.UtcNow - t).TotalMinutes < 20).ToList()
                            : new List<DateTime>();
                        if (recent.Count >= 2 && !offSheet)
                            throw new ToolException($"'{v.GetName2()}' was moved twice in the last minutes - it stays where it is. Move the annotations or the other views instead, or put the view on another sheet.");
                        // The move is recorded before it happens, so a move that is later rolled
                        // back for leaving the sheet still counts toward the limit.
                        recent.Add(DateTime.UtcNow);
                        ViewMoves[key] = recent;
                    }
                    // position_mm is where the outline's center goes; the view position is offset from it.
                    var pos = new[] { target[0], target[1] };
                    // position_mm names where the outline's centre should go, so the view position
                    // is shifted by the gap between target and the current outline centre.
                    // Example: position (100, 80), outline centre (110, 85) and target (150, 150)
                    // give a new position of (140, 145). Without a position or an outline, the
                    // target itself becomes the position.
                    if (before != null && outline != null)
                        pos = new[] { before[0] + target[0] - (outline[0] + outline[2]) / 2, before[1] + target[1] - (outline[1] + outline[3]) / 2 };
                    v.Position = pos;
                    d["view"] = v.GetName2();
                    var after = U.Arr(v.Position);
                    // The position is read back. A difference above 0.0005 on either axis means
                    // the assignment was constrained, and the note attributes that to alignment
                    // with the parent.
                    if (after != null && (Math.Abs(after[0] - pos[0]) > 0.0005 || Math.Abs(after[1] - pos[1]) > 0.0005))
                        d["note"] = "The view is aligned to its parent, so it only moved along the alignment. Move the parent, or align=none first.";
                    var moved = Layout.Outline(v);
                    // If the moved outline leaves the sheet, the old position is restored and the
                    // move is refused. This is skipped when the view started off the sheet or no
                    // earlier position was read.
                    if (moved != null && !Layout.Inside(moved, sheetNow, 0.001) && before != null && !offSheet)
                    {
                        v.Position = before;
                        throw new ToolException($"'{v.GetName2()}' would draw at x {U.Mm(moved[0]):0}-{U.Mm(moved[2]):0}, y {U.Mm(moved[1]):0}-{U.Mm(moved[3]):0} mm, "
                                                + "(partly) off the sheet - it stays where it was. Pick a position where its whole outline fits, or move it to another sheet.");
                    }
                    // Views aligned to the moved one shift with it, so every view's outline is
                    // rechecked. Offenders are only reported, not moved back. The list also
                    // includes the moved view when it started off the sheet and is still partly
                    // outside, and any view that was already off.
                    var offViews = Dwg.Views(doc).Where(x =>
                    {
                        var xo = Layout.Outline(x);
                        return xo != null && !Layout.Inside(xo, sheetNow, 0.001);
                    }).Select(x => x.GetName2()).ToList();
                    if (offViews.Count > 0)
                        d["warning"] = "Views aligned to this one moved with it and are now (partly) off the sheet: " + string.Join(", ", offViews) + ". Move them back or pick another position.";
                    break;
                }

                // ------------------------------------------------------------------ delete
                case "delete":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    string name = v.GetName2();
                    // Dependents are collected before anything changes. Without delete_dependents
                    // the action stops here. With it, only the named view is deleted by this code,
                    // and the dependents' names are reported under deleted_dependents.
                    var deps = Dwg.Dependents(doc, v);
                    if (deps.Count > 0 && !a.Bool("delete_dependents"))
                        throw new ToolException($"'{name}' is the parent of {string.Join(", ", deps)} - deleting it deletes them too. Edit it instead (move, scale, rotate, display, align, crop; edit_section / edit_detail on its children). Only if the whole family is wrong: delete_dependents=true (the engineer is asked).");
                    if (deps.Count > 0) d["deleted_dependents"] = deps;
                    // A section's cutting line (or a detail's circle) is left behind when the view is
                    // deleted. Remove it too when we can find it.
                    string cutName = null;
                    // The cutting line or circle is identified before the view is deleted, while
                    // GetSection and GetDetail can still be asked. cutKind is the section-line
                    // selection type unless a detail circle is found.
                    string cutParentName = null;
                    string cutKind = "SECTIONLINE";
                    try
                    {
                        // A view that is not a section may throw or return something else. Either
                        // way cutName stays null, and without a name the cleanup after the delete
                        // is skipped.
                        if (v.GetSection() is DrSection cutSec)
                        {
                            cutName = cutSec.GetName();
                            cutParentName = Dwg.Parent(v)?.GetName2();
                        }
                    }
                    catch { }
                    DetailCircle detailFallback = null;
                    try
                    {
                        // The detail lookup runs only when no section was found. The DetailCircle
                        // object is kept so it can be selected directly after the view is gone.
                        if (cutName == null && v.GetDetail() is DetailCircle dc)
                        {
                            detailFallback = dc;
                            cutName = dc.GetName();
                            cutParentName = Dwg.Parent(v)?.GetName2();
                            cutKind = "DETAILCIRCLE";
                        }
                    }
                    catch { }
                    // The && short-circuits, so DeleteSelection2 is not called when selecting the
                    // view by name fails; either failure raises the same error.
                    if (!(md.Extension.SelectByID2(name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0) && md.Extension.DeleteSelection2(0)))
                        throw new ToolException($"Could not delete view '{name}'.");
                    d["deleted"] = name;
                    // Remove the cutting line / detail circle left on the sheet.
                    if (cutName != null)
                    {
                        try
                        {
                            md.ClearSelection2(true);
                            bool selected = false;
                            // Selecting through the kept DetailCircle object comes first. A null
                            // object, an exception or a false return falls through to selection by
                            // name.
                            try { selected = detailFallback != null && detailFallback.Select(false, null); }
                            catch { }
                            if (!selected)
                            {
                                // Selection by name tries 'label@parent' first and then the bare
                                // label, both with cutKind. The view is already deleted at this
                                // point, so every failure in this cleanup is swallowed and only a
                                // successful delete is reported as cutting_line_deleted.
                                selected = (cutParentName != null && md.Extension.SelectByID2(cutName + "@" + cutParentName, cutKind, 0, 0, 0, false, 0, null, 0))
                                           || md.Extension.SelectByID2(cutName, cutKind, 0, 0, 0, false, 0, null, 0);
                            }
                            if (selected && md.Extension.DeleteSelection2(0))
                                d["cutting_line_deleted"] = cutName;
                            md.ClearSelection2(true);
                        }
                        catch { }
                    }
                    break;
                }

                // ------------------------------------------------------------------ rotate
                case "rotate":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    // The angle is applied to the view and then read back into the result, so the
                    // reported angle_deg is the value SOLIDWORKS kept.
                    v.Angle = U.Rad(a.ReqNum("angle_deg"));
                    d["view"] = v.GetName2(); d["angle_deg"] = U.Deg(v.Angle);
                    break;
                }

                // ------------------------------------------------------------------ rename
                case "rename":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    string old = v.GetName2();
                    // A false return from SetName2 is reported as an error. On success the result
                    // pairs the old name with the name read back from the view.
                    if (!v.SetName2(a.ReqStr("name"))) throw new ToolException("Could not rename (name in use?).");
                    d["renamed"] = old + " -> " + v.GetName2();
                    break;
                }

                // ------------------------------------------------------------------ list sheets
                case "sheets":
                    // A GetSheetNames result that is not an object array yields an empty list
                    // instead of throwing.
                    d["sheets"] = (doc.GetSheetNames() as object[] ?? new object[0]).Select(Convert.ToString).ToList();
                    d["current"] = ((Sheet)doc.GetCurrentSheet()).GetName();
                    break;

                // ------------------------------------------------------------------ switch sheet
                case "activate_sheet":
                {
                    var sheetName = a.ReqStr("sheet");
                    // ActivateSheet returning false means no switch happened. On success the name
                    // is read back, so 'current' shows the sheet that is really active.
                    if (!doc.ActivateSheet(sheetName)) throw new ToolException($"No sheet '{sheetName}'. Use action=sheets.");
                    d["current"] = ((Sheet)doc.GetCurrentSheet()).GetName();
                    break;
                }

                // ------------------------------------------------------------------ scale
                case "scale":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    string s = a.ReqStr("scale");
                    // before and target are decimal ratios. target stays at the current value when
                    // the scale text does not parse or the sheet properties are unusable, and then
                    // the shrink check below cannot fire.
                    double before = v.ScaleDecimal;
                    double target = before;
                    if (s == "sheet")
                    {
                        var sh = (Sheet)doc.GetCurrentSheet();
                        var sp = U.Arr(sh.GetProperties2());
                        // Sheet properties 2 and 3 are the sheet scale's numerator and
                        // denominator, so 1 and 5 give 0.2. The length and positive-denominator
                        // tests guard the indexing and the division.
                        if (sp != null && sp.Length > 3 && sp[3] > 0) target = sp[2] / sp[3];
                    }
                    else
                    {
                        var p = Layout.ParseScale(s);
                        if (p != null && p[1] > 0) target = p[0] / p[1];
                    }
                    // Never shrink a view that fits on the sheet at its current scale: a smaller view reads
                    // worse. Make room by moving views and notes, or put a view on another sheet. Detail
                    // views are exempt.
                    if (target < before - 1e-9 && v.Type != 3)
                    {
                        // The check runs only for a real reduction: the 1e-9 margin keeps a
                        // request equal to the current scale from counting, and views of type 3
                        // skip it. A view without an outline may be shrunk without this check.
                        double[] o = Layout.Outline(v);
                        if (o != null)
                        {
                            // A view fits when its outline lies inside Layout.Border with 0.001
                            // tolerance and misses a corner rectangle 0.19 wide and 0.070 high at
                            // the sheet's lower right. Example: on a sheet 0.42 wide that
                            // rectangle spans x 0.23 to 0.42 and y 0 to 0.07.
                            var size = Layout.SheetSize(doc);
                            // Inside the border and clear of the title-block corner.
                            if (Layout.InsideRect(o, Layout.Border(size), 0.001) && !Layout.Overlap(o, new[] { size[0] - 0.19, 0, size[0], 0.070 }, 0))
                                throw new ToolException($"'{v.GetName2()}' fits on the sheet at its scale ({U.R(v.ScaleDecimal, 3)}): it stays that size - a smaller view "
                                                        + "reads worse. Make room by moving views and notes, or put a view on another sheet.");
                        }
                    }
                    // For 'sheet' only the follow flag is switched on, so the view takes whatever
                    // the sheet scale is now.
                    if (s == "sheet")
                    {
                        v.UseSheetScale = 1;
                    }
                    else
                    {
                        // An explicit scale first turns off sheet-scale following and then writes
                        // the ratio, so later sheet scale changes leave this view's scale alone.
                        var p = Layout.ParseScale(s); v.UseSheetScale = 0; v.ScaleDecimal = p[0] / p[1];
                    }
                    // The reported scale is read back from the view and rounded to four places.
                    d["view"] = v.GetName2(); d["scale"] = U.R(v.ScaleDecimal, 4);
                    break;
                }

                // ------------------------------------------------------------------ align
                case "align":
                {
                    var v1 = Dwg.Find(doc, a.ReqStr("view"));
                    var v2 = Dwg.Find(doc, a.ReqStr("align_with"));
                    // Any align value other than 'vertical', including none, selects
                    // horizontal-centre alignment. The result text repeats the requested value
                    // with the same default.
                    var mode = a.Str("align", "horizontal") == "vertical"
                        ? swAlignViewTypes_e.swAlignViewVerticalCenter : swAlignViewTypes_e.swAlignViewHorizontalCenter;
                    if (!v1.AlignWithView((int)mode, v2)) throw new ToolException("SOLIDWORKS refused the alignment.");
                    d["aligned"] = $"{v1.GetName2()} with {v2.GetName2()} ({a.Str("align", "horizontal")})";
                    break;
                }

                // ------------------------------------------------------------------ display
                case "display":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    string ds = a.Str("display", "hidden_removed");
                    // Unknown or missing values fall through to swHIDDEN, the hidden-lines-removed
                    // mode. hidden_visible maps to the greyed hidden-line mode.
                    var dm = ds == "hidden_visible" ? swDisplayMode_e.swHIDDEN_GREYED
                             : ds == "shaded" ? swDisplayMode_e.swSHADED
                             : ds == "shaded_edges" ? swDisplayMode_e.swSHADED_EDGES
                             : ds == "wireframe" ? swDisplayMode_e.swWIREFRAME
                             : swDisplayMode_e.swHIDDEN;
                    // Only the display mode varies between calls; the other SetDisplayMode4
                    // arguments are fixed.
                    v.SetDisplayMode4(false, (int)dm, false, true, false);
                    d["view"] = v.GetName2(); d["display"] = ds;
                    break;
                }

                // Section and detail views are both made by cutting: the line (straight or stepped)
                // for a section, a circle for a detail view.
                case "section":
                case "detail":
                {
                    // MM is the factor that writes fixed sheet distances in millimetres, such as
                    // the 4 mm overrun, the 30 mm gaps and the 6 mm round limit below.
                    const double MM = 0.001;
                    var parent = Dwg.Find(doc, a.ReqStr("view"));
                    // A section is cut from a base or projected view; a detail may be taken from any view.
                    if (act == "section") RequireBaseParent(parent, a);
                    // po is the parent's outline as [xmin, ymin, xmax, ymax] on the sheet, as the
                    // centre formula (po[0]+po[2])/2 shows. The cut ends, reach and placement
                    // candidates below all derive from it.
                    var po = Layout.Outline(parent) ?? throw new ToolException("The parent view has no outline.");

                    // A straight cut through a model point may lie on a face parallel to the cut, or pass
                    // through a small corner round - both make the section read wrong. Look for a clear
                    // position nearby and move the cut there (best-effort).
                    if (act == "section")
                    {
                        // The analysis runs only for a straight vertical or horizontal cut through
                        // a model point of a part. Sheet points, angled, offset and aligned cuts,
                        // and assemblies skip it.
                        var mp0 = a.Vec("through_model_mm");
                        if (mp0 != null && (a.Str("cut", "vertical") is "vertical" or "horizontal")
                            && parent.ReferencedDocument is PartDoc cutPart)
                        {
                            try
                            {
                                // The cut normal is read from the parent's model-to-view rotation:
                                // elements 0, 3 and 6 for a vertical cut, and 1, 4 and 7 for a
                                // horizontal one.
                                var twv = U.Arr(parent.ModelToViewTransform.ArrayData);
                                var nv = a.Str("cut", "vertical") == "vertical" ? new[] { twv[0], twv[3], twv[6] } : new[] { twv[1], twv[4], twv[7] };
                                // Normalising the normal makes every dot product below a signed
                                // distance along it, so planes, round spans and the cut point
                                // share one scale.
                                double nl = Math.Sqrt(nv[0] * nv[0] + nv[1] * nv[1] + nv[2] * nv[2]);
                                nv = nv.Select(x => x / nl).ToArray();
                                var planes = new List<double>();
                                // Along projects a millimetre point, after U.M, onto the normal,
                                // the same projection used for the plane offsets and face boxes.
                                double Along(double[] mm) => U.M(mm[0]) * nv[0] + U.M(mm[1]) * nv[1] + U.M(mm[2]) * nv[2];
                                // A position within 5e-5 of any recorded parallel face counts as
                                // lying on it.
                                bool OnPlane(double sv) => planes.Any(p => Math.Abs(p - sv) < 5e-5);
                                // Extents along the cut normal of small rounds (cylinder/torus faces of
                                // radius up to 6 mm) the cut could pass through.
                                var rounds = new List<double[]>();
                                // Every face of every solid body is visited. Null bodies or faces
                                // arrays are treated as empty, and faces without a surface are
                                // skipped.
                                foreach (var body in (cutPart.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
                                    foreach (var face in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                                    {
                                        var surf = face.GetSurface() as Surface;
                                        if (surf == null) continue;
                                        if (surf.IsPlane())
                                        {
                                            var pp = U.Arr(surf.PlaneParams);
                                            // A plane is parallel to the cut when the dot product
                                            // of its normal (parameters 0 to 2) with the cut
                                            // normal is ±1 within 1e-6. Its position along the cut
                                            // normal is the dot product of its root point
                                            // (parameters 3 to 5) with the normal.
                                            if (pp != null && pp.Length >= 6 && Math.Abs(Math.Abs(pp[0] * nv[0] + pp[1] * nv[1] + pp[2] * nv[2]) - 1.0) < 1e-6)
                                                planes.Add(pp[3] * nv[0] + pp[4] * nv[1] + pp[5] * nv[2]);      // N.origin
                                            continue;
                                        }
                                        if (!(surf.IsCylinder() || surf.IsTorus())) continue;
                                        var bx = U.Arr(face.GetBox());
                                        if (bx == null || bx.Length < 6) continue;
                                        // Both parameter sets store the axis direction in elements
                                        // 3 to 5. The radius is read from element 6 for a cylinder
                                        // and element 7 for a torus.
                                        var def = surf.IsCylinder() ? U.Arr(surf.CylinderParams) : U.Arr(surf.TorusParams);
                                        if (def == null || def.Length < 7) continue;
                                        var axis = new[] { def[3], def[4], def[5] };
                                        double rr = surf.IsCylinder() ? def[6] : def[7];
                                        // A cylinder whose axis is not perpendicular to the cut normal does not cross it as a wall.
                                        if (surf.IsCylinder() && Math.Abs(axis[0] * nv[0] + axis[1] * nv[1] + axis[2] * nv[2]) > 0.1) continue;
                                        // 6.0 * MM is 0.006, so a 5 mm fillet is examined while an
                                        // 8 mm round is ignored. A cylinder reaches this line only
                                        // if its axis lies within about 6 degrees of the cut
                                        // plane, since the dot-product limit is 0.1.
                                        if (rr > 6.0 * MM) continue;       // only small rounds (corner fillets)
                                        // Extent along the cut normal: project the face box's corners.
                                        var zs = new List<double>();
                                        // The eight corners of the face's box are projected, and
                                        // their min and max give the face's span along the normal.
                                        // That span can be wider than the curved face itself.
                                        foreach (double I in new[] { bx[0], bx[3] })
                                            foreach (double J in new[] { bx[1], bx[4] })
                                                foreach (double K in new[] { bx[2], bx[5] })
                                                    zs.Add(I * nv[0] + J * nv[1] + K * nv[2]);
                                        double ext = zs.Max() - zs.Min();
                                        // A cylinder spanning at least 1.9 radii along the normal
                                        // is taken as a bore or shaft. Example: radius 3 mm gives
                                        // a limit of 5.7 mm, so a half-round 6 mm wide is skipped
                                        // and a quarter-round 3 mm wide is kept.
                                        if (surf.IsCylinder() && ext >= 1.9 * rr) continue;   // bore/shaft along the cut
                                        rounds.Add(new[] { zs.Min(), zs.Max() });
                                    }
                                // Clear position within 3 mm of the request.
                                double here = Along(mp0);
                                // ClearCut receives the requested position, the round spans and
                                // the parallel planes, with a 3e-3 search reach and two smaller
                                // tolerances; a NaN result is handled as 'no clear position'.
                                double mt = DrawingRules.ClearCut(here, rounds, planes, 3e-3, 3e-4, 5e-5);
                                // Three outcomes follow. A result more than 1e-7 from the request
                                // shifts the point along the normal and rewrites through_model_mm
                                // in a.Raw, so both the conversion below and any retry use it. A
                                // NaN with the request strictly inside a round span keeps the cut
                                // and only adds a note. Otherwise a cut still lying on a plane is
                                // stepped off it.
                                if (!double.IsNaN(mt) && Math.Abs(mt - here) > 1e-7)
                                {
                                    double shift = mt - here;
                                    a.Raw["through_model_mm"] = new[]
                                    {
                                        mp0[0] + U.Mm(shift) * nv[0],
                                        mp0[1] + U.Mm(shift) * nv[1],
                                        mp0[2] + U.Mm(shift) * nv[2]
                                    }.Cast<object>().ToList();
                                    // The reason given depends only on whether the original
                                    // position lay on a parallel face; any other shift is put down
                                    // to a corner round.
                                    d["cut_moved"] = OnPlane(here)
                                        ? $"the cut lay on a face parallel to it - moved {U.Mm(shift):+0.0;-0.0} mm off it"
                                        : $"the cut passed through a corner round (its wall would read thicker than it is) - moved {U.Mm(shift):+0.0;-0.0} mm clear of it";
                                }
                                else if (double.IsNaN(mt) && rounds.Any(span => here > span[0] && here < span[1]))
                                    d["cut_on_round"] = "the cut passes through a corner round and no position within 3 mm is clear - "
                                                        + "the walls it shows may not read their nominal size; move the cut to the middle of a wall";
                                else if (OnPlane(here))
                                {
                                    // Still on a face: step just off it.
                                    foreach (double dm in new[] { 0.5e-3, -0.5e-3, 1e-3, -1e-3 })
                                        if (!OnPlane(here + dm))
                                        {
                                            // The offsets 0.5e-3, -0.5e-3, 1e-3 and -1e-3 are
                                            // tried in that order, and the first one clear of
                                            // every plane is written back. If none is clear, the
                                            // point stays unchanged with no note.
                                            var mpS = new[]
                                            {
                                                mp0[0] + U.Mm(dm) * nv[0],
                                                mp0[1] + U.Mm(dm) * nv[1],
                                                mp0[2] + U.Mm(dm) * nv[2]
                                            };
                                            a.Raw["through_model_mm"] = mpS.Cast<object>().ToList();
                                            d["cut_moved"] = $"the cut lay on a face parallel to it - moved {U.Mm(dm):+0.0;-0.0} mm off it";
                                            break;
                                        }
                                }
                            }
                            catch { /* analysis is best-effort */ }
                        }
                    }

                    // Model point OR sheet point, else the view's center.
                    var c = a.Vec("through_model_mm") is double[] throughModel
                        ? Layout.ModelToSheet(ctx, parent, throughModel)
                        : a.Vec("through_sheet_mm") is double[] throughSheet
                            ? new[] { U.M(throughSheet[0]), U.M(throughSheet[1]) }
                            : new[] { (po[0] + po[2]) / 2, (po[1] + po[3]) / 2 };

                    // c, used from here on as the cut point or circle centre, is read after the
                    // analysis, so a shifted through_model_mm is the one converted. With neither
                    // point given, c is the centre of the parent's outline.
                    var sm = md.SketchManager;
                    var cutSegs = new List<SketchSegment>();
                    var size = Layout.SheetSize(doc);

                    var pos = a.Vec("position_mm");
                    // spot holds a caller-given centre. When it is null, the section searches
                    // candidate slots and the detail asks Layout.FreeSpot.
                    double[] spot = pos != null ? new[] { U.M(pos[0]), U.M(pos[1]) } : null;

                    string letter = a.Str("name");                  // optional label
                    // Avoid letters already used elsewhere in the drawing (other sections/details/datums);
                    // silently switching to an UNUSED letter is a safe recovery (never overwrites a reference).
                    try
                    {
                        // Used letters come from view names such as 'Section View A', 'Detail View
                        // B' or 'Auxiliary View AB' (one or two capitals) and from datum-tag
                        // labels on all sheets. An exception anywhere in the scan leaves the
                        // requested letter unchanged.
                        var taken = new HashSet<string>(
                            Dwg.AllViews(doc).Select(x => System.Text.RegularExpressions.Regex.Match(x.GetName2() ?? "", @"^(?:Section|Detail|Auxiliary) View\s+([A-Z]{1,2})\b").Groups[1].Value)
                               .Where(l => l.Length > 0));
                        foreach (var n in Layout.AllSheets(doc).Annotations.Where(x => x.Kind == "datumtag"))
                            try { var lab = (n.A.GetSpecificAnnotation() as DatumTag)?.GetLabel()?.Trim().ToUpperInvariant(); if (!string.IsNullOrEmpty(lab)) taken.Add(lab); }
                            catch { }
                        // Only a letter the caller gave is checked; without one, the later
                        // defaults A and B are passed without this check.
                        if (letter != null && taken.Contains(letter.Trim().ToUpperInvariant()))
                        {
                            // The replacement is the first free capital from an alphabet without
                            // I, O and Q, so with A and B taken a requested 'A' becomes 'C'. If
                            // every letter is taken, the request stays as given.
                            string free = "ABCDEFGHJKLMNPRSTUVWXYZ".Select(ch => ch.ToString()).FirstOrDefault(l => !taken.Contains(l));
                            if (free != null) { d["letter_changed"] = $"{letter} is taken in this drawing - {free}"; letter = free; }
                        }
                    }
                    catch { }
                    // Sketch entities go into the active view, so the parent's sheet is activated,
                    // ignoring failures, and then the parent view.
                    try { doc.ActivateSheet(((Sheet)parent.Sheet).GetName()); } catch { }
                    doc.ActivateView(parent.GetName2());
                    // Comparing the active view's name with the parent's, ignoring case, keeps the
                    // cut from being sketched into another view when activation did not take
                    // effect.
                    if (doc.ActiveDrawingView is not View activeView
                        || !string.Equals(activeView.GetName2(), parent.GetName2(), StringComparison.OrdinalIgnoreCase))
                        throw new ToolException($"Could not make '{parent.GetName2()}' the active view to sketch the {act} - activate its sheet and try again.");

                    View newView;
                    if (act == "section")
                    {
                        var cutKind = a.Str("cut", "vertical");
                        bool acrossView = cutKind == "vertical";     // line runs in the view's y (left-right cut)
                        // reach caps how far any cut end may lie from its anchor: half the
                        // outline's diagonal plus 4 mm. Example: a 100 x 60 mm outline gives
                        // sqrt(100² + 60²)/2 + 4 ≈ 62.3 mm.
                        double reach = Math.Sqrt(Math.Pow(po[2] - po[0], 2) + Math.Pow(po[3] - po[1], 2)) / 2 + 4 * MM;
                        var pathView = new List<double[]>();

                        // Point beyond `to`, coming from `from`: 4 mm past the parent's outline, at most `reach` away.
                        double[] Rim(double[] from, double[] to)
                        {
                            // Rim extends the ray from 'from' through 'to' to where it leaves the
                            // outline, then 4 mm further, capped at reach. Example: outline x 0 to
                            // 100, to = (80, 30), from = (20, 30) gives a crossing at 20, t = 24,
                            // and the point (104, 30). Coinciding points return 'to' unchanged.
                            double ux = to[0] - from[0], uy = to[1] - from[1], ln = Math.Sqrt(ux * ux + uy * uy);
                            if (ln < 1e-9) return to;
                            ux /= ln; uy /= ln;
                            var n = new List<double>();
                            if (Math.Abs(ux) > 1e-9) n.Add(((ux > 0 ? po[2] : po[0]) - to[0]) / ux);
                            if (Math.Abs(uy) > 1e-9) n.Add(((uy > 0 ? po[3] : po[1]) - to[1]) / uy);
                            // Negative crossing distances belong to edges behind the ray and are
                            // dropped. When 'to' already lies outside, none remain, leave is 0,
                            // and the end moves just 4 mm.
                            double leave = n.Where(x => x >= 0).DefaultIfEmpty(0).Min();   // where the ray leaves the outline
                            double t = Math.Min(reach, Math.Max(0, leave) + 4 * MM);
                            return new[] { to[0] + ux * t, to[1] + uy * t };
                        }

                        // Path points lead both shapes. For aligned, cfg[1] is the bend, each
                        // outer end is pushed outward from it with Rim, and any points after the
                        // third are ignored.
                        if (cutKind == "offset" || cutKind == "aligned")
                        {
                            // Path points: model points converted to the sheet, or sheet points.
                            var cfg = a.List("path_model_mm").Count > 0 ? a.List("path_model_mm").Select(q => Layout.ModelToSheet(ctx, parent, new Args(new Dictionary<string, object> { ["p"] = q }).Vec("p"))).ToList()
                                                        : a.List("path_sheet_mm").Select(q => new Args(new Dictionary<string, object> { ["p"] = q }).Vec("p")).Select(q => new[] { U.M(q[0]), U.M(q[1]) }).ToList();
                            // Model points are used when path_model_mm has entries; otherwise
                            // sheet points are used. Each entry is wrapped in a temporary Args so
                            // Vec parses it like any other vector argument.
                            if (cfg.Count < (cutKind == "aligned" ? 3 : 2))
                                throw new ToolException(cutKind == "aligned" ? "aligned needs path points: end, center, end." : "offset needs at least 2 path points.");
                            if (cutKind == "offset")
                            {
                                // A stepped line: an elbow between consecutive points, in the direction of the first step.
                                bool cfgVert = Math.Abs(cfg[1][0] - cfg[0][0]) < Math.Abs(cfg[1][1] - cfg[0][1]);
                                bool Apart(double[] p, double[] q) => Math.Abs(p[0] - q[0]) > 1e-6 || Math.Abs(p[1] - q[1]) > 1e-6;
                                var cmd = new List<double[]>();
                                // The first step fixes the elbow style for the whole line. When it
                                // moves more in x than in y, each elbow takes the previous x and
                                // the current y. Example: (0,0), (30,20), (60,20) give (0,0),
                                // (0,20), (30,20), (60,20). The elbow at the third point equals
                                // (30,20), so it is skipped.
                                for (int cur = 0; cur < cfg.Count; cur++)
                                {
                                    double[] elbow = cfgVert ? new[] { cfg[cur][0], cfg[cur - 1 < 0 ? 0 : cur - 1][1] }
                                                             : new[] { cfg[cur - 1 < 0 ? 0 : cur - 1][0], cfg[cur][1] };
                                    // An elbow that coincides with a path point would draw a zero-length segment.
                                    if (cur > 0 && Apart(elbow, cfg[cur - 1]) && Apart(elbow, cfg[cur])) cmd.Add(elbow);
                                    // A path point equal to the last entry is not added again, so
                                    // repeated input points do not create zero-length lines.
                                    if (cmd.Count == 0 || Apart(cmd[cmd.Count - 1], cfg[cur])) cmd.Add(cfg[cur]);
                                }
                                // Both ends run out past the parent's outline.
                                pathView.Add(Rim(cmd[1], cmd[0]));
                                // Inner points stay as they are, while both ends are pushed away
                                // from their neighbours past the outline, so the line enters and
                                // leaves the view across its edge.
                                pathView.AddRange(cmd.Skip(1).Take(cmd.Count - 2));
                                pathView.Add(Rim(cmd[cmd.Count - 2], cmd[cmd.Count - 1]));
                                if (cmd.Count == 2) pathView = new List<double[]> { Rim(cmd[1], cmd[0]), Rim(cmd[0], cmd[1]) };
                            }
                            else  // aligned
                                pathView = new List<double[]> { Rim(cfg[1], cfg[0]), cfg[1], Rim(cfg[1], cfg[2]) };
                        }
                        else if (cutKind == "angled")
                        {
                            // A cut at an arbitrary angle: through c, along (cos a, sin a) for both line ends.
                            double th = a.Num("angle_deg", 45) * Math.PI / 180;
                            // Both ends lie reach from c along the angle, which defaults to 45
                            // degrees, so the line is 2·reach long and centred on the cut point.
                            // At 90 degrees it runs vertically.
                            pathView = new List<double[]> { new[] { c[0] - Math.Cos(th) * reach, c[1] - Math.Sin(th) * reach }, new[] { c[0] + Math.Cos(th) * reach, c[1] + Math.Sin(th) * reach } };
                        }
                        else
                        {
                            // A straight cut runs through c to 4 mm beyond the outline on both
                            // sides: x = c[0] for vertical, y = c[1] for horizontal.
                            pathView = acrossView
                                ? new List<double[]> { new[] { c[0], po[1] - 4 * MM }, new[] { c[0], po[3] + 4 * MM } }
                                : new List<double[]> { new[] { po[0] - 4 * MM, c[1] }, new[] { po[2] + 4 * MM, c[1] } };
                        }

                        // Each pair of consecutive path points becomes one line, with both ends
                        // converted from sheet to parent-view sketch coordinates.
                        for (int i = 0; i + 1 < pathView.Count; i++)
                        {
                            var pv0 = Layout.SheetToViewSketch(ctx, parent, pathView[i][0], pathView[i][1]);
                            var pv1 = Layout.SheetToViewSketch(ctx, parent, pathView[i + 1][0], pathView[i + 1][1]);
                            cutSegs.Add(sm.CreateLine(pv0[0], pv0[1], 0, pv1[0], pv1[1], 0) ?? throw new ToolException("Could not sketch the section line in the view."));
                        }

                        md.ClearSelection2(true);
                        // The first segment replaces the selection and the rest append, so the
                        // section command sees the whole polyline.
                        for (int i = 0; i < cutSegs.Count; i++) cutSegs[i].Select4(i > 0, null);   // the whole cut
                        var parentW = po[2] - po[0];
                        var parentH = po[3] - po[1];
                        bool vert = cutKind == "vertical" || cutKind == "horizontal";
                        // The section's width across the cut: the model depth along the view direction at the
                        // parent's scale, else a built-in pad.
                        double pad = Math.Max(0.020, parent.ScaleDecimal * 0.020 + 0.010);
                        // pad starts at the larger of 20 mm and parent scale times 20 mm plus 10
                        // mm. With a positive model depth it becomes depth times parent scale plus
                        // 12 mm. Example: depth 0.05 at scale 0.5 gives 0.025 + 0.012 = 0.037.
                        try { var sdo = ModelDepth(parent); if (sdo.HasValue && sdo.Value > 0) pad = sdo.Value * parent.ScaleDecimal + 12 * MM; }
                        catch { /* keep the built-in pad */ }
                        var scaleArg = a.Str("scale");
                        var sp2 = scaleArg == null ? null : Layout.ParseScale(scaleArg);
                        // gridFactor enlarges the reserved box only when a requested scale exceeds
                        // the parent's. Example: '2:1' over a 1:1 parent gives 2; a smaller
                        // request gives 1.
                        double gridFactor = sp2 == null ? 1 : Math.Max(1, sp2[0] / sp2[1] / Math.Max(1e-9, parent.ScaleDecimal));
                        // The reserved box is pad wide and parent-high for a vertical cut,
                        // parent-wide and pad-high for a horizontal cut, and a square of the
                        // parent's larger side for angled, offset and aligned cuts.
                        double bw = (vert ? (acrossView ? pad : parentW) : Math.Max(parentW, parentH)) * gridFactor;
                        double bh = (vert ? (acrossView ? parentH : pad) : Math.Max(parentW, parentH)) * gridFactor;
                        // Candidate spots: beside the parent for a vertical cut, above/below for a horizontal
                        // one, along the cut's normal otherwise.
                        IEnumerable<double[]> candidates;
                        // Vertical cuts try right, left, then slots further out, each 30 mm clear.
                        // Example: parent x 100 to 200 with bw 40 gives centres at 250, 50, 320
                        // and -20. Horizontal cuts try below first, then above, and end with a
                        // third slot below.
                        if (acrossView)
                            candidates = new[] { 1, -1, 2, -2 }.Select(k => new[] { k > 0 ? po[2] + (bw / 2 + 30 * MM) + (bw + 30 * MM) * (k - 1) : po[0] - (bw / 2 + 30 * MM) + (bw + 30 * MM) * (k + 1), (po[1] + po[3]) / 2 });
                        else if (vert)
                            candidates = new[] { -1, 1, -2, 2, -3 }.Select(k => new[] { (po[0] + po[2]) / 2, k < 0 ? po[1] - (bh / 2 + 30 * MM) + (bh + 30 * MM) * (k + 1) : po[3] + (bh / 2 + 30 * MM) + (bh + 30 * MM) * (k - 1) });
                        else
                        {
                            // Other cuts look along the normal of the first path segment, on
                            // alternating sides of c, at multiples of reach + bw/2 + 20 mm.
                            double ex = pathView[1][0] - pathView[0][0], ey = pathView[1][1] - pathView[0][1];
                            double len = Math.Max(1e-9, Math.Sqrt(ex * ex + ey * ey));
                            double nx = -ey / len, ny = ex / len;
                            double step = reach + bw / 2 + 20 * MM;
                            candidates = new[] { 1, -1, 2, -2 }.Select(k => new[] { c[0] + nx * step * k, c[1] + ny * step * k }).ToList();
                        }
                        bool unaligned = false;
                        double[] ownScale = null;
                        if (spot == null)
                        {
                            // The slots beside the parent are tried first, then a grid over the
                            // whole sheet. Only a grid spot clears alignment with the parent,
                            // which sets option bit 1 below.
                            spot = Layout.FreeSpotOrNull(doc, bw, bh, candidates);
                            if (spot == null)
                            {
                                // Anywhere on the sheet (the view is then not aligned with its parent).
                                spot = Layout.FreeSpotOrNull(doc, bw, bh, Layout.Grid(doc, bw, bh));
                                unaligned = spot != null;
                            }
                            if (spot == null)
                            {
                                // Still no room: give the section its own smaller standard scale, down to a
                                // tenth of the parent's.
                                foreach (var extra in new[] { 0.5, 0.25, 0.1 })
                                {
                                    // The factors 0.5, 0.25 and 0.1 are snapped to standard
                                    // scales, and the box shrinks by that scale over the parent's.
                                    // If Standard(0.5) is 1:2 on a 1:1 parent, sr is 0.5. The
                                    // first size that fits sets ownScale.
                                    var sm2 = Layout.Standard(parent.ScaleDecimal * extra);
                                    var sr = sm2[0] / sm2[1] / Math.Max(1e-9, parent.ScaleDecimal);
                                    spot = Layout.FreeSpotOrNull(doc, bw * sr, bh * sr, Layout.Grid(doc, bw * sr, bh * sr));
                                    if (spot != null) { ownScale = sm2; unaligned = true; break; }
                                }
                            }
                            if (spot == null)
                            {
                                // Discard the sketched cut so the parent view stays clean.
                                try { md.ClearSelection2(true); foreach (var ss in cutSegs) ss.Select4(true, null); md.EditDelete(); md.ClearSelection2(true); } catch { }
                                // This message contains 'No free space', which is what lets
                                // Execute lower the sheet scale and retry.
                                throw new ToolException("No free space on this sheet for the section view, even at a quarter of its parent's scale - add a sheet (action=add_sheet) or give position_mm.");
                            }
                        }

                        // Option bits come from partial, flip, exclude_fasteners and
                        // whether the spot left the parent's alignment.
                        int typ = (a.Bool("partial") ? 16 : 0) | (a.Bool("flip") ? 2 : 0) | (a.Bool("exclude_fasteners") ? 64 : 0) | (unaligned ? 1 : 0);
                        // Option bits: 16 partial, 2 flip, 64 exclude fasteners, and 1 when placed
                        // off the parent's alignment, so partial and unaligned give 17. The label
                        // defaults to 'A'. The depth is passed only when depth_mm was given, else
                        // 0.
                        newView = doc.CreateSectionViewAt5(spot[0], spot[1], 0, letter ?? "A", typ, null, a.Has("depth_mm") ? U.M(a.ReqNum("depth_mm")) : 0);
                        // A requested scale larger than the parent's, which widened the search
                        // box, is applied only when no fallback ownScale was chosen. Failures in
                        // either assignment are ignored, and the view keeps the scale it was
                        // created with.
                        if (newView != null && ownScale == null && sp2 != null && gridFactor > 1) try { newView.UseSheetScale = 0; newView.ScaleDecimal = sp2[0] / sp2[1]; d["own_scale"] = Layout.Text(sp2); } catch { }
                        if (newView != null && ownScale != null) try { newView.UseSheetScale = 0; newView.ScaleDecimal = ownScale[0] / ownScale[1]; d["own_scale"] = Layout.Text(ownScale); } catch { }
                    }
                    else
                    {
                        // Detail view: a circle around the point, radius on the sheet.
                        double radius = U.M(a.Num("radius_mm", 8));
                        // The centre is converted to the parent's sketch coordinates, and the
                        // radius, 8 by default, becomes a sketch length so the circle has that
                        // radius on the sheet.
                        var k = Layout.SheetToViewSketch(ctx, parent, c[0], c[1]);       // view-sketch meters around the centre
                        var circ = sm.CreateCircleByRadius(k[0], k[1], 0, Layout.SheetToViewSketchLength(parent, radius)) ?? throw new ToolException("Could not sketch the detail circle in the view.");
                        md.ClearSelection2(true); circ.Select4(false, null);
                        // A detail is twice its parent's scale by default; a requested scale below 1.5x the
                        // parent's is raised to the first standard scale that reaches it.
                        var dsp = Layout.ParseScale(a.Str("scale") ?? "") ?? new[] { parent.ScaleDecimal * 2, 1.0 };
                        // A requested detail scale below 1.5x the parent's is raised to the first
                        // standard scale from 1:50 to 50:1 that reaches it. For example, parent 1:1 with 1:1
                        // requested becomes 2:1, and parent 2:1 needs at least 3, so it becomes
                        // 5:1. Above 33.3x no entry qualifies and the request stays.
                        if (dsp[0] / dsp[1] < parent.ScaleDecimal * 1.5 - 1e-9)
                        {
                            // dsp starts as twice the parent scale over 1 when ParseScale gives
                            // null. The list runs from 1:50 upward, so the first entry that
                            // qualifies is the smallest standard scale reaching 1.5 times the
                            // parent's.
                            var raised = new[] { new[] { 1.0, 50 }, new[] { 1.0, 20 }, new[] { 1.0, 10 }, new[] { 1.0, 5 }, new[] { 1.0, 2 }, new[] { 1.0, 1 },
                                                 new[] { 2.0, 1 }, new[] { 5.0, 1 }, new[] { 10.0, 1 }, new[] { 20.0, 1 }, new[] { 50.0, 1 } }
                                         .FirstOrDefault(x => x[0] / x[1] >= parent.ScaleDecimal * 1.5 - 1e-9);
                            if (raised != null)
                            {
                                // The note shows the requested and raised scales, with the
                                // parent's scale snapped to a standard value for display.
                                d["scale_raised"] = $"{dsp[0]:0.##}:{dsp[1]:0.##} -> {raised[0]:0}:{raised[1]:0} (the parent is {Layout.Text(Layout.Standard(parent.ScaleDecimal))})";
                                dsp = raised;
                            }
                        }
                        // hit is the expected detail size on the sheet: the circle's diameter
                        // times detail scale over parent scale, plus 20 mm. Example: radius 8 mm,
                        // parent 1:1 and detail 2:1 give 2*0.008*2 + 0.020 = 0.052.
                        double hit = 2 * radius * dsp[0] / dsp[1] / Math.Max(1e-9, parent.ScaleDecimal) + 0.020;

                        // A detail larger than 40% of the sheet's short side (80 mm at most) is shrunk;
                        // refused when the circle would get under 2 mm.
                        double sheetSmall = Math.Min(Math.Min(size[0], size[1]) * 0.4, 0.080);
                        // On a 0.297 x 0.210 sheet, 40% of the short side is 0.084, so sheetSmall
                        // is capped at 0.080. A radius of 20 mm at 2:1 on 1:1 gives a hit of
                        // 0.100, which exceeds it.
                        if (hit > sheetSmall)
                        {
                            // radiusNew solves the hit formula for a size of exactly sheetSmall.
                            // Continuing the example: (0.080 - 0.020) * 1 / (2 * 2) = 0.015, a 15
                            // mm radius.
                            var radiusNew = (sheetSmall - 0.020) * Math.Max(1e-9, parent.ScaleDecimal) / (2 * dsp[0] / dsp[1]);
                            // Below a 2 mm radius the detail is refused. Example: at 20:1 over
                            // 1:1, radiusNew would be 0.060 / 40 = 0.0015.
                            if (radiusNew < 0.002)
                            {
                                // Discard the sketched circle so the parent view stays clean.
                                try { md.ClearSelection2(true); circ.Select4(false, null); md.EditDelete(); md.ClearSelection2(true); } catch { }
                                throw new ToolException($"The detail would be {U.Mm(hit):0} mm across at {dsp[0]}:{dsp[1]} - use a smaller scale.");
                            }
                            // The oversize circle is deleted and redrawn at the reduced radius,
                            // then selected alone so the detail command uses only it.
                            circ.Select4(false, null); md.EditDelete();
                            circ = sm.CreateCircleByRadius(k[0], k[1], 0, Layout.SheetToViewSketchLength(parent, radiusNew)) ?? throw new ToolException("Could not sketch the detail circle in the view."); md.ClearSelection2(true); circ.Select4(false, null);
                            d["radius_reduced_mm"] = U.R(U.Mm(radiusNew), 1);
                            radius = radiusNew;
                            hit = 2 * radius * dsp[0] / dsp[1] / Math.Max(1e-9, parent.ScaleDecimal) + 0.020;
                        }
                        cutSegs.Add(circ);
                        // Without position_mm, FreeSpot searches a grid for a box hit wide and 12
                        // mm taller; spot is not reassigned when the caller gave one.
                        spot = spot ?? Layout.FreeSpot(doc, hit, hit + 0.012, Layout.Grid(doc, hit, hit + 0.012));

                        // The label defaults to 'B', and the scale is passed as the numerator and
                        // denominator of dsp.
                        newView = doc.CreateDetailViewAt4(spot[0], spot[1], 0, (int)swDetViewStyle_e.swDetViewSTANDARD,
                                                          dsp[0], dsp[1], letter ?? "B",
                                                          (int)swDetCircleShowType_e.swDetCircleCIRCLE,
                                                          true, false, false, 5) as View;
                    }

                    // Both view kinds share this check. A null view deletes every entity collected
                    // in cutSegs before the error, so a failed cut leaves no sketch on the parent.
                    if (newView == null)
                    {
                        // Discard the leftover sketch so the sheet stays clean.
                        try { md.ClearSelection2(true); foreach (var ss in cutSegs) ss.Select4(true, null); md.EditDelete(); md.ClearSelection2(true); } catch { }
                        throw new ToolException($"SOLIDWORKS could not create the {act} view (does the cut/circle cross the part in '{parent.GetName2()}'?).");
                    }
                    // A detail that shows no edge of the part is removed; the engineer is told to centre
                    // it on the feature.
                    if (act == "detail")
                    {
                        int vis = 0;
                        // The display geometry is updated before edges are counted. If counting
                        // throws, vis becomes 1 and the view is kept rather than removed on an
                        // unreliable reading.
                        try { newView.UpdateViewDisplayGeometry(); } catch { }
                        try { vis = (newView.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge) as object[])?.Length ?? 0; } catch { vis = 1; }
                        if (vis == 0)
                        {
                            var ghost = newView.GetName2();
                            md.ClearSelection2(true);
                            // The empty detail view is selected by name and deleted before the
                            // error is thrown.
                            if (md.Extension.SelectByID2(ghost, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                                md.Extension.DeleteSelection2(0);
                            md.ClearSelection2(true);
                            throw new ToolException($"The detail circle at {string.Join(", ", Layout.Mm(c))} mm on '{parent.GetName2()}' holds no "
                                             + $"edge of the part - it was removed. Centre it on the feature as that view shows it (through_model_mm of a point on the feature's edge).");
                        }
                    }
                    // cut_or_center_mm reports the sheet point c actually used, including any
                    // shift made by the cut analysis.
                    d["created"] = newView.GetName2(); d["cut_or_center_mm"] = Layout.Mm(c);
                    break;
                }

                case "crop":
                case "broken_out":
                    // Crop / break-out: sketch a region in the view, then keep only what is inside it or cut it open.
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    var o = Layout.Outline(v) ?? throw new ToolException("The parent view has no outline.");
                    // The target view is activated so the region is sketched inside it.
                    doc.ActivateView(v.GetName2());
                    var sm = md.SketchManager;
                    var segs = new List<SketchSegment>();
                    // A polygon needs three or more points. With fewer, the circle branch runs
                    // even if some region points were given.
                    if (a.List("region_sheet_mm").Count >= 3)
                    {
                        var pl = a.List("region_sheet_mm").Select(q => new Args(new Dictionary<string, object> { ["p"] = q }).Vec("p"))
                                 .Select(q => Layout.SheetToViewSketch(ctx, v, U.M(q[0]), U.M(q[1]))).ToList();
                        for (int i = 0; i < pl.Count; i++)
                        {
                            // The modulo joins the last corner back to the first, so four points
                            // give four lines that close the region.
                            var p0 = pl[i]; var p1 = pl[(i + 1) % pl.Count];
                            segs.Add(sm.CreateLine(p0[0], p0[1], 0, p1[0], p1[1], 0) ?? throw new ToolException("Could not sketch the region."));
                        }
                    }
                    else
                    {
                        // Circle around a sheet point (through_*), radius on the sheet (default 10 mm)
                        var cp = a.Vec("through_model_mm") is double[] mpc ? Layout.ModelToSheet(ctx, v, mpc)
                                : a.Vec("through_sheet_mm") is double[] spc ? new[] { U.M(spc[0]), U.M(spc[1]) }
                                : new[] { (o[0] + o[2]) / 2, (o[1] + o[3]) / 2 };
                        var vc = Layout.SheetToViewSketch(ctx, v, cp[0], cp[1]);
                        // The region circle's radius defaults to 10 and is converted to a
                        // view-sketch length. Its centre follows the same model point, sheet point
                        // or outline-centre order as sections.
                        segs.Add(sm.CreateCircleByRadius(vc[0], vc[1], 0, Layout.SheetToViewSketchLength(v, U.M(a.Num("radius_mm", 10)))) ?? throw new ToolException("Could not sketch the region circle."));
                    }
                    md.ClearSelection2(true);
                    // The first segment replaces the selection and the rest append, so the
                    // break-out or crop command sees the whole region.
                    for (int i = 0; i < segs.Count; i++) segs[i].Select4(i > 0, null);
                    if (act == "broken_out")
                    {
                        // depth_mm is required for a broken-out section, and a false return raises
                        // the error.
                        if (!doc.CreateBreakOutSection(U.M(a.ReqNum("depth_mm"))))
                            throw new ToolException("SOLIDWORKS could not create the broken-out section (region must lie on the part; depth from the viewer in mm).");
                        d["created"] = v.GetName2() + " (broken-out section)";
                    }
                    else
                    {
                        // A nonzero return from Crop is tolerated when IsCropped still reports the
                        // view cropped afterwards.
                        if (v.Crop() != 0 && !v.IsCropped())
                            throw new ToolException("SOLIDWORKS could not crop the view with this region.");
                        d["created"] = v.GetName2() + " (cropped)";
                    }
                    break;
                }


                case "break":
                    // Break lines at two sheet positions, then show the view broken.
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    var bp = a.Vec("break_positions_mm") ?? throw new ToolException("Provide break_positions_mm [first, second] on the sheet.");
                    if (bp.Length < 2) throw new ToolException("break_positions_mm needs two values.");
                    bool hor = a.Str("break_direction", "horizontal") == "horizontal";
                    var vc = U.Arr(v.Position) ?? new double[2];
                    // The break positions become offsets from the view position: x for a
                    // horizontal break, y for a vertical one. When Position cannot be read, a zero
                    // pair is used and the positions are taken as they are.
                    double dist1 = U.M(bp[0]) - (hor ? vc[0] : vc[1]), dist2 = U.M(bp[1]) - (hor ? vc[0] : vc[1]);
                    md.ClearSelection2(true);
                    // The selection result is not checked; InsertBreak3's return decides success.
                    md.Extension.SelectByID2(v.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                    // The direction is passed as 2 for horizontal and 1 for vertical, together
                    // with the two offsets. A null return is refused, and BreakView then shows the
                    // view broken.
                    object bk = v.InsertBreak3(hor ? 2 : 1, dist1, dist2, 2, 1, false);
                    if (bk == null) throw new ToolException("SOLIDWORKS could not insert the break (positions must lie inside the view).");
                    doc.BreakView();
                    d["created"] = v.GetName2() + " (broken)";
                    break;
                }

                case "model":
                    // A model view of the drawing's model. A principal orientation on a sheet that already has a
                    // base view is refused: principal views are projected from the base view.
                {
                    // GetViews yields one array per sheet. The first View anywhere in them with a
                    // non-empty referenced model name supplies the model, so a drawing without
                    // model views is refused.
                    var mdlName = (doc.GetViews() as object[] ?? new object[0]).OfType<object[]>()
                                  .SelectMany(sv => sv.OfType<View>())
                                  .Select(x => x.GetReferencedModelName())
                                  .FirstOrDefault(n => !string.IsNullOrEmpty(n))
                                  ?? throw new ToolException("Create the drawing first.");
                    string orientation = a.Str("orientation", "*Isometric");
                    var principal = new[] { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom" };
                    if (principal.Contains(orientation) && !a.Bool("independent"))
                    {
                        // A view on the sheet that is not the sheet itself, has no parent and
                        // shows a principal orientation counts as the base view. Pictorial
                        // orientations never reach this check.
                        var onSheet = Dwg.Views(doc).FirstOrDefault(x => x.Type != (int)swDrawingViewTypes_e.swDrawingSheet && Dwg.Parent(x) == null
                                                                        && principal.Contains(OrientationName(x)));
                        if (onSheet != null)
                            throw new ToolException($"This sheet already has the base view '{onSheet.GetName2()}' ({OrientationName(onSheet)}). Principal views are PROJECTED from it "
                                                    + "(action=projected, side=left/right/above/below) so they stay aligned and in projection; sections are cut from it or its projections. "
                                                    + "A separate principal model view belongs on a sheet without a base view (independent=true only for a deliberate exception).");
                    }
                    var requested = a.Vec("position_mm");
                    // Without position_mm, the view is centred 80% across and 70% up the sheet
                    // size.
                    var place = requested != null ? new[] { U.M(requested[0]), U.M(requested[1]) }
                                                  : new[] { Layout.SheetSize(doc)[0] * 0.8, Layout.SheetSize(doc)[1] * 0.7 };
                    var created = doc.CreateDrawViewFromModelView3(mdlName, orientation, place[0], place[1], 0)
                                  ?? throw new ToolException($"Could not create the {orientation} view.");
                    var scaleStr = a.Str("scale");
                    // A scale other than 'sheet' becomes the view's own scale; otherwise the view
                    // keeps whatever scale it was created with.
                    if (scaleStr != null && scaleStr != "sheet")
                    {
                        var sq = Layout.ParseScale(scaleStr);
                        created.UseSheetScale = 0;
                        created.ScaleDecimal = sq[0] / sq[1];
                    }
                    d["created"] = created.GetName2();
                    break;
                }

                case "edit_section":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    // Each option below applies only when it is given and adds an entry to
                    // 'changed'. flip toggles the current direction, so flipping twice restores
                    // it.
                    var sec = v.GetSection() as DrSection;
                    if (sec == null) throw new ToolException($"'{v.GetName2()}' is not a section view (give the section view, not its parent).");
                    var changed = new List<string>();
                    if (a.Bool("flip"))
                    {
                        sec.SetReversedCutDirection(!sec.GetReversedCutDirection());
                        changed.Add("direction flipped");
                    }
                    var lab = a.Str("name");
                    if (lab != null)
                    {
                        // SetLabel2 returns zero on success; any other value is reported as
                        // refused.
                        if (sec.SetLabel2(lab) != 0)
                            throw new ToolException($"Label '{lab}' was refused (in use?).");
                        changed.Add("label " + lab);
                    }
                    // Presence is tested with Has, so an explicit partial=false or
                    // exclude_fasteners=false switches the option off instead of being ignored.
                    if (a.Has("partial")) { sec.SetPartialSection(a.Bool("partial")); changed.Add("partial " + a.Bool("partial")); }
                    if (a.Has("depth_mm")) { sec.SectionDepth = U.M(a.ReqNum("depth_mm")); changed.Add("depth " + a.ReqNum("depth_mm") + " mm"); }
                    if (a.Has("exclude_fasteners")) { sec.ExcludeFasteners = a.Bool("exclude_fasteners", true); changed.Add("exclude fasteners " + a.Bool("exclude_fasteners", true)); }
                    // A call that changes nothing is an error whose text steers a wrongly placed
                    // cut toward recreating the section.
                    if (changed.Count == 0)
                        throw new ToolException("edit_section: give flip=true, name (label), partial, depth_mm or exclude_fasteners. A cut in the wrong place: recreate only this section (allowed when it has no dependents).");
                    d["view"] = v.GetName2();
                    d["changed"] = changed;
                    break;
                }

                case "edit_detail":
                {
                    var v = Dwg.Find(doc, a.ReqStr("view"));
                    var det = v.GetDetail() as DetailCircle
                              ?? throw new ToolException($"'{v.GetName2()}' is not a detail view (give the detail view, not its parent).");
                    // The parent is needed because the circle is set in the parent's sketch
                    // coordinates and sized against its scale.
                    var parent = Dwg.Parent(v) ?? throw new ToolException("The detail's parent view was not found.");
                    var changed = new List<string>();
                    // New circle center: a model point or a sheet point.
                    var mpM = a.Vec("through_model_mm");
                    double[] cpK = mpM != null ? Layout.ModelToSheet(ctx, parent, mpM)
                                              : a.Vec("through_sheet_mm") is double[] spk ? new[] { U.M(spk[0]), U.M(spk[1]) } : null;
                    if (cpK != null || a.Has("radius_mm"))
                    {
                        // Both are required: SOLIDWORKS sets the circle CENTER and RADIUS together.
                        if (cpK == null || !a.Has("radius_mm"))
                            throw new ToolException("edit_detail: give both the circle center (through_model_mm or through_sheet_mm) and radius_mm - SOLIDWORKS sets them together.");
                        var cK = Layout.SheetToViewSketch(ctx, parent, cpK[0], cpK[1]);
                        double mm = U.M(a.ReqNum("radius_mm"));
                        // half holds the detail's width: twice the radius times detail scale over
                        // parent scale. Example: radius 30 mm at 2:1 over 1:1 gives 0.120. Above
                        // 0.080 the radius is scaled by 0.080 / 0.120, giving 20 mm.
                        double half = 2 * mm * v.ScaleDecimal / Math.Max(1e-9, parent.ScaleDecimal);
                        if (half > 0.080)                                   // keep the detail within 80 mm across
                        {
                            mm *= 0.080 / half;
                            changed.Add($"radius cut to {U.Mm(mm):0.#} mm so the detail stays within 80 mm across");
                        }
                        // SetParameters sets centre and radius together in the parent's sketch
                        // coordinates; a false return raises an error.
                        if (!det.SetParameters(cK[0], cK[1], Layout.SheetToViewSketchLength(parent, mm)))
                            throw new ToolException("SOLIDWORKS refused the new detail circle.");
                        changed.Add("circle");
                    }
                    var lab = a.Str("name");
                    if (lab != null)
                    {
                        // A false return from SetLabel is reported as a refused label.
                        if (!det.SetLabel(lab)) throw new ToolException($"Label '{lab}' was refused.");
                        changed.Add("label " + lab);
                    }
                    if (changed.Count == 0) throw new ToolException("edit_detail: give radius_mm + center, or name (label).");
                    d["view"] = v.GetName2();
                    d["changed"] = changed;
                    break;
                }

                case "rename_sheet":
                {
                    // Sets the name of the given sheet, or of the current one.
                    var sheetR = a.Has("sheet")
                        ? (Sheet)doc[a.Str("sheet")]
                        : (Sheet)doc.GetCurrentSheet();
                    // With 'sheet' given, the sheet comes from the drawing's indexer, and a null
                    // lookup is reported. The new name is read back after SetName, so the result
                    // shows what the sheet is actually called.
                    if (sheetR == null) throw new ToolException($"No sheet '{a.Str("sheet")}'. Use action=sheets.");
                    var oldNameR = sheetR.GetName();
                    sheetR.SetName(a.ReqStr("name"));
                    d["renamed"] = oldNameR + " -> " + sheetR.GetName();
                    break;
                }

                case "add_sheet":
                    // New model views are dropped onto the CURRENT sheet, so the new sheet is activated.
                {
                    // The new sheet takes the current sheet's paper settings and template.
                    var current = (Sheet)doc.GetCurrentSheet();
                    // The current sheet's properties are copied to the new one, so the new sheet
                    // matches its paper, scale and projection settings.
                    var prop = U.Arr(current.GetProperties2());
                    var existing = (doc.GetSheetNames() as object[] ?? new object[0]).Select(Convert.ToString).ToList();
                    // The default name counts existing sheets, so a drawing with two sheets
                    // proposes 'Sheet3'.
                    var name = a.Str("name", "Sheet" + (existing.Count + 1));
                    // Properties are passed in NewSheet4's order: paper size, template type, scale
                    // numerator and denominator, first-angle flag, then the template name, width
                    // and height.
                    if (!doc.NewSheet4(name, (int)prop[0], (int)prop[1], prop[2], prop[3], prop[4] != 0, current.GetTemplateName() ?? "", prop[5], prop[6], "", 0, 0, 0, 0, 0, 0))
                        throw new ToolException("SOLIDWORKS could not add a sheet.");
                    // The new sheet is activated by the chosen name, so later model views land on
                    // it; this call's result is not checked.
                    doc.ActivateSheet(name);
                    d["created"] = name;
                    d["hint"] = "The new sheet is active: add model views (action=model) and their sections/details here.";
                    break;
                }

                // A projected view of a base/projected parent, placed on the side the sheet's projection
                // method gives for the requested side (or at position_mm).
                case "projected":
                {
                    var parent = Dwg.Find(doc, a.ReqStr("view"));
                    RequireBaseParent(parent, a);   // a projection from a section shows the CUT, not the view
                    var po = Layout.Outline(parent) ?? throw new ToolException("The parent view has no outline.");
                    var gap = 30 * 0.001;
                    var pw = po[2] - po[0];
                    var ph = po[3] - po[1];
                    var cxP = (po[0] + po[2]) / 2;
                    var cyP = (po[1] + po[3]) / 2;
                    var sideArg = a.Str("side", "right");
                    bool firstAngleP = true;
                    // Sheet property 4 is read as the projection method, nonzero meaning first
                    // angle. If reading fails, first angle is assumed.
                    try { var psp = (Sheet)doc.GetCurrentSheet(); firstAngleP = U.Arr(psp.GetProperties2())[4] != 0; } catch { }
                    // Placement turns the requested side and projection method into a position
                    // name. Anything other than left, above or below is placed on the right.
                    var placedAs = DrawingBuildTool.Placement(sideArg, firstAngleP);
                    d["placed"] = placedAs;
                    // Each default spot sits one half-width or half-height plus 30 mm beyond the
                    // parent's edge, as if the new view were the parent's size. Example: parent x
                    // 0.1 to 0.2 placed right gives x = 0.2 + 0.05 + 0.03 = 0.28.
                    var posArgP = a.Vec("position_mm");
                    // Default position: beside the parent's outline, 30 mm clear.
                    var spotP = posArgP != null ? new[] { U.M(posArgP[0]), U.M(posArgP[1]) }
                                : placedAs == "left" ? new[] { po[0] - pw / 2 - gap, cyP }
                                : placedAs == "above" ? new[] { cxP, po[3] + ph / 2 + gap }
                                : placedAs == "below" ? new[] { cxP, po[1] - ph / 2 - gap }
                                : new[] { po[2] + pw / 2 + gap, cyP };
                    // CreateUnfoldedViewAt3 projects from the selected view, so the parent must be
                    // selected first; where the view is dropped relative to the parent sets its
                    // direction.
                    if (!md.Extension.SelectByID2(parent.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                        throw new ToolException("Could not select the parent view.");
                    var createdP = doc.CreateUnfoldedViewAt3(spotP[0], spotP[1], 0, false)
                                   ?? throw new ToolException("SOLIDWORKS could not create the projected view.");
                    d["created"] = createdP.GetName2();
                    break;
                }

                // An auxiliary view normal to a model edge, selected by its id in the parent view.
                case "auxiliary":
                {
                    var parent = Dwg.Find(doc, a.ReqStr("view"));
                    RequireBaseParent(parent, a);
                    // The edge is selected inside the parent view by its id, and
                    // CreateAuxiliaryViewAt2 builds the view from that selection.
                    Dwg.SelectInView(ctx, doc, parent, new[] { a.ReqStr("edge_id") });
                    var po = Layout.Outline(parent);
                    // Default position: to the right of the parent, 20 mm above its top.
                    var posA = a.Vec("position_mm");
                    // The default centre is half a parent width plus 30 mm right of the parent's
                    // right edge and 20 mm above its top. Example: parent x 0.1 to 0.2 and top at
                    // 0.15 give (0.28, 0.17).
                    var spotA = posA != null ? new[] { U.M(posA[0]), U.M(posA[1]) } : new[] { po[2] + (po[2] - po[0]) / 2 + 0.030, po[3] + 0.020 };
                    // The auxiliary label defaults to 'C'.
                    var createdA = (doc.CreateAuxiliaryViewAt2(spotA[0], spotA[1], 0, false, a.Str("name", "C"), true, false) as View)
                                   ?? throw new ToolException("SOLIDWORKS could not create the auxiliary view (pick a straight model edge visible in the parent view).");
                    d["created"] = createdA.GetName2();
                    break;
                }

                default:
                    // An unknown action throws here, before the shared tail runs.
                    throw new ToolException("Unknown action.");
            }

            // The tail runs only for actions that finished without throwing. Rebuilding before the
            // outlines are read makes each view report its updated geometry.
            md.ClearSelection2(true);
            md.ForceRebuild3(false);
            var sheetSize = Layout.SheetSize(doc);
            // Each view is listed with its name, type, parent, scale rounded to four places and
            // outline. on_sheet uses the same 0.001 tolerance as the move checks and is false for
            // a view without an outline.
            d["views"] = Dwg.Views(doc).Select(v =>
            {
                var o = Layout.Outline(v);
                return (object)new Dictionary<string, object>
                {
                    ["name"] = v.GetName2(), ["type"] = Dwg.TypeName(v), ["parent"] = Dwg.Parent(v)?.GetName2(),
                    ["scale"] = U.R(v.ScaleDecimal, 4), ["outline_mm"] = Layout.Mm(o), ["on_sheet"] = o != null && Layout.Inside(o, sheetSize, 0.001)
                };
            }).ToList();
            return ToolResult.Data(d);
        }
    }
}
