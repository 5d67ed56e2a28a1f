using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SwAssistant.AddIn.Tools;

/// Rounded rectangle outline; the corner diameter is clamped to the rectangle's smaller side.
internal static class Shapes
{
    public static GraphicsPath Rounded(RectangleF r, float radius)
    {
        // Arcs use the corner diameter; clamping stops arcs overlapping on small rectangles, e.g.
        // radius 10 on a 12-high rectangle gives d = 12.
        float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
        var path = new GraphicsPath();
        // Corners run clockwise from top-left, each arc continuing where the last ended, so the
        // implicit joins form the straight edges.
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
