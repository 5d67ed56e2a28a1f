using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>Reads a streamed quick-build recipe line by line: operations, steps, assumptions, calculations, expectations and notes.</summary>
internal sealed class QuickBuildParser
{
    /// <summary>Feeds a streamed piece of text and returns the lines that are now complete.</summary>
    public List<JsonElement> Feed(string piece)
    {
        // A piece may hold several lines or only part of one. Text after the last newline stays
        // buffered until a later piece or Flush completes it.
        _buffer.Append(piece);
        var lines = new List<JsonElement>();
        while (true)
        {
            var text = _buffer.ToString();
            var at = text.IndexOf('\n');
            if (at < 0)
            {
                break;
            }
            // Drops the line together with its newline, so each line is handled exactly once.
            _buffer.Remove(0, at + 1);
            var one = Line(text[..at]);
            if (one is { } element)
            {
                lines.Add(element);
            }
        }
        return lines;
    }

    /// <summary>The text still in hand at the end, so the last line is not lost.</summary>
    public List<JsonElement> Flush()
    {
        var last = _buffer.ToString();
        _buffer.Clear();
        return Line(last) is { } element ? [element] : [];
    }

    private JsonElement? Line(string raw)
    {
        // Strips code-fence backticks and list bullets so "- OP: {...}" reads like a plain line. A
        // lone "json" left over from "```json" is skipped.
        var line = raw.Trim().TrimStart('`', '-', '*', ' ');
        if (line.Length == 0 || (line.StartsWith("json", StringComparison.OrdinalIgnoreCase) && line.Length <= 5))
        {
            return null;
        }
        if (Claim("NEEDS_PLAN", line) is { } why)
        {
            // A plan request counts only before the first operation. Once building has started it
            // is ignored.
            if (Operations.Count == 0)
            {
                NeedsPlan = why.Length > 0 ? why : "the request cannot be built in one go";
            }
            return null;
        }
        if (Claim("NOTE", line) is { } note)
        {
            // The first note wins and later notes are dropped.
            Note = Note.Length == 0 ? note : Note;
            return null;
        }
        if (Claim("STEP", line) is { } step)
        {
            if (step.Length > 0)
            {
                // Records the operation count before this step's first operation, which is the
                // index that operation will get. With 3 operations already read, the step starts
                // at 3.
                Steps.Add((step, Operations.Count));
            }
            return null;
        }
        if (Claim("ASSUME", line) is { } assume)
        {
            if (assume.Length > 0)
            {
                Assumptions.Add(assume);
            }
            return null;
        }
        if (Claim("CALC", line) is { } calc)
        {
            if (calc.Length > 0)
            {
                Calculations.Add(calc);
            }
            return null;
        }
        if (Claim("DONE", line) is { } done)
        {
            // The last DONE line wins, even when it is empty.
            Done = done;
            return null;
        }
        if (Claim("EXPECT", line) is { } expecting)
        {
            try
            {
                // Trailing commas, backticks and spaces are cut so lines written as array items or
                // closing a fence still parse. Clone keeps the element usable after the document
                // is disposed.
                using var document = JsonDocument.Parse(expecting.TrimEnd(',', '`', ' '));
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    Expectations.Add(document.RootElement.Clone());
                }
            }
            catch (JsonException)
            {
                // An expectation that cannot be read is ignored.
            }
            return null;
        }
        // A recipe operation: either "OP: {...}" or a line of JSON straight from a capable model.
        var operation = Claim("OP", line) ?? (line.StartsWith("{") && line.Contains("\"tool\"") ? line : null);
        if (operation is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(operation.TrimEnd(',', '`', ' '));
            var root = document.RootElement;
            // An operation without a non-blank string "tool" is handled like unreadable JSON and
            // lands in Bad.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tool", out var tool) || tool.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(tool.GetString()))
            {
                throw new JsonException();
            }
            // Rebuilds the operation as just tool and arguments. Any other property is dropped,
            // and missing or non-object arguments become {}.
            var element = JsonSerializer.SerializeToElement(new
            {
                tool = tool.GetString()!,
                arguments = root.TryGetProperty("arguments", out var parameters) && parameters.ValueKind == JsonValueKind.Object ? parameters.Clone() : JsonSerializer.SerializeToElement(new { })
            });
            Operations.Add(element);
            // Every readable operation is kept. Once any line has gone to Bad, no more operations
            // are handed back for streaming.
            return Bad.Count == 0 ? element : null;
        }
        catch (JsonException)
        {
            Bad.Add(line);
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive prefix match. The next character must not be a letter or digit, so "STEPS"
    /// is not taken as STEP and "OPERATION" is not taken as OP. Returns the rest without its colon,
    /// or "" when nothing follows.
    /// </summary>
    private static string? Claim(string word, string line)
        => !line.StartsWith(word, StringComparison.OrdinalIgnoreCase) || (line.Length != word.Length && char.IsLetterOrDigit(line[word.Length])) ? null : line[word.Length..].TrimStart(':', ' ', '\t').Trim();

    private readonly StringBuilder _buffer = new();

    public string NeedsPlan { get; private set; }

    public List<JsonElement> Operations { get; } = [];

    public List<string> Assumptions { get; } = [];

    /// <summary>Each piece of work, with the index of the recipe operation where it begins. The list is in order, so a step's operations are the ones from its offset up to the next step's.</summary>
    public List<(string Name, int Operation)> Steps { get; } = [];

    /// <summary>What the model expected to measure after each step.</summary>
    public List<JsonElement> Expectations { get; } = [];

    /// <summary>The calculations the model stated for itself.</summary>
    public List<string> Calculations { get; } = [];

    /// <summary>
    /// Lines that looked like operations but could not be read.
    /// </summary>
    public List<string> Bad { get; } = [];

    public string Note { get; private set; } = "";

    public string Done { get; private set; } = "";
}

/// <summary>Times the stages of a build and renders them as one line; time between stages is not counted.</summary>
internal sealed class StageClock
{
    private readonly List<(string Stage, double Seconds)> _stages = [];

