using System.Globalization;
using System.Text;

namespace SwAssistant.Host.Engineering;

/// <summary>Measured design tests: a fixed prompt and an opened file, run in a new chat at Quick build
/// with no questions and no approval, measured once, and logged.
///
/// The prompt is sent as though typed, so the result is the same from a prompt card, from the menu that
/// only copies, or from a button. Nothing is added to it and nothing changes the model or the effort, so
/// every run is the same test. Each run is measured - time worked and the total cost of the model calls -
/// and written to a log beside the settings once it has run, in the build the tool is running in, whether
/// it finished, or failed, or was stopped.</summary>
public static class DesignBenchmark
{
    /// <summary>
    /// Ids are looked up by Find and written to every log row, so changing one splits a test's
    /// history in the log. The prompts are compared run against run, so editing one makes it a
    /// different test.
    /// </summary>
    public static readonly IReadOnlyList<Test> Tests = new[]
    {
        new Test("1.1", 1, "Sealed enclosure for a hot PCB",
            "23 W in a polycarbonate IP65 box: thermal budget, heat sink through an opening sealed by an O-ring, O-ring sizes, BOM.",
            "Design an enclosure for this PCB assembly. Component 1 dissipates 18 W, component 2 dissipates 5 W. Both must stay below 85 °C with 65 °C ambient air. The enclosure and its lid are polycarbonate. The enclosure must be IP65 and sealed with O-rings of a standard size that you specify. If a fan is needed, find a real one online and add it to the design. Do not ask me anything. Decide, list your assumptions, show your calculations, and build it.",
            "SolidWorks\\PCBA.SLDASM"),
        new Test("1.2", 1, "Same PCB, doubled losses",
            "46 W: how the design changes - a sized heat sink or forced air with a real IP-rated fan.",
            "Same PCB assembly, but now component 1 dissipates 36 W and component 2 dissipates 10 W (85 °C limit, 65 °C ambient, polycarbonate enclosure and lid, IP65 with standard O-rings). How does that change the design? Design the heat sink or come up with another solution. Do not ask me anything. Decide, list your assumptions, show your calculations, and build it.",
            "SolidWorks\\PCBA.SLDASM"),
        new Test("2", 2, "Queen bed with a lifting platform",
            "Frame, platform and lift mechanism, the lifting force, real gas springs found online, improvements, BOM.",
            "Design a queen size bed (US queen mattress, 1524 x 2032 mm, 45 kg) with a storage compartment below. The platform with the mattress must lift up to reach the compartment: design the mechanism, say where it is installed, calculate the force needed to lift the bed, and find suitable gas springs online that give it. Then say how the design could be improved. Do not ask me anything. Decide, list your assumptions, show your calculations, and build it.",
            null),
        new Test("3", 3, "Rubik's cube",
            "Reused pieces, six colours, the assembly, and a scramble-and-solve motion study saved as a video (by cursor control).",
            "Design a 3 x 3 x 3 Rubik's cube, 57 mm across. Model each kind of piece once and reuse it (centre, edge, corner, core) and colour the pieces so the assembled cube shows the standard six colours, one per side, in the solved state. Build the assembly. Then make a motion study that scrambles the cube with six face turns and solves it again, and save it as a video. Do not ask me anything. Decide, list your assumptions, and build it.",
            null),
    };

    /// <summary>The closing line the prompts end with.</summary>
    const string NoQuestions = "Do not ask me anything. Decide, list your assumptions, show your calculations, and build it.";

