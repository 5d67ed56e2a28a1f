/*
 * Routes one parsed JSON message from a browser socket by its "type" field. Five feature handlers
 * get the first chance, and each one ends handling when it returns true. Anything they leave falls
 * to the switch below, which covers chat turns, plan and vision approvals, conversations,
 * settings, licensing and the conventions library. Cases that start a main turn refuse while
 * `_run` holds one; side questions use `_sideRun` and conventions builds use `_convRun`. Replies
 * go either to the asking socket through `SendAsync` or to every socket through `BroadcastAsync`,
 * and settings are read fresh from `SettingsStore` and written back within the same case.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Web;

/// <summary>All open browser sockets, plus the ask-card approval plumbing shared by the
/// session's services (IAgentUi).</summary>
public sealed partial class ChatHub : IAgentUi
{
    /// <summary>
    /// A message without a "type" property throws from GetProperty here. A null type becomes "",
    /// matches no case and gets no reply; so does any type that no handler claims.
    /// </summary>
    public async Task HandleAsync(WebSocket ws, JsonElement m)
    {
        var type = m.GetProperty("type").GetString() ?? "";

        // Order matters: a type claimed by an earlier handler never reaches the later ones or the
        // switch, so the feature handlers take priority over the cases below.
        if (await OnProjectMessageAsync(ws, type, m)) return;
        if (await OnAutomationMessageAsync(ws, type, m)) return;
        if (await OnBackgroundMessageAsync(ws, type, m)) return;
        if (await OnKnowledgeMessageAsync(ws, type, m)) return;
        if (await OnUpdateMessageAsync(ws, type, m)) return;

        switch (type)
        {
            case "send":
                // `_run` being non-null means a main turn is in flight, and only one is allowed at
                // a time.
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                // The licence is checked before anything is recorded. The client first gets the
                // licence state event and then the refusal text, so it can update its licence view
                // before showing the error.
                if (!Licensing.LicenseClient.Check().AppAllowed) { await SendAsync(ws, LicenseEvent()); await SendAsync(ws, new { type = "error", message = Licensing.LicenseClient.Check().AppRefusal }); break; }
                string text = m.TryGetProperty("text", out var sm) ? sm.GetString() ?? "" : "";
                // When `NeedsProjectAsync` returns true it has answered the client itself, and no
                // turn starts.
                if (await NeedsProjectAsync(ws, text)) break;
                List<UserImage> images = ParseImages(m);
                // This is only echoed to the client as the "cursor" flag of the user event; the
                // turn itself is started without it.
                bool autoOn = SettingsStore.Load().CursorOnly;
                string? autoId = Text(m, "automationId");
                var picked = FindAutomation(autoId);
                // An id that finds nothing is an error. No id at all leaves `picked` null, which
                // is a valid, ordinary message.
                if (autoId is not null && picked is null)
                { await SendAsync(ws, new { type = "error", message = "That automation was not found - it may have been deleted." }); break; }
                // Example: `{automation:true}` without an id gives `AutomationAsk(null)`. A
                // message with neither leaves `askIt` false, so `Automating` is reset to null and
                // a previous turn's request does not carry over.
                bool askIt = picked is not null || (m.TryGetProperty("automation", out var ca) && ca.ValueKind == JsonValueKind.True);
                _session.Automating = askIt ? new AgentSession.AutomationAsk(picked) : null;
                Emit(new
                {
                    type = "user",
                    text,
                    images = images.Where(i => i.MediaType.StartsWith("image/")).Select(i => $"data:{i.MediaType};base64,{i.Base64Data}"),
                    documents = images.Count(i => i.MediaType == "application/pdf"),
                    cursor = autoOn,
                    automation = askIt ? picked?.Name ?? "" : null,
                });
                // `RunAsync` receives a factory that takes the cancellation token. `SessionGuard`
                // wraps the session call under the "send" label.
                RunAsync(t => SessionGuard.GuardAsync(this, "send", t, () => _session.RunAsync(text, images, this, t)));
                break;

            case "approve_plan":
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                // "id" is required; a message without it throws here.
                string planId = m.GetProperty("id").GetString() ?? "";
                // Each parameter row must carry string "name" and "value". "original" is kept only
                // when it is a JSON string, so rows without it are never counted as changes
                // further down.
                var paramChanges = m.TryGetProperty("parameters", out var pj) && pj.ValueKind == JsonValueKind.Array
                    ? pj.EnumerateArray().Select(x => (Name: x.GetProperty("name").GetString() ?? "", Value: x.GetProperty("value").GetString() ?? "",
                        Original: x.TryGetProperty("original", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null)).ToList()
                    : new List<(string, string, string?)>();
                // Missing or non-array "answers" gives an empty list rather than an error.
                var answers = m.TryGetProperty("answers", out var aj) && aj.ValueKind == JsonValueKind.Array
                    ? aj.EnumerateArray().Select(x => (
                        Question: x.GetProperty("question").GetString() ?? "",
                        Answer: x.GetProperty("answer").GetString() ?? "")).ToList()
                    : new List<(string, string)>();
                string planNotes = m.TryGetProperty("notes", out var nj) && nj.ValueKind == JsonValueKind.String ? nj.GetString() ?? "" : "";
                var planImages = ParseImages(m);
                // The document target stays null unless the client sends a string.
                string? docTarget = m.TryGetProperty("documentTarget", out var dt) && dt.ValueKind == JsonValueKind.String ? dt.GetString() : null;
                // Answers echoed back unchanged from their proposals count as accepting the proposed answers.
                bool acceptedAll = m.TryGetProperty("answers", out var an) && an.ValueKind == JsonValueKind.Array && an.GetArrayLength() > 0
                    && an.EnumerateArray().All(x => x.TryGetProperty("proposed", out var pr) && pr.ValueKind == JsonValueKind.String && pr.GetString().Trim() == (x.GetProperty("answer").GetString() ?? "").Trim());
                var approval = new AgentSession.PlanApproval(planId, paramChanges, answers, planNotes, planImages, docTarget, acceptedAll);
                // A row counts as changed only with a non-null original that differs: original
                // "10" with value "12" counts, and a row with no original does not.
                int changedParams = approval.Parameters.Count(x => x.Original is not null && x.Original != x.Value);
                int filledAnswers = approval.Answers.Count(a => !string.IsNullOrWhiteSpace(a.Answer));
                var decisions = new List<string>();
                if (changedParams > 0) decisions.Add($"{changedParams} parameter change(s)");
                // When every proposal was accepted unchanged, the text says "the proposed answers"
                // instead of a count.
                if (filledAnswers > 0) decisions.Add(approval.AnswersAccepted ? "the proposed answers" : $"{filledAnswers} answer(s)");
                if (approval.Notes.Trim().Length > 0) decisions.Add($"notes: {approval.Notes.Trim()}");
                if (approval.Images.Count > 0) decisions.Add($"{approval.Images.Count} attached file(s)");
                // Example text: "✓ Plan approved with 1 parameter change(s), notes: thicker wall".
                // With no decisions it is just "✓ Plan approved".
                Emit(new
                {
                    type = "user",
                    text = $"✓ Plan approved{(decisions.Count > 0 ? " with " + string.Join(", ", decisions) : "")}",
                    images = approval.Images.Where(i => i.MediaType.StartsWith("image/")).Select(i => $"data:{i.MediaType};base64,{i.Base64Data}"),
                    documents = approval.Images.Count(i => i.MediaType == "application/pdf"),
                });
                // The plan runs as a main turn under the "plan" guard label, so it occupies `_run`
                // like a sent message.
                RunAsync(t => SessionGuard.GuardAsync(this, "plan", t, () => _session.ApproveAsync(approval, this, t)));
                break;

            case "side_ask":
                // Side questions have their own slot, `_sideRun`, so they can run beside a main
                // turn. Their errors are wrapped in a "side" envelope so the client shows them in
                // the side panel.
                if (_sideRun is not null) { await SendAsync(ws, new { type = "side", @event = new { type = "error", message = "Still answering the previous side question." } }); break; }
                if (!Licensing.LicenseClient.Check().AppAllowed) { await SendAsync(ws, new { type = "side", @event = new { type = "error", message = Licensing.LicenseClient.Check().AppRefusal } }); break; }
                // `ProjectEvent` is sent after the error so the client shows the current, unset
                // project state.
                if (ProjectFolder is null) { await SendAsync(ws, new { type = "side", @event = new { type = "error", message = "Choose the project folder of this conversation first (the folder button under the message box)." } }); await SendAsync(ws, ProjectEvent()); break; }
                RunSideAsync(m.TryGetProperty("text", out var skm) ? skm.GetString() ?? "" : "", ParseImages(m));
                break;

            case "comment":
                string commentText = m.TryGetProperty("text", out var cm) ? cm.GetString() ?? "" : "";
                var commentImages = ParseImages(m);
                // A comment with neither text nor attachments is dropped without any reply.
                if (commentText.Trim().Length == 0 && commentImages.Count == 0) break;
                // Comments only attach to a running turn; with none running the client is told to
                // send a new message instead.
                if (_run is null) { await SendAsync(ws, new { type = "error", message = "Nothing is running - send it as a new message." }); break; }
                var commentId = Guid.NewGuid().ToString("N");
                // The "N" format gives 32 hex digits without hyphens, and the first 8 form a short
                // id such as "3f9a0c1b".
                commentId = commentId.Substring(0, 8);
                // The comment is handed to the session before the echo, so the running turn can
                // pick it up under the same id the client shows.
                _session.AddComment(commentId, commentText, commentImages);
                Emit(new
                {
                    type = "user",
                    comment = true,
                    commentId,
                    text = commentText,
                    images = commentImages.Where(i => i.MediaType.StartsWith("image/")).Select(i => $"data:{i.MediaType};base64,{i.Base64Data}"),
                    documents = commentImages.Count(i => i.MediaType == "application/pdf"),
                });
                break;

            case "vision_refine":
            {
                string? vid = m.TryGetProperty("id", out var xvr) && xvr.ValueKind == JsonValueKind.String ? xvr.GetString() : null;
                // A parallel vision design may be refined while a main turn runs; any other design
                // waits for the turn to finish.
                bool parallel = _session.IsParallelVision(vid);
                if (_run is not null && !parallel) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                string vt = m.TryGetProperty("text", out var xtr) ? xtr.GetString() ?? "" : "";
                var vi = ParseImages(m);
                if (vt.Trim().Length == 0 && vi.Count == 0) break;
                // `Str` yields null when the field is absent. The mask is taken as PNG and the
                // marked picture as JPEG, matching the data URL built below.
                UserImage? mask = Str(m, "mask") is { } rawMask ? new UserImage("image/png", rawMask) : null;
                UserImage? marked = Str(m, "marked") is { } rawMarked ? new UserImage("image/jpeg", rawMarked) : null;
                var shown = vi.Where(i => i.MediaType.StartsWith("image/")).Select(i => $"data:{i.MediaType};base64,{i.Base64Data}").ToList();
                // The marked picture is inserted at index 0 so it leads the echoed images.
                if (marked is not null) shown.Insert(0, $"data:image/jpeg;base64,{marked.Base64Data}");
                // Example: text "rounder corners" with a mask gives "Vision - in the marked area:
                // rounder corners".
                string summary = "Vision" + (mask is not null ? " - in the marked area" : "") + ": " + vt;
                Emit(new
                {
                    type = "user",
                    text = summary,
                    images = shown,
                    documents = vi.Count(i => i.MediaType == "application/pdf"),
                });
                // This branch is reached only for a parallel design, because the busy check above
                // stopped every other one.
                if (_run is not null)
                {
                    // The refinement runs on the thread pool with `CancellationToken.None`,
                    // outside `RunAsync`. It therefore never takes `_run`, and the Stop message's
                    // cancel does not reach it.
                    _ = Task.Run(async () =>
                        await _session.RefineVisionAsync(vt, vi, mask, marked, this, CancellationToken.None, vid));
                    break;
                }
                // With nothing running, the refinement becomes an ordinary guarded main turn that
                // Stop can cancel.
                RunAsync(t => SessionGuard.GuardAsync(this, "vision", t, () => _session.RefineVisionAsync(vt, vi, mask, marked, this, t, vid)));
                break;
            }

            case "vision_angles":
            {
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                string vid = m.GetProperty("id").GetString() ?? "";
                // A null action defaults to "ok". Only "ok" echoes a confirmation; any other
                // action goes straight to `ConfirmAnglesAsync`.
                string action = m.GetProperty("action").GetString() ?? "ok";
                if (action == "ok")
                    Emit(new { type = "user", text = "✓ The views match the design - plan it", images = Array.Empty<string>(), documents = 0 });
                RunAsync(t => SessionGuard.GuardAsync(this, "vision", t, () => _session.ConfirmAnglesAsync(vid, action, this, t)));
                break;
            }
            case "vision_approve":
            {
                // A parallel design's approval is queued behind a build that is already running.
                string vid = m.GetProperty("id").GetString() ?? "";
                // The parallel path skips the busy check, because queuing is how it coexists with
                // a running build.
                if (_session.IsParallelVision(vid))
                {
                    Emit(new { type = "user", text = "✓ This is the design - take it as the goal and correct the built design to match", images = Array.Empty<string>(), documents = 0 });
                    // While a turn runs, the approval is queued in the session; otherwise it
                    // starts at once under `BuildGuardAsync` instead of the plain vision guard.
                    if (_run is not null)
                        _session.QueueVisionApproval(vid, this);
                    else
                        RunAsync(t => SessionGuard.BuildGuardAsync(this, t, () => _session.ApproveVisionAsync(vid, this, t)));
                    break;
                }
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                Emit(new { type = "user", text = "✓ This is the design - draw the other angles, then plan and build it", images = Array.Empty<string>(), documents = 0 });
                RunAsync(t => SessionGuard.GuardAsync(this, "vision", t, () => _session.ApproveVisionAsync(vid, this, t)));
                break;
            }
            case "vision_discard":
            case "vision_skip":
            {
                // A parallel design is skipped right away, beside a busy turn.
                string vid = m.GetProperty("id").GetString() ?? "";
                // A parallel design is always skipped rather than discarded (the discard flag is
                // false), and it is awaited inline without taking `_run`.
                if (_session.IsParallelVision(vid))
                {
                    await _session.SkipVisionAsync(vid, false, this, CancellationToken.None);
                    break;
                }
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Still working on the previous request." }); break; }
                // Both message types share this case, and only "vision_discard" sets discard to
                // true.
                bool discard = m.GetProperty("type").GetString() == "vision_discard";
                RunAsync(t => SessionGuard.GuardAsync(this, "vision", t, () => _session.SkipVisionAsync(vid, discard, this, t)));
                break;
            }
            case "design_defaults_get":
                await SendAsync(ws, new
                {
                    type = "design_defaults",
                    text = DesignDefaults.Current(),
                    custom = DesignDefaults.IsCustom,
                });
                break;
            case "design_defaults_save":
                // A missing "text" passes null to `Save`. The reply re-reads the current text and
                // custom flag and adds saved = true.
                DesignDefaults.Save(m.TryGetProperty("text", out var defaultsText) ? defaultsText.GetString() : null);
                await SendAsync(ws, new { type = "design_defaults", text = DesignDefaults.Current(), custom = DesignDefaults.IsCustom, saved = true });
                break;
            case "design_defaults_draft":
                // Drafting goes through the model, so it needs the app licence.
                if (!Licensing.LicenseClient.Check().AppAllowed)
                {
                    await SendAsync(ws, new { type = "design_defaults", error = Licensing.LicenseClient.Check().AppRefusal });
                    break;
                }
                // Drafting runs in the background, and `DraftDefaultsAsync` gets the socket so it
                // can reply when done.
                _ = Task.Run(() => DraftDefaultsAsync(ws));
                break;
            case "chat_list":
                await SendAsync(ws, ChatsEvent());
                break;
            case "chat_open":
            {
                // Switching conversations mid-turn is refused outright.
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Stop the current request first." }); break; }
                string id = m.GetProperty("id").GetString() ?? "";
                // The title is looked up only among the 50 entries `List(50)` returns; if the id
                // is not among them, the title is null.
                string? openingTitle = ConversationStore.List(50).FirstOrDefault(s => s.Id == id)?.Title;
                await BroadcastAsync(new { type = "chat_opening", title = openingTitle });
                try
                {
                    // Auto-save the conversation we're leaving before switching to the picked one.
                    SaveConversation();
                    _sideRun?.Cancel();
                    // Stay in the current conversation when the picked one fails to load (missing or corrupt
                    // file) - otherwise the client would be cleared with nothing reloaded.
                    if (id != _session.ConversationId || !_convSaved)
                        try { OpenConversation(id); }
                        catch (Exception ex)
                        {
                            await SendAsync(ws, new { type = "error", message = $"Could not open the conversation: {ex.Message}" });
                            // Breaking out of the try still runs the finally block, so
                            // "chat_opened" is broadcast even after a failed load.
                            break;
                        }
                    await BroadcastAsync(new { type = "side_reset" });
                    await BroadcastAsync(new { type = "cleared" });
                    // Snapshot the transcript under the lock and send it outside the lock.
                    string[] frames;
                    // The array copy lets the sends below run without holding `_gate`.
                    lock (_gate) frames = _transcript.ToArray();
                    // Every open socket gets every replayed frame, so all tabs end up showing the
                    // same transcript.
                    foreach (var s in _sockets.Values)
                        foreach (var raw in frames) await SendRawAsync(s, raw);
                    // "phase_clear" is sent only when no plan is waiting, so a pending plan's
                    // approval view survives the switch.
                    if (!_session.HasPendingPlan) await BroadcastAsync(new { type = "phase_clear" });
                    // Counters are per conversation - show the opened one's tokens, or zero.
                    await BroadcastAsync(_session.MeterEvent());
                    // Reload the session-scoped views so they match the opened conversation instead of the one being left.
                    await BroadcastAsync(ChatsEvent());
                    await BroadcastAsync(ProjectEvent());
                }
                finally
                {
                    // Sent on both success and failure, so the client's opening state always ends.
                    await BroadcastAsync(new { type = "chat_opened" });
                }
                break;
            }
            case "chat_delete":
            {
                string deleteId = m.GetProperty("id").GetString() ?? "";
                // The open conversation can be deleted only while it is still unsaved; once saved,
                // a new chat must be started first.
                if (deleteId == _session.ConversationId && _convSaved)
                {
                    // Never silently fall through into whatever chat was open before the one asked to go.
                    await SendAsync(ws, new { type = "error", message = "Start a new chat before deleting the open conversation." });
                    break;
                }
                // After deleting, only the asking socket gets the refreshed list.
                ConversationStore.Delete(deleteId);
                await SendAsync(ws, ChatsEvent());
                break;
            }
            case "side_close":
                // Both the running side request and the session's side state are closed.
                _sideRun?.Cancel();
                _session.SideClose();
                break;
            case "discard_plan":
                // Discarding a plan is silently ignored while a turn runs.
                if (_run is not null) break;
                _session.DiscardPlan(this);
                // The conversation is saved right after the discard so the stored copy no longer
                // holds the plan.
                SaveConversation();
                Emit(new { type = "phase_clear" });
                break;
            case "approve":
                // `TryRemove` lets each ask-card resolve only once; an unknown or repeated id is
                // ignored.
                if (_approvals.TryRemove(m.GetProperty("id").GetString()!, out var tcs))
                    tcs.TrySetResult(m.GetProperty("approved").GetBoolean());
                break;
            case "stop":
                _run?.Cancel();
                // Every pending ask-card is completed as declined, so anything awaiting an
                // approval returns instead of waiting on a cancelled turn.
                foreach (var pending in _approvals.Values) pending.TrySetResult(false);
                break;

            case "params_get":
                // A null change list means read only; the result is sent back to the asking
                // socket.
                _ = ParametersAsync(ws, null);
                break;
            case "capture_view":
                _ = CaptureViewAsync(ws);
                break;
            // Malformed entries are dropped: `[{name:"D1",value:12.5},{name:"D2",value:"x"}]`
            // yields one change, (D1, 12.5). A missing "changes" array or all entries dropped
            // means no call at all.
            case "params_set":
            {
                // Honour every change in one action - a single pair is just a one-element batch.
                var changes = m.TryGetProperty("changes", out var cj) && cj.ValueKind == JsonValueKind.Array
                    ? cj.EnumerateArray()
                        .Where(c => c.ValueKind == JsonValueKind.Object && c.TryGetProperty("name", out var nm)
                            && nm.ValueKind == JsonValueKind.String && c.TryGetProperty("value", out var v)
                            && v.ValueKind == JsonValueKind.Number)
                        .Select(c => (Name: c.GetProperty("name").GetString()!, Value: c.GetProperty("value").GetDouble()))
                        .ToList()
                    : [];
                if (changes.Count > 0)
                    _ = ParametersAsync(ws, changes);
                break;
            }
            case "new_chat":
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Stop the current request first." }); break; }
                // A new chat is refused mid-turn, like opening one.
                await NewChatAsync();
                break;
            case "benchmark_start":
            {
                // A development tool: compare the role models on a fixed drawing and a fixed instruction.
                if (!BuildInfo.Dev) { await SendAsync(ws, new { type = "error", message = "The benchmark is part of development builds only." }); break; }
                if (_run is not null) { await SendAsync(ws, new { type = "error", message = "Stop the current request first." }); break; }
                if (!Licensing.LicenseClient.Check().AppAllowed) { await SendAsync(ws, LicenseEvent()); await SendAsync(ws, new { type = "error", message = Licensing.LicenseClient.Check().AppRefusal }); break; }
                // `Find` receives null when "test" is absent; an unresolved test is reported as
                // unknown.
                var test = DesignBenchmark.Find(m.TryGetProperty("test", out var bt) ? bt.GetString() : null);
                if (test is null) { await SendAsync(ws, new { type = "error", message = "Unknown benchmark test." }); break; }
                bool cursor = m.TryGetProperty("cursor", out var bc) && bc.ValueKind == JsonValueKind.True;
                // The reference drawing must exist: the whole comparison is meaningless without it.
                if (test.DocumentPath is { } refPath && !File.Exists(refPath))
                { await SendAsync(ws, new { type = "error", message = $"{test.Name} needs {refPath} - the file is not there." }); break; }
                // The benchmark starts from a fresh conversation before its own project folder is
                // linked to it.
                await NewChatAsync();
                // The run must own a project folder of its own.
                try { LinkBenchmarkProject(test.Name); }
                catch (Exception ex) { await SendAsync(ws, new { type = "error", message = $"Could not create the benchmark's project folder: {ex.Message}" }); break; }
                await BroadcastAsync(ProjectEvent());
                // A benchmark runs without approval gates; scoped to this session only.
                _session.FlowOverride = "quick";
                _session.CursorOverride = cursor;
                RunAsync(t => SessionGuard.GuardAsync(this, "benchmark", t, () => RunBenchmarkAsync(test, cursor, t)));
                break;
            }

            case "get_settings":
                await SendAsync(ws, SettingsEvent());
                break;
            case "set_cursor":
            {
                // The local toggle - no cloud round-trip.
                var cur = SettingsStore.Load();
                // Only a literal JSON true switches the cursor mode on; a missing or false value
                // switches it off. Turning it off leaves `AllowUiControl` as it was.
                cur.CursorOnly = m.TryGetProperty("on", out var onEl) && onEl.ValueKind == JsonValueKind.True;
                if (cur.CursorOnly) cur.AllowUiControl = true;  // cursor work IS UI control - same capability
                SettingsStore.Save(cur);
                // Both the full settings and the switches state go to every socket.
                await BroadcastAsync(SettingsEvent());
                await BroadcastAsync(SwitchesEvent(cur));
                break;
            }
            case "set_effort":
            {
                string level = m.TryGetProperty("level", out var lvl) ? lvl.GetString() ?? "auto" : "auto";
                // Effort lives in the local settings.
                var cur = SettingsStore.Load();
                // Any level outside the four known names, including a missing one, is stored as
                // "auto".
                cur.EffortLevel = level == "fast" || level == "standard" || level == "high" || level == "max" ? level : "auto";
                SettingsStore.Save(cur);
                await BroadcastAsync(SwitchesEvent(cur));
                break;
            }
            case "set_flow":
            {
                var cur = SettingsStore.Load();
                string flowPick = m.TryGetProperty("mode", out var fmp) ? fmp.GetString() ?? "manual" : "manual";
                // A real gate always restores the remembered gate; the Quick pill is a session mode it never rewrites.
                string gate = cur.PlanFirstMode is "full" or "always" or "never" ? cur.PlanFirstMode : "full";
                cur.PlanApproval = flowPick == "quick" ? "quick" : gate;
                // Doing the work leaves design approval to the designer - but only within a real gate.
                if (cur.Autonomy == "work" && flowPick != "quick") cur.Autonomy = "autonomous";
                SettingsStore.Save(cur);
                // Broadcast the whole settings state so every open tab sees the change.
                await BroadcastAsync(SettingsEvent());
                await BroadcastAsync(SwitchesEvent(cur));
                break;
            }
            case "discover_models":
            {
                // Metered plans refuse model discovery.
                if (Licensing.Entitlement.Current.Metered)
                { await SendAsync(ws, new { type = "error", message = "On this plan SydaVik provides and updates the AI models." }); break; }
                // One client with a 60-second timeout serves both fetches and is disposed when the
                // case ends.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                var (discovered, scanned, priced) = await ModelDiscovery.DiscoverAsync(http, SettingsStore.GetApiKey, CancellationToken.None);
                ModelBenchmarks.Data benchmarks = await ModelBenchmarks.FetchAsync(http, scanned, CancellationToken.None);
                // Only a non-empty score set replaces the stored benchmarks, so a fetch that
                // returns nothing keeps the previous scores.
                if (benchmarks.Scores.Count > 0) ModelBenchmarks.Set(benchmarks);
                // Price rows from `priced` come first, then the discovered models, and only
                // entries with an input price are kept.
                priceOf = priced.Concat(discovered).Where(f => f.InputPerMTok is not null)
                    .ToDictionary(f => f.Id, f => (f.InputPerMTok!.Value, f.OutputPerMTok!.Value));
                hiddenIds = SettingsStore.Load().HiddenModels.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var catalogRows = Models.Catalog().Where(Known)
                    .Select(c => (c.Id, c.InputPerMTok, c.OutputPerMTok));
                // Catalog rows come first, so `DistinctBy` keeps the catalog's prices for an id
                // that discovery also found. Discovered models with no price enter with 0.
                var rows = catalogRows
                    .Concat(discovered.Select(f => (f.Id, f.InputPerMTok.GetValueOrDefault(), f.OutputPerMTok.GetValueOrDefault())))
                    .DistinctBy(x => x.Id).ToList();
                var suggestions = ModelBenchmarks.Suggest(ModelBenchmarks.Current, rows);
                await SendAsync(ws, new
                {
                    type = "discovered_models",
                    models = discovered.Select(f => new { id = f.Id, label = f.Label, provider = f.Provider, input = f.InputPerMTok, output = f.OutputPerMTok, source = f.PriceSource }),
                    prices = priced.Select(f => new { id = f.Id, input = f.InputPerMTok, output = f.OutputPerMTok, source = f.PriceSource }),
                    roles = suggestions.Select(r => new { id = r.Id, role = r.Role, why = r.Why, recommended = r.Recommended }),
                    errors = scanned,
                    checkedProviders = SettingsStore.Providers.Where(p => SettingsStore.GetApiKey(p) is not null),
                });
                break;
            }
            case "refresh_roles":
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                var scanned = new List<string>();
                ModelBenchmarks.Data fetched = await ModelBenchmarks.FetchAsync(http, scanned, CancellationToken.None);
                // As in discovery, an empty fetch leaves the current benchmark scores in place.
                if (fetched.Scores.Count > 0) ModelBenchmarks.Set(fetched);
                List<(string Id, decimal Input, decimal Output)> rows;
                // Rows come from the client's list when it sends one. A missing or non-decimal
                // price becomes 0, blank ids are dropped and the first row of a duplicated id
                // wins; otherwise the catalog is used.
                if (m.TryGetProperty("models", out var mr) && mr.ValueKind == JsonValueKind.Array)
                    rows = mr.EnumerateArray().Select(x =>
                        (Id: x.GetProperty("id").GetString() ?? "",
                         Input: x.TryGetProperty("input", out var a) && a.TryGetDecimal(out var ai) ? ai : 0m,
                         Output: x.TryGetProperty("output", out var b) && b.TryGetDecimal(out var bo) ? bo : 0m))
                        .Where(x => x.Id.Length > 0).DistinctBy(x => x.Id).ToList();
                else
                    rows = Models.Catalog().Select(c => (c.Id, c.InputPerMTok, c.OutputPerMTok)).ToList();
                var suggestions = ModelBenchmarks.Suggest(ModelBenchmarks.Current, rows);
                await SendAsync(ws, new
                {
                    type = "roles_updated",
                    roles = suggestions.Select(r => new { id = r.Id, role = r.Role, why = r.Why, recommended = r.Recommended }),
                    errors = scanned,
                    fetched = ModelBenchmarks.Current?.FetchedUtc.ToString("yyyy-MM-dd HH:mm"),
                });
                break;
            }
            case "always_allow_scripts":
            {
                var scriptSettings = SettingsStore.Load();
                // Turning this on is one-way here; the flag is saved and all tabs get the new
                // settings.
                scriptSettings.AutoApproveScripts = true;
                SettingsStore.Save(scriptSettings);
                await BroadcastAsync(SettingsEvent());
                break;
            }
            case "save_settings":
                // Provider keys in this batch are saved before any of the settings handling below.
                if (m.TryGetProperty("apiKeys", out var keyMap) && keyMap.ValueKind == JsonValueKind.Object)
                    // Per-key try/catch: a single save that fails (locked credential store) must not stop the
                    // other provider keys in the batch being written.
                    foreach (var prov in SettingsStore.Providers)
                        if (keyMap.TryGetProperty(prov, out var pk) && pk.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(pk.GetString()))
                        {
                            try { SettingsStore.SetApiKey(pk.GetString(), prov); }
                            catch (Exception ex) { await SendAsync(ws, new { type = "error", message = $"Could not save the {prov} API key: {ex.Message}" }); }
                        }
                // The key-only path applies only when "settings" is absent. A provider name that
                // is not in the list is ignored, but the client still gets fresh settings and
                // status.
                if (m.TryGetProperty("clearProviderKey", out var clr) && clr.ValueKind == JsonValueKind.String && !m.TryGetProperty("settings", out _))
                {
                    // Key-only path: never run the settings round-trip below.
                    if (SettingsStore.Providers.Contains(clr.GetString()))
                        SettingsStore.SetApiKey(null, clr.GetString());
                    await SendAsync(ws, SettingsEvent());
                    await SendAsync(ws, await StatusAsync());
                    break;
                }
                // From here on "settings" is required, and GetProperty throws without it. A JSON
                // null deserialises to null and is replaced by defaults.
                AppSettings settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(m.GetProperty("settings"), Json) ?? new AppSettings();
                // ProjectFolder, EffortLevel and AutoUpdate are host config applied by their own local actions,
                // so settings echoed by the UI must never overwrite them.
                var current = SettingsStore.Load();
                settings.ProjectFolder = current.ProjectFolder;
                settings.EffortLevel = current.EffortLevel;
                settings.AutoUpdate = current.AutoUpdate;
                // A flow value outside the four known ones keeps the stored choice.
                if (settings.PlanApproval is not ("full" or "always" or "never" or "quick"))
                    settings.PlanApproval = SettingsStore.Load().PlanApproval;  // never blank out the flow choice
                settings.CursorOnly = SettingsStore.Load().CursorOnly;          // nor the cursor toggle
                if (settings.CursorOnly) settings.AllowUiControl = true;        // cursor targeting uses the UI control path
                // Saving with `UseCli` on triggers `CliModels.Recheck` on every save.
                if (settings.UseCli) CliModels.Recheck();
                // Model selections are kept as they were when the plan locks them.
                var ent = Licensing.Entitlement.Current;
                // Under metering or a black-box setup, every role model and custom model is
                // restored from disk, so anything the client sent for them is dropped. `BlackBox`
                // itself is restored only when locked.
                if (ent.Metered || ent.BlackBox(settings))
                {
                    var cur2 = SettingsStore.Load();
                    settings.LeadModel = cur2.LeadModel;
                    settings.ReviewerModel = cur2.ReviewerModel;
                    settings.ExecutorModel = cur2.ExecutorModel;
                    settings.SideModel = cur2.SideModel;
                    settings.ScoutModel = cur2.ScoutModel;
                    settings.ConventionsReaderModel = cur2.ConventionsReaderModel;
                    settings.ConventionsSynthesisModel = cur2.ConventionsSynthesisModel;
                    settings.AutoRoutineModel = cur2.AutoRoutineModel;
                    settings.AutoStandardModel = cur2.AutoStandardModel;
                    settings.AutoAdvancedModel = cur2.AutoAdvancedModel;
                    settings.CustomModels = cur2.CustomModels;
                    if (ent.BlackBoxLocked) settings.BlackBox = cur2.BlackBox;
                }
                foreach (var id in SettingsStore.MainModels(settings).Concat(
                    [settings.SideModel, settings.ConventionsReaderModel, settings.ConventionsSynthesisModel,
                     settings.AutoRoutineModel, settings.AutoStandardModel, settings.AutoAdvancedModel])
                    .Where(id => !string.IsNullOrWhiteSpace(id)))
                    Models.Get(id);
                SettingsStore.Save(settings);
                Presentation.Invalidate();  // the next presentation must pick the new role models up
                // On a metered plan the case ends here, so the "apiKey", "clearApiKey" and
                // provider-key fields below are not applied.
                if (ent.Metered)
                {
                    // Selections are server-side: report the truth, and ignore any key typed for the lock.
                    await SendAsync(ws, SettingsEvent());
                    await SendAsync(ws, await StatusAsync());
                    break;
                }
                // The single-key field is applied only when it is a non-empty string;
                // "clearApiKey" must be a literal true to clear it.
                if (m.TryGetProperty("apiKey", out var keyEl) && keyEl.ValueKind == JsonValueKind.String && keyEl.GetString().Length > 0)
                    SettingsStore.SetApiKey(keyEl.GetString());
                if (m.TryGetProperty("clearApiKey", out var clearEl) && clearEl.ValueKind == JsonValueKind.True)
                    SettingsStore.SetApiKey(null);
                if (m.TryGetProperty("apiKeys", out var multiEl) && multiEl.ValueKind == JsonValueKind.Object)
                    foreach (var prov in SettingsStore.Providers)
                        if (multiEl.TryGetProperty(prov, out var je) && je.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(je.GetString()))
                            SettingsStore.SetApiKey(je.GetString(), prov);
                // A provider key is cleared only for a name in the provider list.
                if (m.TryGetProperty("clearProviderKey", out var clp) && clp.ValueKind == JsonValueKind.String && SettingsStore.Providers.Contains(clp.GetString()))
                    SettingsStore.SetApiKey(null, clp.GetString());
                await SendAsync(ws, SettingsEvent());
                await SendAsync(ws, await StatusAsync());
                break;

            case "activate":
            {
                string email = m.GetProperty("email").GetString() ?? "", key = m.GetProperty("key").GetString() ?? "";
                Licensing.LicenseState res;
                // A throwing activation is folded into an invalid state, so it reaches the same
                // error path as a refused key.
                try { res = await Licensing.LicenseClient.ActivateAsync(email, key); }
                catch (Exception e) { res = new Licensing.LicenseState(false, "Activation failed: " + e.Message); }
                if (!res.Valid) await SendAsync(ws, new { type = "license_error", message = res.Reason });
                else
                {
                    // Best-effort: warm the offline knowledge pack after a live activation.
                    try { await Engineering.KnowledgePack.EnsureAsync(); }
                    catch { }
                }
                // The licence state goes to every socket whatever the outcome, so all tabs agree.
                await BroadcastAsync(LicenseEvent());
                break;
            }
            case "deactivate":
                await Licensing.LicenseClient.DeactivateAsync();
                await BroadcastAsync(LicenseEvent());
                break;

            case "set_license_server":
            {
                // A file-level override of the license server address.
                string url = m.GetProperty("server").GetString() ?? "";
                string path = SettingsStore.FilePath;
                // The settings file is edited as raw JSON so its other keys survive. A missing
                // file or a root that is not an object starts a fresh object.
                var doc = File.Exists(path)
                    ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
                // Surrounding whitespace is trimmed, and an empty value is stored as "".
                doc["licenseServer"] = url.Trim();
                // The directory is created first so the write also works before any settings file
                // exists.
                Directory.CreateDirectory(SettingsStore.Dir);
                File.WriteAllText(path, doc.ToJsonString());
                await SendAsync(ws, LicenseEvent());
                break;
            }

            case "conv_get":
                await SendAsync(ws, ConvStateWithCurrent());
                break;
            case "conv_add_file":
            {
                // A missing name falls back to "drawing.pdf" for messages.
                string name = m.GetProperty("name").GetString() ?? "drawing.pdf";
                byte[] data;
                // Data that is not valid base64 is reported, and the case ends without
                // broadcasting state.
                try { data = Convert.FromBase64String(m.GetProperty("data").GetString() ?? ""); }
                catch { await SendAsync(ws, new { type = "conv_error", message = $"{name}: could not read the file." }); break; }
                string? err = _conventions.AddUpload(name, data);
                // Errors go only to the uploader, while the refreshed library state goes to every
                // socket either way.
                if (err is not null) await SendAsync(ws, new { type = "conv_error", message = err });
                await BroadcastAsync(_conventions.State());
                break;
            }
            case "conv_add_path":
            {
                string p = m.GetProperty("path").GetString() ?? "";
                // Whitespace is trimmed first, then quotes: `"C:\Drawings" ` becomes
                // `C:\Drawings`.
                string? err = _conventions.AddPath(p.Trim().Trim('"'));
                if (err is not null) await SendAsync(ws, new { type = "conv_error", message = err });
                await BroadcastAsync(_conventions.State());
                break;
            }
            case "conv_pick_folder":
                // The bridge shows a folder picker; when it cannot, the path box remains.
                try
                {
                    var folder = await _bridge.RequestAsync("pick_folder", new { prompt = "Choose a folder with released company drawings (PDF) - 10 or more" });
                    // A null or empty path adds nothing, but the state is still broadcast below.
                    if (folder.GetProperty("path").GetString() is { Length: > 0 } f)
                    {
                        string? err = _conventions.AddPath(f);
                        if (err is not null) await SendAsync(ws, new { type = "conv_error", message = err });
                    }
                }
                catch (Exception e) { await SendAsync(ws, new { type = "conv_error", message = $"Folder picker unavailable ({e.Message}) - paste the folder path instead." }); }
                await BroadcastAsync(_conventions.State());
                break;
            case "conv_export":
                try
                {
                    // The file goes to the user's Documents folder, with today's date in the name
                    // in yyyyMMdd form.
                    string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"SydaVik-conventions-{DateTime.Now:yyyyMMdd}.ravconv.json");
                    ConventionsDb.Export(file);
                    await SendAsync(ws, new { type = "conv_error", message = $"Exported to {file} - add it on the other PC (drop it here or paste its path) to import." });
                }
                catch (Exception e) { await SendAsync(ws, new { type = "conv_error", message = $"Export failed: {e.Message}" }); }
                break;
            case "conv_confirm":
            {
                // "" clears a confirmed value back to just the read's proposal.
                var confirm = ConventionsDb.Load();
                // A missing "value" sends "", which clears the confirmation as the comment above
                // describes.
                confirm.Confirm(m.GetProperty("id").GetString() ?? "",
                    m.TryGetProperty("value", out var inv) ? inv.GetString() ?? "" : "");
                confirm.Save();
                await BroadcastAsync(_conventions.State());
                break;
            }
            case "conv_pin":
            {
                var pins = ConventionsDb.Load();
                // The change is saved and broadcast only when `Pin` reports no error.
                string? perr = pins.Pin(m.GetProperty("sha").GetString() ?? "",
                    m.TryGetProperty("pinned", out var pinv) && pinv.ValueKind == JsonValueKind.True);
                if (perr is not null) await SendAsync(ws, new { type = "conv_error", message = perr });
                else { pins.Save(); await BroadcastAsync(_conventions.State()); }
                break;
            }
            case "conv_remove":
                _conventions.Remove(m.GetProperty("id").GetString() ?? "");
                await BroadcastAsync(_conventions.State());
                break;
            case "conv_clear":
                _conventions.Clear();
                await BroadcastAsync(_conventions.State());
                break;
            case "conv_cancel":
                // Stops the conventions build only; a running turn has its own Stop.
                _convRun?.Cancel();
                break;
            case "conv_build":
                // A build starts only when none is running or in progress, so repeated clicks are
                // ignored.
                if (_convRun is null && !_conventions.Building) RunConventionsAsync();
                break;

            case "status":
                // Status is fetched in the background and answered to the asking socket only.
                _ = ReplyStatusAsync(ws);
                break;
        }
    }
}
