using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SwAssistant.Host.Bridge;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Tool progressive disclosure. Sending every catalogue entry to the model on every call is the
/// single biggest input cost the host has, yet a task ("make a bracket") needs at most a dozen of
/// the ninety-odd tools. The catalogue is partitioned into packs; the request, the plan and the
/// active document pick the packs to send, and a loader tool lets the model ask for another pack.
/// A pack is always sent in full.
/// </summary>
public static class ToolPacks
{
    public const string LoadTool = "load_tools";
    public static bool Enabled = true;

    /// <summary>
    /// Each row is a pack: its name, the summary the loader shows, its tools and the words that
    /// select it. A tool may sit in one pack only, because building the map below throws on a
    /// duplicate key and fails the whole class on first use.
    /// </summary>
    static readonly (string Pack, string Summary, string[] Tools, string Pattern)[] All =
    [
        ("part", "sketches and the standard features of a part",
            ["create_sketch", "define_sketches", "extrude", "revolve", "fillet", "chamfer", "shell",
             "add_holes", "hole_wizard", "linear_pattern", "circular_pattern", "mirror", "create_plane",
             "configurations", "cosmetic_thread", "sketch_style"],
            @"\b(part|sketch|extrud\w*|revolv\w*|fillet\w*|chamfer\w*|shell|holes?|pattern|mirror|plate|bracket|housing|enclosure|lid|box|boss|cut|pocket|slot|configurations?|variants?|sizes|design table|family table|derived|cosmetic thread|threaded|tapped|sketch colou?r|line style|construction line)\b"),
        ("advanced", "3D sketches, sweep, loft, rib, draft, helix, reference geometry, combining bodies, sheet metal, weldments",
            ["create_3d_sketch", "sketch_from_geometry", "sweep", "loft", "rib", "draft", "reference_geometry",
             "helix", "combine_bodies", "sheet_metal", "weldment_members", "bodies"],
            @"\b(sweep|swept|loft\w*|ribs?|draft angle|helix|helical|spring|thread\w*|coil|3d sketch|pipe|tube|tubing|hose|cable|wire|sheet[ -]?metal|flange|bend|weldment|frame member|profile|combine|multi-?body|coordinate system|reference (axis|point)|split body|move face|delete face|direct edit\w*|imported|step file|knit|thicken|surfaces?)\b"),
        ("assembly", "components, mates, interference, the bill of materials, exploded views, motion studies and their videos",
            ["list_components", "get_mates", "insert_component", "add_mate", "fix_component", "move_component",
             "get_bom", "check_interference", "assembly_explode", "motion_study", "get_part_interfaces",
             "component_pattern", "assembly_feature", "fasteners", "in_context", "display_states"],
            @"\b(assembl\w*|mates?|mated|components?|insert_component|bom|bill of materials|interferen\w*|explod\w*|sub-?assembly|lid|hinge|mechanism|fit together|motion|animat\w*|videos?|movie|mp4|scrambl\w*|rubik\w*|pattern(ed)? components?|component pattern|mirror components?|bolt circle|gears?|rack|pinion|cam|hinge|slot mate|width mate|limit mate|screw mate|explode lines?|radial explode|match[- ]drill\w*|assembly (cut|feature)|screws?|bolts?|fasteners?|nuts?|washers?|socket head|cap screw|countersunk|button head|in[- ]context|top[- ]down|edit part|external references?|virtual part|display states?|transparent)\b"),
        ("drawing", "drawings: views, dimensions, GD&T, notes, title block, checks, revisions, company conventions, PDM",
            ["create_drawing", "get_drawing_info", "drawing_read", "drawing_duplicate", "drawing_compare",
             "drawing_dimension_chain", "drawing_dimension_scheme", "drawing_edit_dimensions", "drawing_build",
             "drawing_baseline", "drawing_setup", "drawing_view", "drawing_arrange", "drawing_check",
             "drawing_review_packet", "drawing_list_annotations", "drawing_delete_annotations",
             "drawing_edit_table", "drawing_move_annotations", "drawing_add_dimension", "drawing_add_datum",
             "drawing_add_gtol", "drawing_add_note", "drawing_add_hole_callout", "drawing_add_centerlines",
             "drawing_feature_checklist", "drawing_set_requirements", "drawing_import_pmi",
             "drawing_apply_dimxpert", "drawing_mark_draft", "drawing_ink", "drawing_space_views",
             "drawing_placement_view", "drawing_place_annotations", "drawing_assembly",
             "drawing_revise", "find_drawing_templates", "get_dimxpert", "dimxpert_auto_dimension",
             "dimxpert_functional_scheme",
             "get_company_conventions", "save_company_conventions", "revision_cascade", "pdm_file", "drawing_layers"],
            @"\b(drawings?|drafting|sheet format|title block|gd&t|gdt|dimxpert|balloons?|section view|detail view|check[ -]?(in|out)|pdm|vault|layers?)\b"),
        ("pcb", "ECAD boards: an IDF .emn/.emp pair into the PCB part and PCBA assembly (CircuitWorks)",
            ["pcb_build"],
            @"(\.emn|\.emp|\.idf|\.bdf|\b(pcba?s?|idf|ecad|circuitworks|circuit board|printed circuit|board outline|electronics? (board|assembly)|altium|xpedition|kicad|orcad|allegro)\b)"),
        ("heightmap", "the height map for the PCB layout engineer: allowed component heights from the mechanics, as IDF keep-outs for Xpedition",
            ["height_map_inspect", "height_map_build"],
            @"\b(height[ -]?maps?|keep-?outs?|keepouts?|restriction map|max(imum)? (allowed )?(component |part )?heights?|allowed heights?|component heights?|clearance map|placement (keep-?outs?|obstructs?)|layout engineer|xpedition|thermal pads?|tims?)\b"),
        ("simulation", "a static stress study of a part",
            ["run_static_study"],
            @"\b(simulat\w*|fea|stress|static study|deflection|factor of safety|von mises|load case)\b"),
        ("cursor", "MightyCad's own mouse and keyboard in SOLIDWORKS, for what no tool can do",
            ["ui_screenshot", "ui_action"],
            @"\b(cursor|mouse|keyboard|on screen|motion study|video|animation|dialog|property ?manager|UI:)"),
    ];

