/*
 * Reads and generates DimXpert annotations on SolidWorks parts, and marks drawings as draft.
 * DimXpertTools.Get finds the DimXpert part for the active configuration. Generate sets the
 * auto-dimension options, selects the datum faces, runs the scheme and reports annotation counts
 * before and after. Inspect lists features, their faces (registered in the entity registry) and
 * annotation details. DimXpertInspectTool and DimXpertAutoTool expose these as tools, and the auto
 * tool runs its input checks before generating. DrawingMarkDraftTool tags annotations with (P),
 * adds a note and an open-items table, and keeps its state as JSON in a custom property so a later
 * release call can undo exactly what marking added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;

namespace SwAssistant.AddIn.Tools
{
    internal static class DimXpertTools
    {
        /// <summary>
        /// Builds a dictionary of one annotation's readable properties. The base keys are set
        /// before the try, so name, type and suppressed are always present. Any exception in the
        /// type-specific reads keeps the keys gathered so far, adds readback_issue and skips
        /// value_note.
        /// </summary>
        private static object AnnotationData(DimXpertAnnotation ann)
        {
            // Treats a missing or non-array result as empty and keeps only DimXpertDatum entries,
            // so the output is always a string array of datum identifiers.
            string[] Datums(object values) => (values as object[] ?? new object[0]).OfType<DimXpertDatum>().Select(n => n.Identifier).ToArray();
            var item = new Dictionary<string, object> { ["name"] = ann.Name, ["type"] = ann.Type.ToString(), ["suppressed"] = ann.IsSuppressed() };
            try
            {
                // These are independent ifs, not else-if, so an annotation object matching several
                // of the types gets the keys of each.
                if (ann is DimXpertDatum datum) item["datum_identifier"] = datum.Identifier;
                if (ann is DimXpertTolerance tolerance)
                {
                    item["tolerance_api_value"] = tolerance.Tolerance;
                    item["primary_datums"] = Datums(tolerance.GetPrimaryDatums());
                    item["secondary_datums"] = Datums(tolerance.GetSecondaryDatums());
                    item["tertiary_datums"] = Datums(tolerance.GetTertiaryDatums());
                    item["primary_modifiers"] = tolerance.GetPrimaryDatumModifiers();
                    item["secondary_modifiers"] = tolerance.GetSecondaryDatumModifiers();
                    item["tertiary_modifiers"] = tolerance.GetTertiaryDatumModifiers();
                }
                if (ann is DimXpertPositionTolerance position)
                {
                    item["material_modifier"] = position.Modifier.ToString();
                    item["zone_type"] = position.ZoneType.ToString();
                }
                if (ann is DimXpertDimensionTolerance dimension)
                {
                    item["nominal_api_value"] = dimension.GetNominalValue();
                    item["dimension_type"] = dimension.DimensionType.ToString();
                    // The ref arguments need initial values; plus_minus_api_values is only added
                    // when the call reports success, so zeros are never reported as tolerances.
                    double plus = 0, minus = 0;
                    if (dimension.GetPlusAndMinusTolerance(ref plus, ref minus)) item["plus_minus_api_values"] = new[] { plus, minus };
                }
                item["value_note"] = "Native DimXpert API values; verify units and angular/linear type against the displayed annotation before transferring numeric values.";
            }
            catch (Exception ex)
            {
                item["readback_issue"] = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// Throws for anything that is not a part. It uses the active configuration's name, and the
        /// create flag decides whether a missing DimXpert manager is created. It returns null when
        /// there is no manager or its part is not a DimXpertPart.
        /// </summary>
        internal static DimXpertPart Get(ModelDoc2 doc, bool create)
        {
            if (!(doc is PartDoc))
                throw new ToolException("DimXpert requires a part document.");
            DimXpertManager manager = doc.Extension.get_DimXpertManager(doc.ConfigurationManager.ActiveConfiguration.Name, create);
            return manager?.DimXpertPart as DimXpertPart;
        }

        /// <summary>
        /// Runs automatic dimensioning and returns the API result, the annotation counts before and
        /// after, and the options used. The datum IDs must already be resolvable faces, because
        /// selecting them is what passes datums to the scheme.
        /// </summary>
        internal static (bool api, int before, int after, DimXpertAutoDimSchemeOption options) Generate(
            ToolContext ctx, ModelDoc2 doc, IList<string> datumIds, bool turned, bool polar, bool geometric, bool replace)
        {
            // Passes create = true, so a schema is made if none exists; null here means the
            // configuration or licence gives no DimXpert part.
            DimXpertPart part = Get(doc, true) ?? throw new ToolException("DimXpert is unavailable for this configuration/licence.");
            // Only when replace is set and annotations exist are all tolerances deleted; the auto
            // tool always passes false.
            if (replace && part.GetAnnotationCount() > 0)
                part.DeleteAllTolerances();
            var options = part.GetAutoDimSchemeOption() ?? throw new ToolException("DimXpert options unavailable.");
            options.PartType = turned ? (int)swDimXpertPartType_e.swDimXpertPartType_TurnedPart : (int)swDimXpertPartType_e.swDimXpertPartType_PrismaticPart;
            options.PatternType = polar ? (int)swDimXpertPatternType_e.swDimXpertPatternType_Polar : (int)swDimXpertPatternType_e.swDimXpertPatternType_Linear;
            options.ToleranceType = geometric ? (int)swDimXpertToleranceType_e.swDimXpertToleranceType_Geometric : (int)swDimXpertToleranceType_e.swDimXpertToleranceType_Size;
            options.ScopeAllFeature = true;
            // Counted after any deletion, so with replace the before value reflects the emptied
            // schema, not what the part had on entry.
            int before = part.GetAnnotationCount();
            // Clears the selection first so that only the given datum faces are selected, in list
            // order, when the scheme runs.
            doc.ClearSelection2(true);
            ctx.Entities.Select(doc, datumIds, false);
            bool api = part.AutoDimensionScheme(options);
            // Clears the selection again so the datum faces are not left selected.
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            return (api, before, part.GetAnnotationCount(), options);
        }

        /// <summary>
        /// Never throws. Non-parts, a missing schema and API exceptions all come back as objects
        /// with ok = false and an error message.
        /// </summary>
        internal static object Inspect(ModelDoc2 doc, EntityRegistry entities)
        {
            if (!(doc is PartDoc))
                return new { ok = false, error = "Part document required." };
            try
            {
                // Passes create = false so inspecting never creates a schema.
                var part = Get(doc, false);
                if (part == null)
                    return new { ok = false, error = "No DimXpert schema for this configuration. Probe generation before relying on licence/capability." };
                // Only the first 200 features are detailed and truncated flags a longer list;
                // feature_count comes separately from the API and so still gives the full count.
                var features = (part.GetFeatures() as object[] ?? new object[0]).OfType<DimXpertFeature>().ToList();
                return new
                {
                    ok = true,
                    configuration = doc.ConfigurationManager.ActiveConfiguration.Name,
                    feature_count = part.GetFeatureCount(),
                    annotation_count = part.GetAnnotationCount(),
                    truncated = features.Count > 200,
                    features = features.Take(200).Select(f => new
                    {
                        name = f.Name,
                        type = f.Type.ToString(),
                        suppressed = f.IsSuppressed(),
                        faces = (f.GetFaces() as object[] ?? new object[0]).OfType<Face2>().Select(face => entities.Register(doc, face, "F")).ToArray(),
                        annotations = (f.GetAppliedAnnotations() as object[] ?? new object[0]).OfType<DimXpertAnnotation>().Select(AnnotationData).ToArray()
                    }).ToArray(),
                    note = "PMI existence does not establish correct functional datum selection or tolerance values. Review against assembly evidence and engineer answers."
                };
            }
            catch (Exception ex)
            {
                // The next hint points to direct drawing annotations when DimXpert data cannot be
                // read.
                return new { ok = false, error = ex.Message, next = "Use reviewed direct drawing annotations; keep unsupported PMI requirements unresolved." };
            }
        }
    }

    /// <summary>
    /// Read-only tool that takes no arguments and returns Inspect's result for the active document.
    /// </summary>
    internal sealed class DimXpertInspectTool : ReadTool
    {
        public override string Name => "get_dimxpert";
        public override string Description => "Read active part configuration's DimXpert features, face associations and annotation names; does not create a schema.";
        public override System.Collections.Generic.Dictionary<string, object> Schema => S.Obj(S.None);
        public override ToolResult Execute(ToolContext ctx, Args a) => ToolResult.Data(DimXpertTools.Inspect(ctx.Doc, ctx.Entities));
    }

    /// <summary>
    /// Tool that generates a draft DimXpert scheme. All checks run before any model change, so a
    /// rejected call leaves the part untouched.
    /// </summary>
    internal sealed class DimXpertAutoTool : SwTool
    {
        public override string Name => "dimxpert_auto_dimension";
        public override string Description => "Generate a DRAFT geometric DimXpert scheme for the active part configuration using document tolerance defaults. Requires assembly/function clarification first. Never deletes existing PMI. Read back and reconcile generated datums/tolerances with the approved requirements before using them in a drawing; generation alone is not acceptance.";
        /// <summary>
        /// Four fields are required. part_type and pattern_type are optional, each limited to its
        /// two listed values.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Schema => S.Obj(new[] { "expected_stamp", "functional_basis", "accept_draft_defaults", "datum_face_ids" },
            ("expected_stamp", S.Str("source_stamp from current get_model_context; prevents acting on changed geometry.")),
            ("functional_basis", S.Str("Assembly/component/mate evidence and engineer-confirmed function, datum strategy and tolerance budget.")),
            ("accept_draft_defaults", S.Bool("True only when generating a draft whose document-default tolerances will be reviewed.")),
            ("datum_face_ids", S.Arr(S.Str("Current model face ID."), "One to three confirmed datum faces in primary, secondary, tertiary order. Select only those required by function.")),
            ("part_type", S.Str("Part type.", "prismatic", "turned")), ("pattern_type", S.Str("Pattern style.", "linear", "polar")));
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            // The caller's stamp must match the model's current stamp; a mismatch means the
            // geometry changed since the context was read, so nothing is generated.
            if (a.ReqStr("expected_stamp") != ModelContextTool.Stamp(doc))
                throw new ToolException("Model changed. Refresh context and revalidate the plan before generating PMI.");
            // functional_basis must be non-blank and accept_draft_defaults explicitly true; a
            // missing flag is treated as false.
            if (string.IsNullOrWhiteSpace(a.ReqStr("functional_basis")) || !a.Bool("accept_draft_defaults"))
                throw new ToolException("Confirm the assembly/function requirements and explicitly request a draft scheme before generation.");
            var datums = a.StrList("datum_face_ids");
            // Accepts one to three IDs with no repeats; for example ["F1","F1"] has one distinct
            // value against a count of two and is rejected. Distinct uses default string equality,
            // so IDs that differ only by case count as different.
            if (datums.Count < 1 || datums.Count > 3 || datums.Distinct().Count() != datums.Count)
                throw new ToolException("Provide one to three distinct confirmed datum faces in precedence order.");
            // Each ID must resolve through the entity registry to a Face2; edges, vertices or
            // stale IDs stop the call.
            foreach (string id in datums)
                if (!(ctx.Entities.Resolve(doc, id) is Face2))
                    throw new ToolException("DimXpert datum selections must be model faces.");
            // Geometric tolerancing is always on and replace always off, so existing annotations
            // are kept. Any part_type other than "turned" gives prismatic, and any pattern_type
            // other than "polar" gives linear.
            var result = DimXpertTools.Generate(ctx, doc, datums, a.Str("part_type", "prismatic") == "turned", a.Str("pattern_type", "linear") == "polar", true, false);
            // The status comes from the API result first. For example, api false with before 4 and
            // after 9 gives partial_draft_api_reported_failure, while equal counts give
            // generation_failed. validated_stamp is recomputed after generation, so it describes
            // the changed model.
            return ToolResult.Data(new
            {
                ok = result.api,
                before = result.before,
                after = result.after,
                status = result.api ? "draft_requires_review" : (result.after > result.before ? "partial_draft_api_reported_failure" : "generation_failed"),
                validated_stamp = ModelContextTool.Stamp(doc),
                functional_basis = a.Str("functional_basis"),
                confirmed_datum_faces = datums,
                options = new { result.options.PartType, result.options.PatternType, result.options.ToleranceType, result.options.FeatureFilters, result.options.ScopeAllFeature },
                inspection = DimXpertTools.Inspect(doc, ctx.Entities),
                note = "Verify every generated datum and tolerance against the approved assembly-derived requirements. Use direct annotations for unsupported requirements. Do not infer correctness from annotation count."
            });
        }
    }

    /// <summary>
    /// Marks a drawing as draft or releases it. Execute persists State between calls, and release
    /// only touches annotations named in that stored state.
    /// </summary>
    internal sealed class DrawingMarkDraftTool : SwTool
    {
        /// <summary>
        /// Name of the custom property that holds the serialised State.
        /// </summary>
        internal const string Property = "RAVE_DRAFT";
        /// <summary>
        /// Used for the already-tagged check in TagIt and as a second strip pattern in Untag.
        /// </summary>
        private const string Tag = "(P)";
        /// <summary>
        /// Names of the note and table annotations this tool created, the last open-item count, and
        /// the names of every annotation it tagged.
        /// </summary>
        private sealed class State
        {
            public string Note;
            public string Table;
            public int Items;
            public List<string> Tagged = new List<string>();
        }

        public override string Name => "drawing_mark_draft";
        public override string Description =>
            "DRAFT drawing markings. action=mark: tag proposed (not yet approved) dimensions, " +
            "tolerances, feature control frames and notes with (P), add the 'DRAFT - NOT FOR " +
            "MANUFACTURE' note and an OPEN ITEMS table (item, proposed value, basis/source, who " +
            "approves), and set the drawing's Status property to DRAFT. Call again to add items " +
            "(the table is rebuilt with all open items). action=release: only after the engineer " +
            "approved every open item and the values were updated - removes the (P) tags, note " +
            "and table and clears the DRAFT status.";

        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("What to do.", "mark", "release")),
            ("annotations", S.Arr(S.Str("Annotation name from drawing_list_annotations"), "mark: annotations carrying proposed values - tagged (P).")),
            ("open_items", S.Arr(S.Obj(new[] { "item", "proposed" },
                ("item", S.Str("What needs approval, e.g. 'Cap bore diameter tolerance'.")),
                ("proposed", S.Str("Proposed value, e.g. 'Ø9.6 +0.1/-0.1'.")),
                ("basis", S.Str("Source and page, standard, or engineering-practice reasoning.")),
                ("approver", S.Str("Who must approve, e.g. 'Design owner', 'Quality', 'Supplier'."))),
                "mark: every open item (all of them, not only new ones).")),
            ("table_position_mm", S.Arr(S.Num(""), "mark: top-left corner of the OPEN ITEMS table [x,y] (default: lower left, above the border).")),
            ("note_position_mm", S.Arr(S.Num(""), "mark: position of the DRAFT note (default: top-left corner).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc draw = Dwg.Active(ctx);
            ModelDoc2 doc = (ModelDoc2)draw;
            // The "" configuration name selects the document-level custom properties, so state and
            // Status are shared across configurations.
            CustomPropertyManager props = doc.Extension.CustomPropertyManager[""];
            var state = Load(props);
            // A snapshot taken before any change. Release and tagging use it, but the table
            // deletion rereads the list because the note may have been added in between.
            var anns = Layout.Annotations(draw);
            // Matches names case-insensitively, as the Tagged de-duplication and Delete also do.
            Layout.Ann Find(string name) => anns.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

            if (a.ReqStr("action") == "release")
            {
                // Only names stored in state are untagged; annotations no longer present are
                // skipped silently, and untagged counts those Untag reports as handled.
                int untagged = 0;
                foreach (string name in state.Tagged)
                {
                    Layout.Ann ann = Find(name);
                    if (ann != null && Untag(ann.A)) untagged++;
                }
                // The removed count is 0 to 2, one each for the note and the table when found,
                // selected and deleted.
                int removed = Delete(doc, anns, state.Note) + Delete(doc, anns, state.Table);
                // Drops the state property and blanks Status, so a later mark starts with empty
                // state.
                props.Delete2(Property);
                props.Add3("Status", (int)swCustomInfoType_e.swCustomInfoText, "", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                doc.GraphicsRedraw2();
                return ToolResult.Data(new Dictionary<string, object> { ["released_markings"] = true, ["untagged"] = untagged, ["removed"] = removed,
                    ["hint"] = "Now record the release with drawing_revise (revision, description, approver per the company scheme)." });
            }

            // Names not found go to missing. TagIt returning false (already tagged or an
            // unsupported type) still records the name in Tagged, so release will strip it.
            var marked = new List<string>();
            var missing = new List<string>();
            foreach (string name in a.StrList("annotations"))
            {
                Layout.Ann ann = Find(name);
                if (ann == null) { missing.Add(name); continue; }
                if (TagIt(ann.A)) marked.Add(ann.Name);
                if (!state.Tagged.Contains(ann.Name, StringComparer.OrdinalIgnoreCase)) state.Tagged.Add(ann.Name);
            }

            double[] sheet = Layout.SheetSize(draw);
            // A note is only inserted when none is stored or the stored one was deleted, so
            // repeated mark calls do not duplicate it.
            if (state.Note == null || Find(state.Note) == null)
            {
                var pos = a.Vec("note_position_mm");
                // If the insert does not yield a Note, state.Note stays unchanged and the next
                // call tries again.
                if (doc.InsertNote("DRAFT - NOT FOR MANUFACTURE\n(P) = PROPOSED VALUE, PENDING APPROVAL - SEE OPEN ITEMS") is Note note)
                {
                    Annotation noteAnn = note.GetAnnotation();
                    // Without a position, x is 0.020 and y is 0.015 below the sheet size's second
                    // value, in the same units SheetSize returns.
                    noteAnn.SetPosition2(pos != null ? U.M(pos[0]) : 0.020, pos != null ? U.M(pos[1]) : sheet[1] - 0.015, 0);
                    state.Note = noteAnn.GetName();
                }
            }

            List<Args> items = a.Objects("open_items");
            // The table is rebuilt only when items are given; a call with no items keeps the
            // existing table and count.
            if (items.Count > 0)
            {
                Delete(doc, Layout.Annotations(draw), state.Table);
                var pos = a.Vec("table_position_mm");
                // Rows are items plus two (title and header) and there are four columns. The
                // default top y grows with the row count: 3 items give 0.020 + 0.006 × 5 = 0.050.
                var api = draw.InsertTableAnnotation2(false, pos != null ? U.M(pos[0]) : 0.020, pos != null ? U.M(pos[1]) : (0.020 + 0.006 * (items.Count + 2)), 1, "", items.Count + 2, 4);
                if (api == null) throw new ToolException("SOLIDWORKS could not insert the OPEN ITEMS table.");
                // Merges the title row across all four columns before its text is set.
                api.MergeCells(0, 0, 0, 3);
                api[0, 0] = "OPEN ITEMS - PROPOSED, PENDING APPROVAL";
                string[] header = { "ITEM", "PROPOSED", "BASIS / SOURCE", "APPROVAL BY" };
                for (int col = 0; col < 4; col++) api[1, col] = header[col];
                // Item rows start at index 2. item and proposed are required, basis defaults to
                // empty and approver to "Design owner".
                for (int i = 0; i < items.Count; i++)
                {
                    api[i + 2, 0] = items[i].ReqStr("item");
                    api[i + 2, 1] = items[i].ReqStr("proposed");
                    api[i + 2, 2] = items[i].Str("basis", "");
                    api[i + 2, 3] = items[i].Str("approver", "Design owner");
                }
                // The table name is stored so the next mark or a release can find and delete it.
                state.Table = api.GetAnnotation().GetName();
                // Replaced, not added to: each mark call must pass the full list of open items.
                state.Items = items.Count;
            }

            // Status is set to DRAFT on every mark call, even when nothing was tagged.
            props.Add3("Status", (int)swCustomInfoType_e.swCustomInfoText, "DRAFT", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            props.Add3(Property, (int)swCustomInfoType_e.swCustomInfoText, Json.Serialize(new Dictionary<string, object>
            {
                ["note"] = state.Note, ["table"] = state.Table, ["tagged"] = state.Tagged, ["items"] = state.Items
            }), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            doc.GraphicsRedraw2();

            var result = new Dictionary<string, object>
            {
                ["status"] = "DRAFT", ["tagged"] = marked, ["open_items"] = state.Items, ["note"] = state.Note, ["table"] = state.Table,
            };
            // not_found is added only when some requested names were missing.
            if (missing.Count > 0) result["not_found"] = missing;
            return ToolResult.Data(result);
        }

        /// <summary>
        /// Reads the stored state. A missing property, empty value or invalid JSON yields an empty
        /// State silently, so a damaged property only loses what release can find.
        /// </summary>
        private static State Load(CustomPropertyManager props)
        {
            var state = new State();
            try
            {
                string raw, resolved;
                bool wasResolved, linked;
                props.Get6(Property, false, out raw, out resolved, out wasResolved, out linked);
                if (string.IsNullOrEmpty(resolved)) return state;
                var data = new Args(Json.Deserialize<Dictionary<string, object>>(resolved));
                state.Note = data.Str("note", null);
                state.Table = data.Str("table", null);
                state.Tagged = data.StrList("tagged");
                state.Items = data.Int("items", 0);
            }
            catch { }
            return state;
        }

        /// <summary>
        /// Returns true only when it actually adds the tag. For dimensions the prefix "2X" becomes
        /// "2X (P)", and an empty prefix becomes "(P)" after Trim.
        /// </summary>
        private static bool TagIt(Annotation ann)
        {
            object spec = ann.GetSpecificAnnotation();
            if (spec is DisplayDimension dimension)
            {
                string text = dimension.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                if (text.Contains(Tag)) return false;
                dimension.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, (text + " (P)").Trim());
                return true;
            }
            if (spec is Gtol gtol)
            {
                // Gtol text slot 2 is the same slot Untag strips, so tagging and release stay
                // symmetric.
                string text = gtol.GetText(2) ?? "";
                if (text.Contains(Tag)) return false;
                gtol.SetText(2, (text + " (P)").Trim());
                return true;
            }
            if (spec is Note note)
            {
                string text = note.GetText() ?? "";
                if (text.Contains(Tag)) return false;
                // Notes get " (P)" appended without a trim, which keeps any trailing text layout.
                note.SetText(text + " (P)");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes " (P)" first, then any bare "(P)", then trims; "2X (P)" becomes "2X". It returns
        /// true for any supported type even if no tag was present, and false for other annotation
        /// types.
        /// </summary>
        private static bool Untag(Annotation ann)
        {
            string Strip(string s) => (s ?? "").Replace(" (P)", "").Replace(Tag, "").Trim();
            object spec = ann.GetSpecificAnnotation();
            if (spec is DisplayDimension dimension) { dimension.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, Strip(dimension.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix))); return true; }
            if (spec is Gtol gtol) { gtol.SetText(2, Strip(gtol.GetText(2))); return true; }
            if (spec is Note note) { note.SetText(Strip(note.GetText())); return true; }
            return false;
        }

        /// <summary>
        /// Returns 1 only when the named annotation is found, selected on its own (no append) and
        /// deleted with its children. A null or empty name, no match or a failed selection return
        /// 0. The selection is cleared before and after.
        /// </summary>
        private static int Delete(ModelDoc2 doc, List<Layout.Ann> anns, string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var ann = anns.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (ann == null) return 0;
            doc.ClearSelection2(true);
            if (!ann.A.Select3(false, null)) return 0;
            bool deleted = doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
            doc.ClearSelection2(true);
            return deleted ? 1 : 0;
        }
    }
}
