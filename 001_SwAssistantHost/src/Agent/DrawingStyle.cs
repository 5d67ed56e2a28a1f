using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>How a drawing should look: the general tolerance class found in its notes, and the
/// plan's reference_recipe (a reference drawing's style, one line per item).</summary>
public static class DrawingStyle
{
    private static readonly Regex GeneralClass = new(@"ISO\s*2768\s*-?\s*([fmcv])\s*([HKL])?\b", RegexOptions.IgnoreCase);

    /// <summary>The ISO 2768 class a note names, e.g. "ISO 2768-mK", or null.</summary>
    public static string? ClassIn(string notes) =>
        GeneralClass.Match(notes) is { Success: true } m
            ? "ISO 2768-" + m.Groups[1].Value.ToLowerInvariant() + m.Groups[2].Value.ToUpperInvariant() : null;

    /// <summary>The plan's reference_recipe, or "" when it has none.</summary>
    public static string Recipe(JsonElement? plan) =>
        plan is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty("reference_recipe", out var r)
        && r.ValueKind == JsonValueKind.String ? r.GetString()!.Trim() : "";

    public static string Planning(AppSettings s) =>
        "DRAWING STYLE: when the engineer wants the drawing to LOOK LIKE a reference drawing (not the same drawing - that is drawing_copies),\n" +
        "read the reference and write its recipe into `reference_recipe`, one line per item: views, locations, sizes, presentation.\n" +
        (s.GeneralTolerance is { Length: > 0 } g ? $"The general tolerance is {g} unless the engineer or the company conventions say otherwise.\n" : "");

    public static string BuilderWork(string recipe) =>
        "\n\n<reference_recipe>\n" + recipe + "\n</reference_recipe>\nThe drawing must look like the reference: go through the recipe line by line and " +
        "change the views, dimensions, notes and presentation in place until each line holds, then run drawing_check.";
}
