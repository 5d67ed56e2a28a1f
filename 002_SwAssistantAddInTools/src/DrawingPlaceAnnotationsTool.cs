using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Moves a view's dimensions and notes to given sheet positions, by dragging each with
    /// SydaVik's own cursor (the engineer sees it walk to the annotation, press the button,
    /// move it and let go) and then reading back where SolidWorks put it: if the drag fell short
    /// or the cursor could not be used, the position is set through the API. A target on another
    /// view, past the frame or in the title block is moved to the nearest free place.
    /// </summary>
    internal sealed class DrawingPlaceAnnotationsTool : SwTool
    {
        /// <summary>
        /// When the SOLIDWORKS window was not on top for a placement pass, cursor control is
        /// not offered again for ten minutes, so a batch of twenty drawings does not ask
        /// twenty times.
        /// </summary>
        static DateTime _cursorRefusedUntil = DateTime.MinValue;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public override string Name { get { return "drawing_place_annotations"; } }
        /// <summary>
        /// SOLIDWORKS calls go through ctx.OnMain, so the sleeps and cursor moves can run on this
        /// thread without blocking it.
        /// </summary>
        public override bool OffMainThread { get { return true; } }

        public override string Description
        {
            get
            {
                return "Move a view's annotations to sheet positions (mm, the text's centre) - by SydaVik's cursor when cursor control is allowed (a real drag the engineer sees; each result is read back and finished through the API if the drag fell short), else through the API. " +
                       "A position on another view, past the frame or in the title block is moved to the nearest free place. Positions from drawing_placement_view.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "view", "placements" },
                    ("view", S.Str("Drawing view name.")),
                    ("placements", S.Arr(S.Obj(new[] { "name", "x_mm", "y_mm" },
                        ("name", S.Str("Annotation name (from drawing_placement_view).")),
                        ("x_mm", S.Num("Sheet x of the text's centre.")),
                        ("y_mm", S.Num("Sheet y of the text's centre."))), "Where each goes.")),
                    ("cursor", S.Bool("Drag with SydaVik's cursor (default true when cursor control is allowed).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var viewName = a.ReqStr("view");
            var placements = a.Objects("placements").Select(p => (name: p.ReqStr("name"), x: U.M(p.ReqNum("x_mm")), y: U.M(p.ReqNum("y_mm")))).ToList();
            var useCursor = a.Bool("cursor", true) && ctx.Settings.AllowUiControl;
            var cursorReason = useCursor ? null : "cursor control is off in Settings";
            // During the ten-minute cooldown the cursor is not tried at all, and the reason is
            // reported.
            if (useCursor && DateTime.UtcNow < _cursorRefusedUntil) { useCursor = false; cursorReason = "SOLIDWORKS was not in front a moment ago"; }
            // If cursor control cannot start, the whole run falls back to the API instead of
            // failing.
            if (useCursor) { try { ScreenControl.Begin(ctx); } catch (ToolException e) { useCursor = false; cursorReason = e.Message; } }

            int byCursor = 0, byApi = 0; var moved = new List<string>(); var failed = new List<string>();
            // These are filled inside the first OnMain call and read by every placement after it.
            // toScreen stays null when the cursor is not used.
            double[] frame = null, title = null; List<double[]> others = null; Func<double, double, System.Drawing.Point> toScreen = null;
            ctx.OnMain(() =>
            {
                var doc = Dwg.Active(ctx); var model = (ModelDoc2)doc;
                var sheetName = "";
                var view = Dwg.FindAnySheet(doc, viewName, out sheetName);
                doc.ActivateSheet(sheetName);
                var anns = Layout.Annotations(doc, false);
                var ob = Placement.Block(view, anns);
                var size = Layout.SheetSize(doc);
                frame = Layout.Border(size);
                // The title block is taken as a rectangle 0.19 wide and 0.07 tall in the sheet's
                // bottom-right corner, in the same [x0, y0, x1, y1] form as the frame.
                title = new[] { size[0] - 0.19, 0, size[0], 0.07 };
                // Outlines that come back null are dropped and are not avoided.
                others = Dwg.Views(doc).Where(v => v.GetName2() != view.GetName2()).Select(Layout.Outline).Where(o => o != null).ToList();
                // Zoom to the view and the targets so both land on the screen: the engineer
                // sees the drag the cursor is about to make.
                var box = new[] { Math.Min(ob[0], placements.Min(p => p.x)) - 0.03, Math.Min(ob[1], placements.Min(p => p.y)) - 0.03, Math.Max(ob[2], placements.Max(p => p.x)) + 0.03, Math.Max(ob[3], placements.Max(p => p.y)) + 0.03 };
                // Clamped to the sheet so the zoom never asks for area outside it.
                box = new[] { Math.Max(0, box[0]), Math.Max(0, box[1]), Math.Min(size[0], box[2]), Math.Min(size[1], box[3]) };
                model.ViewZoomTo2(box[0], box[1], 0, box[2], box[3], 0);
                model.GraphicsRedraw2();
                if (useCursor)
                {
                    // The window's screen origin is added to the mapped point, turning
                    // view-relative pixels into screen coordinates.
                    RECT rect; GetWindowRect(new IntPtr(((ModelView)model.ActiveView).GetViewHWndx64()), out rect);
                    var map = Placement.Map(ctx, model, box, rect.Right - rect.Left, rect.Bottom - rect.Top);
                    toScreen = (mx, my) => { var p = map(mx, my); return new System.Drawing.Point(rect.Left + (int)Math.Round(p.X), rect.Top + (int)Math.Round(p.Y)); };
                }
                return null;
            });
            foreach (var wanted in placements)
            {
                string name = wanted.name; double[] box = null; double[] pos = null; double[][] views = null; double w = 0, h = 0; var dragged = false;
                ctx.OnMain(() =>
                {
                    var doc = Dwg.Active(ctx);
                    var ann = Placement.Find(Layout.Annotations(doc, false), viewName, name);
                    if (ann != null) { box = ann.Box; pos = U.Arr(ann.A.GetPosition()); }
                    // Where the views sit now, so any view the move shifts can be set back.
                    views = Dwg.Views(doc).Select(v => U.Arr(v.Position)).ToArray();
                    return null;
                });
                if (box == null || pos == null) { failed.Add(name + ": not found in " + viewName); continue; }
                w = box[2] - box[0]; h = box[3] - box[1];
                double tx = wanted.x, ty = wanted.y;
                Func<double, double, bool> blocked = (cx, cy) =>
                {
                    var r = new[] { cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2 };
                    // This returns true when the box centred there is blocked:
                    // it leaves the frame, comes within 2 mm of the title block, or comes within 2
                    // mm of another view's outline.
                    return !Layout.InsideRect(r, frame, -0.001) || Layout.Overlap(r, title, 0.002) || others.Any(o => Layout.Overlap(r, o, 0.002));
                };
                if (blocked(tx, ty))
                {
                    var done = false;
                    // Searches outward in rings 2 mm apart, up to about 150 mm, at 24 directions
                    // 15° apart, and takes the first unblocked centre. For example, ring 0.004 at
                    // step 6 tries the point 4 mm straight above the target.
                    for (var ring = 0.002; ring < 0.15 && !done; ring += 0.002)
                        for (var step = 0; step < 24 && !done; step++)
                        {
                            var cx = wanted.x + ring * Math.Cos(step * Math.PI / 12); var cy = wanted.y + ring * Math.Sin(step * Math.PI / 12);
                            if (!blocked(cx, cy)) { tx = cx; ty = cy; done = true; }
                        }
                    if (!done) { failed.Add(string.Format("{0}: no free place near {1:0}, {2:0}", name, U.Mm(wanted.x), U.Mm(wanted.y))); continue; }
                    // Only targets that had to be moved are listed here, with both the chosen and
                    // the requested position.
                    moved.Add(string.Format("{0} -> {1:0}, {2:0} (asked {3:0}, {4:0})", name, U.Mm(tx), U.Mm(ty), U.Mm(wanted.x), U.Mm(wanted.y)));
                }
                var cx0 = (box[0] + box[2]) / 2; var cy0 = (box[1] + box[3]) / 2;
                // Annotations already within 0.5 mm of the target are skipped. They are not
                // counted as placed by cursor or by API.
                if (Math.Abs(tx - cx0) < 0.0005 && Math.Abs(ty - cy0) < 0.0005) continue;
                if (useCursor && toScreen != null)
                {
                    try
                    {
                        // Any ToolException here turns the cursor off for the rest of this run.
                        // Only an inactive or minimized window also starts the ten-minute
                        // cooldown.
                        ScreenControl.WaitForEngineerIdle();
                        ScreenControl.RequireSwInFront(TimeSpan.FromSeconds(5));
                        var from = toScreen(cx0, cy0); var to = toScreen(tx, ty);
                        ScreenControl.RequireSwAt(from, "from"); ScreenControl.RequireSwAt(to, "to");
                        // Walk to it, take hold of the annotation where it is, drag to
                        // the chosen free place and let go - the gesture a person makes
                        // in SOLIDWORKS to move one.
                        RaveCursor.GlideTo(from, "placing " + name, 260);
                        // The engineer's pointer position is saved so it can be restored after the
                        // drag.
                        var pointer = ScreenControl.Pointer();
                        ScreenControl.MoveTo(from); Thread.Sleep(60);
                        ScreenControl.Button("left", true);
                        // Ten steps of 20 ms each. Integer maths: from (100, 200) to (200, 250),
                        // step 5 gives (150, 225).
                        for (var step = 1; step <= 10; step++)
                        {
                            ScreenControl.MoveTo(new System.Drawing.Point(from.X + (to.X - from.X) * step / 10, from.Y + (to.Y - from.Y) * step / 10));
                            Thread.Sleep(20);
                        }
                        ScreenControl.Button("left", false);
                        RaveCursor.GlideTo(to, "placing " + name, 40);
                        ScreenControl.MoveTo(pointer); ScreenControl.MarkOurInput(); Thread.Sleep(120);
                        dragged = true;
                    }
                    catch (ToolException e) { useCursor = false; cursorReason = e.Message; if (e.Message.Contains("not the active window") || e.Message.Contains("minimized")) _cursorRefusedUntil = DateTime.UtcNow.AddMinutes(10); }
                }
                // Set back any view the move shifted, then read back where it landed;
                // if the drag fell short, finish the move through the API.
                var result = (string)ctx.OnMain(() =>
                {
                    var doc = Dwg.Active(ctx); var model = (ModelDoc2)doc;
                    var current = Dwg.Views(doc).ToList();
                    var now = current.Select(v => U.Arr(v.Position)).ToArray();
                    // Views are paired by index, so this relies on Dwg.Views returning them in the
                    // same order as when the snapshot was taken. Any drift above 0.000001 on
                    // either axis is set back.
                    for (int i = 0; i < Math.Min(views.Length, now.Length); i++)
                        if (views[i] != null && now[i] != null && (Math.Abs(views[i][0] - now[i][0]) > 0.000001 || Math.Abs(views[i][1] - now[i][1]) > 0.000001))
                            current[i].Position = views[i];
                    model.ClearSelection2(true);
                    var after = Placement.Find(Layout.Annotations(doc, false), viewName, name);
                    if (after == null || after.Box == null) return "lost";
                    var ab = after.Box; var now2 = new[] { (ab[0] + ab[2]) / 2, (ab[1] + ab[3]) / 2 };
                    // The drag counts only when the text centre landed within 1.5 mm of the target
                    // on both axes. Otherwise the same correction is made through the API.
                    if (dragged && Math.Abs(now2[0] - tx) < 0.0015 && Math.Abs(now2[1] - ty) < 0.0015) return "cursor";
                    var position = U.Arr(after.A.GetPosition());
                    // SetPosition2 moves the annotation's position point, not its box centre, so
                    // the position is shifted by the centre's error. If the centre sits at x 0.100
                    // and the target is 0.105, the position gains 0.005.
                    after.A.SetPosition2(position[0] + tx - now2[0], position[1] + ty - now2[1], 0);
                    return "api";
                });
                // Anything other than "cursor" or "api", meaning "lost", goes to failed.
                if (result == "cursor") byCursor++; else if (result == "api") byApi++; else failed.Add(name + ": lost after the move");
            }
            // Redraw the sheet.
            ctx.OnMain(() => { ((ModelDoc2)Dwg.Active(ctx)).GraphicsRedraw2(); return null; });
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "view", viewName }, { "placed_by_cursor", byCursor }, { "placed_by_api", byApi }, { "moved_to_free_place", moved }, { "failed", failed },
                { "cursor", cursorReason == null ? "used" : "not used: " + cursorReason },
            });
        }
    }

    /// <summary>
    /// Imports the model's annotations (PMI) - dimensions, datums and tolerances - from the
    /// entire model onto the active drawing, and reports what is on the sheet before and after.
    /// Whether what came across is correct is judged afterwards by reading it back and viewing
    /// the sheet.
    /// </summary>
    internal sealed class DrawingPmiTool : SwTool
    {
        public override string Name { get { return "drawing_import_pmi"; } }

        public override string Description
        {
            get
            {
                return "Import supported reviewed model tolerance annotations, datums and GTOLs and return actual drawing associations. SOLIDWORKS 2022 may not transfer DimXpert PMI through this API: zero imported items remains unverified. Use reviewed direct annotations for missing PMI.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "review_basis" },
                    ("review_basis", S.Str("Which model PMI/datums/tolerances were verified against assembly function and engineer answers.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // A review basis that is only whitespace is rejected before anything is imported.
            if (string.IsNullOrWhiteSpace(a.ReqStr("review_basis")))
                throw new ToolException("Review the model PMI before transfer.");
            var doc = Dwg.Active(ctx);
                int beforeCount = Layout.Annotations(doc, false).Count;
                // The terms are summed as bit flags. Each is a distinct power of two, so the sum
                // equals their bitwise OR.
                const int pmiUserPreferences = 2 + 32 + 1048576 + 16777216;
                // The returned array may be null. In that case imported reports 0.
                var transferred = doc.InsertModelAnnotations3(
                    (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                    pmiUserPreferences, true, false, false, false) as object[];
                ((ModelDoc2)doc).ForceRebuild3(false);
                var after = Layout.Annotations(doc, false);

                // The status compares only annotation counts, before and after. It never checks
                // which annotations came across.
                return ToolResult.Data(new {
                    before = beforeCount,
                    after = after.Count,
                    imported = transferred != null ? transferred.Length : 0,
                    dimxpert_transfer_verified = false,
                    status = after.Count > beforeCount ? "transferred_requires_verification"
                                                      : "no_new_annotations_transfer_unverified",
                    annotations = after.Select(x => new { name = x.Name, view = x.View, kind = x.Kind, text = x.Text, features = ManufacturingRequirements.AttachedFeatures(x) }),
                    next = "Verify every planned requirement and expected frame/value. Add direct annotations for missing/unsupported PMI; register drawing_set_requirements and run drawing_check."
                });
            }
    }
}
