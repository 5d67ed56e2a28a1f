using Anthropic;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Remembers which models are reachable, so a run doesn't throw the same request at the same dead
/// provider every round (see model-guidance.md, "Dead chain members"). An outage doesn't clear up
/// between one model call and the next, but within a run nothing should have to find out twice.
/// Keyed by model id, with a time-to-live. In-memory only: a fresh launch checks everything again.
/// </summary>
public static class ModelHealth
{
    /// <summary>
    /// Guarded by locking on the dictionary itself, so every reader and writer must take the same
    /// lock.
    /// </summary>
    static readonly Dictionary<string, (DateTime Until, bool Ok, string Why)> State = new();

    /// <summary>How long to wait, before deciding a model is down. A model owed an answer must be
    /// allowed to produce one: a timeout that fires on some other deadline reads as "down", the run
    /// falls through to the next model, and the work is discarded for nothing. One round of chain
    /// repair costs more than the wait.</summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>What's known about a model, without spending a call: ok, and whether the last
    /// answer is still fresh enough to trust.</summary>
    public static bool Known(string id, out bool ok)
    {
        lock (State)
        {
            // An expired entry counts as unknown, never as down, so a model is checked again once
            // its TTL passes.
            if (State.TryGetValue(id, out var s) && s.Until > DateTime.UtcNow)
            {
                ok = s.Ok;
                return true;
            }
        }
        // Unknown reads as ok, so callers that filter on Known let unchecked models through.
        ok = true;
        return false;
    }

    /// <summary>Why it's marked down, if it is and we still believe that.</summary>
    public static string? Problem(string id)
    {
        lock (State)
            return State.TryGetValue(id, out var s) && s.Until > DateTime.UtcNow && !s.Ok ? s.Why : null;
    }

    public static void Mark(string id, bool ok, string reason, TimeSpan ttl)
    {
        lock (State) State[id] = (DateTime.UtcNow + ttl, ok, reason);
    }

    public static void Reset()
    {
        lock (State) State.Clear();
    }

    /// <summary>
    /// Is the model reachable? A cheap call with a hard deadline, run once per model per TTL. Any
    /// provider exception counts as unhealthy: the escalation loop already treats those as "try the
    /// next model", which is the whole point.
    /// </summary>
    public static async Task<bool> CheckAsync(ProviderClient client, string id, CancellationToken ct)
    {
        if (Known(id, out var ok)) return ok;
        // The linked source lets the deadline cancel the call while the caller's own token still
        // cancels it too.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            limit.CancelAfter(Timeout);
            await client.CreateAsync(new MessageCreateParams
            {
                Model = id,
                MaxTokens = 64,
                Messages = [new MessageParam { Role = Role.User, Content = "Health check: reply with the word OK." }],
            }, limit.Token);
            Mark(id, true, "ok", TimeSpan.FromMinutes(20));
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Mark(id, false, $"no answer in {Timeout.TotalSeconds:0} s", TimeSpan.FromMinutes(5));
            return false;
        }
        catch (OperationCanceledException)
        {
            throw; // the caller asked to stop: don't record that as the model's fault
        }
        catch (BilledResponseException)
        {
            // The call is billed, and a billed answer needs no repair: a wrong shape is still a
            // live provider.
            Mark(id, true, "ok", TimeSpan.FromMinutes(20));
            return true;
        }
        catch (CreditExhaustedException)
        {
            throw; // billing is the one failure a retry can't fix: the run must stop, not repair
        }
        catch (ProviderLimitException lim)
        {
            // Not a model fault: a connection the process ruled out, or the provider pushing back.
            // A connection that died on the way is worth retrying sooner.
            int minutes = lim.Kind == "connection failure" ? 2 : (lim.Kind == "rate limit" || lim.Kind == "overloaded") ? 5 : 60;
            Mark(id, false, lim.Kind, TimeSpan.FromMinutes(minutes));
            return false;
        }
        catch (Exception e)
        {
            // The reason is cut to 120 characters to keep the stored text short.
            Mark(id, false, e.Message.Length > 120 ? e.Message[..120] : e.Message, TimeSpan.FromMinutes(30));
            return false;
        }
    }
}
