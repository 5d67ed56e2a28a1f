/*
 * Fully defines existing sketches of the open part in place. Execute collects every ProfileFeature
 * whose specific feature is a Sketch and narrows them to the requested names, if any. For each
 * under-constrained one, it selects the sketch, opens it with EditSketch, runs
 * SketchOps.DefineOpenSketch and closes it again in a finally block. The outcome for each sketch
 * and the count still under-defined are returned as data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DefineSketchesTool : SwTool
    {
        public override string Name { get { return "define_sketches"; } }

        public override string Description
        {
            get
            {
                return "Fully define sketches of the active part that are under-defined: relations and dimensions from the sketch "
                     + "origin (SOLIDWORKS' Fully Define, then a horizontal and a vertical dimension from the origin for every "
                     + "point that is still free). Never fixes geometry and never moves it. Without 'sketches': every "
                     + "under-defined sketch of the part. Use this instead of a script.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    new ValueTuple<string, object>("sketches", S.Arr(S.Str("Sketch name"),
                        "Sketch names (default: every under-defined sketch of the active part).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            if (!(doc is PartDoc))
                throw new ToolException("define_sketches works in a part. Open the part first (open_document with its title).");
            var wanted = a.StrList("sketches");
            var features = Tree.All(doc).Where(f => f.GetTypeName2() == "ProfileFeature"
                                                    && f.GetSpecificFeature2() is Sketch).ToList();
            if (wanted.Count > 0)
            {
                // Names match case-insensitively, and one unknown name aborts the call before any
                // sketch is opened. For example, asking for Sketch1 and Foo in a part without Foo
                // throws, naming Foo.
                var missing = wanted.Where(w => !features.Any(f => string.Equals(f.Name, w, StringComparison.OrdinalIgnoreCase))).ToList();
                if (missing.Count > 0) throw new ToolException("No sketch named " + string.Join(", ", missing) + " in " + doc.GetTitle() + ".");
                features = features.Where(f => wanted.Contains(f.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            }
            var done = new List<object>();
            int leftUnder = 0;
            foreach (var f in features)
            {
                var sketch = (Sketch)f.GetSpecificFeature2();
                int status;
                // A sketch whose status cannot be read is skipped with no report entry and is not
                // counted.
                try { status = sketch.GetConstrainedStatus(); } catch { continue; }
                if (status != (int)swConstrainedStatus_e.swUnderConstrained)
                {
                    // Sketches that are not under-defined are reported only when they were named,
                    // so the default run lists just the sketches it worked on.
                    if (wanted.Count > 0) done.Add(new Dictionary<string, object> { { "sketch", f.Name }, { "definition", Status(status) }, { "how", "already defined" } });
                    continue;
                }
                doc.ClearSelection2(true);
                // The selection is cleared first so that EditSketch opens this sketch alone. A
                // failed select counts as still under-defined.
                if (!f.Select2(false, 0))
                {
                    done.Add(new Dictionary<string, object> { { "sketch", f.Name }, { "definition", Status(status) }, { "how", "could not be selected" } });
                    leftUnder++;
                    continue;
                }
                doc.EditSketch();
                // A null ActiveSketch leaves how at its default and endStatus at the starting
                // status, so the sketch is counted as still under-defined.
                var sk = doc.SketchManager.ActiveSketch;
                string how = "could not be opened for editing";
                int endStatus = status;
                try
                {
                    if (sk != null)
                    {
                        var r = SketchOps.DefineOpenSketch(ctx.App, doc, sk);
                        how = r.Item1;
                        // The status is re-read here rather than taken from the tuple, and the
                        // fully-define code in the tuple is not reported.
                        endStatus = sk.GetConstrainedStatus();
                    }
                }
                finally
                {
                    // Close the sketch in every path.
                    doc.ClearSelection2(true);
                    // This is guarded by ActiveSketch because InsertSketch(true) is the same call
                    // SketchOps.Create uses to enter sketch mode.
                    if (doc.SketchManager.ActiveSketch != null) doc.SketchManager.InsertSketch(true);
                }
                if (endStatus == (int)swConstrainedStatus_e.swUnderConstrained) leftUnder++;
                done.Add(new Dictionary<string, object> { { "sketch", f.Name }, { "definition", Status(endStatus) }, { "how", how } });
            }
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "document", doc.GetTitle() },
                { "sketches", done },
                { "still_under_defined", leftUnder }
            });
        }

        /// <summary>
        /// Drops the sw prefix, so swFullyConstrained becomes FullyConstrained. A value outside the
        /// enum prints as its number.
        /// </summary>
        private static string Status(int s) { return ((swConstrainedStatus_e)s).ToString().Replace("sw", ""); }
    }
}
