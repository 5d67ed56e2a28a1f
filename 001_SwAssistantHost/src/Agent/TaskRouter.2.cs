using System.Text.Json;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Decides what kind of request this is and how much work it needs, before any model is asked
/// (see task-router.md). Two callers: the agent loop, which was sending a bare lookup through the
/// whole planner chain and regularly got nothing back, and the group runner, which needs the same
/// answer before it has read anything.
/// </summary>
public static class TaskRouter
{
    // Lookups first: a single short call, and a model that can't answer it is quickly replaced by
    // the next step down rather than by a planner.
    public static readonly string[] Chain = ["gemini:gemini-3.8-flash", "openai:gpt-6-luna", "claude-haiku-4-5"];

    /// <summary>
    /// The JSON line asked for here is exactly what Parse accepts; a new kind or size must be added
    /// to both.
    /// </summary>
    const string Instructions = """
        You route requests for a SOLIDWORKS CAD assistant. Reply with ONE line of JSON and nothing else:
        {"kind":"lookup|edit|new_part|new_assembly|drawing","size":"small|medium|large","calculations":true|false,"reason":"at most 12 words"}
        kind: lookup = a question, nothing is changed; edit = change an existing model; new_part / new_assembly = create one; drawing = a 2D drawing, its views, dimensions, GD&T, BOM or revision.
        size: small = one simple part (a plate, bracket, spacer, box) or a change to one or two features or dimensions; medium = a part with several features, or an assembly of up to about five parts; large = more than that.
        calculations: true ONLY when the engineer asks to size or verify something by engineering calculation (strength, stress, deflection, buckling, fatigue, thermal, tolerance stack-up, creepage/clearance, snap-fit forces, FEA, safety factors), or the design cannot be decided without one. Plain geometry with given or ordinary dimensions is false.
        """;

    /// <summary>How long to wait for an answer. A router that takes longer than the work it is
    /// routing has failed: the timeout falls through to the keyword rules.</summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(4);

    static readonly Regex Hard = new(
        @"\b(calculat\w*|creepage|clearance|thermal|buckling|fatigue|snap.?fit|stress|deflection|tolerance stack|safety factor|high voltage|fea|simulation|strength|load case)\b|תרמי|מאמצ|זחילה|קריסה|חישוב",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The keyword decision, always available. Size is unknown by rule, so it is "medium"
    /// and the planner's own read decides.</summary>
    public static RouteDecision ByRules(string request, string? activeType)
        => new(Profile(TaskProfiles.Detect(request, activeType)), "medium", Hard.IsMatch(request),
               "keyword rules", "rules", 0);

    static string Profile(Scenario s) => s switch
    {
        Scenario.Lookup => "lookup",
        Scenario.NewPart => "new_part",
        Scenario.NewAssembly => "new_assembly",
        Scenario.NewDrawing or Scenario.EditDrawing => "drawing",
        _ => "edit",
    };

    /// <summary>A reply, read strict: an unknown kind or size is refused. A malformed answer is
    /// the same as no answer.</summary>
    public static RouteDecision? Parse(string text, string by)
    {
        // Keeps only the span from the first '{' to the last '}', so text or fences around the
        // JSON are ignored.
        int a = text.IndexOf('{'), b = text.LastIndexOf('}');
        if (a < 0 || b <= a) return null;
        try
        {
            using var doc = JsonDocument.Parse(text[a..(b + 1)]);
            var r = doc.RootElement;
            string? kind = S(r, "kind"), size = S(r, "size");
            if (kind is not ("lookup" or "edit" or "new_part" or "new_assembly" or "drawing")) return null;
            if (size is not ("small" or "medium" or "large")) return null;
            bool calc = r.TryGetProperty("calculations", out var c)
                     && (c.ValueKind == JsonValueKind.True || (c.ValueKind == JsonValueKind.String && c.GetString() == "true"));
            return new RouteDecision(kind, size, calc, S(r, "reason") ?? "", by, 0);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The route for a request. Asks the router chain with the keyword decision waiting behind it:
    /// the first usable model that answers wins, and a request that gets no answer is decided by
    /// rules - so this never fails and never mixes the two answers (see task-router.md).
    /// </summary>
    public static async Task<RouteDecision> DecideAsync(
        ProviderClient client, Func<string, bool> usable, string request, string? activeType, int attachments,
        CancellationToken ct, Action<string, Usage>? onUsage = null)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        // Requests over 4000 characters are cut to their first 4000 before being sent.
        var prompt = $"ACTIVE DOCUMENT: {activeType ?? "none or unknown"}\nATTACHMENTS: {attachments}\nREQUEST:\n" + (request.Length > 4000 ? request[..4000] : request);
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers every model in the chain together, not each call on its own.
        race.CancelAfter(Timeout);

        // Models known to be down are skipped, and unchecked ones are tried. If every model is
        // filtered out, the list is empty and the rules decide at once.
        var asked = Chain.Where(id => usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id, out bool ok) || ok))
            .Select(async id =>
            {
                try
                {
                    var m = await client.CreateAsync(new MessageCreateParams
                    {
                        Model = id, MaxTokens = 300,
                        System = new List<TextBlockParam> { new TextBlockParam { Text = Instructions } },
                        Messages = [new MessageParam { Role = Role.User, Content = prompt }]
                    }, race.Token);
                    onUsage?.Invoke(id, m.Usage);
                    string text = string.Concat(m.Content.Select(b => b.TryPickText(out var t) ? t.Text : ""));
                    return Parse(text, Models.Get(id).Label);
                }
                catch { return null; }
            }).ToList();

        while (asked.Count > 0)
        {
            // Answers are taken in arrival order, and the first one that parses wins whatever its
            // place in the chain.
            var done = await Task.WhenAny(asked);
            asked.Remove(done);
            // Cancelling the race stops the calls still running once a winner is found.
            if (await done is { } decision) { race.Cancel(); return decision with { Seconds = started.Elapsed.TotalSeconds }; }
        }
        // A caller cancel surfaces as an exception here, and only the race's own timeout falls
        // back to the rules.
        ct.ThrowIfCancellationRequested();
        return ByRules(request, activeType) with { Seconds = started.Elapsed.TotalSeconds };
    }

    static string? S(JsonElement r, string key)
        => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
