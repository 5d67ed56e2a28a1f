/*
 * Captures screenshots of the active document and returns them as labelled PNG images in one
 * ToolResult. Execute first records the active view's orientation, translation and scale. It then
 * goes through the requested names in order. For each name it builds an eight-cell sheet through
 * ViewSheet, zooms a drawing to a region or to fit, or switches to a standard view id. It then has
 * SOLIDWORKS write a temporary BMP, which it converts and deletes. A finally block puts the
 * recorded view state back whether the captures succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Screenshots of the active model from standard view directions. The captures go into the
    /// agent's context so it can see what it is building. The user's view is restored afterwards.
    /// </summary>
    internal sealed class CaptureViewsTool : ReadTool
    {
        public override string Name
        {
            get { return "capture_views"; }
        }

        public override string Description
        {
            get
            {
                return "Screenshots of the active model from standard view directions (zoomed to fit). " +
                       "views ['sheet'] gives ONE labelled picture of eight views (isometric, rear " +
                       "isometric, front, back, left, right, top, bottom) - the whole part at a glance, " +
                       "the cheapest way to check a build. The user's view is restored afterwards.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // Only a drawing captured with 'current' reads sheet, drawing_view and
                // region_sheet_mm; every other view ignores them.
                return S.Obj(S.None,
                    ("views", S.Arr(
                        S.Str("View", new[] { "sheet", "isometric", "front", "back", "left", "right", "top", "bottom", "trimetric", "dimetric", "current" }),
                        "Views to capture. 'sheet' = one picture of eight labelled views. Default: isometric, front, top, right.")),
                    ("max_size_px", S.Int("Longest image side in pixels (default 1024).")),
                    ("sheet", S.Str("Drawing: the sheet to look at (default: the active one).")),
                    ("drawing_view", S.Str("Drawing: zoom to this view (its name) with its annotations around it - to SEE what you changed.")),
                    ("region_sheet_mm", S.Arr(S.Num("mm"), "Drawing: zoom to this part of the sheet [x1, y1, x2, y2] (sheet mm, origin bottom-left) - small text becomes readable."))
            );
            }
        }

        // SOLIDWORKS standard view constants (swStandardViews_e).
        private static readonly Dictionary<string, int> ViewIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "front", 1 }, { "back", 2 }, { "left", 3 }, { "right", 4 }, { "top", 5 },
            { "bottom", 6 }, { "isometric", 7 }, { "trimetric", 8 }, { "dimetric", 9 }
        };

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var views = a.StrList("views");
            // An empty or missing list falls back to four views.
            if (views.Count == 0)
            {
                views = new List<string> { "isometric", "front", "top", "right" };
            }
            // Clamps the longest side to 256..1568 px, so a request of 4000 becomes 1568 and one
            // of 100 becomes 256.
            int maxSize = Math.Max(256, Math.Min(1568, a.Int("max_size_px", 1024)));

            // A null view (active view not a ModelView) means nothing is recorded and the finally
            // block restores nothing.
            var view = doc.ActiveView as ModelView;
            MathTransform originalOrientation = null;
            MathVector originalTranslation = null;
            double originalScale = 0;
            try
            {
                // If any read throws, originalOrientation can stay null, and the restore below is
                // then skipped.
                originalOrientation = view != null ? view.Orientation3 as MathTransform : null;
                originalTranslation = view != null ? view.Translation3 as MathVector : null;
                originalScale = view != null ? view.Scale2 : 0;
            }
            catch
            {
                // View state is best-effort.
            }

            var result = new ToolResult();
            // Shared scratch folder under the system temp path; CreateDirectory does nothing when
            // it already exists.
            var tempDir = Path.Combine(Path.GetTempPath(), "SwAssistant");
            Directory.CreateDirectory(tempDir);

            try
            {
                // Lower-casing lets 'Sheet' or 'CURRENT' match the literal checks below; ViewIds
                // is case-insensitive anyway.
                foreach (string requested in views.Select(v => v.ToLowerInvariant()))
                {
                    if (requested == "sheet")
                    {
                        if (doc is DrawingDoc)
                        {
                            throw new ToolException("The view sheet is for parts and assemblies - use views ['current'] for a drawing.");
                        }
                        // maxSize is already at most 1568, so the sheet width is always 1568:
                        // cells of 392 x 305 px on a 1568 x 610 picture.
                        result.AddText("View sheet: isometric, rear isometric, front, back, left, right, top, bottom (labelled)").AddPng(
                            ViewSheet(doc, view, tempDir, Math.Max(maxSize, 1568)));
                        // The sheet produces its own image, so the single-view capture below is
                        // skipped for it.
                        continue;
                    }
                    // For a part or assembly 'current' leaves the view untouched and captures it
                    // as the user left it; only drawings are zoomed here.
                    if (requested == "current")
                    {
                        var drawing = doc as DrawingDoc;
                        if (drawing != null)
                        {
                            string sheet = a.Str("sheet");
                            // Switching sheets happens before any zoom, so the region applies to
                            // the requested sheet.
                            if (sheet != null && !drawing.ActivateSheet(sheet))
                            {
                                throw new ToolException("No sheet '" + sheet + "'.");
                            }
                            // Optional crop: the region of interest for readability (sheet mm).
                            double[] region = null;
                            string viewName = a.Str("drawing_view");
                            if (viewName != null)
                            {
                                // The outline is in metres, since 0.025 is a 25 mm margin on each
                                // side. For example, [0.1, 0.05, 0.2, 0.15] becomes [0.075, 0.025,
                                // 0.225, 0.175].
                                double[] outline = Layout.Outline(Dwg.Find(drawing, viewName))
                                    ?? throw new ToolException("'" + viewName + "' has no outline.");
                                region = new[] { outline[0] - 0.025, outline[1] - 0.025, outline[2] + 0.025, outline[3] + 0.025 };
                            }
                            else if (a.List("region_sheet_mm").Count == 4)
                            {
                                // Converts mm to metres, using the invariant culture so a string
                                // such as "12.5" parses the same in every locale.
                                double[] r = a.List("region_sheet_mm").Select(x => Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture) / 1000.0).ToArray();
                                // Normalises the corners, so [200, 150, 100, 50] mm becomes [0.1,
                                // 0.05, 0.2, 0.15] m.
                                region = new[] { Math.Min(r[0], r[2]), Math.Min(r[1], r[3]), Math.Max(r[0], r[2]), Math.Max(r[1], r[3]) };
                            }
                            if (region != null)
                            {
                                // Without a region the whole sheet is fitted instead.
                                doc.ViewZoomTo2(region[0], region[1], 0, region[2], region[3], 0);
                            }
                            else
                            {
                                doc.ViewZoomtofit2();
                            }
                            if (region != null)
                            {
                                // Reports the region back in mm, x range first and then y range,
                                // for example "x 75-225 mm, y 25-175 mm".
                                result.AddText(string.Format(
                                    "Region: sheet x {0:0}-{1:0} mm, y {2:0}-{3:0} mm",
                                    region[0] * 1000, region[2] * 1000, region[1] * 1000, region[3] * 1000));
                            }
                        }
                    }
                    else
                    {
                        int viewId;
                        // Any name other than 'sheet', 'current' or a ViewIds key throws. This
                        // ends the loop and discards the images gathered so far, though the view
                        // is still restored.
                        if (!ViewIds.TryGetValue(requested, out viewId))
                        {
                            throw new ToolException("Unknown view '" + requested + "'.");
                        }
                        doc.ShowNamedView2("", viewId);
                        // Fitting after each orientation change keeps the whole model in frame
                        // whatever the previous zoom.
                        doc.ViewZoomtofit2();
                    }
                    // Redraw before saving so the bitmap shows the new orientation and zoom.
                    doc.GraphicsRedraw2();

                    // A GUID name keeps concurrent or leftover captures from colliding.
                    string bmp = Path.Combine(tempDir, "view_" + Guid.NewGuid().ToString("N") + ".bmp");
                    // Both the return value and the file's presence are checked before reading it.
                    if (!doc.SaveBMP(bmp, 0, 0) || !File.Exists(bmp))
                    {
                        throw new ToolException("SOLIDWORKS could not capture the " + requested + " view.");
                    }
                    try
                    {
                        // Images.ToPng scales to maxSize; the finally block deletes the BMP even
                        // if conversion throws.
                        result.AddText("View: " + requested).AddPng(Images.ToPng(bmp, maxSize));
                    }
                    finally
                    {
                        // A file that cannot be deleted is left in the temp folder rather than
                        // failing the tool.
                        try { File.Delete(bmp); } catch { }
                    }
                }
            }
            finally
            {
                // Restore the user's view.
                try
                {
                    // Orientation, translation and scale are set back together, then redrawn so
                    // the user sees the restored view at once.
                    if (view != null && originalOrientation != null)
                    {
                        view.Orientation3 = originalOrientation;
                        view.Translation3 = originalTranslation;
                        view.Scale2 = originalScale;
                        doc.GraphicsRedraw2();
                    }
                }
                catch
                {
                    // Best effort.
                }
            }
            return result;
        }

        /// <summary>
        /// Eight views in one picture, each with its name - the whole part at a glance.
        /// Rear isometric is the isometric view turned 180 degrees about the vertical axis.
        /// </summary>
        private static byte[] ViewSheet(ModelDoc2 doc, ModelView view, string dir, int width)
        {
            // Each entry is a label, a standard view id and a rear flag. Rear isometric reuses the
            // isometric id and is then turned.
            var views = new List<Tuple<string, int, bool>>
            {
                Tuple.Create("ISOMETRIC", (int)swStandardViews_e.swIsometricView, false),
                Tuple.Create("REAR ISOMETRIC", (int)swStandardViews_e.swIsometricView, true),
                Tuple.Create("FRONT", (int)swStandardViews_e.swFrontView, false),
                Tuple.Create("BACK", (int)swStandardViews_e.swBackView, false),
                Tuple.Create("LEFT", (int)swStandardViews_e.swLeftView, false),
                Tuple.Create("RIGHT", (int)swStandardViews_e.swRightView, false),
                Tuple.Create("TOP", (int)swStandardViews_e.swTopView, false),
                Tuple.Create("BOTTOM", (int)swStandardViews_e.swBottomView, false)
            };
            // Four columns of width/4. Cells are 0.78 as tall as wide, so 1568 gives 392 x 305.
            int cell = width / 4;
            int cellH = (int)(cell * 0.78);
            // Four columns by two rows; the list's first four entries form the top row.
            using (var sheet = new Bitmap(cell * 4, cellH * 2))
            using (var g = Graphics.FromImage(sheet))
            using (var label = new Font("Arial", 11f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var line = new Pen(Color.FromArgb(200, 200, 200)))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                // Bicubic interpolation keeps the downscaled screenshots legible.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                for (int i = 0; i < views.Count; i++)
                {
                    string name = views[i].Item1;
                    int viewId = views[i].Item2;
                    bool rear = views[i].Item3;
                    // Grid position from the index. For example, i = 5 gives column 1 and row 1,
                    // so left 392 and top 305 at width 1568.
                    int left = (i % 4) * cell;
                    int top = (i / 4) * cellH;
                    string bmp = Path.Combine(dir, "sheet_" + Guid.NewGuid().ToString("N") + ".bmp");
                    try
                    {
                        doc.ShowNamedView2("", viewId);
                        if (rear && view != null)
                        {
                            // If the turn throws, the cell shows the plain isometric view under
                            // the rear label.
                            try { view.RotateAboutCenter(0, Math.PI); }
                            catch { }
                        }
                        // The view is fitted after the turn, so the rotated model is framed too.
                        doc.ViewZoomtofit2();
                        doc.GraphicsRedraw2();
                        if (doc.SaveBMP(bmp, 0, 0) && File.Exists(bmp))
                        {
                            // The image is disposed before the finally block deletes the file,
                            // because Image.FromFile keeps the file open until disposal.
                            using (var image = Image.FromFile(bmp))
                            {
                                // Fits inside the cell with 6 px padding per side, below a 22 px
                                // label strip. For a 1200 x 800 capture in a 392 x 305 cell:
                                // min(380/1200, 271/800) = 0.3167, giving 380 x 253.
                                double scale = Math.Min((cell - 12.0) / image.Width, (cellH - 22 - 12.0) / image.Height);
                                int w = Math.Max(1, (int)(image.Width * scale));
                                int h = Math.Max(1, (int)(image.Height * scale));
                                // Centred in the space under the label. For the example above,
                                // that is 6 px from the cell's left and 37 px from its top.
                                g.DrawImage(image, left + (cell - w) / 2, top + 22 + (cellH - 22 - h) / 2, w, h);
                            }
                        }
                    }
                    catch
                    {
                        // A failed view just stays blank.
                    }
                    finally
                    {
                        try { File.Delete(bmp); } catch { }
                    }
                    // Border and label are drawn even when the capture failed, so a blank cell is
                    // still named.
                    g.DrawRectangle(line, left, top, cell - 1, cellH - 1);
                    g.DrawString(name, label, Brushes.Black, left + 6, top + 5);
                }
                // The sheet is returned as PNG bytes; the caller adds it to the result.
                sheet.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
