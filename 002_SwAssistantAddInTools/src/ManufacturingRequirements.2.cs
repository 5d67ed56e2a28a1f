/*
 * Records a requirements definition as a JSON text custom property on a drawing and checks that
 * the drawing still supports it. Execute validates the caller's requirements against the open
 * model and parent assembly. It then adds identity and stamp fields, writes the JSON under
 * Property, reads it back to confirm the write and runs Check over the annotations of all sheets.
 * Check reads the property through Read and compares the stored model, configuration and assembly
 * stamps with the documents now loaded. For each requirement it then finds every named annotation,
 * proves its link to the target feature through AttachedFeatures or driving dimensions, and checks
 * kind, value, tolerance and datum order. Every problem becomes one issue string, and an empty
 * list means coverage is valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Durable engineering intent and its verification. A drawing may be
    /// drafted from sufficient evidence, but a released drawing cannot contain
    /// an unapproved proposed requirement.
    /// </summary>
    internal static class ManufacturingRequirements
    {
        /// <summary>
        /// Custom property name shared by Read and Execute; renaming it orphans definitions already
        /// stored on drawings.
        /// </summary>
        internal const string Property = "RAVE_MANUFACTURING_REQUIREMENTS";

        /// <summary>
        /// Returns null when the property is missing or blank, which Check reports as having no
        /// definition; otherwise the stored text is parsed as a JSON object.
        /// </summary>
        internal static Dictionary<string, object> Read(ModelDoc2 drawing)
        {
            string value, resolved;
            bool wasResolved, linkWasResolved;
            // Only the raw value is used; the resolved text and both flags are discarded.
            drawing.Extension[""].Get6(Property, false, out value, out resolved, out wasResolved, out linkWasResolved);
            return string.IsNullOrWhiteSpace(value) ? null : Json.ParseObject(value);
        }

        /// <summary>Feature/component names resolved from a note's anchor.</summary>
        internal static IEnumerable<string> AttachedFeatures(Layout.Ann ann)
        {
            // Feature names already set on the annotation win, and no anchor geometry is queried.
            if (ann.Features != null) return ann.Features;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps one anchor entity to feature names: a feature adds itself, a face adds its
            // owning feature, and an edge calls Add again for its adjacent faces. The
            // case-insensitive set merges duplicates.
            void Add(object e)
            {
                if (e is Feature feature) names.Add(feature.Name);
                if (e is Face2 face && face.GetFeature() is Feature owner) names.Add(owner.Name);
                if (e is Edge edge)
                {
                    // A null result from the adjacent-face query gives an empty list, so the edge
                    // adds nothing.
                    var faces = (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList();
                    // A hole-specification anchor may be the cylindrical
                    // wall or conical countersink, while datums resolve
                    // to the planar rim. If the edge is also on a true
                    // circle, the face owning the diameter/depth dimension
                    // is the functional feature.
                    if (ann.Dim != null && ((Curve)edge.GetCurve()).IsCircle())
                    {
                        // Example: a circular edge between a cylindrical wall and a planar top
                        // face keeps only the cylinder, so the hole feature is named instead of
                        // the feature owning the planar face. If neither face is a cylinder or
                        // cone, both are kept.
                        var walls = faces.Where(w => ((Surface)w.GetSurface()).IsCylinder() || ((Surface)w.GetSurface()).IsCone()).ToList();
                        if (walls.Count > 0) faces = walls;
                    }
                    foreach (Face2 f in faces)
                        Add(f);
                }
            }
            // An exception part-way through stops collection, but names gathered before it are
            // still returned.
            try
            {
                foreach (object entity in (ann.A.GetAttachedEntities3() as object[] ?? new object[0]))
                    Add(entity);
                // A DimXpert feature annotation anchors its referenced faces to
                // a parentless drawing element; those faces are the functional
                // feature and carry the feature's name.
                if (ann.A.IsDimXpert() && ann.A.GetDimXpertFeature() is DimXpertFeature xp)
                    foreach (object face in (xp.GetFaces() as object[] ?? new object[0]))
                        Add(face);
            }
            catch { /* stale annotation anchor */ }
            // May be empty, which Check treats as an unproven association unless the dimension
            // fallback succeeds.
            return names;
        }

        /// <summary>
        /// sourceModel and viewModels let a caller pass values it has already computed; otherwise
        /// they come from the drawing. Every check appends to the same list, and only a missing
        /// definition returns early.
        /// </summary>
        internal static List<string> Check(ModelDoc2 drawing, List<Layout.Ann> anns, ISldWorks app,
            ModelDoc2 sourceModel = null, List<string[]> viewModels = null)
        {
            var issues = new List<string>();
            var defObj = Read(drawing);
            if (defObj == null)
            {
                issues.Add("No manufacturing definition. Use drawing_set_requirements after assembly inspection (confirmed or, on a DRAFT, proposed requirements).");
                return issues;
            }
            var def = new Args(defObj);
            // A requirement with no approval counts as approved, and a definition with no status
            // counts as draft.
            if (def.Str("status", "draft") == "release" && def.Objects("requirements").Any(r => r.Str("approval", "approved") == "proposed"))
                issues.Add("Release drawing still contains proposed (unapproved) requirements.");
            var dwg = (DrawingDoc)drawing;
            ModelDoc2 model = sourceModel ?? Definition.ModelOf(dwg);
            // A model with no active configuration yields a null name, which matches only a stored
            // null.
            if (def.Str("model", null) != ModelContextTool.Identity(model) || def.Str("configuration", null) != model.ConfigurationManager.ActiveConfiguration?.Name)
                issues.Add("Manufacturing definition model/configuration differs from the loaded model.");
            if (def.Str("source_stamp", null) != ModelContextTool.Stamp(model))
                issues.Add("Model changed since the manufacturing definition was recorded. Revalidate affected requirements.");
            // Each entry is {identity, configuration} of a view's referenced document; views with
            // no document are skipped.
            viewModels = viewModels ?? Dwg.Views(dwg).Where(v => v.ReferencedDocument != null)
                .Select(v => new[] { ModelContextTool.Identity(v.ReferencedDocument), v.ReferencedConfiguration }).ToList();
            if (viewModels.Any(v => v[0] != def.Str("model", null) || v[1] != def.Str("configuration", null)))
                issues.Add("Drawing contains a view of a different model/configuration; validate a separate definition for it.");
            // Matched by identity only, although Execute also accepts a title; the recorded
            // identity is what must match here.
            ModelDoc2 assembly = (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d =>
                d is AssemblyDoc && (ModelContextTool.Identity(d) == def.Str("assembly", null)));
            if (assembly == null)
                issues.Add("The parent assembly must remain open for interface verification.");
            else if (def.Str("assembly_stamp", null) != ModelContextTool.Stamp(assembly))
                issues.Add("Parent assembly changed. Reinspect mates and confirm affected datum/tolerance requirements.");
            foreach (Args r in def.Objects("requirements"))
            {
                string id = r.Str("id", null), featureName = r.Str("feature", null);
                var wanted = r.StrList("annotations");
                if (wanted.Count == 0) { issues.Add(id + ": no annotation evidence linked."); continue; }
                // The expected set starts with the target feature and grows with its subfeatures.
                // Any exception during the lookup is reported as a missing feature, and that
                // requirement is skipped.
                var expectedFeatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { featureName };
                try { foreach (Feature sub in Tree.SubFeatures(Tree.Find(model, featureName))) expectedFeatures.Add(sub.Name); }
                catch { issues.Add(id + ": target feature no longer exists."); continue; }
                foreach (string name in wanted)
                {
                    // A name may be bare or view-qualified. Example: the bare name "D1" present in
                    // two views gives two hits and is reported ambiguous, while "View1/D1" gives
                    // one. Hidden and dangling annotations never count.
                    var hits = anns.Where(x => (x.Name == name || x.View + "/" + x.Name == name) && !x.Hidden && !x.Dangling).ToList();
                    if (hits.Count != 1) { issues.Add(id + ": annotation missing/hidden/dangling/ambiguous: " + name); continue; }
                    Layout.Ann ann = hits[0];
                    // Association holds if any feature name from the anchors lies in the expected
                    // set.
                    bool linked = AttachedFeatures(ann).Any(expectedFeatures.Contains);
                    // A driving dimension belongs to its sketched feature even
                    // though its display has no point anchor.
                    if (!linked && ann.Dim != null)
                        linked = Tree.SubFeatures(Tree.Find(model, featureName)).Prepend(Tree.Find(model, featureName))
                            .SelectMany(Tree.DisplayDims).Any(dd => dd.GetDimension2(0)?.FullName == ann.Dim.FullName);
                    if (!linked) issues.Add(id + ": cannot prove association of " + name + " with " + featureName);
                    // Each kind check is independent of association; a kind outside these four
                    // gets no kind check.
                    string kind = r.Str("kind", null);
                    if (kind == "dimension" && ann.Dim == null) issues.Add(id + ": expected a dimension.");
                    if (kind == "datum" && !(ann.A.GetSpecificAnnotation() is DatumTag)) issues.Add(id + ": expected a datum feature symbol.");
                    if (kind == "hole_callout" && !(ann.A.GetSpecificAnnotation() is DisplayDimension hole && hole.IsHoleCallout())) issues.Add(id + ": expected a native hole callout.");
                    if (kind == "gtol" && !(ann.A.GetSpecificAnnotation() is Gtol)) issues.Add(id + ": expected a geometric tolerance frame.");
                    if (r.Has("expected_value"))
                    {
                        // An annotation with no value fails. Otherwise the difference must be at
                        // most 1e-6, so 10.0000005 passes against 10.
                        if (!ann.ValueMm.HasValue || Math.Abs(ann.ValueMm.Value - r.ReqNum("expected_value")) > 1e-6)
                            issues.Add(id + ": annotation value differs from the approved requirement.");
                    }
                    if (kind == "gtol" && (ann.A.GetSpecificAnnotation() as Gtol) is Gtol frame)
                    {
                        // Null entries become empty strings. Element 0 is read as the zone value
                        // and elements from index 2 onward as datum references.
                        var values = (frame.GetFrameValues(1) as object[] ?? new object[0]).Select(x => x?.ToString() ?? "").ToArray();
                        if (r.Has("tolerance_mm"))
                        {
                            double value;
                            // Parsing uses the invariant culture, so "0.05" parses while "0,05"
                            // fails and is reported as unreadable.
                            if (values.Length == 0 || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                                || Math.Abs(value - r.ReqNum("tolerance_mm")) > 1e-6)
                                issues.Add(id + ": frame tolerance differs from the requirement or cannot be read back.");
                        }
                        var expectedDatums = r.StrList("datums");
                        // Example: values {"0.05", "", "A", "B", ""} give datums A, B after blanks
                        // are dropped; a requirement of A, B passes and B, A fails. An empty
                        // datums list skips this check.
                        if (expectedDatums.Count > 0 && !expectedDatums.SequenceEqual(values.Skip(2).Where(x => !string.IsNullOrWhiteSpace(x))))
                            issues.Add(id + ": datum order differs from the requirement (modifiers require separate review).");
                    }
                }
            }
            // Reported after the loop, which does nothing for an empty list.
            if (def.Objects("requirements").Count == 0) issues.Add("Manufacturing definition has no requirements.");
            return issues;
        }
    }

    /// <summary>
    /// Tool that writes the definition and returns Check's verdict in the same call.
    /// </summary>
    internal sealed class DrawingRequirementsTool : SwTool
    {
        public override string Name => "drawing_set_requirements";

        public override string Description =>
            "Record the manufacturing requirements on the drawing (engineer-confirmed, or - on a DRAFT - proposed and marked (P)), linking each functional feature to exact annotation names. Requires its parent assembly open. drawing_check verifies feature associations/values and rejects stale model/assembly state. This is coverage evidence, not manufactured-part certification.";

        /// <summary>
        /// The first array lists the required properties. status and the per-requirement value,
        /// tolerance, datum and approval fields are optional.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "assembly", "standard", "functional_basis", "clarifications", "requirements" },
            S.P("assembly", S.Str("Exact open parent assembly path or title.")),
            S.P("standard", S.Str("Explicit standard and edition, e.g. ASME Y14.5-2018 or ISO 1101:2017.")),
            S.P("functional_basis", S.Str("Confirmed functions, datum precedence, fit/process and tolerance-budget reasoning.")),
            S.P("clarifications", S.Str("Engineer answers or exact prior approved requirements; on a DRAFT, 'proposed pending approval: ...' with the basis of each proposal.")),
            S.P("status", S.Str("Drawing status (default draft). release requires every requirement approved.", "draft", "release")),
            S.P("requirements", S.Arr(S.Obj(new[] { "id", "feature", "kind", "purpose", "annotations" },
                S.P("id", S.Str("Unique requirement ID.")),
                S.P("feature", S.Str("Exact model feature name.")),
                S.P("kind", S.Str("Annotation kind.", "dimension", "gtol", "hole_callout", "datum")),
                S.P("purpose", S.Str("Function/failure prevented and source of chosen tolerance.")),
                S.P("annotations", S.Arr(S.Str("Exact drawing annotation name."), "Use drawing_list_annotations; no guessed names.")),
                S.P("expected_value", S.Num("Expected linear mm or angular degree dimension value, if applicable.")),
                S.P("tolerance_mm", S.Num("Expected GTOL zone width/diameter in mm, if applicable.")),
                S.P("datums", S.Arr(S.Str("Datum letter."), "Expected datum precedence for this frame; verify modifiers separately.")),
                S.P("approval", S.Str("approved (confirmed by the engineer/approved source) or proposed (DRAFT, marked (P)).", "approved", "proposed"))),
                "Applicable manufacturing requirements; include all critical features and pattern members.")));

        /// <summary>
        /// All validation happens before the property is written, so any ToolException leaves an
        /// existing definition untouched.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drawing = Dwg.Active(ctx);
            var doc = (ModelDoc2)drawing;
            ModelDoc2 model = Definition.ModelOf(drawing);
            ModelDoc2 asm = (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d =>
                d is AssemblyDoc && (ModelContextTool.Identity(d) == a.Str("assembly", null) || d.GetTitle() == a.Str("assembly", null)));
            // The assembly may be named by identity or title and must contain a component of the
            // drawing's model.
            if (asm == null || !Asm.Components((AssemblyDoc)asm, false).Any(c => ModelContextTool.SameModel(model, c)))
                throw new ToolException("Open the parent assembly containing this drawing's model before recording functional requirements.");
            foreach (string text in new[] { "standard", "functional_basis", "clarifications" })
                if (string.IsNullOrWhiteSpace(a.ReqStr(text))) throw new ToolException(text + " must state the confirmed information, or on a DRAFT the proposal and its basis.");
            // The same release rule Check enforces, applied here so such a definition is never
            // stored.
            if (a.Str("status", "draft") == "release" && a.Objects("requirements").Any(r => r.Str("approval", "approved") == "proposed"))
                throw new ToolException("A release cannot contain proposed requirements - get them approved, or record the drawing as status=draft.");
            var reqs = a.Objects("requirements");
            // Example: ids R1, R1 give one distinct id for two requirements, and the call is
            // rejected.
            if (reqs.Count == 0 || reqs.Select(r => r.ReqStr("id")).Distinct().Count() != reqs.Count)
                throw new ToolException("Provide a nonempty set of uniquely identified requirements.");
            foreach (Args r in reqs)
            {
                Tree.Find(model, r.ReqStr("feature")); // validates exact target.
                if (string.IsNullOrWhiteSpace(r.ReqStr("purpose"))) throw new ToolException("Each requirement needs its functional purpose.");
            }
            // Copies every caller argument and then sets the identity and stamp fields that Check
            // later compares against the loaded documents.
            var payload = new Dictionary<string, object>(a.Raw)
            {
                ["model"] = ModelContextTool.Identity(model),
                ["configuration"] = model.ConfigurationManager.ActiveConfiguration.Name,
                ["source_stamp"] = ModelContextTool.Stamp(model),
                ["assembly"] = ModelContextTool.Identity(asm),
                ["assembly_stamp"] = ModelContextTool.Stamp(asm)
            };
            // Replaces any existing value under the same name.
            doc.Extension[""].Add3(ManufacturingRequirements.Property, (int)swCustomInfoType_e.swCustomInfoText, Json.Serialize(payload), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            var saved = ManufacturingRequirements.Read(doc);
            // Serialized forms are compared so that any change in the round trip, such as lost or
            // altered values, is caught before reporting success.
            if (saved == null || Json.Serialize(saved) != Json.Serialize(payload))
                throw new ToolException("SOLIDWORKS did not preserve the manufacturing definition. Inspect drawing custom properties before retrying.");
            // Annotations, source model and view models are collected across all sheets and passed
            // in, so Check does not derive view models from the drawing again.
            var sheets = Layout.AllSheets(drawing, null);
            var issues = ManufacturingRequirements.Check(doc, sheets.Annotations, ctx.App, sheets.Model, sheets.ViewModels);
            // recorded re-reads the property; coverage_valid is true only when Check returned no
            // issues.
            return ToolResult.Data(new
            {
                recorded = ManufacturingRequirements.Read(doc) != null,
                coverage_valid = issues.Count == 0,
                issues,
                scope = "Feature association checks do not replace an engineer's review of requirement completeness and advanced GD&T semantics."
            });
        }
    }
}
