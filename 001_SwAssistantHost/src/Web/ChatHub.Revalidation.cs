using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using SwAssistant.Host.Agent;

namespace SwAssistant.Host.Web;

/// <summary>Renderer connections. Pushes host events to every client and receives CommandResults.</summary>
public sealed partial class ChatHub : IAgentUi
{
    // License re-checks and the knowledge pack refresh run on this background loop instead of at every run.
    private async Task RevalidationLoopAsync()
    {
        // Each step has its own try, so a failed licence refresh does not skip the pack refresh.
        // Failures are swallowed and retried six hours later.
        while (true)
        {
            try { await Licensing.LicenseClient.RefreshAsync(); await BroadcastAsync(LicenseEvent()); } catch { }
            try { await Engineering.KnowledgePack.EnsureAsync(default); } catch { }
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }
}
