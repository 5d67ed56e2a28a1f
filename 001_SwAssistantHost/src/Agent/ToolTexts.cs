namespace SwAssistant.Host.Agent;

/// <summary>Readings of a run's tool log ("- tool → result" lines).</summary>
public static class ToolTexts
{
    /// <summary>Whether the log records drawing work (any line naming a drawing tool or the app's drawing build),
    /// which is what the drawing check and the review rules follow.</summary>
    public static bool StateChanged(IEnumerable<string> toolLog) => toolLog.Any(t => t.Contains("drawing"));
}