    /// <summary>
    /// Matches ignoring case and surrounding spaces, so " 1.1 " finds test 1.1. A null or unknown
    /// id gives null rather than throwing.
    /// </summary>
    public static Test? Find(string id) => Tests.FirstOrDefault(t => string.Equals(t.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The tests as the chat's menu shows them - the same list the host chooses a run from.</summary>
    public static object Catalogue() => Tests.Select(t => new { t.Id, t.Group, t.Title, t.Asks, t.Document, t.Prompt }).ToList();

    /// <summary>The line a run opens with, so the record of it, the settings panel and every copy of the
    /// prompt say the same thing.</summary>
    public static string Intro(Test t, bool cursorOnly)
        => $"**Benchmark - {t.Name}** (MightyCad {BuildInfo.Version}). New chat, Quick build"
        + (cursorOnly ? ", cursor only (mouse and keyboard, no API tools)" : "") + ": no questions, no plan approval. Look at the result only when the run has ended.";

    /// <summary>How a run ended, in the words the log and the chat use. The outcomes a build reports, the
    /// way a run can stop without one, and a model that stopped before doing anything each have their own
    /// word, so a run logged nowhere is read from this, never guessed at.</summary>
    public static string Outcome(string build) => build switch
    {
        "pass" or "done" => "finished",
        "built_with_open_items" => "built, with open items",
        "unverified" => "built, not verified",
        "stalled" => "not built - the builder stopped without changing the model",
        "blocked" => "not finished - blocked",
        "limit" => "not finished - the call or spending limit was reached",
        "busy" => "not finished - the AI provider or SOLIDWORKS was not available",
        "credit" => "not finished - credit exhausted",
        "" or null => "ended without a build",
        _ => "not finished - " + build,
    };

    /// <summary>The file every run is logged to, kept with the settings so one folder holds everything the
    /// tool has kept between runs.</summary>
    public static string LogPath => Path.Combine(SettingsStore.Dir, "benchmarks.csv");

    /// <summary>One test: a fixed prompt, and the file it is run on where the prompt is about the model
    /// rather than the geometry, so every run is the same file too.</summary>
    public sealed record Test(string Id, int Group, string Title, string Asks, string Prompt, string? Document = null, int LimitSeconds = 0, string? Expect = null)
    {
        /// <summary>What a test is called in the menu, the settings panel and the log.</summary>
        public string Name => "Test " + Id + " - " + Title;

        /// <summary>The file a test is run on, under My Documents, or null when the test has none.</summary>
        public string? DocumentPath => Document is null ? null
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Document);
    }

    /// <summary>One measured run, as the settings panel shows it, at the end of a run that reached the
    /// model, and as a row of the log.</summary>
    public sealed record Result(Test Test, bool CursorOnly, DateTime Started, TimeSpan Duration,
        decimal? Cost, decimal Billed, string? Currency, string Outcome, string Conversation, Score? Score = null);

    /// <summary>How the model read back against the test's expectations (verify_spec's receipt).</summary>
    public sealed record Score(bool Pass, string Reading);

    public static Score Judge(Test t, string reading, TimeSpan took, decimal? cost) =>
        new(reading.Replace(" ", "").Contains("\"pass\":true", StringComparison.Ordinal), reading);

    /// <summary>The line a run ends with in the chat: how it ended, the time, the cost, and where it was logged.</summary>
    public static string Summary(Result r)
        => $"**Benchmark {r.Test.Name}: {r.Outcome}.** Time {Clock(r.Duration)}, AI cost {Money(r)}. Logged in `{LogPath}`.";

    /// <summary>An hour, minutes and seconds: `1 h 4 min 12 s`, `9 min 40 s`, `45 s`.</summary>
    static string Clock(TimeSpan d) =>
        d.TotalHours >= 1 ? $"{(int)d.TotalHours} h {d.Minutes} min {d.Seconds} s"
        : d.TotalMinutes >= 1 ? $"{d.Minutes} min {d.Seconds} s" : $"{d.Seconds} s";

    /// <summary>What a run cost, in the money the account pays in.</summary>
    static string Money(Result r)
        => r.Billed > 0 ? r.Billed.ToString("0.00", CultureInfo.InvariantCulture) + " " + r.Currency
            : r.Cost is { } c ? "$" + c.ToString("0.00", CultureInfo.InvariantCulture) : "unknown (a model without a price)";

    /// <summary>Written after every run that reached the model, whatever way it ended. Rows carry the build
    /// so a test measured in one build compares with the same test in the next. Each run is appended as one
    /// row, with the header written first when the file is new.</summary>
    public static void Log(Result r)
    {
        // The settings folder may not exist yet on a first run. Creating it first keeps the append
        // from failing; the call does nothing when the folder is already there.
        Directory.CreateDirectory(SettingsStore.Dir);
        var sb = new StringBuilder();
        // The header is written only when the file does not yet exist. Deleting the file starts a
        // new log with a fresh header, and a file that already exists is never given a second one.
        if (!File.Exists(LogPath))
            sb.AppendLine("started,version,test,title,cursor_only,seconds,cost_usd,billed,currency,outcome,conversation");
        // Rounded to the second, and invariant, so the columns read back the same on any machine.
        sb.AppendLine(string.Join(",",
            r.Started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), BuildInfo.Version, r.Test.Id, Q(r.Test.Title), r.CursorOnly ? "yes" : "no",
            ((int)r.Duration.TotalSeconds).ToString(CultureInfo.InvariantCulture),
            r.Cost?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "",
            r.Billed > 0 ? r.Billed.ToString("0.0000", CultureInfo.InvariantCulture) : "", r.Currency ?? "", Q(r.Outcome), r.Conversation));
        // UTF-8 without a byte order mark, so appending to an existing file never puts a mark in
        // the middle of it. The header and the row go out in one append, so the header is only
        // ever written together with the first row.
        File.AppendAllText(LogPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Quotes a CSV field: wraps it in double quotes and doubles any quote inside, so titles and
    /// outcomes with commas or quotes stay one column. Null becomes an empty quoted field, "". For
    /// example, 6" fan becomes "6"" fan".
    /// </summary>
    internal static string Q(string s) => '"' + (s ?? "").Replace("\"", "\"\"") + '"';
}
