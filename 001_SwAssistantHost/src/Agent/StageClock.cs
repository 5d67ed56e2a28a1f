using System.Diagnostics;

namespace SwAssistant.Host.Agent;

/// <summary>Where a turn's wall time went, stage by stage, so "the first hour of this
/// test went somewhere" has an answer. A stage runs until the next is marked; marking
/// the same stage twice continues it (tool calls, repeated loop turns). Stops when the
/// turn ends - time after that belongs to no stage.</summary>
internal sealed class StageClock
{
    private readonly List<(string Name, double Seconds)> _stages = [];
    private readonly List<string> _notes = [];
    private string? _current;
    private Stopwatch _watch = new();

    public void Mark(string stage)
    {
        // Stopping first adds the running stage's time before the new one starts, so no interval
        // is counted twice or lost.
        Stop();
        _current = stage;
        _watch = Stopwatch.StartNew();
    }

    public void Stop()
    {
        if (_current is null) return;
        int existing = _stages.FindIndex(s => s.Name == _current);
        // A repeated stage keeps its first position in the list; e.g. 3 s then 2 s of "tools"
        // shows once as 5 s.
        if (existing >= 0) _stages[existing] = (_current, _stages[existing].Seconds + _watch.Elapsed.TotalSeconds);
        else _stages.Add((_current, _watch.Elapsed.TotalSeconds));
        _current = null;
    }

    /// <summary>Extras that could not be unrolled into their own stage - for example
    /// server-side code execution time, which runs inside the model request.</summary>
    public void Note(string note)
    {
        if (!_notes.Contains(note)) _notes.Add(note);
    }

    /// <summary>The stages recorded so far, with the running one counted up to now.</summary>
    public IReadOnlyList<(string Name, double Seconds)> Stages
    {
        get
        {
            // Reading stops and restarts the running stage so its time so far is included; the
            // restart resets its stopwatch, and later time is added on top.
            string? current = _current;
            Stop();
            if (current is not null) Mark(current);
            return [.. _stages];
        }
    }

    private static string Span(double seconds) =>
        seconds >= 60 ? $"{(int)(seconds / 60)} min {Math.Round(seconds % 60):0} s" : $"{Math.Max(1, Math.Round(seconds)):0} s";

    /// <summary>The one-line breakdown appended to the reply, or "" when there is
    /// nothing worth showing. Sub-half-second stages are left out - they round away and
    /// would only add noise; the difference shows up in the total.</summary>
    public string Render()
    {
        // The total sums only shown stages, so it can fall short of wall time by the hidden ones.
        var shown = Stages.Where(s => s.Seconds >= 0.5).ToList();
        if (shown.Count == 0) return "";
        return "*Time: " + string.Join(" · ", shown.Select(s => $"{s.Name} {Span(s.Seconds)}"))
            + " - total " + Span(shown.Sum(s => s.Seconds)) + (_notes.Count > 0 ? $" ({string.Join("; ", _notes)})" : "") + "*";
    }
}
