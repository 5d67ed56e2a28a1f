namespace SwAssistant.Host.Licensing;

/// <summary>
/// Why the installation is or is not authenticated against the license server.
/// </summary>
public sealed record LicenseState(
    bool Valid,
    string Reason,
    string? Email = null,
    string? Company = null,
    string? Group = null,
    DateTime? PaidUntil = null,
    DateTime? Expires = null,
    string? Edition = null,
    bool Trial = false,
    string? Code = null,
    bool Activated = false)
{
    /// <summary>Whether the app (chat, tasks, automations, model calls) may run.</summary>
    public bool AppAllowed => Valid;
    public string? AppRefusal => Valid ? null : Reason;
}
