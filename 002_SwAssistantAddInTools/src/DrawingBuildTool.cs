/*
 * Builds a complete drawing from a spec by running other catalog tools in a fixed order: an
 * optional DimXpert scheme on the part, then a new drawing with base, projected and isometric
 * views, sheet setup, sections and details, and any further sheets. After that come dimensions,
 * tolerances, notes, title-block properties and DRAFT marking, then spacing, saving beside the
 * model, title-block fitting and the check. The local Run helper runs each inner tool against a
 * context pinned to the model or the drawing, records any failure in problems and keeps going. A
 * roles map from role names ('front', 'right', 'section A', 'SHEET/role') to created view names
 * lets later steps name parents by role. The sheets list and ForEachSheet let the per-sheet steps
 * visit every sheet and then return to sheet 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools {

    /// <summary>The whole drawing package as ONE deterministic tool: a drawing spec in, a built, dimensioned, noted, title-blocked,
    /// checked sheet out - no AI in the loop, so the token cost per drawing is zero and the result is reproducible. Under the hood
    /// it runs the same proven tools the assistant uses (functional DimXpert scheme, base/projection/section/detail views, sheet
    /// scale and layout, scheme annotations, notes, title-block properties), then the checker, and returns the problems for a short
    /// in-place fix by the assistant - a fix never re-runs this tool.</summary>
    internal sealed class DrawingBuildTool : SwTool {
        /// <summary>
        /// Execute looks inner tools up by this Name in the catalog dictionary, so this string is
        /// how the tool is addressed.
        /// </summary>
        public override string Name { get { return "drawing_build"; } }

        public override string Description {
            get {
                return "Build a complete manufacturing drawing deterministically from a drawing spec (no AI): functional DimXpert scheme " +
                    "(datums from the mating faces), base view in front_orientation + projections, sheet scale, sections and details on " +
                    "their parents, the scheme as drawing annotations, layout, notes, title-block properties, DRAFT marking. Returns the " +
                    "views by role and the drawing_check result - fix only what it reports.";
            }
        }

        public override bool RecordsUndo { get { return false; } }  // it drives the other tools

        /// <summary>One section, parent addressing by role ('front' / 'right' / 'section A...').</summary>
        private static Dictionary<string, object> Section() {
            return S.Obj(new[] { "label" },
                new (string, object)[] {
                    ("label", S.Str("Section letter, e.g. 'A'.")),
                    ("parent", S.Str("Role or view name it is cut from: 'front' (default), a projection side ('right', 'below', ...).")),
                    ("cut", S.Str("Cutting line.", "vertical", "horizontal", "angled", "offset", "aligned")),
                    ("through_model_mm", S.Arr(S.Num(), "Model point [x,y,z] the cut passes through.")),
                    ("path_model_mm", S.Arr(S.Arr(S.Num(), "[x,y,z]"), "offset/aligned: model points the line passes through.")),
                    ("angle_deg", S.Num("angled: line angle on the sheet.")),
                    ("partial", S.Bool("Partial section.")),
                    ("depth_mm", S.Num("Section depth.")),
                    ("flip", S.Bool("Look the other way.")),
                    ("exclude_fasteners", S.Bool("Assemblies: do not cut fasteners.")),
                    ("purpose", S.Str("Which features it shows.")),
                });
        }

        /// <summary>
        /// Execute passes center_model_mm on as through_model_mm to drawing_view and uses a radius
        /// of 8 when radius_mm is absent.
        /// </summary>
        private static Dictionary<string, object> Detail() {
            return S.Obj(new[] { "label", "center_model_mm", "radius_mm" },
                new (string, object)[] {
                    ("label", S.Str("Detail letter, e.g. 'B'.")),
                    ("parent", S.Str("Role or view name: 'front' (default), a projection side, or 'section A'.")),
                    ("center_model_mm", S.Arr(S.Num(), "Model point [x,y,z] the detail circle is centered on.")),
                    ("radius_mm", S.Num("Circle radius on the sheet (mm).")),
                    ("scale", S.Str("Detail scale, ISO 5455: '2:1', '5:1' or '10:1'.")),
                    ("purpose", S.Str("Which feature it enlarges.")),
                });
        }

        /// <summary>
        /// Every key is optional; Execute supplies the defaults itself (paper A3, first angle,
        /// scale auto, *Front base, isometric on, status DRAFT). "properties" is written as a raw
        /// schema so any string-valued key is accepted, and "dimension_plan" reuses the item schema
        /// of the dimension-plan tool.
        /// </summary>
        public override Dictionary<string, object> Schema {
            get {
                return S.Obj(S.None,
                    ("model_path", S.Str("Saved part/assembly (default: the active document).")),
                    ("template", S.Str("Drawing template (.drwdot) (default: company/SOLIDWORKS default).")),
                    ("sheet_format", S.Str("Sheet format (.slddrt) with the company title block.")),
                    ("paper", S.Str("Paper size (default A3).")),
                    ("sheet_name", S.Str("Name of sheet 1 (the top-level views) when the drawing has more sheets, e.g. '1 - GENERAL' beside '2 - INTERIOR'.")),
                    ("projection", S.Str("first (ISO, default) or third angle.", "first", "third")),
                    ("scale", S.Str("Sheet scale '1:2' or 'auto' (default).")),
                    ("front_orientation", S.Str("Named view for the base (front) view: the most characteristic shape, fewest hidden lines, functional or machining position (default *Front).")),
                    ("projections", S.Arr(
                        S.Str("Side", "view_from_top", "view_from_bottom", "view_from_left", "view_from_right", "left", "right", "above", "below"),
                        "Projected views from the base view, best named by the side they SHOW (view_from_bottom = the face below the front view, seen from below) - the app places each by the projection method (first angle: the view from below goes ABOVE the front view). left/right/above/below are placements on the sheet (default: the two standard ones).")),
                    ("isometric", S.Bool("Add a small isometric view (default true).")),
                    ("sections", S.Arr(Section(), "Sections, each cut from a base/projected view.")),
                    ("details", S.Arr(Detail(), "Detail views (a detail of a section is allowed).")),
                    ("sheets", S.Arr(
                        S.Obj(new[] { "name", "views" },
                            ("name", S.Str("Sheet name, e.g. 'MACHINING SIDE B'.")),
                            ("purpose", S.Str("What this sheet defines (which feature group / machining side).")),
                            ("views", S.Arr(
                                S.Obj(new[] { "orientation" },
                                    ("orientation", S.Str("Named model view: *Front, *Back, *Top, *Bottom, *Left, *Right, *Isometric.")),
                                    ("role", S.Str("Name to refer to it from sections/details, e.g. 'side B'.")),
                                    ("label", S.Str("The view's label on the sheet, e.g. 'CONNECTOR WALL' (default: from the role and side).")),
                                    ("scale", S.Str("View scale, e.g. '1:1' (default: the sheet's)."))),
                                "Model views of this sheet; the first is its base view.")),
                            ("projections", S.Arr(
                                S.Str("Side", "view_from_top", "view_from_bottom", "view_from_left", "view_from_right", "left", "right", "above", "below"),
                                "Views projected from this sheet's first view (best by the side they show, as above).")),
                            ("sections", S.Arr(Section(), "Sections on this sheet (parent: a role of this sheet).")),
                            ("details", S.Arr(Detail(), "Details on this sheet.")),
                            ("include", S.Arr(S.Str("Category", "datums", "geometric", "sizes", "distances", "hole_callouts", "basic", "overall"), "What this sheet's views carry from the dimensioning scheme (default: geometric, sizes, distances, hole_callouts, basic)."))),
                        "More sheets for a part one sheet cannot define clearly (castings, housings): sheet 1 (the top-level views) carries the general views, overall sizes, datums and notes; each further sheet one feature group or machining side - every dimension is placed once, on the first sheet whose views show it.")),
                    ("dimensioning", S.Obj(S.None,
                        ("source", S.Str("dimxpert (functional scheme, default for parts), model (the model's own dimensions), none.", "dimxpert", "model", "none")),
                        ("datum_face_ids", S.Arr(S.Str("face id"), "Override the automatic functional datums (A, B, C).")),
                        ("tolerance_type", S.Str("geometric (default) or plus_minus.", "geometric", "plus_minus")),
                        ("part_type", S.Str("auto, prismatic or turned.", "auto", "prismatic", "turned")),
                        ("pattern_type", S.Str("linear or polar.", "linear", "polar")),
                        ("replace", S.Bool("Regenerate an existing DimXpert scheme.")),
                        ("material_modifiers", S.Bool("Show MMC/LMC modifiers (default false - the company conventions use none).")))),
                    ("notes", S.Arr(S.Str("Note line"), "General notes, e.g. 'GENERAL TOLERANCES ISO 2768-mK', material, finish, deburr.")),
                    ("tolerances", S.Obj(S.None,
                        ("sizes", S.Arr(S.Obj(new[] { "nominal_mm", "plus_mm", "minus_mm" },
                            ("nominal_mm", S.Num("The size it applies to, e.g. 5 for the Ø5 holes (every dimension of that size gets it).")),
                            ("kind", S.Str("diameter (holes, pins - default), radius or linear (widths, slots, steps).", "diameter", "radius", "linear")),
                            ("plus_mm", S.Num("Upper deviation in mm, e.g. 0.12.")),
                            ("minus_mm", S.Num("Lower deviation below nominal as a positive number; 0 for +0.12/0.")),
                            ("suffix", S.Str("Text after the value, e.g. 'THRU' for through holes."))),
                            "Toleranced sizes (fits, clearance holes) - your proposed values; the app sets them on the drawing.")),
                        ("frames", S.Arr(S.Obj(new[] { "characteristic", "tolerance_mm" },
                            ("characteristic", S.Str("Characteristic of the frame(s) to set.", SpecTolerances.Characteristics)),
                            ("tolerance_mm", S.Num("Tolerance zone, e.g. 0.2 for position Ø0.2.")),
                            ("datums", S.Arr(S.Str("Datum letter"), "Datum references in order (default: keep the scheme's)."))),
                            "Values of the scheme's feature control frames - every frame of that characteristic gets it.")),
                        ("others", S.Str("plain (default when the notes give a general tolerance): every other size and distance shows no own tolerance; keep: as generated.", "plain", "keep")))),
                    ("properties", new Dictionary<string, object> { { "type", "object" }, { "additionalProperties", new Dictionary<string, object> { { "type", "string" } } }, { "description", "Title-block properties on the model (company names), e.g. PartNo, Description, Material." } }),
                    ("status", S.Str("DRAFT (default) or RELEASE.", "DRAFT", "RELEASE")),
                    ("stage", S.Str("all (default) or views: only the sheets and views - the staged pipeline adds the rest stage by stage (drawing_stage).", "all", "views")),
                    ("dimension_plan", DrawingDimensionPlanTool.Items()),
                    ("open_items", S.Arr(S.Obj(new[] { "item", "proposed" },
                        ("item", S.Str("")), ("proposed", S.Str("")),
                        ("basis", S.Str("")), ("approver", S.Str(""))), "DRAFT: proposed values awaiting approval."))
                );
            }
        }

        // ---- execute: the deterministic pipeline ----

        public override ToolResult Execute(ToolContext ctx, Args a) {
            // Inner tools are found by name; ToDictionary throws on a duplicate name, so two
            // catalog tools sharing a Name would stop the build here before anything is made.
            var tools = ToolCatalog.All().ToDictionary(t => t.Name);
            // Marks are set after each inner tool and at stage ends; the summary goes into the
            // result only when StepClock.Enabled.
            var clock = new StepClock("drawing_build");
            var steps = new List<string>();   // what was done, in order (the effort line for the chat)
            var problems = new List<string>();// what the checker or a sanity check complained about
            // Run captures this variable, so reassigning it below switches which document every
            // later inner tool works on: first the model, for the scheme, then the drawing.
            ToolContext runCtx = ctx;
            // the model to draw defaults to the active MODEL document; an active DRAWING is refused - say what to do instead
            var active = ctx.App.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            // Only applies when no model_path is given; the message names the file of the
            // drawing's model, or "its model" when that cannot be resolved.
            if (!a.Has("model_path") && active is SolidWorks.Interop.sldworks.DrawingDoc activeDrawing) {
                throw new ToolException("The active document is a drawing (" + active.GetTitle() + "): pass model_path of the part/assembly to draw - a second drawing of " +
                    System.IO.Path.GetFileName(Definition.ModelOf(activeDrawing)?.GetPathName() ?? "its model") +
                    " is not built by default. For the SAME drawing for another part use drawing_duplicate.");
            }
            // An explicit model_path wins over the active document; an unsaved active model has an
            // empty path and is refused on the next line.
            string modelPath = a.Str("model_path") ?? active?.GetPathName();
            if (string.IsNullOrEmpty(modelPath)) throw new ToolException("Save the part/assembly first (or pass model_path) - a drawing needs a saved model.");
            var model = Files.Open(ctx.App, modelPath, false) ?? throw new ToolException("Could not open " + modelPath + ".");
            // An empty Args stands in for a missing "dimensioning" object, so every dimArgs read
            // below simply returns its default.
            Args dimArgs = a.Obj("dimensioning") ?? new Args(null);
            // Parts default to the DimXpert scheme, anything else (assemblies) to no automatic
            // dimensions.
            string source = dimArgs.Str("source", model is SolidWorks.Interop.sldworks.PartDoc ? "dimxpert" : "none");

            // These are declared up front because the local functions at the end (Pages,
            // ForEachSheet, MarkDraft, MergeAndTolerance) capture them; sw and sh hold the sheet
            // size in API units, which U.Mm converts to millimetres for position_mm arguments.
            SolidWorks.Interop.sldworks.DrawingDoc drw = null;
            double sw = 0, sh = 0;
            Dictionary<string, string> roles = null;
            string[] scales = null;
            int shrinks = 0;
            string firstSheet = null;
            // One entry per sheet: its name, the names of the views on it (used to limit per-sheet
            // dimensioning) and the spec that built it, null for sheet 1 unless a spec entry is
            // reused for it.
            List<(string Name, List<string> Views, Args Spec)> sheets = null;
            bool generalNote = false;
            List<string> proposedSizes = null;

            // 1. the functional DimXpert scheme on the model
            Dictionary<string, object> scheme = null;
            // A "dimxpert" source on an assembly does nothing here; the scheme is only generated
            // on a part.
            if (source == "dimxpert" && model is SolidWorks.Interop.sldworks.PartDoc) {
                // The model has to be the active document, and the inner tool runs on a context
                // pinned to it, because the scheme tool works on its context's document.
                ToolHost.WithoutCommand(ctx.App, () => Files.Activate(ctx.App, model));
                runCtx = Pinned(ctx, model);
                var dxArgs = new Dictionary<string, object>();
                Put(dimArgs, dxArgs, "datum_face_ids", "tolerance_type", "part_type", "pattern_type", "replace");
                // Run returns null when the scheme tool fails; every later use of scheme checks
                // for null first.
                scheme = Run("dimxpert_functional_scheme", dxArgs, "functional DimXpert scheme");
            }
            // Anything but the exact string "third" means first angle, so "Third" or "THIRD" also
            // yields first-angle placement.
            bool first = a.Str("projection", "first") != "third";

            // 2. the drawing, the base view and the placed projected views
            ToolHost.WithoutCommand(ctx.App, () => {
                // NewDrawing hands back the sheet width and height through out parameters; the
                // base view and isometric positions below are fractions of them.
                drw = CreateDrawingTool.NewDrawing(ctx, modelPath, a.Str("template"), a.Str("paper", "A3"),
                    first, out sw, out sh, out _);
            });
            runCtx = Pinned(ctx, (SolidWorks.Interop.sldworks.ModelDoc2)drw);
            var drwDoc = (SolidWorks.Interop.sldworks.ModelDoc2)drw;
            // Case-insensitive, so a spec parent "Front" or "Section A" finds the roles stored as
            // "front" and "section A".
            roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string frontOri = a.Str("front_orientation", "*Front");
            // The fractions put the base view left of centre and above the middle, leaving room
            // right and below for projections; on an A3 sheet (420 x 297 mm) that is about 139 mm
            // across and 184 mm up.
            var baseView = drw.CreateDrawViewFromModelView3(modelPath, frontOri, sw * 0.33, sh * 0.62, 0)    // upper LEFT, not centre
                ?? throw new ToolException("Could not create the base view '" + frontOri + "' - use a named view of the model (*Front, *Top, ...).");
            // "front" and "base" both name the base view, so either works as a parent.
            roles["front"] = roles["base"] = baseView.GetName2();
            steps.Add("base view " + frontOri + " = " + baseView.GetName2());

            // The defaults are sheet placements, not "view_from_" names, so Placement returns them
            // unchanged: first angle gets the views below and right, third angle above and right.
            var projections = !a.Has("projections")
                ? (first ? new List<string> { "below", "right" } : new List<string> { "above", "right" })
                : a.StrList("projections");
            // Distinct only drops repeated strings; each remaining side becomes one projection
            // request.
            foreach (var side in projections.Distinct()) {
                string placement = Placement(side, first);
                object created = null;
                // A created projection is stored under both the spec's side and its placement; in
                // first angle "view_from_bottom" goes above, so roles["view_from_bottom"] and
                // roles["above"] name the same view. A failed projection leaves no role, and a
                // parent naming it falls back to the raw string in RoleOf.
                if (Run("drawing_view", new Dictionary<string, object> { { "action", "projected" }, { "view", roles["front"] }, { "side", placement } },
                    "projected view (" + side + (placement != side ? " = " + placement : "") + ")")?.TryGetValue("created", out created) == true)
                    roles[side] = roles[placement] = Convert.ToString(created);
            }
            if (a.Bool("isometric", true)) {
                object isoView = null;
                // Placed towards the upper right (82 % across, 72 % up), away from the base view
                // and its projections.
                if (Run("drawing_view", new Dictionary<string, object> { { "action", "model" }, { "orientation", "*Isometric" },
                    { "position_mm", new object[] { U.Mm(sw * 0.82), U.Mm(sh * 0.72) } } }, "isometric view")?.TryGetValue("created", out isoView) == true)
                    roles["isometric"] = Convert.ToString(isoView);
            }
            // sheet_format and paper go to drawing_setup only when the spec gives them; scale and
            // projection always do.
            var setup = new Dictionary<string, object> { { "scale", a.Str("scale", "auto") }, { "projection", first ? "first" : "third" } };
            Put(a, setup, "sheet_format", "paper");
            Run("drawing_setup", setup, "sheet format, scale and layout");
            // the isometric at half the sheet scale, then the layout again
            if (roles.TryGetValue("isometric", out string isoName)) {
                try {
                    var iso = Dwg.Find(drw, isoName);
                    // GetProperties2 reports the sheet scale as numerator and denominator at
                    // indices 2 and 3; their quotient is the scale as a decimal.
                    double[] sheetProps = U.Arr(((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetProperties2());
                    iso.UseSheetScale = 0;
                    double[] isoScale = Layout.Standard(sheetProps[2] / sheetProps[3] * 0.5);
                    iso.ScaleDecimal = isoScale[0] / isoScale[1];
                    Layout.AutoLayout(drw);
                } catch (Exception ex) { problems.Add("isometric scale: " + ex.Message); }
            }
            // The candidate scales for Pages, which picks the first entry in this order that is
            // below the current sheet scale.
            scales = Layout.IsoScales.Select(s => Layout.Text(s)).ToArray();
            // At most two sheet-scale reductions are allowed per sheet; the counter is reset again
            // for each further sheet.
            shrinks = 0;

            // 3. sections and details on their parents, by role
            foreach (var sec in a.Objects("sections")) {
                // The parent is resolved by role, so a spec saying "right" reaches the projected
                // view created above.
                var args = new Dictionary<string, object> { { "action", "section" }, { "view", RoleOf(sec) }, { "name", sec.ReqStr("label") } };
                Put(sec, args, "cut", "through_model_mm", "path_model_mm", "angle_deg", "partial", "depth_mm", "flip", "exclude_fasteners");
                object secName = null;
                // Pages may lower the sheet scale and retry when no free space is found. The
                // section is stored under both "section A" and "A" so details can name it either
                // way.
                if (Pages(args, "section " + sec.Str("label"))?.TryGetValue("created", out secName) == true) {
                    roles["section " + sec.Str("label")] = roles[sec.Str("label")] = Convert.ToString(secName);
                }
            }
            foreach (var det in a.Objects("details")) {
                // center_model_mm is read straight from the raw spec and sent as the point the
                // detail passes through.
                var args = new Dictionary<string, object> { { "action", "detail" }, { "view", RoleOf(det) }, { "name", det.ReqStr("label") },
                    { "through_model_mm", det.Raw["center_model_mm"] }, { "radius_mm", det.Num("radius_mm", 8) } };
                Put(det, args, "scale");
                object detName = null;
                if (Pages(args, "detail " + det.Str("label"))?.TryGetValue("created", out detName) == true) {
                    roles["detail " + det.Str("label")] = roles[det.Str("label")] = Convert.ToString(detName);
                }
            }
            // Runs once all sections and details exist, so layout accounts for every view on sheet
            // 1.
            Run("drawing_view", new Dictionary<string, object> { { "action", "layout" } }, "view layout");
            // an isometric whose scale differs from the sheet's carries its own scale as a note under it
            if (roles.TryGetValue("isometric", out string isoLabelName)) {
                try {
                    var iso = Dwg.Find(drw, isoLabelName);
                    double[] sheetProps = U.Arr(((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetProperties2());
                    double isoScale = iso.ScaleDecimal;
                    if (Math.Abs(isoScale - sheetProps[2] / sheetProps[3]) > 1e-9) {
                        // The outline is the view's box; the note is put 20 mm left of its
                        // horizontal centre and 3 mm below its lower edge so it reads as a
                        // caption.
                        double[] outline = Layout.Outline(iso);
                        // The note is inserted with the isometric view active so it belongs to
                        // that view; clearing the selection and reactivating the sheet afterwards
                        // keeps later inserts on the sheet itself.
                        drw.ActivateView(isoLabelName);
                        var isoNote = drwDoc.InsertNote("ISOMETRIC - SCALE " + Layout.Text(Layout.Standard(isoScale))) as SolidWorks.Interop.sldworks.Note;
                        if (isoNote != null && outline != null)
                            ((SolidWorks.Interop.sldworks.Annotation)isoNote.GetAnnotation()).SetPosition2((outline[0] + outline[2]) / 2 - 0.02, outline[1] - 0.003, 0);
                        drwDoc.ClearSelection2(true);
                        drw.ActivateSheet(((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetName());
                        if (isoNote != null) steps.Add("isometric labelled with its own scale");
                    }
                } catch (Exception ex) { problems.Add("isometric scale label: " + ex.Message); }
            }

            // 4. further sheets, each with its own views, projections, sections and details
            firstSheet = ((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetName();
            sheets = new List<(string Name, List<string> Views, Args Spec)> { (firstSheet, Dwg.Views(drw).Select(v => v.GetName2()).ToList(), null) };
            var sheetSpecs = a.Objects("sheets").ToList();
            foreach (var spec in sheetSpecs) {
                // An unnamed sheet is called after its position, e.g. "Sheet2" when only sheet 1
                // exists.
                string sheetName = spec.Str("name") ?? string.Format("Sheet{0}", sheets.Count + 1);
                // a first entry named like sheet 1 names the top-level sheet instead of adding one
                bool reuseFirst = ReferenceEquals(spec, sheetSpecs[0]) && sheets.Count == 1
                    && Regex.IsMatch(sheetName, @"^\s*(SHEET\s*)?0?1(\s|$|[-–—:.])", RegexOptions.IgnoreCase);
                // The view this sheet's projections and front-parented sections and details hang
                // on: the first model view created here, or sheet 1's base view when sheet 1 is
                // reused.
                string baseOfSheet = null;

                // Resolves a parent on this sheet first: "front" means the sheet's base view, then
                // a sheet-scoped role "SHEET/parent" or "SHEET/placement" (first angle
                // "view_from_left" looks for "SHEET/right"), and only then the global roles via
                // RoleOf.
                string SheetRoleOf(Args item) {
                    string parentRole = item.Str("parent", "front");
                    if (parentRole == "front" && baseOfSheet != null) return baseOfSheet;
                    if (roles.TryGetValue(sheetName + "/" + parentRole, out string found) || roles.TryGetValue(sheetName + "/" + Placement(parentRole, first), out found))
                        return found;
                    return RoleOf(item);
                }

                if (reuseFirst) {
                    try {
                        // Sheet 1 is activated before renaming so SetName acts on it and not on
                        // the sheet last built.
                        drw.ActivateSheet(firstSheet);
                        if (!string.Equals(firstSheet, sheetName, StringComparison.OrdinalIgnoreCase))
                            ((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).SetName(sheetName);
                        // The name is read back from the sheet so that later ActivateSheet calls
                        // and the sheets list use the name it actually carries.
                        sheetName = ((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetName();
                        steps.Add("sheet 1 is " + sheetName);
                        sheets[0] = (sheetName, sheets[0].Views, spec);
                        firstSheet = sheetName;
                        baseOfSheet = roles.TryGetValue("front", out string frontName) ? frontName : null;
                    } catch (Exception ex) { problems.Add("sheet 1 name: " + ex.Message); }
                } else {
                    // If adding the sheet fails, the whole spec entry is skipped and none of its
                    // views are built; the created name may differ from the requested one.
                    var added = Run("drawing_view", new Dictionary<string, object> { { "action", "add_sheet" }, { "name", sheetName } }, "sheet " + sheetName);
                    if (added == null) continue;
                    sheetName = added.TryGetValue("created", out object createdSheet) ? Convert.ToString(createdSheet) : sheetName;
                }
                shrinks = 0;

                foreach (var view in spec.Objects("views")) {
                    string viewOrient = view.Str("orientation", "*Front");
                    // On a reused sheet 1, a view whose orientation is already there (or *Front
                    // while a base exists) is not made a second time; it only gets the spec's
                    // role, and without a role nothing is done.
                    if (reuseFirst && (Dwg.Views(drw).Any(x => OrientationOf(x) == viewOrient) || viewOrient == "*Front" && baseOfSheet != null)) {
                        // already on sheet 1: only give it its role
                        string existingRole = view.Str("role");
                        if (existingRole == null) continue;
                        var existing = Dwg.Views(drw).FirstOrDefault(x => OrientationOf(x) == viewOrient)
                            ?? (viewOrient == "*Front" && baseOfSheet != null ? Dwg.Find(drw, baseOfSheet) : null);
                        if (existing == null) continue;
                        // The role is stored both globally and scoped to the sheet, so parents on
                        // this sheet and elsewhere can find it.
                        roles[existingRole] = roles[sheetName + "/" + existingRole] = existing.GetName2();
                        continue;
                    }
                    var viewArgs = new Dictionary<string, object> { { "action", "model" }, { "orientation", viewOrient }, { "independent", true } };
                    Put(view, viewArgs, "scale", "position_mm");
                    // Only the sheet's first view gets the default upper-left position used for
                    // the base view; later views are left to drawing_view's own placement unless
                    // the spec gives one.
                    if (baseOfSheet == null && !viewArgs.ContainsKey("position_mm"))
                        viewArgs["position_mm"] = new object[] { U.Mm(sw) * 0.33, U.Mm(sh) * 0.62 };
                    object madeView = null;
                    if (Run("drawing_view", viewArgs, sheetName + ": " + (view.Str("role") ?? viewOrient) + " view")?.TryGetValue("created", out madeView) == true) {
                        string viewName = Convert.ToString(madeView);
                        // The first view that is actually created becomes the sheet's base; a
                        // failed first view lets the next successful one take that place.
                        baseOfSheet = baseOfSheet ?? viewName;
                        roles[sheetName + "/" + (view.Str("role") ?? viewOrient)] = viewName;
                        string role = view.Str("role");
                        if (role != null) roles[role] = viewName;
                        // the view's label under it, with its own scale when it has one
                        try {
                            var placedView = Dwg.Find(drw, viewName);
                            double[] outline = Layout.Outline(placedView);
                            // "*Bottom" becomes "BOTTOM" for the fallback caption "VIEW BOTTOM".
                            string orient = viewOrient.TrimStart('*').ToUpperInvariant();
                            string labelText = view.Str("label");
                            string label;
                            // Without a label the role is used, underscores turned into spaces and
                            // upper-cased; with neither, the label is empty.
                            if (labelText == null || labelText.Trim().Length <= 0) {
                                string roleText = view.Str("role");
                                label = roleText != null && roleText.Trim().Length > 0 ? roleText.Trim().Replace('_', ' ').ToUpperInvariant() : "";
                            } else {
                                label = labelText.Trim().ToUpperInvariant();
                            }
                            // Filler words are dropped from the caption: role "main_view" becomes
                            // "MAIN VIEW" and then empty, so a *Front view is captioned "VIEW
                            // FRONT", while role "side_b_view" becomes "SIDE B".
                            label = string.Join(" ", label.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .Where(w => !new[] { "PARENT", "BASE", "MAIN", "VIEW", "PLAN", "SECTION", "DETAIL", "SHEET", "-" }.Contains(w)));
                            // A view on its own scale gets " - SCALE " and its standard scale
                            // appended, so the caption states the scale that differs from the
                            // title block.
                            string noteText = (label.Length == 0 ? "VIEW " + orient : label)
                                + (placedView.UseSheetScale == 0 ? " - SCALE " + Layout.Text(Layout.Standard(placedView.ScaleDecimal)) : "");
                            drw.ActivateView(viewName);
                            var labelNote = drwDoc.InsertNote(noteText) as SolidWorks.Interop.sldworks.Note;
                            if (labelNote != null && outline != null)
                                ((SolidWorks.Interop.sldworks.Annotation)labelNote.GetAnnotation()).SetPosition2((outline[0] + outline[2]) / 2 - 0.03, outline[1] - 0.004, 0);
                            drwDoc.ClearSelection2(true);
                            // The sheet is reactivated by this sheet's name so later inserts do
                            // not land inside the view.
                            drw.ActivateSheet(sheetName);
                        } catch (Exception ex) { problems.Add(sheetName + ": view label: " + ex.Message); }
                    }
                }
                // the sheet takes its main view's scale
                if (baseOfSheet != null) {
                    try {
                        double[] mainScale = Layout.Standard(Dwg.Find(drw, baseOfSheet).ScaleDecimal);
                        var sheet = (SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet();
                        double[] sheetProps = U.Arr(sheet.GetProperties2());
                        if (Math.Abs(sheetProps[2] / sheetProps[3] - mainScale[0] / mainScale[1]) > 1e-9) {
                            sheet.SetProperties2((int)sheetProps[0], (int)sheetProps[1], mainScale[0], mainScale[1], sheetProps[4] != 0, sheetProps[5], sheetProps[6], true);
                            steps.Add(sheetName + ": sheet scale " + Layout.Text(mainScale) + " (its main view's)");
                        }
                    } catch (Exception ex) { problems.Add(sheetName + ": sheet scale: " + ex.Message); }
                }
                // A reused sheet 1 gets no projections here because it already has its own from
                // the top-level spec.
                foreach (var side in (reuseFirst ? new List<string>() : spec.StrList("projections")).Distinct()) {
                    string placement = Placement(side, first);
                    // Without a base view on this sheet there is nothing to project from, so the
                    // side is skipped silently.
                    if (baseOfSheet != null) {
                        object projected = null;
                        if (Run("drawing_view", new Dictionary<string, object> { { "action", "projected" }, { "view", baseOfSheet }, { "side", placement } },
                            sheetName + ": projected (" + side + (placement != side ? " = " + placement : "") + ")")?.TryGetValue("created", out projected) == true)
                            roles[sheetName + "/" + side] = roles[sheetName + "/" + placement] = Convert.ToString(projected);
                    }
                }
                foreach (var sec in spec.Objects("sections")) {
                    var args = new Dictionary<string, object> { { "action", "section" }, { "view", SheetRoleOf(sec) }, { "name", sec.ReqStr("label") } };
                    Put(sec, args, "cut", "through_model_mm", "path_model_mm", "angle_deg", "partial", "depth_mm", "flip", "exclude_fasteners");
                    Put(sec, args, "scale");
                    // a section is never drawn smaller than the ordered sheet scale
                    try {
                        if (!args.ContainsKey("scale")) {
                            // When the spec's scale does not parse, such as the default "auto",
                            // ParseScale yields null and no scale is forced.
                            double[] ordered = Layout.ParseScale(a.Str("scale") ?? "");
                            if (ordered != null) {
                                var parentView = Dwg.Find(drw, Convert.ToString(args["view"]));
                                if (parentView != null && parentView.ScaleDecimal < ordered[0] / ordered[1] - 1e-9)
                                    args["scale"] = a.Str("scale");
                            }
                        }
                        if (args.TryGetValue("scale", out object askedScale)) {
                            double[] own = Layout.ParseScale(Convert.ToString(askedScale) ?? "");
                            if (own != null) {
                                double[] ordered = Layout.ParseScale(a.Str("scale") ?? "");
                                if (ordered != null && own[0] / own[1] < ordered[0] / ordered[1] - 1e-9)
                                    args["scale"] = a.Str("scale");
                            }
                        }
                    } catch { }
                    object secName = null;
                    if (Pages(args, sheetName + ": section " + sec.Str("label"))?.TryGetValue("created", out secName) == true) {
                        // Sections on further sheets are stored under global names, so a detail on
                        // any later sheet can name "section A" or "A".
                        roles["section " + sec.Str("label")] = roles[sec.Str("label")] = Convert.ToString(secName);
                    }
                }
                foreach (var det in spec.Objects("details")) {
                    var args = new Dictionary<string, object> { { "action", "detail" }, { "view", SheetRoleOf(det) }, { "name", det.ReqStr("label") },
                        { "through_model_mm", det.Raw["center_model_mm"] }, { "radius_mm", det.Num("radius_mm", 8) } };
                    Put(det, args, "scale");
                    object detName = null;
                    if (Pages(args, sheetName + ": detail " + det.Str("label"))?.TryGetValue("created", out detName) == true) {
                        roles["detail " + det.Str("label")] = roles[det.Str("label")] = Convert.ToString(detName);
                    }
                }
                // Layout runs after every view of this sheet exists; the view names listed
                // afterwards decide which views this sheet's dimensioning covers.
                Run("drawing_view", new Dictionary<string, object> { { "action", "layout" } }, sheetName + ": view layout");
                var sheetViews = Dwg.Views(drw).Select(v => v.GetName2()).ToList();
                if (reuseFirst) sheets[0] = (sheetName, sheetViews, spec);
                else sheets.Add((sheetName, sheetViews, spec));
            }
            // After building further sheets, sheet 1 is active again so the following steps start
            // there.
            if (sheets.Count > 1) {
                drw.ActivateSheet(firstSheet);
                steps.Add(string.Format("{0} sheets: ", sheets.Count) + string.Join(", ", sheets.Select(s => s.Name)));
            }
            clock.Mark("sheets");

            // 5. dimensions, tolerances, notes, properties, DRAFT marking
            if (a.Str("stage") == "views") {
                steps.Add("views only (staged drawing)");
            } else {
                // The scheme tool reports "skipped" with a reason and a next step when it made no
                // scheme; both are reported here, and a missing placement only counts as a problem
                // when no dimension plan follows.
                bool skipped = scheme != null && scheme.TryGetValue("skipped", out object skippedFlag) && skippedFlag is bool && (bool)skippedFlag;
                if (skipped) {
                    steps.Add(string.Format("no DimXpert scheme: {0}", scheme["reason"]));
                    if (!a.Has("dimension_plan"))
                        problems.Add("dimensions not placed: " + scheme["reason"]?.ToString() + " " + scheme["next"]?.ToString());
                }
                if (source == "dimxpert" && model is SolidWorks.Interop.sldworks.PartDoc && !skipped) {
                    // With one sheet the whole scheme goes onto it; with several, each sheet gets
                    // only its own views and categories so every dimension lands on one sheet.
                    if (sheets.Count == 1) {
                        Run("drawing_apply_dimxpert", new Dictionary<string, object> { { "material_modifiers", dimArgs.Bool("material_modifiers", false) } }, "DimXpert scheme placed on the drawing");
                    } else {
                        for (int i = 0; i < sheets.Count; i++) {
                            var entry = sheets[i];
                            drw.ActivateSheet(entry.Name);
                            List<string> include;
                            if (i != 0) {
                                // Further sheets take their spec's include list, or the default
                                // set without datums and overall sizes.
                                var own = entry.Spec.StrList("include");
                                include = own.Count > 0 ? own : new List<string> { "geometric", "sizes", "distances", "hole_callouts", "basic" };
                            } else {
                                // Sheet 1 defaults to datums and overall sizes; a "sheet1_include"
                                // list in the dimensioning object overrides that.
                                var onFirst = dimArgs.StrList("sheet1_include");
                                include = onFirst.Count > 0 ? onFirst : new List<string> { "datums", "overall" };
                            }
                            Run("drawing_apply_dimxpert", new Dictionary<string, object> {
                                { "material_modifiers", dimArgs.Bool("material_modifiers", false) },
                                { "views", entry.Views.Cast<object>().ToList() },
                                { "include", include.Cast<object>().ToList() } },
                                "DimXpert scheme on " + entry.Name + " (" + string.Join(", ", include) + ")");
                        }
                    }
                    if (sheets.Count > 1) drw.ActivateSheet(firstSheet);
                } else if (source == "model") {
                    // The annotation type mask passed to InsertModelAnnotations3; the step reports
                    // how many annotations the call returned.
                    int annotationTypes = 1081344;
                    var imported = drw.InsertModelAnnotations3(0, annotationTypes, true, true, false, false) as object[];
                    steps.Add(string.Format("imported {0} model dimensions/callouts", imported != null ? imported.Length : 0));
                }
                // The plan's "not_placed" items each become a problem carrying the item as JSON,
                // and the placed items are counted per view for the steps line.
                if (a.Has("dimension_plan")) {
                    var plan = Run("drawing_dimension_plan", new Dictionary<string, object> { { "items", a.List("dimension_plan") } },
                        string.Format("dimension plan ({0} items)", a.List("dimension_plan").Count));
                    if (plan != null) {
                        if (plan.TryGetValue("not_placed", out object notPlaced) && notPlaced is IEnumerable missed) {
                            foreach (var item in missed) problems.Add("dimension plan item not placed: " + Json.Serialize(item));
                        }
                        if (plan.TryGetValue("placed", out object placedCount)) {
                            steps.Add(string.Format("dimension plan: {0} placed, {1} not placed", placedCount, plan.TryGetValue("unplaced", out object unplaced) ? unplaced : 0));
                        }
                        if (plan.TryGetValue("items", out object planItems) && planItems is IEnumerable byView) {
                            steps.Add("dimension plan by view: " + string.Join(", ", byView.OfType<IDictionary<string, object>>()
                                .GroupBy(p => p.TryGetValue("view", out object pv) ? Convert.ToString(pv) : "?")
                                .Select(g => string.Format("{0} {1}", g.Key, g.Count()))));
                        }
                    }
                    // The plan tool may leave another sheet active, so sheet 1 is activated again.
                    if (sheets.Count > 1) drw.ActivateSheet(firstSheet);
                }
                clock.Mark("dimensions");
                // The notes count as a general tolerance when a line contains "GENERAL TOL" (any
                // case), "2768" or "22081"; SpecTolerances receives this flag.
                generalNote = a.StrList("notes").Any(n => n.IndexOf("GENERAL TOL", StringComparison.OrdinalIgnoreCase) >= 0 || n.Contains("2768") || n.Contains("22081"));
                proposedSizes = new List<string>();
                // Merging and tolerances run on every sheet before notes, so proposedSizes is
                // complete by the time MarkDraft uses it.
                ForEachSheet(MergeAndTolerance);
                clock.Mark("merges");
                var notes = a.StrList("notes");
                if (notes.Count > 0) {
                    // The notes are placed 25 mm in and 5 mm higher per line, so four lines start
                    // at 40 mm and the block grows upwards.
                    Run("drawing_add_note", new Dictionary<string, object> { { "text", string.Join("\n", notes) }, { "position_mm", new object[] { 25.0, 20.0 + 5.0 * notes.Count } } }, "general notes");
                    // the note block moves into free space when it lands on something
                    try {
                        // The note block is found again among the sheet-level annotations by its
                        // first 20 characters.
                        string head = notes[0].Length > 20 ? notes[0].Substring(0, 20) : notes[0];
                        var noteAnn = Layout.Annotations(drw, false).FirstOrDefault(x => x.View == "(sheet)" && (x.Text ?? "").Contains(head));
                        double[] box = noteAnn != null ? (Layout.DrawnBox(noteAnn.A) ?? noteAnn.Box) : null;
                        if (box != null) {
                            double width = box[2] - box[0], height = box[3] - box[1];
                            // FreeSpot searches near the block's current centre, ignoring the
                            // block itself; a move of more than 1 mm in either direction shifts
                            // its position by the difference between the two centres, because the
                            // anchor position is not the centre.
                            double[] spot = Layout.FreeSpot(drw, width, height, box[0] + width / 2, box[1] + height / 2, noteAnn.A);
                            double[] pos = U.Arr(noteAnn.A.GetPosition());
                            if (spot != null && pos != null) {
                                if (Math.Abs(spot[0] - (box[0] + box[2]) / 2) > 0.001 || Math.Abs(spot[1] - (box[1] + box[3]) / 2) > 0.001) {
                                    noteAnn.A.SetPosition2(pos[0] + spot[0] - (box[0] + box[2]) / 2, pos[1] + spot[1] - (box[1] + box[3]) / 2, 0);
                                    steps.Add("general notes moved into free space");
                                }
                            }
                        }
                    } catch (Exception ex) { problems.Add("general notes position: " + ex.Message); }
                }
                var titleProps = a.Obj("properties");
                if (titleProps != null && titleProps.Raw.Count > 0) {
                    // Title-block properties go onto the model, not the drawing.
                    Run("set_custom_properties", new Dictionary<string, object> { { "document", model.GetTitle() }, { "properties", titleProps.Raw } }, "title-block properties");
                }
                try {
                    // The status is written as a text property on the drawing, replacing any
                    // previous value; a failure here is ignored.
                    drwDoc.Extension.CustomPropertyManager[""].Add3("RAVE_STATUS", (int)SolidWorks.Interop.swconst.swCustomInfoType_e.swCustomInfoText,
                        a.Str("status", "DRAFT"), (int)SolidWorks.Interop.swconst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                } catch { }
                // Any status other than exactly "RELEASE" gets the DRAFT marking, so "release" in
                // lower case still marks.
                if (a.Str("status", "DRAFT") != "RELEASE") ForEachSheet(MarkDraft);
                // Rebuilding before the arrangement step lets it work on the updated annotation
                // positions.
                drwDoc.ForceRebuild3(false);
                ForEachSheet(Arrange);
                // Requirements are only proposed when this run produced a DimXpert scheme that was
                // not skipped.
                if (source == "dimxpert" && model is SolidWorks.Interop.sldworks.PartDoc && scheme != null && !skipped)
                    RecordRequirements(ctx, drw, model, scheme, a, steps, problems, Run);
            }
            // Spacing and ink run in both stages, after all views and annotations exist.
            Run("drawing_space_views", new Dictionary<string, object>(), "views spaced - nothing overlaps");
            Run("drawing_ink", new Dictionary<string, object>(), "annotations in black");

            // 6. saved beside the model, title block text fitted
            if (string.IsNullOrEmpty(drwDoc.GetPathName())) {
                try {
                    string folder = Path.GetDirectoryName(modelPath);
                    string stem = Path.GetFileNameWithoutExtension(modelPath);
                    string target = Path.Combine(folder, stem + ".SLDDRW");
                    for (int copy = 2; File.Exists(target) && copy < 100; copy++)
                        target = Path.Combine(folder, string.Format("{0} ({1}).SLDDRW", stem, copy));
                    int saveErrors = 0, saveWarnings = 0;
                    if (drwDoc.Extension.SaveAs(target, (int)SolidWorks.Interop.swconst.swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)SolidWorks.Interop.swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref saveErrors, ref saveWarnings))
                        steps.Add("saved as " + target);
                    else
                        problems.Add(string.Format("save: SOLIDWORKS could not save the drawing as {0} ({1})", target, (SolidWorks.Interop.swconst.swFileSaveError_e)saveErrors));
                } catch (Exception ex) { problems.Add("save: " + ex.Message); }
            }
            try {
                var fitted = new List<string>();
                // The title-block text is fitted on every sheet; the drawing is saved again only
                // when something was fitted and it already has a path.
                ForEachSheet(_ => fitted.AddRange(TitleBlock.Fit(drw)));
                if (fitted.Count > 0) {
                    steps.AddRange(fitted);
                    int fitErrors = 0, fitWarnings = 0;
                    if (!string.IsNullOrEmpty(drwDoc.GetPathName()))
                        drwDoc.Save3((int)SolidWorks.Interop.swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, ref fitErrors, ref fitWarnings);
                }
            } catch (Exception ex) { problems.Add("title block text: " + ex.Message); }
            clock.Mark("save and title block");

            // 7. the check, per sheet when there are more
            Dictionary<string, object> check;
            // With several sheets the check runs on each one: the result is clean only if every
            // sheet's check ran and reported clean, counts are summed, and each issue is tagged
            // with its sheet.
            if (sheets.Count == 1) {
                check = Run("drawing_check", new Dictionary<string, object>(), "drawing check");
            } else {
                bool clean = true;
                int errs = 0, warns = 0;
                var issues = new List<object>();
                ForEachSheet(onSheet => {
                    var sheetCheck = Run("drawing_check", new Dictionary<string, object>(), "drawing check (" + onSheet + ")");
                    if (sheetCheck == null) { clean = false; return; }
                    clean = clean && sheetCheck.TryGetValue("clean", out object cleanFlag) && cleanFlag is bool && (bool)cleanFlag;
                    errs += sheetCheck.TryGetValue("errors", out object errCount) ? Convert.ToInt32(errCount) : 0;
                    warns += sheetCheck.TryGetValue("warnings", out object warnCount) ? Convert.ToInt32(warnCount) : 0;
                    if (sheetCheck.TryGetValue("issues", out object sheetIssues) && sheetIssues is IEnumerable issueItems) {
                        foreach (var issueItem in issueItems) {
                            if (issueItem is Dictionary<string, object> issue) {
                                issue["sheet"] = onSheet;
                                issues.Add(issue);
                            }
                        }
                    }
                });
                check = new Dictionary<string, object> { { "clean", clean }, { "errors", errs }, { "warnings", warns }, { "issues", issues } };
            }

            // "views" returns the roles map, so the caller can address views by role in later
            // fixes.
            var result = new Dictionary<string, object> { { "drawing", drwDoc.GetTitle() }, { "model", model.GetTitle() }, { "views", roles }, { "steps", steps }, { "problems", problems } };
            // When the final sheet scale is below the one the spec asked for, the result explains
            // that the views did not fit and adds the setup tool's size advice from the sheet
            // width and height.
            string askedSheetScale = a.Str("scale", "auto");
            if (askedSheetScale != "auto") {
                double[] orderedScale = Layout.ParseScale(askedSheetScale);
                if (orderedScale != null) {
                    double[] finalProps = U.Arr(((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetProperties2());
                    if (finalProps[2] / finalProps[3] < orderedScale[0] / orderedScale[1] - 1e-9) {
                        result["scale_note"] = "The spec asked for " + askedSheetScale + "; the sheet is " + Layout.Text(new[] { finalProps[2], finalProps[3] }) +
                            " because the views did not fit at " + askedSheetScale + ". " + DrawingSetupTool.TooLarge(Layout.Text(orderedScale), finalProps[5], finalProps[6]);
                    }
                }
            }
            if (scheme != null) {
                // Without a "datums" entry the whole scheme result is returned in its place.
                result["datums"] = scheme.TryGetValue("datums", out object datums) ? datums : scheme;
                if (scheme.TryGetValue("notes", out object datumNotes)) result["datum_notes"] = datumNotes;
                result["scheme_annotations"] = scheme.TryGetValue("annotations_after", out object annotationsAfter) ? annotationsAfter
                    : scheme.TryGetValue("annotations", out object annotations) ? annotations : null;
            }
            if (check != null) {
                result["check"] = new Dictionary<string, object> {
                    { "clean", check.TryGetValue("clean", out object checkClean) ? checkClean : false },
                    { "errors", check.TryGetValue("errors", out object checkErrors) ? checkErrors : null },
                    { "warnings", check.TryGetValue("warnings", out object checkWarnings) ? checkWarnings : null },
                    { "issues", check.TryGetValue("issues", out object checkIssues) && checkIssues is IEnumerable issueList ? issueList.Cast<object>().Take(30).ToList() : null },
                };
            }
            result["next"] = "Built from the spec without AI. Fix only the problems and check issues listed - edit views and annotations in place; do not rebuild.";
            // Timing is added only when enabled; Done is always called.
            if (StepClock.Enabled) result["timing_ms"] = clock.Summary;
            clock.Done();
            return ToolResult.Data(result);

            // runs one inner tool; its failure is recorded as a problem and the pipeline goes on
            Dictionary<string, object> Run(string tool, Dictionary<string, object> toolArgs, string note) {
                try {
                    ToolResult toolResult = tools[tool].Execute(runCtx, new Args(toolArgs));
                    clock.Mark(tool);
                    steps.Add(note);
                    string json = toolResult.Content.Where(c => Equals(c["type"], "text")).Select(c => c["text"] as string).FirstOrDefault();
                    try {
                        return json != null && json.TrimStart().StartsWith("{") ? Json.ParseObject(json) : new Dictionary<string, object>();
                    } catch {
                        return new Dictionary<string, object>();
                    }
                } catch (ToolException te) {
                    problems.Add(note + ": " + te.Message);
                } catch (Exception se) {
                    problems.Add(note + ": SOLIDWORKS error " + se.Message);
                }
                return null;
            }

            // a view that finds no free space gets room by a smaller sheet scale (at most twice)
            Dictionary<string, object> Pages(Dictionary<string, object> viewArgs, string note) {
                int tries = 0;
                while (true) {
                    var made = Run("drawing_view", viewArgs, note);
                    // A failed Run has just added its problem, so problems.Last() is that
                    // failure's message.
                    if (made != null || tries >= 2 || shrinks >= 2 || !problems.Last().Contains("No free space")) return made;
                    try {
                        // A parent with its own scale does not shrink with the sheet, so lowering
                        // the sheet scale would not help.
                        if (Dwg.Find(drw, Convert.ToString(viewArgs["view"])).UseSheetScale == 0) return made;
                    } catch { }
                    double[] current = U.Arr(((SolidWorks.Interop.sldworks.Sheet)drw.GetCurrentSheet()).GetProperties2());
                    double currentScale = current[2] / current[3];
                    // A sheet at 1:2 moves to the first listed scale below 0.5; when none is
                    // smaller the view is given up and its problem stays.
                    var smaller = scales.Select(x => (Text: x, Scale: Layout.ParseScale(x)))
                        .FirstOrDefault(x => x.Scale[0] / x.Scale[1] < currentScale - 1e-9);
                    if (smaller.Text == null) return null;
                    problems.RemoveAt(problems.Count - 1);
                    Run("drawing_setup", new Dictionary<string, object> { { "scale", smaller.Text } }, "sheet scale " + smaller.Text + " to make room");
                    shrinks++;
                    tries++;
                }
            }

            // Looks up the parent as a role, then with a leading "section " or "detail " removed
            // ("detail B" finds "B"), and otherwise passes the text on as a view name.
            string RoleOf(Args item) {
                string parent = item.Str("parent", "front");
                if (roles.TryGetValue(parent, out string name)) return name;
                if (roles.TryGetValue(parent.Replace("section ", "").Replace("detail ", ""), out name)) return name;
                return parent;
            }

            // With one sheet the action just runs; with several it activates each sheet in turn
            // and always ends on sheet 1.
            void ForEachSheet(Action<string> act) {
                if (sheets.Count == 1) { act(firstSheet); return; }
                foreach (var entry in sheets) {
                    drw.ActivateSheet(entry.Name);
                    act(entry.Name);
                }
                drw.ActivateSheet(firstSheet);
            }

            // Merges repeated radii and duplicate frames on the active sheet, then applies the
            // spec's tolerances when dimensioning is DimXpert or tolerances are given. Proposed
            // sizes from every sheet are collected for the DRAFT marking; tolerance messages are
            // only reported with a single sheet.
            void MergeAndTolerance(string onSheet) {
                var radii = DimensionLayout.MergeRepeatedRadii(drw);
                if (radii.Count > 0) steps.Add("repeated radii merged (" + onSheet + "): " + string.Join(", ", radii));
                var frames = DimensionLayout.MergeDuplicateFrames(drw);
                if (frames.Count > 0) steps.Add("duplicate frames merged (" + onSheet + "): " + string.Join(", ", frames));
                if (source == "dimxpert" || a.Has("tolerances")) {
                    try {
                        var applied = SpecTolerances.Apply(drw, a.Obj("tolerances") ?? new Args(null), generalNote, null, null);
                        proposedSizes.AddRange(applied.Item3);
                        if (applied.Item1.Count > 0)
                            steps.Add("tolerances from the spec" + (sheets.Count > 1 ? " (" + onSheet + ")" : "") + ": " + string.Join("; ", applied.Item1));
                        if (sheets.Count == 1) problems.AddRange(applied.Item2.Select(m => "tolerances: " + m));
                    } catch (Exception te) {
                        problems.Add("tolerances: " + te.Message);
                    }
                }
            }

            // The DRAFT note goes 190 mm left of the sheet's right edge at 88 mm up. Only proposed
            // sizes ending in "@" plus the name of a view on this sheet are marked here.
            void MarkDraft(string onSheet) {
                var mark = new Dictionary<string, object> { { "action", "mark" }, { "all_frames", true }, { "note_position_mm", new object[] { U.Mm(sw) - 190, 88.0 } } };
                var onThisSheet = proposedSizes.Where(p => Dwg.Views(drw).Any(v => p.EndsWith("@" + v.GetName2(), StringComparison.OrdinalIgnoreCase))).ToList();
                if (onThisSheet.Count > 0) mark["annotations"] = onThisSheet.Cast<object>().ToList();
                Put(a, mark, "open_items");
                Run("drawing_mark_draft", mark, sheets.Count > 1 ? "DRAFT marking (" + onSheet + ")" : "DRAFT marking");
            }

            // The dimension arrangement runs per sheet; the step note names the sheet only when
            // there are several.
            void Arrange(string onSheet) {
                Run("drawing_arrange", new Dictionary<string, object>(), sheets.Count > 1 ? "dimension arrangement (" + onSheet + ")" : "dimension arrangement");
            }
        }

        /// <summary>A side named by what it shows ('view_from_bottom') to its placement on the sheet by the projection method.</summary>
        internal static string Placement(string side, bool firstAngle) {
            // Normalises the side to lower case with underscores, so "View From Bottom" becomes
            // "view_from_bottom" and then "bottom", which maps to "above" in first angle and
            // "below" in third. A side without the "view_from_" or "from_" prefix is already a
            // placement and is returned normalised.
            string s = (side ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
            if (s.StartsWith("view_from_")) s = s.Substring(10);
            else if (s.StartsWith("from_")) s = s.Substring(5);
            else return s;
            switch (s) {
                case "top": return firstAngle ? "below" : "above";
                case "bottom": return firstAngle ? "above" : "below";
                case "left": return firstAngle ? "right" : "left";
                case "right": return firstAngle ? "left" : "right";
                default: return s;
            }
        }

        /// <summary>
        /// A copy of the context whose document is doc, with the same settings and callbacks, so
        /// inner tools act on that document whatever is active.
        /// </summary>
        internal static ToolContext Pinned(ToolContext ctx, SolidWorks.Interop.sldworks.ModelDoc2 doc) {
            return new ToolContext(ctx.App, ctx.Entities, doc) {
                Settings = ctx.Settings, PickFolder = ctx.PickFolder, OnMain = ctx.OnMain,
                PostToMain = ctx.PostToMain, EnsureWorking = ctx.EnsureWorking, Working = ctx.Working
            };
        }

        /// <summary>The manufacturing requirements proposed from the annotations attached to model features.</summary>
        internal static void RecordRequirements(ToolContext ctx, SolidWorks.Interop.sldworks.DrawingDoc drw, SolidWorks.Interop.sldworks.ModelDoc2 model,
            Dictionary<string, object> scheme, Args a, List<string> steps, List<string> problems,
            Func<string, Dictionary<string, object>, string, Dictionary<string, object>> run) {
            // The first open assembly that contains the model decides whether datums are described
            // as coming from its mates; with none the part counts as drawn on its own.
            var assembly = (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.ModelDoc2>()
                .FirstOrDefault(d => d is SolidWorks.Interop.sldworks.AssemblyDoc
                    && Asm.Components((SolidWorks.Interop.sldworks.AssemblyDoc)d, false).Any(c => ModelContextTool.SameModel(model, c)));
            bool alone = assembly == null;
            // Annotations are grouped from all sheets when the drawing has more than one,
            // otherwise from the current sheet.
            var groups = ManufacturingRequirements.Group((drw.GetSheetNames() as object[] ?? new object[0]).Length > 1
                ? Layout.AllSheets(drw, null, true).Annotations
                : Layout.Annotations(drw, false));
            // Only groups whose key names a model feature, by name or case-insensitively among all
            // features, are kept; a lookup that throws counts as no feature.
            foreach (var key in groups.Keys.ToList()) {
                bool onFeature;
                try {
                    onFeature = Tree.ByName(model, key.Item1) != null || Tree.All(model).Any(f => string.Equals(f.Name, key.Item1, StringComparison.OrdinalIgnoreCase));
                } catch {
                    onFeature = false;
                }
                if (!onFeature) groups.Remove(key);
            }
            if (groups.Count == 0) {
                problems.Add("manufacturing requirements: no annotation is attached to a model feature");
                return;
            }
            // Datums read as "A = reason; B = reason"; without a datum list the text is "as
            // generated".
            string datums = scheme.TryGetValue("datums", out object rawDatums) && rawDatums is IEnumerable datumList
                ? string.Join("; ", datumList.OfType<Dictionary<string, object>>().Select(d => string.Format("{0} = {1}", d["datum"], d["reason"])))
                : "as generated";
            var proposed = ManufacturingRequirements.Proposed(groups, datums);
            var requirements = new Dictionary<string, object> {
                { "standard", a.Str("standard", "ISO GPS (ISO 1101 / ISO 5459) per the company conventions") },
                { "functional_basis", alone
                    ? "Part drawn on its own (no parent assembly open): datums from the part's own faces - " + datums + ". The mounting and function are assumed; confirm them."
                    : "Datums from the assembly mates: " + datums },
                { "clarifications", alone
                    ? "proposed pending approval: the assumed mounting/datum scheme, tolerance values from DimXpert/document defaults"
                    : "proposed pending approval: datum precedence from the mates, tolerance values from DimXpert/document defaults" },
                { "status", "draft" },
                { "requirements", proposed },
                { "app_made", true },
            };
            if (!alone) requirements["assembly"] = ModelContextTool.Identity(assembly);
            // The run delegate is Execute's Run, so a failure here ends up in problems like any
            // other step.
            run("drawing_set_requirements", requirements, string.Format("manufacturing requirements ({0} proposed{1})", proposed.Count, alone ? ", part on its own" : ""));
        }

        /// <summary>
        /// Copies only the keys the source actually has, overwriting any value already in the
        /// target.
        /// </summary>
        internal static void Put(Args from, Dictionary<string, object> to, params string[] keys) {
            foreach (var key in keys) {
                if (from.Has(key)) to[key] = from.Raw[key];
            }
        }

        /// <summary>
        /// Returns an empty string when the view has no orientation name or the call throws, so
        /// comparisons with "*Front" are simply false.
        /// </summary>
        internal static string OrientationOf(SolidWorks.Interop.sldworks.View view) {
            try {
                return view.GetOrientationName() ?? "";
            } catch {
                return "";
            }
        }
    }
}
