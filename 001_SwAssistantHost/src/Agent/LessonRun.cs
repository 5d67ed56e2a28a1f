using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// One finished run, reduced to what a later run can learn from. Counts instead of tool input is not
/// an omission - input full of file paths and made-up entity ids is exactly how a supplier's model or
/// a user's private work would leak into everyone's prompt through this file.
/// </summary>
public sealed class LessonRun
{
    public LessonRun(string request, IEnumerable<string> kinds)
    {
        // The request is cut to 400 characters plus an ellipsis, so a 401-character request
        // becomes 401 characters ending in "…".
        Request = request.Length > 400 ? request[..400] + "…" : request;
        Kinds = new(kinds, StringComparer.OrdinalIgnoreCase);
    }

    public string Request { get; }
    public DateTime Started { get; } = DateTime.UtcNow;
    /// <summary>
    /// What this run was about (drawing, assembly, motion, ...): seeded by the caller and widened by
    /// the tools the run used.
    /// </summary>
    public HashSet<string> Kinds { get; }
    public List<Mistake> Mistakes { get; } = [];
    public HashSet<string> ToolsUsed { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Given { get; } = [];
    public HashSet<string> GivenRules { get; } = [];
    public int ToolCalls { get; private set; }
    public int ToolErrors { get; private set; }
    public int ReviewRounds { get; private set; }
    public string? Verdict { get; private set; }

    // Arguments that name what a call is aimed at rather than a value it sets.
    private static readonly HashSet<string> Where = new(StringComparer.OrdinalIgnoreCase)
    { "view", "views", "name", "names", "document", "sketch", "feature", "component", "id", "ids",
      "entity_ids", "edge_id", "face_id", "text", "purpose", "code", "label", "study", "file", "path" };

    /// <summary>
    /// Only these tools are tracked for values changed back. Arguments named in Where are skipped,
    /// since a different target is not a reversal.
    /// </summary>
    private static readonly HashSet<string> Settings = new(StringComparer.OrdinalIgnoreCase)
    { "drawing_setup", "drawing_view", "set_material", "set_dimension", "drawing_edit_dimensions", "assembly_explode", "open_document" };

    /// <summary>
    /// The key is "tool.argument", and the value is the sequence of values it moved through.
    /// Repeats in a row are never stored.
    /// </summary>
    private readonly Dictionary<string, List<string>> _values = new();
    // Keyed by tool + raw input so a retry of the same command is recognisably the same attempt.
    private readonly Dictionary<string, int> _failed = new();
    /// <summary>
    /// Every method that changes this run takes this lock, since none of the collections
    /// synchronise themselves.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Something that was meant to happen and didn't: a tool error, a setting changed back, or a
    /// reviewer's objection.
    /// </summary>
    public sealed record Mistake(string Kind, string Role, string Tool, string Detail);

    public void Tool(string role, string tool, System.Text.Json.JsonElement input, bool error, string line)
    {
        lock (_gate)
        {
            ToolCalls++;
            ToolsUsed.Add(tool);

            if (tool.StartsWith("drawing_", StringComparison.Ordinal) || tool is "create_drawing" or "get_drawing_info") Kinds.Add("drawing");
            if (tool is "insert_component" or "add_mate" or "assembly_explode") Kinds.Add("assembly");
            if (tool == "motion_study") Kinds.Add("motion");

            // Non-object input keys as the tool alone, so any second failure of that tool counts
            // as a repeat.
            var input2 = input.ValueKind == System.Text.Json.JsonValueKind.Object ? input.GetRawText() : "";
            // This keeps only the text after the first arrow, so "- set_material x → ok" becomes
            // "ok".
            var detail = Cut(System.Text.RegularExpressions.Regex.Replace(line, @"^- \S+ .*? → ", ""), 300);

            if (error)
            {
                ToolErrors++;
                var key = tool + " " + input2;
                _failed[key] = _failed.TryGetValue(key, out var n) ? n + 1 : 1;
                // The same tool with the same input failing again is a repeat, not a new error.
                Mistakes.Add(new Mistake(_failed[key] > 1 ? "repeated_failure" : "tool_error", role, tool,
                    $"{tool} {Cut(input2, 220)} → {detail}"));
            }

            // A value that is set, changed, and later changed back again. Not as damning as a failure
            // - the run ended somewhere sane - but it is a plan that didn't hold together, and it is
            // exactly what a later run would repeat if this were never written down.
            if (!error && input.ValueKind == System.Text.Json.JsonValueKind.Object && Settings.Contains(tool))
            {
                foreach (var p in input.EnumerateObject())
                {
                    // What makes a setting "the same setting" across calls is the tool and the
                    // argument's name.
                    if (!Where.Contains(p.Name) && p.Value.ValueKind is System.Text.Json.JsonValueKind.String
                        or System.Text.Json.JsonValueKind.Number or System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                    {
                        var key1 = tool + "." + p.Name;
                        var value = p.Value.ToString();
                        if (!_values.TryGetValue(key1, out var seen))
                            _values[key1] = seen = [];
                        // Setting the same value again is not a change, and nothing is recorded.
                        if (seen.Count > 0 && seen[^1] == value) continue;
                        // For example, A then B then A records "A -> B -> A". The same tool and
                        // argument are recorded at most once per run.
                        if (seen.Count >= 2 && seen.Take(seen.Count - 1).Contains(value)
                            && !Mistakes.Any(m => m.Kind == "back_and_forth" && m.Tool == tool
                                                  && m.Detail.Contains(p.Name + ":")))
                            Mistakes.Add(new Mistake("back_and_forth", role, tool,
                                $"{tool} {p.Name}: {string.Join(" -> ", seen.Append(value))} (changed back to a value it had already left)"));
                        seen.Add(value);
                    }
                }
            }
        }
    }

    public void Event(string kind, string role, string detail)
    {
        // Events carry no tool, so Tool is left empty.
        lock (_gate) Mistakes.Add(new Mistake(kind, role, "", Cut(detail, 400)));
    }

    public void Review(string verdict, string summary, IEnumerable<string> issues)
    {
        lock (_gate)
        {
            ReviewRounds++;
            Verdict = verdict;
            // A pass/approve leaves nothing to record.
            if (verdict is "pass" or "approve" or "approved") return;
            // At most 12 non-blank issues are kept. The summary is used only when none remain.
            var shown = issues.Where(i => !string.IsNullOrWhiteSpace(i)).Take(12).ToList();
            if (shown.Count == 0 && !string.IsNullOrWhiteSpace(summary)) shown.Add(summary);
            foreach (var s in shown) Mistakes.Add(new Mistake("review", "reviewer", "", Cut(s, 400)));
        }
    }

    /// <summary>Stamps Verdict only when Review() hasn't already set one - record the outcome, not
    /// overwrite it.</summary>
    public void Outcome(string verdict)
    {
        lock (_gate)
            if (Verdict is null && verdict is not null) Verdict = verdict;
    }

    /// <summary>
    /// The result can be n + 1 characters long because of the appended ellipsis.
    /// </summary>
    internal static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "…";
}
