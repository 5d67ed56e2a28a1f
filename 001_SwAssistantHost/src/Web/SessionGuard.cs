using SwAssistant.Host.Agent;

namespace SwAssistant.Host.Web;

/// <summary>Runs one piece of a conversation's work for the hub, unless it was already stopped.</summary>
public static class SessionGuard
{
    public static Task GuardAsync(IAgentUi ui, string what, CancellationToken ct, Func<Task> work)
    {
        ct.ThrowIfCancellationRequested();
        return work();
    }

    public static Task BuildGuardAsync(IAgentUi ui, CancellationToken ct, Func<Task> work) => GuardAsync(ui, "build", ct, work);
}
