using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Drawings;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Libraries;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    // Automatic model snapshot. It is context, not a build tool call: the
    // transcript receives only the formatted model text, while the activity
    // cards still show the read.
    private async Task<string> SnapshotAsync(IAgentUi ui, CancellationToken ct, bool digests = true)
    {
        // Without the SolidWorks tools there is nothing to read, so the prompt gets no project
        // line or digest either and no activity card is shown.
        if (!SolidWorksToolsAvailable) return "";
        // The same id ties the tool_call card to its tool_result card, so every path below must
        // emit a result with it.
        var id = "snap_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "model_snapshot", input = new { }, source = "app" });
        // The single context call is preferred when reads allow it; otherwise the four fixed reads
        // below are used.
        if (_readAllowed.Contains("get_model_context"))
        {
            ToolOutput context;
            try
            {
                // The limit of 50 bounds the records returned, keeping the automatic context small
                // before any planning.
                context = FromBridge(await _bridge.CallToolAsync("get_model_context", JsonSerializer.SerializeToElement(new { limit = 50 }), "return", ct));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed context read still closes the activity card as an error, so the panel
                // never shows a read that never finished.
                ui.Emit(new { type = "tool_result", id, isError = true, content = "Model context unavailable: " + ex.Message, images = Array.Empty<string>() });
                // The failure is turned into prompt text rather than thrown, so planning goes on
                // and is told to inspect with read-only tools.
                return "\nAUTOMATIC MODEL CONTEXT UNAVAILABLE (" + ex.Message + "). Inspect with read-only tools before planning.\n";
            }
            var text = string.Join("\n", context.Content.OfType<TextItem>().Select(t => t.Text));
            ui.Emit(new { type = "tool_result", id, isError = context.IsError, content = text, images = Array.Empty<string>() });
            // The active title comes from this read's text, so it reflects the model as open at
            // the start of this request.
            _activeTitle = ActiveTitle(text);
            // Quick approval never pauses for the engineer, so the model is told to decide open
            // points itself instead of asking.
            var questions = _settings?.PlanApproval == "quick"
                ? "Decide what is still open yourself (design defaults, then engineering judgement) and list it as an assumption."
                : "Ask up to three grouped questions for unresolved function, fit/load/process, and standard/tolerance budget.";
            var project = ProjectLine();
            // Callers pass digests false to leave the project digest out of this prompt.
            var digest = digests ? DigestContents(ui) : "";
            // The layout is read after the digest and always goes last in the prompt.
            var layout = await LayoutAsync(ui, ct);
            return "\nPROJECT: " + project + digest + "\nAUTOMATIC MODEL AND BACKGROUND ASSEMBLY CONTEXT (no model calls):\n" + text
                + "\nReuse these facts; query only missing/partial records. Mates indicate candidate interfaces. " + questions + " Keep the parent assembly open.\n" + layout;
        }
        var sb = new StringBuilder();
        // Each read has its own character cap; for example a feature tree over 7000 characters
        // keeps its first 7000 and a note pointing at the scout.
        foreach (var (tool, cap) in new[] { ("get_status", 1500), ("get_active_doc", 3000), ("get_feature_tree", 7000), ("get_selection", 1500) })
        {
            try
            {
                // Each read is tried on its own, so one failing read only marks that section
                // unavailable and the others are still taken.
                var result = await _bridge.CallToolAsync(tool, JsonSerializer.SerializeToElement(new { }), "return", ct);
                var text = string.Join("\n", FromBridge(result).Content.OfType<TextItem>().Select(t => t.Text));
                // The truncation note names the tool so the model knows exactly which read to ask
                // for again.
                if (text.Length > cap) text = text[..cap] + "… (truncated - ask the scout for the rest of " + tool + ")";
                sb.Append("## ").Append(tool).Append('\n').Append(text).Append("\n\n");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { sb.Append("## ").Append(tool).Append(" - unavailable: ").Append(ex.Message).Append("\n\n"); }
        }
        // The trailing blank lines of the last section are trimmed so the prompt does not end in
        // empty lines.
        var state = sb.ToString().TrimEnd();
        ui.Emit(new { type = "tool_result", id, isError = false, content = state, images = Array.Empty<string>() });
        // The prompt says not to query these reads again, since they were just taken.
        return "\nPROJECT: " + ProjectLine() + (digests ? DigestContents(ui) : "") + "\nCURRENT SOLIDWORKS STATE (read automatically just now - do not query these again):\n" + state + "\n";
    }

    // What the main chat is doing right now - the request in progress and any
    // plan still waiting for approval.
    private string MainState()
    {
        var sb = new StringBuilder();
        // Both parts are optional; with no request in progress and no pending plan this returns an
        // empty string.
        if (_activeRequest != null) sb.Append("\nIN PROGRESS right now in the main chat: ").Append(_activeRequest);
        if (_pending != null)
            sb.Append("\nREQUEST BEING PLANNED: ").Append(_pending.Request)
              .Append("\nPLAN WAITING FOR THE ENGINEER'S APPROVAL:\n").Append(PlanForPrompt(_pending.Plan));
        return sb.ToString();
    }

    // Conversation and request spend plus the gateway billing state, for the panel.
    public object MeterEvent()
    {
        var ent = Licensing.Entitlement.Current;
        // Gateway figures are shown only for a metered entitlement; otherwise the currency falls
        // back to the entitlement and the balance fields stay null.
        var gw = ent.Metered ? GatewayConfig.Last : null;
        return new
        {
            type = "meter",
            conversation = _conversation.Totals(),
            request = _current?.Totals(),
            active = _current != null,
            billing = new
            {
                metered = ent.Metered,
                blackBox = ent.BlackBox(_settings ?? SettingsStore.Load()),
                currency = gw?.Currency ?? ent.Currency,
                available = gw?.Available,
                lowBalance = gw?.LowBalance ?? false,
                monthSpent = gw?.UserMonthSpent,
                monthlyCap = gw?.UserMonthlyCap,
            },
        };
    }

    private void EndRequest(IAgentUi ui, UsageMeter meter, string request)
    {
        ui.Emit(meter.Summary());
        // The request meter and document target are cleared before the meter event, so that event
        // reports no active request.
        _current = null;
        _docTarget = null;
        ui.Emit(MeterEvent());
        // The usage log is written last, after the panel has its final totals.
        UsageLog.Append(ConversationId, request, meter);
    }

    // A fresh cancellation handle for one background run; starting one cancels
    // the previous run.
    private CancellationToken BackgroundToken()
    {
        var cts = new CancellationTokenSource();
        // Swapping in the new source and cancelling the old one in one step leaves at most one
        // background run with a live token.
        Interlocked.Exchange(ref _background, cts)?.Cancel();
        return cts.Token;
    }

    // An engineer message takes the agent FIRST: it signals every lane to yield at
    // its chunk boundary (bridge calls first), waits briefly for the in-flight
    // call to come back, and only then cancels whatever is parked - the cancelled
    // digest resumes on the next request, once the model is idle again.
    private async Task YieldBackgroundAsync(CancellationToken ct)
    {
        // Every lane gets the yield (bridge calls first - they wait on SolidWorks'
        // UI thread); cancellation comes only after the in-flight call had a few
        // seconds to come back at its chunk boundary.
        if (_bridge.IsConnected || _warm != null) await _bridge.YieldAsync();
        // The background token is cleared as well as cancelled, so a later BackgroundToken call
        // has no stale run to cancel.
        Interlocked.Exchange(ref _background, null)?.Cancel();
        var warm = _warm;
        if (warm is { IsCompleted: false })
            await Task.WhenAny(warm, Task.Delay(TimeSpan.FromSeconds(4), ct));
        // A cancelled wait in WhenAny does not throw, so the engineer's cancellation is checked
        // here explicitly.
        ct.ThrowIfCancellationRequested();
    }

    private async Task<(ProviderClient client, AppSettings settings)> PrepareAsync(IAgentUi ui, CancellationToken ct, bool main = true)
    {
        // The INCOMING (main) lane only: the engineer's message takes the agent
        // first - every background lane steps aside at its next chunk boundary.
        if (main) await YieldBackgroundAsync(ct);
        // License validity is checked on every request, main and background, before any model or
        // gateway call.
        if (!Licensing.LicenseClient.Check().Valid) throw new InvalidOperationException("An active license is required.");
        var ent = Licensing.Entitlement.Current;
        _metered = ent.Metered;
        // Metered: every call runs through the company gateway on this
        // session's gateway client.
        if (ent.Metered) await GatewayConfig.GetAsync(ent, null, ct);
        ProviderClient client = ent.Metered
            ? _gwClient ??= ProviderClient.ForGateway(ent.GatewayUrl)
            : _client;
        Task init;
        // Every request shares one initialisation; the lock makes sure it starts only once, and it
        // runs without the request token so a cancelled request cannot cancel it.
        lock (_history) init = _init ??= InitAsync(CancellationToken.None);
        // Only this request's wait can be cancelled; the shared initialisation keeps running for
        // the next request.
        await init.WaitAsync(ct);
        // SOLIDWORKS missing: one soft note per conversation, never a block.
        if (!SolidWorksToolsAvailable && !_warnedNoSw && main)
        {
            // The flag is set before the warning so it appears only once per conversation.
            _warnedNoSw = true;
            ui.Emit(new
            {
                type = "error",
                message = "SOLIDWORKS is not connected - this chat can read project files and write the PRD/calculations, but cannot touch models. Start a New chat once SOLIDWORKS is running.",
            });
        }

        var s = SettingsStore.Load();
        // This request's override wins over the panel default: the saved
        // default is reapplied per request instead of being overwritten.
        _settings.PlanApproval = FlowOverride ?? s.PlanApproval;
        _settings.CursorOnly = CursorOverride ?? s.CursorOnly;
        if (_settings.CursorOnly) EnableCursor();
        if (main && _settings.RoutingMode == "task")
        {
            // Task routing needs at least one planner or builder model with a usable key: a
            // gateway key when metered, a local key otherwise.
            if (!TaskProfiles.Planner.Concat(TaskProfiles.Builder)
                    .Any(id => ent.Metered ? ProviderAccess.HasKey(Models.ProviderOf(id)) : SettingsStore.GetApiKey(Models.ProviderOf(id)) != null))
                throw new InvalidOperationException("Add an Anthropic, OpenAI or Gemini API key in Settings.");
        }
        else if (main && _settings.RoutingMode == "auto")
        {
            // Choose per task (AutoRouting): only THIS key set, local or
            // gateway, decides setup completeness.
            client.RequireModels(Enumerable.Range(0, 3)
                .Select(t => AutoRouting.SelectModel(_settings, t, false, ent.Metered ? ProviderAccess.HasKey : p => SettingsStore.GetApiKey(p) != null, null)));
        }
        else
        {
            // Wrong-model base URL, 401/403 key validation, and 404 model
            // existence are setup failures BEFORE any task executes. Background
            // lanes check only their configured model.
            client.RequireModels(main
                ? SettingsStore.MainModels(_settings)
                : [string.IsNullOrWhiteSpace(_settings.SideModel) ? _settings.ExecutorModel : _settings.SideModel]);
        }
        return (client, _settings);
    }

    // Whether a plan waits for the engineer: never under Quick; always when it
    // has open questions; otherwise per the setting, and by default for a full
    // plan or one with assumed parameters.
    private static bool NeedsApproval(AppSettings s, JsonElement plan) =>
        s.PlanApproval != "quick" && (Arr(plan, "ask_user").Count > 0 || s.PlanApproval switch
        {
            "never" => false,
            "always" => true,
            _ => (Str(plan, "mode") ?? "full") == "full" || Arr(plan, "ask_user").Count > 0 || Params(plan).Any(p => p.basis == "assumed"),
        });

    // For the one-click build: the open questions go in decided, each with the
    // planner's proposed answer (or its own best judgement) - no pause.
    internal static string? QuickDecisions(JsonElement plan)
    {
        var qs = Questions(plan);
        // With no open questions there is nothing to decide, so null is returned and no
        // quick-build note is added.
        return qs.Count == 0 ? null : "QUICK BUILD - the engineer is not asked anything before the build. The plan's open questions are decided as proposed:\n"
            + string.Join("\n", qs.Select(q => "- " + q.Question + " -> " + (string.IsNullOrWhiteSpace(q.Proposed) ? "decide yourself: the simplest sound option" : q.Proposed)));
    }

    // Parameters pulled out of a proposed plan, in the display line format the
    // Plan Review text uses - shared by both UIs so nothing reads a raw plan.
    private static List<(string name, string value, string unit, string basis, string reason)> Params(JsonElement plan) =>
        plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("parameters", out var ps) && ps.ValueKind == JsonValueKind.Array
            ? ps.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object).Select(p => (
                Str(p, "name") ?? "",
                Str(p, "value") ?? (p.TryGetProperty("value", out var v) ? v.ToString() : ""),
                Str(p, "unit") ?? "", Str(p, "basis") ?? "assumed", Str(p, "note") ?? "")).Where(p => p.Item1.Length > 0).ToList()
            : [];

    // Once more than eight tool rounds carry results, all but the newest four
    // are shortened; an engineer comment in a shortened round is kept.
    internal static void CompactToolResults(List<MessageParam> messages,
        List<(int index, List<(string id, bool isError, string content)> content)> results)
    {
        // Rounds already shortened, rounds with no results and indexes past the end of the list
        // are left out, so a round is never shortened twice.
        var rounds = results.Where(r => r.content.Count > 0 && r.index < messages.Count && !Compacted.Contains(messages[r.index])).ToList();
        // For example, with 10 eligible rounds the oldest 6 are shortened and the newest 4 stay in
        // full.
        if (rounds.Count <= 8) return;
        foreach (var (idx, content) in rounds.Take(rounds.Count - 4))
        {
            var blocks = content.Select(r => (ContentBlockParam)new ToolResultBlockParam
            {
                ToolUseID = r.id, IsError = r.isError,
                Content = "[older result shortened to save context - re-run the tool if you need the details] " + r.content,
            }).ToList();
            if (messages[idx].Content.TryPickContentBlockParams(out var prior))
                foreach (var p in prior)
                    if (p.TryPickText(out var t) && t.Text.StartsWith(AgentSession.CommentTag, StringComparison.Ordinal))
                        blocks.Add(new TextBlockParam { Text = t.Text });   // keep an existing engineer comment
            // The message is replaced, not edited, and the new instance is recorded so it is
            // skipped next time.
            messages[idx] = new MessageParam { Role = Role.User, Content = blocks };
            Compacted.Add(messages[idx]);          // once is enough
        }
    }

    // A plan about a drawing: a drawing task, or plan text that mentions one.
    private static bool PlanMentionsDrawing(JsonElement? plan) => plan is { } p
        && (Str(p, "task_kind") == "drawing" || (Str(p, "plan") ?? "").Contains("drawing", StringComparison.OrdinalIgnoreCase));

    // The plan as text: target files, plan, parameters, open questions and any
    // drawing spec.
    private static string PlanForPrompt(JsonElement plan)
    {
        var sb = new StringBuilder();
        // The files this task works on, first - the same resolved target the
        // build receives, so a plan never reaches the engineer without them.
        string? target = DocumentTarget.Of(plan);
        // The target files come first in the plan text.
        if (target != null) sb.Append("FILES: ").Append(DocumentTarget.Describe(target)).Append("\n\n");
        sb.Append(Str(plan, "plan") ?? "");
        var ps = Params(plan);
        if (ps.Count > 0)
            sb.Append("\n\nPARAMETERS:\n").Append(string.Join("\n", ps.Select(p => $"- {p.name} = {p.value} {p.unit} [{p.basis}]" + (p.reason.Length > 0 ? " - " + p.reason : ""))));
        var qs = Arr(plan, "ask_user");
        if (qs.Count > 0) sb.Append("\n\nOPEN QUESTIONS:\n").Append(string.Join("\n", qs.Select((q, i) => $"{i + 1}. {q}")));
        if (plan.TryGetProperty("drawing_spec", out var sp) && sp.ValueKind == JsonValueKind.Object
            && sp.EnumerateObject().Any())
            sb.Append("\n\nDRAWING SPEC (built by the app without AI):\n").Append(sp.GetRawText());
        return sb.ToString();
    }

    private async Task BuildAsync(ProviderClient client, AppSettings s, UsageMeter meter, IAgentUi ui, string request, List<UserImage> images, JsonElement? plan, string approvalNotes, CancellationToken ct)
    {
        // A log that already exists is kept when _preDirect is set, so earlier entries carry into
        // this build.
        if (_preDirect == null) _buildLog = [];
        _buildSummary = "";
        _buildOutcome = null;
        // Resume point recorded BEFORE the build core runs - an interrupt
        // anywhere inside it must leave a recoverable state, or "continue" has
        // nothing to continue from. The reason is refreshed from the real cause
        // below; a user Stop never clears this.
        _resume = new ResumePoint("building", request, images, plan, approvalNotes, _vision, _buildLog, "", "interrupted", _visionAngles);
        string reason = "interrupted";
        try
        {
            await BuildCoreAsync(client, s, meter, ui, request, images, plan, approvalNotes, ct);
            // When the build core sets no outcome itself, a normal return counts as done.
            _buildOutcome ??= "done";
            reason = _buildOutcome;
        }
        catch (OperationCanceledException) { reason = "stopped by the engineer"; throw; }
        catch (Exception ex) { reason = ex is CreditExhaustedException ? "company credit used up" : ex.Message.Length > 160 ? ex.Message[..160] + "…" : ex.Message; throw; }
        finally
        {
            // "continue" resumes anything that did not reach an engineer-facing
            // outcome; a build that finished keeps no resume point.
            if (_buildOutcome is "pass" or "built_with_open_items" or "done") _resume = null;
            else
            {
                // The log is copied, so later changes to _buildLog do not change the saved resume
                // point.
                _resume = _resume with { Log = [.. _buildLog], Summary = _buildSummary, Reason = reason };
                // A stalled build gets no continue hint here.
                if (_expectChanges && _buildOutcome != "stalled")
                    ui.Emit(new
                    {
                        type = "assistant",
                        text = "_Stopped before the build was finished (" + reason + "). Say **continue** and I will pick up from here - the approved plan is kept and finished steps are not redone._",
                    });
            }
        }
    }

    // "continue" after a stopped build: resume the loop the stop interrupted
    // instead of starting a fresh conversation over the same scenario.
    private async Task ResumeAsync(string text, IReadOnlyList<UserImage> images, IAgentUi ui, CancellationToken ct)
    {
        var r = _resume!;
        // Only text that matches the continue words keeps a note; any other text gives an empty
        // note.
        var extra = ContinueWords.Match(text).Success ? text.Trim() : "";
        // Keep the words past "continue" ("continue carefully!") as the extra
        // note, but ONLY when there are words - a bare "continue" carries none
        // and the leading verb must not survive as if it were an instruction.
        extra = Regex.Replace(extra, @"^\s*(?:please\s+|ok(?:ay)?[,.]?\s+|now\s+)?(continue|go on|keep going|resume|carry on|proceed|go ahead|pick up|המשך|תמשיך|להמשיך)\b[\s,.:;!-]*", "", RegexOptions.IgnoreCase).Trim();
        // The resume point is taken once; a build that fails again records a new one in
        // BuildAsync.
        _resume = null;
        // Exhausted entries and model health are reset, so models marked bad before the stop get
        // tried again.
        lock (_exhausted) _exhausted.Clear();
        ModelHealth.Reset();
        RunTrace.Append(ConversationId, "app", "-", 0, "(continue)", false, 0, "resuming the " + r.Stage + " stopped by: " + r.Reason);
        if (r.Stage == "planning")
        {
            // Stopped while still planning: nothing was approved or built yet,
            // so the request is planned again with any words past "continue".
            ui.Emit(new { type = "activity", text = "Continuing: planning the interrupted request again" });
            // The new images are added after the stored ones.
            await RunAsync(r.Request + (extra.Length > 0 ? "\n\n" + extra : ""), [.. r.Images, .. images], ui, ct);
            return;
        }
        var (client, s) = await PrepareAsync(ui, ct);
        // Parked digests run before the new meter starts.
        await SweepDigestsAsync(ui, ct);   // parked digests resume on this idle turn, first
        var meter = _current = new UsageMeter();
        // Auto routing: the request is triaged again and refined from the
        // stored plan.
        _routing = AutoMode(s) ? new RoutingRun(AutoRouting.Triage(r.Request)) : null;
        if (_routing != null && r.Plan is { } p)
        {
            _routing.Refine(p);
            if (s.RoutingMode == "task") _routing.Scenario = TaskProfiles.Detect(r.Request, await ActiveTypeAsync(ct), p);
            EmitRoute(ui, "Continuing the interrupted build.");
        }
        _vision = r.Vision;
        _visionAngles = r.Angles ?? [];
        ui.Emit(new { type = "activity", text = "Continuing the build where it stopped (" + r.Reason + ")" });
        var resumeNotes = r.ApprovalNotes + "\n\nRESUMING an interrupted build (it stopped: " + r.Reason + "). Done before the stop (tool log):\n"
            + (r.Log.Count > 0 ? string.Join("\n", r.Log.TakeLast(60)) : "(nothing recorded)")
            + (r.Summary.Length > 0 ? "\nLast summary: " + r.Summary : "")
            + "\nContinue from the ACTUAL current SOLIDWORKS state (the model sheets show it): do NOT redo completed steps - send only the remaining plan steps." + (extra.Length > 0 ? "\nEngineer's note with 'continue': " + extra : "");
        _activeRequest = "continuing the interrupted build of: " + r.Request;
        try { await BuildAsync(client, s, meter, ui, r.Request, [.. r.Images, .. images], r.Plan, resumeNotes, ct); }
        finally
        {
            _activeRequest = null;
            // The sweep uses no cancellation token, so parked digests still resume after the build
            // has been stopped.
            await SweepDigestsAsync(ui, CancellationToken.None);
            // The request is logged with a "(continue)" prefix so usage for a resumed build can be
            // told apart from the original request.
            EndRequest(ui, meter, "(continue) " + r.Request);
        }
    }
}
