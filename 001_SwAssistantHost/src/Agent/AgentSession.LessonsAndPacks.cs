using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;
/// <summary>
/// One conversation with the agent: its message history and its execution loop. The agent
/// is an enabling process, not a question-answerer - it KNOWS SolidWorks (the reference and
/// the SydaVik engineering vault are always in the prompt, so it never needs a search tool
/// for knowledge), DECOMPOSES every request into mechanical steps, DRIVES the API through a
/// tightly described tool set, and can EXECUTE on screen through Claude computer use when the
/// API is not enough. Tool handlers cover the app and the bridge, so asking a question costs
/// one small local call instead of an agent loop with tool access; a request is decomposed
/// and plan-checked before it runs, and a failed step is diagnosed, rerun at medium effort,
/// then recovered at high effort - each with its evidence - before the assistant reports the
/// request done-but-flagged or stopped.
/// </summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// One cheap gathering call to the API, used for tracing and distilling lessons - the tier
    /// that must never spend the reasoning model's tokens, and never try to drive the application.
    /// The first healthy of Sonnet, Haiku and the scout model, and nothing at all when none is there.
    /// </summary>
    private async Task<(JsonObject answer, string model)> AskCheapAsync(
        string prompt, string step, int maxTokens)
    {
        // One 45-second budget for the whole call; its cancellation surfaces as an exception that
        // the callers catch.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var candidates = new[] { "claude-sonnet-5-5", "claude-haiku-5-5", _settings?.ScoutModel ?? "" }
            .Where(x => x.Length > 0).ToArray();
        // With no healthy candidate the caller gets a null answer and "none", and no request is
        // made.
        var modelId = FirstHealthy(candidates);
        if (modelId is null) return (null, "none");

        var model = Models.Get(modelId);
        var started = Stopwatch.StartNew();
        var response = await _client.CreateAsync(new MessageCreateParams
        {
            Model = model.Id,
            MaxTokens = maxTokens,
            Messages = [new() { Role = Role.User, Content = prompt }],
        }, cts.Token, "low", new object(), null);

        ApiRequestLog.Append(ConversationId, step, model, "low",
            1, started.ElapsedMilliseconds, response.Usage, response.StopReason?.ToString() ?? "unknown");
        // Always metered as "scout", whichever candidate answered.
        Meter("scout", model.Id, response.Usage, _current, null, ProviderClient.ViaSubscription(response));

        var text = new System.Text.StringBuilder();
        foreach (var block in response.Content)
            if (block.TryPickText(out var t)) text.Append(t.Text);
        return (Lessons.ParseAnswer(text.ToString()), model.Label);
    }
    /// <summary>
    /// The context a specialist is given for this run: the lessons for the run's kinds, the
    /// engineering guidance and the part analysis. What was given is traced, so the run can be
    /// scored against it.
    /// </summary>
    private string LessonsFor(string role)
    {
        // With no run being learned from, only the part analysis is given and nothing is traced.
        if (_lessonRun is null) return PartAnalysisFor(role);
        // At most six lessons, chosen for the run's kinds.
        var given = Lessons.For(_lessonRun.Kinds, 6, _lessonRun);
        if (given.Count > 0)
            RunTrace.Append(
            ConversationId, "app", "-", 0, "(lessons given)", false, 0L,
            role + ": " + string.Join(", ", given.Select(l => l.Id)));
        var notes = "";
        try
        {
            // When the rules of thumb are available they are the engineering guidance for this
            // run's kinds; otherwise the engineering notes are given.
            notes = RulesOfThumb.Available
                ? RulesOfThumb.Prompt(_lessonRun.Kinds, role, _lessonRun)
                : EngineeringNotes.Prompt(_lessonRun.Kinds, role);
            if (RulesOfThumb.Available && _lessonRun.GivenRules.Count > 0)
                RunTrace.Append(
                ConversationId, "app", "-", 0, "(rules of thumb given)", false, 0L,
                role + ": " + string.Join(", ", _lessonRun.GivenRules.OrderBy(x => x)));
        }
        catch { }
        // The order is fixed: lessons, then engineering guidance, then the part analysis.
        return Lessons.Prompt(given, role) + notes + PartAnalysisFor(role);
    }
    /// <summary>Record a tool step into the run's OUTCOME - the whole trace, on both tiers.</summary>
    private void NoteTool(string role, string tool, object input, bool error, string line)
    {
        if (_lessonRun is null) return;
        // A failure to serialize or record is swallowed, so tracing never breaks a tool step.
        try { _lessonRun.Tool(role, tool, JsonSerializer.SerializeToElement(input), error, line); }
        catch { }
    }
    /// <summary>Record an in-flight mistake into the outcome (the cheap deterministic tier).</summary>
    private void NoteMistake(string kind, string role, string detail) => _lessonRun?.Event(kind, role, detail);

    /// <summary>
    /// Learn from the finished run: the run's mistakes are traced against the rules of thumb,
    /// and those the rules do not cover are distilled into lessons by a cheap model. With no
    /// cheap model reachable the deterministic extract records the run instead.
    /// </summary>
    private async Task LearnFromRunAsync(string outcome, IAgentUi ui)
    {
        // The run is taken and cleared before any await, so a run is learned from at most once,
        // and NoteTool and NoteMistake record nothing from here on.
        var run = _lessonRun; _lessonRun = null;
        if (run is null) return;

        run.Outcome(outcome);
        double seconds = _lessonClock.Elapsed.TotalSeconds;
        decimal cost = _current?.Cost ?? 0m;

        JsonObject distilled = null;
        string by = "none";
        RulesOfThumb.Result rot = null;
        // Stays empty when no trace is asked for or the trace fails, so every mistake then counts
        // as uncovered and goes to the distilling step.
        HashSet<LessonRun.Mistake> covered = [];
        try
        {
            JsonObject traced = null;
            List<LessonRun.Mistake> traceList = null;
            if (RulesOfThumb.TracePrompt(run) is (var tracePrompt, var asked))
            {
                ui.Emit(new { type = "activity", text = "Checking this run's mistakes against the engineering notes" });
                traceList = asked;
                try { (traced, _) = await AskCheapAsync(tracePrompt, "rules-of-thumb", 6000); }
                catch (Exception ex)
                {
                    RunTrace.Append(
                ConversationId, "app", "-", 0, "(rules of thumb)", true, 0L,
                "the model could not trace the mistakes: " + ex.Message);
                }
                covered = RulesOfThumb.Covered(traced, asked);
            }
            // Rules are applied with a trace, or when there were no mistakes to trace; with
            // mistakes but no trace they stay untouched, and the skip is logged only when a trace
            // was asked for.
            if (RulesOfThumb.Available && (traced != null || run.Mistakes.Count == 0))
                rot = RulesOfThumb.Apply(run, traced, traceList);
            // A trace was asked for but none came back: nothing is counted.
            else if (traceList != null)
                RunTrace.Append(
                ConversationId, "app", "-", 0, "(rules of thumb)", true, 0L,
                "no usable trace came back - nothing counted");
        }
        catch (Exception ex)
        {
            RunTrace.Append(
                ConversationId, "app", "-", 0, "(rules of thumb)", true, 0L,
                "could not update the rules of thumb: " + ex.Message);
        }
        if (rot is not null && (rot.Changes.Count > 0 || rot.Held > 0))
            RunTrace.Append(
                ConversationId, "app", "-", 0, "(rules of thumb)", false, 0L,
                $"{rot.Expanded} expanded, {rot.Promoted} promoted, {rot.Added} written from the notes, {rot.Held} held: {string.Join(" | ", rot.Changes)}");

        // The model distils only the mistakes the rules of thumb left uncovered.
        if (run.Mistakes.Any(m => !covered.Contains(m)))
        {
            try
            {
                ui.Emit(new { type = "activity", text = "Learning from this run's mistakes" });
                var universe = Lessons.All()
                    .Where(l => !l.Off && (run.Kinds.Contains(l.Kind) || l.Kind == "general")).ToList();
                (distilled, by) = await AskCheapAsync(Lessons.DistillPrompt(run, universe, outcome, covered), "lessons", 8000);
                // A reply that does not parse gives a null answer, so the label is reset rather
                // than crediting a model that produced nothing.
                if (distilled is null) by = "none";
            }
            catch (Exception ex)
            {
                RunTrace.Append(
                    ConversationId, "app", "-", 0, "(lessons)", true, 0L,
                    "the model could not distil the lessons: " + ex.Message);
            }
            if (distilled is null)
            {
                // The deterministic extract stands in for the model, so the run's mistakes are
                // still recorded.
                distilled = Lessons.Fallback(run);
                by = "app";
            }
        }
        // Nothing to distil: an empty answer, so the run is still scored.
        if (distilled is null)
            distilled = new JsonObject { ["lessons"] = new JsonArray(), ["repeated"] = new JsonArray() };

        Lessons.Learned outcomeOne;
        // A failure to save ends the learning here, with no summary shown to the user.
        try { outcomeOne = Lessons.Apply(run, distilled, outcome, seconds, cost); }
        catch (Exception ex)
        {
            RunTrace.Append(
                ConversationId, "app", "-", 0, "(lessons)", true, 0L,
                "could not save the lessons: " + ex.Message);
            return;
        }
        RunTrace.Append(
            ConversationId, "app", "-", 0, "(lessons)", false, 0L,
            $"{run.Mistakes.Count} mistakes; {outcomeOne.NewLessons} new lessons, {outcomeOne.Repeated} repeated, {outcomeOne.Avoided} held (by {by}): "
            + string.Join(" | ", outcomeOne.NewRules.Concat(
                outcomeOne.RepeatedRules.Select(r => "REPEATED " + r))));
        // Gaps in the application itself, for its developers.
        int appGaps = outcomeOne.AppGaps?.Count ?? 0;
        if (appGaps > 0)
            RunTrace.Append(
                ConversationId, "app", "-", 0, "(app gaps)", false, 0L,
                string.Join(" | ", outcomeOne.AppGaps));

        // Only expanded, promoted or added rules count as new thinking; held rules alone do not.
        bool thinking = rot is not null && rot.Expanded + rot.Promoted + rot.Added > 0;
        // Each part only when it is there - a run with nothing learned says nothing.
        if (outcomeOne.NewLessons == 0 && outcomeOne.Repeated == 0 && appGaps == 0 && !thinking) return;
        var sb = new System.Text.StringBuilder("_Learned from this run");
        sb.Append($" ({run.Mistakes.Count} mistake{(run.Mistakes.Count == 1 ? "" : "s")}): ");
        var counts = new List<string>();
        if (outcomeOne.NewLessons > 0)
            counts.Add($"{outcomeOne.NewLessons} new lesson{(outcomeOne.NewLessons == 1 ? "" : "s")}");
        if (outcomeOne.Repeated > 0)
            counts.Add($"{outcomeOne.Repeated} earlier lesson{(outcomeOne.Repeated == 1 ? "" : "s")} not yet held");
        if (outcomeOne.Avoided > 0)
            counts.Add($"{outcomeOne.Avoided} held");
        if (thinking)
        {
            var t = new List<string>();
            if (rot.Expanded > 0) t.Add($"{rot.Expanded} made clearer");
            if (rot.Promoted > 0) t.Add($"{rot.Promoted} moved up from the notes");
            if (rot.Added > 0) t.Add($"{rot.Added} written from the notes");
            counts.Add("rules of thumb: " + string.Join(", ", t));
        }
        if (appGaps > 0)
            counts.Add($"{appGaps} gap{(appGaps == 1 ? "" : "s")} in SydaVik itself noted for its developers");
        sb.Append(string.Join(", ", counts)).Append("._");
        // At most five new rules and five rule changes are listed under the summary.
        foreach (var r in outcomeOne.NewRules.Take(5)) sb.Append("\n- ").Append(r);
        if (rot is not null)
            foreach (var c in rot.Changes.Take(5)) sb.Append("\n- ").Append(c);
        ui.Emit(new { type = "assistant", text = sb.ToString() });
    }
    // ===== Tool packs ==========================================================

    /// <summary>
    /// Pick the packs a request EXERCISES for the executor: detected from the request, the
    /// decomposed plan and the known part type (ToolPacks - the packs stay small because
    /// every tool in the live list is paid for by every call). Only the bridged executor
    /// gets packs; with packs off, no bridge tools or a cursor-only session there is no live
    /// set at all.
    /// </summary>
    private void UsePacks(string request, JsonElement? plan, IAgentUi ui)
    {
        if (!ToolPacks.Enabled || _execDefs.Count == 0 || CursorOnly) { _execLive = null; return; }
        // Packs are only ever added here, so the set grows across the requests of a session.
        _packs.UnionWith(ToolPacks.For(request, plan, ActiveKind() ?? _requestDoc?.Item2));
        // The screen is `cursor`'s; a session where desktop control is off never loads it.
        if (!_settings.AllowUiControl) _packs.Remove("cursor");
        RebuildLive();
        // Math.Max keeps an empty catalogue from dividing by zero, and integer division truncates:
        // a live size of 9,999 against 40,000 reports 24 %.
        int full = ToolPacks.Size(_execDefs), live = ToolPacks.Size(ToolPacks.Select(_execDefs, _packs));
        RunTrace.Append(
                ConversationId, "app", "-", 0, "(tool packs)", false, 0L,
                $"core + {(_packs.Count > 0 ? string.Join(", ", _packs.OrderBy(x => x)) : "nothing")}: {_execLiveNames.Count} of {_execDefs.Count} tools, {live * 100 / Math.Max(1, full)} % of the catalogue's size");
    }

    /// <summary>
    /// Rebuild the live list from what the packs (and the turn's tool state) allow. The wire
    /// bytes change ONLY here - never inside the tool loop - so one prompt-cache write per
    /// step that ADDED something, and reads for the rest of the task.
    /// </summary>
    private void RebuildLive()
    {
        var defs = ToolGate.Filter(ToolPacks.Select(_execDefs, _packs), CurrentToolState(), false);
        var loader = ToolPacks.Loader(_execDefs, _packs);
        // The loader is added after the gate filter, so it is never filtered out.
        if (loader is not null) defs.Add(loader);
        var next = BuildTools(defs);
        // The same list object is refilled rather than replaced, so anything already holding
        // _execLive sees the new tools without taking the reference again.
        _execLive ??= [];
        _execLive.Clear();
        _execLive.AddRange(next);
        _execLiveNames = defs.Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The load_tools macro: add whole packs to the live list, by pack name.
    /// </summary>
    private string LoadPacks(IEnumerable<string> names)
    {
        var added = new List<string>();
        foreach (var n in names.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            // The known-name check short-circuits, so an unknown name is never added, and Add
            // returning false skips a pack that is already loaded.
            if (ToolPacks.Names.Contains(n, StringComparer.OrdinalIgnoreCase) && _packs.Add(n))
                added.Add(n);
        }
        if (added.Count == 0) return "Nothing to load: those packs are already in your tool list.";
        RebuildLive();
        var now = _execDefs.Where(d => added.Contains(ToolPacks.PackOf(d.Name) ?? "", StringComparer.OrdinalIgnoreCase))
            .Select(d => d.Name);
        RunTrace.Append(
                ConversationId, "app", "-", 0, "(tool packs)", false, 0L,
                "loaded " + string.Join(", ", added));
        return $"Loaded {string.Join(", ", added)}: {string.Join(", ", now)}. "
            + $"They are in your tool list now - call them from your next step on.";
    }
    /// <summary>
    /// The step-level UI fallback for the ENABLING process: while the machine's cursor can be
    /// used (not cursor-only, desktop control allowed, ui_action among the tools), appended to
    /// the steps the API could not do - "one step on screen the way an engineer would". The
    /// cursor pack is loaded when it is not yet. With the pieces missing there is no fallback.
    /// </summary>
    private string CursorFallback()
    {
        if (CursorOnly || _settings?.AllowUiControl != true
            || !_execDefs.Any(d => d.Name == "ui_action"))
            return null;
        // With no live set there is nothing to add the cursor pack to.
        if (_execLive is not null && !_packs.Contains("cursor"))
            LoadPacks(["cursor"]);
        return "If the API cannot do this step, do THIS ONE STEP on screen the way an "
            + "engineer would: ui_screenshot, then ui_action one action at a time with a "
            + "short 'purpose' (the engineer sees your cursor and its label), check the "
            + "result in the returned screenshot, then go on with the API tools for the "
            + "rest. Do not redo steps that worked.";
    }

    /// <summary>
    /// Intercept the pack META-calls before they reach the bridge: load_tools (the macro the
    /// prompt always carries), and auto-loading when the executor calls a tool from a pack not
    /// loaded for this run. Null = an ordinary call, taken the usual way.
    /// </summary>
    private ToolOutput PackCall(string role, string tool, JsonElement input)
    {
        // Only the executor with a live set uses packs; every other call goes the usual way.
        if (role != "executor" || _execLive is null || CursorOnly) return null;
        if (tool == "load_tools")
        {
            // Only string elements are taken; non-object input or a missing "packs" array gives an
            // empty list, answered with the packs not loaded yet.
            List<string> want = input.ValueKind == JsonValueKind.Object
                && input.TryGetProperty("packs", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToList()
                : [];
            // The second argument is true only when no pack was named.
            return ToolOutput.Text(want.Count == 0
                ? "Name the packs to load: " + string.Join(", ", ToolPacks.Names.Where(n => !_packs.Contains(n))) + "."
                : LoadPacks(want), want.Count == 0);
        }
        // A known tool from a pack not loaded yet: load the pack and have the executor call it
        // again. An unknown name is left to the bridge.
        if (!_execLiveNames.Contains(tool) && ToolPacks.PackOf(tool) is { } pack
            && _execDefs.Any(d => d.Name == tool))
        {
            // The tool itself is not run on this call: the executor must call it again now that it
            // is in the list.
            LoadPacks([pack]);
            return ToolOutput.Text(
                $"{tool} belongs to the '{pack}' tools, which were not loaded for this task. "
                + $"They are loaded now: call {tool} again - its arguments are in your tool list.", true);
        }
        return null;
    }

    // ===== Understanding before acting ==========================================

    /// <summary>
    /// The part a request names as a file - the token the user typed, e.g. "FREECAD-INTEGRATION.SLDPRT"
    /// or "Bracket.sldasm". Spaces are allowed inside quotes; the extension is matched
    /// case-insensitively.
    /// </summary>
    internal static string NamedModel(string request)
    {
        // A quoted name may hold spaces; an unquoted one stops at whitespace, quotes or angle
        // brackets, and the trailing \b rejects "Part.sldprtx". For example, open "My Part.SLDPRT"
        // gives My Part.SLDPRT.
        var m = Regex.Match(request ?? "",
            @"""([^""]+\.(?:sldprt|sldasm))""|([^\s""'<>]+\.(?:sldprt|sldasm))\b",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        // Group 1 is the quoted form and group 2 the bare token; exactly one of them matched.
        return m.Groups[1].Success ? m.Groups[1].Value! : m.Groups[2].Value!;
    }

    /// <summary>
    /// The feature-tree survey, taken once for the part the spec names - BEFORE the plan, so the
    /// planner decomposes from the part's actual features.
    /// </summary>
    private async Task EnsureSurveyAsync(JsonObject spec, IAgentUi ui, CancellationToken ct)
    {
        // The survey is taken at most once per session: a stored survey short-circuits every later
        // call.
        if (_partSurvey is not null || !SolidWorksToolsAvailable || CursorOnly) return;
        // Cancellation still propagates; any other failure leaves _partSurvey null, so the survey
        // is tried again on the next call.
        try
        {
            var path = spec["model_path"]?.ToString();
            if (!string.IsNullOrWhiteSpace(path))
                await AppToolAsync("open_document", new { path }, "return", ui, ct);
            var (ok, text) = await AppToolAsync("part_feature_survey", new { }, "return", ui, ct);
            if (!ok && text.TrimStart().StartsWith("{")
                && JsonNode.Parse(text) is JsonObject obj)
                _partSurvey = obj;
        }
        catch (OperationCanceledException) { throw; }
        catch { /* the executor reconnoitres with the tools itself */ }
    }
}
