/*
 * Builds a complete drawing for a saved part or assembly by chaining other catalog tools in a
 * fixed order. Execute resolves the model and, for parts, first generates a functional DimXpert
 * scheme. It then creates the drawing with a base view, projections and an isometric, and sets up
 * the sheet. After that it adds sections and details, dimensions, notes, properties and the status
 * marking, arranges the dimensions and finally runs drawing_check. Every sub-tool goes through the
 * local Run helper, which appends to the shared steps and problems lists instead of throwing, so
 * one failed step does not stop the build. View names collect in a case-insensitive roles map that
 * later steps use to find parent views and that is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// One-shot, deterministic drawing creation: functional DimXpert scheme (datums from the
    /// mating faces) + base/projected views + sheet + sections + details + layout + scheme as
    /// drawing annotations + notes + properties + DRAFT. No AI calls: views and annotations
    /// are placed by the deterministic layout code.
    /// </summary>
    internal sealed class DrawingBuildTool : SwTool
    {
        public override string Name => "drawing_build";

        public override string Description =>
            "Build a complete manufacturing drawing deterministically from a drawing spec (no AI): functional DimXpert scheme (datums from the mating faces), base view in front_orientation + projections, sheet scale, sections and details on their parents, the scheme as drawing annotations, layout, notes, title-block properties, DRAFT marking. Returns the views by role and the drawing_check result - fix only what it reports.";

        public override bool RecordsUndo => false;

        /// <summary>
        /// Schema for one sections entry; only label is required. Execute resolves parent itself
        /// and passes the other cut keys to drawing_view unchanged, while purpose is never passed
        /// on.
        /// </summary>
        static Dictionary<string, object> Section() => S.Obj(new[] { "label" },
            ("label", S.Str("Section letter, e.g. 'A'.")),
            ("parent", S.Str("Role or view name it is cut from: 'front' (default), a projection side ('right', 'below', ...).")),
            ("cut", S.Str("Cutting line.", "vertical", "horizontal", "angled", "offset", "aligned")),
            ("through_model_mm", S.Arr(S.Num(""), "Model point [x,y,z] the cut passes through.")),
            ("path_model_mm", S.Arr(S.Arr(S.Num(""), "[x,y,z]"), "offset/aligned: model points the line passes through.")),
            ("angle_deg", S.Num("angled: line angle on the sheet.")),
            ("partial", S.Bool("Partial section.")),
            ("depth_mm", S.Num("Section depth.")),
            ("flip", S.Bool("Look the other way.")),
            ("exclude_fasteners", S.Bool("Assemblies: do not cut fasteners.")),
            ("purpose", S.Str("Which features it shows.")));

        /// <summary>
        /// Schema for one details entry, with label, center_model_mm and radius_mm required.
        /// Execute sends center_model_mm as through_model_mm, falls back to 8 for a missing
        /// radius_mm, and never passes purpose on.
        /// </summary>
        static Dictionary<string, object> Detail() => S.Obj(new[] { "label", "center_model_mm", "radius_mm" },
            ("label", S.Str("Detail letter, e.g. 'B'.")),
            ("parent", S.Str("Role or view name: 'front' (default), a projection side, or 'section A'.")),
            ("center_model_mm", S.Arr(S.Num(""), "Model point [x,y,z] the detail circle is centered on.")),
            ("radius_mm", S.Num("Circle radius on the sheet (mm).")),
            ("scale", S.Str("Detail scale, e.g. '4:1'.")),
            ("purpose", S.Str("Which feature it enlarges.")));

        /// <summary>
        /// Top-level schema with no required keys, so every input has a default, including the
        /// model, which falls back to the active document. properties is an open object whose
        /// values must be strings, so any title-block property name is accepted.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("model_path", S.Str("Saved part/assembly (default: the active document).")),
            ("template", S.Str("Drawing template (.drwdot) (default: company/SOLIDWORKS default).")),
            ("sheet_format", S.Str("Sheet format (.slddrt) with the company title block.")),
            ("paper", S.Str("Paper size (default A3).")),
            ("projection", S.Str("first (ISO, default) or third angle.", "first", "third")),
            ("scale", S.Str("Sheet scale '1:2' or 'auto' (default).")),
            ("front_orientation", S.Str("Named view for the base (front) view: the most characteristic shape, fewest hidden lines, functional or machining position (default *Front).")),
            ("projections", S.Arr(S.Str("Side", "left", "right", "above", "below"), "Projected views from the base view (default: the two standard ones).")),
            ("isometric", S.Bool("Add a small isometric view (default true).")),
            ("sections", S.Arr(Section(), "Sections, each cut from a base/projected view.")),
            ("details", S.Arr(Detail(), "Detail views (a detail of a section is allowed).")),
            ("dimensioning", S.Obj(S.None,
                ("source", S.Str("dimxpert (functional scheme, default for parts), model (the model's own dimensions), none.", "dimxpert", "model", "none")),
                ("datum_face_ids", S.Arr(S.Str("face id"), "Override the automatic functional datums (A, B, C).")),
                ("tolerance_type", S.Str("geometric (default) or plus_minus.", "geometric", "plus_minus")),
                ("part_type", S.Str("auto, prismatic or turned.", "auto", "prismatic", "turned")),
                ("pattern_type", S.Str("linear or polar.", "linear", "polar")),
                ("replace", S.Bool("Regenerate an existing DimXpert scheme.")),
                ("material_modifiers", S.Bool("Show MMC/LMC modifiers (default false - the company conventions use none)."))
            )),
            ("notes", S.Arr(S.Str("Note line"), "General notes, e.g. 'GENERAL TOLERANCES ISO 2768-mK', material, finish, deburr.")),
            ("properties", new Dictionary<string, object>
            {
                ["type"] = "object",
                ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "string" },
                ["description"] = "Title-block properties on the model (company names), e.g. PartNo, Description, Material.",
            }),
            ("status", S.Str("DRAFT (default) or RELEASE.", "DRAFT", "RELEASE")),
            ("open_items", S.Arr(S.Obj(new[] { "item", "proposed" },
                ("item", S.Str("")), ("proposed", S.Str("")), ("basis", S.Str("")), ("approver", S.Str(""))
            ), "DRAFT: proposed values awaiting approval."))
        );

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Shared by every helper below and returned in the result; a failing sub-tool adds to
            // problems instead of aborting the build.
            var steps = new List<string>();
            var problems = new List<string>();
            // Sub-tools are looked up by name; ToDictionary throws if two catalog tools share a
            // name.
            var tools = ToolCatalog.All().ToDictionary(t => t.Name, t => t);
            // Assigned only once the drawing exists; RunView reads the current sheet from it.
            DrawingDoc drw = null;
            // Maps roles (front, base, projection sides, isometric, section and detail labels) to
            // view names; case-insensitive, so 'Front' resolves like 'front'.
            var roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Sheet scales to step down through when a section or detail finds no free space.
            string[] scales = { "10:1", "5:1", "4:1", "3:1", "2:1", "1:1", "1:2", "1:5", "1:10", "1:20", "1:50" };
            // One budget for all sections and details together, so the sheet scale drops at most
            // two steps in the whole build.
            int scaleShrinks = 0;

            // Run a sub-tool quietly; returns its structured content (or null) and records a problem.
            Dictionary<string, object> Run(string tool, Dictionary<string, object> args, string note)
            {
                try
                {
                    // An unknown tool name throws here as well and is reported through the general
                    // handler below.
                    var toolResult = tools[tool].Execute(ctx, new Args(args));
                    steps.Add(note);
                    var text = toolResult.Content.Where(c => Equals(c["type"], "text")).Select(c => c["text"] as string).FirstOrDefault();
                    // A successful call whose text is not a JSON object still yields an empty
                    // dictionary, so callers tell success (non-null) from failure (null)
                    // regardless of output format.
                    try { return text != null && text.TrimStart().StartsWith("{") ? Json.ParseObject(text) : new Dictionary<string, object>(); }
                    catch { return new Dictionary<string, object>(); }
                }
                catch (ToolException ex) { problems.Add(note + ": " + ex.Message); }
                catch (Exception ex) { problems.Add(note + ": SOLIDWORKS error " + ex.Message); }
                // Reached only after an exception whose message is already the last entry in
                // problems; RunView depends on that.
                return null;
            }

            // Create a section/detail view; when the sheet has no free space left, step the sheet
            // scale down (at most twice) and try again.
            Dictionary<string, object> RunView(Dictionary<string, object> args, string note)
            {
                for (int attempt = 0; ; attempt++)
                {
                    var created = Run("drawing_view", args, note);
                    // Stops on success, after the third attempt, once the shared shrink budget is
                    // spent, or when the failure is not about space; problems.Last() is safe
                    // because a null result always comes with a new problem.
                    if (created != null || attempt >= 2 || scaleShrinks >= 2 || !problems.Last().Contains("No free space"))
                        return created;
                    // Entries 2 and 3 of the sheet properties are the scale numerator and
                    // denominator, so their quotient is the current scale as a decimal.
                    double[] sh = U.Arr(((Sheet)drw.GetCurrentSheet()).GetProperties2());
                    double current = sh[2] / sh[3];
                    // scales runs from largest to smallest, so the first entry strictly below the
                    // current ratio is the next smaller scale: on a 1:1 sheet (1.0), 10:1 through
                    // 1:1 are skipped and 1:2 is chosen. The 1e-9 margin keeps an equal ratio from
                    // counting as smaller.
                    var smaller = scales.Select(x => (Scale: x, Ratio: Layout.ParseScale(x)))
                        .FirstOrDefault(x => x.Ratio[0] / x.Ratio[1] < current - 1e-9);
                    // Nothing smaller than the current scale is listed, so the space problem stays
                    // recorded and the view is given up.
                    if (smaller.Scale == null) return null;
                    // The space failure is dropped because the view is retried; a retry that fails
                    // again records its own problem.
                    problems.RemoveAt(problems.Count - 1);
                    Run("drawing_setup", new Dictionary<string, object> { ["scale"] = smaller.Scale }, "sheet scale " + smaller.Scale + " to make room");
                    scaleShrinks++;
                }
            }

            // The view a section/detail is cut from: a role, a view name, or 'section A'/'detail B'.
            string ParentView(Args x)
            {
                // Sections and details without a parent are cut from the front view.
                string parent = x.Str("parent", "front");
                if (roles.TryGetValue(parent, out string name)) return name;
                // Strips the prefix and retries with the bare label, so 'detail B' finds a view
                // registered only as 'B'; anything still unmatched is passed through as a literal
                // view name.
                return roles.TryGetValue(parent.Replace("section ", "").Replace("detail ", ""), out name) ? name : parent;
            }

            var active = ctx.App.ActiveDoc as ModelDoc2;
            string modelPath = a.Str("model_path", null);
            // An active drawing supplies the model it references; otherwise the active document's
            // own path is used, which is empty when it has never been saved.
            if (modelPath == null)
            {
                var activeDrawing = active as DrawingDoc;
                modelPath = activeDrawing != null ? Definition.ModelOf(activeDrawing)?.GetPathName() : active?.GetPathName();
            }
            if (string.IsNullOrEmpty(modelPath))
                throw new ToolException("Save the part/assembly first (or pass model_path) - a drawing needs a saved model.");
            ModelDoc2 f = Files.Open(ctx.App, modelPath, false) ?? throw new ToolException("Could not open " + modelPath + ".");

            Args dimX = a.Obj("dimensioning") ?? new Args(null);
            // Parts default to the DimXpert scheme and assemblies to none; 'dimxpert' on an
            // assembly builds no scheme and places no dimensions.
            string dimSrc = dimX.Str("source", f is PartDoc ? "dimxpert" : "none");
            Dictionary<string, object> scheme = null;
            if (dimSrc == "dimxpert" && f is PartDoc)
            {
                // The scheme is built on the part before the drawing exists, so the part is made
                // active for the sub-tool.
                Files.Activate(ctx.App, f);
                var schemeArgs = new Dictionary<string, object>();
                // Only keys present in the input are forwarded; material_modifiers is kept for the
                // drawing-side step.
                Copy(dimX, schemeArgs, new[] { "datum_face_ids", "tolerance_type", "part_type", "pattern_type", "replace" });
                scheme = Run("dimxpert_functional_scheme", schemeArgs, "functional DimXpert scheme");
            }

            // Any value other than 'third', including a misspelling, gives first-angle projection.
            bool first = a.Str("projection", "first") != "third";
            drw = CreateDrawingTool.NewDrawing(ctx, modelPath, a.Str("template", null), a.Str("paper", "A3"), first, out double sheetW, out double sheetH, out _);
            var drawingModel = (ModelDoc2)drw;

            // Base view in the named/derived orientation, then the projections.
            string orient = a.Str("front_orientation", "*Front");
            // Initial position at one third of the width and 62% of the height leaves room to the
            // right and below; the layout passes move it later.
            View baseView = drw.CreateDrawViewFromModelView3(modelPath, orient, sheetW * 0.33, sheetH * 0.62, 0d)
                ?? throw new ToolException("Could not create the base view '" + orient + "' - use a named view of the model (*Front, *Top, ...).");
            // 'front' is the default parent for projections, sections and details, and both role
            // names point to the same view.
            roles["base"] = roles["front"] = baseView.GetName2();
            steps.Add("base view " + orient + " = " + baseView.GetName2());
            // Without a projections list, first angle uses below and right and third angle above
            // and right; Distinct stops a repeated side from creating two views.
            foreach (string side in (a.Has("projections") ? a.StrList("projections") : (first ? new List<string> { "below", "right" } : new List<string> { "above", "right" })).Distinct())
            {
                var created = Run("drawing_view", new Dictionary<string, object>
                {
                    ["action"] = "projected", ["view"] = roles["front"], ["side"] = side,
                }, $"projected view ({side})");
                // A side is registered only when drawing_view reports the created name, so a
                // failed projection cannot become a parent.
                if (created != null && created.TryGetValue("created", out var vn)) roles[side] = Convert.ToString(vn);
            }
            if (a.Bool("isometric", true))
            {
                var created = Run("drawing_view", new Dictionary<string, object>
                {
                    ["action"] = "model", ["orientation"] = "*Isometric",
                    ["position_mm"] = new object[] { U.Mm(sheetW * 0.82), U.Mm(sheetH * 0.72) },
                }, "isometric view");
                if (created != null && created.TryGetValue("created", out var vn)) roles["isometric"] = Convert.ToString(vn);
            }
            // Sheet setup runs after the views exist, so an 'auto' scale can take them into
            // account; projection is passed again in normalized form.
            var setup = new Dictionary<string, object> { ["scale"] = a.Str("scale", "auto"), ["projection"] = first ? "first" : "third" };
            Copy(a, setup, new[] { "sheet_format", "paper" });
            Run("drawing_setup", setup, "sheet format, scale and layout");
            // The isometric is a picture, not considered geometry: give it its own small
            // proportional scale or a long part's iso dwarfs the views and goes off the sheet.
            if (roles.TryGetValue("isometric", out string isoName))
                try
                {
                    // Example: a 1:2 sheet gives 0.5, so the isometric is drawn at 0.25; with its
                    // own scale it does not follow the later scale changes made by RunView.
                    var iso = Dwg.Find(drw, isoName);
                    double[] sh = U.Arr(((Sheet)drw.GetCurrentSheet()).GetProperties2());
                    iso.UseSheetScale = 0;
                    iso.ScaleDecimal = sh[2] / sh[3] * 0.5;
                    Layout.AutoLayout(drw);
                }
                catch (Exception ex) { problems.Add("isometric scale: " + ex.Message); }

            // Sections and details, each cut from a base/projected view.
            foreach (Args s in a.Objects("sections"))
            {
                var args = new Dictionary<string, object>
                {
                    ["action"] = "section", ["view"] = ParentView(s), ["name"] = s.ReqStr("label"),
                };
                // parent is resolved by ParentView and purpose is not forwarded; every other cut
                // key goes to drawing_view as given.
                Copy(s, args, new[] { "cut", "through_model_mm", "path_model_mm", "angle_deg", "partial", "depth_mm", "flip", "exclude_fasteners" });
                var created = RunView(args, "section " + s.Str("label", null));
                // Registered as both 'section A' and 'A', so a later detail can name its parent
                // either way.
                if (created != null && created.TryGetValue("created", out var vn)) roles["section " + s.Str("label", null)] = roles[s.Str("label", null)] = Convert.ToString(vn);
            }
            foreach (Args det in a.Objects("details"))
            {
                // Details run after all sections, which is what lets a detail take a section as
                // its parent.
                var args = new Dictionary<string, object>
                {
                    ["action"] = "detail", ["view"] = ParentView(det), ["name"] = det.ReqStr("label"),
                    ["through_model_mm"] = det.Raw["center_model_mm"], ["radius_mm"] = det.Num("radius_mm", 8d),
                };
                Copy(det, args, new[] { "scale" });
                var created = RunView(args, "detail " + det.Str("label", null));
                if (created != null && created.TryGetValue("created", out var vn)) roles["detail " + det.Str("label", null)] = roles[det.Str("label", null)] = Convert.ToString(vn);
            }
            // Place everything first, then build the scheme, then arrange every dimension and
            // note in a single pass.
            Run("drawing_view", new Dictionary<string, object> { ["action"] = "layout" }, "view layout");
            if (dimSrc == "dimxpert" && f is PartDoc)
            {
                // material_modifiers is forwarded only at this step and defaults to false.
                Run("drawing_apply_dimxpert", new Dictionary<string, object> { ["material_modifiers"] = dimX.Bool("material_modifiers", false) }, "DimXpert scheme placed on the drawing");
            }
            else if (dimSrc == "model")
            {
                // Both flags together import the model's dimensions whether or not they are marked
                // for drawing.
                int flags = (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing
                          | (int)swInsertAnnotation_e.swInsertDimensionsNotMarkedForDrawing;
                object[] imported = drw.InsertModelAnnotations3(0, flags, true, true, false, false) as object[];
                steps.Add($"imported {imported?.Length ?? 0} model dimensions/callouts");
            }
            // Runs for every dimensioning source, including none, and only adds a step when
            // something was merged.
            var merged = DimensionLayout.MergeRepeatedRadii(drw);
            if (merged.Count > 0) steps.Add("repeated radii merged: " + string.Join(", ", merged));
            var frames = DimensionLayout.MergeDuplicateFrames(drw);
            if (frames.Count > 0) steps.Add("duplicate frames merged: " + string.Join(", ", frames));
            List<string> notes = a.StrList("notes");
            // All lines go into a single note whose y position rises 5 per line above 20, e.g.
            // three lines place it at (25, 35).
            if (notes.Count > 0)
                Run("drawing_add_note", new Dictionary<string, object>
                {
                    ["text"] = string.Join("\n", notes), ["position_mm"] = new object[] { 25d, 20d + 5d * notes.Count },
                }, "general notes");
            var propsGiven = a.Obj("properties");
            // Properties are written to the model document, found by its title, not to the
            // drawing; an empty object is skipped.
            if (propsGiven != null && propsGiven.Raw.Count > 0)
                Run("set_custom_properties", new Dictionary<string, object> { ["document"] = f.GetTitle(), ["properties"] = propsGiven.Raw }, "title-block properties");
            // Stored as text in the drawing's general custom properties, replacing any earlier
            // value; a failure here is silently ignored.
            try { drawingModel.Extension.CustomPropertyManager[""].Add3("RAVE_STATUS", (int)swCustomInfoType_e.swCustomInfoText, a.Str("status", "DRAFT"), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue); } catch { }
            // Only the exact value 'RELEASE' skips the marking; any other status, including
            // 'release', is marked as a draft.
            if (a.Str("status", "DRAFT") != "RELEASE")
            {
                // The note sits 190 left of the sheet's right edge at height 88; open_items go
                // along only when given.
                var mark = new Dictionary<string, object> { ["action"] = "mark", ["note_position_mm"] = new object[] { U.Mm(sheetW) - 190d, 88d } };
                Copy(a, mark, new[] { "open_items" });
                Run("drawing_mark_draft", mark, "DRAFT marking");
            }
            // Rebuild follows all annotations and the marking and precedes the single arrangement
            // pass.
            drawingModel.ForceRebuild3(false);
            Run("drawing_arrange", new Dictionary<string, object>(), "dimension arrangement");
            // Requirements are recorded only when the functional scheme ran successfully on a
            // part.
            if (dimSrc == "dimxpert" && f is PartDoc && scheme != null)
                RecordRequirements(ctx, drw, f, scheme, a, steps, problems, Run);

            // The check runs last so it sees the arranged drawing; if it fails, the result has no
            // check entry.
            var chk = Run("drawing_check", new Dictionary<string, object>(), "drawing check");
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["drawing"] = drawingModel.GetTitle(), ["model"] = f.GetTitle(),
                ["views"] = roles, ["steps"] = steps, ["problems"] = problems,
            };
            if (scheme != null)
            {
                // Falls back to the whole scheme result when it has no datums key.
                result["datums"] = scheme.TryGetValue("datums", out var dd) ? dd : scheme;
                if (scheme.TryGetValue("notes", out var sn)) result["datum_notes"] = sn;
                // Prefers annotations_after over annotations, and is null when neither is present.
                result["scheme_annotations"] = scheme.TryGetValue("annotations_after", out var aa) ? aa
                    : scheme.TryGetValue("annotations", out var bb) ? bb : null;
            }
            if (chk != null)
            {
                // clean defaults to false when the check omits it, and issues are cut to the first
                // 30.
                result["check"] = new Dictionary<string, object>
                {
                    ["clean"] = chk.TryGetValue("clean", out var cc) ? cc : false,
                    ["errors"] = chk.TryGetValue("errors", out var ek) ? ek : null,
                    ["warnings"] = chk.TryGetValue("warnings", out var wn) ? wn : null,
                    ["issues"] = chk.TryGetValue("issues", out var gi) && gi is System.Collections.IEnumerable i
                        ? i.Cast<object>().Take(30).ToList() : null,
                };
            }
            result["next"] = "Built from the spec without AI. Fix only the problems and check issues listed - edit views and annotations in place; do not rebuild.";
            return ToolResult.Data(result);
        }

        /// <summary>
        /// Record the manufacturing requirements this scheme implements against the functional
        /// assembly: one proposed requirement per model feature and annotation kind, listing the
        /// annotations attached to it. Datum reasons come from the DimXpert scheme.
        /// </summary>
        static void RecordRequirements(ToolContext ctx, SolidWorks.Interop.sldworks.DrawingDoc drw,
            SolidWorks.Interop.sldworks.ModelDoc2 model, Dictionary<string, object> scheme, Args a,
            List<string> steps, List<string> problems,
            Func<string, Dictionary<string, object>, string, Dictionary<string, object>> run)
        {
            // The functional assembly whose mates define the datums.
            var assembly = (ctx.App.GetDocuments() as object[] ?? new object[0])
                .OfType<SolidWorks.Interop.sldworks.ModelDoc2>()
                .FirstOrDefault(d => d is SolidWorks.Interop.sldworks.AssemblyDoc
                    && Asm.Components((SolidWorks.Interop.sldworks.AssemblyDoc)d, false).Any(c => ModelContextTool.SameModel(model, c)));
            // The parent is the first open assembly with a component of this model; with none
            // open, nothing is recorded and the problem explains how to continue.
            if (assembly == null)
            {
                problems.Add("manufacturing requirements: the parent assembly is not open - open it (functional context) and record them with drawing_set_requirements, or confirm them with the engineer");
                return;
            }
            // Each (feature, kind) pair becomes one requirement listing the annotations that carry
            // it.
            var annotated = new Dictionary<(string Feature, string Kind), List<string>>();
            // Hidden annotations and kinds that Kind maps to null are left out.
            foreach (var x in Layout.Annotations(drw).Where(x => !x.Hidden && Kind(x) != null))
            {
                // An annotation attached to several features is listed under each of them, with
                // its view/name label kept once per group.
                foreach (string f in ManufacturingRequirements.AttachedFeatures(x))
                {
                    var key = (f, Kind(x));
                    if (!annotated.TryGetValue(key, out var list)) annotated[key] = list = new List<string>();
                    string label = x.View + "/" + x.Name;
                    if (!list.Contains(label)) list.Add(label);
                }
            }
            // Nothing to record, so no call to drawing_set_requirements is made.
            if (annotated.Count == 0)
            {
                problems.Add("manufacturing requirements: no annotation is attached to a model feature");
                return;
            }
            // Produces text such as 'A = reason; B = reason' from the scheme; without a datums
            // list it reads 'as generated'.
            string datums = scheme.TryGetValue("datums", out var datumList) && datumList is System.Collections.IEnumerable ds
                ? string.Join("; ", ds.OfType<Dictionary<string, object>>().Select(x => $"{x["datum"]} = {x["reason"]}")) : "as generated";
            // n is captured by the Select, and ToList runs it once, giving ids R1, R2, ... in
            // dictionary order.
            int n = 0;
            var requirements = annotated.Select(x => (object)new Dictionary<string, object>
            {
                ["id"] = "R" + (++n),
                ["feature"] = x.Key.Feature,
                ["kind"] = x.Key.Kind,
                ["annotations"] = x.Value,
                ["approval"] = "proposed",
                ["purpose"] = $"{x.Key.Kind} of {x.Key.Feature} from the functional DimXpert scheme (datums {datums}); tolerance values are DimXpert/document defaults pending approval",
            }).ToList();
            // Goes through the caller's Run, so success or failure lands in the same steps and
            // problems as the rest of the build.
            run("drawing_set_requirements", new Dictionary<string, object>
            {
                ["assembly"] = ModelContextTool.Identity(assembly),
                ["standard"] = a.Str("standard", "ISO GPS (ISO 1101 / ISO 5459) per the company conventions"),
                ["functional_basis"] = "Datums from the assembly mates: " + datums,
                ["clarifications"] = "proposed pending approval: datum precedence from the mates, tolerance values from DimXpert/document defaults",
                ["status"] = "draft",
                ["requirements"] = requirements,
            }, $"manufacturing requirements ({requirements.Count} proposed)");
        }

        /// <summary>
        /// Copies raw values for the present keys only, so absent keys keep the sub-tool's
        /// defaults, and existing entries in the target are overwritten.
        /// </summary>
        internal static void Copy(Args from, Dictionary<string, object> to, string[] keys)
        {
            foreach (string key in keys)
                if (from.Has(key)) to[key] = from.Raw[key];
        }

        /// <summary>
        /// datumtag becomes datum, gtol and dimension stay as they are, and any other kind returns
        /// null, which keeps it out of the requirements.
        /// </summary>
        internal static string Kind(Layout.Ann x) =>
            x.Kind == "gtol" ? "gtol" : x.Kind == "datumtag" ? "datum" : x.Kind == "dimension" ? "dimension" : null;
    }
}
