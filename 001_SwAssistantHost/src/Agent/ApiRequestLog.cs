/*
 * Builds one anonymous record from the model, usage and timing, serialises it to a single JSON
 * line, and appends it to a file in the settings directory. When Presentation.BlackBox is set, the
 * model id is masked and no cost is estimated. Writes from different threads are serialised by one
 * static lock.
 */
using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// <summary>Appends one line per model request - conversation, role, model, timing, tokens and estimated cost - to a JSON-lines file beside the settings.</summary>
public static class ApiRequestLog
{
    /// <summary>
    /// Shared by every call, so concurrent appends cannot interleave their lines.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Any error is ignored, so a failed write never stops a conversation.</summary>
    public static void Append(string conversation, string role, ModelInfo model, string effort, int turn, long milliseconds, Usage? usage, string stopReason, decimal? billed = null)
    {
        try
        {
            // Falls back to 0 when usage or its cache breakdown is absent, so the cost call always
            // gets a number.
            var cache1h = usage?.CacheCreation?.Ephemeral1hInputTokens ?? 0;
            // Read once, so the masked model id and the missing cost always agree within one
            // record.
            var blackBox = Presentation.BlackBox;
            var record = new
            {
                time_utc = DateTime.UtcNow,
                conversation,
                role,
                model = blackBox ? "rave" : model.Id,
                effort,
                turn,
                duration_ms = milliseconds,
                billed,
                input_tokens = usage?.InputTokens,
                output_tokens = usage?.OutputTokens,
                cache_read_tokens = usage?.CacheReadInputTokens,
                cache_write_tokens = usage?.CacheCreationInputTokens,
                cache_write_1h_tokens = cache1h,
                estimated_cost_usd = usage is not null && !blackBox
                    ? model.Cost(usage.InputTokens, usage.OutputTokens, usage.CacheReadInputTokens ?? 0, usage.CacheCreationInputTokens ?? 0, cache1h)
                    : null,
                price_version = "2026-09-29-direct-api-standard",
                stop_reason = stopReason,
                usage_available = usage is not null
            };
            lock (Gate)
            {
                // Created on each write, so the first write succeeds before any settings have been
                // saved.
                Directory.CreateDirectory(SettingsStore.Dir);
                File.AppendAllText(Path.Combine(SettingsStore.Dir, "api-requests.jsonl"), JsonSerializer.Serialize(record) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
