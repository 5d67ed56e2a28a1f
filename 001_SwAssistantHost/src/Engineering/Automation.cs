namespace SwAssistant.Host.Engineering;

/// <summary>One saved automation: a script with declared inputs (see <see cref="Automations"/>).</summary>
public sealed class Automation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "Utilities";
    public List<AutomationInput> Inputs { get; set; } = new();
    public string Code { get; set; } = "";
    /// <summary>chat, library, import, or unsaved.</summary>
    public string Source { get; set; } = "chat";
    public int Runs { get; set; }
    public DateTime? LastRun { get; set; }
    public bool? LastOk { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
}
