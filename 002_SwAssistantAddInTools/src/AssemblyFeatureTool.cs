/*
 * Runs one assembly cut per call: Execute reads the action, resolves the named scope components,
 * then either takes an existing sketch ('cut') or has HoleSketch draw one circle per centre on a
 * face or plane ('holes'). Cut turns that sketch into an assembly cut-extrude through FeatureCut4,
 * and Execute retries once in the opposite direction when nothing is made. When components were
 * named, SetScope rewrites the feature's definition to cut only them, and the cut is deleted again
 * if that fails. Cut and HoleSketch both work through the document's current selection, so each
 * clears it before selecting what it needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Assembly-level features: a cut-extrude of an assembly sketch, or round holes drilled
    /// from a planar face or plane, optionally limited to the named components (the feature scope).</summary>
    sealed class AssemblyFeatureTool : SwTool
    {
        public override string Name { get { return "assembly_feature"; } }
        public override string Description
        {
            get
            {
                return "Cut through several components at once, in the active assembly (an assembly feature - " +
                       "the machining is done on the assembly, e.g. match-drilled dowel holes through a stack, " +
                       "or a clearance cut). 'cut': cut-extrude a closed sketch that is in the assembly (make it " +
                       "with create_sketch on an assembly plane or a component's face). 'holes': round holes of " +
                       "diameter_mm at centers_mm (assembly coordinates, points on the face) drilled from a planar " +
                       "face or plane. components = the feature scope, the only components it cuts (default: every " +
                       "one it passes through). propagate_to_parts=true writes the cut into the parts' own files " +
                       "too (then each part's drawing shows it); default false keeps it in the assembly only. " +
                       "Returns the components it cut.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    ("action", S.Str("cut or holes.", "cut", "holes")),
                    ("sketch", S.Str("cut: the sketch in the assembly.")),
                    ("face", S.Str("holes: the planar face id or plane the holes start from.")),
                    ("centers_mm", S.Arr(S.Arr(S.Num(""), "[x, y, z]"),
                        "holes: hole centres in assembly coordinates, on the face.")),
                    ("diameter_mm", S.Num("holes: hole diameter.")),
                    ("components", S.Arr(S.Str("Component instance name"),
                        "Feature scope: the components to cut (default all it passes through).")),
                    ("end_condition", S.Str("Default through_all (holes) / blind (cut).",
                        "blind", "through_all", "through_all_both", "up_to_next", "mid_plane")),
                    ("depth_mm", S.Num("Depth for blind.")),
                    ("reverse", S.Bool("Cut the other way (into the other side of the sketch plane).")),
                    ("flip_side", S.Bool("cut: remove the material outside the profile.")),
                    ("propagate_to_parts", S.Bool("Also write the cut into the parts' files (default false).")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            AssemblyDoc asm = ctx.Assembly;
            ModelDoc2 doc = (ModelDoc2)asm;
            // The scope components are looked up before any sketch or cut is made, so the lookups
            // happen ahead of every change to the model.
            List<Component2> willScope = new List<Component2>();
            foreach (var scopeName in a.StrList("components"))
                willScope.Add(Asm.Find(asm, scopeName));
            List<string> notes = new List<string>();

            string sketch;
            switch (a.ReqStr("action"))
            {
                case "cut":
                    sketch = a.ReqStr("sketch");
                    break;
                case "holes":
                    // HoleSketch creates a new sketch and returns its name, which is then handled
                    // exactly like a sketch named by the caller.
                    sketch = HoleSketch(ctx, doc, a);
                    break;
                default:
                    throw new ToolException("Unknown action.");
            }

            // Holes default to through_all, so they pierce the whole stack, while a profile cut
            // defaults to blind at depth_mm.
            string defaultEnd = a.ReqStr("action") == "holes" ? "through_all" : "blind";
            Feature cutF = Cut(doc, sketch, a, defaultEnd, a.Bool("reverse", false));
            // A null feature is retried with the direction flipped, except for through_all_both,
            // which already cuts both ways. For example, reverse=false with a blind cut that
            // misses is retried with reverse=true, and the note then reports reverse=true.
            if (cutF == null && !a.Str("end_condition", defaultEnd).StartsWith("through_all_both"))
            {
                cutF = Cut(doc, sketch, a, defaultEnd, !a.Bool("reverse", false));
                if (cutF != null)
                    notes.Add("The cut missed in the requested direction - cut with reverse=" +
                        (!a.Bool("reverse", false)).ToString().ToLowerInvariant() + " instead.");
            }
            if (cutF == null)
                throw new ToolException("The assembly cut failed: the profile may be open, or it misses " +
                    "the components - try reverse=true or end_condition='through_all_both'.");
            // Cut always creates the feature with automatic component selection, so the definition
            // is only rewritten when components were actually named.
            if (willScope.Count > 0 && !SetScope(doc, cutF, willScope))
            {
                // A cut that did not take the requested scope is removed again.
                doc.ClearSelection2(true); cutF.Select2(false, 0); doc.EditDelete();
                throw new ToolException("SOLIDWORKS made the cut but would not limit it to the named " +
                    "components, so it was removed again. Cut without components (it then cuts every component " +
                    "it passes through) or cut in each part.");
            }
            if (a.Has("name"))
                try { cutF.Name = a.Str("name", null); } catch { }
            asm.EditRebuild();
            var result = new Dictionary<string, object>
            {
                ["feature"] = cutF.Name,
                ["sketch"] = sketch,
                ["cut_components"] = Scope(doc, cutF) is var now && now.Count > 0
                    ? (object)now : "every component it passes through",
            };
            if (notes.Count > 0) result["note"] = string.Join(" ", notes);
            if (a.Bool("propagate_to_parts", false))
                result["propagated"] = "the cut is written into the parts' files too - save them";
            return ToolResult.Data(Rebuild.Report(doc, result));
        }

        static Feature Cut(ModelDoc2 doc, string sketch, Args a, string defaultEnd, bool reverse)
        {
            // FeatureCut4 uses the current selection as its profile, so the selection is cleared
            // and only the sketch is selected.
            doc.ClearSelection2(true);
            if (!Tree.Find(doc, sketch).Select2(false, 0))
                throw new ToolException("Could not select sketch '" + sketch + "'.");
            string end = a.Str("end_condition", defaultEnd);
            // through_all_both is sent as through_all for the first direction plus through_all as
            // the second end condition; every other choice leaves the second condition at 0.
            bool both = end == "through_all_both";
            int cond = Feat.EndCondition(both ? "through_all" : end);
            int condType = both ? (int)swEndConditions_e.swEndCondThroughAll : 0;
            // depth_mm defaults to 10 and is passed through U.M; the same depth is given for both
            // directions.
            double depth = U.M(a.Num("depth_mm", 10));
            // The first argument is false only for through_all_both, the one case that also sets a
            // second end condition. The four scope flags switch on assembly feature scope with
            // automatic component selection.
            return doc.FeatureManager.FeatureCut4(
                /*sdMerge*/ !both, /*flipSideToCut*/ a.Bool("flip_side", false), /*direction*/ reverse,
                cond,                                  // endCondition1
                condType,                              // endCondition2
                depth, depth,                          // depth1, depth2
                false, false, false, false,            // draft flags (no draft)
                0, 0,                                  // draft angles
                false, false, false, false,            // offset reverse + translate surface (off)
                false,                                 // normal cut
                true, true, true, true,                // feature scope, auto select, assembly feature scope, auto select components
                /*propagateFeatureToParts*/ a.Bool("propagate_to_parts", false),
                0, 0,                                  // start condition + start offset
                false, false);
        }

        /// <summary>Limits the cut to the named components by rewriting its definition. Returns
        /// false when no scope could be set.</summary>
        static bool SetScope(ModelDoc2 doc, Feature f, List<Component2> scope)
        {
            try
            {
                // Anything other than extrude data, a failed selection access or an exception
                // returns false, and Execute then deletes the cut.
                ExtrudeFeatureData2 d = f.GetDefinition() as ExtrudeFeatureData2;
                if (d == null) return false;
                if (!d.AccessSelections(doc, null)) return false;
                d.AssemblyFeatureScope = true;
                // Automatic selection is turned off so that the given array alone decides which
                // components are cut.
                d.AutoSelectComponents = false;
                d.FeatureScopeBodies = scope.ToArray();
                bool ok = f.ModifyDefinition(d, doc, null);
                // Selection access is released here only when ModifyDefinition fails.
                if (!ok) d.ReleaseSelectionAccess();
                return ok;
            }
            catch { return false; }
        }

        static List<string> Scope(ModelDoc2 doc, Feature f)
        {
            List<string> names = new List<string>();
            try
            {
                // Only Component2 entries are named; any other scope entry is skipped, and an
                // exception leaves the list empty.
                ExtrudeFeatureData2 fd = f.GetDefinition() as ExtrudeFeatureData2;
                if (fd != null && fd.AccessSelections(doc, null))
                {
                    object[] b = fd.FeatureScopeBodies as object[];
                    if (b != null)
                        foreach (object o in b)
                            if (o is Component2) names.Add(((Component2)o).Name2);
                    // Access is released after reading, because the definition is only inspected
                    // and never modified.
                    fd.ReleaseSelectionAccess();
                }
            }
            catch { }
            return names;
        }

        /// <summary>Opens a sketch on the given face or plane and draws one circle per hole centre
        /// (assembly coordinates mapped into the sketch). Returns the sketch's name.</summary>
        static string HoleSketch(ToolContext ctx, ModelDoc2 doc, Args a)
        {
            List<double[]> pointsX = new List<double[]>();
            foreach (object o in a.List("centers_mm"))
            {
                // An entry that is not a list becomes null, so the check below rejects it instead
                // of failing on indexing; [10, 0] is rejected for having two values, while [10, 0,
                // 5] passes.
                IEnumerable ie = o as IEnumerable;
                pointsX.Add(ie == null ? null
                    : ie.Cast<object>().Select(c => Convert.ToDouble(c)).ToArray());
            }
            if (pointsX.Count == 0 || pointsX.Any(p => p == null || p.Length != 3))
                throw new ToolException("centers_mm is a list of [x, y, z] points in mm.");
            // The radius is half the converted diameter, so diameter_mm 8 gives U.M(8)/2. A zero
            // or negative diameter is refused before anything is selected.
            double radiusM = U.M(a.ReqNum("diameter_mm")) / 2;
            if (radiusM <= 0) throw new ToolException("diameter_mm must be positive.");
            doc.ClearSelection2(true);
            // The face or plane is selected before InsertSketch2, so the sketch opens on it; a
            // null ActiveSketch means no sketch was opened.
            Asm.SelectRef(ctx, doc, a.ReqStr("face"), false, 0);
            doc.InsertSketch2(true);
            SketchManager sm = doc.SketchManager;
            Sketch host = sm.ActiveSketch ?? throw new ToolException("Could not open a sketch on that face or plane.");
            MathUtility math = (MathUtility)ctx.App.GetMathUtility();
            // ModelToSketchTransform maps assembly coordinates into the sketch plane. Only the
            // first two sketch coordinates are kept, because the centres are meant to lie on the
            // face.
            MathTransform M2S = host.ModelToSketchTransform;
            // AddToDB is set so circles are created exactly at the computed points; the previous
            // setting is restored in finally even when drawing throws.
            bool prevAddToDB = sm.AddToDB; sm.AddToDB = true;
            int circleCount = 0;
            try
            {
                foreach (double[] pt in pointsX) {
                MathPoint inMath = (MathPoint)math.CreatePoint(new double[] { U.M(pt[0]), U.M(pt[1]), U.M(pt[2]) });
                double[] sk = U.Arr(((MathPoint)inMath.MultiplyTransform(M2S)).ArrayData);
                if (sm.CreateCircleByRadius(sk[0], sk[1], 0, radiusM) != null) circleCount++;
                }
            }
            finally { sm.AddToDB = prevAddToDB; }
            // The name is taken while the sketch is still open; if it is null, the last feature in
            // the tree is used instead.
            string sketchName = host != null ? ((Feature)host).Name : null;
            // A second InsertSketch2 call closes the sketch that the first one opened.
            doc.InsertSketch2(true);
            doc.ClearSelection2(true);
            // Every centre must produce a circle; a partial count is reported as an error rather
            // than cut.
            if (circleCount < pointsX.Count)
                throw new ToolException(string.Format("Only {0} of {1} hole circles could be drawn.", circleCount, pointsX.Count));
            return sketchName ?? Feat.Last(doc).Name;
        }
    }
}
