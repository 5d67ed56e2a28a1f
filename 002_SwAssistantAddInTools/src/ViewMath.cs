using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Screen-position and pick utilities. A model-space point is projected
    /// to the screen with the active view's TRANSFORM, which is pure matrix
    /// math — no view capture needed.
    /// </summary>
    public static class ViewMath
    {
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hwnd, ref POINT p);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>Model point → screen point, or null if no active view.</summary>
        public static Point? ToScreen(ISldWorks app, ModelDoc2 doc, double[] modelPoint)
        {
            var view = doc.ActiveView as ModelView;
            if (view == null) return null;

            var math = (MathUtility)app.GetMathUtility();
            // SolidWorks point transform is row-vector * matrix.
            MathPoint pClient = (MathPoint)((MathPoint)math.CreatePoint(modelPoint)).MultiplyTransform(view.Transform);
            double[] client = (double[])pClient.ArrayData;

            // Client coordinates are rounded to whole pixels before conversion, so the result can
            // be off by up to half a pixel.
            var p = new POINT { X = (int)Math.Round(client[0]), Y = (int)Math.Round(client[1]) };
            // The transform yields client coordinates of the view window; they are shifted to
            // screen coordinates using that window's handle.
            ClientToScreen(new IntPtr(view.GetViewHWndx64()), ref p);
            return new Point(p.X, p.Y);
        }

        /// <summary>Centre of the active view's window, for when we have
        /// nothing better to point at.</summary>
        public static Point? ViewCenter(ModelDoc2 doc)
        {
            var view = doc.ActiveView as ModelView;
            if (view == null) return null;
            RECT r;
            if (!GetWindowRect(new IntPtr(view.GetViewHWndx64()), out r)) return null;
            // Integer midpoint: a window spanning 0 to 101 gives a centre of 50.
            return new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
        }

        /// <summary>
        /// Default ray depth used by the three-argument FaceAt; it is public and mutable, so
        /// changing it affects every later default pick.
        /// </summary>
        public static double RayZ = 1.0;

        /// <summary>
        /// Pick the face under a screen point: push the ray through the
        /// projection and cast it with SelectByRay. The current selection is
        /// cleared first; the picked entity is read back from the
        /// SelectionMgr.
        /// </summary>
        public static Dictionary<string, object> FaceAt(ToolContext ctx, ModelDoc2 doc, Point screen) { return FaceAt(ctx, doc, screen, RayZ); }

        public static Dictionary<string, object> FaceAt(ToolContext ctx, ModelDoc2 doc, Point screen, double rayZ)
        {
            var view = doc.ActiveView as ModelView;
            if (view == null) return null;

            // Screen → client → model-space ray.
            var p = new POINT { X = screen.X, Y = screen.Y };
            // The view transform works in the view window's client pixels, so the screen point is
            // made relative to that window first.
            ScreenToClient(new IntPtr(view.GetViewHWndx64()), ref p);

            var math = (MathUtility)ctx.App.GetMathUtility();
            // Invert the view transform so the ray goes INTO the model.
            var inv = (MathTransform)view.Transform.Inverse();

            double[] origin = (double[])((MathPoint)((MathPoint)math.CreatePoint(new double[] { p.X, p.Y, 0 })).MultiplyTransform(inv)).ArrayData;
            double[] dir = (double[])((MathVector)((MathVector)math.CreateVector(new double[] { 0, 0, rayZ })).MultiplyTransform(inv)).ArrayData;
            double len = Math.Sqrt(dir[0] * dir[0] + dir[1] * dir[1] + dir[2] * dir[2]);
            // A zero-length direction cannot be normalised, so no ray is cast; this also rejects a
            // rayZ of 0.
            if (len <= 0) return null;
            for (int i = 0; i < 3; i++) dir[i] /= len;

            // Back the ray off ten units so the hit test includes anything lying
            // exactly at the near plane.
            for (int i = 0; i < 3; i++) origin[i] -= dir[i] * 10;

            // Clearing first makes the hit the only selected entity, so index 1 below reads the
            // picked face rather than an earlier selection.
            doc.ClearSelection2(true);
            bool hit = doc.Extension.SelectByRay(
                origin[0], origin[1], origin[2],
                dir[0], dir[1], dir[2],
                0.0005, (int)swSelectType_e.swSelFACES, false, 0, 0);
            if (!hit) return null;

            var sel = (SelectionMgr)doc.SelectionManager;
            // Index 1 with mark -1 reads the first selected object whatever its mark; anything
            // other than a face yields null.
            var face = sel.GetSelectedObject6(1, -1) as Face2;
            if (face == null) return null;

            // The owning component is optional detail; if it cannot be read, the face is still
            // described with a null component name.
            string comp = null;
            try
            {
                var c = sel.GetSelectedObjectsComponent4(1, -1) as Component2;
                if (c != null) comp = c.Name2;
            }
            catch { }

            return ctx.Entities.DescribeFace(doc, face, comp);
        }
    }
}
