using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // drawing_baseline - the deterministic one-shot (no AI): get the drawing to <complete draft>. Steps:
    //   1 no drawing open -> create one for the model with the standard layout (front/top/side + iso),
    //                        fit the sheet scale
    //   2 no model view   -> add a front view
    //   3 no dimensions   -> dimension it: the part's DimXpert scheme (generated when it has none),
    //                        else the model's own dimensions
    //   4 tidy            -> arrange the dimensions
    //   5 mark            -> DRAFT
    // Each step skips itself when the work is already done, so the tool is safe to re-run.
    // It is deliberately mechanical: section views, details, datums, GD&T frames, notes, title block
    // are engineering decisions for the agent, not this tool.
    internal sealed class DrawingBaselineTool : SwTool
    {
        public override string Name { get { return "drawing_baseline"; } }
        public override string Description
        {
            get
            {
                return "Deterministic drawing baseline (no AI): for the active part/assembly (or model_path) "
                     + "create the drawing with standard views + isometric if none is open, fit the sheet, "
                     + "dimension it from the DimXpert scheme or the model's own dimensions, tidy the layout, "
                     + "and mark it DRAFT. Skips steps already done. Use it to get a complete starting drawing "
                     + "fast, then refine.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("model_path", (object)S.Str("Saved part/assembly (default: the active document, or the model of the active drawing).")),
                    ("template", (object)S.Str("Drawing template path (default: SOLIDWORKS default).")),
                    ("paper", (object)S.Str("Paper size (default A3).")),
                    ("projection", (object)S.Str("first or third angle (default first).", "first", "third")),
                    ("min_dimensions", (object)S.Int("Dimension the drawing only if it has fewer than this many dimensions (default 3).")),
                    ("existing_only", (object)S.Bool("Only complete the drawing that is open - never create a new drawing file (the task edits existing files).")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var steps = new List<string>();
            // Tools are looked up by name through the catalog; ToDictionary throws if two tools
            // share a name, and tools[tool] throws KeyNotFoundException for an unknown name, which
            // the try records as a SOLIDWORKS error step.
            var tools = ToolCatalog.All().ToDictionary(t => t.Name);
            Action<string, Dictionary<string, object>, string> run = delegate(string tool, Dictionary<string, object> args, string note)
            {
                // A failing sub-step never aborts the baseline: a ToolException is logged as
                // skipped and any other exception as a SOLIDWORKS error, so later steps still run
                // and the step list shows what happened.
                try { tools[tool].Execute(ctx, new Args(args)); steps.Add(note); }
                catch (ToolException e) { steps.Add(note + ": skipped (" + e.Message + ")"); }
                catch (Exception e) { steps.Add(note + ": SOLIDWORKS error (" + e.Message + ")"); }
            };

            // Never invent a file: when the task asks to EDIT an existing drawing, a missing one means
            // the file is wrong - stop rather than create a decoy drawing next to it.
            if ((ctx.App.ActiveDoc as DrawingDoc) == null && a.Bool("existing_only", false))
            {
                return ToolResult.Data(new Dictionary<string, object> { { "skipped", "No drawing is open and the task edits existing files only - no new drawing created." } });
            }

            if ((ctx.App.ActiveDoc as DrawingDoc) == null)
            {
                // An explicit model_path wins over the active document; with neither given, or
                // with a document that is not a model, model ends up null and the check below
                // stops the tool.
                string model = a.Has("model_path") ? a.Str("model_path", null)
                                                   : (ctx.App.ActiveDoc as ModelDoc2)?.GetPathName();
                // The drawing references the model by file, so an unsaved model (empty path) or a
                // path that no longer exists is refused before anything is created.
                if (string.IsNullOrEmpty(model) || !System.IO.File.Exists(model))
                {
                    throw new ToolException("Save the part/assembly first (or pass model_path) - a drawing needs a saved model.");
                }
                // save is false so the new drawing stays unsaved in the session; the same
                // projection is passed again to drawing_setup so the two calls never disagree.
                var create = new Dictionary<string, object> { { "model_path", model }, { "paper", a.Str("paper", "A3") }, { "projection", a.Str("projection", "first") }, { "save", false }, { "isometric", true } };
                if (a.Has("template")) create["template"] = a.Str("template", null);
                run("create_drawing", create, "created the drawing with standard views + isometric");
                // create_drawing errors are swallowed by run, so success is judged by whether a
                // drawing became active, and the logged steps carry the reason into the exception.
                if ((ctx.App.ActiveDoc as DrawingDoc) == null)
                {
                    throw new ToolException("The drawing could not be created: " + string.Join("; ", steps));
                }
                run("drawing_setup", new Dictionary<string, object> { { "scale", "auto" }, { "projection", a.Str("projection", "first") } }, "fitted the sheet scale");
            }
            // The cast cannot fail here: either a drawing was already active or the branch above
            // threw when none came up.
            var drw = (DrawingDoc)ctx.App.ActiveDoc;

            // A drawing without any view of the model gets a front view first.
            if (Dwg.Views(drw).All(v => v.ReferencedDocument == null))
            {
                run("drawing_view", new Dictionary<string, object> { { "action", "model" }, { "orientation", "*Front" } }, "added a front view");
            }

            // Counted through a delegate so the total is taken fresh after each dimensioning step
            // rather than once.
            Func<int> Dims = () => Layout.Annotations(drw).Count(x => x.Kind == "dimension");
            // With the default 3, a drawing holding 0, 1 or 2 dimensions is dimensioned and one
            // holding 3 or more is left alone.
            int min = a.Int("min_dimensions", 3);
            int dims0 = Dims();
            if (dims0 < min)
            {
                // Two sources in order: the part's DimXpert scheme (generated first when it has none),
                // then, if the drawing is still short of dimensions, the model's own dimensions.
                var model = Definition.ModelOf(drw);
                // DimXpert is read only for parts; an assembly skips straight to importing model
                // dimensions. A null scheme counts as zero annotations.
                if (model is PartDoc && (DimXpertTools.Get(model, false)?.GetAnnotationCount() ?? 0) == 0)
                {
                    // Without a scheme the DimXpert tree is empty and nothing can land in the views.
                    Files.Activate(ctx.App, model);
                    run("dimxpert_functional_scheme", new Dictionary<string, object>(),
                        "generated a functional DimXpert scheme (datums from the mating faces)");
                    Files.Activate(ctx.App, (ModelDoc2)drw);
                }
                // Read again because the scheme may have just been generated; transfer only runs
                // when it actually holds features.
                var dimXpert = model is PartDoc ? DimXpertTools.Get(model, false) : null;
                if (dimXpert != null && ((dimXpert.GetFeatures() as object[])?.Length ?? 0) > 0)
                {
                    run("drawing_apply_dimxpert", new Dictionary<string, object>(), "transferred the DimXpert scheme");
                }
                // Re-counted after the DimXpert transfer: model dimensions are imported only when
                // the drawing is still below the minimum.
                if (Dims() < min)
                {
                    const int imported = 1081344;
                    var anns = drw.InsertModelAnnotations3(0, imported, true, true, false, false) as object[];
                    ((ModelDoc2)drw).ForceRebuild3(false);
                    // A null return from the import is reported as 0 imported.
                    steps.Add(string.Format("imported {0} model dimensions/callouts", anns != null ? anns.Length : 0));
                }
                // Arranged only when dimensions were added in this run; a drawing that already had
                // enough is not rearranged.
                run("drawing_arrange", new Dictionary<string, object>(), "arranged the dimensions");
            }
            else
            {
                steps.Add(string.Format("kept the existing {0} dimensions", dims0));
            }

            // The draft mark is applied on every run, including when every other step was skipped.
            run("drawing_mark_draft", new Dictionary<string, object> { { "action", "mark" } }, "marked the sheet DRAFT");
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "drawing", ((ModelDoc2)drw).GetTitle() }, { "views", Dwg.Views(drw).Count() },
                { "dimensions_before", dims0 }, { "dimensions", Dims() },
                { "steps", steps },
                { "next", "Baseline only: review it, delete redundant or construction dimensions, add sections/details, datums/GD&T, notes and title-block data, then drawing_check." },
            });
        }
    }
}
