using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Pure functions that decide whether a drawing check passed and what a review verdict means.
/// </summary>
public static class ReviewPolicy
{
    /// <summary>
    /// A drawing check passes only when it came back clean with zero errors.
    /// </summary>
    public static bool DrawingCheckPasses(JsonElement check) =>
        check.ValueKind == JsonValueKind.Object
        && check.TryGetProperty("clean", out var cl) && cl.ValueKind == JsonValueKind.True
        && check.TryGetProperty("errors", out var err) && err.TryGetInt32(out var n) && n == 0;

    /// <summary>
    /// Maps the verifier's JSON into a verdict — "pass" / "fix" / "incomplete". Shape problems
    /// (missing/invalid fields, non-array issues, whitespace-only summaries) are "incomplete", as
    /// are unknown verdict strings. Any issues make it "fix"; a "fix" with no issues is
    /// "incomplete".
    /// </summary>
    public static string Verdict(JsonElement review)
    {
        if (review.ValueKind != JsonValueKind.Object
            || !review.TryGetProperty("verdict", out var v) || v.ValueKind != JsonValueKind.String)
            return "incomplete";
        var verdict = v.GetString();
        // The match is case-sensitive, so "Pass" or "FIX" counts as an unknown verdict.
        if (verdict is not ("pass" or "fix")) return "incomplete";
        // A summary made only of spaces is treated as missing.
        if (!review.TryGetProperty("summary", out var s) || s.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(s.GetString()))
            return "incomplete";
        if (!review.TryGetProperty("issues", out var issues) || issues.ValueKind != JsonValueKind.Array)
            return "incomplete";
        // A non-empty issues array overrides a "pass" verdict. It is reached only after the
        // summary and issues shape checks, so a malformed review with issues stays "incomplete".
        if (issues.GetArrayLength() > 0) return "fix";
        // A "fix" with an empty issues list contradicts itself.
        return verdict == "fix" ? "incomplete" : "pass";
    }
}
