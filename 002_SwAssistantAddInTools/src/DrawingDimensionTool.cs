/*
 * Adds one dimension to a drawing view, between one or two model entities, and can give it a
 * tolerance. In a section view, a request with two entities is checked first, and faces lying
 * behind the cut are refused. The entities are then selected in the view and the dimension is
 * created at the requested sheet position, either freely or forced horizontal or vertical. If a
 * two-entity selection still yields a diameter or radius, that dimension is deleted and reported
 * as an error. The tolerance type, deviations, fit class and display precision are then applied,
 * and the result gives the dimension's full name and value.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingDimensionTool : SwTool
    {
        public override string Name { get { return "drawing_add_dimension"; } }
        public override string Description
        {
            get { return "Add a dimension in a drawing view between one or two model entities (edge/face/vertex ids from find_entities with document=<model>). One circular edge gives a diameter; two parallel edges give a distance. Optional tolerance."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "view", "entity_ids", "position_mm" },
                    ("view", S.Str("Drawing view name.")),
                    ("entity_ids", S.Arr(S.Str("id"), "1-2 model entity ids.")),
                    ("position_mm", S.Arr(S.Num(), "Text position [x,y] on the sheet in mm.")),
                    ("direction", S.Str("Distance between two entities: measured as SOLIDWORKS decides (auto, default), or only the horizontal / vertical part as seen on the sheet.", "auto", "horizontal", "vertical")),
                    ("tolerance", S.Obj(S.None,
                        ("type", S.Str("Tolerance type.", "bilateral", "symmetric", "limit", "fit", "basic")),
                        ("plus_mm", S.Num("Upper deviation.")),
                        ("minus_mm", S.Num("Lower deviation (positive number).")),
                        ("fit", S.Str("ISO fit class for fit type, e.g. 'H7' or 'g6'.")))));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // number of decimals the value was given with
            int Dec(double x)
            {
                string text = System.Math.Abs(x).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                int dot = text.IndexOf('.');
                return dot >= 0 ? text.Length - dot - 1 : 0;
            }

            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 drwModel = (ModelDoc2)drw;
            View view = Dwg.Find(drw, a.ReqStr("view"));
            // in a section view, a face the section plane does not cut shows only lines behind the cut
            if (a.StrList("entity_ids").Count == 2 && view.Type == (int)swDrawingViewTypes_e.swDrawingSectionView)
            {
                // Ids are resolved against the view's referenced model; if that is null the check
                // is skipped and the dimension is attempted anyway.
                ModelDoc2 refModel = (ModelDoc2)view.ReferencedDocument;
                if (refModel != null)
                {
                    foreach (string id in a.StrList("entity_ids"))
                    {
                        // Only ids that resolve to faces are checked; edges and vertices pass
                        // straight through.
                        Face2 face = ctx.Entities.Resolve(refModel, id) as Face2;
                        if (face != null && Layout.EdgeOnUncut(view, face))
                        {
                            throw new ToolException(id + " is not cut by " + view.GetName2() + "'s plane: its lines there lie behind the cut, so the size would not be the face's. Dimension it in a view that shows it edge-on as a visible line (the plan view for a wall) or in a section whose plane cuts it.");
                        }
                    }
                }
            }

            // The Add*Dimension2 calls dimension whatever is currently selected, so the selection
            // is cleared and rebuilt from entity_ids alone.
            drwModel.ClearSelection2(true);
            Dwg.SelectInView(ctx, drw, view, a.StrList("entity_ids"), false, false);
            double[] pos = Dwg.Pos(a, "position_mm");
            string dir = a.Str("direction", "auto");
            // 'horizontal' and 'vertical' force that projected component. Any other value,
            // including a typo, falls to AddDimension2, and a null result throws.
            DisplayDimension dd = (dir == "horizontal"
                                      ? drwModel.AddHorizontalDimension2(pos[0], pos[1], 0)
                                      : dir == "vertical"
                                          ? drwModel.AddVerticalDimension2(pos[0], pos[1], 0)
                                          : drwModel.AddDimension2(pos[0], pos[1], 0)) as DisplayDimension
                         ?? throw new ToolException("SOLIDWORKS could not dimension this selection in this view (pick a view where both entities show as edges).");
            int resultType = dd.GetType();
            // Two entities should give a distance, so a radial or diameter result is selected,
            // deleted and turned into an error, leaving the view without it.
            if (a.StrList("entity_ids").Count == 2
                && (resultType == (int)swDimensionType_e.swDiameterDimension
                    || resultType == (int)swDimensionType_e.swRadialDimension))
            {
                // two entities gave a radius/diameter instead of a distance: remove it
                drwModel.ClearSelection2(true);
                ((Annotation)dd.GetAnnotation()).Select3(false, null);
                drwModel.Extension.DeleteSelection2(0);
                throw new ToolException("SOLIDWORKS made a diameter instead of a distance between the two entities - use a view where both show as edges.");
            }

            drwModel.ClearSelection2(true);
            // The first Dimension behind the display dimension supplies the reported full name and
            // value.
            Dimension dim = (Dimension)dd.GetDimension2(0);
            var result = new Dictionary<string, object> { { "dimension", dim.FullName }, { "value_mm", U.Mm(dim.SystemValue) } };
            Args tol = a.Obj("tolerance");
            if (tol != null)
            {
                DimensionTolerance t = dim.Tolerance;
                // Tries the configuration-specific SetValues2 first and falls back to SetValues
                // when it returns false; the callers ignore the outcome.
                bool Set(double lower, double upper)
                {
                    return t.SetValues2(lower, upper, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) || t.SetValues(lower, upper);
                }

                double plus = U.M(tol.Num("plus_mm", 0));
                // minus_mm defaults to plus_mm, so giving only plus_mm 0.1 yields −0.1/+0.1 for
                // bilateral and limit; with neither given, both deviations are 0.
                double minus = U.M(tol.Num("minus_mm", tol.Num("plus_mm", 0)));
                switch (tol.Str("type", "bilateral"))
                {
                    case "symmetric":
                        t.Type = (int)swTolType_e.swTolSYMMETRIC;
                        // Symmetric uses only plus: plus_mm 0.05 gives −0.05/+0.05 whatever
                        // minus_mm says.
                        Set(-plus, plus);
                        break;
                    case "limit":
                        t.Type = (int)swTolType_e.swTolLIMIT;
                        // Limit and bilateral pass the same lower (−minus) and upper (+plus)
                        // values; only the tolerance type differs.
                        Set(-minus, plus);
                        break;
                    case "basic":
                        t.Type = (int)swTolType_e.swTolBASIC;
                        // Basic only boxes the value, so no deviations are set.
                        break;
                    case "fit":
                        t.Type = (int)swTolType_e.swTolMETRIC;
                        // An upper-case fit class (e.g. 'H7') goes in the hole field and a
                        // lower-case one (e.g. 'g6') in the shaft field; the other stays empty.
                        string fit = tol.Str("fit", "H7") ?? "";
                        // An empty fit string does not count as upper-case, so both fields end up
                        // empty.
                        bool holeFit = fit.Length > 0 && char.IsUpper(fit[0]);
                        t.SetFitValues(holeFit ? fit : "", holeFit ? "" : fit);
                        break;
                    default:
                        t.Type = (int)swTolType_e.swTolBILAT;
                        Set(-minus, plus);
                        break;
                }
                // deviations keep their typed precision
                try
                {
                    // The decimal count uses minus_mm as typed, defaulting to 0 rather than to
                    // plus: plus 0.05 and minus 0.1 give max(2, 1) = 2 for all four precision
                    // arguments. Failures are swallowed, so the dimension already made is kept.
                    int tdec = System.Math.Max(Dec(tol.Num("plus_mm", 0)), Dec(tol.Num("minus_mm", 0)));
                    if (tdec > 0 && tol.Str("type", "bilateral") != "basic" && tol.Str("type", "bilateral") != "fit") // basic boxes / fit strings take no precision
                    {
                        dd.SetPrecision3(tdec, tdec, tdec, tdec);
                    }
                }
                catch { }
            }

            drwModel.GraphicsRedraw2();
            return ToolResult.Data(result);
        }
    }
}
