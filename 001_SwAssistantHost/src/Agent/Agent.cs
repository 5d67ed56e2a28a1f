using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

// A provider failure that is worth waiting out or reporting, with the provider and the kind of limit it hit.
public sealed class ProviderLimitException : InvalidOperationException
{
    public const string ConnectionFailure = "connection failure";

    public ProviderLimitException(string provider, string kind, string message) : base(message)
    {
        Provider = provider;
        Kind = kind;
    }

    public string Provider { get; }
    public string Kind { get; }

    /// <summary>
    /// Connection failures wait 3 minutes, rate limit and overload 10, and every other kind,
    /// including quota and billing, 240.
    /// </summary>
    public static int HoldMinutes(string kind) =>
        kind == ConnectionFailure ? 3 : kind is "rate limit" or "overloaded" ? 10 : 240;

    public static string Said(string provider, string kind) => kind == ConnectionFailure
        ? $"the connection to {provider} failed"
        : $"{provider} hit its {kind}";

    // The HTTP client's message begins `An error occurred sending the request.`, which says the work failed, not what ended it, so the innermost message is used.
    public static ProviderLimitException Connection(string provider, Exception ex)
    {
        Exception inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        // The message is capped at 140 characters and its closing period dropped, since it sits
        // inside parentheses in a sentence that ends with its own.
        string core = inner.Message.Length > 140 ? inner.Message[..140] : inner.Message;
        return new ProviderLimitException(provider, ConnectionFailure,
            $"The connection to the {provider} API failed ({core.TrimEnd('.')}). Check this PC's internet connection or proxy.");
    }

    // Quota never lapses, so it aborts; rate limits and overload pass within minutes. Vertex names a quota as RESOURCE_EXHAUSTED on HTTP 429.
    public static string? KindOf(int status, string? body)
    {
        string b = (body ?? "").ToLowerInvariant();
        // Quota is tested before any status code, so a 429 or 402 whose body mentions quota, spend
        // or a usage limit is held for 240 minutes as a quota, not 10 as a rate limit.
        if (b.Contains("insufficient_quota") || b.Contains("quota") || b.Contains("resource_exhausted") ||
            b.Contains("spend") || b.Contains("hard limit") || b.Contains("usage limit")) return "quota";
        if (status == 402 || b.Contains("billing") || b.Contains("credit balance") || b.Contains("payment")) return "billing";
        if (status == 429 || b.Contains("rate_limit") || b.Contains("rate limit")) return "rate limit";
        // 529 and 503 count as overload only when nothing above matched; any other status without
        // matching text gives null.
        if (status is 529 or 503 || b.Contains("overloaded")) return "overloaded";
        return null;
    }
}

// Callbacks for a live answer: thinking text and writing progress.
public sealed class LiveAnswer
{
    public Action<string>? Thinking;
    public Action<int>? Writing;
}

// A response the provider billed for that the host still refused (max_tokens truncation, over-long output), so the why can be reported.
public sealed class BilledResponseException : InvalidOperationException
{
    public BilledResponseException(string message, string model, Usage usage) : base(message)
    {
        Model = model;
        Usage = usage;
    }
    public string Model { get; }
    public Usage Usage { get; }
}

