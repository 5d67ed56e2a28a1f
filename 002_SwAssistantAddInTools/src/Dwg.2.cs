using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;
using Obj = System.Object;

namespace SwAssistant.AddIn.Tools
{
    // ---------------------------------------------------------------- shared
    internal static partial class Dwg
    {
        /// <summary>Two coordinates or values that are the same within a thousandth (mm, or metres on the sheet).</summary>
        public static bool Near(double a, double b, double tol = 1e-3) { return Math.Abs(a - b) <= tol; }

        /// <summary>Select model entities (face or edge) visible in a drawing view.</summary>
        public static void SelectInView(ToolContext ctx, DrawingDoc drw, View view,
            IEnumerable<string> ids, bool append = false, bool trace = false)
        {
            drw.ActivateView(view.GetName2());
            // When appending, the first selection also appends instead of replacing the existing
            // selection.
            bool first = !append;
            // Each id may map to several candidate entities; the first one that selects wins.
            var picks = ViewEntities(ctx, view, ids.ToList());
            int i = 0;
            foreach (var pick in picks)
            {
                // Candidates are tried in order and the first one that selects wins; if none
                // select, the error names the id at the same position.
                if (!(trace && pick.Any(o => o is Edge ed ? SelectEdgeTrace(ctx, drw, view, ed, !first) : o is Face2 f && SelectTrace(ctx, drw, view, f, !first))) && !pick.Any(o => view.SelectEntity(o, !first)))
                    throw new ToolException($"Entity '{ids.ElementAt(i)}' is not visible in view '{view.GetName2()}'. Pick a view where it shows as an edge.");
                first = false; i++;
            }
        }
    }
}
