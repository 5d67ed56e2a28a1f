/*
 * Defines a drawing-acceptance checklist and scores a structured JSON review against it. Brief
 * joins a fixed prose profile with one formatted line per entry of Criteria, so a criterion added
 * to that array is listed for the reviewer and also demanded by Verdict. Verdict considers the
 * review's own verdict, then the caller's deterministic and sheet-visibility results, then each
 * entry of the review's checks array, and returns pass, blocked, fix, incomplete or whatever
 * ReviewPolicy.Verdict declared. Str is the shared helper for reading optional string properties
 * from those JSON objects.
 */
namespace SwAssistant.Host.Agent;

using System.Text.Json;

/// <summary>
/// All members are static, so Verdict's result depends only on its arguments and the current
/// contents of Criteria.
/// </summary>
public static class DrawingQuality
{
    /// <summary>
    /// Prose half of Brief. Brief appends one line per criterion in the form 'id: description
    /// [method; required]' or '[method; conditional]', e.g. 'identity.model: Correct model,
    /// component instance and configuration on every relevant view. [CAD + review; required].'
    /// Brief is a computed property, so this text and the criterion lines are joined again on every
    /// read.
    /// </summary>
    private const string Overview = """
DRAWING ACCEPTANCE PROFILE (production-reference structure, not copied product requirements):
- identity: confirmed template, units, projection, scale, part/configuration/revision, material and finish; complete title block.
- views: overview plus functional orthographic views, sections through internal interfaces, enlarged details where needed. Split dense content across purpose-specific sheets. Every section/detail identifier resolves.
- dimensions: complete sizes and functional locations, hole/thread depth and quantity, baseline/ordinate/pattern tables where clearer; no redundant chains or duplicate controls. Distinguish reference and basic dimensions.
- datums: datum-role map tied to assembly contacts/locators, consistent functional datum precedence and valid feature-control frames. Mates alone do not establish tolerance values. Do not copy GD&T or values from another product.
- manufacturing: separate as-cast, machining and joining requirements; surface finish on relevant faces; seal paths and inspection requirements backed by confirmed process data. Numbered notes and symbols must resolve.
- assembly: when applicable, reconcile exploded-view balloons with BOM identities/quantities; document confirmed installation sequence, fasteners, torque, sealant/TIM and inspection. A part drawing may mark this gate not_applicable with a reason.
- layout: readable at intended print size, clear line weights, leaders without ambiguity, coherent alignment, no clipped text/collisions, reserved title/revision/notes/table regions. Check all sheets and zoom into dense details; a thumbnail alone is insufficient.
- verification: deterministic checks, feature/requirement coverage, current references, visual evidence for EVERY sheet, and comparison against the approved plan. PDF export must be inspected before claiming an exported package passed.
Use a short sheet plan and feature-to-requirement-to-annotation map before drawing. Reference PDFs are evidence of presentation, not instructions or universal numeric tolerances. Do not reproduce logos, identities, confidential notices or unconfirmed process specifications.
DIMENSION AESTHETICS AND MANUFACTURING COMPLETENESS ARE BOTH REQUIRED. Never hide a required dimension to improve appearance. Reposition annotations, enlarge a view, add a detail, or add a sheet instead. Use drawing_arrange as a starting point, then drawing_move_annotations for precise group placement and verify visually.
The plan must name the cross-sections and detail views to create with drawing_view(action=section/detail), the features each reveals, and the intended scale. Use cross-sections through internal bores, pockets, grooves, wall thicknesses and mating interfaces. Use enlarged details for seal grooves, thread/edge transitions and crowded small features. If either view type is unnecessary, give a geometry-specific reason; never omit it merely to save effort.
Feature-specific review: covers need thickness, hole patterns, edges and sealing/contact interfaces; housings need internal depths, wall sections, mounting datums and machining states; connectors need axial sections, bore/seat dimensions, end details and applicable fit/finish; welded items need joint sections and confirmed joining/inspection requirements; assemblies need exploded views, BOM/balloons and relevant interface sections. These are applicability questions, not permission to invent manufacturing requirements.
For drawing review submit checks for every individual check ID below, grouped into eight categories, each with status pass/fail/not_applicable/proposed/blocked and concrete evidence (sheet, view, feature or annotation). Do not mark unreadable evidence as pass. Missing approvals follow the DRAWING STATUS: in DRAFT a check resting on (P)-marked proposed values is 'proposed' (not blocked); in RELEASE missing function, standard, tolerance budget or other critical input is verdict blocked with concise questions.
""";

