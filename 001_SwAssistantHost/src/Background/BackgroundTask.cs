namespace SwAssistant.Host.Background;

/// <summary>One job for the background worker, kept by <see cref="TaskStore"/>.</summary>
public sealed class BackgroundTask
{
    /// <summary>The kinds the Tasks page offers, with their display names.</summary>
    public static readonly Dictionary<string, string> KindNames = new()
    {
        ["request"] = "Request",
        ["from_text"] = "Model from a description",
        ["from_drawing"] = "Model from a drawing",
        ["drawings"] = "Drawings for a folder",
        ["step_native"] = "STEP to native files",
        ["automation"] = "Automation",
    };
    public static IEnumerable<string> Kinds => KindNames.Keys;
    public static string KindName(string kind) => KindNames.TryGetValue(kind, out var n) ? n : kind;

    public string Id { get; set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N")[..6];
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Request { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    /// <summary>queued, running, done, failed, stopped, scheduled or ready.</summary>
    public string Status { get; set; } = "queued";
    public string? Folder { get; set; }
    public bool Subfolders { get; set; }
    public List<string> Types { get; set; } = ["sldprt", "sldasm"];
    public string? AutomationId { get; set; }
    public string? AutomationName { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public bool SaveFiles { get; set; }
    public bool Rebuild { get; set; }
    public string? Reference { get; set; }
    public string Output { get; set; } = "";
    public List<string> Attachments { get; set; } = new();
    public List<string> Outputs { get; set; } = new();
    public TaskSchedule? Schedule { get; set; }
    public DateTime? NextRun { get; set; }
    /// <summary>Newest first.</summary>
    public List<TaskRun> Runs { get; set; } = new();

    /// <summary>Everything but an automation goes through the AI.</summary>
    public bool UsesAi => Kind != "automation";
}

/// <summary>One run of a task.</summary>
public sealed class TaskRun
{
    public DateTime Started { get; set; } = DateTime.Now;
    public DateTime? Ended { get; set; }
    public string Status { get; set; } = "running";
    public string? Message { get; set; }
}

/// <summary>A repeat: every day, every weekday, or once a week on <paramref name="Day"/>, at "HH:mm".</summary>
public sealed record TaskSchedule(string Every, string At, string? Day)
{
    private DayOfWeek WeekDay => Enum.GetValues<DayOfWeek>()
        .FirstOrDefault(w => Day is { Length: >= 2 } && w.ToString().StartsWith(Day, StringComparison.OrdinalIgnoreCase), DayOfWeek.Monday);

    /// <summary>The first time after <paramref name="from"/> this schedule is due.</summary>
    public DateTime Next(DateTime from)
    {
        var at = TimeSpan.TryParse(At, out var t) ? t : new TimeSpan(19, 0, 0);
        for (var d = from.Date; ; d = d.AddDays(1))
        {
            var when = d + at;
            if (when <= from) continue;
            if (Every == "weekdays" && d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            if (Every == "week" && d.DayOfWeek != WeekDay) continue;
            return when;
        }
    }
}
