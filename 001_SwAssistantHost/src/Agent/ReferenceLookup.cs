using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Activity labelling for the knowledge-lookup tools. What the user should see is that the agent
/// is consulting reference data, not what's in it.
/// </summary>
public static class ReferenceLookup
{
    /// <summary>The name shown for the lookup activity.</summary>
    public const string ShownName = "reference_lookup";

    /// <summary>The label when the agent gave no usable reason.</summary>
    public const string Plain = "Looking up reference data";

    /// <summary>
    /// Ordinal matching means tool names must match exactly, including case, to be treated as
    /// quiet.
    /// </summary>
    private static readonly HashSet<string> Tools = new(StringComparer.Ordinal)
    {
        "search_knowledge", "read_knowledge", "knowledge_status", "read_drawing_reference",
    };

    /// <summary>True for the knowledge-lookup tools.</summary>
    public static bool IsQuiet(string tool) => Tools.Contains(tool);

    /// <summary>
    /// What the user sees: the agent's reason for looking up (the tool's "purpose" argument), or
    /// Plain when there isn't one. A reason that names sources is replaced by Plain.
    /// </summary>
    public static string Label(JsonElement input)
    {
        // A non-object input, a missing "purpose" or a non-string "purpose" all become null, which
        // falls through to Plain.
        var purpose = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("purpose", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
        // A source's own shape doesn't belong in sentence text either — a file name in a
        // one-liner reads as a finding when it's something being looked up. One gate
        // (NamesSource): if the reason names sources, it's Plain.
        purpose = Regex.Replace(purpose ?? "", @"\s+", " ").Trim().TrimEnd('.');
        // This runs after whitespace is collapsed and a trailing period is dropped, so " ok. "
        // becomes "ok" and shows Plain. The source check sees the whole reason before truncation,
        // so a file name past character 90 still forces Plain.
        if (purpose.Length < 3 || NamesSource.IsMatch(purpose)) return Plain;
        // A 120-character reason shows its first 90 characters, minus trailing spaces, plus "…".
        if (purpose.Length > 90) purpose = purpose[..90].TrimEnd() + "…";
        return $"Reference data for: {purpose}";
    }

    /// <summary>File names, refs, pages, chunks and long hex ids.</summary>
    private static readonly Regex NamesSource = new(
        @"\.(pdf|pptx?|docx?|xlsx?|md)\b|\bpage\s*:?\s*\d+|\bp\.\s*\d+|\bchunk\b|[0-9a-f]{12,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