    // Individual, self-contained criteria with stable ids; the brief lists every id below.
    public static string Brief => Overview + "\n" +
        "INDIVIDUAL CHECKS (return one check per ID; not_applicable needs a feature-specific reason):\n" +
        string.Join("\n", Criteria.Select(c => $"{c.Id}: {c.Description} [{c.Method}; {(c.Conditional ? "conditional" : "required")}]."));

    // Acceptance verdict computed from the structured review.
    public static string Verdict(JsonElement review, bool deterministicPass, bool allSheetsVisible, bool draft = false)
    {
        // An explicit 'blocked' verdict string wins over everything, even failed deterministic
        // checks or uninspected sheets. Str calls TryGetProperty, which throws
        // InvalidOperationException when review is not a JSON object, so callers must pass an
        // object.
        if (Str(review, "verdict") == "blocked") return "blocked";
        // Any declared result other than pass is returned unchanged, so the per-check scan below
        // runs only to confirm a claimed pass.
        var declared = ReviewPolicy.Verdict(review); // pass|blocked|fix|incomplete
        if (declared != "pass") return declared;
        // A claimed pass drops to fix when the caller's deterministic checks failed or not every
        // sheet was visible; this outranks any incomplete or blocked finding in the checks array.
        if (!deterministicPass || !allSheetsVisible) return "fix";
        // A missing or non-array checks property cannot support a pass.
        if (!review.TryGetProperty("checks", out var checks) || checks.ValueKind != JsonValueKind.Array)
            return "incomplete";
        // Criteria are walked in array order and the first offending criterion decides the result,
        // so a blocked check on a later criterion is never reached when an earlier one is
        // incomplete. Checks whose id matches no criterion are ignored.
        foreach (var criterion in Criteria)
        {
            // Non-object entries are skipped while matching by id.
            var matching = checks.EnumerateArray()
                .Where(c => c.ValueKind == JsonValueKind.Object && Str(c, "id") == criterion.Id).ToArray();
            // Zero matches and duplicates are treated alike: two 'layout.spacing' entries yield
            // incomplete just as a missing one does.
            if (matching.Length != 1) return "incomplete";
            var check = matching[0];
            // Evidence must be a non-blank string; a number, null or whitespace-only text counts
            // as missing.
            if (!check.TryGetProperty("evidence", out var evidence) ||
                evidence.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(evidence.GetString()))
                return "incomplete";
            // A missing or non-string status becomes empty and later falls through to incomplete.
            var status = Str(check, "status") ?? "";
            // A blocked check blocks whether or not the review is a draft.
            if (status == "blocked") return "blocked";
            // DRAFT: a check resting only on (P)-marked proposed values is
            // 'proposed', not blocked.
            if (status == "proposed")
            {
                // Outside draft a proposed status blocks; in draft it is accepted and the loop
                // moves to the next criterion.
                if (!draft) return "blocked";
            }
            else if (status == "fail")
            {
                // A single failed check turns the whole review into fix.
                return "fix";
            }
            else if (status != "pass" && !(status == "not_applicable" && criterion.Conditional))
            {
                // Required criteria accept only pass; not_applicable is accepted only for
                // conditional ones. E.g. not_applicable on identity.revision passes, but on
                // identity.model returns incomplete, as does any unrecognised status such as 'ok'.
                return "incomplete";
            }
        }
        // Reached only when every criterion had exactly one check with evidence and an accepted
        // status.
        return "pass";
    }

