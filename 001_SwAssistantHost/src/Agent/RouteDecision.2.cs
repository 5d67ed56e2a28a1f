namespace SwAssistant.Host.Agent;

/// <summary>
/// What the work is, and the crew that will do it.
///
/// Calculations: whether it needs to compute something checkable.
/// That is not a task kind; it is a flag, because a compute job is
/// still an edit or a lookup wearing a coat.
/// </summary>
public sealed record RouteDecision(
    string Kind,
    string Size,
    bool Calculations,
    string Reason,
    string By,
    double Seconds = 0.0)
{
    /// <summary>The models that work through the task, in order.</summary>
    public string[] Chain =>
        Calculations ? TaskProfiles.StrongBuilder
                     : TaskProfiles.Builder;

    /// <summary>The effort to use it with.</summary>
    public string Effort =>
        Calculations ? "high"
        : (Size == "small" || Kind == "lookup") ? "low" : "medium";

    /// <summary>The harder job to retry when this one fails: the strong model, or more effort for small jobs and lookups.</summary>
    public RouteDecision? Harder()
    {
        if (!Calculations)
        {
            // Setting Calculations switches both Chain and Effort, to the strong chain at high
            // effort.
            if (Size != "small" || Kind == "lookup")
                return this with { Calculations = true, Reason = "the first attempt was not usable - the strong model", By = "escalation" };
            // For a small job that is not a lookup, raising the size to medium lifts effort from
            // low to medium, so a further retry then reaches the strong model.
            return this with { Size = "medium", Reason = "the first attempt was not usable - more effort", By = "escalation" };
        }
        // Calculations already gives the strongest chain and effort, so null means nothing harder
        // exists.
        return null;
    }

    public string Describe() =>
        Kind.Replace('_', ' ') + ", " + Size + (Calculations ? ", with calculations" : "");
}
