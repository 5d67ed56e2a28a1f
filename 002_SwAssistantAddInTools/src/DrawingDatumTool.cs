/*
 * Adds a datum feature symbol to a drawing view. It first selects what the symbol attaches to:
 * either a named dimension or hole callout, or a model face or edge resolved in the view. It then
 * inserts the datum tag on that selection. Before insertion it works out a fallback drop point,
 * from the selected dimension's text position or from the view outline. When no position is
 * requested and SOLIDWORKS puts the symbol within 10 mm of the sheet edge or beyond it, the symbol
 * is moved to that drop point. A requested position is applied as given, and any snapped
 * difference is reported.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingDatumTool : SwTool
    {
        public override string Name { get { return "drawing_add_datum"; } }
        public override string Description
        {
            get { return "Attach a datum feature symbol (A, B, C…) to a model face/edge shown in a drawing view, or - for a hole, pin or slot datum (a feature of size, ISO 5459) - to its size dimension or hole callout (attach_to_dimension)."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "view", "label" },
                    ("view", S.Str("Drawing view name.")),
                    ("entity_id", S.Str("Model face/edge id (a surface datum).")),
                    ("attach_to_dimension", S.Str("A feature-of-size datum: the size dimension or hole callout name in this view (e.g. 'RD7' from drawing_list_annotations) - the symbol hangs on it.")),
                    ("label", S.Str("Datum letter.")),
                    ("position_mm", S.Arr(S.Num(), "Symbol position [x,y] on the sheet (mm).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)drw;
            View view = Dwg.Find(drw, a.ReqStr("view"));
            // Clears any earlier selection so the datum tag attaches only to what this call
            // selects.
            doc.ClearSelection2(true);
            // attach to the feature of size's own size dimension, or to a picked face/edge
            string attachDim = a.Str("attach_to_dimension", null);
            if (!string.IsNullOrWhiteSpace(attachDim))
            {
                // a name without '@' is taken as a dimension of this view
                string attachName = attachDim.Contains("@") ? attachDim : attachDim + "@" + view.GetName2();
                // For example, 'RD7' in view 'Drawing View1' is looked up as 'RD7@Drawing View1'.
                // Append is false, so this one dimension becomes the whole selection.
                if (!doc.Extension.SelectByID2(attachName, "DIMENSION", 0, 0, 0, /*Append*/false, 0, null, (int)swSelectOption_e.swSelectOptionDefault))
                {
                    throw new ToolException("Dimension '" + attachDim + "' was not found in " + view.GetName2() + " - use the name drawing_list_annotations shows for this view.");
                }
            }
            else if (a.Has("entity_id"))
            {
                // entity_id is used only when attach_to_dimension is blank or whitespace, and the
                // entity is selected within this view.
                Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false, true);
            }
            else
            {
                throw new ToolException("Give entity_id (a face/edge) or attach_to_dimension (the hole's size dimension or callout).");
            }

            // default drop point (used only when the default position lands off the sheet):
            //   below the attached dimension's text, otherwise just outside the view's outline
            double[] drop = null;
            // Runs while the dimension is still selected, because selection item 1 is read back
            // here. Any exception leaves drop null, which later turns off the off-sheet
            // relocation.
            try
            {
                if (!string.IsNullOrWhiteSpace(attachDim))
                {
                    var dim = ((SelectionMgr)doc.SelectionManager).GetSelectedObject6(1, -1) as DisplayDimension;
                    double[] dimAt = dim != null ? U.Arr(((Annotation)dim.GetAnnotation()).GetPosition()) : null;
                    if (dimAt != null)
                    {
                        drop = new[] { dimAt[0], dimAt[1] - 0.009 }; // ~ one notes line below the dimension
                    }
                    else
                    {
                        double[] ol = Layout.Outline(view); // fall back to the outline corner
                        if (ol != null)
                        {
                            // Offsets 8 mm from the outline values ol[2] and ol[3], positive in x
                            // and negative in y.
                            drop = new[] { ol[2] + 0.008, ol[3] - 0.008 };
                        }
                    }
                }
                else
                {
                    double[] ol = Layout.Outline(view);
                    if (ol != null)
                    {
                        drop = new[] { ol[2] + 0.008, ol[3] - 0.008 };
                    }
                }
            }
            catch { }

            // The tag attaches to the current selection, so it must be inserted after the
            // selection steps above; a null result throws.
            DatumTag tag = doc.InsertDatumTag2() as DatumTag
                           ?? throw new ToolException("Could not insert the datum symbol.");
            tag.SetLabel(a.ReqStr("label"));
            Annotation ann = (Annotation)tag.GetAnnotation();
            var dres = new Dictionary<string, object> { { "datum", tag.GetLabel() }, { "view", view.GetName2() } };
            if (!a.Has("position_mm") && drop != null)
            {
                try
                {
                    double[] at = Layout.SheetSize(drw);
                    double[] p = U.Arr(ann.GetPosition());
                    // Keeps 10 mm clear of every sheet edge. On a 0.42 by 0.297 sheet, an x
                    // outside 0.010 to 0.410, a y outside 0.010 to 0.287, or a missing position
                    // triggers the move.
                    if (p == null || p[0] < 0.010 || p[1] < 0.010 || p[0] > at[0] - 0.010 || p[1] > at[1] - 0.010)
                    {
                        ann.SetPosition2(drop[0], drop[1], 0);
                        dres["position_note"] = string.Format("placed beside its {0} ({1:0}, {2:0} mm) - SOLIDWORKS had put it off the sheet",
                            !string.IsNullOrWhiteSpace(attachDim) ? "dimension" : "view", U.Mm(drop[0]), U.Mm(drop[1]));
                    }
                }
                catch { }
            }

            // An explicit position always wins. It is applied here, and the default off-sheet
            // check above was skipped for it.
            if (a.Has("position_mm"))
            {
                double[] pos = Dwg.Pos(a, "position_mm");
                ann.SetPosition2(pos[0], pos[1], 0);
                double[] got = U.Arr(ann.GetPosition()); // SOLIDWORKS snaps the symbol leader - report where it really went
                // A difference over 2 mm on either axis is reported in position_note; within that
                // the request counts as met.
                if (got != null && (System.Math.Abs(got[0] - pos[0]) > 0.002 || System.Math.Abs(got[1] - pos[1]) > 0.002))
                {
                    dres["position_note"] = string.Format("SOLIDWORKS placed it at {0:0}, {1:0} mm (asked {2:0}, {3:0}); drawing_move_annotations can move it.", U.Mm(got[0]), U.Mm(got[1]), U.Mm(pos[0]), U.Mm(pos[1]));
                }
            }

            // Leaves the selection empty so the next tool starts clean.
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            return ToolResult.Data(dres);
        }
    }
}
