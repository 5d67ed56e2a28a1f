using System.Text;
using System.Text.Json;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;
using SwAssistant.Host.Bridge;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

/// <summary>Internal mechanics of the agent loop: snapshots, meter, preparation and building.</summary>
public sealed partial class AgentSession
{
    /// <summary>Open documents and connection state gathered read-only, so the model need not spend
    /// rounds discovering the scene by calling get_status and get_feature_tree itself.</summary>
    private async Task<string> SnapshotAsync(IAgentUi ui, CancellationToken ct, bool digests = true)
    {
        if (!SolidWorksToolsAvailable) return "";
        // The id ties the UI's tool_call and tool_result events together.
        var id = "snap_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "model_snapshot", input = new { }, role = "app" });
        // The model's current focus comes first and is never clipped.
        string? active;
        if (_readAllowed.Contains("get_model_context"))
        {
            ToolOutput r;
            try
            {
                r = FromBridge(await CallBridgeAsync("get_model_context", JsonSerializer.SerializeToElement(new { limit = 50 }), "return", ct));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The context is an aid: say it failed and let the lead work the documented way.
                ui.Emit(new { type = "tool_result", id, isError = true, text = "Model context unavailable: " + ex.Message, images = Array.Empty<string>() });
                // The note replaces the snapshot, so the request goes on without context instead
                // of failing.
                return $"\nAUTOMATIC MODEL CONTEXT UNAVAILABLE ({ex.Message}). Inspect with read-only tools before planning.\n";
            }
            active = string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text));
            ui.Emit(new { type = "tool_result", id, isError = r.IsError, text = active, images = Array.Empty<string>() });
            _activeTitle = ActiveTitle(active);
            // A failed context read leaves the previous tool state in place.
            if (!r.IsError) _toolState = ToolState.From(active, _project.Root != null);
            var approval = _settings?.PlanApproval == "quick"
                ? "Decide what is still open yourself (design defaults, then engineering judgement) and list it as an assumption."
                : "Ask up to three grouped questions for unresolved function, fit/load/process, and standard/tolerance budget.";
            var project = ProjectLine();
            // Project priors from an already-compared family assembly are background, not instruction.
            var priors = digests ? DigestContents(ui) : "";
            // The document choice happens in code, not in the model.
            var focus = await ActiveDrawingAsync(active, ct);
            var layout = await LayoutAsync(ui, ct);
            var aware = WorkingNote();
            var designStd = await DesignRulesBriefAsync(ct);
            return $"\nPROJECT: {project}{priors}\n"
                 + "AUTOMATIC MODEL AND BACKGROUND ASSEMBLY CONTEXT (no model calls):\n"
                 + $"{active}\nReuse these facts; query only missing/partial records. Mates indicate candidate interfaces. {approval} Keep the parent assembly open.\n"
                 + focus + layout + aware + designStd;
        }
        // Used when get_model_context is not allowed: four fixed read tools, each clipped to its
        // own character limit.
        var parts = new StringBuilder();
        foreach (var (tool, cap) in new[] { ("get_status", 1500), ("get_active_doc", 3000),
                                            ("get_feature_tree", 7000), ("get_selection", 1500) })
        {
            try
            {
                var r = FromBridge(await CallBridgeAsync(tool, JsonSerializer.SerializeToElement(new { }), "return", ct));
                var text = string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text));
                // For example, a 9000-character feature tree keeps its first 7000 characters plus
                // the note.
                if (text.Length > cap) text = text[..cap] + $"… (truncated - ask the scout for the rest of {tool})";
                parts.Append($"## {tool}\n{text}\n\n");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { parts.Append($"## {tool} - unavailable: {ex.Message}\n\n"); }
        }
        active = parts.ToString().TrimEnd();
        ui.Emit(new { type = "tool_result", id, isError = false, text = active, images = Array.Empty<string>() });
        return $"\nPROJECT: {ProjectLine()}{(digests ? DigestContents(ui) : "")}\nCURRENT SOLIDWORKS STATE (read automatically just now - do not query these again):\n{active}\n";
    }

    /// <summary>What the main chat is doing, for the side-chat awareness note in every prompt.</summary>
    private string MainState()
    {
        var s = new StringBuilder();
        if (_activeRequest != null) s.Append("\nIN PROGRESS right now in the main chat: " + _activeRequest);
        if (_pending != null) s.Append("\nREQUEST BEING PLANNED: " + _pending.Request + "\nPLAN WAITING FOR THE ENGINEER'S APPROVAL:\n" + PlanForPrompt(_pending.Plan));
        return s.ToString();
    }

    // -------------------------------------------------------------------- cost meter

    public object MeterEvent()
    {
        var e = Entitlement.Current;
        var g = e.Metered ? GatewayConfig.Last : null;
        // Gateway figures appear only for metered buyers; otherwise currency falls back to the
        // entitlement's own.
        return new { type = "meter", conversation = _conversation.Totals(), request = _current?.Totals(), running = _current != null,
            billing = new { metered = e.Metered, blackBox = e.BlackBox(_settings ?? SettingsStore.Load()), currency = g?.Currency ?? e.Currency, available = g?.Available, lowBalance = g?.LowBalance ?? false, userMonthSpent = g?.UserMonthSpent, userMonthlyCap = g?.UserMonthlyCap } };
    }

    private void EndRequest(IAgentUi ui, UsageMeter meter, string request)
    {
        ui.Emit(meter.Summary());
        // _current is cleared before the meter event, so it reports running = false.
        _current = null; _docTarget = null;
        ui.Emit(MeterEvent());
        UsageLog.Append(ConversationId, request, meter);
        // Fire-and-forget: SuggestNextAsync catches all of its own exceptions, so nothing goes
        // unobserved.
        _ = SuggestNextAsync(ui, request);
    }

    /// <summary>After the answer, offer two or three things the engineer could ask next. Runs only
    /// when nothing else is awaiting the chat, so a blocking card is never covered.</summary>
    private async Task SuggestNextAsync(IAgentUi ui, string request)
    {
        try
        {
            if (_settings?.Suggestions != true || _lastClient is not { } client
                || _pending != null || _visionPending != null || _resume != null || CursorOnly) return;
            // An empty digest gives a null text, which ends the method on the next line.
            var (_, last) = _digest.Count > 0 ? _digest[^1] : default;
            if (string.IsNullOrWhiteSpace(last)) return;
            var meter = new UsageMeter();
            // No token is passed, since no request owns this work.
            var found = await NextSuggestions.AskAsync(client, Usable, request, last, CancellationToken.None,
                (id, u) => Meter("scout", id, u, meter));
            // A new request started while suggestions were being fetched, so they are dropped
            // rather than shown over it.
            if (found.Count == 0 || _current != null) return;
            ui.Emit(new { type = "suggestions", items = found });
            ui.Emit(MeterEvent());
        }
        catch { }
    }

    // -------------------------------------------------------------------- prepare

    /// <summary>Expected-result checks from a drawing plan: every entry must name its document.</summary>
    internal static List<JsonElement> Expectations(JsonElement? plan)
    {
        // A plan that is not an object, or has no "expect" array, gives an empty list. An entry
        // must also hold at least one property besides a non-blank "document".
        if (plan is not { ValueKind: JsonValueKind.Object } p
            || !p.TryGetProperty("expect", out var x) || x.ValueKind != JsonValueKind.Array) return new();
        return x.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object
                        && e.TryGetProperty("document", out var d) && d.ValueKind == JsonValueKind.String
                        && d.GetString()!.Trim().Length > 0 && e.EnumerateObject().Count() > 1)
            .Select(e => e.Clone()).ToList();
    }

    /// <summary>Cancels whatever background work holds the current token and returns a fresh token
    /// for the next background run.</summary>
    private CancellationToken BackgroundToken()
    {
        var next = new CancellationTokenSource();
        // Only one background source is ever live: swapping in the new one hands back the old one,
        // which is cancelled.
        Interlocked.Exchange(ref _background, next)?.Cancel();
        return next.Token;
    }

    private async Task YieldBackgroundAsync(CancellationToken ct)
    {
        if (_bridge.IsConnected || _warm != null) await _bridge.YieldAsync();
        // Background work yields the worker to any chat that arrives. Cancelling stops the
        // background run; the warm-up gets a moment to finish what is already on the bridge.
        Interlocked.Exchange(ref _background, null)?.Cancel();
        var warm = _warm;
        if (warm != null && !warm.IsCompleted)
            await Task.WhenAny(warm, Task.Delay(TimeSpan.FromSeconds(4), ct));
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>Entitlement, keys, project folder, claim and provider client. Main requests yield to
    /// any background catch-up; side chats ride alongside and assume a main request owns the session
    /// ordering.</summary>
    private async Task<(ProviderClient client, AppSettings s)> PrepareAsync(IAgentUi ui, CancellationToken ct, bool main = true)
    {
        if (main) await YieldBackgroundAsync(ct);
        if (!LicenseClient.Check().AppAllowed)
            throw new InvalidOperationException(LicenseClient.Check().AppRefusal!);
        // Metered buyers get models through SelmeVo's gateway with their entitlement - keys stay on the server.
        var ent = Entitlement.Current;
        _metered = ent.Metered;
        // This refreshes the gateway config before the request, which MeterEvent then reads as
        // GatewayConfig.Last.
        if (ent.Metered) await GatewayConfig.GetAsync(ent, null, ct);
        var client = ent.Metered
            ? _gwClient ??= ProviderClient.ForGateway(ent.GatewayUrl)
            : _client;
        _lastClient = client;
        Task init;
        // The lock makes sure InitAsync starts only once per session. It gets
        // CancellationToken.None so one caller's cancel cannot kill the shared init; WaitAsync(ct)
        // only lets this caller stop waiting.
        lock (_history) init = _init ??= InitAsync(CancellationToken.None);
        await init.WaitAsync(ct);
        // The no-SOLIDWORKS warning is shown once per session and only for main requests.
        if (!SolidWorksToolsAvailable && !_warnedNoSw && main)
        {
            _warnedNoSw = true;
            ui.Emit(new { type = "error", message = "SOLIDWORKS is not connected - this chat can read project files and write the PRD/calculations, but cannot touch models. Start a New chat once SOLIDWORKS is running." });
        }
        var s = SettingsStore.Load();
        // Session overrides win over stored settings and are applied again on every preparation.
        _settings.PlanApproval = FlowOverride ?? s.PlanApproval;
        _settings.CursorOnly = CursorOverride ?? s.CursorOnly;
        if (_settings.CursorOnly) EnableCursor();
        if (main && _settings.RoutingMode == "task")
        {
            // One key for any of the task models is enough.
            var chosen = TaskProfiles.Thinker.Concat(TaskProfiles.Builder);
            // Metered sessions check access through the gateway, other sessions check locally
            // stored keys.
            if (!chosen.Any(id => ent.Metered ? ProviderAccess.HasKey(Models.ProviderOf(id)) : SettingsStore.GetApiKey(Models.ProviderOf(id)) != null))
                throw new InvalidOperationException("Add an Anthropic, OpenAI or Gemini API key in Settings.");
        }
        else if (main && _settings.RoutingMode == "auto")
        {
            // Auto routing must have a model ready for each of the three tiers, 0 to 2.
            client.RequireModels(Enumerable.Range(0, 3).Select(t => AutoRouting.SelectModel(
                _settings, t, false,
                ent.Metered ? ProviderAccess.HasKey : p => SettingsStore.GetApiKey(p) != null)!));
        }
        else client.RequireModels(main ? SettingsStore.MainModels(_settings) : new[] { string.IsNullOrWhiteSpace(_settings.SideModel) ? _settings.ExecutorModel : _settings.SideModel });
        return (client, _settings);
    }

    /// <summary>Should this request stop for a decision record?</summary>
    private static bool NeedsApproval(AppSettings s, JsonElement plan)
    {
        // Quick mode returns before the ask_user check, so even open questions never stop the
        // build; QuickDecisions passes them to the model instead.
        if (s.PlanApproval == "quick") return false;
        if (Arr(plan, "ask_user").Count > 0) return true;
        return s.PlanApproval switch
        {
            "never" => false,
            "always" => true,
            _ => (Str(plan, "mode") ?? "full") == "full" || Arr(plan, "ask_user").Count > 0
                 || Params(plan).Any(p => p.basis == "assumed"),
        };
    }

    /// <summary>When the engineer has asked to be spared the decision record, the plan's open
    /// questions are decided by the model itself and shipped as stated assumptions. Null when
    /// there is no question.</summary>
    internal static string? QuickDecisions(JsonElement plan)
    {
        var questions = Questions(plan);
        if (questions.Count == 0) return null;
        return "QUICK BUILD - the engineer is not asked anything before the build. The plan's open questions are decided as proposed:\n"
             + string.Join("\n", questions.Select(q => $"- {q.Question} -> {(string.IsNullOrWhiteSpace(q.Proposed) ? "decide yourself: the simplest sound option" : q.Proposed)}"));
    }

    /// <summary>The plan's parameter table in declared order; entries without a name are skipped
    /// and a missing basis counts as assumed.</summary>
    private static List<(string name, string value, string unit, string basis, string note)> Params(JsonElement plan)
    {
        if (plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("parameters", out var ps) || ps.ValueKind != JsonValueKind.Array) return new();
        // When the value is not read as a string, the raw JSON text is used, so a numeric 12.5
        // still shows as "12.5".
        return ps.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object).Select(p =>
            (Str(p, "name") ?? "",
             Str(p, "value") ?? (p.TryGetProperty("value", out var v) ? v.ToString() : ""),
             Str(p, "unit") ?? "",
             Str(p, "basis") ?? "assumed",
             Str(p, "note") ?? "")).Where(p => p.Item1.Length > 0).ToList();
    }

    // Tool results are one-shot content: the model acts on each once. Once more than eight rounds
    // of results are kept, all but the latest four are shortened in place. Tool calls and the
    // assistant's own words are kept verbatim.
    internal static void CompactToolResults(List<MessageParam> messages, List<(int at, List<(string id, bool err, string json)> results)> results)
    {
        // A round is pending only if it has results, its index is still inside the list, and its
        // message has not been compacted before.
        var old = results.Where(r => r.results.Count > 0 && r.at < messages.Count && !Compacted.Contains(messages[r.at])).ToList();
        // Nothing happens until more than eight rounds are pending. For example, with 11 pending
        // rounds the first 7 are shortened and the latest 4 stay intact.
        if (old.Count <= 8) return;
        StripThinking(messages);
        foreach (var (at, items) in old.Take(old.Count - FullToolResults))
        {
            // Engineer comments added to the turn survive; only bulk is shortened.
            var content = items.Select(i => (ContentBlockParam)new ToolResultBlockParam
            {
                ToolUseID = i.id, IsError = i.err,
                Content = "[older result shortened to save context - re-run the tool if you need the details] " + i.json,
            }).ToList();
            // Text blocks that start with CommentTag are engineer comments and are copied into the
            // new turn unchanged.
            if (messages[at].Content.TryPickContentBlockParams(out var ps))
                foreach (var p in ps) if (p.TryPickText(out var t) && t.Text.StartsWith(CommentTag, StringComparison.Ordinal))
                    content.Add(new TextBlockParam { Text = t.Text });
            messages[at] = new MessageParam { Role = Role.User, Content = content };
            // Recording the replacement stops the same turn from being counted or shortened again
            // on later calls.
            Compacted.Add(messages[at]);
        }
    }

    /// <summary>Drops thinking and redacted-thinking blocks from every assistant message.</summary>
    internal static void StripThinking(List<MessageParam> messages)
    {
        for (var at = 0; at < messages.Count; at++)
        {
            var m = messages[at];
            if (m.Role != Role.Assistant || m.Content.TryPickContentBlockParams(out var ps) != true) continue;
            var kept = ps.Where(b => !b.TryPickThinking(out _) && !b.TryPickRedactedThinking(out _)).ToList();
            // The message is replaced only when a block was actually dropped; otherwise the same
            // instance stays in the list.
            if (kept.Count != ps.Count) messages[at] = new MessageParam { Role = Role.Assistant, Content = kept };
        }
    }

    /// <summary>
    /// The plan counts as a drawing task if task_kind says so or its text mentions a drawing
    /// anywhere.
    /// </summary>
    private static bool PlanMentionsDrawing(JsonElement? plan) => plan is { } p
        && (Str(p, "task_kind") == "drawing" || (Str(p, "plan") ?? "").Contains("drawing", StringComparison.OrdinalIgnoreCase));

    private static string PlanForPrompt(JsonElement plan)
    {
        var sb = new StringBuilder();
        if (DocumentTarget.Of(plan) is { } t) sb.Append($"FILES: {DocumentTarget.Describe(t)}\n\n");
        sb.Append(Str(plan, "plan") ?? "");
        var ps = Params(plan);
        if (ps.Count > 0) sb.Append("\n\nPARAMETERS:\n" + string.Join("\n", ps.Select(p => $"- {p.name} = {p.value} {p.unit} [{p.basis}]{(p.note.Length > 0 ? " - " + p.note : "")}")));
        var qs = Arr(plan, "ask_user");
        if (qs.Count > 0) sb.Append("\n\nOPEN QUESTIONS:\n" + string.Join("\n", qs.Select((q, i) => $"{i + 1}. {q}")));
        var checks = Expectations(plan);
        if (checks is { Count: > 0 }) sb.Append("\n\nEXPECTED RESULT (the app measures the finished model against this, without AI - build to it):\n" + string.Join("\n", checks.Select(x => "- " + x.GetRawText())));
        // Drawing copies take precedence; a drawing spec is shown only when no copies are planned.
        if (DrawingCopies(plan) is { } copies)
            sb.Append($"\n\nDRAWING COPIES (made by the app without AI: the reference drawing file is copied per part and pointed at it):\nreference: {(copies.source.Length > 0 ? copies.source : "the open drawing")}\nfor: {string.Join("; ", copies.targets)}");
        else if (plan.TryGetProperty("drawing_spec", out var spec) && spec.ValueKind == JsonValueKind.Object && spec.EnumerateObject().Any())
            sb.Append($"\n\nDRAWING SPEC (built by the app without AI):\n{spec.GetRawText()}");
        return sb.ToString();
    }

    // -------------------------------------------------------------------- building

    private async Task BuildAsync(ProviderClient client, AppSettings s, UsageMeter meter, IAgentUi ui,
        string request, List<UserImage> images, JsonElement? plan, string? approvalNotes, CancellationToken ct)
    {
        // A null _preDirect marks a fresh run; a continuation appends to the existing log.
        if (_preDirect == null) _buildLog = new();  // fresh run (a continuation keeps its log)
        // Drawing steps the app already finished in the interrupted run are adopted, so they are not redone.
        if (_resumeLog is { } taken)
        {
            // Only the app's own drawing steps are carried over from the interrupted run; model
            // steps are redone. The taken log is used once.
            _buildLog.AddRange(taken.Where(l => l.StartsWith("- drawing_duplicate (app)") || l.StartsWith("- reference drawing (app)") || l.StartsWith("- drawing_build (app)")));
            _resumeLog = null;
        }
        _buildSummary = "";
        _buildOutcome = null;
        // Resume state is recorded before the build starts, so a crash or cancel at any point
        // still leaves something to continue from. Its reason defaults to "interrupted".
        _resume = new("building", request, images, plan, approvalNotes, _vision, _buildLog, "", "interrupted", _visionAngles);
        var reason = "interrupted";
        try
        {
            try
            {
                await BuildCoreAsync(client, s, meter, ui, request, images, plan, approvalNotes, ct);
                // ??= keeps an outcome that BuildCoreAsync already set itself.
                _buildOutcome ??= "done";
                reason = _buildOutcome;
            }
            catch (OperationCanceledException) { reason = "stopped by the engineer"; throw; }
            catch (Exception ex) { reason = ex is CreditExhaustedException ? "company credit used up" : ex.Message.Length > 160 ? ex.Message[..160] + "…" : ex.Message; throw; }
        }
        finally
        {
            // The recorded outcome wins over the exit reason when both exist.
            try { await LearnFromRunAsync(_buildOutcome ?? reason, ui); } catch { }  // a learning failure never masks the run
            // Only these outcomes count as finished. Any other outcome, or none, keeps the plan
            // resumable with the log as it stands.
            if (_buildOutcome is "pass" or "built_with_open_items" or "done")
                _resume = null;
            else
            {
                // ToList copies the log, so later runs appending to _buildLog do not change the
                // saved resume record.
                _resume = _resume! with { Log = _buildLog.ToList(), Summary = _buildSummary, Reason = reason };
                // A stalled build gets no "continue" offer, and neither does a run that was not
                // expected to change anything.
                if (_expectChanges && _buildOutcome != "stalled")
                    ui.Emit(new { type = "assistant", text = $"_Stopped before the build was finished ({reason}). Say **continue** and I will pick up from here - the approved plan is kept and finished steps are not redone._" });
            }
        }
    }
}
