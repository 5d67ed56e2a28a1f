/*
 * Provides two drawing tools. The checklist calls Definition in order: model, features,
 * annotations, Cover, then GD&T state. It returns per-status counts, the feature rows and the GD&T
 * summary. The hole-callout tool selects the requested edge and may move the text position closer
 * to the hole. It then has SOLIDWORKS create the callout from that selection and reports where the
 * text ended up.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // ---------- drawing filling ----------

    /// <summary>A ready checklist from the model: every feature with its defining
    /// dimensions, how many the drawing already covers, the features as rows.</summary>
    internal sealed class DrawingFeatureChecklistTool : ReadTool
    {
        public sealed override string Name { get { return "drawing_feature_checklist"; } }

        public sealed override string Description
        {
            get
            {
                return "Every feature of the model behind the active drawing with its defining dimensions, "
                    + "and whether the drawing already defines each value (by a dimension, hole callout or note). "
                    + "A manufacturing drawing must address ALL features: status covered for each, or deliberately "
                    + "covered by a general note/tolerance. Also reports the GD&T state: datums, feature control "
                    + "frames, true-position frames, basic dimensions.";
            }
        }

        public sealed override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.P("only_open", S.Bool("Only features that are not fully covered (default false).")));
            }
        }

        public sealed override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var model = Definition.ModelOf(drw);
            var feats = Definition.Features(model);
            // The same annotation list feeds both Cover and GdtState.
            var anns = Layout.Annotations(drw, false);
            // Cover must run after Features: the copies Features returns start with Covered false
            // and CoveredBy null, and only Cover sets them.
            Definition.Cover(feats, anns);
            var gdt = Definition.GdtState(anns);

            // Features with status "no_own_dimensions" are in none of the three counts below. So
            // covered + partial + missing can be less than the feature total.
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object>
            {
                { "model", model.GetTitle() },
                { "features", feats.Count },
                { "covered", feats.Count(f => f.Status == "covered") },
                { "partial", feats.Count(f => f.Status == "partial") },
                { "missing", feats.Count(f => f.Status == "missing") },
                { "checklist", feats.Where(f => !a.Bool("only_open", false) || f.Status == "partial" || f.Status == "missing").Select((System.Func<Definition.Feat, object>)Definition.FeatureRow).ToList() },
                { "gdt", new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "datums", gdt.Datums },
                        { "frames", gdt.Frames },
                        { "true_position_frames", gdt.PositionFrames },
                        { "basic_dimensions", gdt.BasicDimensions },
                        { "referenced_datums", gdt.ReferencedDatums.ToList() },
                    } },
                { "how", "Missing/partial: add the dimension in the view that shows the feature true-size "
                    + "(drawing_add_dimension; locations of holes/pins as BASIC dimensions from the datums), "
                    + "a hole callout (drawing_add_hole_callout), or a note covering it "
                    + "(e.g. 'ALL UNSPECIFIED FILLETS R0.5'). Sketch dimensions that only position construction "
                    + "geometry do not need to appear if the feature is fully defined otherwise - say so." },
            });
        }
    }

    /// <summary>A hole callout (⌀diameter, depth, thread, counterbore) on a circular
    /// hole edge in a drawing view.</summary>
    internal sealed class DrawingHoleCalloutTool : SwTool
    {
        public sealed override string Name { get { return "drawing_add_hole_callout"; } }

        public sealed override string Description
        {
            get { return "Add a hole callout (size, depth, thread, counterbore/countersink, 'nX' for patterns) to a circular hole edge in a drawing view."; }
        }

        public sealed override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "view", "edge_id", "position_mm" },
                    S.P("view", S.Str("Drawing view where the hole shows as a circle.")),
                    S.P("edge_id", S.Str("Circular model edge id of the hole (find_entities on the model).")),
                    S.P("position_mm", S.Arr(S.Num(), "Callout text position [x,y] on the sheet (mm).")));
            }
        }

        /// <summary>
        /// The selection is cleared before the edge is selected because AddHoleCallout2 works on
        /// the current selection. The selection is cleared again afterwards.
        /// </summary>
        public sealed override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var m = (ModelDoc2)drw;
            var view = Dwg.Find(drw, a.ReqStr("view"));
            m.ClearSelection2(true);
            Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("edge_id") }, false, false);
            double[] at = Dwg.Pos(a, "position_mm");

            // A callout text asked far from the hole is pulled in to sit just
            // outside the circle
            string note = null;
            try
            {
                // The position is adjusted only if the edge resolves to a circle with at least
                // seven circle parameters. The first three are used as the centre and the seventh
                // as the radius.
                if (view.ReferencedDocument is ModelDoc2 srcA
                    && ctx.Entities.Resolve(srcA, a.ReqStr("edge_id")) is Edge ea
                    && ea.GetCurve() is Curve ca && ca.IsCircle()
                    && U.Arr(ca.CircleParams) is double[] pp && pp.Length >= 7)
                {
                    double[] o = Layout.ModelToSheet(ctx, view, new[] { U.Mm(pp[0]), U.Mm(pp[1]), U.Mm(pp[2]) });
                    double dx = at[0] - o[0], dy = at[1] - o[1], len = Math.Sqrt(dx * dx + dy * dy);
                    // Positions here are in metres, as the U.Mm conversions in the note show. The
                    // ring is 12 mm plus the hole's on-sheet radius. Example: radius 0.005 at
                    // scale 2 gives 0.022, so 22 mm.
                    double ring = 0.012 + pp[6] * view.ScaleDecimal;
                    // Moves the text only when it is more than 8 mm beyond the ring. The len check
                    // keeps the division from hitting zero. Example: asked 100 mm away with a 22
                    // mm ring, the text moves to 22 mm along the same direction.
                    if (len > ring + 0.008 && len > 1e-6)
                    {
                        at = new[] { o[0] + dx / len * ring, o[1] + dy / len * ring };
                        note = string.Format("text pulled in to {0:0} mm from the hole centre (asked {1:0} mm)",
                            U.Mm(ring), U.Mm(len));
                    }
                }
            }
            catch { /* keep the asked position */ }

            // A null result becomes an error rather than an empty callout entry.
            var ann = drw.AddHoleCallout2(at[0], at[1], 0) as DisplayDimension
                ?? throw new ToolException("SOLIDWORKS could not add a hole callout here (select the hole's circular edge in a view where it is a circle).");
            m.ClearSelection2(true);
            m.GraphicsRedraw2();
            var data = new System.Collections.Generic.Dictionary<string, object>
            {
                { "callout", ((Annotation)ann.GetAnnotation()).GetName() },
                { "text", ann.GetText(0) },
                { "view", view.GetName2() },
            };
            // Stays null when the requested position was kept.
            data["position"] = note;
            return ToolResult.Data(data);
        }
    }
}
