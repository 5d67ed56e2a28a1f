/*
 * Exposes the drawing_read tool, which finds a drawing from an optional document argument, reads
 * it through a callback handed to DrawingRef.WithActive, and returns what DrawingRef.Wire makes of
 * that read as data.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>drawing_read - a reference drawing the way a drafter reads one: the sheets, their views (type,
    /// orientation, scale), every dimension (value, kind, place), every note, the title-block fields.</summary>
    internal sealed class DrawingReadTool : ReadTool
    {
        public override string Name => "drawing_read";
        public override string Description => "Read a drawing the way a drafter does - ANY open drawing by name, not only the active one (or a saved .SLDDRW by path): every sheet with its sheet format, size, scale and projection; every view with type, orientation, scale, place and model; every dimension " +
                                              "with its kind (linear, ordinate, radial, diameter, angular), value and place; every note with its text, place and leader; the title-block fields and the properties they show. Use it on a REFERENCE drawing before making a similar one (then drawing_duplicate).";

        /// <summary>
        /// Execute does not check the document string itself; it passes it unchanged to
        /// DrawingRef.Drawing.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("document", S.Str("Title or path of an open drawing, the name of the part it shows, or the path of a saved .SLDDRW (default: the active drawing).")),
            ("annotations", S.Bool("List every dimension and note (default true); false gives the structure only (sheets, views, counts).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // The out value from the lookup is discarded, so only the returned drawing object is
            // used.
            var drw = DrawingRef.Drawing(ctx, a.Str("document"), out _);
            // The read runs inside a lambda, so it happens only when WithActive invokes it; the
            // annotations flag, true when absent, goes to Wire rather than Read, so it shapes only
            // the final output.
            return ToolResult.Data(DrawingRef.Wire(DrawingRef.WithActive(ctx, (ModelDoc2)drw, () => DrawingRef.Read(drw)),
                a.Bool("annotations", true)));
        }
    }
}
