/*
 * Renders one drawing view as a picture for placing its annotations, or lists every sheet's views
 * with annotation counts when no view is named. In the picture path the target view's sheet is
 * activated, SOLIDWORKS is zoomed onto the view's box plus a margin, and the window is captured as
 * a bitmap. The bitmap is then overlaid with a grid, view outlines and numbered annotation boxes,
 * using a sheet-to-pixel mapping from Placement.Map. The list path restores the originally active
 * sheet afterwards; the picture path leaves the view's sheet active.
 */
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// What a view and its annotations occupy on the sheet: a point in view space (the view
    /// transform) to a point on the sheet. Taken from the view, or from the zoom box fitted to the picture otherwise.
    /// </summary>
    internal static class Placement
    {
        /// <summary>
        /// Builds a function from sheet coordinates to bitmap pixels. It first tries the active
        /// ModelView transform and checks it on the zoom box corners. Both scales must be positive,
        /// they must agree within 2 percent, and the corners must land no more than 20 percent
        /// outside the picture. Otherwise, or on any exception, it fits the box centred with one
        /// uniform scale.
        /// </summary>
        public static Func<double, double, System.Drawing.PointF> Map(ToolContext ctx, ModelDoc2 doc,
            double[] zoomBox, int w, int h)
        {
            try
            {
                ModelView mv = (ModelView)doc.ActiveView;
                MathUtility mu = (MathUtility)ctx.App.GetMathUtility();
                MathTransform xf = (MathTransform)mv.Transform;
                Func<double, double, System.Drawing.PointF> map = (x, y) =>
                {
                    // Each call creates a point at z = 0, applies the view transform and keeps
                    // only x and y.
                    double[] q = U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(new[] { x, y, 0.0 }))
                        .MultiplyTransform(xf)).ArrayData);
                    return new System.Drawing.PointF((float)q[0], (float)q[1]);
                };
                System.Drawing.PointF a = map(zoomBox[0], zoomBox[1]);
                System.Drawing.PointF b = map(zoomBox[2], zoomBox[3]);
                double sx = (b.X - a.X) / (zoomBox[2] - zoomBox[0]);
                // Uses a.Y - b.Y because pixel y grows downward, so the upper corner b must map
                // above a for a positive scale.
                double sy = (a.Y - b.Y) / (zoomBox[3] - zoomBox[1]);
                if (sx > 0 && sy > 0 && Math.Abs(sx - sy) / sx < 0.02
                    && a.X > -w * 0.2 && b.X < w * 1.2 && b.Y > -h * 0.2 && a.Y < h * 1.2)
                    return map;
            }
            catch
            {
            }
            // Fallback example: zoomBox 0,0,0.2,0.1 with w=1000, h=400 gives s = min(5000, 4000) =
            // 4000 and centre (0.1, 0.05), so (0.2, 0.05) maps to (900, 200).
            double cx = (zoomBox[0] + zoomBox[2]) / 2, cy = (zoomBox[1] + zoomBox[3]) / 2;
            double s = Math.Min(w / (zoomBox[2] - zoomBox[0]), h / (zoomBox[3] - zoomBox[1]));
            return (x, y) => new System.Drawing.PointF((float)(w / 2.0 + (x - cx) * s), (float)(h / 2.0 - (y - cy) * s));
        }

        /// <summary>Sheet bounding box of the view and its own annotations, for the zoom.</summary>
        public static double[] Block(View v, IEnumerable<Layout.Ann> anns)
        {
            // Unions the view outline with boxes of the view's own visible annotations, taking min
            // of the first two entries and max of the last two. It returns null only when no box
            // is left.
            double[] o = Layout.Outline(v);
            var boxes = new List<double[]> { o };
            boxes.AddRange(anns.Where(a => a.View == v.GetName2() && !a.Hidden && a.Box != null).Select(a => a.Box));
            // Drops a null outline so the Min and Max below never read a null box.
            boxes = boxes.Where(b => b != null).ToList();
            return boxes.Count == 0 ? null
                : new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Max(b => b[2]), boxes.Max(b => b[3]) };
        }

        /// <summary>
        /// Prefers an exact view-and-name match; otherwise matches the name with the view compared
        /// case-insensitively, or in any view when view is null.
        /// </summary>
        public static Layout.Ann Find(List<Layout.Ann> anns, string view, string name) =>
            anns.FirstOrDefault(x => x.View == view && x.Name == name)
            ?? anns.FirstOrDefault(x => x.Name == name && (view == null || x.View.Equals(view, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The picture an agent needs to place annotations the way a draftsman would: a view,
    /// zoomed enough to read, with what is already there and where it sits in sheet coordinates.
    /// </summary>
    [Tool]
    internal sealed class DrawingPlacementViewTool : ReadTool
    {
        public override string Name => "drawing_placement_view";
        public override string Description =>
            "A view as a draftsman sees it to place its annotations: zoomed with its dimensions, notes and frames, " +
            "a millimetre grid in sheet coordinates (labels on the edges), each annotation in a red numbered box, " +
            "the view outline in blue and other views in grey. Returns the picture and the list (number, name, kind, " +
            "text, box in sheet mm). Give the positions to drawing_place_annotations.";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("view", S.Str("Drawing view name. Omitted: the list of views on every sheet with how many annotations each has (no picture).")),
            ("margin_mm", S.Num("Space shown around the view and its annotations (default 35).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)drw;

            // List mode: no picture, just per-view annotation counts across all sheets.
            if (!a.Has("view"))
            {
                // Sheets are activated one by one below, so the current sheet is remembered and
                // restored in the finally block even if listing fails.
                string sheet0 = ((Sheet)drw.GetCurrentSheet()).GetName();
                var overview = new List<object>();
                try
                {
                    foreach (string s in drw.GetSheetNames() as string[] ?? Array.Empty<string>())
                    {
                        drw.ActivateSheet(s);
                        // The count filter matches the one used for the numbered boxes, so these
                        // counts equal the highest number the picture would show.
                        var anns = Layout.Annotations(drw, false);
                        foreach (View v in Dwg.Views(drw))
                            overview.Add(new
                            {
                                sheet = s,
                                view = v.GetName2(),
                                annotations = anns.Count(x => x.View == v.GetName2() && !x.Hidden
                                    && x.Box != null && x.Kind != "centermarksym" && x.Kind != "centerline"),
                            });
                    }
                }
                finally
                {
                    try { drw.ActivateSheet(sheet0); } catch { }
                }
                return ToolResult.Data(new Dictionary<string, object> { ["views"] = overview });
            }

            // Finds the view on any sheet and activates that sheet, since annotations and sheet
            // size are read from the active sheet.
            View view = Dwg.FindAnySheet(drw, a.ReqStr("view"), out string sheetName);
            drw.ActivateSheet(sheetName);
            var anns2 = Layout.Annotations(drw, false);
            double[] box = Placement.Block(view, anns2) ?? throw new ToolException("The view has no outline.");
            double[] sheet = Layout.SheetSize(drw);
            double m = U.M(a.Num("margin_mm", 35));
            // Grows the block by the margin on every side and clamps it to the sheet, from 0 up to
            // the sheet width and height.
            double[] zb = {
                Math.Max(0, box[0] - m), Math.Max(0, box[1] - m),
                Math.Min(sheet[0], box[2] + m), Math.Min(sheet[1], box[3] + m)};

            // Zooms to the region and redraws before SaveBMP so the capture shows that region.
            doc.ViewZoomTo2(zb[0], zb[1], 0, zb[2], zb[3], 0);
            doc.GraphicsRedraw2();
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SwAssistant");
            System.IO.Directory.CreateDirectory(dir);
            // A GUID name keeps separate captures from overwriting each other in the shared temp
            // folder.
            string bmp = System.IO.Path.Combine(dir, "place_" + Guid.NewGuid().ToString("N") + ".bmp");
            if (!doc.SaveBMP(bmp, 0, 0) || !System.IO.File.Exists(bmp))
                throw new ToolException("SOLIDWORKS could not capture the view.");

            var list = new List<object>();
            try
            {
                using var shot = new System.Drawing.Bitmap(bmp);
                // Draws on a fresh bitmap rather than the loaded one, since Graphics.FromImage
                // cannot draw on indexed-format images.
                using var img = new System.Drawing.Bitmap(shot.Width, shot.Height);
                using (var g = System.Drawing.Graphics.FromImage(img))
                {
                    g.DrawImage(shot, 0, 0, shot.Width, shot.Height);
                    var map = Placement.Map(ctx, doc, zb, shot.Width, shot.Height);
                    // Maps a sheet box to pixels via its (xmin, ymax) and (xmax, ymin) corners;
                    // Min and Abs give a positive size whatever the orientation.
                    System.Drawing.RectangleF Area(double[] cd)
                    {
                        var A = map(cd[0], cd[3]);
                        var B = map(cd[2], cd[1]);
                        return new System.Drawing.RectangleF(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y),
                            Math.Abs(B.X - A.X), Math.Abs(B.Y - A.Y));
                    }
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var grid = new System.Drawing.Pen(System.Drawing.Color.FromArgb(70, 0, 140, 255), 1))
                    using (var font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold))
                    using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 90, 200)))
                    {
                        // Vertical grid lines every 10 units from the first multiple of 10 at or
                        // past the left edge, labelled every second line. A left edge of 23.4
                        // gives lines at 30, 40, 50 and labels at 40 and 60. Only p.X of each
                        // mapped point is used.
                        for (double x = Math.Ceiling(U.Mm(zb[0]) / 10) * 10; x <= U.Mm(zb[2]); x += 10)
                        {
                            var p = map(U.M(x), zb[3]);
                            g.DrawLine(grid, p.X, 0, p.X, shot.Height);
                            if ((int)x % 20 == 0) g.DrawString(x.ToString("0"), font, brush, p.X + 1, 1);
                        }
                        for (double y = Math.Ceiling(U.Mm(zb[1]) / 10) * 10; y <= U.Mm(zb[3]); y += 10)
                        {
                            var p = map(zb[0], U.M(y));
                            g.DrawLine(grid, 0, p.Y, shot.Width, p.Y);
                            // Labels sit 14 pixels above their horizontal line, at the left edge.
                            if ((int)y % 20 == 0) g.DrawString(y.ToString("0"), font, brush, 1, p.Y - 14);
                        }
                    }
                    using (var others = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 120, 120, 120), 2)
                        { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        foreach (View v in Dwg.Views(drw).Where(x => x.GetName2() != view.GetName2()))
                        {
                            double[] bo = Layout.Outline(v);
                            // Other views are drawn only when their outline overlaps the zoom
                            // region.
                            if (bo != null && Layout.Overlap(bo, zb, 0)) g.DrawRectangle(others, Rect(Area(bo)));
                        }
                    double[] vo = Layout.Outline(view);
                    using (var vp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 0, 90, 255), 2)
                        { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        if (vo != null) g.DrawRectangle(vp, Rect(Area(vo)));
                    // Numbering follows the same filter as the list mode, and each number is
                    // returned as n beside the box it tags.
                    int n = 0;
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 230, 30, 30), 2))
                    using (var font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold))
                    using (var tag = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230, 230, 30, 30)))
                    {
                        foreach (var ann in anns2.Where(x => x.View == view.GetName2() && !x.Hidden && x.Box != null
                            && x.Kind != "centermarksym" && x.Kind != "centerline"))
                        {
                            n++;
                            var r = Area(ann.Box);
                            g.DrawRectangle(pen, Rect(r));
                            string num = n.ToString();
                            var sz = g.MeasureString(num, font);
                            // The red tag sits just outside the box's top-left corner so it does
                            // not cover the annotation.
                            g.FillRectangle(tag, r.X - sz.Width - 1, r.Y - sz.Height + 2, sz.Width, sz.Height - 2);
                            g.DrawString(num, font, System.Drawing.Brushes.White, r.X - sz.Width - 1, r.Y - sz.Height + 1);
                            list.Add(new
                            {
                                n = n,
                                name = ann.Name,
                                kind = ann.Kind,
                                text = Short(ann.Text),
                                box_mm = Layout.Mm(ann.Box),
                                tag = ann.Tag,
                            });
                        }
                    }
                    // The overlay is saved as a temporary PNG, passed to Images.ToPng with 1568,
                    // and deleted whether or not that call succeeds.
                    string png = System.IO.Path.Combine(dir, "place_" + Guid.NewGuid().ToString("N") + ".png");
                    img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] bytes;
                    try { bytes = Images.ToPng(png, 1568); }
                    finally { try { System.IO.File.Delete(png); } catch { } }
                    // Returns region, outline and sheet size through Layout.Mm beside the
                    // annotation list, so positions can be read against the grid.
                    var res = ToolResult.Data(new Dictionary<string, object>
                    {
                        ["view"] = view.GetName2(),
                        ["sheet"] = sheetName,
                        ["region_mm"] = Layout.Mm(zb),
                        ["view_outline_mm"] = Layout.Mm(Layout.Outline(view)),
                        ["sheet_size_mm"] = Layout.Mm(sheet),
                        ["annotations"] = list,
                    });
                    res.AddPng(bytes);
                    return res;
                }
            }
            finally
            {
                // The captured bitmap is deleted on every exit path; deletion errors are ignored.
                try { System.IO.File.Delete(bmp); } catch { }
            }
        }

        /// <summary>
        /// Truncates to whole pixels and keeps width and height at least 1, so a zero-size box
        /// still draws.
        /// </summary>
        private static System.Drawing.Rectangle Rect(System.Drawing.RectangleF r) =>
            new System.Drawing.Rectangle((int)r.X, (int)r.Y, Math.Max(1, (int)r.Width), Math.Max(1, (int)r.Height));

        /// <summary>
        /// Null becomes empty, newlines become spaces, and text over 50 characters is cut to 50
        /// plus an ellipsis, so 60 characters become 51.
        /// </summary>
        private static string Short(string s)
        {
            s = (s ?? "").Replace("\n", " ");
            return s.Length <= 50 ? s : s.Substring(0, 50) + "…";
        }
    }
}
