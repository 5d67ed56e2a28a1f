using System.Text;
using System.Text.Json;

namespace SwAssistant.Host.Engineering;

// Decides when a design rule check is owed after the model's changes, and turns a check's results into notes for the
// model and the chat.
public static class DesignRuleWatch
{
    // MinGap is the gap between checks. Turns that continue the same change inside it are not checked again.
    public const int Seconds = 8;
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(30);

    // A check is owed after a change that was not declined: design_rules or any progress step other than
    // check_design_rules. A declined modification changed nothing, so it owes no check.
    public static bool AfterChange(IEnumerable<(string Tool, bool Declined)> calls, Func<string, bool> isProgress)
        => calls.Any(c => !c.Declined && (c.Tool == "design_rules" || (isProgress(c.Tool) && c.Tool != "check_design_rules")));

    /// <summary>
    /// A check is due when none has run yet or at least MinGap has passed since the last one. After
    /// a check at 10:00:00, 10:00:29 is not due and 10:00:30 is.
    /// </summary>
    public static bool Due(DateTime now, DateTime? last) => !last.HasValue || now - last.Value >= MinGap;

    public sealed record Failure(string Id, string Rule, string Message);

    // What a check found: the failing rules, and every rule with its own status.
    public sealed record Check(
        string? Document,
        int Rules,
        List<Failure> Failures,
        List<(string Id, string Rule, string Status, string Message)> All);

    // Reads a check's JSON; null when it is not one.
    public static Check? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // JSON that is not an object with rule_count is not a check.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("rule_count", out var count)) return null;
            // Missing or non-string fields read as empty, so a sparse result still parses.
            string S(JsonElement h, string r) => h.TryGetProperty(r, out var x) && x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "") : "";

            var all = new List<(string, string, string, string)>();
            var failures = new List<Failure>();
            if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                foreach (var r in results.EnumerateArray())
                {
                    var (id, rule, status, msg) = (S(r, "id"), S(r, "rule"), S(r, "status"), S(r, "message"));
                    all.Add((id, rule, status, msg));
                    // A failure without a message is shown by its rule text instead.
                    if (status == "fail") failures.Add(new Failure(id, rule, msg.Length > 0 ? msg : rule));
                }

            var doc0 = S(root, "document");
            // A non-integer rule_count throws here and the catch turns it into null. An empty
            // document name becomes null.
            return new Check(doc0.Length > 0 ? doc0 : null, count.GetInt32(), failures, all);
        }
        catch { return null; } // malformed input yields no check
    }

    // Names only the failures that were not there before; null when there are none.
    public static string? Note(IReadOnlySet<string> before, IReadOnlyList<Failure> now, bool firstCheck)
    {
        // Matching is by Id only, so a known failure whose message changed is not reported again.
        var fresh = now.Where(f => !before.Contains(f.Id)).ToList();
        if (fresh.Count == 0) return null;

        var lead = firstCheck ? "Design rule not met after your last change" : "Design rule broken by your last change";
        if (fresh.Count == 1) return lead + ": " + Trim(fresh[0].Message) + ". Fix it or tell the engineer why not.";
        return $"{lead}s:\n" + string.Join("\n", fresh.Select(f => "- " + Trim(f.Message))) + "\nFix them or tell the engineer why not.";
    }

    // The design rules of the file for the model's briefing; empty when the file has none.
    public static string Brief(Check c)
    {
        // With no rules counted the brief is empty, even if results were listed.
        if (c.Rules == 0) return "";

        // Every rule with its current status, not only the failures, so the model knows which rules are watched.
        var sb = new StringBuilder("\nDESIGN RULES of " + (c.Document ?? "the model")
            + " - standing requirements stored in the file. Every change must keep them; change a rule (design_rules) only"
            + " when the engineer asks. State now:\n");
        // Manual rules are left to the model's judgement. Unknown statuses appear verbatim,
        // followed by their message.
        foreach (var (id, rule, status, msg) in c.All)
            sb.Append($"- {id} {rule}: {(status == "fail" ? "FAIL - " + Trim(msg) : status == "manual" ? "judge it yourself" : status == "pass" ? "pass" + (msg.Length > 0 ? " (" + Trim(msg) + ")" : "") : status + (msg.Length > 0 ? " - " + Trim(msg) : ""))}\n");
        return sb.ToString();
    }

    // The failing rules as a markdown list; empty when none fail.
    public static string OpenItems(Check? c) => c == null || c.Failures.Count == 0 ? ""
        : "\n\n**Design rules not met:**\n" + string.Join("\n", c.Failures.Select(f => "- " + Trim(f.Message)));

    /// <summary>
    /// The 400-character cap keeps one long rule message from flooding a note or the brief.
    /// </summary>
    private static string Trim(string s) => s.Length <= 400 ? s : s[..400] + "…";
}
