namespace SwAssistant.Host.Agent;

using System.Text.Json;

/// <summary>Invisible "what comes next" request: it never enters history, can be missing, and never blocks the request.</summary>
public static class NextSuggestions
{
    public static TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>Everything the user might want, not just what we already do - suggestions are free text acted on as ordinary requests.</summary>
    internal const string Instructions = "You suggest what a mechanical engineer would most likely ask their CAD assistant to do NEXT in SOLIDWORKS, after the request and result below. Reply with ONE JSON line and nothing else: {\"next\":[\"...\",\"...\"]} - exactly two suggestions, each an instruction of at most six words that the assistant can carry out on the model as it is now (a change, an addition, a drawing, a check). Concrete and different from each other; never a question, never a repeat of what was just done, never something the result says failed. Write them in the language of the request.";

    /// <summary>Up to two clean suggestions out of a model reply, empty when there is nothing safe to show.</summary>
    public static List<string> Parse(string text)
    {
        // Slices from the first '{' to the last '}', so text around the JSON is tolerated.
        int a = text.IndexOf('{'), b = text.LastIndexOf('}');
        // No braces, or braces out of order, means nothing to show.
        if (a < 0 || b <= a) return new();
        try
        {
            using var doc = JsonDocument.Parse(text[a..(b + 1)]);
            if (!doc.RootElement.TryGetProperty("next", out var arr) || arr.ValueKind != JsonValueKind.Array) return new();
            // Trailing dots are trimmed before the checks: 3–60 characters, at most 8 words.
            // Duplicates are dropped before Take(2), so they never use up a slot.
            return arr.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!.Trim().TrimEnd('.'))
                .Where(x => x.Length is > 2 and <= 60 && x.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 8 && !x.EndsWith('?'))  // instructions only, not questions
                .Distinct(StringComparer.OrdinalIgnoreCase)  // from the first entry on, not just the first two
                .Take(2)
                .ToList();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>One attempt per chain model that may run RIGHT NOW (usable and ModelHealth not Exhausted), answered by whichever lands a clean pair first and cancels the rest.</summary>
    public static async Task<List<string>> AskAsync(ProviderClient client, Func<string, bool> usable, string request, string result, CancellationToken ct, Action<string, Anthropic.Models.Messages.Usage?>? onUsage = null)
    {
        // n counts UTF-16 chars; the ellipsis comes on top of it.
        string Cap(string s, int n) => s.Length > n ? s[..n] + "…" : s;
        string prompt = $"REQUEST:\n{Cap(request, 1500)}\n\nRESULT:\n{Cap(result, 2500)}";
        // Linked so both caller cancellation and the timeout stop every attempt. Cancelling it
        // also stops the losers.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One budget for the whole race, not per model.
        race.CancelAfter(Timeout);
        // A model with no health entry is still asked; one with an entry only when its flag is
        // true. ToList starts every call at once and fixes the set; re-enumerating would send new
        // requests.
        var asked = TaskRouter.Chain                                            // same order as the loop, minus today's exhausted tabs
            .Where(id => usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id, out bool e) || e))
            .Select(async id =>
            {
                try
                {
                    // 120 tokens is enough for one short JSON line.
                    var msg = await client.CreateAsync(new()
                    {
                        Model = id, MaxTokens = 120,
                        System = new List<Anthropic.Models.Messages.TextBlockParam> { new() { Text = Instructions } },
                        Messages = [new() { Role = Anthropic.Models.Messages.Role.User, Content = prompt }],
                    }, race.Token, "low", new object(), null);   // low effort: the caller only reads the short reply
                    onUsage?.Invoke(id, msg.Usage);   // metered before the pair parses: cancelled tabs and model-error lines still bill
                    // Only text blocks count; any other block adds an empty string.
                    return Parse(string.Concat(msg.Content.Select(b => b.TryPickText(out var t) ? t.Text : "")));
                }
                catch { return new List<string>(); }   // timeout, error, or loser cancelled: nothing to show, never blocks the request
            })
            .ToList();
        // The first non-empty result wins, even a single suggestion. Attempts still in flight may
        // call onUsage after this returns.
        while (asked.Count > 0)
        {
            var finished = await Task.WhenAny(asked);
            asked.Remove(finished);
            // Never throws, since every attempt catches its own errors.
            var pair = await finished;
            if (pair is { Count: > 0 })
            {
                race.Cancel();
                return pair;
            }
        }
        // Every attempt failed, timed out or had nothing usable.
        return new();
    }
}
