using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// The rule router and the model race. A request is judged for kind, size and
/// calculations; when no router model answers in time, the keyword rules decide.
public static class TaskRouter
{
    // Spoken to the router model: it answers with one line of JSON.
    private const string Instructions =
        """
        You route requests for a SOLIDWORKS CAD assistant. Reply with ONE line of JSON and nothing else:
        {"kind":"lookup|edit|new_part|new_assembly|drawing","size":"small|medium|large","calculations":true|false,"reason":"at most 12 words"}
        kind: lookup = a question, nothing is changed; edit = change an existing model; new_part / new_assembly = create one; drawing = a 2D drawing, its views, dimensions, GD&T, BOM or revision.
        size: small = one simple part (a plate, bracket, spacer, box) or a change to one or two features or dimensions; medium = a part with several features, or an assembly of up to about five parts; large = more than that.
        calculations: true ONLY when the engineer asks to size or verify something by engineering calculation (strength, stress, deflection, buckling, fatigue, thermal, tolerance stack-up, creepage/clearance, snap-fit forces, FEA, safety factors), or the design cannot be decided without one. Plain geometry with given or ordinary dimensions is false.
        """;

    /// <summary>
    /// The size is always "medium" because keywords cannot judge size; only the kind and the
    /// calculations flag come from the request text.
    /// </summary>
    public static RouteDecision ByRules(string request, string? activeType)
    {
        var s = TaskProfiles.Detect(request, activeType, null);
        var kind = s switch
        {
            Scenario.Lookup => "lookup",
            Scenario.NewPart => "new_part",
            Scenario.NewAssembly => "new_assembly",
            Scenario.NewDrawing or Scenario.EditDrawing => "drawing",
            _ => "edit",
        };
        // The calculations flag is true on any Hard match anywhere in the request, even one inside
        // a negation or a quoted sentence.
        return new RouteDecision(kind, "medium", Hard.IsMatch(request), "keyword rules", "rules");
    }

    /// The rule verdict for this turn: attachments say whether the request carries pictures.
    public static RouteDecision ByRules(string request, string? activeType, int attachments) =>
        ByRules(request, activeType) with { Pictures = attachments > 0 };

