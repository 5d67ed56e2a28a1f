namespace SwAssistant.Host.Agent;

/// <summary>Appends every model call's tokens and cost to a CSV file (usage.csv in the
/// settings folder) - the same data the cost card shows in the chat, but
/// permanent, for checking against the provider invoice.</summary>
public static class UsageLog
{
    public static void Append(string conversationId, string request, UsageMeter meter)
    {
        // Logging must never break a model call: any I/O failure, such as a locked or read-only
        // file, is swallowed and that call's rows are lost.
        try
        {
            var file = Path.Combine(SettingsStore.Dir, "usage.csv");
            Directory.CreateDirectory(SettingsStore.Dir);
            var lines      = new List<string>();
            // The header is written only when the file does not exist yet, so appending to an
            // existing log never repeats it.
            if (!File.Exists(file)) lines.Add("time,conversation,role,model,input_tokens,output_tokens,cache_read_tokens,cache_write_tokens,cost_usd,request");
            var text = "[request text omitted]";
            var rave = Presentation.BlackBox;          // the log keeps no trace of the API
            // In blackbox mode every row keeps only role and billed cost: the model becomes "rave"
            // and all token counts 0, so the file shows nothing the chat would hide.
            foreach (var r in meter.Rows)
                lines.Add(string.Join(",", DateTime.Now.ToString("s"), conversationId, r.Role,
                    rave ? "rave"     : r.Model,
                    rave ? 0          : r.Input,
                    rave ? 0          : r.Output,
                    rave ? 0          : r.CacheRead,
                    rave ? 0          : r.CacheWrite,
                    rave ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000}", r.Item8.Item2)
                         : (r.Item8.Item1 is { } cost ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000}", cost) : "unknown"),
                    "\"" + text + "\""));
            // All rows of one call go out in a single append, after the header when the file is
            // new.
            File.AppendAllLines(file, lines);
        }
        catch { }
    }
}
