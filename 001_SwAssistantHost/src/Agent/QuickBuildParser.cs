/*
 * Turns streamed model text into tool operations while it is still arriving. Feed keeps any
 * partial line in a buffer and hands each complete line to Line, which sorts it by its leading
 * keyword into the note, assumption, calculation, done or plan fields, or parses it as an
 * operation. Each parsed operation is reshaped to a tool and arguments object. Flush must be
 * called once the stream ends, so a last line with no newline is still read.
 */
using System.Text;
using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>Reads the quick-build agent's text as it arrives, pulling out complete
/// "OP {...}" lines so they can be turned into tool rows while the model is still
/// writing. Lines are buffered across deltas; NOTE, ASSUME, CALC, DONE and NEEDS_PLAN
/// lines are recorded separately, anything else is ignored.</summary>
internal sealed class QuickBuildParser
{
    /// <summary>
    /// Holds text after the last newline until a later piece completes the line.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    public List<JsonElement> Operations { get; } = [];
    public List<string> Assumptions { get; } = [];
    public List<string> Calculations { get; } = [];
    /// <summary>
    /// Lines that looked like operations but did not parse as valid JSON with a non-blank string
    /// tool.
    /// </summary>
    public List<string> Bad { get; } = [];
    public string Note { get; private set; } = "";
    public string? NeedsPlan { get; private set; }
    public string Done { get; private set; } = "";

    public List<JsonElement> Feed(string piece)
    {
        _buffer.Append(piece);
        var fresh = new List<JsonElement>();
        while (true)
        {
            string text = _buffer.ToString();
            int nl = text.IndexOf('\n');
            if (nl < 0) break;
            // Removes the line and its newline, so each loop pass sees the next line.
            _buffer.Remove(0, nl + 1);
            if (Line(text[..nl]) is { } op) fresh.Add(op);
        }
        return fresh;
    }

    /// <summary>Whatever is left when the answer ends without a trailing newline.</summary>
    public List<JsonElement> Flush()
    {
        string rest = _buffer.ToString();
        _buffer.Clear();
        return Line(rest) is { } op ? [op] : [];
    }

    private JsonElement? Line(string raw)
    {
        string line = raw.Trim().TrimStart('`', '-', '*', ' ');
        // After stripping backticks, a fence line such as "```json" is left as "json" and skipped.
        if (line.Length == 0 || (line.StartsWith("json", StringComparison.OrdinalIgnoreCase) && line.Length <= 5)) return null;
        // A plan request counts only before any operation is recorded; an empty reason gets a
        // default text.
        if (Prefixed("NEEDS_PLAN", ref line) is { } np) { if (Operations.Count == 0) NeedsPlan = np.Length > 0 ? np : "the request cannot be built in one go"; return null; }
        // Only the first NOTE is kept, while a later DONE replaces an earlier one.
        if (Prefixed("NOTE", ref line) is { } noteText) { if (Note.Length == 0) Note = noteText; return null; }
        if (Prefixed("ASSUME", ref line) is { } ass) { if (ass.Length > 0) Assumptions.Add(ass); return null; }
        if (Prefixed("CALC", ref line) is { } calc) { if (calc.Length > 0) Calculations.Add(calc); return null; }
        if (Prefixed("DONE", ref line) is { } done) { Done = done; return null; }
        // A bare JSON object line that mentions "tool" is read as an operation even without the OP
        // prefix.
        string? body = Prefixed("OP", ref line) ?? (line.StartsWith("{") && line.Contains("\"tool\"") ? line : null);
        if (body is null) return null;

        try
        {
            using var doc = JsonDocument.Parse(body.TrimEnd(',', '`', ' '));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tool", out var t)
                || t.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(t.GetString())) throw new JsonException();
            var element = JsonSerializer.SerializeToElement(new
            {
                tool = t.GetString()!,
                arguments = root.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object ? a.Clone() : JsonSerializer.SerializeToElement(new { })
            });
            Operations.Add(element);
            // After any bad line, operations are still recorded but no longer streamed back to the
            // caller.
            return Bad.Count == 0 ? element : null;
        }
        catch (JsonException)
        {
            Bad.Add(line);
            return null;
        }
    }

    private static string? Prefixed(string word, ref string line)
    {
        if (!line.StartsWith(word, StringComparison.OrdinalIgnoreCase)
            || (line.Length != word.Length && char.IsLetterOrDigit(line[word.Length]))) return null;
        var text = line;
        return text[word.Length..].TrimStart(':', ' ', '\t').Trim();
    }
}
