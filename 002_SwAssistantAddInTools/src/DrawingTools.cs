/*
 * Builds and annotates SOLIDWORKS drawings through separate tools: one creates a drawing of a
 * saved model with standard views, one reports on the active drawing, and three attach a
 * dimension, a datum symbol or a feature control frame to model entities shown in a view. Each
 * tool exposes a name, description and argument schema, and its Execute reads Args and returns a
 * ToolResult.Data dictionary. The annotation tools share one order: find the active drawing and
 * the named view, clear the selection, select the model entities through that view, insert the
 * annotation from that selection, place it, clear the selection again and redraw. Clearing first
 * matters because insertion acts on whatever is selected, so leftover picks would change the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // ------------------------- drawing creation --------------------------

    internal sealed class CreateDrawingTool : SwTool
    {
        public override string Name { get { return "create_drawing"; } }
        public override string Description { get { return "Create a drawing of a saved part/assembly: standard 3 views (first- or third-angle) and an optional isometric view. By default NO model dimensions are imported - place the key dimensions deliberately with drawing_add_dimension (importing dumps every sketch/feature dimension, incl. duplicates and driven values). Follow with drawing_setup (company sheet format, scale), drawing_view (layout, sections, details) and drawing_check. Saves the drawing next to the model unless save=false."; } }

        /// <summary>
        /// Maps the names accepted by the paper argument to SOLIDWORKS paper-size values; the keys
        /// also fill the schema's allowed list, so a new entry is both accepted and advertised.
        /// Lookup uses the default comparer, so it is case-sensitive and "a3" is rejected.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Papers = new System.Collections.Generic.Dictionary<string, int>
        { { "A4", (int)swDwgPaperSizes_e.swDwgPaperA4size }, { "A4_portrait", (int)swDwgPaperSizes_e.swDwgPaperA4sizeVertical }, { "A3", (int)swDwgPaperSizes_e.swDwgPaperA3size }, { "A2", (int)swDwgPaperSizes_e.swDwgPaperA2size },
          { "A1", (int)swDwgPaperSizes_e.swDwgPaperA1size }, { "A0", (int)swDwgPaperSizes_e.swDwgPaperA0size }, { "A", (int)swDwgPaperSizes_e.swDwgPaperAsize }, { "B", (int)swDwgPaperSizes_e.swDwgPaperBsize },
          { "C", (int)swDwgPaperSizes_e.swDwgPaperCsize }, { "D", (int)swDwgPaperSizes_e.swDwgPaperDsize } };

        /// <summary>
        /// Unlike the annotation tools, which pass a list of required names, this passes S.None,
        /// and every argument gets a default in Execute.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Schema { get { return S.Obj(S.None,
            ("model_path", S.Str("Part/assembly file (default: the active document, which must be saved).")),
            ("template", S.Str("Drawing template (.drwdot) path (default: SOLIDWORKS default drawing template).")),
            ("paper", S.Str("Paper size (default A3).", Papers.Keys.ToArray())),
            ("projection", S.Str("Projection (default first = ISO; third = ASME).", "first", "third")),
            ("isometric", S.Bool("Add an isometric view (default true; follow the company conventions).")),
            ("import_annotations", S.Bool("Import ALL model dimensions, hole callouts, threads, datums, GD&T (default false - only for simple parts whose model dimensions are already drawing-ready).")),
            ("save", S.Bool("Save the drawing next to the model (default true)."))); } }

        /// <summary>
        /// Opens the model, resolves a template and paper size, creates and activates a new
        /// drawing, then rewrites the current sheet with the chosen projection before applying
        /// sheet formats. Returns the sheet width and height in metres and the raw sheet property
        /// array so callers can place and scale views; when the array has fewer than seven entries,
        /// the size falls back to 0.42 x 0.297 and the sheet is not rewritten.
        /// </summary>
        internal static DrawingDoc NewDrawing(ToolContext ctx, string modelPath, string template, string paperName, bool first, out double sw, out double sh, out double[] props)
        {
            var app = ctx.App;
            if (!File.Exists(modelPath))
                throw new ToolException("Model not found: " + modelPath);
            Files.Open(app, modelPath, false);
            // Template order: the explicit argument, then the settings template if that file
            // exists, then the SOLIDWORKS default drawing template preference. An explicit path
            // that does not exist is not replaced by a fallback; the check below rejects it.
            template = template ?? (File.Exists(ctx.Settings.DrawingTemplate) ? ctx.Settings.DrawingTemplate : null) ?? app.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new ToolException("No drawing template found. Pass template or set a default in SOLIDWORKS options.");
            int paper;
            // A null paper name means A3; an unknown name throws before any document is created.
            if (!Papers.TryGetValue(paperName ?? "A3", out paper))
                throw new ToolException("Unknown paper size.");
            // Width and height are 0 because the size comes from the paper value.
            var drw = app.NewDocument(template, paper, 0, 0) as ModelDoc2
                      ?? throw new ToolException("Could not create the drawing.");
            Files.Activate(app, drw);
            var d = (DrawingDoc)drw;
            Sheet sheet = (Sheet)d.GetCurrentSheet();
            // The code reads indices 2 and 3 as the scale ratio, 4 as the projection flag and 5
            // and 6 as sheet width and height in metres.
            props = U.Arr(sheet.GetProperties2());
            sw = props != null && props.Length > 6 ? (double)props[5] : 0.42;
            sh = props != null && props.Length > 6 ? (double)props[6] : 0.297;
            // Writes the sheet back with its own values for indices 0 to 3 but with the requested
            // projection and the size read above.
            if (props != null && props.Length > 6)
                sheet.SetProperties2((int)props[0], (int)props[1], props[2], props[3], first, sw, sh, true);
            SheetFormats.Ensure(ctx, d);
            SheetFormats.ApplyStandard(drw);
            return d;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var app = ctx.App;
            var path = a.Str("model_path", null);
            if (string.IsNullOrEmpty(path))
            {
                // Without model_path the active document is used; it must have a file path and
                // must not itself be a drawing. The path check runs first, so an unsaved drawing
                // gets the "save the model" message.
                var imd = (IModelDoc2)ctx.Doc;
                path = imd.GetPathName();
                if (string.IsNullOrEmpty(path)) throw new ToolException("Save the model before making a drawing of it.");
                if (imd.GetType() == (int)swDocumentTypes_e.swDocDRAWING) throw new ToolException("The active document is already a drawing.");
            }
            // Any value other than exactly "third" selects first-angle projection.
            bool first = a.Str("projection", "first") != "third";
            double sw, sh;
            double[] props;
            var drw = NewDrawing(ctx, path, a.Str("template", null), a.Str("paper", "A3"), first, out sw, out sh, out props);
            var imd2 = (ModelDoc2)drw;
            bool made = first ? drw.Create1stAngleViews2(path) : drw.Create3rdAngleViews2(path);
            if (!made) throw new ToolException("Could not create the standard views.");
            if (a.Bool("isometric", true))
            {
                // The isometric view is centred at 80% of the sheet width and 42% of its height;
                // on a 0.42 x 0.297 m sheet that is (0.336, 0.12474) m.
                View iso = drw.CreateDrawViewFromModelView3(path, "*Isometric", sw * 0.8, sh * 0.42, 0);
                if (iso != null)
                {
                    iso.UseSheetScale = 0;
                    // The view drops the sheet scale and uses 0.6 times it; a 1:2 sheet gives 0.5
                    // * 0.6 = 0.3. With no properties or a zero denominator the base is 1, giving
                    // 0.6.
                    iso.ScaleDecimal = (props != null && (double)props[3] > 0 ? (double)props[2] / (double)props[3] : 1) * 0.6;
                }
            }
            if (a.Bool("import_annotations", false))
            {
                int opts = 1277987;
                drw.InsertModelAnnotations3((int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel, opts, true, false, false, false);
            }
            // Rebuilds before the title and view data are read back.
            imd2.ForceRebuild3(false);
            var r = new System.Collections.Generic.Dictionary<string, object> { { "drawing", imd2.GetTitle() } };
            if (a.Bool("save", true))
            {
                string dest = Path.ChangeExtension(path, ".SLDDRW"); // never overwrite an existing drawing
                // An existing drawing file is left alone and the note explains it; the new drawing
                // stays open unsaved.
                if (File.Exists(dest))
                {
                    r["note"] = "'" + Path.GetFileName(dest) + "' already exists - not overwritten. Save with save_document under another name if needed.";
                }
                else { int er = 0, wr = 0; if (imd2.Extension.SaveAs(dest, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref er, ref wr)) r["saved"] = dest; }
            }
            // Lists every view with Dwg.ViewInfo, after the rebuild and any save.
            r["views"] = Dwg.Views(drw).Select(v => (object)Dwg.ViewInfo(v, drw)).ToList();
            return ToolResult.Data(r);
        }
    }

    // ------------------------- read ---------------------------------------

    internal sealed class DrawingInfoTool : ReadTool
    {
        public override string Name { get { return "get_drawing_info"; } }
        public override string Description { get { return "Active drawing: sheets (size, scale, format), views with outlines (sheet mm) and dimensions, revision table rows, and custom properties. Use the outlines to place annotations with position_mm."; } }
        public override System.Collections.Generic.Dictionary<string, object> Schema { get { return S.Obj(S.None); } }

        /// <summary>
        /// Read-only: reports all sheet names, but scale, projection, size and format come from the
        /// current sheet only.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var imd = (ModelDoc2)drw;
            Sheet sheet = (Sheet)drw.GetCurrentSheet();
            double[] props = U.Arr(sheet.GetProperties2());
            var r = new System.Collections.Generic.Dictionary<string, object>
            {
                { "title", imd.GetTitle() },
                { "sheets", drw.GetSheetNames() },
                { "current_sheet", sheet.GetName() },
                { "sheet_format", sheet.GetTemplateName() }
            };
            // At least seven entries are needed for index 6. The scale is formatted from the two
            // doubles, so 1 and 2 give "1:2"; a positive projection flag reads as first angle.
            if (props != null && props.Length >= 7)
            {
                r["sheet_scale"] = string.Format("{0}:{1}", props[2], props[3]);
                r["projection"] = (double)props[4] > 0 ? "first angle" : "third angle";
                // Converts metres to millimetres with U.Mm, so 0.42 becomes 420.
                r["sheet_size_mm"] = new[] { U.Mm((double)props[5]), U.Mm((double)props[6]) };
            }
            r["views"] = Dwg.Views(drw).Select(v => (object)Dwg.ViewInfo(v, drw)).ToList();
            RevisionTableAnnotation rev = Dwg.RevisionTable(drw);
            if (rev != null)
            {
                var table = (TableAnnotation)rev;
                var rows = new System.Collections.Generic.List<object>();
                // Every row from index 0 is read cell by cell into a string array, so any heading
                // rows appear too.
                for (int i = 0; i < table.RowCount; i++)
                    rows.Add(Enumerable.Range(0, table.ColumnCount).Select(c => (string)table[i, c]).ToArray());
                r["revision_table"] = new System.Collections.Generic.Dictionary<string, object> { { "current_revision", Revise.Current(drw) }, { "rows", rows } };
            }
            else r["revision_table"] = null;
            r["custom_properties"] = Props.Read(imd, "");
            return ToolResult.Data(r);
        }
    }

    // ------------------------- dimension ----------------------------------

    internal sealed class DrawingDimensionTool : SwTool
    {
        public override string Name { get { return "drawing_add_dimension"; } }
        public override string Description { get { return "Add a dimension in a drawing view between one or two model entities (edge/face/vertex ids from find_entities with document=<model>). One circular edge gives a diameter; two parallel edges give a distance. Optional tolerance."; } }

        public override System.Collections.Generic.Dictionary<string, object> Schema { get { return S.Obj(new[] { "view", "entity_ids", "position_mm" },
            ("view", S.Str("Drawing view name.")),
            ("entity_ids", S.Arr(S.Str("id"), "1-2 model entity ids.")),
            ("position_mm", S.Arr(S.Num(""), "Text position [x,y] on the sheet in mm.")),
            ("tolerance", S.Obj(S.None,
                ("type", S.Str("Tolerance type.", "bilateral", "symmetric", "limit", "fit", "basic")),
                ("plus_mm", S.Num("Upper deviation.")),
                ("minus_mm", S.Num("Lower deviation (positive number).")),
                ("fit", S.Str("ISO fit class for fit type, e.g. 'H7' or 'g6'."))))); } }

        /// <summary>
        /// Selects one or two model entities through the view, lets SOLIDWORKS choose the dimension
        /// type from that selection, rejects a wrong type for two entities, then applies the
        /// optional tolerance.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var imd = (ModelDoc2)drw;
            View view = Dwg.Find(drw, a.ReqStr("view"));
            imd.ClearSelection2(true);
            Dwg.SelectInView(ctx, drw, view, a.StrList("entity_ids"), false);
            var pos = Dwg.Pos(a, "position_mm");
            // AddDimension2 dimensions the current selection and puts its text at the given
            // position; a null result means no dimension fits the selection in this view.
            var dd = imd.AddDimension2(pos[0], pos[1], 0) as DisplayDimension ?? throw new ToolException("SOLIDWORKS could not dimension this selection in this view (pick a view where both entities show as edges).");
            int type = ((IDisplayDimension)dd).GetType();
            // Two entities should give a distance; a diameter or radial result means only a
            // circular edge was used. The new dimension is selected and deleted so no stray
            // annotation remains before the error is raised.
            if (a.StrList("entity_ids").Count == 2 && (type == (int)swDimensionType_e.swDiameterDimension || type == (int)swDimensionType_e.swRadialDimension))
            {
                imd.ClearSelection2(true);
                ((Annotation)dd.GetAnnotation()).Select3(false, null);
                imd.Extension.DeleteSelection2(0);
                throw new ToolException("SOLIDWORKS made a diameter instead of a distance between the two entities - use a view where both show as edges.");
            }
            imd.ClearSelection2(true);
            var dim = dd.GetDimension2(0);
            Args t = a.Obj("tolerance");
            if (t != null)
            {
                var tol = dim.Tolerance;
                // Tries SetValues2 for this configuration first and falls back to SetValues only
                // if that returns false. Both bounds are in metres.
                Func<double, double, bool> set = (lo, hi) => (bool)tol.SetValues2(lo, hi, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null) || (bool)tol.SetValues(lo, hi);
                // minus_mm defaults to plus_mm, so plus_mm 0.1 alone gives plus = minus = 0.0001 m
                // after U.M.
                double plus = U.M(t.Num("plus_mm", 0)), minus = U.M(t.Num("minus_mm", t.Num("plus_mm", 0)));
                switch (t.Str("type", "bilateral"))
                {
                    // Symmetric uses only plus: plus_mm 0.05 gives bounds (-0.00005, 0.00005).
                    case "symmetric": tol.Type = (int)swTolType_e.swTolSYMMETRIC; set(-plus, plus); break;
                    // Limit passes bounds as bilateral does: plus_mm 0.2 and minus_mm 0.1 give
                    // (-0.0001, 0.0002).
                    case "limit": tol.Type = (int)swTolType_e.swTolLIMIT; set(-minus, plus); break;
                    // Basic needs no deviation values, so none are set.
                    case "basic": tol.Type = (int)swTolType_e.swTolBASIC; break;
                    // An upper-case fit class (e.g. 'H7') goes in the hole field and a lower-case
                    // one (e.g. 'g6') in the shaft field; the other field is left empty.
                    case "fit":
                        {
                            tol.Type = (int)swTolType_e.swTolMETRIC;
                            // The default class is H7; a null or empty class fails the upper-case
                            // test, so both fields are set empty.
                            string fit = t.Str("fit", "H7") ?? "";
                            bool holeFit = fit.Length > 0 && char.IsUpper(fit[0]);
                            tol.SetFitValues(holeFit ? fit : "", holeFit ? "" : fit);
                            break;
                        }
                    // Any unknown type string falls back to bilateral.
                    default: tol.Type = (int)swTolType_e.swTolBILAT; set(-minus, plus); break;
                }
            }
            imd.GraphicsRedraw2();
            // Reports the dimension's full name and its system value converted to mm.
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object> { { "dimension", dim.FullName }, { "value_mm", U.Mm(dim.SystemValue) } });
        }
    }

    // ------------------------- datums / GD&T ------------------------------

    internal sealed class DrawingDatumTool : SwTool
    {
        public override string Name { get { return "drawing_add_datum"; } }
        public override string Description { get { return "Attach a datum feature symbol (A, B, C…) to a model face/edge shown in a drawing view."; } }

        public override System.Collections.Generic.Dictionary<string, object> Schema { get { return S.Obj(new[] { "view", "entity_id", "label", "position_mm" },
            ("view", S.Str("Drawing view name.")), ("entity_id", S.Str("Model face/edge id.")), ("label", S.Str("Datum letter.")),
            ("position_mm", S.Arr(S.Num(""), "Symbol position [x,y] on the sheet (mm)."))); } }

        /// <summary>
        /// Selects exactly one entity through the view, inserts the datum tag on it, then sets the
        /// label and only then moves the symbol to the requested position.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var imd = (ModelDoc2)drw;
            View view = Dwg.Find(drw, a.ReqStr("view"));
            imd.ClearSelection2(true);
            Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false);
            var dt = imd.InsertDatumTag2() as DatumTag ?? throw new ToolException("Could not insert the datum symbol.");
            dt.SetLabel(a.ReqStr("label"));
            var pos = Dwg.Pos(a, "position_mm");
            var ann = (Annotation)dt.GetAnnotation();
            ann.SetPosition2(pos[0], pos[1], 0);
            imd.ClearSelection2(true);
            imd.GraphicsRedraw2();
            // Returns the label read back from the tag, not the argument.
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object> { { "datum", (string)dt.GetLabel() }, { "view", view.GetName2() } });
        }
    }

    internal sealed class DrawingGtolTool : SwTool
    {
        // ASME Y14.5 characteristic symbols → SOLIDWORKS font tags
        private static readonly System.Collections.Generic.Dictionary<string, string> Symbols = new System.Collections.Generic.Dictionary<string, string>
        { { "position", "<IGTOL-POSITION>" }, { "flatness", "<IGTOL-FLAT>" }, { "straightness", "<IGTOL-STRAIGHT>" }, { "circularity", "<IGTOL-CIRC>" },
          { "cylindricity", "<IGTOL-CYL>" }, { "line_profile", "<IGTOL-LPROF>" }, { "surface_profile", "<IGTOL-SPROF>" },
          { "angularity", "<IGTOL-ANGULAR>" }, { "perpendicularity", "<IGTOL-PERP>" }, { "parallelism", "<IGTOL-PARALLEL>" },
          { "concentricity", "<IGTOL-CONC>" }, { "symmetry", "<IGTOL-SYMMETRY>" }, { "circular_runout", "<IGTOL-CRUNOUT>" }, { "total_runout", "<IGTOL-TRUNOUT>" } };
        /// <summary>
        /// "none" and "rfs" both add no modifier tag to the frame.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Modifiers = new System.Collections.Generic.Dictionary<string, string>
        { { "none", "" }, { "mmc", "<MOD-MMC>" }, { "lmc", "<MOD-LMC>" }, { "rfs", "" } };

        public override string Name { get { return "drawing_add_gtol"; } }
        public override string Description { get { return "Add a GD&T feature control frame (ASME Y14.5 / ISO 1101) attached to a model face/edge in a drawing view: characteristic, tolerance (mm), diameter zone, material condition, and datum references (e.g. ['A','B','C']). Derive requirements from the assembly (get_part_interfaces)."; } }

        public override System.Collections.Generic.Dictionary<string, object> Schema { get { return S.Obj(new[] { "view", "entity_id", "characteristic", "tolerance_mm", "position_mm", "standard", "controlled_element" },
            ("standard", S.Str("Confirmed standard and edition, e.g. ASME Y14.5-2018.")),
            ("controlled_element", S.Str("What is controlled, not merely the leader attachment.", "surface", "axis", "median_plane", "median_line")),
            ("view", S.Str("Drawing view name.")), ("entity_id", S.Str("Model face/edge id the frame applies to.")),
            ("characteristic", S.Str("Geometric characteristic.", Symbols.Keys.ToArray())), ("tolerance_mm", S.Num("Tolerance zone size.")),
            ("diameter_zone", S.Bool("Cylindrical (Ø) tolerance zone, e.g. for hole position.")),
            ("material_condition", S.Str("Modifier on the tolerance.", "none", "mmc", "lmc")),
            ("datums", S.Arr(S.Str("Datum letter, optionally with modifier e.g. 'B(M)'"), "Primary, secondary, tertiary datum references.")),
            ("position_mm", S.Arr(S.Num(""), "Frame position [x,y] on the sheet (mm)."))); } }

        /// <summary>
        /// Checks the characteristic, the inputs and the drawing units before touching the
        /// selection, then inserts the frame, writes symbols and values, reads the tolerance back
        /// to verify it and only then positions it.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx);
            var imd = (ModelDoc2)drw;
            string ch;
            if (!Symbols.TryGetValue(a.ReqStr("characteristic"), out ch))
                throw new ToolException("Unknown characteristic.");
            var datums = a.StrList("datums");
            // D gives the datum letter with any "(M)" or "(L)" removed and DM the matching
            // modifier tag; indices past the list give "". For ["A","B(M)"], D(1) is "B", DM(1) is
            // "<MOD-MMC>" and D(2) is "".
            Func<int, string> D = q => q < datums.Count ? datums[q].Replace("(M)", "").Replace("(L)", "") : "";
            Func<int, string> DM = q => q >= datums.Count ? "" : (datums[q].Contains("(M)") ? Modifiers["mmc"] : datums[q].Contains("(L)") ? Modifiers["lmc"] : "");
            // All validation runs before any selection or insertion.
            GtolRules.Validate(a.ReqStr("standard"), a.ReqStr("characteristic"), a.ReqStr("controlled_element"), a.ReqNum("tolerance_mm"), a.Bool("diameter_zone", false), a.Str("material_condition", "none"), datums);
            if (Tree.LengthUnit(imd) != "mm")
                throw new ToolException("GD&T insertion currently requires a millimetre drawing. Convert explicitly or use a verified unit-specific annotation workflow.");
            View view = Dwg.Find(drw, a.ReqStr("view"));
            imd.ClearSelection2(true);
            Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false);
            var gtol = imd.InsertGtol() as Gtol ?? throw new ToolException("Could not insert the feature control frame.");
            string mod;
            // An unknown material condition leaves mod null, and the next line turns that into no
            // modifier.
            Modifiers.TryGetValue(a.Str("material_condition", "none"), out mod);
            // Frame 1 gets the characteristic tag, the diameter flag, the material modifier and
            // the three datum modifiers from DM.
            gtol.SetFrameSymbols2(1, ch, a.Bool("diameter_zone", false), mod ?? "", false, "", DM(0), DM(1), DM(2));
            // Invariant culture keeps a point as decimal separator, so 0.05 is written "0.05" on
            // any locale.
            string tol = a.ReqNum("tolerance_mm").ToString(System.Globalization.CultureInfo.InvariantCulture);
            gtol.SetFrameValues2(1, tol, "", D(0), D(1), D(2));
            var v = (gtol.GetFrameValues(1) as object[] ?? new object[0]).Select(x => (x != null ? x.ToString() : null) ?? "").ToArray();
            // The first value read back must parse, with invariant culture, to within 1e-6 of the
            // requested tolerance. On failure the inserted frame is left in place, which is why
            // the message asks to inspect or undo it.
            if (v.Length == 0 || !double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double verifiedTol) ||
                Math.Abs(verifiedTol - a.ReqNum("tolerance_mm")) > 1e-6)
                throw new ToolException("Inserted frame could not be verified. Inspect/undo the partial annotation before retrying.");
            // Placement happens only after the frame has been verified.
            var pos = Dwg.Pos(a, "position_mm");
            ((Annotation)gtol.GetAnnotation()).SetPosition2(pos[0], pos[1], 0);
            imd.ClearSelection2(true);
            imd.GraphicsRedraw2();
            return ToolResult.Data(new System.Collections.Generic.Dictionary<string, object> {
                { "frame", a.Str("characteristic", null) + " " + (a.Bool("diameter_zone", false) ? "Ø" : "") + tol + " " + a.Str("material_condition", "none") + " | " + string.Join(" | ", datums) },
                { "view", view.GetName2() },
                { "annotation", ((Annotation)gtol.GetAnnotation()).GetName() },
                { "verified_tolerance_mm", verifiedTol } });
        }
    }
}