    // The router's words, if it sent any: the span from the first '{' to the last '}'.
    // Unknown kinds or sizes give no decision.
    public static RouteDecision? Parse(string text, string by)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // No '{', no '}', or a '}' only before the first '{' means the reply held no JSON.
        if (start < 0 || end <= start) return null;
        try
        {
            // Slicing from the first '{' to the last '}' drops prose or code fences around the
            // object. Two objects in one reply make the span unparseable, which gives null.
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            var r = doc.RootElement;
            string? Read(string k) =>
                r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            var kind = Read("kind");
            var size = Read("size");
            // Values must match exactly, case included: "Edit" or "huge" rejects the whole verdict
            // rather than falling back to a default.
            if (kind is not ("lookup" or "edit" or "new_part" or "new_assembly" or "drawing") ||
                size is not ("small" or "medium" or "large")) return null;
            // A JSON true or the string "true" counts; a missing key or any other value is false.
            var calculations = r.TryGetProperty("calculations", out var c) &&
                (c.ValueKind == JsonValueKind.True || (c.ValueKind == JsonValueKind.String && c.GetString() == "true"));
            return new RouteDecision(kind, size, calculations, Read("reason") ?? "", by);
        }
        catch (JsonException) { return null; }
    }

    /// Ask every usable router model at once and take the first usable verdict;
    /// if none answers within the timeout, fall back to the rules.
    public static async Task<RouteDecision> DecideAsync(
        ProviderClient client, Func<string, bool> usable, string request, string? activeType,
        int attachments, CancellationToken ct,
        Action<string, Usage>? onUsage = null)
    {
        var started = Stopwatch.StartNew();
        // Only the first 4000 characters go to the router, so a 10,000-character request is judged
        // on its opening 4000.
        var prompt = $"ACTIVE DOCUMENT: {activeType ?? "none or unknown"}\nATTACHMENTS: {attachments}\nREQUEST:\n{(request.Length > 4000 ? request[..4000] : request)}";
        // Linked to the caller's token, so either the caller or the timeout stops every pending
        // call.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        race.CancelAfter(Timeout);

        // ToList starts every call at once; this list is the race.
        var asked = Chain
            .Where(id => {
                // Models of an unusable provider are skipped; a model with no health record is
                // still asked.
                if (!usable(Models.ProviderOf(id))) return false;
                // A model whose answers are known to be unsound does not route.
                return !ModelHealth.Known(id, out var sound) || sound;
            })
            .Select(async id =>
            {
                // Any failure, including cancellation by the timeout or by a faster winner, yields
                // null, so that model just drops out.
                try
                {
                    var reply = await client.CreateAsync(new MessageCreateParams
                    {
                        Model = id,
                        MaxTokens = 300,
                        System = new List<TextBlockParam> { new TextBlockParam { Text = Instructions } },
                        Messages = [new MessageParam { Role = Role.User, Content = prompt }],
                    }, race.Token, effort: "low");
                    onUsage?.Invoke(id, reply.Usage);
                    var text = string.Concat(reply.Content.Select(b => b.TryPickText(out var t) ? t.Text : ""));
                    return Parse(text, Models.Get(id).Label);
                }
                catch { return null; }
            })
            .ToList();

        // A null result does not end the race; the loop waits on the rest until none remain. With
        // no usable model the list is empty and the rules decide at once.
        while (asked.Count > 0)
        {
            var done = await Task.WhenAny(asked);
            asked.Remove(done);
            if (await done is { } d)
            {
                // Stops the slower calls; their cancellation lands in the catch above.
                race.Cancel();
                // Parse knows nothing of attachments, so Pictures is set here.
                return d with { Seconds = started.Elapsed.TotalSeconds, Pictures = attachments > 0 };
            }
        }
        // A cancel by the caller surfaces as an exception; a timeout alone falls through to the
        // rules.
        ct.ThrowIfCancellationRequested();
        return ByRules(request, activeType, attachments) with { Seconds = started.Elapsed.TotalSeconds };
    }

    /// The router models, in order.
    public static readonly string[] Chain = ["gemini:gemini-3.8-flash", "openai:gpt-6-luna", "claude-haiku-4-5"];

    /// How long the race may take before the rules decide.
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The non-Latin stems sit outside the \b group, so they also match inside longer words.
    /// </summary>
    private static readonly Regex Hard = new(
        @"\b(calculat\w*|creepage|clearance|thermal|buckling|fatigue|snap.?fit|stress|deflection|tolerance stack|safety factor|high voltage|fea|simulation|strength|load case)\b|תרמי|מאמצ|זחילה|קריסה|חישוב",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// What the tools can reach right now: a linked project folder, the active
/// document's type, and whether any drawing is open.
public sealed record ToolState(bool ProjectLinked, string? ActiveType, bool DrawingOpen)
{
    /// Read from the bridge's context JSON; anything unreadable gives an unknown type.
    public static ToolState From(string? context, bool projectLinked)
    {
        try
        {
            // A null context parses as an empty string, which throws and lands in the catch.
            using var doc = JsonDocument.Parse(context ?? "");
            var root = doc.RootElement;
            var active = root.TryGetProperty("active_document", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            string? activeType = null;
            var drawingOpen = false;
            if (root.TryGetProperty("open_documents", out var open) && open.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in open.EnumerateArray())
                {
                    var type = item.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                    // Any open drawing counts, whether or not it is the active document.
                    if (type == "drawing") drawingOpen = true;
                    // A title that is not a string throws here, and the whole state falls back to
                    // unknown. With repeated titles the last match wins.
                    if (active != null && item.TryGetProperty("title", out var title) && title.GetString() == active)
                        activeType = type;
                }
            }
            return new ToolState(projectLinked, activeType, drawingOpen);
        }
        catch
        {
            return new ToolState(projectLinked, null, false);
        }
    }

    /// <summary>
    /// A null type leaves its slot empty, e.g. "True||False".
    /// </summary>
    public string Key => $"{ProjectLinked}|{ActiveType}|{DrawingOpen}";
}

/// Which tools can run in the current tool state. Tools that cannot are hidden
/// from the offered set, and the reason is the refusal's wording.
public static class ToolGate
{
    /// Off, every tool is offered.
    public static bool Enabled = true;

    private static readonly HashSet<string> ProjectTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "list_project_files", "read_project_file", "mark_files_covered",
        "read_prd", "write_prd", "update_prd_section",
        "write_calculation_sheet", "read_calculations",
    };

    private static readonly HashSet<string> AssemblyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "list_components", "get_mates", "check_interference", "get_bom",
    };

    private static readonly HashSet<string> ActiveDrawingTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "get_drawing_info", "drawing_check", "drawing_feature_checklist",
        "drawing_list_annotations", "drawing_review_packet", "drawing_dimension_scheme",
    };

    private static readonly HashSet<string> AnyDrawingTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "drawing_read", "drawing_compare",
    };

    /// Why this tool is hidden right now, or null. Project tools need a linked
    /// folder; inspection tools also need their document type or an open drawing.
    /// When the type is unknown, the inspection tools stay offered.
    public static string? Hidden(string tool, ToolState state, bool inspecting)
    {
        if (!Enabled) return null;

        // Project tools are hidden without a linked folder even when not inspecting.
        if (!state.ProjectLinked && ProjectTools.Contains(tool))
            return "No project folder is linked, so there are no project files, PRD or calculations to read or write. Work from the request and the models; link_project_folder links one when the engineer gives the folder.";

        // Past here only the inspection sets are judged, and only when the active type is known.
        if (!inspecting || state.ActiveType is null) return null;

        if (state.ActiveType != "assembly" && AssemblyTools.Contains(tool))
            return $"The active document is a {state.ActiveType}, not an assembly - {tool} reads the active assembly. For a component's parts use get_model_digest / get_model_context; an open assembly is listed in open_documents.";

        if (state.ActiveType != "drawing" && ActiveDrawingTools.Contains(tool))
            return $"The active document is a {state.ActiveType}, not a drawing - {tool} reads the active drawing{(state.DrawingOpen ? "; drawing_read reads any open drawing by name." : ".")}";

        // Needs an open drawing of any kind, not necessarily the active one.
        if (!state.DrawingOpen && AnyDrawingTools.Contains(tool))
            return $"No drawing is open.";

        return null;
    }

    /// The offered set for the tool state, in the definitions' order.
    public static List<SwAssistant.Host.Bridge.ToolDef> Filter(
        IEnumerable<SwAssistant.Host.Bridge.ToolDef> defs, ToolState state, bool inspecting)
        => defs.Where(d => Hidden(d.Name, state, inspecting) is null).ToList();
}
