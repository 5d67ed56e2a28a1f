using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Quiet background warm-up. It prepares the client and, when routing is by task, checks
    /// each routed chain for a model that answers. It then sweeps the digests and lays out.
    /// Every step runs inside its own time bound, and no failure reaches the session.
    /// </summary>
    private async Task SweepPrepareAsync(QuietUi quiet, CancellationToken idle)
    {
        // The chain checks are started but not awaited, so they never hold up the sweep.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(idle);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            var (client, s) = await PrepareAsync(quiet, cts.Token, false);
            if (s.RoutingMode == "task" && !_metered)
                _ = Task.WhenAll(new[] { TaskProfiles.Builder, TaskProfiles.StrongBuilder, TaskProfiles.Lookups }.Select(async chain =>
                {
                    try
                    {
                        // Each chain stops at its first usable model that answers. No token is
                        // passed, because cts is disposed when this block exits while checks may
                        // still run.
                        foreach (var id in chain.Where(m => Usable(Models.ProviderOf(m))))
                            if (await ModelHealth.CheckAsync(client, id, CancellationToken.None)) break;
                    }
                    catch { }
                }));
            // Shares the 30-second token with prepare, so a slow prepare shortens the sweep.
            await SweepDigestsAsync(quiet, cts.Token, 25000);
        }
        catch { }
        // A separate block, so layout still gets its own 40-second bound after prepare or the
        // sweep fails or times out.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(idle);
            cts.CancelAfter(TimeSpan.FromSeconds(40));
            await LayoutAsync(quiet, cts.Token);
        }
        catch { }
    }

    /// <summary>
    /// A task is about to start: connect SolidWorks now, in the quiet between turns.
    /// Best-effort and background: the task it warms for is already on its way to the model.
    /// </summary>
    public void WarmUp()
    {
        // Only one warm-up runs per session. It is also skipped when the bridge is not connected,
        // since there is nothing to reach SolidWorks through.
        if (_warm is not null || !_bridge.IsConnected) return;
        var quiet = new QuietUi(); var idle = BackgroundToken();
        _warm = Task.Run(async () =>
        {
            try { await PrepareAsync(quiet, idle, false); }
            catch { /* best-effort - the task that follows connects on its own terms */ }
        });
    }
}
