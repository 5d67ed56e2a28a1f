/*
 * Turns an agent's tool calls and their results into short status text for people to read.
 * Describe sends a call's JSON arguments through the Specific switch for a precise phrase. When
 * there is none, it falls back to the Plain table or to a reworded tool name. Detail reduces what
 * a tool returned, either a failure message or a JSON object with solid measurements or saved and
 * exported paths, to one line. The small readers S, N, B and Count treat a missing value or one of
 * the wrong JSON kind as absent. The only shared state is the read-only Plain dictionary, so calls
 * need no order.
 */
using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Names the step an agent is taking, plainly. Each tool the models may use gets a name ("Creating
/// a sketch", "Checking the model") and, where the arguments say something more specific, a second
/// part ("Extruding 25 mm") and a third line of detail ("1 body · 100 × 60 × 25 mm · 150 000 mm³").
///
/// Two things this deliberately stops short of:
///
/// it does not name a tool ("set_dimension" appears in no label); and it does not invent detail. A
/// specific that cannot be read cleanly from the arguments stays absent rather than guessed.
/// </summary>
public static class StepNames
{
    /// <summary>A name and, where there is one, a more specific second part. Never throws.</summary>
    public static string Describe(string tool, JsonElement input)
    {
        // A null from Specific means the arguments gave nothing specific. The catch also covers
        // arguments that are not a JSON object, because JsonElement.TryGetProperty throws on other
        // kinds, for example in the create_sketch branch. Either way the plain name is returned.
        try { return Specific(tool, input) ?? Name(tool); }
        catch { return Name(tool); }
    }

    /// <summary>The live line while a step runs. Always present, so the UI never shows a raw name.</summary>
    public static string Name(string tool)
    {
        // The lookup is ordinal and case-sensitive, so "Extrude" misses the table and takes the
        // fallback below.
        if (Plain.TryGetValue(tool, out var done)) return done;
        // As a fallback, "foo_bar" becomes "Foo bar". A name that is empty or only underscores and
        // spaces trims to nothing and reads "Working".
        var t = tool.Replace('_', ' ').Trim();
        return t.Length == 0 ? "Working" : char.ToUpperInvariant(t[0]) + t[1..];
    }

    // ---- arguments -------------------------------------------------------------------------

    private static string? S(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var p)
        && p.ValueKind == JsonValueKind.String && p.GetString()!.Trim().Length > 0
            ? p.GetString()!.Trim() : null;

    /// <summary>
    /// A number written as a JSON string, such as "25", counts as absent. It is not parsed.
    /// </summary>
    private static double? N(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var p)
        && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : (double?)null;

    /// <summary>
    /// Only a literal JSON true counts. The string "true" or the number 1 reads as false.
    /// </summary>
    private static bool B(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var p)
        && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing key or a non-array value gives 0, which the callers treat the same as an empty
    /// list.
    /// </summary>
    private static int Count(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var p)
        && p.ValueKind == JsonValueKind.Array ? p.GetArrayLength() : 0;

    /// <summary>Up to three decimals, with an invariant point: a 0.1 mm difference must read as 0.1.</summary>
    public static string Mm(double v) => Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Both separators are normalised to backslashes before splitting, so "C:/parts/bracket.SLDPRT"
    /// and "C:\parts\bracket.SLDPRT" both give "bracket".
    /// </summary>
    private static string File(string path) =>
        System.IO.Path.GetFileNameWithoutExtension(path.Replace('/', '\\').Split('\\').Last());

    // ---- specifics, from the arguments -----------------------------------------------------

    private static string? Specific(string tool, JsonElement a)
    {
        // Returning null hands the label back to Describe's fallback. Tools not listed here always
        // get their plain name.
        switch (tool)
        {
            case "new_document":
                // Any type other than assembly or drawing, including a missing one, reads "New
                // part". This branch therefore never yields the table's "New document".
                return S(a, "type") switch { "assembly" => "New assembly", "drawing" => "New drawing", _ => "New part" };
            case "open_document":
                // A title is preferred over a path. Only when neither is a non-blank string does
                // this fall back to "Opening a document".
                return S(a, "title") is string t ? "Switching to " + File(t)
                    : S(a, "path") is string p ? "Opening " + File(p) : null;
            case "save_document":
                return S(a, "file_name") is string f ? "Saving as " + f : "Saving";
            case "export_document":
                // For example, "step" becomes "Exporting STEP".
                return S(a, "format") is string x ? "Exporting " + x.ToUpperInvariant() : null;

            case "create_sketch":
                var shape = SketchShape(a);
                var plane = S(a, "plane");
                // A plane name gets its first letter capitalised, so "front" becomes " on the
                // Front plane". For a face, only the key's presence is checked, whatever its
                // value.
                var on = plane is not null ? " on the " + Cap(plane) + " plane"
                       : a.TryGetProperty("face", out _) ? " on a face" : "";
                // The entities' shape wins over the sketch name, which wins over "a profile".
                return "Sketching " + (shape ?? S(a, "name") ?? "a profile") + on;
            case "extrude":
                var cut = B(a, "cut");
                // An end condition containing "through" in any case, such as "through_all", beats
                // any depth given.
                var depth = S(a, "end_condition") is string e && e.Contains("through", StringComparison.OrdinalIgnoreCase)
                    ? "through all" : N(a, "depth_mm") is double d ? Mm(d) + " mm" : "";
                var target = S(a, "sketch") ?? "the sketch";
                // With cut true, sketch "Sketch2" and depth 10, this reads "Cutting Sketch2 10
                // mm". TrimEnd drops the trailing space when there is no depth.
                return $"{(cut ? "Cutting" : "Extruding")} {target} {depth}".TrimEnd();
            case "revolve":
                return "Revolving " + (S(a, "sketch") ?? "the sketch")
                     + (N(a, "angle_deg") is double g ? " " + Mm(g) + "°" : "");
            case "fillet":
                return N(a, "radius_mm") is double r ? "Rounding edges R" + Mm(r) : "Rounding edges";
            case "chamfer":
                return N(a, "distance_mm") is double ch ? "Chamfering edges " + Mm(ch) + " mm" : "Chamfering edges";
            case "shell":
                return N(a, "thickness_mm") is double th ? "Shelling to " + Mm(th) + " mm walls" : "Shelling";
            case "add_holes":
                var n = Count(a, "centers");
                var size = N(a, "diameter_mm") is double di ? "Ø" + Mm(di) : "";
                var dm = B(a, "through_all") ? " through"
                       : N(a, "depth_mm") is double dp ? " " + Mm(dp) + " mm deep" : "";
                // Zero and one centre both read "a". Four centres at diameter 6.6 and depth 10
                // read "Adding 4 × Ø6.6 10 mm deep holes". Without a diameter, "Adding a  through
                // hole" has its double space collapsed to "Adding a through hole".
                return $"Adding {(n > 1 ? n + " × " : "a ")}{size}{dm} hole{(n > 1 ? "s" : "")}".Replace("  ", " ");

            case "set_dimension":
                // A single named change takes priority over a batch in "changes".
                if (S(a, "name") is string name && N(a, "value") is double v)
                    return "Setting " + name + " to " + Mm(v);
                int ch2 = Count(a, "changes");
                // A batch of exactly one change returns null, so the label stays "Changing a
                // dimension".
                return ch2 > 1 ? $"Changing {ch2} dimensions" : null;
            case "set_parameter":
                if (S(a, "name") is string pn && a.TryGetProperty("value", out var pv))
                    return $"Setting {pn} to {pv}";
                return null;
            case "insert_component":
                return S(a, "path") is string c ? "Inserting " + File(c) : null;
            case "add_mate":
                // Underscores become spaces, so a hypothetical "lock_rotation" would read "Adding
                // a lock rotation mate".
                return S(a, "type") is string m ? "Adding a " + m.Replace('_', ' ') + " mate" : null;
            case "set_material":
                return S(a, "material") is string mat ? "Assigning " + mat : null;

            case "execute_operations":
                int k = Count(a, "operations");
                // One operation reads "Building 1 step". An empty or missing list returns null,
                // giving the plain "Building".
                return k > 0 ? $"Building {k} step{(k == 1 ? "" : "s")}" : null;
            case "run_csharp_script":
                return S(a, "purpose") is string pu ? "Script: " + pu : null;
            case "ui_action":
                // This branch never returns null. The purpose beats the command, which beats the
                // action.
                return "On screen: " + (S(a, "purpose") ?? S(a, "command") ?? S(a, "action") ?? "a step");
            case "verify_spec":
                return S(a, "document") is string doc ? "Measuring " + File(doc) + " against the expected values" : null;
            case "drawing_build":
                return S(a, "model_path") is string mp ? "Building the drawing of " + File(mp) : null;
            case "read_project_file":
                // Unlike File, this keeps the extension and does not normalise forward slashes.
                return S(a, "path") is string rp ? "Reading " + System.IO.Path.GetFileName(rp) : null;
            case "ask_scout":
                return S(a, "question") is string q ? "Looking up: " + Short(q, 70) : null;
            default:
                return null;
        }
    }

    // ---- what a tool returned --------------------------------------------------------------

    /// <summary>
    /// The second line of a finished step: what SOLIDWORKS reported about the part.
    /// </summary>
    public static string? Detail(string body, bool error)
    {
        // An empty or blank body gives no detail line at all.
        if (string.IsNullOrWhiteSpace(body)) return null;

        if (error)
        {
            // The failure reason, without the repair instructions. The model reads those; a person
            // looking at the panel should not.
            var first = body.Split("\nNEXT", 2)[0].Split("NEXT (call", 2)[0].Trim();
            // Newlines are flattened so the reason fits on the panel's one line.
            return Short(first.Replace('\n', ' '), 180);
        }

        try
        {
            // A body that is not JSON throws JsonException, which is caught below and gives null.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // The order is a warning, then solid figures, then a saved path, then an exported
            // path. Only the first one present is shown.
            if (S(root, "solid_warning") is string warn) return Short(warn, 180);

            // When a solid object exists, its result is returned even if null. The saved and
            // exported keys are not reached.
            if (root.TryGetProperty("solid", out var solid) && solid.ValueKind == JsonValueKind.Object)
                return Solid(solid);

            if (S(root, "saved") is string saved) return "Saved as " + System.IO.Path.GetFileName(saved);
            if (S(root, "exported") is string exp) return "Exported " + System.IO.Path.GetFileName(exp);
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>"1 body · 100 × 60 × 25 mm · 150 000 mm³", with whatever subset exists.</summary>
    public static string? Solid(JsonElement solid)
    {
        var parts = new List<string>();
        // Two bodies read "2 bodies". The "0" format prints a count without decimals.
        if (N(solid, "bodies") is double bodies) parts.Add(bodies == 1 ? "1 body" : $"{bodies:0} bodies");

        // Non-number entries are skipped, so [100, 60, 25] reads "100 × 60 × 25 mm".
        if (solid.TryGetProperty("size_mm", out var size) && size.ValueKind == JsonValueKind.Array)
            parts.Add(string.Join(" × ", size.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.Number).Select(x => Mm(x.GetDouble()))) + " mm");

        // Zero or negative volumes are left out. For 150000, the format gives "150,000", and
        // replacing the commas gives "150 000 mm³".
        if (N(solid, "volume_mm3") is double vol && vol > 0)
            parts.Add(Math.Round(vol).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
                        .Replace(",", " ") + " mm³");

        // Available parts are joined with " · ". With none, the result is null rather than an
        // empty line.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Only the first character changes. The rest of the string keeps its case.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The result never exceeds n characters. With n = 70, a 100-character question keeps 69
    /// characters, trimmed of trailing spaces, plus "…".
    /// </summary>
    private static string Short(string s, int n) => s.Length <= n ? s : s[..(n - 1)].TrimEnd() + "…";

    /// <summary>
    /// These are the ordinal-keyed live lines used by Name. Tools with a branch in Specific appear
    /// here too, as the fallback when their arguments say nothing specific.
    /// </summary>
    private static readonly Dictionary<string, string> Plain = new(StringComparer.Ordinal)
    {
        ["get_status"] = "Checking SOLIDWORKS", ["get_active_doc"] = "Reading the document",
        ["get_feature_tree"] = "Reading the feature tree", ["get_dimensions"] = "Reading the dimensions",
        ["get_selection"] = "Reading your selection", ["get_model_context"] = "Reading the model",
        ["model_snapshot"] = "Reading the open documents", ["get_geometry_summary"] = "Reading the geometry",
        ["find_entities"] = "Finding faces and edges", ["get_mass_properties"] = "Measuring mass and volume",
        ["measure"] = "Measuring", ["check_interference"] = "Checking for interference",
        ["list_components"] = "Listing the components", ["get_mates"] = "Reading the mates",
        ["get_bom"] = "Reading the bill of materials", ["capture_views"] = "Looking at the model",
        ["view_model"] = "Looking at the model", ["verify_spec"] = "Measuring against the expected values",
        ["measured_checks"] = "Measuring the result", ["define_sketches"] = "Fully defining the sketches",
        ["rebuild"] = "Rebuilding", ["undo"] = "Undoing the last step", ["get_parameters"] = "Reading the parameters",
        ["get_drawing_info"] = "Reading the drawing", ["drawing_check"] = "Checking the drawing",
        ["drawing_read"] = "Reading the drawing", ["drawing_compare"] = "Comparing the drawings",
        ["drawing_build"] = "Building the drawing", ["create_drawing"] = "Creating the drawing",
        ["drawing_duplicate"] = "Copying the reference drawing",
        ["ask_scout"] = "Looking something up in the model", ["reference_lookup"] = "Looking up reference data",
        ["search_knowledge"] = "Searching the knowledge base", ["read_knowledge"] = "Reading the knowledge base",
        ["read_engineering_note"] = "Reading the engineering notes",
        ["search_engineering_notes"] = "Searching the engineering notes",
        ["list_project_files"] = "Listing the project files", ["read_project_file"] = "Reading a project file",
        ["read_prd"] = "Reading the requirements", ["write_prd"] = "Writing the requirements",
        ["update_prd_section"] = "Updating the requirements", ["read_calculations"] = "Reading the calculations",
        ["write_calculation_sheet"] = "Writing the calculation sheet",
        ["link_project_folder"] = "Linking the project folder", ["load_tools"] = "Preparing more tools",
        ["ui_screenshot"] = "Looking at the SOLIDWORKS window", ["ask_here"] = "Asking you in SOLIDWORKS",
        ["export_document"] = "Exporting", ["close_document"] = "Closing a document",
        ["rename_feature"] = "Renaming a feature", ["set_material"] = "Assigning the material",
        ["set_appearance"] = "Colouring", ["add_mate"] = "Adding a mate", ["shell"] = "Shelling",
        ["mirror"] = "Mirroring", ["linear_pattern"] = "Patterning", ["circular_pattern"] = "Patterning in a circle",
        ["delete_feature"] = "Deleting a feature", ["suppress_feature"] = "Suppressing a feature",
        ["set_equation"] = "Setting an equation", ["set_custom_property"] = "Setting a property",
        ["task_progress"] = "Updating the task progress",
        ["new_document"] = "New document", ["open_document"] = "Opening a document",
        ["save_document"] = "Saving", ["create_sketch"] = "Sketching", ["extrude"] = "Extruding",
        ["revolve"] = "Revolving", ["fillet"] = "Rounding edges", ["chamfer"] = "Chamfering edges",
        ["add_holes"] = "Adding holes", ["set_dimension"] = "Changing a dimension",
        ["set_parameter"] = "Changing a value", ["insert_component"] = "Inserting a component",
        ["execute_operations"] = "Building", ["run_csharp_script"] = "Running a script",
        ["ui_action"] = "On screen",
        ["save_automation"] = "Saving it to your automations",
        ["configurations"] = "Setting up configurations",
        ["display_states"] = "Setting display states",
        ["component_pattern"] = "Patterning components",
        ["assembly_feature"] = "Cutting through the assembly",
        ["fasteners"] = "Adding fasteners",
        ["cosmetic_thread"] = "Adding a cosmetic thread",
        ["in_context"] = "Designing the part in the assembly",
        ["bodies"] = "Editing bodies",
        ["sketch_style"] = "Styling the sketch",
        ["pcb_inspect"] = "Reading the board files",
        ["pcb_build"] = "Building the PCB and PCBA",
        ["compare_parts"] = "Comparing the two parts",
        ["read_profile"] = "Reading exact outlines",
        ["read_recipe"] = "Reading how the part was built",
        ["height_map_inspect"] = "Reading the board and the mechanics",
        ["height_map_build"] = "Making the height map",
        ["drawing_layers"] = "Arranging drawing layers",
        ["sw_command"] = "Doing it with the cursor",
        ["design_rules"] = "Setting the design rules",
        ["check_design_rules"] = "Checking the design rules",
        ["find_company_files"] = "Searching the company folders",
        ["read_company_file"] = "Reading a company file",
    };

    /// <summary>What a named sketch entity is drawn as, for a sentence about the whole sketch.</summary>
    internal static string? EntityShape(JsonElement e)
    {
        // A rectangle needs both width and height, or it gives null. A circle prefers its
        // diameter. Otherwise a radius is doubled, so radius 5 reads "a Ø10 circle".
        return S(e, "type") switch
        {
            "center_rectangle" or "corner_rectangle" or "rectangle" =>
                N(e, "width") is double w && N(e, "height") is double h
                    ? $"a {Mm(w)} × {Mm(h)} rectangle" : null,
            "circle" => N(e, "diameter") is double dia ? "a Ø" + Mm(dia) + " circle"
                      : N(e, "radius") is double r ? "a Ø" + Mm(2 * r) + " circle" : null,
            "slot" => "a slot",
            "polygon" => "a polygon",
            _ => null,
        };
    }

    /// <summary>
    /// What a sketch is made of. A single entity is described by its shape; entities all of one
    /// kind are counted by that kind; entities of more than one kind are only counted.
    /// </summary>
    private static string? SketchShape(JsonElement a)
    {
        // Missing, non-array or empty entities give null, so the caller falls back to the sketch
        // name.
        if (!a.TryGetProperty("entities", out var ents) || ents.ValueKind != JsonValueKind.Array
            || ents.GetArrayLength() == 0) return null;

        var list = ents.EnumerateArray().ToList();
        // A single entity of an unknown type gives null here too. Unlike the multi-entity case
        // below, it does not become "a profile of 1 elements".
        if (list.Count == 1) return EntityShape(list[0]);

        // Entities that all lack a type give one null kind. That kind fails the string test below
        // and falls to the generic count.
        var kinds = list.Select(e => S(e, "type")).Distinct().ToList();
        // For example, three circles read "3 circles", and two center_rectangle entities read "2
        // center rectangles". Mixed types read "a profile of 5 elements".
        return kinds.Count == 1 && kinds[0] is string k
            ? $"{list.Count} {k.Replace('_', ' ')}s"
            : $"a profile of {list.Count} elements";
    }
}
