/*
 * Keeps one agent conversation and fans its events out to any number of connected websocket tabs.
 * Each new connection first gets the recorded transcript, any approval requests still waiting, and
 * the current switches, license, meter and conventions state. After that its JSON frames are read
 * and dispatched by their "type" in OnMessageAsync. Long work (main runs, side questions,
 * conventions learning) starts fire-and-forget through RunAsync, RunSideAsync and
 * RunConventionsAsync. Each of these is tracked by its own CancellationTokenSource field, and a
 * non-null field is what refuses a second run. Events come back through Emit, which records them
 * under _gate, writes them through to the conversation store once a user message has started the
 * chat, and queues them to every socket behind a per-socket send gate.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Anthropic.Models.Messages;
using System.Text.Json.Nodes;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Web;

/// <summary>Bridges one websocket chat tab to an <see cref="AgentSession"/>.</summary>
public sealed class ChatHub : IAgentUi
{
    /// <summary>
    /// Shared bridge client: every session built here gets it, and the hub itself uses it for
    /// folder pickers, the status "hello" and opening benchmark documents.
    /// </summary>
    private readonly BridgeClient _bridge;
    /// <summary>
    /// One project context shared by every AgentSession this hub creates, so starting a new chat
    /// keeps the linked folder; only OpenConversation relinks it.
    /// </summary>
    private readonly ProjectContext _project = new();
    /// <summary>
    /// Replaced on new chat, chat open and benchmark start. Background runs that must charge or
    /// note the chat they began in copy it into a local first.
    /// </summary>
    private AgentSession _session;
    /// <summary>
    /// Keyed by a Guid made per connection rather than by the socket, and removed in
    /// HandleSocketAsync's finally when that connection ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();
    /// <summary>
    /// Tool-approval waits keyed by approval id; each is completed once by an "approve" frame, with
    /// false by "stop", or with false when the run's token is cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _approvals = new();
    /// <summary>
    /// Serialized events in the order they were emitted, replayed to each new tab and after a chat
    /// switch; every read and write takes _gate because agent work emits from other threads.
    /// </summary>
    private readonly List<string> _transcript = [];
    /// <summary>
    /// Guards _transcript, and also the first-user-message switch in Emit that sets _convSaved and
    /// the title.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// True once the current chat exists in ConversationStore, either opened from it or started by
    /// its first user event; while false, SaveConversation does nothing and ChatsEvent reports no
    /// current chat.
    /// </summary>
    private bool _convSaved;
    private string _convTitle = "";
    private DateTime _convCreated = DateTime.Now;
    /// <summary>
    /// Non-null exactly while RunAsync is running; handlers check it to refuse a second main
    /// request, and HandleSocketAsync derives the busy flag from it.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Non-null while a side question runs, so only one side answer is produced at a time and it
    /// can run alongside a main run.
    /// </summary>
    private CancellationTokenSource? _sideRun;
    /// <summary>
    /// Non-null while a conventions build runs; "conv_cancel" cancels it and "conv_build" is
    /// ignored while it is set.
    /// </summary>
    private CancellationTokenSource? _convRun;
    private readonly ConventionsBuilder _conventions = new();
    /// <summary>
    /// Count of ReplyStatusAsync calls in progress, changed only through Interlocked so at most one
    /// status check runs at a time.
    /// </summary>
    private int _statusReplies;
    /// <summary>
    /// Last revision string reported by the bridge's "hello", reused when the bridge is busy or the
    /// hello times out, and cleared when the hello fails outright.
    /// </summary>
    private string? _lastRevision;
    /// <summary>
    /// Upper bound on the status "hello" wait; internal and mutable, so other code in the assembly
    /// can change it.
    /// </summary>
    internal static TimeSpan HelloLimit = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Web defaults give camelCase names and no indentation, so every event serializes as a compact
    /// object starting with its "type" property. The StartsWith prefix checks in Emit,
    /// SaveConversation, OpenConversation and SideUi rely on that, which means every anonymous
    /// event must declare type first.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds a fresh session over the shared project, optionally reopens a stored conversation,
    /// and starts the license loop; all of this runs before any tab connects.
    /// </summary>
    public ChatHub(BridgeClient bridge)
    {
        _bridge = bridge;
        _session = new AgentSession(bridge, _project);
        // Reopen the most recent conversation when enabled, so an accidental
        // refresh or restart doesn't throw the work away.
        if (SettingsStore.Load().ContinueLastConversation)
        {
            // Takes the first entry ConversationStore.List gives with a limit of one; an empty
            // store leaves the fresh session in place.
            var last = ConversationStore.List(1).FirstOrDefault();
            if (last != null)
                try { OpenConversation(last.Id); }
                catch { /* fall back to a fresh chat */ }
        }
        // Deliberately not awaited: the loop never returns and catches its own failures, so the
        // constructor finishes at once.
        _ = RefreshLicenseLoop();          // re-validates every six hours
    }

    /// <summary>
    /// Writes the current session to the store with the hub's title and dates. Messages is the
    /// number of transcript entries that are user events, including queued comments and plan or
    /// vision confirmations, since they are emitted as type "user". For example, a transcript of 3
    /// user events among 40 others saves Messages = 3.
    /// </summary>
    private void SaveConversation()
    {
        // A chat nobody has typed into yet is never written, so blank chats do not show up in the
        // chat list.
        if (!_convSaved) return;
        try
        {
            var state = _session.Export();
            state.Title = _convTitle;
            state.Created = _convCreated;
            state.Updated = DateTime.Now;
            // Counted under the lock because a running agent may be appending to the transcript on
            // another thread.
            lock (_gate) state.Messages = _transcript.Count(e => e.StartsWith("{\"type\":\"user\"", StringComparison.Ordinal));
            ConversationStore.Save(state);
        }
        catch { /* best effort — never interrupt the chat */ }
    }

    /// <summary>
    /// Loads a stored chat into a new AgentSession before touching any hub state, so a missing id
    /// (thrown here) or a failing Import leaves the current chat fully in place. The constructor
    /// and "chat_open" both catch the exception.
    /// </summary>
    private void OpenConversation(string id)
    {
        var loaded = ConversationStore.Load(id) ?? throw new InvalidOperationException("That conversation was not found.");
        var session = new AgentSession(_bridge, _project);
        session.Import(loaded.State);
        // The chat opens on the folder it was working on; only switch to it
        // when it really is another folder.
        var project = loaded.State.Project;
        // Relinks only when the saved folder still exists and differs ignoring case;
        // "C:\Jobs\Pump" and "c:\jobs\pump" count as the same folder and leave the link alone.
        if (!string.IsNullOrEmpty(project) && Directory.Exists(project) && !string.Equals(project, _project.Root, StringComparison.OrdinalIgnoreCase))
        {
            try { _project.Link(project); } catch { /* keep current folder */ }
        }
        _session = session;
        _convSaved = true;
        _convTitle = loaded.State.Title;
        _convCreated = loaded.State.Created;
        lock (_gate)
        {
            _transcript.Clear();
            // Stored busy frames are dropped because they describe a run that no longer exists;
            // tabs get a current busy flag from HandleSocketAsync or RunAsync instead.
            _transcript.AddRange(loaded.Transcript.Where(e => !e.StartsWith("{\"type\":\"busy\"", StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Builds the chat-list event from up to 50 stored chats. current is null while the open chat
    /// is unsaved. folder is the last path segment after trailing separators are trimmed, so
    /// "C:\Jobs\Pump\" shows as "Pump". pending reports whether the stored entry has a Pending
    /// value.
    /// </summary>
    private object ChatsEvent()
    {
        return new
        {
            type = "chats",
            current = _convSaved ? _session.ConversationId : null,
            chats = ConversationStore.List(50).Select(c => new
            {
                id = c.Id,
                title = c.Title,
                updated = c.Updated.ToString("yyyy-MM-dd HH:mm"),
                folder = c.Project == null ? null : Path.GetFileName(c.Project.TrimEnd('\\', '/')),
                messages = c.Messages,
                pending = c.Pending != null,
            }),
        };
    }

    /// <summary>
    /// Each pass refreshes the license and broadcasts the result, then separately ensures the
    /// knowledge pack, so a license failure does not skip the pack. It then sleeps six hours, for
    /// as long as the process lives.
    /// </summary>
    private async Task RefreshLicenseLoop()
    {
        for (; ; )
        {
            try { await LicenseClient.RefreshAsync(); await BroadcastAsync(LicenseEvent()); } catch { /* offline is fine */ }
            try { await KnowledgePack.EnsureAsync(); } catch { }
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    /// <summary>
    /// Snapshot of LicenseClient.Check for the panel; optional dates are formatted as strings and
    /// stay null when absent.
    /// </summary>
    private static object LicenseEvent()
    {
        var st = LicenseClient.Check();
        return new
        {
            type = "license",
            valid = st.Valid,
            reason = st.Reason,
            email = st.Email,
            company = st.Company,
            group = st.Group,
            paidUntil = st.PaidUntil?.ToString("yyyy-MM-dd"),
            expires = st.Expires?.ToString("yyyy-MM-dd HH:mm"),
            server = LicenseClient.Server,
        };
    }

    /// <summary>Serves one websocket connection until it closes.</summary>
    public async Task HandleSocketAsync(WebSocket ws, CancellationToken ct)
    {
        // The socket is registered before the catch-up replay, so live events from a run already
        // in progress reach it as well.
        var id = Guid.NewGuid();
        _sockets[id] = ws;
        try
        {
            string[] catchUp;
            // The transcript is copied under the lock and sent outside it, so a slow tab never
            // holds _gate while Emit waits.
            lock (_gate) catchUp = _transcript.ToArray();
            foreach (var old in catchUp) await SendRawAsync(ws, old);
            // Re-sends approval requests still waiting, so a tab opened mid-run can answer a tool
            // approval the agent is blocked on.
            foreach (var waiting in _pendingApprovalEvents.Values) await SendAsync(ws, waiting);
            await SendAsync(ws, new { type = "busy", active = _run != null });

            var s = SettingsStore.Load();
            await SendAsync(ws, new
            {
                type = "switches",
                cursorOnly = s.CursorOnly,
                planApproval = s.PlanApproval,
                work = s.Autonomy == "work",
            });
            // Version and benchmark catalogue go only to development builds; they are the same
            // builds that accept "benchmark_start".
            if (BuildInfo.Dev)
                await SendAsync(ws, new { type = "dev", version = BuildInfo.Version, benchmarks = DesignBenchmark.Catalogue() });
            await SendAsync(ws, LicenseEvent());
            await SendAsync(ws, _session.MeterEvent());
            await SendAsync(ws, _conventions.State());

            // The status check waits on SOLIDWORKS; the tab is served meanwhile.
            _ = ReplyStatusAsync(ws);

            // Frames larger than the 64 KB buffer are gathered in the memory stream across reads
            // until EndOfMessage; a 200 KB attachment arrives in at least four reads.
            var buffer = new byte[64 * 1024];
            using var ms = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var json = Encoding.UTF8.GetString(ms.ToArray());
                // Resets the stream for the next message without reallocating it.
                ms.SetLength(0);
                try
                {
                    // Any failure, whether unparsable JSON, a missing property read with
                    // GetProperty, or a handler exception, becomes an error event for this tab
                    // only, and the receive loop continues.
                    await OnMessageAsync(ws, JsonDocument.Parse(json).RootElement);
                }
                catch (Exception ex)
                {
                    await SendAsync(ws, new { type = "error", text = ex.Message });
                }
            }
        }
        catch (WebSocketException) { /* tab closed */ }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on close, cancellation and socket errors alike, so the broadcast set never
            // keeps a dead connection.
            _sockets.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Dispatches one client frame by its "type"; unknown types fall through the switch and are
    /// ignored, while a frame without "type" throws and is reported by HandleSocketAsync.
    /// </summary>
    private async Task OnMessageAsync(WebSocket ws, JsonElement m)
    {
        switch (m.GetProperty("type").GetString())
        {
            // Order of checks: refuse while a main run is active, refuse without a valid license,
            // then echo the message and start the run.
            case "send":
                if (_run != null)
                {
                    await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                    return;
                }
                if (!LicenseClient.Check().Valid)
                {
                    await SendAsync(ws, LicenseEvent());
                    await SendAsync(ws, new { type = "error", text = "An active license is required. Activate it in the panel." });
                    return;
                }
                var text = m.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                var images = ParseImages(m);
                // Cursor-only mode is read at send time and recorded on the echoed user event, so
                // the transcript shows which mode the request was sent in.
                var sendCursor = SettingsStore.Load().CursorOnly;
                // Echoed before the run starts so the user event is first in the transcript, and
                // Emit turns the chat into a saved conversation on the spot.
                Emit(new
                {
                    type = "user",
                    text,
                    images = images.Where(i => i.MediaType.StartsWith("image/")).Select(i => "data:" + i.MediaType + ";base64," + i.Base64Data),
                    pdfs = images.Count(i => i.MediaType == "application/pdf"),
                    cursor = sendCursor,
                });
                // Not awaited: RunAsync reports its own errors, and the receive loop must keep
                // reading so "stop", "approve" and comments can arrive during the run.
                _ = RunAsync(ct => _session.RunAsync(text, images, this, ct));
                break;

            case "approve_plan":
                if (_run != null)
                {
                    await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                    return;
                }
                // The last argument, AnswersAccepted, is true only when answers exist and every
                // one equals its "proposed" value after trimming. A proposed "M6" answered " M6 "
                // counts as accepted, while any answer lacking a string "proposed" makes it false.
                var planApproval = new AgentSession.PlanApproval(
                    m.GetProperty("id").GetString() ?? "",
                    m.TryGetProperty("parameters", out var pp) && pp.ValueKind == JsonValueKind.Array
                        ? pp.EnumerateArray().Select(x => (
                            x.GetProperty("name").GetString() ?? "",
                            x.GetProperty("value").GetString() ?? "",
                            x.TryGetProperty("original", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null)).ToList()
                        : [],
                    m.TryGetProperty("answers", out var pa) && pa.ValueKind == JsonValueKind.Array
                        ? pa.EnumerateArray().Select(x => (x.GetProperty("question").GetString() ?? "", x.GetProperty("answer").GetString() ?? "")).ToList()
                        : [],
                    m.TryGetProperty("notes", out var pn) && pn.ValueKind == JsonValueKind.String ? pn.GetString() ?? "" : "",
                    ParseImages(m),
                    m.TryGetProperty("documentTarget", out var pd) && pd.ValueKind == JsonValueKind.String ? pd.GetString() : null,
                    m.TryGetProperty("answers", out var pan) && pan.ValueKind == JsonValueKind.Array && pan.GetArrayLength() > 0
                        && pan.EnumerateArray().All(x => x.TryGetProperty("proposed", out var pr) && pr.ValueKind == JsonValueKind.String
                            && pr.GetString()!.Trim() == (x.GetProperty("answer").GetString() ?? "").Trim()));
                {
                    // Counts only parameters that carry an original and changed it: original "20"
                    // with value "25" counts, "20" to "20" does not, and a parameter with no
                    // original never counts.
                    var changes = planApproval.Parameters.Count(x => x.original != null && x.original != x.value);
                    var answered = planApproval.Answers.Count(a => !string.IsNullOrWhiteSpace(a.Answer));
                    var taken = new List<string>();
                    if (changes > 0) taken.Add($"{changes} parameter change(s)");
                    // Builds the echo text, e.g. one changed parameter plus accepted answers gives
                    // "✓ Plan approved with 1 parameter change(s), the proposed answers".
                    if (answered > 0) taken.Add(planApproval.AnswersAccepted ? "the proposed answers" : $"{answered} answer(s)");
                    if (planApproval.Notes.Trim().Length > 0) taken.Add("notes: " + planApproval.Notes.Trim());
                    if (planApproval.Images.Count > 0) taken.Add($"{planApproval.Images.Count} attached file(s)");
                    Emit(new
                    {
                        type = "user",
                        text = "✓ Plan approved" + (taken.Count > 0 ? " with " + string.Join(", ", taken) : ""),
                        images = planApproval.Images.Where(i => i.MediaType.StartsWith("image/")).Select(i => "data:" + i.MediaType + ";base64," + i.Base64Data),
                        pdfs = planApproval.Images.Count(i => i.MediaType == "application/pdf"),
                    });
                }
                _ = RunAsync(ct => _session.ApproveAsync(planApproval, this, ct));
                break;

            // Side questions have their own gate and license check, and every reply is wrapped in
            // a "side" envelope so the side panel, not the main chat, shows it.
            case "side_ask":
                if (_sideRun != null)
                {
                    await SendAsync(ws, new { type = "side", evt = new { type = "error", text = "Still answering the previous side question." } });
                    return;
                }
                if (!LicenseClient.Check().Valid)
                {
                    await SendAsync(ws, new { type = "side", evt = new { type = "error", text = "An active license is required." } });
                    return;
                }
                var sideText = m.TryGetProperty("text", out var st) ? st.GetString() ?? "" : "";
                _ = RunSideAsync(sideText, ParseImages(m));
                break;

            case "stop":
                _run?.Cancel();
                // Each waiting approval is answered with false so an agent blocked in
                // RequestApprovalAsync returns at once instead of waiting on a tab.
                foreach (var pending in _approvals.Values) pending.TrySetResult(false);
                break;

            case "new_chat":
                // A new chat is refused while the main run is active, because NewChatAsync
                // replaces the session that run is using.
                if (_run != null)
                {
                    await SendAsync(ws, new { type = "error", text = "Stop the current request first." });
                    return;
                }
                await NewChatAsync();
                break;

            case "chat_list":
                await SendAsync(ws, ChatsEvent());
                break;

            // Switching chats is refused while a run is active. Tabs are told at once that loading
            // has begun, and the finally sends "chat_opened" even when opening fails and the case
            // returns early, so every tab can leave its loading state.
            case "chat_open":
                {
                    if (_run != null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Stop the current request first." });
                        return;
                    }
                    var id = m.GetProperty("id").GetString() ?? "";
                    // Tell the tabs at once: loading a big conversation takes
                    // seconds - long enough to look like a hang.
                    var opening = ConversationStore.List(50).FirstOrDefault(c => c.Id == id);
                    await BroadcastAsync(new { type = "chat_opening", title = opening?.Title });
                    try
                    {
                        // Saves the chat being left while _session still points at it; once
                        // OpenConversation runs it would save the wrong one.
                        SaveConversation(); // keep the chat being left
                        // Cancels any side answer, since it belongs to the chat being left.
                        _sideRun?.Cancel();
                        // Reopening the chat already on screen must not wipe it.
                        if (id != _session.ConversationId || !_convSaved)
                        {
                            try { OpenConversation(id); }
                            catch (Exception ex) { await SendAsync(ws, new { type = "error", text = $"Could not open the conversation: {ex.Message}" }); return; }
                        }
                        // Tabs clear themselves and then get the new transcript frame by frame,
                        // one socket after another.
                        await BroadcastAsync(new { type = "side_reset" });
                        await BroadcastAsync(new { type = "cleared" });
                        string[] frames;
                        lock (_gate) frames = _transcript.ToArray();
                        foreach (var socket in _sockets.Values)
                            foreach (var old in frames)
                                await SendRawAsync(socket, old);
                        // A pending plan keeps its phase display; only chats without one get
                        // "phase_clear".
                        if (!_session.HasPendingPlan)
                            await BroadcastAsync(new { type = "phase_clear" });
                        await BroadcastAsync(_session.MeterEvent());
                        await BroadcastAsync(ChatsEvent());
                    }
                    finally { await BroadcastAsync(new { type = "chat_opened" }); }
                    break;
                }

            case "chat_delete":
                {
                    var id = m.GetProperty("id").GetString() ?? "";
                    // Only the open, saved chat is protected; an unsaved current chat is not in
                    // the store, so its id passes this check.
                    if (id == _session.ConversationId && _convSaved)
                    {
                        await SendAsync(ws, new { type = "error", text = "Start a new chat before deleting the open conversation." });
                        return;
                    }
                    ConversationStore.Delete(id);
                    await SendAsync(ws, ChatsEvent());
                    break;
                }

            case "side_close":
                _sideRun?.Cancel();
                _session.SideClose();
                break;

            case "discard_plan":
                // Ignored silently while a run is active, because the session is still being
                // changed by the worker.
                if (_run != null) return; // the worker thread is still appending
                _session.DiscardPlan(this);
                SaveConversation();
                Emit(new { type = "phase_clear" });
                break;

            case "approve":
                // TryRemove makes each approval answerable once; later answers, answers from other
                // tabs and unknown ids are ignored.
                if (_approvals.TryRemove(m.GetProperty("id").GetString()!, out var tcs))
                    tcs.TrySetResult(m.GetProperty("approved").GetBoolean());
                break;

            // Comments are extra input for the running request: empty ones are dropped, and they
            // are refused when nothing runs.
            case "comment":
                {
                    var cText = m.TryGetProperty("text", out var ct0) ? ct0.GetString() ?? "" : "";
                    var cIm = ParseImages(m);
                    if (cText.Trim().Length == 0 && cIm.Count == 0) break;
                    if (_run == null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Nothing is running - send it as a new message." });
                        break;
                    }
                    // Short id: the first 8 of the 32 hex characters of a new Guid, sent with the
                    // queued echo and to the session.
                    var cid = Guid.NewGuid().ToString("N")[..8];
                    _session.AddComment(cid, cText, cIm);
                    Emit(new
                    {
                        type = "user",
                        queued = true,
                        id = cid,
                        text = cText,
                        images = cIm.Where(i => i.MediaType.StartsWith("image/")).Select(i => "data:" + i.MediaType + ";base64," + i.Base64Data),
                        pdfs = cIm.Count(i => i.MediaType == "application/pdf"),
                    });
                    break;
                }

            // Requires an idle agent; action defaults to "ok", and only "ok" echoes a user line
            // before the session handles the choice.
            case "vision_angles":
                {
                    if (_run != null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                        return;
                    }
                    var vis = m.GetProperty("id").GetString() ?? "";
                    var vact = m.GetProperty("action").GetString() ?? "ok";
                    if (vact == "ok")
                        Emit(new { type = "user", text = "✓ The views match the design - plan it", images = Array.Empty<string>(), pdfs = 0 });
                    _ = RunAsync(ct => _session.ConfirmAnglesAsync(vis, vact, this, ct));
                    break;
                }

            case "vision_approve":
                var visionApproveId = m.GetProperty("id").GetString() ?? "";
                // An approval for a parallel vision can be queued while a run is active, and
                // RunAsync takes it up once that run's work ends. Any other vision approval needs
                // an idle agent.
                if (_session.IsParallelVision(visionApproveId))
                {
                    Emit(new { type = "user", text = "✓ This is the design - take it as the goal and correct the built design to match", images = Array.Empty<string>(), pdfs = 0 });
                    if (_run != null) _session.QueueVisionApproval(visionApproveId, this);
                    else _ = RunAsync(ct => _session.ApproveVisionAsync(visionApproveId, this, ct));
                }
                else
                {
                    if (_run != null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                        break;
                    }
                    Emit(new { type = "user", text = "✓ This is the design - draw the other angles, then plan and build it", images = Array.Empty<string>(), pdfs = 0 });
                    _ = RunAsync(ct => _session.ApproveVisionAsync(visionApproveId, this, ct));
                }
                break;

            case "vision_discard":
            case "vision_skip":
                var visionSkipId = m.GetProperty("id").GetString() ?? "";
                // A parallel vision is skipped inline, with no cancellation, and always with the
                // discard flag false, even for "vision_discard". Other visions need an idle agent
                // and pass whether the frame was a discard.
                if (_session.IsParallelVision(visionSkipId))
                {
                    await _session.SkipVisionAsync(visionSkipId, false, this, CancellationToken.None);
                    break;
                }
                if (_run != null)
                {
                    await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                    break;
                }
                var visionSkipDiscard = m.GetProperty("type").GetString() == "vision_discard";
                _ = RunAsync(ct => _session.SkipVisionAsync(visionSkipId, visionSkipDiscard, this, ct));
                break;

            // The id is optional. The busy check comes first, so a non-parallel refine is refused
            // while a run is active even when it is empty. Otherwise a frame with no text and no
            // attachments is ignored.
            case "vision_refine":
                var visionRefineId = m.TryGetProperty("id", out var vri) && vri.ValueKind == JsonValueKind.String ? vri.GetString() : null;
                var vifocus = _session.IsParallelVision(visionRefineId);
                if (_run != null && !vifocus)
                {
                    await SendAsync(ws, new { type = "error", text = "Still working on the previous request." });
                    return;
                }
                var vistext = m.TryGetProperty("text", out var vt) ? vt.GetString() ?? "" : "";
                var visImages = ParseImages(m);
                if (vistext.Trim().Length == 0 && visImages.Count == 0) break;
                // Reads an optional string property and treats an empty string the same as a
                // missing one.
                string? vifocusArea(string name) => m.TryGetProperty(name, out var vx) && vx.ValueKind == JsonValueKind.String && vx.GetString()!.Length > 0 ? vx.GetString() : null;
                var masked = vifocusArea("mask");
                // The mask travels as PNG and the marked snapshot as JPEG, both using the base64
                // data exactly as received.
                var mask = masked == null ? null : new UserImage("image/png", masked);
                var focused = vifocusArea("marked");
                var marked = focused == null ? null : new UserImage("image/jpeg", focused);
                var visionImages = visImages.Where(i => i.MediaType.StartsWith("image/")).Select(i => $"data:{i.MediaType};base64,{i.Base64Data}").ToList();
                // The marked snapshot is shown first among the echoed pictures.
                if (marked != null) visionImages.Insert(0, $"data:image/jpeg;base64,{marked.Base64Data}");
                Emit(new
                {
                    type = "user",
                    text = (mask != null ? "Vision - in the marked area: " : "Vision: ") + vistext,
                    images = visionImages,
                    pdfs = visImages.Count(i => i.MediaType == "application/pdf"),
                });
                if (_run != null)
                {
                    // Runs outside RunAsync on the thread pool with CancellationToken.None, so
                    // "stop" does not end it and it does not touch _run; its failure is emitted as
                    // an error event.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _session.RefineVisionAsync(vistext, visImages, mask, marked, this, CancellationToken.None, visionRefineId);
                        }
                        catch (Exception ex)
                        {
                            Emit(new { type = "error", text = $"The picture could not be redrawn: {Describe(ex)}" });
                        }
                    });
                    break;
                }
                // When the agent is idle, the refine becomes the main run and can be stopped.
                _ = RunAsync(ct => _session.RefineVisionAsync(vistext, visImages, mask, marked, this, ct, visionRefineId));
                break;

            case "design_defaults_get":
                await SendAsync(ws, new { type = "design_defaults", text = DesignDefaults.Current(), custom = DesignDefaults.IsCustom });
                break;

            case "design_defaults_save":
                {
                    var sheetText = m.TryGetProperty("text", out var dt) ? dt.GetString() : null;
                    DesignDefaults.Save(sheetText);
                    await SendAsync(ws, new { type = "design_defaults", text = DesignDefaults.Current(), custom = DesignDefaults.IsCustom, saved = true });
                    break;
                }

            // Drafting runs on the thread pool so the receive loop keeps serving this tab; the
            // reply goes only to the requesting tab.
            case "design_defaults_draft":
                if (!LicenseClient.Check().Valid)
                {
                    await SendAsync(ws, new { type = "design_defaults", error = "An active license is required." });
                    return;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var cfg = SettingsStore.Load();
                        // With task routing, the first planner profile whose provider has a key is
                        // used; when none has a key, First throws and the catch reports it.
                        // Otherwise the lead model drafts.
                        var planner = cfg.RoutingMode == "task"
                            ? TaskProfiles.Planner.First(x => SettingsStore.GetApiKey(Models.ProviderOf(x)) != null)
                            : cfg.LeadModel;
                        var sheet = await DesignDefaults.DraftAsync(new ProviderClient(null, null, null), planner, CancellationToken.None);
                        await SendAsync(ws, new { type = "design_defaults", text = sheet, custom = DesignDefaults.IsCustom, drafted = true });
                    }
                    catch (Exception ex)
                    {
                        await SendAsync(ws, new { type = "design_defaults", error = "Could not draft the sheet: " + ex.Message });
                    }
                });
                break;

            case "get_settings":
                await SendAsync(ws, SettingsEvent());
                break;

            case "set_cursor":
                {
                    var cur = SettingsStore.Load();
                    // The switch is on only when "on" is JSON true; any other value or a missing
                    // property turns it off. Turning it off leaves AllowUiControl as it was.
                    cur.CursorOnly = m.TryGetProperty("on", out var cv) && cv.ValueKind == JsonValueKind.True;
                    if (cur.CursorOnly) cur.AllowUiControl = true; // browsing needs the UI connection
                    SettingsStore.Save(cur);
                    await BroadcastAsync(SettingsEvent());
                    break;
                }

            case "set_flow":
                {
                    var cur = SettingsStore.Load();
                    // Mapping: "quick" stores "quick", "auto" stores "never", and anything else
                    // keeps the current value unless that is "never" or "quick", which becomes
                    // "full". Current "always" with mode "manual" stays "always"; current "quick"
                    // with "manual" becomes "full". A missing mode counts as "manual".
                    var mode = m.TryGetProperty("mode", out var fm) ? fm.GetString() : "manual";
                    cur.PlanApproval = mode == "quick" ? "quick" : mode == "auto" ? "never"
                        : cur.PlanApproval is "never" or "quick" ? "full" : cur.PlanApproval;
                    // Choosing a mode other than quick relaxes Work mode; quick
                    // leaves it alone.
                    if (cur.Autonomy == "work" && mode != "quick") cur.Autonomy = "autonomous";
                    // Every tab gets the new settings, so their switches stay in step.
                    SettingsStore.Save(cur);
                    await BroadcastAsync(SettingsEvent());
                    break;
                }

            case "discover_models":
                {
                    // Re-read the provider lists, recognise any models from the
                    // catalogue, and refresh the live price book - so a newly
                    // launched model appears with a correct price without an app update.
                    if (Entitlement.Current.Metered)
                    {
                        await SendAsync(ws, new { type = "error", text = "On this plan SydaVik provides and updates the AI models." });
                        break;
                    }
                    // One client with a 60-second timeout serves both discovery and the price
                    // fetch, and is disposed when the case ends.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                    var (found, errors, form) = await ModelDiscovery.DiscoverAsync(http, SettingsStore.GetApiKey, CancellationToken.None);

                    // Price-fetch errors join the discovery errors in one list; the live price
                    // book is replaced only when scores came back, so a failed fetch keeps the
                    // current one.
                    var prices = await ModelBenchmarks.FetchAsync(http, errors, CancellationToken.None);
                    if (prices.Scores.Count > 0) ModelBenchmarks.Set(prices);

                    // Live prices by model id, taken from recognised and newly found models that
                    // report an input price.
                    var priceOf = form.Concat(found).Where(f => f.InputPerMTok.HasValue)
                                      .ToDictionary(f => f.Id, f => (f.InputPerMTok!.Value, f.OutputPerMTok!.Value));

                    var hidden = SettingsStore.Load().HiddenModels.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Catalogue models not hidden, with live prices overriding bundled ones where
                    // known; a bundled input of 3 with a live 2.5 gives 2.5.
                    var formCatalog = Models.Catalog()
                        .Where(m => !hidden.Contains(m.Id))
                        .Select(m => (m.Id,
                            priceOf.TryGetValue(m.Id, out var price) ? price.Item1 : m.InputPerMTok,
                            priceOf.TryGetValue(m.Id, out var price2) ? price2.Item2 : m.OutputPerMTok));
                    // Newly found models join with missing prices as 0; DistinctBy keeps the first
                    // entry per id, so a catalogue row wins over a found duplicate.
                    var catalog = formCatalog.Concat(found.Select(f => (f.Id, f.InputPerMTok ?? 0m, f.OutputPerMTok ?? 0m)))
                                             .DistinctBy(x => x.Item1).ToList();

                    var suggestions = ModelBenchmarks.Suggest(ModelBenchmarks.Current, catalog);

                    await SendAsync(ws, new
                    {
                        type = "discovered_models",
                        models = found.Select(f => new { id = f.Id, label = f.Label, provider = f.Provider, input = f.InputPerMTok, output = f.OutputPerMTok, priceSource = f.PriceSource }),
                        recognised = form.Select(f => new { id = f.Id, input = f.InputPerMTok, output = f.OutputPerMTok, priceSource = f.PriceSource }),
                        roles = suggestions.Select(r => new { id = r.Id, role = r.Role, why = r.Why, recommended = r.Recommended }),
                        errors,
                        providersWithKeys = SettingsStore.Providers.Where(p => SettingsStore.GetApiKey(p) != null),
                    });
                    break;
                }

            case "refresh_roles":
                {
                    // Live prices overlay the bundled ones the moment they arrive.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                    var errors = new List<string>();
                    var data = await ModelBenchmarks.FetchAsync(http, errors, CancellationToken.None);
                    if (data.Scores.Count > 0) ModelBenchmarks.Set(data);

                    // Uses the models sent by the page, deduplicated by id, with empty ids dropped
                    // and unreadable prices as 0. Without that list it falls back to the whole
                    // catalogue, hidden models included.
                    var catalog = m.TryGetProperty("models", out var mm) && mm.ValueKind == JsonValueKind.Array
                        ? mm.EnumerateArray().Select(x => (
                            id: x.GetProperty("id").GetString() ?? "",
                            input: x.TryGetProperty("input", out var i) && i.TryGetDecimal(out var ip) ? ip : 0m,
                            output: x.TryGetProperty("output", out var o) && o.TryGetDecimal(out var op) ? op : 0m))
                            .Where(x => x.id.Length > 0).DistinctBy(x => x.id).ToList()
                        : Models.Catalog().Select(c => (c.Id, c.InputPerMTok, c.OutputPerMTok)).ToList();

                    var suggestions = ModelBenchmarks.Suggest(ModelBenchmarks.Current, catalog);
                    await SendAsync(ws, new
                    {
                        type = "roles_updated",
                        roles = suggestions.Select(r => new { id = r.Id, role = r.Role, why = r.Why, recommended = r.Recommended }),
                        errors,
                        updated = ModelBenchmarks.Current?.FetchedUtc.ToString("yyyy-MM-dd HH:mm"),
                    });
                    break;
                }

            case "always_allow_scripts":
                {
                    var cur = SettingsStore.Load();
                    // Permanently turns on automatic approval of scripts in the stored settings
                    // and tells every tab.
                    cur.AutoApproveScripts = true;
                    SettingsStore.Save(cur);
                    await BroadcastAsync(SettingsEvent());
                    break;
                }

            case "save_settings":
                // Provider keys are saved first, one by one; a failing key is reported and the
                // rest still go through.
                if (m.TryGetProperty("apiKeys", out var keys) && keys.ValueKind == JsonValueKind.Object)
                    foreach (var p in SettingsStore.Providers)
                        if (keys.TryGetProperty(p, out var k)
                            && k.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(k.GetString()))
                        {
                            try { SettingsStore.SetApiKey(k.GetString(), p); }
                            catch (Exception ex)
                            {
                                await SendAsync(ws, new { type = "error", text = $"Could not save the {p} API key: {ex.Message}" });
                            }
                        }
                // The "Stop using" button on a provider's tile: remove its key
                // even when no other settings change ride along.
                if (m.TryGetProperty("clearProviderKey", out var clr) && clr.ValueKind == JsonValueKind.String
                    && !m.TryGetProperty("settings", out _))
                {
                    // The clear-only path: only a known provider's key is removed, then this tab
                    // gets fresh settings and status and nothing else is saved.
                    if (SettingsStore.Providers.Contains(clr.GetString()))
                        SettingsStore.SetApiKey(null, clr.GetString());
                    await SendAsync(ws, SettingsEvent());
                    await SendAsync(ws, await StatusAsync());
                    break;
                }
                // Without "settings" (and outside the clear-only path), GetProperty throws and the
                // frame is reported as an error with nothing more saved.
                var s = JsonSerializer.Deserialize<AppSettings>(m.GetProperty("settings"), Json) ?? new AppSettings();
                // Guard the saved mode from a stale page sending a retired value.
                if (s.PlanApproval is not ("full" or "always" or "never" or "quick")) s.PlanApproval = SettingsStore.Load().PlanApproval;
                // The CAD-action switches are not part of this form: keep the saved values.
                s.CursorOnly = SettingsStore.Load().CursorOnly;
                if (s.CursorOnly) s.AllowUiControl = true;
                // The metered product chooses the models; the visible settings are
                // retained only for the black-box option.
                var entitlement = Entitlement.Current;
                // Under metering or black-box, every model choice is copied back from the stored
                // settings; the BlackBox flag itself is kept only when it is locked.
                if (entitlement.Metered || entitlement.BlackBox(s))
                {
                    var current = SettingsStore.Load();
                    s.LeadModel = current.LeadModel; s.ReviewerModel = current.ReviewerModel;
                    s.ExecutorModel = current.ExecutorModel; s.SideModel = current.SideModel;
                    s.ScoutModel = current.ScoutModel; s.ConventionsReaderModel = current.ConventionsReaderModel;
                    s.ConventionsSynthesisModel = current.ConventionsSynthesisModel;
                    s.AutoRoutineModel = current.AutoRoutineModel; s.AutoStandardModel = current.AutoStandardModel;
                    s.AutoAdvancedModel = current.AutoAdvancedModel; s.CustomModels = current.CustomModels;
                    if (entitlement.BlackBoxLocked) s.BlackBox = current.BlackBox;
                }
                // Check every chosen model resolves before saving.
                foreach (var id in SettingsStore.MainModels(s).Concat([s.SideModel, s.ConventionsReaderModel, s.ConventionsSynthesisModel, s.AutoRoutineModel, s.AutoStandardModel, s.AutoAdvancedModel]).Where(x => !string.IsNullOrWhiteSpace(x)))
                    Models.Get(id);
                SettingsStore.Save(s);
                Presentation.Invalidate();
                // Metered plans return before any key handling below.
                if (entitlement.Metered)
                {
                    await SendAsync(ws, SettingsEvent());
                    await SendAsync(ws, await StatusAsync());
                    break;
                }
                // The single "apiKey" and "clearApiKey" fields act on the "anthropic" provider
                // slot only.
                if (m.TryGetProperty("apiKey", out var key) && key.ValueKind == JsonValueKind.String && key.GetString()!.Length > 0)
                    SettingsStore.SetApiKey(key.GetString(), "anthropic");
                if (m.TryGetProperty("clearApiKey", out var clear) && clear.ValueKind == JsonValueKind.True)
                    SettingsStore.SetApiKey(null, "anthropic");
                // Per-provider keys arrive in the same "apiKeys" object; this
                // refreshes the Providers tab without a restart.
                if (m.TryGetProperty("apiKeys", out var pkeys) && pkeys.ValueKind == JsonValueKind.Object)
                    foreach (var p in SettingsStore.Providers)
                        if (pkeys.TryGetProperty(p, out var pk) && pk.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(pk.GetString()))
                            SettingsStore.SetApiKey(pk.GetString(), p);
                // When "settings" is present too, a provider key clear is applied after the save.
                if (m.TryGetProperty("clearProviderKey", out var cpk) && cpk.ValueKind == JsonValueKind.String
                    && SettingsStore.Providers.Contains(cpk.GetString()))
                    SettingsStore.SetApiKey(null, cpk.GetString());
                // Only the sending tab gets the new settings and a fresh status check.
                await SendAsync(ws, SettingsEvent());
                await SendAsync(ws, await StatusAsync());
                break;

            case "activate":
                {
                    LicenseState state;
                    // Activation failures become an invalid state carrying the message, so the
                    // rest of the case treats them like a refused key.
                    try { state = await LicenseClient.ActivateAsync(m.GetProperty("email").GetString() ?? "", m.GetProperty("key").GetString() ?? ""); }
                    catch (Exception ex) { state = new LicenseState(false, $"Activation failed: {ex.Message}", null, null, null, null, null); }
                    // Refusals go to this tab only; on success the knowledge pack is fetched. The
                    // license state is then broadcast in both cases.
                    if (!state.Valid)
                        await SendAsync(ws, new { type = "license_error", text = state.Reason });
                    else
                    {
                        try { await KnowledgePack.EnsureAsync(); } catch { /* offline is fine */ }
                    }
                    await BroadcastAsync(LicenseEvent());
                    break;
                }

            case "deactivate":
                await LicenseClient.DeactivateAsync();
                await BroadcastAsync(LicenseEvent());
                break;

            case "set_license_server":
                {
                    // Advanced option for private/self-hosted licensing.
                    var server = m.GetProperty("server").GetString() ?? "";
                    // Edits the settings file as a raw JSON object so every other key is
                    // preserved. A file whose root is not an object is replaced by one holding
                    // only "licenseServer", and the value is stored trimmed, so it may be empty.
                    var path = SettingsStore.FilePath;
                    var node = File.Exists(path)
                        ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                        : new JsonObject();
                    node["licenseServer"] = server.Trim();
                    Directory.CreateDirectory(SettingsStore.Dir);
                    File.WriteAllText(path, node.ToJsonString());
                    await SendAsync(ws, LicenseEvent());
                    break;
                }

            case "conv_get":
                await SendAsync(ws, ConvStateWithCurrent());
                break;

            case "conv_add_file":
                {
                    // Name defaults to "drawing.pdf" and the data must be base64; decoding errors
                    // are reported per file. A non-null string from AddUpload is a rejection
                    // message, and the panel state is broadcast either way.
                    var name = m.GetProperty("name").GetString() ?? "drawing.pdf";
                    byte[] data;
                    try
                    {
                        var b64 = m.GetProperty("data").GetString() ?? "";
                        data = Convert.FromBase64String(b64);
                    }
                    catch
                    {
                        await SendAsync(ws, new { type = "conv_error", text = $"{name}: could not read the file." });
                        break;
                    }
                    var err = _conventions.AddUpload(name, data);
                    if (err != null) await SendAsync(ws, new { type = "conv_error", text = err });
                    await BroadcastAsync(_conventions.State());
                    break;
                }

            case "conv_add_path":
                {
                    // Surrounding whitespace and then quotes are removed, so a path pasted as
                    // "C:\Drawings" with quotes becomes C:\Drawings.
                    var path = (m.GetProperty("path").GetString() ?? "").Trim().Trim('"');
                    var err = _conventions.AddPath(path);
                    if (err != null) await SendAsync(ws, new { type = "conv_error", text = err });
                    await BroadcastAsync(_conventions.State());
                    break;
                }

            case "conv_pick_folder":
                try
                {
                    var picked = await _bridge.RequestAsync("pick_folder", new { title = "Choose a folder with released company drawings (PDF) - 10 or more" });
                    var folder = picked.GetProperty("path").GetString();
                    // An empty or null path from the picker adds nothing; the panel state is
                    // broadcast either way.
                    if (!string.IsNullOrEmpty(folder))
                    {
                        var err = _conventions.AddPath(folder);
                        if (err != null) await SendAsync(ws, new { type = "conv_error", text = err });
                    }
                }
                catch (Exception ex)
                {
                    await SendAsync(ws, new { type = "conv_error", text = $"Folder picker unavailable ({ex.Message}) - paste the folder path instead." });
                }
                await BroadcastAsync(_conventions.State());
                break;

            case "pick_folder":
                try
                {
                    var picked = await _bridge.RequestAsync("pick_folder", new { title = "Choose the project folder (STEP, schematics, drawings, datasheets)" });
                    var folder = picked.GetProperty("path").GetString();
                    // Only the requesting tab gets the chosen path, which may be null.
                    await SendAsync(ws, new { type = "folder_picked", path = folder });
                }
                catch (Exception ex)
                {
                    await SendAsync(ws, new { type = "error", text = $"Folder picker unavailable: {ex.Message} - paste the folder path into the chat instead." });
                }
                break;

            case "conv_confirm":
                {
                    // The user's correction wins over anything the model assumed.
                    var db = ConventionsDb.Load();
                    // Records the user's value for the given id, with an empty third argument, and
                    // saves the database before the state is broadcast.
                    db.Confirm(m.GetProperty("id").GetString() ?? "", m.TryGetProperty("value", out var cv) ? cv.GetString() ?? "" : "", "");
                    db.Save();
                    await BroadcastAsync(_conventions.State());
                    break;
                }

            case "conv_export":
                try
                {
                    // Writes to the user's Documents folder, with the current date in yyyyMMdd
                    // form in the file name. Success and failure are both sent as conv_error
                    // events carrying the message text.
                    var out_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        $"SydaVik-conventions-{DateTime.Now:yyyyMMdd}.ravconv.json");
                    ConventionsDb.Export(out_);
                    await SendAsync(ws, new { type = "conv_error", text = $"Exported to {out_} - add it on the other PC (drop it here or paste its path) to import." });
                }
                catch (Exception ex) { await SendAsync(ws, new { type = "conv_error", text = $"Export failed: {ex.Message}" }); }
                break;

            case "conv_remove":
                _conventions.Remove(m.GetProperty("id").GetString() ?? "");
                await BroadcastAsync(_conventions.State());
                break;

            case "conv_clear":
                _conventions.Clear();
                await BroadcastAsync(_conventions.State());
                break;

            case "conv_cancel":
                _convRun?.Cancel();
                break;

            case "conv_build":
                // A second build is ignored while one runs, whether tracked here or reported by
                // the builder.
                if (_convRun != null || _conventions.Building) break;
                _ = RunConventionsAsync();
                break;

            case "benchmark_start":
                {
                    // Checks in order: development build, idle agent, valid license, known test,
                    // and the test's document present on disk; each failure sends one error and
                    // stops.
                    if (!BuildInfo.Dev)
                    {
                        await SendAsync(ws, new { type = "error", text = "The benchmark is part of development builds only." });
                        break;
                    }
                    if (_run != null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Stop the current request first." });
                        break;
                    }
                    if (!LicenseClient.Check().Valid)
                    {
                        await SendAsync(ws, LicenseEvent());
                        await SendAsync(ws, new { type = "error", text = "An active license is required. Activate it in the panel." });
                        break;
                    }
                    var bench = DesignBenchmark.Find(m.TryGetProperty("test", out var bt) ? bt.GetString() : null);
                    if (bench == null)
                    {
                        await SendAsync(ws, new { type = "error", text = "Unknown benchmark test." });
                        break;
                    }
                    var bcursor = m.TryGetProperty("cursor", out var bc) && bc.ValueKind == JsonValueKind.True;
                    // A test without DocumentPath needs no file and skips this check.
                    if (bench.DocumentPath is { } bdoc && !File.Exists(bdoc))
                    {
                        await SendAsync(ws, new { type = "error", text = $"{bench.Name} needs {bdoc} - the file is not there." });
                        break;
                    }
                    // Starts from a clean chat so the measurement covers only this test, and sets
                    // the overrides on the new session.
                    await NewChatAsync();
                    // A benchmark is for measuring; an open step or a pending
                    // confirmation must not stop it.
                    _session.FlowOverride = "quick";
                    _session.CursorOverride = bcursor;
                    _ = RunAsync(ct => RunBenchmarkAsync(bench, bcursor, ct));
                    break;
                }

            case "status":
                // Not awaited, because the status check waits on the bridge.
                _ = ReplyStatusAsync(ws);
                break;
        }
    }

    /// <summary>
    /// Reads the "images" array into attachments, used for pictures and PDFs alike; callers split
    /// them by media type. Entries missing "mediaType" or "data" are skipped, and a missing or
    /// non-array property gives an empty list.
    /// </summary>
    private static List<UserImage> ParseImages(JsonElement m)
    {
        if (!m.TryGetProperty("images", out var list) || list.ValueKind != JsonValueKind.Array)
            return [];
        return list.EnumerateArray()
            .Where(i => i.TryGetProperty("mediaType", out _) && i.TryGetProperty("data", out _))
            .Select(i => new UserImage(i.GetProperty("mediaType").GetString(), i.GetProperty("data").GetString()))
            .ToList();
    }

    /// <summary>
    /// Order matters: the side run is cancelled and the old chat saved while _session still points
    /// at it, then a new session over the shared project replaces it and the tabs are reset. The
    /// main run is not touched, so callers refuse while it is active.
    /// </summary>
    private async Task NewChatAsync()
    {
        _sideRun?.Cancel();
        SaveConversation(); // keep the chat being left
        _session = new AgentSession(_bridge, _project);
        _convSaved = false;
        _convTitle = "";
        _convCreated = DateTime.Now;
        lock (_gate) _transcript.Clear();
        await BroadcastAsync(new { type = "side_reset" });
        await BroadcastAsync(new { type = "cleared" });
        await BroadcastAsync(_session.MeterEvent());
        await BroadcastAsync(ChatsEvent());
    }

    /// <summary>
    /// Runs one test prompt in a fresh chat, with its document opened first when
    /// it has one, then appends the time/cost/outcome summary to the chat and the
    /// results log.
    /// </summary>
    private async Task RunBenchmarkAsync(DesignBenchmark.Test test, bool cursorOnly, CancellationToken ct)
    {
        // The session is kept in a local so the final summary reads spend and outcome from the
        // chat this test ran in.
        var session = _session;
        var started = DateTime.Now;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        string? outcome = null;
        try
        {
            // Emitting the prompt starts the saved conversation and sets its title from the text;
            // the next assignment replaces that title with the test name.
            Emit(new
            {
                type = "user",
                text = test.Prompt,
                images = Array.Empty<string>(),
                pdfs = 0,
                cursor = cursorOnly,
                test = test.Name,
            });
            _convTitle = "Benchmark " + test.Name;
            Emit(new { type = "assistant", text = DesignBenchmark.Intro(test, cursorOnly) });

            if (test.DocumentPath is { } source)
            {
                // The document is opened through the bridge's "open_document" tool with the
                // approval already given; a result flagged isError ends the test as failed.
                var opened = await _bridge.CallToolAsync("open_document",
                    JsonSerializer.SerializeToElement(new { path = source }), "approved", ct);
                if (opened.TryGetProperty("isError", out var bad) && bad.ValueKind == JsonValueKind.True)
                    throw new InvalidOperationException($"{test.Name} could not open {source} in SOLIDWORKS.");
            }
            await session.RunAsync(test.Prompt, [], this, ct);
        }
        catch (OperationCanceledException)
        {
            // The outcome is recorded and the exception rethrown, so RunAsync still emits
            // "Stopped." or the error and the summary below reflects it.
            outcome = "stopped";
            throw;
        }
        catch (Exception ex)
        {
            outcome = "failed - " + Describe(ex);
            throw;
        }
        finally
        {
            // Always logs and emits a summary, even on failure or stop; with no recorded outcome,
            // the session's last build result decides. A logging failure is ignored so the summary
            // still appears.
            var (spent, saved, currency) = session.Spent;
            var result = new DesignBenchmark.Result(test, cursorOnly, started, clock.Elapsed, spent, saved,
                currency, outcome ?? DesignBenchmark.Outcome(session.LastBuildOutcome), session.ConversationId);
            try { DesignBenchmark.Log(result); } catch { }
            Emit(new { type = "assistant", text = DesignBenchmark.Summary(result) });
        }
    }

    /// <summary>
    /// Wraps one main request. It marks the agent busy, runs the work with a fresh token, takes up
    /// a vision approval queued mid-run, and maps failures to chat events. It then always saves,
    /// clears _run, and sends busy false and a fresh chat list.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // Set before anything awaits, so a handler reading _run during this run sees it busy.
        _run = new CancellationTokenSource();
        _session.CommentsRunStarted();
        await BroadcastAsync(new { type = "busy", active = true });
        try
        {
            await work(_run.Token);
            // A vision approval queued mid-run is taken up here.
            if (_session.TakeQueuedVision() is { } queued)
                await _session.ApproveVisionAsync(queued, this, _run.Token);
        }
        catch (OperationCanceledException) { Emit(new { type = "error", text = "Stopped." }); }
        catch (CreditExhaustedException ex)
        {
            // Running out of credit sends both a credit event and a plain error, then refreshes
            // the meter on every tab.
            Emit(new { type = "credit", kind = ex.Kind, message = ex.Message });
            Emit(new { type = "error", text = ex.Message });
            await BroadcastAsync(_session.MeterEvent());
        }
        catch (Exception ex) { Emit(new { type = "error", text = Describe(ex) }); }
        finally
        {
            // Tell the tabs about comments the agent has not reached yet.
            if (_session.PendingComments > 0) Emit(new { type = "comment_pending", count = _session.PendingComments });
            // Saved after every run, so the store matches what the tabs show even after a failure.
            SaveConversation();
            _run.Dispose();
            _run = null;
            await BroadcastAsync(new { type = "busy", active = false });
            await BroadcastAsync(ChatsEvent());
        }
    }

    /// <summary>Conventions panel state, including any report already on disk.</summary>
    private object ConvStateWithCurrent()
    {
        // A report that cannot be read leaves report null; modified is null when no report file
        // exists.
        string? current = null;
        try { if (File.Exists(ConventionsStore.ReportPath)) current = File.ReadAllText(ConventionsStore.ReportPath); } catch { }
        return new
        {
            type = "conv_current",
            report = current,
            path = ConventionsStore.ReportPath,
            modified = File.Exists(ConventionsStore.ReportPath) ? File.GetLastWriteTime(ConventionsStore.ReportPath).ToString("yyyy-MM-dd HH:mm") : null,
        };
    }

    /// <summary>
    /// Learns conventions in the background. Progress events are broadcast but not emitted, so they
    /// stay out of the chat transcript, while model spend is recorded against the captured session
    /// and gathered in this run's meter. On success a summary message and a note go into that chat.
    /// </summary>
    private async Task RunConventionsAsync()
    {
        var cts = _convRun = new CancellationTokenSource();
        var job = new UsageMeter();
        var session = _session; // the learning spend belongs to this chat
        try
        {
            var client = AgentSession.CreateClient();
            var report = await _conventions.BuildAsync(client, SettingsStore.Load(), evt =>
            {
                _ = BroadcastAsync(evt);
            }, (role, model, u) => session.RecordUsage(role, model, u, this, job), cts.Token);

            // Counts drawings by the builder's item status after the run, for the summary and the
            // list of unreadable files.
            var done = _conventions.Items.Count(i => i.Status == "done");
            var failed = _conventions.Items.Where(i => i.Status == "failed").Select(i => i.Name).ToList();
            var msg = $"**Company conventions learned from {done} drawing(s)** and saved to `{ConventionsStore.ReportPath}` (previous version kept as .bak)."
                    + (failed.Count > 0 ? $"\n\nCould not read: {string.Join(", ", failed)}." : "")
                    + "\n\nReview the report (Settings → Company conventions) - especially **Open questions** - and tell me any corrections.";
            Emit(new { type = "assistant", text = msg });
            // A chat that produces drawing text later inherits the company's
            // conventions without having to be taught each time.
            session.Note("(engineer provided sample drawings to learn company conventions)",
                $"Conventions report saved from {done} drawings; use get_company_conventions before any drawing/data-card/revision work.");
            await BroadcastAsync(ConvStateWithCurrent());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a stop that keeps the drawings already read.
            await BroadcastAsync(new { type = "conv_error", text = "Stopped. Drawings already read are kept - press Learn again to continue." });
        }
        catch (Exception ex)
        {
            await BroadcastAsync(new { type = "conv_error", text = Describe(ex) });
        }
        finally
        {
            // The learning spend is logged against this chat once the run ends.
            UsageLog.Append(session.ConversationId, "(learn company conventions)", job);
            // Cleared before the final state broadcast, so a tab pressing Learn right after can
            // start a new build.
            _convRun = null;
            cts.Dispose();
            await BroadcastAsync(_conventions.State());
        }
    }

    /// <summary>
    /// Answers one side question through SideUi, telling the session whether a main run is active.
    /// A cancellation ends quietly and other failures go to the side panel.
    /// </summary>
    private async Task RunSideAsync(string text, List<UserImage> images)
    {
        var cts = _sideRun = new CancellationTokenSource();
        var ui = new SideUi(this);
        await BroadcastAsync(new { type = "side_state", active = true });
        try
        {
            await _session.SideAskAsync(text, images, _run != null, ui, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ui.Emit(new { type = "error", text = Describe(ex) }); }
        finally
        {
            _sideRun = null;
            cts.Dispose();
            await BroadcastAsync(new { type = "side_state", active = false });
        }
    }

    /// <summary>
    /// Turns an exception into a message for the engineer by matching the type name text: names
    /// containing "Unauthorized" or "Authentication" become the key message, and "RateLimit" the
    /// rate message. Network and IO failures report the innermost message with trailing periods
    /// trimmed, so "No such host is known." shows as "(No such host is known)". Anything else
    /// returns its own message.
    /// </summary>
    private static string Describe(Exception ex)
    {
        var name = ex.GetType().Name;
        if (name.Contains("Unauthorized") || name.Contains("Authentication"))
            return "The Anthropic API key was rejected. Check it in Settings.";
        if (name.Contains("RateLimit"))
            return "Rate limited by the Anthropic API. Wait a moment and try again.";
        if (ex is HttpRequestException or IOException)
        {
            // The real socket failure sits under a generic connection error,
            // so dig down to something the engineer can act on.
            var inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            return $"A network connection failed ({inner.Message.TrimEnd('.')}). Check this PC's internet connection or proxy and send the request again.";
        }
        return ex.Message;
    }

    /// <summary>Sends an event to every connected tab and adds it to the transcript.</summary>
    public void Emit(object evt)
    {
        // Serialized once and the same string is used for the transcript, the store and every
        // socket.
        var json = JsonSerializer.Serialize(evt, Json);
        // The first user message starts a saved conversation: it is written on
        // the spot, so a refresh mid-run still has it, and every later event in
        // the transcript is written through as it happens.
        if (!json.StartsWith("{\"type\":\"meter\"") && !json.StartsWith("{\"type\":\"thinking_delta\""))
        {
            // Meter and thinking-delta events are sent live only; they are neither recorded nor
            // stored, so replays and saved chats never contain them.
            string[]? frames = null;
            lock (_gate)
            {
                _transcript.Add(json);
                // The first user event of an unsaved chat marks it saved, takes its title from the
                // text, and writes the whole transcript so far. For example, two earlier assistant
                // events plus the user event append three frames; after that each event is
                // appended on its own.
                if (!_convSaved && json.StartsWith("{\"type\":\"user\"", StringComparison.Ordinal))
                {
                    _convSaved = true;
                    try
                    {
                        var text = JsonDocument.Parse(json).RootElement.GetProperty("text").GetString() ?? "";
                        _convTitle = ConversationStore.TitleFrom(text);
                    }
                    catch { /* title stays empty */ }
                    _convCreated = DateTime.Now;
                    frames = _transcript.ToArray();
                }
                else if (_convSaved) frames = new[] { json };
            }
            // Written outside the lock to the current session's conversation; a store failure is
            // ignored so the chat goes on.
            if (frames != null) try { ConversationStore.Append(_session.ConversationId, frames); } catch { }
        }
        // Each send is queued behind that socket's gate and not awaited, so a slow tab does not
        // delay the agent.
        foreach (var ws in _sockets.Values) _ = SendRawAsync(ws, json);
    }

    public async Task<bool> RequestApprovalAsync(string id, string tool, string risk, JsonElement input, CancellationToken ct)
    {
        // Work mode is the engineer saying "go ahead and work": no per-change
        // confirmation.
        if (SettingsStore.Load().Autonomy == "work") return true;

        // RunContinuationsAsynchronously keeps the agent's continuation from running inline inside
        // the receive loop that handles the "approve" frame.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _approvals[id] = tcs;
        var request = new { type = "approval_request", id, tool, risk, input };
        // Kept until resolved so tabs that connect meanwhile are sent the request on connect.
        _pendingApprovalEvents[id] = request;
        await BroadcastAsync(request);
        // Cancelling the run resolves the wait as a refusal; the registration is released when the
        // method returns.
        using var reg = ct.Register(() => tcs.TrySetResult(false));
        var ok = await tcs.Task;
        _pendingApprovalEvents.TryRemove(id, out _);
        // Broadcast so every tab can close the approval card, whichever tab answered.
        await BroadcastAsync(new { type = "approval_resolved", id, ok });
        return ok;
    }

    /// <summary>
    /// Approval request events still waiting for an answer, keyed by approval id, replayed to tabs
    /// that connect mid-wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingApprovalEvents = new();

    /// <summary>Which model does what, for the settings panel.</summary>
    private static string ModelsLabel()
    {
        // Describes the routing for the settings panel. With no reviewer set, the lead model also
        // reviews, so lead X and executor Y read "X plans → Y builds → X reviews".
        var s = SettingsStore.Load();
        if (s.RoutingMode == "task")
            return "Automatic by task - recommended model combination per job";
        if (s.RoutingMode == "auto")
            return "Automatic triage → execution → review → escalation when needed";
        if (s.Orchestration == "single") return Models.Get(s.ExecutorModel).Label;
        return
            $"{Models.Get(s.LeadModel).Label} plans → {Models.Get(s.ExecutorModel).Label} builds → " +
            $"{Models.Get(string.IsNullOrWhiteSpace(s.ReviewerModel) ? s.LeadModel : s.ReviewerModel).Label} reviews";
    }

    private object SettingsEvent()
    {
        // values is the whole stored settings object; hasApiKey covers the "anthropic" slot only,
        // while providerKeys reports every provider.
        return new
        {
            type = "settings",
            values = SettingsStore.Load(),
            hasApiKey = SettingsStore.GetApiKey("anthropic") != null,
            billing = BillingState(),
            providerKeys = SettingsStore.ProviderKeys(),
            catalog = CatalogWithRoles(),
        };
    }

    /// <summary>Model catalogue rows with their suggested roles.</summary>
    private static IEnumerable<object> CatalogWithRoles()
    {
        // Roles are suggested only for models that are not hidden. Hidden models are still listed,
        // with an empty role and hidden set. A model counts as custom when a custom entry's
        // trimmed id matches it ignoring case.
        var catalog = Models.Catalog().ToList();
        var s = SettingsStore.Load();
        var custom = s.CustomModels;
        var hidden = s.HiddenModels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var roles = ModelBenchmarks.Suggest(ModelBenchmarks.Current,
                        catalog.Where(m => !hidden.Contains(m.Id)).Select(m => (m.Id, m.InputPerMTok, m.OutputPerMTok)).ToList())
                    .ToDictionary(r => r.Id);
        return catalog.Select(m => new
        {
            id = m.Id, label = m.Label, provider = m.Provider,
            input = m.InputPerMTok, output = m.OutputPerMTok,
            custom = custom.Any(c => string.Equals(c.Id.Trim(), m.Id, StringComparison.OrdinalIgnoreCase)),
            role = roles.TryGetValue(m.Id, out var role) ? role.Role : "",
            why = roles.TryGetValue(m.Id, out role) ? role.Why : "",
            hidden = hidden.Contains(m.Id),
            recommended = roles.TryGetValue(m.Id, out role) && role.Recommended,
        });
    }

    private static object BillingState()
    {
        // Metering and black-box state for the billing panel, with black-box evaluated against the
        // stored settings.
        var e = Entitlement.Current;
        return new
        {
            metered = e.Metered, blackBox = e.BlackBox(SettingsStore.Load()),
            forced = e.BlackBoxForced, locked = e.BlackBoxLocked, currency = e.Currency,
        };
    }

    private async Task ReplyStatusAsync(WebSocket ws)
    {
        // The first caller raises the count to 1 and proceeds; a concurrent caller sees 2, undoes
        // its increment and returns without replying. A tab that connects during a check therefore
        // gets no status until it asks again.
        if (Interlocked.Increment(ref _statusReplies) > 1) { Interlocked.Decrement(ref _statusReplies); return; }
        try
        {
            await SendAsync(ws, await StatusAsync());
            // Warm the session up while nothing is running.
            if (_run == null && LicenseClient.Check().Valid) _session.WarmUp();
        }
        catch { /* connection closed while checking */ }
        finally { Interlocked.Decrement(ref _statusReplies); }
    }

    private async Task<object> StatusAsync()
    {
        string? revision = null;
        // While the bridge is busy no "hello" is sent and the last known revision is reported. A
        // hello timeout also keeps it, and any other failure clears it, so the status reads
        // disconnected.
        if (_bridge.Busy) revision = _lastRevision;
        else try
            {
                using var limit = new CancellationTokenSource(HelloLimit);
                var hello = await _bridge.RequestAsync("hello", null, limit.Token);
                _lastRevision = revision = hello.GetProperty("solidworks_revision").GetString();
            }
            catch (OperationCanceledException) { revision = _lastRevision; }
            catch { _lastRevision = null; }

        var s = SettingsStore.Load();
        // Lists providers whose key is missing. Under "auto" or "task" routing these are the
        // providers of the three auto models; otherwise they are the main models' providers.
        var missing = ((s.RoutingMode is "auto" or "task")
                       ? new[] { s.AutoRoutineModel, s.AutoStandardModel, s.AutoAdvancedModel }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Models.ProviderOf).Distinct().Where(p => SettingsStore.GetApiKey(p) == null).ToArray()
                       : SettingsStore.MainModels(s).Select(Models.ProviderOf).Distinct().Where(p => SettingsStore.GetApiKey(p) == null).ToArray());
        // With auto or task routing and no provider key at all, the missing list becomes the
        // single entry "any supported provider".
        if ((s.RoutingMode is "auto" or "task") && !SettingsStore.ProviderKeys().Values.Any(v => v)) missing = ["any supported provider"];
        // Under task routing any one key is enough, so the list empties once some provider has a
        // key. Metering below empties it as well.
        if (s.RoutingMode == "task") missing = SettingsStore.ProviderKeys().Values.Any(v => v) ? [] : missing;
        if (Entitlement.Current.Metered) missing = [];
        var waiting = _bridge.Waiting;
        // A bridge wait is reported only once it exceeds 60 seconds, in whole seconds: a
        // 75.6-second wait shows as 75.
        var wait = waiting is { } w && w.Item2 > TimeSpan.FromSeconds(60) ? new { message = w.Item1, seconds = (int)w.Item2.TotalSeconds } : null;
        return new
        {
            type = "status",
            connected = revision != null,
            revision,
            ready = missing.Length == 0,
            missingKeys = missing,
            models = ModelsLabel(),
            waiting = wait,
        };
    }

    /// <summary>
    /// Sends to every connected tab and completes when all sends have finished or given up.
    /// </summary>
    private Task BroadcastAsync(object evt) => Task.WhenAll(_sockets.Values.Select(ws => SendAsync(ws, evt)));

    private static Task SendAsync(WebSocket ws, object evt) => SendRawAsync(ws, JsonSerializer.Serialize(evt, Json));

    /// <summary>
    /// One send gate per socket; the table holds it no longer than the socket object itself lives.
    /// </summary>
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendGates = new();
    /// <summary>
    /// How long one send may wait on a tab before that tab is aborted; internal and mutable like
    /// HelloLimit.
    /// </summary>
    internal static TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// SendRawAsync is fire-and-forget at its call sites, so sends to one socket
    /// are queued behind a gate; a tab that never drains its receive window is
    /// dropped after <see cref="SendTimeout"/> instead of holding the queue.
    /// </summary>
    private static async Task SendRawAsync(WebSocket ws, string json)
    {
        // Scrubbing applies to every outgoing frame, including transcript replays, while the
        // transcript and store keep the unscrubbed JSON.
        json = Presentation.Scrub(json);
        var gate = SendGates.GetValue(ws, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // Sends to a socket that is no longer open are skipped quietly.
            if (ws.State != WebSocketState.Open) return;
            using var limit = new CancellationTokenSource(SendTimeout);
            // A timed-out send aborts the socket, so later queued sends skip it and its receive
            // loop ends, which removes it from _sockets.
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, limit.Token); }
            catch (OperationCanceledException) { ws.Abort(); /* too slow to accept events */ }
        }
        catch { /* tab closed mid-send */ }
        finally { gate.Release(); }
    }

    /// <summary>Side conversation UI: its events go to the side panel.</summary>
    private sealed class SideUi(ChatHub hub) : IAgentUi
    {
        public void Emit(object evt)
        {
            // Serialized only to check the type prefix; the event object itself is passed on.
            var json = JsonSerializer.Serialize(evt, Json);
            // Spend belongs to the chat's meter.
            if (json.StartsWith("{\"type\":\"meter\"")) { hub.Emit(evt); return; }
            // Side events go out inside a "side" envelope and are not recorded in the chat
            // transcript.
            _ = hub.BroadcastAsync(new { type = "side", evt });
        }

        public Task<bool> RequestApprovalAsync(string id, string tool, string risk, JsonElement input, CancellationToken ct)
            => Task.FromResult(false); // the side conversation cannot make changes
    }
}