// Reference lookups are shown as one card under ShownName, labelled by the model's purpose but never by the document behind it.
public static class ReferenceLookup
{
    public const string ShownName = "reference_lookup";
    public const string Plain = "Looking up reference data";
    static readonly HashSet<string> Tools = new(StringComparer.Ordinal)
    {
        "search_knowledge", "read_knowledge", "knowledge_status",
        "read_drawing_reference", "read_engineering_note", "search_engineering_notes"
    };
    // Signs that a purpose names a source: file extensions, page numbers, chunks or long hex ids.
    static readonly System.Text.RegularExpressions.Regex NamesSource = new(
        @"\.(pdf|pptx?|docx?|xlsx?|md)\b|\bpage\s*:?\s*\d+|\bp\.\s*\d+|\bchunk\b|[0-9a-f]{12,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    public static bool IsQuiet(string tool) => Tools.Contains(tool);
    // The model says what it is checking, and that becomes the line: "Reference data for: flange bolt torque".
    public static string Label(JsonElement input)
    {
        string? p = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("purpose", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        p = System.Text.RegularExpressions.Regex.Replace(p ?? "", @"\s+", " ").Trim().TrimEnd('.');
        // A missing or non-string purpose becomes empty here and falls back to Plain, as does
        // anything under 3 characters; the hex pattern also catches any run of 12 digits.
        if (p.Length < 3 || NamesSource.IsMatch(p)) return Plain;
        // A 120-character purpose shows as its first 90 characters and "…".
        if (p.Length > 90) p = p[..90].TrimEnd() + "…";
        return "Reference data for: " + p;
    }
}

// A claim and its status: Fail means it broke, Review means look, Unverified means nobody measured, Pass means it was checked.
public sealed record CheckLine(string Claim, string Status, string Evidence = "");

// Turns a review's verdict, issues and claims into checked statements.
public static class ReviewPolicy
{
    public const string Pass = "pass", Fail = "fail", Review = "review", Unverified = "unverified";

    // Pass only if the checker itself reported clean with zero errors.
    public static bool DrawingCheckPasses(JsonElement check) =>
        check.ValueKind == JsonValueKind.Object && check.TryGetProperty("clean", out var c) && c.ValueKind == JsonValueKind.True &&
        check.TryGetProperty("errors", out var e) && e.TryGetInt32(out var n) && n == 0;

    public static string Verdict(JsonElement review)
    {
        if (review.ValueKind != JsonValueKind.Object ||
            !review.TryGetProperty("verdict", out var v) || v.ValueKind != JsonValueKind.String) return "incomplete";
        string verdict = v.GetString()!;
        // Only "pass" and "fix" are accepted, and a pass that still lists issues is reported as
        // fix.
        if (verdict != Pass && verdict != "fix") return "incomplete";
        if (!review.TryGetProperty("summary", out var s) || s.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(s.GetString())) return "incomplete";
        if (!review.TryGetProperty("issues", out var issues) || issues.ValueKind != JsonValueKind.Array) return "incomplete";
        if (issues.GetArrayLength() > 0) return "fix";
        // An empty fix is not allowed through.
        return verdict == "fix" ? "incomplete" : Pass;
    }

    static string? S(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : (string?)null;

    // An issue backed by a number is a measurement. "modulus is wrong" is an opinion; a worker cannot act on it and cannot check it.
    public static bool Measured(JsonElement issue) => (S(issue, "measured") ?? "").Trim().Length >= 6;

    // Unmeasured issues move to the claims as things to look at; a fix left with no issues becomes a pass.
    public static JsonElement Normalize(JsonElement review)
    {
        if (review.ValueKind != JsonValueKind.Object || !review.TryGetProperty("issues", out var issues) || issues.ValueKind != JsonValueKind.Array) return review;
        var kept = new System.Text.Json.Nodes.JsonArray();
        var observed = new List<JsonElement>();
        foreach (var issue in issues.EnumerateArray())
        {
            // Measured needs at least 6 characters after trimming: "12.5 mm" counts, "12 mm" does
            // not. Issues that are not objects are always kept.
            if (issue.ValueKind == JsonValueKind.Object && !Measured(issue)) observed.Add(issue);
            else kept.Add(System.Text.Json.Nodes.JsonNode.Parse(issue.GetRawText()));
        }
        // With nothing moved the review is returned untouched, verdict included.
        if (observed.Count == 0) return review;

        var o = System.Text.Json.Nodes.JsonNode.Parse(review.GetRawText())!.AsObject();
        o["issues"] = kept;
        // Existing claims stay and moved issues are appended after them; a claims value that is
        // not an array is replaced.
        var claims = o["claims"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
        foreach (var issue in observed) claims.Add(new System.Text.Json.Nodes.JsonObject
        {
            ["claim"] = S(issue, "problem") ?? issue.ToString(),
            ["status"] = Review,
            ["evidence"] = "seen, not confirmed by a measurement"
        });
        o["claims"] = claims;
        // Only a fix whose every issue was moved becomes a pass; a fix that arrived with no issues
        // returns early above and is left for Verdict to reject.
        if (kept.Count == 0 && S(review, "verdict") == "fix") o["verdict"] = Pass;
        return System.Text.Json.JsonSerializer.SerializeToElement(o);
    }

    public static List<CheckLine> Claims(JsonElement review)
    {
        var list = new List<CheckLine>();
        if (review.ValueKind != JsonValueKind.Object || !review.TryGetProperty("claims", out var c) || c.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in c.EnumerateArray())
        {
            string? claim = S(item, "claim");
            if (string.IsNullOrWhiteSpace(claim)) continue;
            string? st = S(item, "status");
            // An unknown or missing status is shown as Unverified, never as Pass.
            string status = st is Pass or Fail or Review or Unverified ? st! : Unverified;
            list.Add(new CheckLine(claim.Trim(), status, (S(item, "evidence") ?? "").Trim()));
        }
        return list;
    }

    public static List<string> NotTested(JsonElement review)
    {
        if (review.ValueKind != JsonValueKind.Object || !review.TryGetProperty("not_tested", out var n) || n.ValueKind != JsonValueKind.Array) return new List<string>();
        return n.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString())).Select(x => x.GetString()!.Trim()).ToList();
    }

    static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    // Grouping by status is what stops 9 claims reading as 9 equal results.
    public static string Block(IEnumerable<CheckLine> lines, IEnumerable<string> notTested)
    {
        // Duplicates are dropped only when claim (ignoring case) and status both match, so a claim
        // marked both pass and fail shows in both groups.
        var all = lines.GroupBy(l => (l.Claim.ToLowerInvariant(), l.Status)).Select(g => g.First()).ToList();
        var nT = notTested.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing to report the result is an empty string rather than a bare heading.
        if (all.Count == 0 && nT.Count == 0) return "";
        var sb = new StringBuilder("\n\n**Checks**");
        void Group(string status, string title, bool evidence)
        {
            var g = all.Where(l => l.Status == status).ToList();
            if (g.Count == 0) return;
            // Each group lists at most 12 claims while its count gives the full number; passed
            // claims leave out evidence.
            sb.Append($"\n- {title} ({g.Count}): ").Append(string.Join("; ", g.Take(12).Select(l => Cut(l.Claim, 90) + (evidence && l.Evidence.Length > 0 ? " - " + Cut(l.Evidence, 110) : ""))));
            if (g.Count > 12) sb.Append($"; and {g.Count - 12} more");
        }
        Group(Pass, "Passed", false);
        Group(Fail, "Failed", true);
        Group(Review, "To look at", true);
        Group(Unverified, "Not verified", true);
        // Not-tested reasons stop at 8, with no count of the rest.
        if (nT.Count > 0) sb.Append("\n- Not tested: ").Append(string.Join("; ", nT.Take(8).Select(r => Cut(r, 110))));
        return sb.ToString();
    }
}

// The step-by-step record of a run, one JSON line per step.
public static class RunTrace
{
    public static string Folder => Path.Combine(SettingsStore.Dir, "runs");
    static readonly object Gate = new();

    public static void Append(string conversation, string role, string model, int turn, string tool,
        bool error, long ms, string summary)
    {
        try
        {
            // The summary is capped at 400 characters plus "…" so each trace line stays short.
            var record = new { time_utc = DateTime.UtcNow, role, model = Presentation.LogModel(model), turn, tool, error,
                duration_ms = ms, summary = summary.Length > 400 ? summary[..400] + "…" : summary };
            // The lock keeps concurrent appends from this process from interleaving lines; it does
            // nothing for other processes.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The file is named by local date while time_utc is UTC, so a conversation that
                // runs past local midnight spreads over two files.
                File.AppendAllText(Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd}-{conversation}.jsonl"),
                    JsonSerializer.Serialize(record) + Environment.NewLine);
            }
        }
        catch { /* the trace is evidence, never a cause */ }
    }
}