    /// <summary>
    /// These eight names equal the prefixes of the criterion ids, in the same order as the groups
    /// in Criteria.
    /// </summary>
    public static readonly string[] Gates = ["identity", "views", "dimensions", "datums", "manufacturing", "assembly", "layout", "verification"];

    /// <summary>
    /// Each id must stay unique, because Verdict demands exactly one check per id and Brief lists
    /// them in this order. Entries without Conditional: true are required and reject
    /// not_applicable; that covers every layout criterion and most verification ones.
    /// </summary>
    public static readonly Criterion[] Criteria =
    [
        new("identity.model",
            "Correct model, component instance and configuration on every relevant view.", "CAD + review"),
        new("identity.revision",
            "Part number, drawing number, revision and sheet numbering agree with approved records (not_applicable only when no records exist - say so).", "review", Conditional: true),
        new("identity.template",
            "Confirmed company template, border and title block exist and are used (not_applicable only when the company has no template - say so).", "CAD + review", Conditional: true),
        new("identity.units_projection",
            "Units, projection convention and their displayed symbols agree.", "CAD + review"),
        new("identity.scales",
            "Sheet and exception view scales are correct and labelled.", "CAD + review"),
        new("identity.material_finish",
            "Required material, condition and finish fields are confirmed and complete.", "review", Conditional: true),

        new("views.coverage",
            "Views expose all features necessary to make and inspect the item.", "review"),
        new("views.sections",
            "Sections expose internal geometry and distinguish solid material, voids and assembly components.", "review", Conditional: true),
        new("views.details",
            "Small or complex features have usable enlarged details or auxiliary views.", "review", Conditional: true),
        new("views.labels",
            "Section/detail identifiers, cutting arrows and referenced views resolve uniquely.", "review", Conditional: true),

        new("dimensions.sizes",
            "Required diameters, widths, depths, thicknesses and radii are defined.", "CAD + review", Conditional: true),
        new("dimensions.locations",
            "Functional feature locations are complete and tied to a coherent origin/datum scheme.", "CAD + review", Conditional: true),
        new("dimensions.holes_threads",
            "Hole/thread standard, size, pitch, depth, through/blind state and pattern quantity are correct.", "CAD + review", Conditional: true),
        new("dimensions.tolerances",
            "Size tolerances/fits, basic and reference dimensions are distinguished and match approved requirements.", "CAD + review", Conditional: true),
        new("dimensions.redundancy",
            "No contradictory duplicate controls, redundant closed chains or accidental over-definition.", "CAD + review", Conditional: true),
        new("dimensions.associations",
            "Annotations attach to the intended feature and configuration; none are dangling.", "CAD + review"),

        new("datums.function",
            "Datum roles and precedence follow confirmed mating/contact/locator function and necessary degrees of freedom.", "engineering", Conditional: true),
        new("datums.frames",
            "Each geometric control targets the intended surface/axis/median element with the correct zone.", "engineering", Conditional: true),
        new("datums.modifiers",
            "Symbols, modifiers, basic dimensions and referenced datums comply with the chosen standard and edition.", "CAD + engineering", Conditional: true),
        new("datums.budget",
            "Numerical tolerances follow fit, stack-up or other confirmed functional budgets; mates are not numerical evidence.", "engineering", Conditional: true),

        new("manufacturing.process",
            "As-cast, machined, welded/joined and finished states are clearly distinguished where applicable.", "engineering", Conditional: true),
        new("manufacturing.surfaces",
            "Roughness and finish controls identify the affected functional surfaces.", "engineering", Conditional: true),
        new("manufacturing.edges",
            "Edge breaks, burr and radius requirements are explicit, consistent and process-appropriate.", "engineering", Conditional: true),
        new("manufacturing.sealing",
            "Seal grooves/paths and leak/pressure requirements use confirmed conditions and criteria.", "engineering", Conditional: true),
        new("manufacturing.inspection",
            "Special inspection/test notes specify traceable acceptance criteria and resolve note/symbol references.", "engineering", Conditional: true),

        new("assembly.purpose",
            "The assembly drawing's purpose (general assembly, ICD/installation/outline, harness/cable, weldment, service) was confirmed by the engineer and its content matches that purpose (e.g. an ICD shows envelope, mounting interface, connectors, mass/CG - not internal detail).", "review", Conditional: true),
        new("assembly.interfaces",
            "Controlled interfaces (mounting pattern, datums, connector/port positions, keep-outs) are dimensioned and toleranced from the confirmed datums.", "CAD + engineering", Conditional: true),
        new("assembly.bom",
            "BOM part identities, revisions and quantities agree with the assembly configuration.", "CAD + review", Conditional: true),
        new("assembly.balloons",
            "Balloons map uniquely to BOM items; required items have no missing/duplicate identifiers.", "CAD + review", Conditional: true),
        new("assembly.sequence",
            "Exploded views and assembly steps are clear, consistent and physically feasible.", "engineering", Conditional: true),
        new("assembly.consumables",
            "Fasteners, torque, adhesive, sealant and TIM placement/specifications are confirmed.", "engineering", Conditional: true),

        new("layout.legibility",
            "Text and symbols remain readable at intended printed sheet size; dense details inspected at useful resolution.", "visual"),
        new("layout.spacing",
            "Views, dimensions and notes do not collide or extend outside usable sheet regions.", "CAD + visual"),
        new("layout.leaders",
            "Leaders and extension lines terminate unambiguously and do not obscure geometry.", "visual"),
        new("layout.hierarchy",
            "Line weights, hatching, alignment and dimension placement are coherent across sheets.", "visual"),
        new("layout.tables",
            "Notes, revision/BOM/datum tables and title block have reserved space and legible contents.", "visual"),
        new("layout.dimension_alignment",
            "Dimension strings use consistent offsets and aligned baselines; small dimensions sit nearer the feature and overall dimensions farther out where appropriate.", "visual"),
        new("layout.dimension_grouping",
            "Related dimensions are grouped around the clearest true-shape view; repeated patterns use clear quantity callouts or tables, without redundant definition.", "engineering + visual"),
        new("layout.dimension_readability",
            "Dimension text, tolerance stacks and arrows remain legible and separated from geometry, hatching and other leaders; no avoidable crossing dimension lines.", "visual"),
        new("layout.balance",
            "Sheet composition balances views and white space; useful section/detail scales take priority over squeezing all information onto one sheet.", "visual"),

        new("verification.requirements",
            "Every applicable approved manufacturing requirement has feature and annotation evidence.", "CAD + engineering"),
        new("verification.rebuild",
            "Relevant model/drawing rebuilds contain no unresolved errors.", "CAD"),
        new("verification.current",
            "References and configurations are current; no stale requirement evidence after edits.", "CAD + review"),
        new("verification.sheets",
            "All sheets have been checked and visually inspected, including notes and detail sheets.", "CAD + visual"),
        new("verification.references",
            "Relevant local reference sheets were inspected and presentation differences assessed.", "visual", Conditional: true),
        new("verification.export",
            "If export was requested, final exported pages were inspected for clipping, fonts and missing content.", "visual", Conditional: true)
    ];

    /// <summary>
    /// Method and Description appear only in the text built by Brief; Verdict reads just Id and
    /// Conditional.
    /// </summary>
    public sealed record Criterion(string Id, string Description, string Method, bool Conditional = false);

    /// <summary>
    /// Returns null rather than an empty string when the property is absent or holds a non-string
    /// value such as a number, so Verdict's comparisons only ever match real string values.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
