using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class SketchOps
    {
        // Preference toggle for the value input dialog on dimension creation.
        private const int InputDimValOnCreate = 10;

        // -------------------------------------------------------------- fully define

        /// <summary>
        /// Runs SOLIDWORKS' Fully Define on the sketch being edited, with the sketch origin
        /// selected as the datum. Must be called while the sketch is the active edit sketch.
        /// Returns the FullyDefineSketch status.
        /// </summary>
        public static int FullyDefine(ModelDoc2 doc, bool relations = true)
        {
            var sm = doc.SketchManager;
            doc.ClearSelection2(true);
            // Selecting the origin point first makes it the datum that FullyDefineSketch measures
            // positions from.
            doc.Extension.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, false, 6, null, 0);
            // With relations=false only dimensions are added; DefineOpenSketch uses that as a
            // second pass.
            int result = sm.FullyDefineSketch(relations, true, 6, true, 1, null, 1, null, -1, -1);
            doc.ClearSelection2(true);
            return result;
        }

        /// <summary>
        /// Adds a horizontal and a vertical dimension from the sketch origin to every sketch
        /// point that is still free; a point that lies on an axis gets a horizontal or vertical
        /// relation to the origin instead. A dimension or relation that would over-define the
        /// sketch is withdrawn. At most maxPoints points. Must be called with the sketch in
        /// edit mode. Returns (kept, withdrawn).
        /// </summary>
        public static (int Added, int Skipped) DefinePoints(ISldWorks app, ModelDoc2 doc, Sketch sketch, int maxPoints = 200)
        {
            // Returning early leaves the user preferences untouched, because they are only changed
            // further down.
            if (sketch.GetConstrainedStatus() != (int)swConstrainedStatus_e.swUnderConstrained)
                return (0, 0); // not under-defined: nothing to do
            // No prompt for over-defining dimensions (they become driven), no value input on creation.
            var prefs = new[] {
                ((int)swUserPreferenceToggle_e.swSketchOverdefiningDimsPromptToSetState, false),
                ((int)swUserPreferenceToggle_e.swSketchOverdefiningDimsSetDrivenByDefault, true),
                ((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false)
            };
            // Old values are read before any change, so the finally block can put back exactly
            // what the user had.
            var old = prefs.Select(t => app.GetUserPreferenceToggle(t.Item1)).ToArray();
            foreach (var p in prefs) app.SetUserPreferenceToggle(p.Item1, p.Item2);
            int added = 0, skipped = 0;
            try
            {
                // Sketch coordinates to model coordinates, for placing the dimensions.
                MathTransform toModel = null;
                // If the transform cannot be obtained, Where falls back to raw sketch coordinates
                // with z=0.
                try { toModel = (sketch.ModelToSketchTransform as MathTransform)?.Inverse() as MathTransform; }
                catch { }
                var math = app.GetMathUtility() as MathUtility;
                double[] Where(double sx, double sy)
                {
                    if (toModel == null || math == null) return new[] { sx, sy, 0.0 };
                    var p = math.CreatePoint(new[] { sx, sy, 0.0 }) as MathPoint;
                    p = p?.MultiplyTransform(toModel) as MathPoint;
                    return (p?.ArrayData as double[]) ?? new[] { sx, sy, 0.0 };
                }
                // Take runs before OrderBy, so the 200-point cap cuts in document order, and
                // points of unknown status are then handled first.
                var points = (sketch.GetSketchPoints2() as object[] ?? new object[0])
                    .OfType<SketchPoint>()
                    .Take(maxPoints)
                    .OrderBy(q => { try { return q.Status == (int)swConstrainedStatus_e.swUnknownConstraint ? 0 : 1; } catch { return 2; } })
                    .ToList();
                foreach (var pt in points)
                {
                    // Earlier additions can define a point as a side effect;
                    // re-check and stop when nothing remains.
                    if (sketch.GetConstrainedStatus() != (int)swConstrainedStatus_e.swUnderConstrained)
                        break;
                    // Each point gets a horizontal pass and then a vertical pass, in that order.
                    bool[] first = { true, false };
                    foreach (bool horizontal in first)
                    {
                        int ps;
                        try { ps = pt.Status; } catch { break; }
                        if (ps == (int)swConstrainedStatus_e.swFullyConstrained
                            || sketch.GetConstrainedStatus() != (int)swConstrainedStatus_e.swUnderConstrained)
                            break;
                        double cx = pt.X, cy = pt.Y;
                        double v = horizontal ? cx : cy;
                        doc.ClearSelection2(true);
                        // Without the origin selected as first entity no dimension can reference
                        // it, so the whole pass stops there.
                        if (!doc.Extension.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, false, 0, null, 0))
                            return (added, skipped);
                        if (!pt.Select4(true, null)) continue;
                        // A coordinate within 1e-8 of zero cannot take a useful dimension, so an
                        // axis relation to the origin is used instead.
                        if (Math.Abs(v) < 1e-8)
                        {
                            // At the origin: the needed constraint is the axis relation.
                            int before = pt.GetRelationsCount();
                            // A zero x means the point sits on the vertical line through the
                            // origin, hence vertical points for the horizontal pass and the
                            // reverse for the vertical pass.
                            doc.SketchAddConstraints(horizontal ? "sgVERTICALPOINTS2D" : "sgHORIZONTALPOINTS2D");
                            if (pt.GetRelationsCount() > before)
                            {
                                // A relation that over-defines the sketch is removed again, so the
                                // sketch is never left over-defined.
                                if (Defines(sketch)) added++;
                                else
                                {
                                    var r = pt.GetRelations() as object[];
                                    // Withdraw the relation just added.
                                    var last = r?.OfType<SketchRelation>().LastOrDefault();
                                    if (last != null) sketch.RelationManager.DeleteRelation(last);
                                    skipped++;
                                }
                            }
                        }
                        else
                        {
                            // Off-axis: one dimension from the origin, placed 4 mm beside the point.
                            double[] ap = Where(cx + (horizontal ? 0.0 : Math.Sign(cx == 0 ? 1 : cx) * 0.004),
                                                cy + (horizontal ? Math.Sign(cy == 0 ? 1 : cy) * 0.004 : 0.0));
                            var dd = (horizontal
                                ? doc.AddHorizontalDimension2(ap[0], ap[1], ap[2])
                                : doc.AddVerticalDimension2(ap[0], ap[1], ap[2])) as DisplayDimension;
                            if (dd == null) continue;
                            var dim = dd.GetDimension2(0);
                            // A dimension turned driven by the preference counts as over-defining
                            // and is deleted, the same as one that breaks Defines.
                            if (dim != null && dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven
                                && Defines(sketch)) { added++; continue; }
                            doc.ClearSelection2(true);
                            if ((dd.GetAnnotation() as Annotation)?.Select3(false, null) == true) doc.EditDelete();
                            skipped++;
                        }
                    }
                }
            }
            finally
            {
                // Restored on every path, including the early return when the origin cannot be
                // selected.
                for (int i = 0; i < prefs.Length; i++) app.SetUserPreferenceToggle(prefs[i].Item1, old[i]);
                doc.ClearSelection2(true);
            }
            return (added, skipped);
        }

        /// <summary>True while the sketch is not over-defined.</summary>
        private static bool Defines(Sketch sketch)
        {
            int s = sketch.GetConstrainedStatus();
            return s == (int)swConstrainedStatus_e.swUnderConstrained || s == (int)swConstrainedStatus_e.swFullyConstrained;
        }

        /// <summary>Full definition of the sketch being edited (create_sketch, define_sketches).</summary>
        public static (string How, int Status, int Restored) DefineOpenSketch(ISldWorks app, ModelDoc2 doc, Sketch sketch)
        {
            if (sketch.GetConstrainedStatus() != (int)swConstrainedStatus_e.swUnderConstrained)
                return ("already defined", sketch.GetConstrainedStatus(), 0);
            // First pass adds relations plus dimensions; if the sketch is still under-defined, a
            // dimensions-only pass follows before falling back to point dimensions.
            int fd = FullyDefine(doc);
            if (sketch.GetConstrainedStatus() == (int)swConstrainedStatus_e.swUnderConstrained)
                fd = FullyDefine(doc, relations: false);
            if (sketch.GetConstrainedStatus() != (int)swConstrainedStatus_e.swUnderConstrained)
                return ("fully define", sketch.GetConstrainedStatus(), fd);
            // Fully Define's return code is kept as Restored so callers can report it when full
            // definition still falls short.
            var (added, skipped) = DefinePoints(app, doc, sketch);
            return (string.Format("point dimensions from the origin ({0} kept, {1} not needed)", added, skipped),
                sketch.GetConstrainedStatus(), fd);
        }

        // -------------------------------------------------------------- create

        /// <summary>
        /// Creates a sketch on the currently selected planar face or named plane, runs the
        /// supplied builder inside it, exits the sketch and fully defines it unless
        /// fully_define=false: relations plus driving dimensions relative to the sketch
        /// origin, so set_dimension works on the result. The summary dictionary describes
        /// the new sketch (status, dimensions).
        /// </summary>
        public static Dictionary<string, object> Create(ToolContext ctx, ModelDoc2 doc, Args a, Action<SketchBuilder> build)
        {
            if (((IModelDoc2)doc).GetType() == (int)swDocumentTypes_e.swDocDRAWING)
                throw new ToolException("Sketch creation in drawings is not supported.");
            // The sketch plane or face must be selected before InsertSketch, which opens the
            // sketch on the current selection.
            Planes.SelectTarget(ctx, doc, a, "plane", "face_id");

            var sketchMgr = doc.SketchManager;
            var app = ctx.App;
            bool inputDimVal = app.GetUserPreferenceToggle(InputDimValOnCreate);
            // Turned off before edit mode, so no value dialog blocks the dimensions made while
            // building or defining.
            app.SetUserPreferenceToggle(InputDimValOnCreate, false);
            sketchMgr.InsertSketch(true); // enter edit mode

            var sketch = sketchMgr.ActiveSketch;
            if (sketch == null)
            {
                app.SetUserPreferenceToggle(InputDimValOnCreate, inputDimVal);
                throw new ToolException("SOLIDWORKS did not enter sketch mode (is the target planar?).");
            }
            Feature sketchFeat = (Feature)sketch;
            var prefs = new[] {
                swUserPreferenceToggle_e.swSketchInference
            };
            var oldPref = prefs.Select(t => app.GetUserPreferenceToggle((int)t)).ToArray();
            // Inference is turned off so new entities do not pick up automatic relations from
            // nearby geometry while they are being drawn.
            foreach (var t in prefs) app.SetUserPreferenceToggle((int)t, false);
            SketchBuilder builder = null;
            string status = "unknown";
            string pointDims = null;
            try
            {
                // AddToDB places entities at the exact coordinates, skipping snapping; it is
                // switched off again before fully defining so dimensions behave as usual.
                sketchMgr.AddToDB = true;
                sketchMgr.DisplayWhenAdded = false;
                builder = new SketchBuilder(app, doc, a.Str("coordinates", "sketch") == "model");
                build(builder);
                sketchMgr.AddToDB = false;

                if (a.Bool("fully_define", true))
                {
                    var r = DefineOpenSketch(app, doc, sketch);
                    if (r.How.StartsWith("point dimensions", StringComparison.Ordinal)) pointDims = r.How;
                    if (r.Restored != 0 && sketch.GetConstrainedStatus() == (int)swConstrainedStatus_e.swUnderConstrained)
                        builder.Warnings.Add(string.Format("automatic full definition reported code {0}", r.Restored));
                }
                status = ((swConstrainedStatus_e)sketch.GetConstrainedStatus()).ToString().Replace("sw", "");
            }
            finally
            {
                sketchMgr.AddToDB = false;
                sketchMgr.DisplayWhenAdded = true;
                app.SetUserPreferenceToggle(InputDimValOnCreate, inputDimVal);
                for (int i = 0; i < prefs.Length; i++)
                    app.SetUserPreferenceToggle((int)prefs[i], oldPref[i]);
                doc.ClearSelection2(true);
                // close the sketch
                sketchMgr.InsertSketch(true);
            }

            if (a.Has("name"))
            {
                // A failed rename only adds a warning; the sketch keeps its default name and the
                // summary reports that name.
                try { sketchFeat.Name = a.Str("name", null); }
                catch { builder.Warnings.Add("could not rename sketch to '" + a.Str("name", null) + "' (name taken?)"); }
            }

            var dims = Tree.DisplayDims(sketchFeat)
                .Select(dd => dd.GetDimension2(0))
                .Where(d => d != null)
                .Select(d => (object)string.Format("{0}@{1} = {2}", d.Name, sketchFeat.Name,
                    U.Mm(U.Arr(d.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null))?[0] ?? d.SystemValue)))
                .ToList();
            var summary = new Dictionary<string, object>
            {
                { "sketch", sketchFeat.Name },
                { "segments_created", builder.Created },
                { "definition", status },
                { "dimensions", dims }
            };
            if (pointDims != null) summary["defined_by"] = pointDims;
            // Repeated warnings from several entities are collapsed into one.
            if (builder.Warnings.Count > 0) summary["warnings"] = builder.Warnings.Distinct().ToList();
            return summary;
        }

    }
}
