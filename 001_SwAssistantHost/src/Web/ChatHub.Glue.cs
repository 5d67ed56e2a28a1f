using System.Net.WebSockets;
using System.Text.Json;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Web;

/// <summary>The names the parts call, pointed at the members that do the work.</summary>
public sealed partial class ChatHub
{
    private Task OnMessageAsync(WebSocket ws, JsonElement m) => HandleAsync(ws, m);

    private Task<bool> OnAutomationMessageAsync(WebSocket ws, string type, JsonElement m) => TryAutomationMessageAsync(m, type, ws);

    private Task RefreshLicenseLoop() => RevalidationLoopAsync();

    private static string? Str(JsonElement m, string key) => Text(m, key);

    /// <summary>The live prices and hidden models of the last discovery.</summary>
    private Dictionary<string, (decimal, decimal)> priceOf = new();
    private HashSet<string> hiddenIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A catalogue model that is not hidden.</summary>
    private bool Known(ModelInfo m) => !hiddenIds.Contains(m.Id);

    /// <summary>Draft a design-defaults sheet with the planning model; the outcome goes to this socket only.</summary>
    private async Task DraftDefaultsAsync(WebSocket ws)
    {
        try
        {
            var cfg = SettingsStore.Load();
            var planner = cfg.RoutingMode == "task"
                ? TaskProfiles.Thinker.First(x => SettingsStore.GetApiKey(Models.ProviderOf(x)) != null)
                : cfg.LeadModel;
            var sheet = await DesignDefaults.DraftAsync(AgentSession.CreateClient(), planner, CancellationToken.None);
            await SendAsync(ws, new { type = "design_defaults", text = sheet, custom = DesignDefaults.IsCustom, drafted = true });
        }
        catch (Exception ex)
        {
            await SendAsync(ws, new { type = "design_defaults", error = "Could not draft the sheet: " + ex.Message });
        }
    }
}
