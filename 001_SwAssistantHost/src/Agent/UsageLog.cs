/*
 * Writes each role and model pair from a UsageMeter snapshot as one row of usage.csv in the
 * settings folder, adding the header only when the file is new. In BlackBox mode, model and token
 * columns are masked and the billed amount replaces list cost. Any failure is ignored.
 */
namespace SwAssistant.Host.Agent;

using System.Globalization;

/// <summary>Appends a finished conversation's per-model splits to a CSV the user can open in a spreadsheet.</summary>
public static class UsageLog
{
    public static void Append(string conversationId, string request, UsageMeter meter)
    {
        try
        {
            var file = Path.Combine(SettingsStore.Dir, "usage.csv");
            Directory.CreateDirectory(SettingsStore.Dir);
            var lines = new List<string>();
            if (!File.Exists(file)) lines.Add("time,conversation,role,model,input_tokens,output_tokens,cache_read_tokens,cache_write_tokens,cost_usd,request");
            var safeRequest = "[request text omitted]";
            bool redact = Presentation.BlackBox;
            foreach (var r in meter.Rows)  // read-once snapshot
            {
                // A null list cost means no rate card priced it, so the column reads "unknown";
                // 0.012345 prints as "0.0123".
                string cost = redact ? r.Amounts.Billed.ToString("0.0000", CultureInfo.InvariantCulture) : r.Amounts.Cost?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "unknown";
                lines.Add(string.Join(",", DateTime.Now.ToString("s"), conversationId, r.Role, redact ? "rave" : r.Model, redact ? 0 : r.Input, redact ? 0 : r.Output, redact ? 0 : r.CacheRead, redact ? 0 : r.CacheWrite, cost, "\"" + safeRequest + "\""));
            }
            // The header and rows go out in one append call.
            File.AppendAllLines(file, lines);
        }
        catch { /* ignore */ }
    }
}
