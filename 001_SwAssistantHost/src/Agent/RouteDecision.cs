namespace SwAssistant.Host.Agent;

/// What a request is judged to need. It decides the first model to call and
/// how hard it thinks.
public sealed record RouteDecision(
    string Kind,
    string Size,
    bool Calculations,
    string Reason,
    string By,
    double Seconds = 0,
    // A level forced by the engineer; it governs thinking effort.
    string? Forced = null,
    // The request carries pictures.
    bool Pictures = false,
    // A thinker chosen for this decision.
    string? Thinker = null)
{
    /// Measurement only (MIGHTYCAD_THINKING): replace the thinking verdict with a
    /// fixed one so each level can be graded on the same cases.
    public RouteDecision Measuring()
    {
        // The value is "thinker" or "thinker:level"; "m:xhigh" sets Thinker "m" and Forced
        // "xhigh".
        var v = Environment.GetEnvironmentVariable("MIGHTYCAD_THINKING");
        if (string.IsNullOrWhiteSpace(v)) return this;
        // At most two parts, so a level containing ':' stays whole. "m" or "m:" keeps the current
        // Forced.
        var parts = v.Split(':', 2, StringSplitOptions.TrimEntries);
        // By gains a suffix so measured runs can be told apart from routed ones.
        return this with
        {
            Thinker = parts[0],
            Forced = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : Forced,
            By = By + " (measuring " + v + ")",
        };
    }

    /// The fixed levels the engineer can choose; any other string keeps the routed behaviour.
    public static RouteDecision? Fixed(string? level) => level switch
    {
        "fast" => new RouteDecision("chosen", "small", false, "you chose Fast", "you"),
        "standard" => new RouteDecision("chosen", "medium", false, "you chose Standard", "you"),
        "high" => new RouteDecision("chosen", "large", true, "you chose High", "you"),
        "max" => new RouteDecision("chosen", "large", true, "you chose Max", "you", Forced: "xhigh"),
        _ => null,
    };

    /// The model tier order this decision implies.
    public string[] Chain =>
        Calculations
            ? TaskProfiles.StrongBuilder
            : TaskProfiles.Builder;

    /// The thinker order: the chosen thinker, or the quick or regular chain.
    public string[] ThinkingChain =>
        Thinker != null ? new[] { Thinker }
        : Quick ? TaskProfiles.QuickThinker
        : TaskProfiles.Thinker;

    /// Simple enough to answer with little thinking.
    public bool Quick =>
        Forced == null && !Calculations &&
        (Kind == "chosen" ? Size == "small"
            : Kind == "lookup" || (Size == "small" && Kind != "drawing" && !Pictures));

    /// <summary>
    /// A drawing is heavy with pictures or when large; other kinds when large, or a new assembly
    /// above small.
    /// </summary>
    private bool Heavy => Kind switch
    {
        "drawing" => Pictures || Size == "large",
        _ => Size == "large" || (Kind == "new_assembly" && Size != "small"),
    };

    /// How hard the first model thinks; a forced level always wins.
    public string Effort => Forced ?? (Calculations ? "high" : Quick ? "low" : Heavy ? "high" : "medium");

    /// Climb one step when the first attempt fell short.
    public RouteDecision? Harder() => Calculations ? null :
        Size == "small" && Kind != "lookup" ? this with
        {
            Size = "medium",
            Reason = "the first attempt was not usable - more effort",
            By = "escalation",
        }
        : this with
        {
            Calculations = true,
            Reason = "the first attempt was not usable - the strong model",
            By = "escalation",
        };

    /// <summary>
    /// For example, "new_part", "small", no calculations gives "new part, small".
    /// </summary>
    public string Describe() => Kind.Replace('_', ' ') + ", " + Size + (Calculations ? ", with calculations" : "");
}
