/*
 * Turns a JSON object describing a CAD model into a plain-text sheet. The sheet starts with a
 * heading and a summary line, then adds description, mass, geometry, features, grouped dimensions,
 * equations, properties, interfaces, components and mates in that order. After those come any
 * leftover keys as raw JSON, then notes for sections marked unavailable. Render is the only entry
 * point, and small helpers (Str, Num, Vec, Size) turn JSON nodes into text, using "?" where a
 * value is missing or has the wrong shape. The only shared state is the read-only Bookkeeping set,
 * which Render adds to the rendered keys to decide what counts as leftover.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Renders the model-sheet JSON as the "## name - kind status" sheet the agent sees: the What it is heading then
/// short labeled lines, recipe names kept verbatim (the agent prescribes by them). Fixed order, empty /
/// unavailable sections omitted, unknown sections appended raw.
/// </summary>
public static class ModelSheet
{
    /// <summary>
    /// Every section is guarded by a type check, so a missing or wrongly shaped key adds no line.
    /// The heading is the one line always written. d itself must not be null.
    /// </summary>
    public static string Render(JsonObject d, string document, string status)
    {
        var sb = new System.Text.StringBuilder();
        string kind = Str(d["type"]) ?? "model";
        // For example, document "Bracket", type "part" and status "open" give "## Bracket - part
        // open". When type is absent, kind falls back to "model".
        sb.Append("## ").Append(document).Append(" - ").Append(kind).Append(' ').Append(status).Append('\n');

        string? file = Str(d["file"]), config = Str(d["configuration"]);
        var configs = Strings(d["configurations"]);
        var top = new List<string>();
        if (file != null) top.Add("file " + file);
        // The configuration list is shown only when there is more than one. For example, "Default"
        // with configurations ["Default","Long"] gives "configuration Default (of Default, Long)".
        if (config != null) top.Add("configuration " + config + (configs.Count > 1 ? " (of " + string.Join(", ", configs) + ")" : ""));
        // Only a JSON true counts here; a string "true" or the number 1 is ignored.
        if (d["unsaved_changes"] is { } us && us.GetValueKind() == System.Text.Json.JsonValueKind.True) top.Add("unsaved changes");
        if (top.Count > 0) sb.Append(string.Join(" · ", top)).Append('\n');

        string? desc = Str(d["description"]);
        if (!string.IsNullOrEmpty(desc)) sb.Append("What it is: ").Append(desc).Append('\n');

        var massLine = new List<string>();
        string? mat = Str(d["material"]);
        if (!string.IsNullOrEmpty(mat)) massLine.Add("material " + mat);
        // A mass_properties object carrying an "unavailable" key contributes nothing here; its
        // reason is reported by the loop at the end of Render.
        if (d["mass_properties"] is JsonObject mp and { } && mp["unavailable"] is null)
        {
            if (mp["mass_kg"] is not null) massLine.Add("mass " + Num(mp["mass_kg"]) + " kg");
            if (mp["volume_cm3"] is not null) massLine.Add("volume " + Num(mp["volume_cm3"]) + " cm³");
            if (mp["surface_area_mm2"] is not null) massLine.Add("area " + Num(mp["surface_area_mm2"]) + " mm²");
            if (mp["center_of_mass_mm"] is JsonArray com) massLine.Add("centre of mass " + Vec(com) + " mm");
        }
        // Cap capitalises only the first entry, e.g. "material Steel · mass 1.2 kg" becomes
        // "Material Steel · mass 1.2 kg".
        if (massLine.Count > 0) sb.Append(Cap(string.Join(" · ", massLine))).Append('\n');

        if (d["geometry"] is JsonObject geo)
        {
            // A bodies array takes precedence over the overall size. If bodies is an empty array,
            // neither line is written.
            if (geo["bodies"] is JsonArray bodies)
                foreach (var b in bodies.OfType<JsonObject>())
                    sb.Append("Body ").Append(Str(b["name"])).Append(": ").Append(Size(b["size_mm"])).Append(" mm, box ")
                      .Append(Vec(b["bbox_min_mm"])).Append("…").Append(Vec(b["bbox_max_mm"])).Append(", ").Append(Num(b["faces"])).Append(" faces\n");
            else if (geo["bbox_size_mm"] is not null)
                sb.Append("Overall size ").Append(Size(geo["bbox_size_mm"])).Append(" mm, ").Append(Num(geo["component_count"])).Append(" components\n");
        }

        var features = Items(d["features"], "features");
        if (features is { Count: > 0 })
        {
            sb.Append("Features (tree order): ");
            sb.Append(string.Join(" → ", features.Select(f =>
            {
                var children = (f["children"] as JsonArray)?.OfType<JsonObject>().Select(c => Str(c["name"])).Where(n => n is not null).ToList() ?? [];
                var parts = new List<string> { Str(f["type"]) ?? "" };
                if (children.Count > 0) parts.Add(string.Join(", ", children));
                // Empty parts are filtered out, so a feature with no type and no named children
                // renders as "name []".
                return Str(f["name"]) + " [" + string.Join("; ", parts.Where(x => x.Length > 0)) + "]" + (Bool(f["suppressed"]) ? " (suppressed)" : "");
            })));
            sb.Append('\n');
        }

        var dims = Items(d["dimensions"], "dimensions");
        if (dims is { Count: > 0 })
        {
            sb.Append("Dimensions (full name = name@group; * driven, read-only):\n");
            // GroupBy keeps groups in the order their first dimension appears.
            foreach (var grp in dims.GroupBy(x => Group(Str(x["name"]) ?? "")))
            {
                sb.Append("  ").Append(grp.Key).Append(": ");
                sb.Append(string.Join(", ", grp.Select(x =>
                {
                    // "deg" becomes "°" with no space, "mm" or a missing unit adds nothing, and
                    // any other unit is appended after a space. For example, value 2.5 with unit
                    // "in" gives "=2.5 in".
                    string full = Str(x["name"]) ?? "", unit = Str(x["unit"]) == "deg" ? "°" : (Str(x["unit"]) is { } u and not "mm" ? " " + u : "");
                    int at = full.IndexOf('@');
                    // Only the part before "@" is shown, because the group is already printed as
                    // the line label. A name that starts with "@" is kept whole. Driven dimensions
                    // get a trailing "*".
                    return (at > 0 ? full[..at] : full) + "=" + Num(x["value"]) + unit + (Bool(x["driven"]) ? "*" : "");
                })));
                sb.Append('\n');
            }
            sb.Append("  (lengths in mm)\n");
        }

        var eq = Strings(d["equations"]);
        if (eq is { Count: > 0 }) sb.Append("Equations: ").Append(string.Join("; ", eq)).Append('\n');

        // Only the "file" sub-object of custom_properties is rendered; other sub-objects are
        // dropped and are not echoed as leftovers either.
        if (d["custom_properties"] is JsonObject cp && cp["file"] is JsonObject fp && fp.Count > 0)
            sb.Append("Properties: ").Append(string.Join("; ", fp.Select(p => p.Key + "=" + Str(p.Value)))).Append('\n');

        if (d["interfaces"] is JsonObject face) RenderInterfaces(sb, face);

        var comps = Items(d["components"], "components");
        if (comps is { Count: > 0 })
        {
            sb.Append("Components (name | file | configuration | position mm | state):\n");
            foreach (var c in comps)
            {
                var state = new List<string>();
                if (Bool(c["fixed"])) state.Add("fixed");
                if (Bool(c["suppressed"])) state.Add("suppressed");
                // Path.GetFileName strips any directory part of the component's file path.
                sb.Append("  ").Append(Str(c["name"])).Append(" | ").Append(Path.GetFileName(Str(c["file"]) ?? ""))
                  .Append(" | ").Append(Str(c["configuration"])).Append(" | ").Append(Vec(c["position_mm"])).Append(" | ")
                  .Append(state.Count > 0 ? string.Join(", ", state) : "floating").Append('\n');
            }
        }

        var mates = Items(d["mates"], "mates");
        if (mates is { Count: > 0 })
        {
            sb.Append("Mates: ");
            // "Mate" is removed from the type, so "CoincidentMate" prints as "Coincident". An
            // error string is appended after "ERROR".
            sb.Append(string.Join("; ", mates.Select(m =>
                Str(m["name"]) + " (" + (Str(m["type"]) ?? "").Replace("Mate", "") + ": " + string.Join(" + ", Strings(m["components"]))
                + ")" + (Bool(m["suppressed"]) ? " suppressed" : "") + (Str(m["error"]) is { } er ? " ERROR " + er : ""))));
            sb.Append('\n');
        }

        // everything else (sketches, revision…) verbatim so nothing is lost
        var known = new HashSet<string>(Bookkeeping)
        {
            "type", "file", "configuration", "configurations", "unsaved_changes", "description", "material",
            "mass_properties", "geometry", "features", "dimensions", "equations", "custom_properties", "interfaces", "components", "mates"
        };
        // These are the keys neither rendered above nor listed in Bookkeeping; keys with null
        // values are skipped.
        foreach (var (key, val) in d)
            if (!known.Contains(key) && val is not null)
                sb.Append(key).Append(": ").Append(val.ToJsonString()).Append('\n');

        // A section object whose "unavailable" value reads as text gets a closing note, e.g.
        // "mates: unavailable (reason)".
        foreach (var opt in new[] { "geometry", "mass_properties", "features", "dimensions", "components", "mates" })
            if (d[opt] is JsonObject jo && Str(jo["unavailable"]) is { } reason)
                sb.Append(opt).Append(": unavailable (").Append(reason).Append(")\n");

        return sb.ToString();
    }

    /// <summary>
    /// Only "holes" and "flat_faces" are read; any other keys in the interfaces object are ignored.
    /// </summary>
    private static void RenderInterfaces(System.Text.StringBuilder sb, JsonObject inf)
    {
        if (inf["holes"] is JsonArray holes && holes.Count > 0)
        {
            sb.Append("Holes (Ø mm × count, axis, depth mm, centres mm):\n");
            // Missing centres render as nothing after the colon. A true "more" flag appends "…" to
            // show the list was cut short.
            foreach (var h in holes.OfType<JsonObject>())
                sb.Append("  Ø").Append(Num(h["diameter_mm"])).Append(" ×").Append(Num(h["count"]))
                  .Append(", axis ").Append(Vec(h["axis"])).Append(", depth ").Append(Num(h["depth_mm"])).Append(": ")
                  .Append(string.Join(" ", (h["centres_mm"] as JsonArray ?? new JsonArray()).Select(Vec)))
                  .Append(Bool(h["more"]) ? " …" : "").Append('\n');
        }
        if (inf["flat_faces"] is JsonArray faces && faces.Count > 0)
        {
            sb.Append("Largest flat faces (mounting/contact candidates - normal, area mm², centre mm, size mm):\n");
            foreach (var f in faces.OfType<JsonObject>())
                sb.Append("  normal ").Append(Vec(f["normal"])).Append(", ").Append(Num(f["area_mm2"])).Append(" mm² at ")
                  .Append(Vec(f["centre_mm"])).Append(", ").Append(Size(f["size_mm"])).Append('\n');
        }
    }

    // "Boss-Extrude1@Plate_mount_rev2" → "Plate_mount_rev2"; names without "@" group under "(other)".
    private static string Group(string name)
    {
        // A leading "@" (at == 0) also falls into "(other)", matching how Render keeps such names
        // whole.
        int at = name.IndexOf('@');
        return at > 0 ? name[(at + 1)..] : "(other)";
    }

    /// <summary>
    /// Accepts either an object holding the list under the given key or a bare array. Non-object
    /// elements are dropped. Any other shape returns null, which callers' { Count: &gt; 0 } checks
    /// treat as empty.
    /// </summary>
    private static List<JsonObject>? Items(JsonNode? section, string list) =>
        section is JsonObject o && o[list] is JsonArray a ? [.. a.OfType<JsonObject>()]
        : section is JsonArray direct ? [.. direct.OfType<JsonObject>()] : null;

    // String value without surrounding quotes.
    private static string? Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : null;
    /// <summary>
    /// Only a JSON boolean true yields true; strings, numbers and missing nodes give false.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    /// <summary>
    /// Nested objects or arrays inside the list are dropped, since Str returns null for them.
    /// </summary>
    private static List<string> Strings(JsonNode? n) => n is JsonArray a ? a.Select(Str).Where(s => s is not null).Cast<string>().ToList() : [];

    /// <summary>
    /// Rounds to four decimals with trailing zeros removed, in invariant culture, so 12.50000 gives
    /// "12.5" and 0.123456 gives "0.1235". Non-numeric values fall back to their text, and missing
    /// nodes give "?".
    /// </summary>
    private static string Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d)
        ? Math.Round(d, 4).ToString("0.####", CultureInfo.InvariantCulture) : Str(n) ?? "?";

    /// <summary>
    /// For example, [1, 2, 3] gives "(1, 2, 3)", while Size gives "1×2×3". Anything other than an
    /// array gives "?".
    /// </summary>
    private static string Vec(JsonNode? n) => n is JsonArray a ? "(" + string.Join(", ", a.Select(Num)) + ")" : "?";
    private static string Size(JsonNode? n) => n is JsonArray a ? string.Join("×", a.Select(Num)) : "?";
    /// <summary>
    /// An empty string is returned unchanged rather than indexed.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Keys that are not rendered on the sheet.
    private static readonly HashSet<string> Bookkeeping = ["rave_model_digest", "generated_utc", "source_stamp", "model",
        "summary", "name", "units", "description_stamp", "image", "image_stamp"];
}
