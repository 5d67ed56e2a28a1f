/*
 * Checks a caller's manufacturing requirements against the active drawing's model and, if one is
 * named, an open parent assembly, then stores them as JSON in a drawing custom property. Execute
 * first refuses bad input: an assembly that is missing or lacks the model, blank justification
 * fields, proposed items on a release, empty or duplicate IDs, unknown features and empty
 * purposes. The record is the raw arguments plus model identity, active configuration and stamps.
 * After writing, the property is read back and compared, and ManufacturingRequirements.Check over
 * all sheets reports mismatches without failing the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingRequirementsTool : SwTool
    {
        public override string Name { get { return "drawing_set_requirements"; } }
        public override string Description { get { return "Record the manufacturing requirements on the drawing (engineer-confirmed, or - on a DRAFT - proposed and marked (P)), linking each functional feature to exact annotation names. With the parent assembly open it is checked against it; a part drawn on its own is recorded without assembly (functional_basis states the assumed mounting and function). drawing_check verifies feature associations/values and rejects stale model/assembly state. This is coverage evidence, not manufactured-part certification."; } }
        /// <summary>
        /// Top-level required fields are standard, functional_basis, clarifications and
        /// requirements, while assembly and status are optional. Each requirement needs id,
        /// feature, kind, purpose and annotations, and expected_value, tolerance_mm, datums and
        /// approval are optional.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(new[] { "standard", "functional_basis", "clarifications", "requirements" },
            S.P("assembly", S.Str("Open parent assembly path or title. Omit for a part drawn on its own (no parent assembly).")),
            S.P("standard", S.Str("Explicit standard and edition, e.g. ASME Y14.5-2018 or ISO 1101:2017.")), S.P("functional_basis", S.Str("Confirmed functions, datum precedence, fit/process and tolerance-budget reasoning.")), S.P("clarifications", S.Str("Engineer answers or exact prior approved requirements; on a DRAFT, 'proposed pending approval: ...' with the basis of each proposal.")),
            S.P("status", S.Str("Drawing status (default draft). release requires every requirement approved.", "draft", "release")),
            S.P("requirements", S.Arr(S.Obj(new[] { "id", "feature", "kind", "purpose", "annotations" }, S.P("id", S.Str("Unique requirement ID.")), S.P("feature", S.Str("Exact model feature name.")), S.P("kind", S.Str("Annotation kind.", "dimension", "gtol", "hole_callout", "datum")), S.P("purpose", S.Str("Function/failure prevented and source of chosen tolerance.")), S.P("annotations", S.Arr(S.Str("Exact drawing annotation name."), "Use drawing_list_annotations; no guessed names.")), S.P("expected_value", S.Num("Expected linear mm or angular degree dimension value, if applicable.")), S.P("tolerance_mm", S.Num("Expected GTOL zone width/diameter in mm, if applicable.")), S.P("datums", S.Arr(S.Str("Datum letter."), "Expected datum precedence for this frame; verify modifiers separately.")),
                S.P("approval", S.Str("approved (confirmed by the engineer/approved source) or proposed (DRAFT, marked (P)).", "approved", "proposed"))),
                "Applicable manufacturing requirements; include all critical features and pattern members."))); } }
        public override ToolResult Execute(ToolContext ctx, Args args)
        { DrawingDoc dwg = Dwg.Active(ctx); ModelDoc2 model = Definition.ModelOf(dwg);
            string named = args.Str("assembly", null);
            // An omitted or blank assembly argument, or the word "none" in any case, means the
            // part is recorded on its own.
            bool standalone = string.IsNullOrWhiteSpace(named) || named.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
            // Searches every open document for an assembly whose identity or title equals the name
            // exactly, and the first match wins. Here the untrimmed argument is compared, so only
            // the "none" test ignores surrounding spaces.
            ModelDoc2 asm = standalone ? null : (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d => d is AssemblyDoc && (ModelContextTool.Identity(d) == named || d.GetTitle() == named));
            // The named assembly must be open and must contain a component that is the same model
            // as the drawing's. Otherwise the call fails before anything is written.
            if (!standalone && (asm == null || !Asm.Components((AssemblyDoc)asm, false).Any(c => ModelContextTool.SameModel(model, c))))
                throw new ToolException("The assembly '" + named + "' is not open or does not contain this drawing's model. Open the parent assembly, or omit assembly for a part drawn on its own (functional_basis then states the assumed mounting and function).");
            // ReqStr makes these three fields mandatory, and values that are only whitespace are
            // refused as well.
            foreach (string field in new[] { "standard", "functional_basis", "clarifications" }) if (string.IsNullOrWhiteSpace(args.ReqStr(field))) throw new ToolException(field + " must state the confirmed information, or on a DRAFT the proposal and its basis.");
            // Status defaults to draft and approval defaults to approved. Only requirements
            // explicitly marked proposed block a release.
            if (args.Str("status", "draft") == "release" && args.Objects("requirements").Any(r => r.Str("approval", "approved") == "proposed")) throw new ToolException("A release cannot contain proposed requirements - get them approved, or record the drawing as status=draft.");
            // Comparing the count of distinct IDs with the list count catches duplicates. For
            // example, IDs A, B, A give 2 distinct against 3 entries, so the call fails.
            var requirements = args.Objects("requirements"); if (requirements.Count == 0 || requirements.Select(r => r.ReqStr("id")).Distinct().Count() != requirements.Count) throw new ToolException("Provide a nonempty set of uniquely identified requirements.");
            // Tree.Find is called only so that it finds the feature by exact name, and its result
            // is discarded.
            foreach (var r in requirements) { Tree.Find(model, r.ReqStr("feature")); if (String.IsNullOrWhiteSpace(r.ReqStr("purpose"))) throw new ToolException("Each requirement needs its functional purpose."); }
            // Every caller argument is copied, then the context keys are added or overwritten, so
            // a caller-sent "model" or "assembly" value is replaced. In standalone mode both
            // assembly fields are empty strings.
            var record = new Dictionary<string, object>(args.Raw) { ["model"] = ModelContextTool.Identity(model), ["configuration"] = model.ConfigurationManager.ActiveConfiguration.Name, ["source_stamp"] = ModelContextTool.Stamp(model), ["assembly"] = standalone ? "" : ModelContextTool.Identity(asm), ["assembly_stamp"] = standalone ? "" : ModelContextTool.Stamp(asm), ["standalone"] = standalone };
            ((ModelDoc2)dwg).Extension.CustomPropertyManager[""].Add3("RAVE_MANUFACTURING_REQUIREMENTS", (int)swCustomInfoType_e.swCustomInfoText, Json.Serialize(record), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // Comparing the serialized JSON shows whether the stored text round-trips exactly. A
            // difference fails the call, but the property has already been written by then.
            var saved = ManufacturingRequirements.Read((ModelDoc2)dwg); if (saved == null || Json.Serialize(saved) != Json.Serialize(record)) throw new ToolException("SOLIDWORKS did not preserve the manufacturing definition. Inspect drawing custom properties before retrying.");
            // Check gets the annotations of all sheets together with the sheet set's model and
            // view models, and returns a list of mismatches.
            var sheetSet = Layout.AllSheets(dwg, null, false); var mismatches = ManufacturingRequirements.Check((ModelDoc2)dwg, sheetSet.Annotations, ctx.App, sheetSet.Model, sheetSet.ViewModels);
            // Mismatches are returned as verified=false with their failures rather than thrown, so
            // a record that is stored but not verified still returns normally.
            return ToolResult.Data(new { stored = ManufacturingRequirements.Read((ModelDoc2)dwg) != null, verified = mismatches.Count == 0, failures = mismatches, note = "Feature association checks do not replace an engineer's review of requirement completeness and advanced GD&T semantics." }); } }
}
