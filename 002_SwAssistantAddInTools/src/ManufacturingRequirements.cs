/*
 * Keeps a manufacturing-requirements plan as JSON text in a drawing custom property, along with a
 * second property that maps geometric tolerance frames to dimensions, both keyed by "view/name"
 * annotation strings. Link and ResolveLinked maintain that map and copy a linked dimension's
 * features onto its frame. Group then buckets visible annotations by attached feature and kind.
 * Proposed turns each bucket into a numbered proposed requirement. Check compares the stored plan
 * with the loaded model, the views, the parent assembly and every annotation it cites, and returns
 * findings. RefreshAppMade uses those findings to decide whether an app-made plan's requirements
 * are rebuilt from Group and Proposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Manufacturing requirements plan, stored on the drawing as a custom property,
    // derived from the drawing's annotations and checked against the loaded model.
    internal static class ManufacturingRequirements
    {
        /// <summary>
        /// Holds the whole plan as one JSON object: status, model, configuration, stamps, assembly,
        /// functional basis and the requirements array.
        /// </summary>
        internal const string Property = "RAVE_MANUFACTURING_REQUIREMENTS";
        /// <summary>
        /// Holds a JSON object mapping a frame key to a dimension key, both in "view/name" form.
        /// </summary>
        internal const string FrameLinks = "RAVE_GTOL_ON_DIMENSION";

        /// <summary>
        /// Takes the raw, unresolved property text and parses it. Empty or whitespace text yields
        /// null, which every caller treats as "no plan".
        /// </summary>
        internal static Dictionary<string, object> Read(ModelDoc2 drawing)
        {
            drawing.Extension.CustomPropertyManager[""].Get6(Property, false, out string value, out string resolved, out bool wasResolved, out bool linked);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Json.ParseObject(value);
            }
            return null;
        }

        /// <summary>
        /// Never returns null. A missing property, a parse result of null or any exception all give
        /// an empty map, so Link and ResolveLinked can use the result directly.
        /// </summary>
        internal static Dictionary<string, object> Links(ModelDoc2 drawing)
        {
            try
            {
                drawing.Extension.CustomPropertyManager[""].Get6(FrameLinks, false, out string value, out string resolved, out bool wasResolved, out bool linked);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Json.ParseObject(value) ?? new Dictionary<string, object>();
                }
                return new Dictionary<string, object>();
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Read-modify-write of the whole link map. A second link for the same frame replaces the
        /// first, and the property value is replaced rather than appended.
        /// </summary>
        internal static void Link(ModelDoc2 drawing, string frame, string dimension)
        {
            Dictionary<string, object> links = Links(drawing);
            links[frame] = dimension;
            drawing.Extension.CustomPropertyManager[""].Add3(FrameLinks, (int)swCustomInfoType_e.swCustomInfoText, Json.Serialize(links), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        /// <summary>
        /// Must run before Group so that linked frames are grouped under their dimension's
        /// features. Once Features is assigned, AttachedFeatures returns it directly instead of
        /// walking geometry.
        /// </summary>
        internal static void ResolveLinked(ModelDoc2 drawing, List<Layout.Ann> anns)
        {
            Dictionary<string, object> links = Links(drawing);
            if (links.Count == 0)
            {
                return;
            }
            foreach (Layout.Ann frame in anns.Where(x => x.Kind == "gtol"))
            {
                // The lookup uses the frame's "view/name" key, the same form Link is expected to
                // store. Frames without a link are left untouched.
                if (!links.TryGetValue(frame.View + "/" + frame.Name, out object linked))
                {
                    continue;
                }
                // A link value that parsed as something other than a string is ignored.
                string key = linked as string;
                if (key == null)
                {
                    continue;
                }
                // If several annotations share the key, the first in list order is used. A
                // dangling key simply skips the frame.
                Layout.Ann dimension = anns.FirstOrDefault(x => x.View + "/" + x.Name == key);
                if (dimension == null)
                {
                    continue;
                }
                // The union is case-insensitive. Example: dimension features {Hole1} and frame
                // features {hole1, Boss2} give {Hole1, Boss2}, keeping the dimension's spelling.
                HashSet<string> features = new HashSet<string>(AttachedFeatures(dimension), StringComparer.OrdinalIgnoreCase);
                foreach (string feature in frame.Features ?? Enumerable.Empty<string>())
                {
                    features.Add(feature);
                }
                frame.Features = features;
            }
        }

        /// <summary>
        /// Hidden annotations and annotations whose kind KindOf does not map are dropped. One
        /// annotation lands in one group per attached feature. Example: V1/D1 on Boss and Hole
        /// gives (Boss, dimension)→[V1/D1] and (Hole, dimension)→[V1/D1].
        /// </summary>
        internal static Dictionary<(string, string), List<string>> Group(IEnumerable<Layout.Ann> anns)
        {
            Dictionary<(string, string), List<string>> groups = new Dictionary<(string, string), List<string>>();
            foreach (Layout.Ann ann in anns.Where(x => !x.Hidden && KindOf(x) != null))
            {
                foreach (string feature in AttachedFeatures(ann))
                {
                    (string, string) key = (feature, KindOf(ann));
                    // The tuple key compares feature names case-sensitively, even though each
                    // annotation's own feature set is case-insensitive.
                    if (!groups.TryGetValue(key, out List<string> names))
                    {
                        groups[key] = names = new List<string>();
                    }
                    string name = ann.View + "/" + ann.Name;
                    // Prevents the same annotation key from being listed twice in a group.
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// One requirement per group, all marked "proposed". The datums text is only embedded in
        /// the purpose sentence.
        /// </summary>
        internal static List<object> Proposed(Dictionary<(string, string), List<string>> groups, string datums)
        {
            // The counter is captured by the lambda and advanced as ToList enumerates, so ids run
            // R1, R2, … in the dictionary's enumeration order.
            int n = 0;
            return groups.Select(g => (object)new Dictionary<string, object>
            {
                ["id"] = "R" + (++n).ToString(),
                ["feature"] = g.Key.Item1,
                ["kind"] = g.Key.Item2,
                ["annotations"] = g.Value,
                ["approval"] = "proposed",
                ["purpose"] = g.Key.Item2 + " of " + g.Key.Item1 + " from the functional DimXpert scheme (datums " + datums + "); tolerance values are DimXpert/document defaults pending approval"
            }).ToList();
        }

        /// <summary>
        /// Returns true only when the plan was rewritten. It requires a stored plan flagged
        /// app_made, at least one missing-annotation or unprovable-association finding, and a
        /// non-empty grouping.
        /// </summary>
        internal static bool RefreshAppMade(ModelDoc2 drawing, List<Layout.Ann> anns, ISldWorks app, ModelDoc2 model, List<string[]> viewModels)
        {
            Dictionary<string, object> plan = Read(drawing);
            if (plan == null || !new Args(plan).Bool("app_made", false))
            {
                return false;
            }
            // "annotation missing" matches the "annotation missing/hidden/dangling/ambiguous"
            // finding from Check, so hidden, dangling and ambiguous annotations also trigger a
            // rebuild.
            if (!Check(drawing, anns, app, model, viewModels).Any(f => f.Contains("annotation missing") || f.Contains("cannot prove association")))
            {
                return false;
            }
            Dictionary<(string, string), List<string>> groups = Group(anns);
            if (groups.Count == 0)
            {
                return false;
            }
            string basis = new Args(plan).Str("functional_basis", "");
            // Keeps the text after the first " - ". Example: "Bore - A, B" gives "A, B", while a
            // basis without that separator is used whole; the result is capped at 200 characters.
            string datums = basis.Contains(" - ") ? basis.Substring(basis.IndexOf(" - ", StringComparison.Ordinal) + 3) : basis;
            // Replaces the entire requirements array, so earlier ids and approvals are not carried
            // over.
            plan["requirements"] = Proposed(groups, datums.Length > 200 ? datums.Substring(0, 200) : datums);
            plan["refreshed_utc"] = DateTime.UtcNow.ToString("o");
            // The rest of the plan, including status and stamps, is written back unchanged apart
            // from requirements and the refresh time.
            drawing.Extension.CustomPropertyManager[""].Add3(Property, (int)swCustomInfoType_e.swCustomInfoText, Json.Serialize(plan), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            return true;
        }

        /// <summary>
        /// Precomputed Features are returned as the same object, not a copy. Otherwise feature
        /// names are collected from attached entities and, for DimXpert annotations, from the
        /// DimXpert feature's faces.
        /// </summary>
        internal static IEnumerable<string> AttachedFeatures(Layout.Ann ann)
        {
            if (ann.Features != null)
            {
                return ann.Features;
            }
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A feature contributes its own name and a face contributes its owning feature. An
            // edge recurses into its adjacent faces.
            void Collect(object entity)
            {
                if (entity is Feature feature)
                {
                    names.Add(feature.Name);
                }
                if (entity is Face2 face && face.GetFeature() is Feature owner)
                {
                    names.Add(owner.Name);
                }
                if (entity is Edge edge)
                {
                    // An edge with no adjacent faces contributes nothing.
                    List<Face2> faces = (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList();
                    // Only for dimensions on circular edges: the cylindrical or conical faces are
                    // preferred, so a diameter credits the round feature rather than the planar
                    // face it also borders.
                    if (ann.Dim != null && ((Curve)edge.GetCurve()).IsCircle())
                    {
                        List<Face2> round = faces.Where(f => ((Surface)f.GetSurface()).IsCylinder() || ((Surface)f.GetSurface()).IsCone()).ToList();
                        // If neither adjacent face is round, both faces are kept.
                        if (round.Count > 0)
                        {
                            faces = round;
                        }
                    }
                    foreach (Face2 adjacent in faces)
                    {
                        Collect(adjacent);
                    }
                }
            }

            // Any exception ends collection silently and returns the names gathered so far,
            // possibly none.
            try
            {
                foreach (object entity in ann.A.GetAttachedEntities3() as object[] ?? new object[0])
                {
                    Collect(entity);
                }
                if (ann.A.IsDimXpert())
                {
                    if (ann.A.GetDimXpertFeature() is SolidWorks.Interop.swdimxpert.DimXpertFeature dimXpertFeature)
                    {
                        foreach (object face in dimXpertFeature.GetFaces() as object[] ?? new object[0])
                        {
                            Collect(face);
                        }
                    }
                }
            }
            catch
            {
            }
            return names;
        }

        /// <summary>
        /// Returns human-readable findings, where an empty list means nothing was found. Later
        /// checks continue after earlier findings, except when no plan exists.
        /// </summary>
        internal static List<string> Check(ModelDoc2 drawing, List<Layout.Ann> anns, ISldWorks app, ModelDoc2 sourceModel = null, List<string[]> viewModels = null)
        {
            List<string> findings = new List<string>();
            Dictionary<string, object> stored = Read(drawing);
            if (stored == null)
            {
                findings.Add("No manufacturing definition. Use drawing_set_requirements (with the parent assembly open, or without assembly for a part drawn on its own; confirmed or, on a DRAFT, proposed requirements).");
                return findings;
            }
            Args plan = new Args(stored);
            // A missing status counts as draft and a missing approval counts as approved, so only
            // explicitly proposed requirements block a release.
            if (plan.Str("status", "draft") == "release" && plan.Objects("requirements").Any(r => r.Str("approval", "approved") == "proposed"))
            {
                findings.Add("Release drawing still contains proposed (unapproved) requirements.");
            }
            DrawingDoc doc = (DrawingDoc)drawing;
            // An explicitly passed model takes precedence over the one derived from the drawing.
            ModelDoc2 model = sourceModel ?? Definition.ModelOf(doc);
            if (plan.Str("model", null) != ModelContextTool.Identity(model) || plan.Str("configuration", null) != model.ConfigurationManager.ActiveConfiguration?.Name)
            {
                findings.Add("Manufacturing definition model/configuration differs from the loaded model.");
            }
            if (plan.Str("source_stamp", null) != ModelContextTool.Stamp(model))
            {
                findings.Add("Model changed since the manufacturing definition was recorded. Revalidate affected requirements.");
            }
            // Callers may pass the per-view [identity, configuration] pairs. Otherwise they are
            // built from views that reference a document.
            viewModels = viewModels ?? Dwg.Views(doc)
                .Where(v => v.ReferencedDocument != null)
                .Select(v => new[] { ModelContextTool.Identity(v.ReferencedDocument), v.ReferencedConfiguration })
                .ToList();
            // A single view of another model or configuration is enough to add this finding.
            if (viewModels.Any(v => v[0] != plan.Str("model", null) || v[1] != plan.Str("configuration", null)))
            {
                findings.Add("Drawing contains a view of a different model/configuration; validate a separate definition for it.");
            }
            // Non-standalone plans need their assembly open, matched by identity among open
            // documents, and then its stamp is compared.
            if (!plan.Bool("standalone", false))
            {
                ModelDoc2 assembly = (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>()
                    .FirstOrDefault(d => d is AssemblyDoc && ModelContextTool.Identity(d) == plan.Str("assembly", null));
                if (assembly == null)
                {
                    findings.Add("The parent assembly must remain open for interface verification.");
                }
                else if (plan.Str("assembly_stamp", null) != ModelContextTool.Stamp(assembly))
                {
                    findings.Add("Parent assembly changed. Reinspect mates and confirm affected datum/tolerance requirements.");
                }
            }
            foreach (Args requirement in plan.Objects("requirements"))
            {
                string id = requirement.Str("id", null);
                string target = requirement.Str("feature", null);
                List<string> annotations = requirement.StrList("annotations");
                // Without annotation evidence the requirement is not examined further.
                if (annotations.Count == 0)
                {
                    findings.Add(id + ": no annotation evidence linked.");
                    continue;
                }
                // The accepted feature set is the target plus its sub-features. Any exception
                // while finding or expanding the target is reported as the target no longer
                // existing.
                HashSet<string> features = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { target };
                try
                {
                    foreach (Feature sub in Tree.SubFeatures(Tree.Find(model, target)))
                    {
                        features.Add(sub.Name);
                    }
                }
                catch
                {
                    findings.Add(id + ": target feature no longer exists.");
                    continue;
                }
                foreach (string name in annotations)
                {
                    // A requirement may cite a bare name or "view/name". A bare name shown in two
                    // views gives two matches and is reported as ambiguous.
                    List<Layout.Ann> matches = anns.Where(x => (x.Name == name || x.View + "/" + x.Name == name) && !x.Hidden && !x.Dangling).ToList();
                    if (matches.Count != 1)
                    {
                        findings.Add(id + ": annotation missing/hidden/dangling/ambiguous: " + name);
                        continue;
                    }
                    Layout.Ann ann = matches[0];
                    // Association holds if any attached feature name is in the target set.
                    bool associated = AttachedFeatures(ann).Any(features.Contains);
                    // Fallback for dimensions: the annotation is associated if its dimension's
                    // full name equals that of a display dimension owned by the target or one of
                    // its sub-features.
                    if (!associated && ann.Dim != null)
                    {
                        Feature feature = Tree.Find(model, target);
                        associated = new[] { feature }.Concat(Tree.SubFeatures(feature))
                            .SelectMany(f => Tree.DisplayDims(f))
                            .Any(dd => dd.GetDimension2(0)?.FullName == ann.Dim.FullName);
                    }
                    if (!associated)
                    {
                        findings.Add(id + ": cannot prove association of " + name + " with " + target);
                    }
                    // The kind checks run even when association failed, so one annotation can add
                    // several findings.
                    string kind = requirement.Str("kind", null);
                    if (kind == "dimension" && ann.Dim == null)
                    {
                        findings.Add(id + ": expected a dimension.");
                    }
                    if (kind == "datum" && !(ann.A.GetSpecificAnnotation() is DatumTag))
                    {
                        findings.Add(id + ": expected a datum feature symbol.");
                    }
                    if (kind == "hole_callout")
                    {
                        DisplayDimension callout = ann.A.GetSpecificAnnotation() as DisplayDimension;
                        if (callout == null || !callout.IsHoleCallout())
                        {
                            findings.Add(id + ": expected a native hole callout.");
                        }
                    }
                    if (kind == "gtol" && !(ann.A.GetSpecificAnnotation() is Gtol))
                    {
                        findings.Add(id + ": expected a geometric tolerance frame.");
                    }
                    if (requirement.Has("expected_value"))
                    {
                        // Values are compared in millimetres with a 1e-06 tolerance. A missing
                        // value counts as a mismatch.
                        if (!ann.ValueMm.HasValue || Math.Abs(ann.ValueMm.Value - requirement.ReqNum("expected_value")) > 1e-06)
                        {
                            findings.Add(id + ": annotation value differs from the approved requirement.");
                        }
                    }
                    if (kind == "gtol" && ann.A.GetSpecificAnnotation() is Gtol gtol)
                    {
                        // Frame values come from frame 1. The first element is parsed as the
                        // tolerance using invariant culture.
                        string[] values = (gtol.GetFrameValues(1) as object[] ?? new object[0]).Select(x => x?.ToString() ?? "").ToArray();
                        if (requirement.Has("tolerance_mm"))
                        {
                            if (values.Length == 0 || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double tolerance) || Math.Abs(tolerance - requirement.ReqNum("tolerance_mm")) > 1e-06)
                            {
                                findings.Add(id + ": frame tolerance differs from the requirement or cannot be read back.");
                            }
                        }
                        List<string> datums = requirement.StrList("datums");
                        // Non-blank values from the third element onward must equal the datums in
                        // order. Example: datums [A, B] match values [_, _, A, "", B] but not [_,
                        // _, B, A].
                        if (datums.Count > 0 && !datums.SequenceEqual(values.Skip(2).Where(x => !string.IsNullOrWhiteSpace(x))))
                        {
                            findings.Add(id + ": datum order differs from the requirement (modifiers require separate review).");
                        }
                    }
                }
            }
            // This finding is added after the loop, so a plan with no requirements passes only the
            // plan-level checks above.
            if (plan.Objects("requirements").Count == 0)
            {
                findings.Add("Manufacturing definition has no requirements.");
            }
            return findings;
        }

        /// <summary>
        /// Translates annotation kinds into requirement kinds, with "datumtag" becoming "datum".
        /// Any other kind yields null, which Group uses to exclude the annotation.
        /// </summary>
        internal static string KindOf(Layout.Ann x)
        {
            if (x.Kind == "gtol")
            {
                return "gtol";
            }
            if (x.Kind == "datumtag")
            {
                return "datum";
            }
            if (x.Kind == "dimension")
            {
                return "dimension";
            }
            return null;
        }
    }
}
