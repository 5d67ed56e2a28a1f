using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Whether a provider key is available at all, which changes what picking that provider means.
/// </summary>
public static class ProviderAccess
{
    public static bool HasKey(string provider)
    {
        // Operator-pinned client (SWASSISTANT_PROVIDERS): a provider outside it is not "connected" for
        // this user any more than one with no key.
        var pinned = Environment.GetEnvironmentVariable("SWASSISTANT_PROVIDERS");
        // Entries split on comma or semicolon, are trimmed and are case-insensitive, so "openai;
        // Anthropic" admits "anthropic". An unset or empty variable pins nothing. This check runs
        // before the metered test, so it applies in both modes.
        if (!string.IsNullOrEmpty(pinned) &&
            !pinned.Split(',', ';').Any(p => p.Trim().Equals(provider, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Not metered: a saved key or an enabled CLI on this machine is what counts.
        if (!Entitlement.Current.Metered)
            return SettingsStore.HasSavedKey(provider) || CliModels.Enabled(provider);
        // Gateway-brokered: ask what the gateway has a key for rather than what this machine has.
        // Null means we never heard back - treat the provider as available.
        return GatewayConfig.Last?.Providers.Contains(provider) ?? true;
    }
}
