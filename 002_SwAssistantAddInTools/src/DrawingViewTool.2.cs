/*
 * Handles the drawing_view tool: it reads an action and its arguments and creates, edits, deletes
 * or lists drawing views and sheets in the active drawing. Execute calls ExecuteOnce in a retry
 * loop. If a section or detail without position_mm fails with "No free space", the loop lowers the
 * sheet scale through DrawingSetupTool and tries again, up to two more times. ExecuteOnce clears
 * the selection and dispatches on the action. Creating actions sketch temporary lines or circles
 * in the parent view, select them and call the SOLIDWORKS creation method. After any successful
 * action the drawing is rebuilt and every view's outline is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Stateless tool object: every call works on the drawing returned by Dwg.Active, and the only
    /// shared data are the static orientation list and constants.
    /// </summary>
    internal sealed class DrawingViewTool : SwTool
    {
        public override string Name { get { return "drawing_view"; } }
        public override string Description
        {
            get
            {
                return "Lay out drawing views. EDIT views instead of deleting and recreating them: move, " +
                       "scale, rotate, display, align, crop, edit_section (flip direction, label, partial, " +
                       "depth, exclude fasteners), edit_detail (circle center + radius, label). delete is for " +
                       "a view that adds nothing - it is refused for a view with dependents (sections/details/" +
                       "projections made from it). Parents are base/projected views; sections and details are " +
                       "results, not parents for further sections/projections. Actions: move (center to " +
                       "position_mm), scale ('2:1' or 'sheet'), delete, rename, align (with another view), " +
                       "display (hidden_removed / hidden_visible / shaded), section (full cut " +
                       "vertical/horizontal/at any angle through a point; offset/stepped cut through several " +
                       "points; aligned cut bent at a center point; optional partial, depth-limited, flipped, " +
                       "fasteners excluded), broken_out (local section inside a view: region + depth), crop " +
                       "(keep only a region of a view), break (broken view for long parts), detail (circle around a " +
                       "model/sheet point, radius on the sheet, own scale), projected (from a parent view: " +
                       "left/right/above/below), auxiliary (normal to a model edge id), model (named " +
                       "orientation like *Isometric), add_sheet (new sheet like the current one; new model " +
                       "views go there), sheets (list), activate_sheet (switch to a sheet by name), " +
                       "rename_sheet (current sheet or 'sheet' -> name). New views are placed next to their " +
                       "parent unless position_mm is given. Returns every view's outline so you can check spacing.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                // Only "action" is listed as required; every other property is optional and is
                // read only by the actions whose case uses it.
                return S.Obj(new[] { "action" },
                    ("action", S.Str("What to do. 'layout' re-arranges all views (standard group top-left, " +
                        "details/pictorials in a column clear of the title block).", "layout", "move", "scale",
                        "rotate", "delete", "rename", "align", "display",
                        "edit_section", "edit_detail",
                        "section", "broken_out", "crop", "break", "detail", "projected",
                        "auxiliary", "model", "add_sheet", "sheets", "activate_sheet", "rename_sheet")),
                    ("view", S.Str("The view to act on, or the parent view for section/detail/projected/auxiliary.")),
                    ("position_mm", S.Arr(S.Num(""), "Sheet position [x,y] mm (view center).")),
                    ("scale", S.Str("'2:1', '1:2'… or 'sheet' to follow the sheet scale.")),
                    ("name", S.Str("New name (rename) or label (section/detail, e.g. 'A').")),
                    ("align_with", S.Str("align: the view to align with.")),
                    ("align", S.Str("align: horizontal or vertical.", "horizontal", "vertical")),
                    ("display", S.Str("display mode.", "hidden_removed", "hidden_visible", "shaded",
                        "shaded_edges", "wireframe")),
                    ("cut", S.Str("section: cutting line. vertical/horizontal/angled = one straight line; " +
                        "offset = stepped line through path points; aligned = two legs meeting at the middle " +
                        "path point.", "vertical", "horizontal", "angled", "offset", "aligned")),
                    ("angle_deg", S.Num("section cut=angled: line angle on the sheet, degrees from horizontal. " +
                        "rotate: view rotation on the sheet, degrees counter-clockwise.")),
                    ("delete_dependents", S.Bool("delete: also delete every view derived from this one " +
                        "(asks the engineer). Only when the whole family is wrong.")),
                    ("keep_scale", S.Bool("section/detail: never reduce the sheet scale to make room " +
                        "(default: up to two standard steps smaller).")),
                    ("independent", S.Bool("model: a principal-orientation model view on a sheet that already has a base view " +
                        "(rare - normally project it).")),
                    ("allow_derived_parent", S.Bool("section/projected/auxiliary: allow a section or detail view as the parent " +
                        "(rare, e.g. a removed section of a section).")),
                    ("path_model_mm", S.Arr(S.Arr(S.Num(""), "[x,y,z]"),
                        "section offset/aligned: model points the cutting line passes through, in order " +
                        "(aligned: end, center, end).")),
                    ("path_sheet_mm", S.Arr(S.Arr(S.Num(""), "[x,y]"), "Same as path_model_mm but sheet points.")),
                    ("partial", S.Bool("section: partial section (only the cut region).")),
                    ("flip", S.Bool("section: look the other way.")),
                    ("depth_mm", S.Num("section: section depth (only material within this depth); " +
                        "broken_out: cut depth from the viewer.")),
                    ("exclude_fasteners", S.Bool("section of an assembly: do not cut fasteners (standard practice).")),
                    ("region_sheet_mm", S.Arr(S.Arr(S.Num(""), "[x,y]"),
                        "broken_out/crop: closed polygon on the sheet (alternative to a circle: through_* + radius_mm).")),
                    ("break_positions_mm", S.Arr(S.Num(""),
                        "break: the two break-line positions on the sheet (x for a horizontal break of a long horizontal part, y for vertical).")),
                    ("break_direction", S.Str("break: which way the view is shortened.", "horizontal", "vertical")),
                    ("through_model_mm", S.Arr(S.Num(""), "section/detail: model point [x,y,z] mm the cut passes " +
                        "through / detail is centered on (default: view center).")),
                    ("through_sheet_mm", S.Arr(S.Num(""), "section/detail: sheet point [x,y] mm instead of a model point.")),
                    ("radius_mm", S.Num("detail: circle radius on the sheet (mm).")),
                    ("side", S.Str("projected: where the new view goes relative to the parent.", "right", "left", "above", "below")),
                    ("edge_id", S.Str("auxiliary: model edge id (find_entities on the model) the view looks normal to.")),
                    ("orientation", S.Str("model: named view.", Orientations)),
                    ("sheet", S.Str("activate_sheet / rename_sheet: sheet name (rename default: the current sheet).")));
            }
        }
        /// <summary>
        /// Also feeds the "orientation" enum in the schema. The model action uses its own list of
        /// the six principal names, without the pictorial ones.
        /// </summary>
        private static readonly string[] Orientations = { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom",
            "*Isometric", "*Trimetric", "*Dimetric" };

        // AlignWithView alignment types (swAlignViewTypes_e).
        private const int AlignHorizontal = 2;
        private const int AlignVertical = 3;

        // SetDisplayMode4 modes (swDisplayMode_e).
        private const int DisplayWireframe = 0;
        private const int DisplayHiddenVisible = 1;
        private const int DisplayHiddenRemoved = 2;
        private const int DisplayShaded = 3;
        private const int DisplayShadedEdges = 7;

        /// <summary>
        /// Non-delete actions keep the tool's default Risk. A delete is also left at the default
        /// when AutoFlow is on and delete_dependents is false. A delete with delete_dependents=true
        /// is always Destructive, so the engineer is asked.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            if (a.Str("action", null) == "delete")
            {
                // In this case the delete branch of ExecuteOnce refuses to touch a view that has
                // dependents, so only a single view can go.
                if (!a.Bool("delete_dependents", false) && ctx.Settings.AutoFlow) return Risk;
                return ToolRisk.Destructive;
            }
            return Risk;
        }

        /// <summary>
        /// Called by section, projected and auxiliary before anything is sketched or selected. It
        /// throws when the parent is a derived result, unless allow_derived_parent is true. Detail
        /// skips it, so a detail can be taken from a section.
        /// </summary>
        private static void RequireBaseParent(View parent, Args a)
        {
            // The type name loses "View" and is lowercased for the message, so a type name like
            // "SectionView" reads as "section".
            if (Dwg.IsDerivedResult(parent) && !a.Bool("allow_derived_parent", false))
                throw new ToolException("'" + parent.GetName2() + "' is a " +
                    Dwg.TypeName(parent).Replace("View", "").ToLowerInvariant() + " view. Cut sections and project " +
                    "views from a base or projected view (the view that shows the feature true to size); a detail " +
                    "may be taken from a section. Pass allow_derived_parent=true only for a deliberate exception.");
        }

        /// <summary>
        /// Removes the temporary cutting line or circle when view creation fails, so no stray
        /// sketch stays in the parent view. An empty list returns before the selection is cleared.
        /// </summary>
        private static void DeleteSketch(ModelDoc2 imd, List<SketchSegment> segs)
        {
            if (segs.Count == 0) return;
            imd.ClearSelection2(true);
            // The first Select4 call replaces the selection (append=false) and later ones add to
            // it, so all segments are deleted in one DeleteSelection2 call.
            for (int i = 0; i < segs.Count; i++) segs[i].Select4(i > 0, null);
            imd.Extension.DeleteSelection2(0);
        }

        /// <summary>
        /// A thrown exception or a null both become "". The principal-orientation check in the
        /// model action then treats that view as non-principal instead of failing.
        /// </summary>
        internal static string OrientationName(View x)
        {
            try { return x.GetOrientationName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Retries only the automatic placement of sections and details. attempt 0 and 1 may retry,
        /// so ExecuteOnce runs at most three times and the scale drops at most two standard steps.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string action = a.Str("action");
            var scaleNote = new List<string>();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var result = ExecuteOnce(ctx, a);
                    // Every scale change made by earlier attempts is reported on the final result,
                    // because those changes also moved the other views.
                    if (scaleNote.Count > 0)
                    {
                        result.AddText("Sheet scale reduced to make room: " + string.Join(", ", scaleNote) +
                            ". Check the other views still read well.");
                    }
                    return result;
                }
                catch (ToolException ex) when ((action == "section" || action == "detail")
                    && attempt < 2 && !a.Has("position_mm") && ex.Message.Contains("No free space")
                    && !a.Bool("keep_scale", false))
                {
                    var doc = Dwg.Active(ctx);
                    double[] props = U.Arr(((Sheet)doc.GetCurrentSheet()).GetProperties2());
                    // The code takes sheet properties [2]/[3] as the scale numerator and
                    // denominator, so a 1:2 sheet gives 0.5.
                    double current = props[2] / props[3];
                    // Picks the first entry of the descending list that is strictly below the
                    // current ratio; the 1e-9 margin skips the entry equal to it. Example: current
                    // 1:1 → "1:2"; current 2:1 → "1:1". At 1:50 nothing is smaller, so the
                    // original exception is rethrown.
                    string smaller = new[] { "5:1", "4:1", "3:1", "2:1", "1:1", "1:2", "1:5", "1:10", "1:20", "1:50" }
                        .FirstOrDefault(s => Layout.ParseScale(s)[0] / Layout.ParseScale(s)[1] < current - 1e-9);
                    if (smaller == null) throw;
                    // The scale is changed through DrawingSetupTool with only the scale argument,
                    // and the loop then reruns ExecuteOnce from the start.
                    new DrawingSetupTool().Execute(ctx, new Args(new Dictionary<string, object> { ["scale"] = smaller }));
                    scaleNote.Add(smaller);
                }
            }
        }

        /// <summary>
        /// Runs one action against the active drawing. It fills a result dictionary, and after the
        /// switch it appends a list of every view. Any ToolException aborts before that list is
        /// built.
        /// </summary>
        private ToolResult ExecuteOnce(ToolContext ctx, Args a)
        {
            var doc = Dwg.Active(ctx);
            ModelDoc2 imd = (ModelDoc2)doc;
            string action = a.ReqStr("action");
            var data = new Dictionary<string, object> { ["action"] = action };
            // Clears the selection so the later Select4 and SelectByID2 calls start from an empty
            // selection; creation methods act on what is selected.
            imd.ClearSelection2(true);

            switch (action)
            {
                case "layout":
                    // AutoLayout's keys are merged into the result next to "action".
                    foreach (var kv in Layout.AutoLayout(doc)) data[kv.Key] = kv.Value;
                    break;

                case "sheets":
                    // A null from GetSheetNames gives an empty list instead of an exception.
                    data["sheets"] = (doc.GetSheetNames() as object[] ?? new object[0]).Select(n => Convert.ToString(n)).ToList();
                    data["current"] = ((Sheet)doc.GetCurrentSheet()).GetName();
                    break;

                case "move":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    double[] p = Dwg.Pos(a, "position_mm");
                    // position_mm describes the view center. Dwg.Pos gives the point in the units
                    // of v.Position, as the comparison below assumes.
                    v.Position = new[] { p[0], p[1] };
                    data["view"] = v.GetName2();
                    double[] got = U.Arr(v.Position);
                    // The position is read back. A difference over 0.5e-3 on either axis means the
                    // view is aligned to its parent, which blocks movement across the alignment.
                    if (got != null && (Math.Abs(got[0] - p[0]) > 0.5e-3 || Math.Abs(got[1] - p[1]) > 0.5e-3))
                    {
                        data["note"] = "The view is aligned to its parent, so it only moved along the alignment. " +
                            "Move the parent, or align=none first.";
                    }
                    var sheetNow = Layout.SheetSize(doc);
                    // Checks every view on the sheet, not only the moved one. Each view whose
                    // outline fails Layout.Inside with a 1e-3 tolerance is listed, which can
                    // include the moved view itself.
                    var moved = Dwg.Views(doc).Where(x => { var o = Layout.Outline(x); return o != null && !Layout.Inside(o, sheetNow, 1e-3); })
                        .Select(x => x.GetName2()).ToList();
                    if (moved.Count > 0)
                        data["warning"] = "Views aligned to this one moved with it and are now (partly) off the sheet: " +
                                          string.Join(", ", moved) + ". Move them back or pick another position.";
                    break;
                }

                case "scale":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    string s = a.ReqStr("scale");
                    // UseSheetScale = 1 makes the view follow the sheet scale. Any other text is
                    // parsed as a ratio, e.g. "2:1" → ScaleDecimal 2.0 with the sheet scale turned
                    // off first.
                    if (s == "sheet") v.UseSheetScale = 1;
                    else
                    {
                        double[] r = Layout.ParseScale(s);
                        v.UseSheetScale = 0;
                        v.ScaleDecimal = r[0] / r[1];
                    }
                    data["view"] = v.GetName2();
                    // Reports the scale read back from the view, rounded to four decimals, not the
                    // requested text.
                    data["scale"] = U.R(v.ScaleDecimal, 4);
                    break;
                }

                case "delete":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    string name = v.GetName2();
                    var family = Dwg.Dependents(doc, v);
                    // Dwg.Dependents gives the views derived from this one. If there are any,
                    // deleting needs delete_dependents=true, which AssessRisk also marks
                    // Destructive.
                    if (family.Count > 0 && !a.Bool("delete_dependents", false))
                        throw new ToolException("'" + name + "' is the parent of " + string.Join(", ", family) +
                            " - deleting it deletes them too. Edit it instead (move, scale, rotate, display, " +
                            "align, crop; edit_section / edit_detail on its children). Only if the whole family " +
                            "is wrong: delete_dependents=true (the engineer is asked).");
                    // Dependents are recorded before deleting, since the delete removes them with
                    // the parent.
                    if (family.Count > 0) data["deleted_dependents"] = family;
                    // The view is selected by name as a DRAWINGVIEW and then deleted. A failure in
                    // either step gives the same error.
                    if (!imd.Extension.SelectByID2(name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0) ||
                        !imd.Extension.DeleteSelection2(0))
                        throw new ToolException("Could not delete view '" + name + "'.");
                    data["deleted"] = name;
                    break;
                }

                case "rotate":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    // angle_deg is turned into radians for View.Angle. The value read back is
                    // reported in degrees.
                    v.Angle = U.Rad(a.ReqNum("angle_deg"));
                    data["view"] = v.GetName2();
                    data["angle_deg"] = U.Deg(v.Angle);
                    break;
                }

                case "rename":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    string oldName = v.GetName2();
                    // A false result from SetName2 is reported as a probable name clash.
                    if (!v.SetName2(a.ReqStr("name"))) throw new ToolException("Could not rename (name in use?).");
                    data["renamed"] = oldName + " -> " + v.GetName2();
                    break;
                }

                case "rename_sheet":
                {
                    // A "sheet" argument looks the sheet up by name through the indexer. Otherwise
                    // the current sheet is renamed. A failed lookup is reported before SetName is
                    // called.
                    Sheet sheet = a.Has("sheet") ? doc.Sheet[a.Str("sheet", null)] : (Sheet)doc.GetCurrentSheet();
                    if (sheet == null) throw new ToolException("No sheet '" + a.Str("sheet", null) + "'. Use action=sheets.");
                    string oldName = sheet.GetName();
                    sheet.SetName(a.ReqStr("name"));
                    data["renamed"] = oldName + " -> " + sheet.GetName();
                    break;
                }

                case "edit_section":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    // Only section views return a DrSection. The parent view returns none, so
                    // passing it gives the hint below.
                    var ds = v.GetSection() as DrSection;
                    if (ds == null) throw new ToolException("'" + v.GetName2() + "' is not a section view " +
                        "(give the section view, not its parent).");
                    var changed = new List<string>();
                    // flip toggles the current direction rather than setting it, so two calls with
                    // flip=true restore the original direction.
                    if (a.Bool("flip", false)) { ds.SetReversedCutDirection(!ds.GetReversedCutDirection()); changed.Add("direction flipped"); }
                    string label = a.Str("name", null);
                    if (label != null)
                    {
                        // A non-zero result from SetLabel2 is treated as a refusal.
                        if (ds.SetLabel2(label) != 0) throw new ToolException("Label '" + label + "' was refused (in use?).");
                        changed.Add("label " + label);
                    }
                    // partial, depth_mm and exclude_fasteners apply only when the key is present,
                    // so an omitted option keeps its current value.
                    if (a.Has("partial")) { ds.SetPartialSection(a.Bool("partial", false)); changed.Add("partial " + a.Bool("partial", false)); }
                    if (a.Has("depth_mm")) { ds.SectionDepth = U.M(a.ReqNum("depth_mm")); changed.Add("depth " + a.ReqNum("depth_mm") + " mm"); }
                    if (a.Has("exclude_fasteners")) { ds.ExcludeFasteners = a.Bool("exclude_fasteners", true); changed.Add("exclude fasteners " + a.Bool("exclude_fasteners", true)); }
                    // With no recognised option, nothing has changed and the call fails instead of
                    // reporting success.
                    if (changed.Count == 0) throw new ToolException("edit_section: give flip=true, name (label), partial, depth_mm or exclude_fasteners. " +
                        "A cut in the wrong place: recreate only this section (allowed when it has no dependents).");
                    data["view"] = v.GetName2();
                    data["changed"] = changed;
                    break;
                }

                case "edit_detail":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    var dc = v.GetDetail() as DetailCircle
                        ?? throw new ToolException("'" + v.GetName2() + "' is not a detail view (give the detail view, not its parent).");
                    // The parent is needed to map the new center from model or sheet coordinates
                    // into the parent's view sketch.
                    View parent = Dwg.Parent(v) ?? throw new ToolException("The detail's parent view was not found.");
                    var changed = new List<string>();
                    // Center source in priority order: a model point mapped through the parent
                    // view, then a sheet point in mm converted by U.M, otherwise none.
                    var atSheet = a.Vec("through_model_mm") is double[] m ? Layout.ModelToSheet(ctx, parent, m)
                        : a.Vec("through_sheet_mm") is double[] s2 ? new[] { U.M(s2[0]), U.M(s2[1]) } : null;
                    if (atSheet != null || a.Has("radius_mm"))
                    {
                        // A center without a radius, or a radius without a center, is refused,
                        // because SetParameters takes both together.
                        if (atSheet == null || !a.Has("radius_mm"))
                            throw new ToolException("edit_detail: give both the circle center (through_model_mm or " +
                                "through_sheet_mm) and radius_mm - SOLIDWORKS sets them together.");
                        // SetParameters gets view-sketch coordinates, so the sheet point is
                        // converted first. The radius is converted from mm by U.M.
                        var vs = Layout.SheetToViewSketch(ctx, parent, atSheet[0], atSheet[1]);
                        if (!dc.SetParameters(vs[0], vs[1], U.M(a.ReqNum("radius_mm"))))
                            throw new ToolException("SOLIDWORKS refused the new detail circle.");
                        changed.Add("circle");
                    }
                    string label = a.Str("name", null);
                    if (label != null)
                    {
                        if (!dc.SetLabel(label)) throw new ToolException("Label '" + label + "' was refused.");
                        changed.Add("label " + label);
                    }
                    if (changed.Count == 0) throw new ToolException("edit_detail: give radius_mm + center, or name (label).");
                    data["view"] = v.GetName2();
                    data["changed"] = changed;
                    break;
                }

                case "align":
                {
                    View target = Dwg.Find(doc, a.ReqStr("view"));
                    View withView = Dwg.Find(doc, a.ReqStr("align_with"));
                    // Any value other than "vertical", including an omitted one, gives horizontal
                    // alignment.
                    int kind = a.Str("align", "horizontal") == "vertical" ? AlignVertical : AlignHorizontal;
                    if (!target.AlignWithView(kind, withView))
                        throw new ToolException("SOLIDWORKS refused the alignment.");
                    data["aligned"] = target.GetName2() + " with " + withView.GetName2() + " (" + a.Str("align", "horizontal") + ")";
                    break;
                }

                case "display":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    string d = a.Str("display", "hidden_removed");
                    // Unknown or missing display names fall back to hidden-lines-removed. The
                    // result echoes the requested string, not the mode applied.
                    int mode = d == "hidden_visible" ? DisplayHiddenVisible
                        : d == "shaded" ? DisplayShaded
                        : d == "shaded_edges" ? DisplayShadedEdges
                        : d == "wireframe" ? DisplayWireframe
                        : DisplayHiddenRemoved;
                    v.SetDisplayMode4(false, mode, false, true, false);
                    data["view"] = v.GetName2();
                    data["display"] = d;
                    break;
                }

                case "section":
                case "detail":
                {
                    View parent = Dwg.Find(doc, a.ReqStr("view"));
                    // Only sections must come from a base or projected view; details skip the
                    // check.
                    if (action == "section") RequireBaseParent(parent, a);
                    // Outline is used as [xmin, ymin, xmax, ymax] on the sheet: its center is the
                    // default cut point and its size sets the placement gaps.
                    double[] o = Layout.Outline(parent)
                        ?? throw new ToolException("The parent view has no outline.");
                    double[] c;
                    // The cut or circle center is a model point mapped to the sheet, else a sheet
                    // point in mm, else the middle of the parent's outline.
                    if (a.Vec("through_model_mm") is double[] through3)
                        c = Layout.ModelToSheet(ctx, parent, through3);
                    else if (a.Vec("through_sheet_mm") is double[] through2)
                        c = new[] { U.M(through2[0]), U.M(through2[1]) };
                    else c = new[] { (o[0] + o[2]) / 2, (o[1] + o[3]) / 2 };

                    // Activating the parent makes SketchManager draw the cutting line or circle
                    // inside that view, where the creation call expects it.
                    doc.ActivateView(parent.GetName2());
                    SketchManager sm = imd.SketchManager;
                    double[] sheetNow = Layout.SheetSize(doc);
                    // With position_mm given, automatic placement is skipped, and so is Execute's
                    // scale-reducing retry.
                    double[] wantPos = a.Vec("position_mm") is double[] pp ? new[] { U.M(pp[0]), U.M(pp[1]) } : null;
                    string label = a.Str("name", null);
                    View created;
                    var sketch = new List<SketchSegment>();

                    if (action == "section")
                    {
                        string cutKind = a.Str("cut", "vertical");
                        bool vertical = cutKind == "vertical";
                        // Cutting line on the sheet, extended past the parent's outline.
                        double reach = Math.Sqrt(Math.Pow(o[2] - o[0], 2) + Math.Pow(o[3] - o[1], 2)) / 2 + 4e-3;
                        // Pushes "to" further along the from→to direction by reach, so the end of
                        // the cut overshoots the part. Coincident points return "to" unchanged
                        // instead of dividing by zero.
                        Func<double[], double[], double[]> extend = (from, to) =>
                        {
                            double dx = to[0] - from[0], dy = to[1] - from[1];
                            double len = Math.Sqrt(dx * dx + dy * dy);
                            return len < 1e-9 ? to : new[] { to[0] + dx / len * reach, to[1] + dy / len * reach };
                        };
                        var path = new List<double[]>();
                        if (cutKind == "offset" || cutKind == "aligned")
                        {
                            // Model path points take priority over sheet points when any are
                            // given. Each raw entry is wrapped in a one-key Args so Vec parses it.
                            var pts = a.List("path_model_mm").Count > 0
                                ? a.List("path_model_mm").Select(p => Layout.ModelToSheet(ctx, parent, new Args(new Dictionary<string, object> { ["p"] = p }).Vec("p"))).ToList()
                                : a.List("path_sheet_mm").Select(p => new Args(new Dictionary<string, object> { ["p"] = p }).Vec("p")).Select(q => new[] { U.M(q[0]), U.M(q[1]) }).ToList();
                            // aligned needs end, center, end (3 points); offset needs at least 2.
                            if (pts.Count < (cutKind == "aligned" ? 3 : 2))
                                throw new ToolException(cutKind == "aligned" ? "aligned needs path points: end, center, end." : "offset needs at least 2 path points.");
                            if (cutKind == "offset")
                            {
                                // Stepped cut: extend the first and last segments, insert an
                                // elbow between consecutive points (axis-aligned steps).
                                bool firstH = Math.Abs(pts[1][0] - pts[0][0]) < Math.Abs(pts[1][1] - pts[0][1]);
                                var full = new List<double[]>();
                                for (int i = 0; i < pts.Count; i++)
                                {
                                    if (i > 0)
                                    {
                                        full.Add(firstH ? new[] { pts[i][0], pts[i - 1][1] } : new[] { pts[i - 1][0], pts[i][1] });
                                    }
                                    full.Add(pts[i]);
                                }
                                // Only the two outer ends are extended, away from their
                                // neighbours; the inner points, elbows included, are kept as they
                                // are.
                                path.Add(extend(full[1], full[0]));
                                path.AddRange(full.Skip(1).Take(full.Count - 2));
                                path.Add(extend(full[full.Count - 2], full[full.Count - 1]));
                                if (full.Count == 2) path = new List<double[]> { extend(full[1], full[0]), extend(full[0], full[1]) };
                            }
                            else
                            {
                                // Both legs start at the center point and run past each end point
                                // by reach.
                                path = new List<double[]> { extend(pts[1], pts[0]), pts[1], extend(pts[1], pts[2]) };
                            }
                        }
                        else if (cutKind == "angled")
                        {
                            // The line runs through c at angle_deg, 45 by default, and reaches the
                            // same distance on both sides.
                            double ang = a.Num("angle_deg", 45) * Math.PI / 180;
                            path.Add(new[] { c[0] - Math.Cos(ang) * reach, c[1] - Math.Sin(ang) * reach });
                            path.Add(new[] { c[0] + Math.Cos(ang) * reach, c[1] + Math.Sin(ang) * reach });
                        }
                        else if (vertical)
                        {
                            // Vertical and horizontal cuts go through c and overshoot the outline
                            // by 4e-3 at each end instead of using reach.
                            path.Add(new[] { c[0], o[1] - 4e-3 });
                            path.Add(new[] { c[0], o[3] + 4e-3 });
                        }
                        else
                        {
                            path.Add(new[] { o[0] - 4e-3, c[1] });
                            path.Add(new[] { o[2] + 4e-3, c[1] });
                        }
                        var segs = sketch;
                        for (int i = 0; i + 1 < path.Count; i++)
                        {
                            // Each sheet segment is converted into the parent's view-sketch
                            // coordinates before CreateLine. A null line aborts the section.
                            var p0 = Layout.SheetToViewSketch(ctx, parent, path[i][0], path[i][1]);
                            var p1 = Layout.SheetToViewSketch(ctx, parent, path[i + 1][0], path[i + 1][1]);
                            segs.Add(sm.CreateLine(p0[0], p0[1], 0, p1[0], p1[1], 0)
                                ?? throw new ToolException("Could not sketch the section line in the view."));
                        }
                        imd.ClearSelection2(true);
                        // All cutting segments are selected together: the first call replaces the
                        // selection and later ones append. CreateSectionViewAt5 works from that
                        // selection.
                        for (int i = 0; i < segs.Count; i++) segs[i].Select4(i > 0, null);

                        // halfSpan and cutDepth are the footprint handed to the free-spot search.
                        // For a horizontal cut the depth is max(20 mm, scale × 20 mm + 10 mm); at
                        // scale 1 that is 30 mm.
                        double width = o[2] - o[0], height = o[3] - o[1];
                        bool straight = cutKind == "vertical" || cutKind == "horizontal";
                        double halfSpan = straight ? width : Math.Max(width, height);
                        double cutDepth = straight ? (vertical ? height : Math.Max(0.020, parent.ScaleDecimal * 0.02 + 0.010))
                            : Math.Max(width, height);
                        IEnumerable<double[]> offsets;
                        // Vertical cuts try spots right and left of the parent, one and two steps
                        // away, centered on the parent's height. Example: width 100 mm, xmax 200
                        // mm → k=1 gives x = 280 mm, k=2 gives x = 360 mm.
                        if (vertical)
                            offsets = new[] { 1, -1, 2, -2 }.Select(k => new[] { k > 0 ? o[2] + (width / 2 + 0.030) * k : o[0] + (width / 2 + 0.030) * k, (o[1] + o[3]) / 2 });
                        else if (straight)
                            offsets = new[] { -1, 1, -2, 2, -3 }.Select(k => new[] { (o[0] + o[2]) / 2, k < 0 ? o[1] + (height / 2 + 0.030) * k : o[3] + (height / 2 + 0.030) * k });
                        else
                        {
                            // Other cuts step along the normal of the first path segment on
                            // alternating sides. Each step is reach + halfSpan/2 + 20 mm; the 1e-9
                            // floor avoids a zero length.
                            double dx = path[1][0] - path[0][0], dy = path[1][1] - path[0][1];
                            double nL = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
                            double nx = -dy / nL, ny = dx / nL;
                            double step = reach + halfSpan / 2 + 0.020;
                            offsets = new[] { 1, -1, 2, -2 }.Select(k => new[] { c[0] + nx * step * k, c[1] + ny * step * k }).ToList();
                        }
                        // overflow is set only when no candidate near the parent fit but the
                        // sheet-wide grid found a spot. It then adds the 1 bit to opts.
                        bool overflow = false;
                        if (wantPos == null)
                        {
                            wantPos = Layout.FreeSpotOrNull(doc, halfSpan, cutDepth, offsets);
                            if (wantPos == null)
                            {
                                wantPos = Layout.FreeSpotOrNull(doc, halfSpan, cutDepth, Layout.Grid(doc, halfSpan, cutDepth));
                                overflow = wantPos != null;
                            }
                            // Removes the sketched line before throwing. Execute's retry matches
                            // this "No free space" text and tries again at a smaller sheet scale.
                            if (wantPos == null) { DeleteSketch(imd, sketch); throw new ToolException("No free space on this sheet for the section " +
                                "view - add a sheet (action=add_sheet), reduce the scale, or give position_mm."); }
                        }
                        // Section options: 2 = flipped, 16 = partial, 64 = exclude fasteners.
                        int opts = (a.Bool("partial", false) ? 16 : 0)
                            | (a.Bool("flip", false) ? 2 : 0)
                            | (a.Bool("exclude_fasteners", false) ? 64 : 0)
                            | (overflow ? 1 : 0);
                        // The label defaults to "A". The depth argument is 0 unless depth_mm is
                        // given.
                        created = doc.CreateSectionViewAt5(wantPos[0], wantPos[1], 0, label ?? "A",
                            opts, null, a.Has("depth_mm") ? U.M(a.ReqNum("depth_mm")) : 0) as View;
                    }
                    else
                    {
                        // Detail circle centered on the cut point.
                        double radius = U.M(a.Num("radius_mm", 8));
                        double[] ctv = Layout.SheetToViewSketch(ctx, parent, c[0], c[1]);
                        SketchSegment circ = sm.CreateCircleByRadius(ctv[0], ctv[1], 0, radius)
                            ?? throw new ToolException("Could not sketch the detail circle in the view.");
                        sketch.Add(circ);
                        imd.ClearSelection2(true);
                        circ.Select4(false, null);
                        // Falls back to twice the parent's scale over 1 when ParseScale returns
                        // null, e.g. when no scale is given.
                        double[] sc = Layout.ParseScale(a.Str("scale") ?? "")
                            ?? new[] { parent.ScaleDecimal * 2, 1.0 };   // detail scale: default double the field
                        // Space the detail needs on the sheet: the circle's diameter rescaled from
                        // parent to detail scale, plus 20 mm. Example: radius 8 mm, 2:1 detail,
                        // parent 1:1 → 2 × 8 × 2 / 1 + 20 = 52 mm.
                        double span = 2 * radius * sc[0] / sc[1] / Math.Max(1e-9, parent.ScaleDecimal) + 0.020;   // at field scale + margin
                        // Refused when span exceeds 45% of the sheet's shorter side. Example: a
                        // 420 × 297 mm sheet gives a limit of 133.65 mm.
                        if (span > Math.Min(sheetNow[0], sheetNow[1]) * 0.45)
                        { DeleteSketch(imd, sketch); throw new ToolException(string.Format("The detail would be {0:0} mm across at {1}:{2} - use " +
                                "a smaller radius_mm or scale.", U.Mm(span), sc[0], sc[1])); }
                        // Without position_mm the detail goes at a grid spot with a footprint of
                        // span wide and span + 12 mm tall.
                        wantPos = wantPos ?? Layout.FreeSpot(doc, span, span + 0.012, Layout.Grid(doc, span, span + 0.012));
                        created = doc.CreateDetailViewAt4(wantPos[0], wantPos[1], 0, 0, sc[0], sc[1], label ?? "B",
                            1, true, false, false, 5) as View;
                    }
                    // A null view usually means the cut line or circle misses the model. The
                    // sketch is removed so a retry starts clean.
                    if (created == null) { DeleteSketch(imd, sketch); throw new ToolException("SOLIDWORKS could not create the " + action +
                        " view (does the cut/circle cross the part in '" + parent.GetName2() + "'?)." ); }
                    data["created"] = created.GetName2();
                    data["cut_or_center_mm"] = Layout.Mm(c);
                    break;
                }

                case "broken_out":
                case "crop":
                {
                    View parent = Dwg.Find(doc, a.ReqStr("view"));
                    double[] o = Layout.Outline(parent)
                        ?? throw new ToolException("The parent view has no outline.");
                    doc.ActivateView(parent.GetName2());
                    SketchManager sm = imd.SketchManager;
                    var segs = new List<SketchSegment>();
                    // With three or more region points, a closed polygon is drawn; the (i + 1) %
                    // Count index joins the last point back to the first. Otherwise a circle is
                    // drawn.
                    if (a.List("region_sheet_mm").Count >= 3)
                    {
                        var poly = a.List("region_sheet_mm").Select(p => new Args(new Dictionary<string, object> { ["p"] = p }).Vec("p"))
                            .Select(q => Layout.SheetToViewSketch(ctx, parent, U.M(q[0]), U.M(q[1]))).ToList();
                        for (int i = 0; i < poly.Count; i++)
                        {
                            var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                            segs.Add(sm.CreateLine(p0[0], p0[1], 0, p1[0], p1[1], 0) ?? throw new ToolException("Could not sketch the region."));
                        }
                    }
                    else
                    {
                        // The circle center uses the same priority as section/detail, and its
                        // radius defaults to 10 mm.
                        double[] c = a.Vec("through_model_mm") is double[] m ? Layout.ModelToSheet(ctx, parent, m)
                            : a.Vec("through_sheet_mm") is double[] s2 ? new[] { U.M(s2[0]), U.M(s2[1]) }
                            : new[] { (o[0] + o[2]) / 2, (o[1] + o[3]) / 2 };
                        double[] ctv = Layout.SheetToViewSketch(ctx, parent, c[0], c[1]);
                        segs.Add(sm.CreateCircleByRadius(ctv[0], ctv[1], 0, U.M(a.Num("radius_mm", 10)))
                            ?? throw new ToolException("Could not sketch the region circle."));
                    }
                    imd.ClearSelection2(true);
                    // The region outline is selected, first segment replacing and the rest
                    // appending, because both CreateBreakOutSection and Crop act on the selected
                    // sketch.
                    for (int i = 0; i < segs.Count; i++) segs[i].Select4(i > 0, null);

                    if (action == "broken_out")
                    {
                        // depth_mm is required here (ReqNum) and is converted to meters.
                        if (!doc.CreateBreakOutSection(U.M(a.ReqNum("depth_mm"))))
                            throw new ToolException("SOLIDWORKS could not create the broken-out section " +
                                "(region must lie on the part; depth from the viewer in mm).");
                        data["created"] = parent.GetName2() + " (broken-out section)";
                    }
                    else
                    {
                        // A non-zero Crop result is accepted when the view afterwards reports
                        // itself cropped.
                        if (parent.Crop() != 0 && !parent.IsCropped())
                            throw new ToolException("SOLIDWORKS could not crop the view with this region.");
                        data["created"] = parent.GetName2() + " (cropped)";
                    }
                    break;
                }

                case "break":
                {
                    View v = Dwg.Find(doc, a.ReqStr("view"));
                    double[] bp = a.Vec("break_positions_mm") is double[] a2 ? a2
                        : throw new ToolException("Provide break_positions_mm [first, second] on the sheet.");
                    if (bp.Length < 2) throw new ToolException("break_positions_mm needs two values.");
                    bool horizontal = a.Str("break_direction", "horizontal") == "horizontal";
                    // Break positions are passed relative to the view's position; if the position
                    // cannot be read, the origin is used.
                    double[] origin = U.Arr(v.Position) ?? new[] { 0.0, 0.0 };
                    // Both components are computed from the same sheet value; only the one
                    // matching the break direction is passed to InsertBreak3.
                    double[] p1 = { U.M(bp[0]) - origin[0], U.M(bp[0]) - origin[1] };
                    double[] p2 = { U.M(bp[1]) - origin[0], U.M(bp[1]) - origin[1] };
                    imd.ClearSelection2(true);
                    // The view is selected by name before inserting the break.
                    imd.Extension.SelectByID2(v.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                    object seg = v.InsertBreak3(horizontal ? 2 : 1, horizontal ? p1[0] : p1[1], horizontal ? p2[0] : p2[1], 2, 1, false);
                    if (seg == null)
                        throw new ToolException("SOLIDWORKS could not insert the break (positions must lie inside the view).");
                    // BreakView is called after the break lines are inserted, only when
                    // InsertBreak3 returned an object.
                    doc.BreakView();
                    data["created"] = v.GetName2() + " (broken)";
                    break;
                }

                case "activate_sheet":
                {
                    string name = a.ReqStr("sheet");
                    // A false result from ActivateSheet is reported as an unknown sheet name.
                    if (!doc.ActivateSheet(name)) throw new ToolException("No sheet '" + name + "'. Use action=sheets.");
                    data["current"] = ((Sheet)doc.GetCurrentSheet()).GetName();
                    break;
                }

                case "model":
                {
                    var doc2 = (DrawingDoc)doc;
                    // GetViews is treated as an array of arrays of views. The first non-empty
                    // referenced model name is used as the model for the new view. No named model
                    // means no drawing has been created yet.
                    string part = (doc.GetViews() as object[] ?? new object[0]).OfType<object[]>().SelectMany(vs => vs.OfType<View>())
                        .Select(x => x.GetReferencedModelName()).FirstOrDefault(n => !string.IsNullOrEmpty(n))
                        ?? throw new ToolException("Create the drawing first.");
                    string orientation = a.Str("orientation", "*Isometric");
                    // A standard sheet has ONE base view + ITS OWN projected views (and sections/
                    // details from them). A second principal-orientation model view on a sheet
                    // that already has a base view is refused unless independent=true.
                    string[] principal = { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom" };
                    // Only the six principal orientations are checked; pictorial orientations like
                    // *Isometric always pass. A base view here is a non-sheet view with no parent
                    // and a principal orientation name.
                    if (principal.Contains(orientation) && !a.Bool("independent", false))
                    {
                        View basePartView = Dwg.Views(doc).FirstOrDefault(x => x.Type != (int)swDrawingViewTypes_e.swDrawingSheet
                            && Dwg.Parent(x) == null && principal.Contains(OrientationName(x)));
                        if (basePartView != null)
                            throw new ToolException("This sheet already has the base view '" + basePartView.GetName2() +
                                "' (" + OrientationName(basePartView) + "). Principal views are PROJECTED from it (action=projected, " +
                                "side=left/right/above/below) so they stay aligned and in projection; sections are cut " +
                                "from it or its projections. A separate principal model view belongs on a sheet without a " +
                                "base view (independent=true only for a deliberate exception).");
                    }
                    // Without position_mm the view goes at 80% of the sheet width and 70% of its
                    // height.
                    double[] p = a.Vec("position_mm") is double[] q0 ? new[] { U.M(q0[0]), U.M(q0[1]) }
                        : new[] { Layout.SheetSize(doc)[0] * 0.8, Layout.SheetSize(doc)[1] * 0.7 };
                    View v = doc2.CreateDrawViewFromModelView3(part, orientation, p[0], p[1], 0)
                        ?? throw new ToolException("Could not create the " + orientation + " view.");
                    string sc = a.Str("scale");
                    // With "sheet" or no scale, the view keeps the scale it was created with;
                    // otherwise the ratio is applied as in the scale action.
                    if (sc != null && sc != "sheet")
                    {
                        double[] r = Layout.ParseScale(sc);
                        v.UseSheetScale = 0; v.ScaleDecimal = r[0] / r[1];
                    }
                    data["created"] = v.GetName2();
                    break;
                }

                case "add_sheet":
                {
                    var cur = (Sheet)doc.GetCurrentSheet();
                    // The new sheet copies the current sheet's properties. Indices 0–1 are passed
                    // as ints, index 4 as a bool (> 0.5), and indices 2–3 and 5–6 as they are.
                    var p = U.Arr(cur.GetProperties2());
                    var names = (doc.GetSheetNames() as object[] ?? new object[0]).Select(n => Convert.ToString(n)).ToList();
                    // The default name counts the existing sheets; with two sheets it is "Sheet3".
                    string name = a.Str("name", "Sheet" + (names.Count + 1));
                    if (!doc.NewSheet4(name, (int)p[0], (int)p[1], p[2], p[3], p[4] > 0.5,
                        cur.GetTemplateName() ?? "", p[5], p[6], "", 0, 0, 0, 0, 0, 0))
                        throw new ToolException("SOLIDWORKS could not add a sheet.");
                    // The new sheet is activated so later model views land on it.
                    doc.ActivateSheet(name);
                    data["created"] = name;
                    data["hint"] = "The new sheet is active: add model views (action=model) and their " +
                                   "sections/details here.";
                    break;
                }

                case "projected":
                {
                    View parent = Dwg.Find(doc, a.ReqStr("view"));
                    RequireBaseParent(parent, a);
                    double[] o = Layout.Outline(parent) ?? throw new ToolException("The parent view has no outline.");
                    double w = o[2] - o[0], h = o[3] - o[1];
                    double cx = (o[0] + o[2]) / 2, cy = (o[1] + o[3]) / 2;
                    string side = a.Str("side", "right");
                    // Default placement is one half-width or half-height of the parent plus 30 mm
                    // beyond the outline edge on the chosen side. Example: outline x from 50 to
                    // 150 mm, side right → center x = 200 mm + 30 mm = 230 mm.
                    double[] pos = a.Vec("position_mm") is double[] pp ? new[] { U.M(pp[0]), U.M(pp[1]) }
                        : side == "left" ? new[] { o[0] - w / 2 - 0.030, cy }
                        : side == "above" ? new[] { cx, o[3] + h / 2 + 0.030 }
                        : side == "below" ? new[] { cx, o[1] - h / 2 - 0.030 }
                        : new[] { o[2] + w / 2 + 0.030, cy };
                    // CreateUnfoldedViewAt3 projects from the selected view, so the parent must be
                    // selected first.
                    if (!imd.Extension.SelectByID2(parent.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                        throw new ToolException("Could not select the parent view.");
                    View created = doc.CreateUnfoldedViewAt3(pos[0], pos[1], 0, false)
                        ?? throw new ToolException("SOLIDWORKS could not create the projected view.");
                    data["created"] = created.GetName2();
                    break;
                }

                case "auxiliary":
                {
                    View parent = Dwg.Find(doc, a.ReqStr("view"));
                    RequireBaseParent(parent, a);
                    string edgeId = a.ReqStr("edge_id");
                    // Selects the model edge inside the parent; CreateAuxiliaryViewAt2 creates the
                    // view normal to the selected edge.
                    Dwg.SelectInView(ctx, doc, parent, new[] { edgeId });
                    double[] o = Layout.Outline(parent);
                    // The default spot is half the parent's width plus 30 mm to the right of its
                    // right edge, and 20 mm above its top edge.
                    double[] sp = a.Vec("position_mm") is double[] pp ? new[] { U.M(pp[0]), U.M(pp[1]) }
                        : new[] { o[2] + (o[2] - o[0]) / 2 + 0.030, o[3] + 0.020 };
                    View created = doc.CreateAuxiliaryViewAt2(sp[0], sp[1], 0, false,
                        a.Str("name", "C"), true, false) as View
                        ?? throw new ToolException("SOLIDWORKS could not create the auxiliary view (pick a " +
                            "straight model edge visible in the parent view).");
                    data["created"] = created.GetName2();
                    break;
                }

                default:
                    throw new ToolException("Unknown action.");
            }

            // After every action the selection is cleared and the drawing rebuilt, so the reported
            // outlines reflect the change.
            imd.ClearSelection2(true);
            imd.ForceRebuild3(false);
            double[] sheetSize = Layout.SheetSize(doc);
            // Every view is listed with its parent and 4-decimal scale. on_sheet is false when the
            // outline is missing or fails Layout.Inside with a 1e-3 tolerance.
            data["views"] = Dwg.Views(doc).Select(v =>
            {
                double[] o = Layout.Outline(v);
                return (object)new Dictionary<string, object>
                {
                    ["name"] = v.GetName2(),
                    ["type"] = Dwg.TypeName(v),
                    ["parent"] = Dwg.Parent(v) != null ? Dwg.Parent(v).GetName2() : null,
                    ["scale"] = U.R(v.ScaleDecimal, 4),
                    ["outline_mm"] = Layout.Mm(o),
                    ["on_sheet"] = o != null && Layout.Inside(o, sheetSize, 1e-3)
                };
            }).ToList();
            return ToolResult.Data(data);
        }
    }
}