    /// <summary>
    /// Tool name to pack, compared case-insensitively; a tool listed in no row has no entry.
    /// </summary>
    static readonly Dictionary<string, string> PackByTool = All
        .SelectMany(p => p.Tools.Select(t => (Tool: t, p.Pack)))
        .ToDictionary(x => x.Tool, x => x.Pack, StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<string> Names => All.Select(p => p.Pack);
    /// <summary>
    /// Null means the tool belongs to no pack, and Select always sends such tools.
    /// </summary>
    public static string? PackOf(string tool) => PackByTool.TryGetValue(tool, out var p) ? p : null;

    /// <summary>
    /// The packs a request implies: those the plan names, those whose tools or words appear in the
    /// request or the plan text, and those the active document calls for.
    /// </summary>
    public static HashSet<string> For(string request, JsonElement? plan, string? active)
    {
        // Packs the plan says it will use: an operation names a tool, a drawing task implies drawing.
        // Walked as JSON, not as a DTO, because it is the model's output and may differ a little
        // from the shape it was asked for.
        var packs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null request scans as empty. The plan's own text is appended below so its words can
        // select packs too.
        var text = request ?? "";
        if (plan is { ValueKind: JsonValueKind.Object } p)
        {
            if (p.TryGetProperty("plan", out var t) && t.ValueKind == JsonValueKind.String) text += "\n" + t.GetString();
            // An operation that names a tool outside every pack, or has no string tool, adds
            // nothing.
            if (p.TryGetProperty("operations", out var ops) && ops.ValueKind == JsonValueKind.Array)
                foreach (var op in ops.EnumerateArray())
                    if (op.ValueKind == JsonValueKind.Object && op.TryGetProperty("tool", out var tn) && tn.ValueKind == JsonValueKind.String && PackOf(tn.GetString()!) is { } pk) packs.Add(pk);
            if (p.TryGetProperty("task_kind", out var tk) && tk.ValueKind == JsonValueKind.String && tk.GetString() == "drawing") packs.Add("drawing");
            // An empty drawing_spec object does not count, while drawing_copies counts even when
            // empty.
            if (p.TryGetProperty("drawing_spec", out var ds) && ds.ValueKind == JsonValueKind.Object && ds.EnumerateObject().Any()) packs.Add("drawing");
            if (p.TryGetProperty("drawing_copies", out var dc) && dc.ValueKind == JsonValueKind.Object) packs.Add("drawing");
        }
        foreach (var (pack, _, tools, pattern) in All)
        {
            // A pack the plan already chose needs no text match.
            if (packs.Contains(pack)) continue;
            // Tool names match case-sensitively and only as whole words. Underscores are word
            // characters, so drawing_view does not match inside drawing_views. The word patterns
            // ignore case, so "Make a Bracket" selects part through bracket.
            if (tools.Any(t => Regex.IsMatch(text, @"\b" + Regex.Escape(t) + @"\b")) || Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase))
                packs.Add(pack);
        }
        // A document already open is the other signal: editing one means its own pack, and an
        // assembly also brings the part tools.
        switch (active)
        {
            // Compared exactly; any other value, including null, adds nothing.
            case "assembly": packs.Add("assembly"); packs.Add("part"); break;
            case "drawing": packs.Add("drawing"); break;
            case "part": packs.Add("part"); break;
        }
        // Assembly and advanced work always bring the part tools. A request that matches nothing
        // falls back to part, so the returned set is never empty.
        if (packs.Contains("assembly") || packs.Contains("advanced") || packs.Count == 0) packs.Add("part");
        return packs;
    }

