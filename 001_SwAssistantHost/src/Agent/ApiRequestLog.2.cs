using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>Content-free record of exactly one model request: no prompt, response,
/// image, or file-reference text. Missing API usage data never fabricates a
/// measurement.</summary>
public static class ApiRequestLog
{
    /// <summary>Accounting standard generation. Cached-input tokens are a subset of
    /// input tokens; ephemeral one-hour cache writes are a subset of the
    /// separately-reported cache-creation input tokens.</summary>
    public const string Standard = "2026-09-29-direct-api-standard";

    private static readonly object Gate = new();

    public static void Append(string conversation, string role, ModelInfo model, string effort,
        int turn, long milliseconds, Anthropic.Models.Messages.Usage? usage, string? stopReason,
        decimal? billed = null)
    {
        try
        {
            // Zero rather than null here, since Cost takes a plain count.
            long ephemeralOneHourWrite = usage?.CacheCreation?.Ephemeral1hInputTokens ?? 0;
            bool blackBox = Presentation.BlackBox;
            var record = new
            {
                at = DateTime.UtcNow,
                conversation,
                role,
                // Presentation mode owns user-facing text; diagnostic ids stay sealed.
                model = blackBox ? "rave" : model.Id,
                effort,
                turn,
                ms = milliseconds,
                billed,
                input = usage?.InputTokens,
                output = usage?.OutputTokens,
                cacheRead = usage?.CacheReadInputTokens,
                cacheWrite = usage?.CacheCreationInputTokens,
                ephemeralOneHourWrite,
                measuredCost = usage is null || blackBox ? null : model.Cost(
                    usage.InputTokens,
                    usage.OutputTokens,
                    usage.CacheReadInputTokens ?? 0,
                    usage.CacheCreationInputTokens ?? 0,
                    ephemeralOneHourWrite),
                standard = Standard,
                stopReason,
                measurementAvailable = usage is not null
            };
            // One lock across all callers keeps concurrent appends from interleaving lines in the
            // log file.
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsStore.Dir);
                File.AppendAllText(Path.Combine(SettingsStore.Dir, "api-requests.jsonl"),
                    JsonSerializer.Serialize(record) + Environment.NewLine);
            }
        }
        catch
        {
            // Observability must never change dialog or run outcomes.
        }
    }
}
