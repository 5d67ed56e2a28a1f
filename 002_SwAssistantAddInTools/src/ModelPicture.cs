/*
 * Produces a PNG snapshot of a SolidWorks model. Capture changes the live view before taking the
 * picture, so it first records that view's state and uses a finally block to put it back on every
 * exit path.
 */
using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>一张「所见即所得」的建模现场静照。</summary>
    internal static class ModelPicture
    {
        /// <summary>把模型视图转到等轴测、缩放至全部可见，经 SolidWorks 存成临时 .bmp，
        ///   再由 <see cref="Images"/> 换算成指定尺寸的 .png。
        ///   <para>生成失败返回 false。结束时删除临时位图，并还原原先的视图方位、平移与缩放。</para>
        /// </summary>
        public static bool Capture(ModelDoc2 doc, string png, int size = 768)
        {
            // Only a ModelView exposes the orientation, translation and scale that are restored
            // later, so any other active view yields false.
            if (!(doc.ActiveView is ModelView view)) return false;

            MathTransform orientation = null;
            MathVector translation = null;
            var scale = 0d;
            // If reading the view state throws, orientation stays null and the restore step is
            // skipped.
            try
            {
                orientation = view.Orientation3 as MathTransform;
                translation = view.Translation3 as MathVector;
                scale = view.Scale2;
            }
            catch { }

            var dir = Path.Combine(Path.GetTempPath(), "SwAssistant");
            // A fresh GUID per call keeps each capture on its own temporary bitmap.
            var bmp = Path.Combine(dir, ("digest_" + Guid.NewGuid().ToString("N") + ".bmp"));
            Directory.CreateDirectory(dir);
            try
            {
                doc.ShowNamedView2("", (int)swStandardViews_e.swIsometricView);
                doc.ViewZoomtofit2();
                doc.GraphicsRedraw2();
                if (!doc.SaveBMP(bmp, 0, 0) || !File.Exists(bmp)) return false;

                // Converting into png + ".tmp" first means an existing png is replaced only after
                // ToPng succeeds.
                var tmp = png + ".tmp";
                File.WriteAllBytes(tmp, Images.ToPng(bmp, size));
                if (File.Exists(png)) File.Delete(png);
                File.Move(tmp, png);
                return true;
            }
            catch { return false; }
            finally
            {
                try { File.Delete(bmp); } catch { }
                try
                {
                    // Restoring is gated on orientation alone, because all three values come from
                    // one read.
                    if (orientation != null)
                    {
                        view.Orientation3 = orientation;
                        view.Translation3 = translation;
                        view.Scale2 = scale;
                        doc.GraphicsRedraw2();
                    }
                }
                catch { }
            }
        }
    }
}