    private readonly List<string> _notes = [];

    private string? _current;

    private Stopwatch _watch = new();

    /// <summary>Closes whatever was running and starts timing a new stage, merging with any earlier span of the same stage.</summary>
    public void Mark(string stage)
    {
        // Only one stage runs at a time, so starting one ends the last.
        Stop();
        _current = stage;
        _watch = Stopwatch.StartNew();
    }

    /// <summary>Closes the running stage, adding its time to the stage's total.</summary>
    public void Stop()
    {
        if (_current is null)
        {
            return;
        }
        // Repeated spans of one stage add up, and stages keep the order they first ran in.
        var at = _stages.FindIndex(s => s.Stage == _current);
        if (at >= 0)
        {
            _stages[at] = (_current, _stages[at].Seconds + _watch.Elapsed.TotalSeconds);
        }
        else
        {
            _stages.Add((_current, _watch.Elapsed.TotalSeconds));
        }
        _current = null;
    }

    public void Note(string note)
    {
        // Each note appears once, in the order it was first given.
        if (!_notes.Contains(note))
        {
            _notes.Add(note);
        }
    }

    public IReadOnlyList<(string Stage, double Seconds)> Stages
    {
        get
        {
            // Banks the running stage's time so far and restarts it. The result then includes that
            // stage and nothing is counted twice.
            var running = _current;
            Stop();
            if (running is not null)
            {
                Mark(running);
            }
            return _stages.ToList();
        }
    }

    /// <summary>Whole seconds under a minute, minutes and seconds above.</summary>
    private static string Span(double seconds)
    {
        // 125.4 s rounds to 125 and shows "2 min 5 s"; 59.6 s shows "1 min 0 s". Math.Max keeps a
        // value that rounds to 0, such as 0.5, from showing "0 s".
        var whole = Math.Round(seconds);
        return whole < 60 ? $"{Math.Max(1, whole):0} s" : $"{(int)(whole / 60)} min {whole % 60:0} s";
    }

    public string Render()
    {
        // Stages under half a second are hidden and are left out of the total as well.
        var shown = Stages.Where(s => s.Seconds >= 0.5).ToList();
        if (shown.Count == 0)
        {
            return "";
        }
        return "*Time: " + string.Join(" · ", shown.Select(s => $"{s.Stage} {Span(s.Seconds)}")) + " - total " + Span(shown.Sum(s => s.Seconds))
            + (_notes.Count > 0 ? " (" + string.Join("; ", _notes) + ")" : "")
            + "*";
    }
}
