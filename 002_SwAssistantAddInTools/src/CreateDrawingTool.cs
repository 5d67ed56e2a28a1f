/*
 * Builds a new drawing from a saved part or assembly. Execute finds the model path, either from
 * the argument or from the active document. NewDrawing opens that model, picks a template and
 * paper size, creates the drawing and sets the sheet projection. Execute then adds the three
 * standard views, an optional isometric view and optionally the imported model annotations.
 * NewDrawing returns the sheet width, height and property array through out parameters, and
 * Execute uses them to place and scale the isometric view. The drawing is rebuilt, saved beside
 * the model unless a file of that name already exists, and its views are listed in the result.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class CreateDrawingTool : SwTool
    {
        public override string Name { get { return "create_drawing"; } }
        public override string Description
        {
            get { return "Create a drawing of a saved part/assembly: standard 3 views (first- or third-angle) and an optional isometric view. By default NO model dimensions are imported - place the key dimensions deliberately with drawing_add_dimension (importing dumps every sketch/feature dimension, incl. duplicates and driven values). Follow with drawing_setup (company sheet format, scale), drawing_view (layout, sections, details) and drawing_check. Saves the drawing next to the model unless save=false."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("model_path", S.Str("Part/assembly file (default: the active document, which must be saved).")),
                    ("template", S.Str("Drawing template (.drwdot) path (default: SOLIDWORKS default drawing template).")),
                    ("paper", S.Str("Paper size (default A3).", Papers.Keys.ToArray())),
                    ("projection", S.Str("Projection (default first = ISO; third = ASME).", "first", "third")),
                    ("isometric", S.Bool("Add an isometric view (default true; follow the company conventions).")),
                    ("import_annotations", S.Bool("Import ALL model dimensions, hole callouts, threads, datums, GD&T (default false - only for simple parts whose model dimensions are already drawing-ready).")),
                    ("save", S.Bool("Save the drawing next to the model (default true).")));
            }
        }

        /// <summary>
        /// Maps each accepted paper name, which the schema also offers as its enum, to a SOLIDWORKS
        /// paper size constant. NewDrawing rejects any other name, and a null name falls back to
        /// A3.
        /// </summary>
        static readonly Dictionary<string, int> Papers = new Dictionary<string, int>
        {
            {"A4", (int)swDwgPaperSizes_e.swDwgPaperA4size}, {"A4_portrait", (int)swDwgPaperSizes_e.swDwgPaperA4sizeVertical},
            {"A3", (int)swDwgPaperSizes_e.swDwgPaperA3size}, {"A2", (int)swDwgPaperSizes_e.swDwgPaperA2size},
            {"A1", (int)swDwgPaperSizes_e.swDwgPaperA1size}, {"A0", (int)swDwgPaperSizes_e.swDwgPaperA0size},
            {"A", (int)swDwgPaperSizes_e.swDwgPaperAsize}, {"B", (int)swDwgPaperSizes_e.swDwgPaperBsize},
            {"C", (int)swDwgPaperSizes_e.swDwgPaperCsize}, {"D", (int)swDwgPaperSizes_e.swDwgPaperDsize},
        };

        /// <summary>Creates a new drawing of the model on a configured sheet.</summary>
        internal static DrawingDoc NewDrawing(ToolContext ctx, string modelPath, string template, string paperName, bool first, out double sw, out double sh, out double[] props)
        {
            // Throws before touching SOLIDWORKS when the model file is missing. The out values sw
            // and sh are the sheet width and height, taken from sheet properties 5 and 6, and
            // props is the whole property array, or null.
            var app = ctx.App;
            if (!System.IO.File.Exists(modelPath))
            {
                throw new ToolException("Model not found: " + modelPath);
            }

            // Opens the model before the drawing is created; Execute later builds every view from
            // this same path.
            Files.Open(app, modelPath, false);
            if (template == null)
            {
                // our own default template first, then the SOLIDWORKS default drawing template
                string defaultT = System.IO.File.Exists(ctx.Settings.DrawingTemplate) ? ctx.Settings.DrawingTemplate : null;
                template = defaultT
                           ?? app.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            }

            // Rejects both an empty preference string and a path whose file no longer exists. An
            // explicit template argument gets the same check.
            if (string.IsNullOrEmpty(template) || !System.IO.File.Exists(template))
            {
                throw new ToolException("No drawing template found. Pass template or set a default in SOLIDWORKS options.");
            }
            int paper;
            // A null paper name means A3. The lookup is case-sensitive, so 'a3' is rejected as
            // unknown.
            if (!Papers.TryGetValue(paperName ?? "A3", out paper))
            {
                throw new ToolException("Unknown paper size.");
            }

            // The cast with ?? turns a failed creation into a ToolException instead of a null
            // drawing.
            ModelDoc2 drwModel = app.NewDocument(template, paper, 0, 0) as ModelDoc2
                                 ?? throw new ToolException("Could not create the drawing.");
            Files.Activate(app, drwModel);
            DrawingDoc drw = (DrawingDoc)drwModel;
            Sheet sheet = (Sheet)drw.GetCurrentSheet();
            props = U.Arr(sheet.GetProperties2());
            // With fewer than seven properties the A3 fallback of 0.42 by 0.297 is used, the same
            // 420 by 297 mm sheet in metres.
            sw = (props != null && props.Length > 6) ? props[5] : 0.42;
            sh = (props != null && props.Length > 6) ? props[6] : 0.297;
            // keep the sheet's size and scale, set the projection
            if (props != null && props.Length > 6)
            {
                // Writes the existing values from props 0 to 3 and the size back unchanged,
                // altering only the projection flag. This step is skipped when the property array
                // was too short to reuse.
                sheet.SetProperties2((int)props[0], (int)props[1], props[2], props[3], first, sw, sh, true);
            }
            // The sheet format and the standard are applied only after the projection is set, and
            // Ensure runs before ApplyStandard.
            SheetFormats.Ensure(ctx, drw);
            SheetFormats.ApplyStandard(drwModel);

            return drw;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ISldWorks app = ctx.App;
            string path = a.Str("model_path", null);
            if (string.IsNullOrEmpty(path))
            {
                // With no model_path, ctx.Doc supplies the path. An unsaved document has an empty
                // path and is refused before the drawing check, so an unsaved drawing gets the
                // save message.
                ModelDoc2 active = ctx.Doc;
                path = active.GetPathName();
                if (string.IsNullOrEmpty(path))
                {
                    throw new ToolException("Save the model before making a drawing of it.");
                }
                if (active.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
                {
                    throw new ToolException("The active document is already a drawing.");
                }
            }

            // Only the exact value 'third' selects third angle; anything else, including a
            // misspelling, gives first angle.
            bool first = a.Str("projection", "first") != "third";
            double sw;
            double sh;
            double[] props;
            DrawingDoc drw = NewDrawing(ctx, path, a.Str("template", null), a.Str("paper", "A3"), first, out sw, out sh, out props);
            ModelDoc2 drwModel = (ModelDoc2)drw;

            // The same flag already set the sheet projection in NewDrawing, so the view layout and
            // the sheet agree.
            bool ok = first
                ? drw.Create1stAngleViews2(path)
                : drw.Create3rdAngleViews2(path);
            if (!ok)
            {
                throw new ToolException("Could not create the standard views.");
            }

            if (a.Bool("isometric", true))
            {
                // Placed at 80% of the sheet width and 42% of its height. On a 0.42 by 0.297 sheet
                // that is about (0.336, 0.125).
                View iso = (View)drw.CreateDrawViewFromModelView3(path, "*Isometric", sw * 0.8, sh * 0.42, 0);
                if (iso != null)
                {
                    iso.UseSheetScale = 0;
                    // The isometric view gets its own scale: the sheet scale props[2]/props[3]
                    // times 0.6 goes to Layout.Standard, and its ratio ss[0]/ss[1] becomes the
                    // view scale. A 1:2 sheet gives 0.5 × 0.6 = 0.3 as input; null props or a
                    // non-positive denominator uses 1, giving 0.6.
                    double[] ss = Layout.Standard((props != null && props[3] > 0 ? props[2] / props[3] : 1) * 0.6);
                    iso.ScaleDecimal = ss[0] / ss[1];
                }
            }

            if (a.Bool("import_annotations", false))
            {
                int src = (int)(swImportModelItemsSource_e.swImportModelItemsFromEntireModel);
                int types = 1277987;
                // Runs only when asked, and after the views exist, so the imported items have
                // views to land in.
                drw.InsertModelAnnotations3(src, types, true, false, false, false);
            }

            // Rebuilds before the title is read and the file saved, so the saved drawing includes
            // the views and annotations just added.
            drwModel.ForceRebuild3(false);
            var info = new Dictionary<string, object> { {"drawing", drwModel.GetTitle()} };
            if (a.Bool("save", true))
            {
                // The target shares the model's folder and base name, so bracket.SLDPRT becomes
                // bracket.SLDDRW beside it.
                string target = System.IO.Path.ChangeExtension(path, ".SLDDRW");
                if (System.IO.File.Exists(target))
                {
                    // SaveAs with SilentMode = overwrite without prompting - never clobber an existing drawing.
                    info["note"] = "'" + System.IO.Path.GetFileName(target) + "' already exists - not overwritten. Save with save_document under another name if needed.";
                }
                else
                {
                    int e = 0;
                    int w = 0;
                    // A failed SaveAs leaves no 'saved' key in the result; the error and warning
                    // codes in e and w are not reported.
                    if (drwModel.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                            (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref e, ref w))
                    {
                        info["saved"] = target;
                    }
                }
            }

            // Views are read back from the drawing after saving, so the list shows what SOLIDWORKS
            // actually created.
            info["views"] = Dwg.Views(drw).Select(v => Dwg.ViewInfo(v, drw)).ToList();
            return ToolResult.Data(info);
        }
    }
}
