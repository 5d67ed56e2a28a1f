/*
 * Builds a first dimensioned drawing for a saved part or assembly by chaining other catalog tools,
 * not by calling the drawing API for each step itself. Execute first reuses an open drawing of the
 * model and creates a new one only when that is allowed. It then makes sure the working sheet
 * holds model views, adds dimensions only while their count is below a threshold, and finally runs
 * the draft marking. Each sub-tool runs through a local wrapper that records a step note and turns
 * a failure into a skipped or error note, so a failing sub-tool does not stop the later ones. The
 * step notes and the before/after dimension counts are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Deterministic drawing baseline (no AI in the loop): for a part/assembly the assistant opens a drawing sheet,
    /// adds the standard views (+ an isometric), fits the sheet, dimensions it - from a DimXpert scheme when there is
    /// one, otherwise from the model's own dimensions - tidies the layout, and marks the sheet DRAFT. A starting
    /// drawing to refine, not a finished one: sections/details, datums/GD&amp;T, notes and title-block data are
    /// added afterwards and verified with drawing_check.
    /// </summary>
    internal sealed class DrawingBaselineTool : SwTool
    {
        /// <summary>
        /// Type mask handed to InsertModelAnnotations3 for the model-dimension import below.
        /// </summary>
        const int ModelDimensionTypes = 0x108000;

        public override string Name => "drawing_baseline";

        public override string Description =>
            "Deterministic drawing baseline (no AI): for the active part/assembly (or model_path) create the drawing with standard views + " +
            "isometric if none is open, fit the sheet, dimension it from the DimXpert scheme or the model's own dimensions, tidy the layout, and " +
            "mark it DRAFT. Skips steps already done. Use it to get a complete starting drawing fast, then refine.";

        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("model_path", S.Str("Saved part/assembly (default: the active document, or the model of the active drawing).")),
            ("template", S.Str("Drawing template path (default: SOLIDWORKS default).")),
            ("paper", S.Str("Paper size (default A3).")),
            ("projection", S.Str("first or third angle (default first).", "first", "third")),
            ("min_dimensions", S.Int("Dimension the drawing only if it has fewer than this many dimensions (default 3).")),
            ("existing_only", S.Bool("Only complete the drawing that is open - never create a new drawing file (the task edits existing files).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Sub-tools are looked up by their Name, so every step below addresses another tool by
            // the name it reports.
            var tools = ToolCatalog.All().ToDictionary(t => t.Name, t => t);
            var steps = new List<string>();
            // Runs a sub-tool and appends exactly one step note: the plain note on success,
            // "skipped" with the message for a ToolException, and "SOLIDWORKS error" for anything
            // else. The sub-tool's result is discarded.
            void Run(string tool, Dictionary<string, object> args, string note)
            {
                try { tools[tool].Execute(ctx, new Args(args)); steps.Add(note); }
                catch (ToolException e) { steps.Add(note + ": skipped (" + e.Message + ")"); }
                catch (Exception e) { steps.Add(note + ": SOLIDWORKS error (" + e.Message + ")"); }
            }

            // The search for an existing drawing runs only when the active document is not already
            // a drawing.
            if (!(ctx.App.ActiveDoc is DrawingDoc))
            {
                // The model path comes from model_path, else from the active document. It is null
                // when nothing is open and empty for an unsaved model.
                var part = a.Has("model_path") ? a.Str("model_path") : (ctx.App.ActiveDoc as ModelDoc2)?.GetPathName();
                // An open drawing of model_path (or the active model) is reused before anything is created. When
                // the active document has no path, the first open drawing with any model is taken.
                var existing = (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<DrawingDoc>().FirstOrDefault(d =>
                {
                    try { var m = Definition.ModelOf(d); return m != null && (string.IsNullOrEmpty(part) || string.Equals(m.GetPathName(), part, StringComparison.OrdinalIgnoreCase)); }
                    catch { return false; }
                });
                // The checks below read ctx.App.ActiveDoc again, so they see whatever
                // Files.Activate leaves active.
                if (existing != null) { Files.Activate(ctx.App, (ModelDoc2)existing); steps.Add("used the open drawing " + ((ModelDoc2)existing).GetTitle()); }
            }
            // When existing_only is set and there is still no active drawing, the tool returns a
            // skipped result instead of creating a file.
            if (!(ctx.App.ActiveDoc is DrawingDoc) && a.Bool("existing_only"))
                return ToolResult.Data(new Dictionary<string, object> { ["skipped"] = "No drawing is open and the task edits existing files only - no new drawing created." });
            if (!(ctx.App.ActiveDoc is DrawingDoc))
            {
                var target = a.Has("model_path") ? a.Str("model_path") : (ctx.App.ActiveDoc as ModelDoc2)?.GetPathName();
                // A new drawing needs a model file on disk, so an unsaved model or a model_path
                // that does not exist stops here with a ToolException.
                if (string.IsNullOrEmpty(target) || !File.Exists(target))
                    throw new ToolException("Save the part/assembly first (or pass model_path) - a drawing needs a saved model.");
                // create_drawing gets save=false, so the new drawing stays unsaved. Paper defaults
                // to A3 and projection to first angle.
                var create = new Dictionary<string, object> { ["model_path"] = target, ["paper"] = a.Str("paper", "A3"),
                    ["projection"] = a.Str("projection", "first"), ["save"] = false, ["isometric"] = true };
                if (a.Has("template")) create["template"] = a.Str("template");
                Run("create_drawing", create, "created the drawing with standard views + isometric");
                // Run swallows the creation error, so success is judged by whether a drawing is
                // now active. The step notes collected so far become the error message.
                if (!(ctx.App.ActiveDoc is DrawingDoc)) throw new ToolException("The drawing could not be created: " + string.Join("; ", steps));
                // Scale fitting runs only for a newly created drawing; a reused drawing keeps its
                // scale.
                Run("drawing_setup", new Dictionary<string, object> { ["scale"] = "auto", ["projection"] = a.Str("projection", "first") }, "fitted the sheet scale");
            }
            var drw = (DrawingDoc)ctx.App.ActiveDoc;

            // An active sheet without model views: switch to a sheet that has some, otherwise add a front view.
            if (!Dwg.Views(drw).Any(v => v.ReferencedDocument != null))
            {
                // Sheets are tried in GetSheetNames order, and the first one holding a view that
                // references a model is chosen. SheetOf gives each view's sheet name for the
                // comparison.
                var firstCell = (drw.GetSheetNames() as string[] ?? new string[0])
                    .FirstOrDefault(n => Dwg.AllViews(drw).Any(v => v.ReferencedDocument != null &&
                        string.Equals(DrawingDimensionPlanTool.SheetOf(v), n, StringComparison.OrdinalIgnoreCase)));
                if (firstCell != null) { drw.ActivateSheet(firstCell); steps.Add("this sheet has no views - worked on sheet " + firstCell); }
                else Run("drawing_view", new Dictionary<string, object> { ["action"] = "model", ["orientation"] = "*Front" }, "added a front view");
            }

            // Dimension: keep an existing scheme; otherwise prefer a DimXpert scheme, else the model's own dimensions.
            var minDims = a.Int("min_dimensions", 3);
            // Counts dimension annotations on the drawing. It is called again after each stage, so
            // it picks up what the sub-tools added.
            int Count() => Layout.Annotations(drw, false).Count(x => x.Kind == "dimension");
            var before = Count();
            // With the default threshold of 3, a drawing that already has 3 or more dimensions is
            // left as it is and only gets the DRAFT marking.
            if (before < minDims)
            {
                var model = Definition.ModelOf(drw);
                // A functional scheme is generated only for a part whose DimXpert has no
                // annotations. Assemblies skip the DimXpert steps and go straight to the
                // model-dimension check.
                if (model is PartDoc && (DimXpertTools.Get(model, false)?.GetAnnotationCount() ?? 0) == 0)
                {
                    // The DimXpert tool works on the model, so the part is activated first. The
                    // drawing is activated again afterwards so that later steps act on drw.
                    Files.Activate(ctx.App, model);
                    Run("dimxpert_functional_scheme", new Dictionary<string, object>(), "generated a functional DimXpert scheme (datums from the mating faces)");
                    Files.Activate(ctx.App, (ModelDoc2)drw);
                }
                // The transfer runs whenever the part has any DimXpert features, whether they were
                // generated just now or were already present.
                if (model is PartDoc && DimXpertTools.Get(model, false)?.GetFeatures() is Array f0 && f0.Length > 0)
                    Run("drawing_apply_dimxpert", new Dictionary<string, object>(), "transferred the DimXpert scheme");
                // Model dimensions are imported only if the transfer left the count below the
                // threshold. For example, 1 dimension after transfer with a threshold of 3 still
                // imports.
                if (Count() < minDims)
                {
                    var opts = ModelDimensionTypes;
                    // A null or non-array result counts as 0 imported items in the step note.
                    var items = drw.InsertModelAnnotations3(0, opts, true, true, false, false) as Array;
                    ((ModelDoc2)drw).ForceRebuild3(false);
                    steps.Add($"imported {items?.Length ?? 0} model dimensions/callouts");
                }
                // Arranging runs whenever dimensioning was attempted, even if nothing was added.
                Run("drawing_arrange", new Dictionary<string, object>(), "arranged the dimensions");
            }
            else steps.Add($"kept the existing {before} dimensions");

            // Every path that reaches this point gets the DRAFT marking, including drawings whose
            // dimensions were kept. It is called with no annotation names, so only the note and
            // the status are set.
            Run("drawing_mark_draft", new Dictionary<string, object> { ["action"] = "mark" }, "marked the sheet DRAFT");
            // The final count is taken after marking, so it reports what the drawing holds on
            // return.
            var dimensions = Count();
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["drawing"] = ((ModelDoc2)drw).GetTitle(),
                ["views"] = Dwg.Views(drw).Count(),
                ["dimensions_before"] = before,
                ["dimensions"] = dimensions,
                ["steps"] = steps,
                ["next"] = "Baseline only: review it, delete redundant or construction dimensions, add sections/details, " +
                    "datums/GD&T, notes and title-block data, then drawing_check.",
            });
        }
    }
}