    /// <summary>The tools advertised this request: those in no pack and those in the selected packs.</summary>
    public static List<ToolDef> Select(IEnumerable<ToolDef> all, ISet<string> packs)
        => all.Where(d => PackOf(d.Name) is not { } p || packs.Contains(p)).ToList();

    /// <summary>The tool that loads further packs, described with the packs not yet loaded; null once
    /// none is left, so a run that has them all pays nothing for it.</summary>
    public static ToolDef? Loader(IEnumerable<ToolDef> all, ISet<string> loaded)
    {
        // Only tools actually registered count. A pack with none of its tools present is never
        // offered, and each listing shows only the tools that are present.
        var have = all.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rest = All.Where(p => !loaded.Contains(p.Pack) && p.Tools.Any(have.Contains)).ToList();
        if (rest.Count == 0) return null;
        const string text = "Your tool list holds the tools for this task. Further tools come in packs - load a pack when the work needs one of its tools (they are in your tool list from your next step on). Not loaded now:\n";
        var intro = text + string.Join("\n", rest.Select(p => $"- {p.Pack}: {p.Summary} ({string.Join(", ", p.Tools.Where(have.Contains))})"));
        // The enum lists only the packs still unloaded, so the schema lets the model name no
        // loaded or unknown pack.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["packs"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "The packs to load.",
                    ["items"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(rest.Select(p => (JsonNode)p.Pack).ToArray()) },
                },
            },
            ["required"] = new JsonArray("packs"),
        };
        return new ToolDef(LoadTool, intro, JsonSerializer.SerializeToElement(schema), "read");
    }

    /// <summary>The size of the tool definitions as sent: name, description and schema.</summary>
    public static int Size(IEnumerable<ToolDef> defs)
        => defs.Sum(d => d.Name.Length + d.Description.Length + d.InputSchema.GetRawText().Length);
}
