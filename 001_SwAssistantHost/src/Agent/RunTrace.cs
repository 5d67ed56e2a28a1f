using System.Text.Json;
using SwAssistant.Host.Api;

namespace SwAssistant.Host.Agent;

/// <summary>
/// One compact line per tool call: runs\yyyyMMdd-conversation.jsonl — ts, role, model, turn,
/// tool, error flag, duration and a short summary. Best-effort and append-only.
/// </summary>
public static class RunTrace
{
    public static string Folder => Path.Combine(SettingsStore.Dir, "runs");

    private static readonly object Gate = new();

    public static void Append(string conversation, string role, string? model, int turn, string tool, bool error, long ms, string summary)
    {
        // Any failure is swallowed, so tracing can never break a tool call.
        try
        {
            // msg is capped at 400 characters plus "…".
            var row = new
            {
                ts = DateTime.UtcNow, role, model = Presentation.LogModel(model), turn, tool, err = error, ms,
                msg = summary.Length > 400 ? summary[..400] + "…" : summary,
            };
            // The lock keeps appends from this process from interleaving within a line.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The file name uses the local date while ts is UTC, so rows near midnight can
                // disagree.
                File.AppendAllText(Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd}-{conversation}.jsonl"),
                    JsonSerializer.Serialize(row) + Environment.NewLine);
            }
        }
        catch { }
    }
}
