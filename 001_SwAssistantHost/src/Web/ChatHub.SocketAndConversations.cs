/*
 * Serves each browser tab's WebSocket. It replays the shared transcript and sends the current
 * state, then reads messages in a loop and hands each complete one to OnMessageAsync.
 * Conversations are saved, reopened and reset by swapping `_session`, `_convSaved`, the title
 * fields and the `_gate`-guarded transcript. A prompt goes through RunAsync, which holds `_run`
 * for its length, broadcasts busy on and off, and saves the conversation at the end. The
 * Parameters panel, view capture and benchmark runs call bridge tools directly under their own
 * time limits and report failures to the tab as events.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Background;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Web;

/// <summary>
/// The live channel between the browser and the assistant: every prompt, every streamed
/// token, every tool call and its answer travels over this socket, and the approval of a
/// destructive tool waits on it. One hub, every connected browser tab.
/// </summary>
public sealed partial class ChatHub : IAgentUi
{
    /// <summary>Save the live conversation (a no-op before the first exchange).</summary>
    private void SaveConversation()
    {
        // While `_convSaved` is false nothing is written. Every exception is swallowed, so a
        // failed save cannot break the finally block of RunAsync or NewChatAsync.
        if (!_convSaved) return;
        try
        {
            var c = _session.Export();
            c.Title = _convTitle;
            c.Created = _convCreated;
            c.Updated = DateTime.Now;
            // The message count is the number of transcript entries whose text starts with the
            // serialized user-event prefix, so it counts prompts, not replies. For example, 3 user
            // entries among 20 assistant and tool entries gives 3. The lock guards against
            // concurrent writers to the transcript.
            lock (_gate) c.Messages = _transcript.Count(e => e.StartsWith("{\"type\":\"user\"", StringComparison.Ordinal));
            ConversationStore.Save(c);
        }
        catch { }
    }

    /// <summary>Replace the live session with a saved conversation (its approved plan and
    /// project come with it) and send the browser the rebuilt view.</summary>
    private void OpenConversation(string id)
    {
        // An unknown id throws here, before anything is replaced, so the live session, flags and
        // transcript stay as they were.
        var loaded = ConversationStore.Load(id) ?? throw new InvalidOperationException("That conversation was not found.");
        // The new session is built and imported on the side and only then assigned, so a failing
        // Import also leaves the current session in place.
        var session = new AgentSession(_bridge, new ProjectContext());
        session.Import(loaded.Conversation);
        // The project is linked only if its folder still exists, and a Link failure is ignored;
        // the conversation then opens without a project.
        if (loaded.Conversation.Project is { } dir && Directory.Exists(dir))
            try { session.Project.Link(dir); } catch { }

        _session = session;
        // The reopened conversation counts as saved, so the next SaveConversation writes it back
        // instead of skipping.
        _convSaved = true;
        _convTitle = loaded.Conversation.Title;
        _convCreated = loaded.Conversation.Created;
        lock (_gate)
        {
            _transcript.Clear();
            // Stored busy events are dropped from the replay, because a connecting tab learns the
            // real busy state from the live event sent in HandleSocketAsync.
            _transcript.AddRange(loaded.Events.Where(e => !e.StartsWith("{\"type\":\"busy\"", StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// `current` is null for a chat that was never saved. `project` is only the last folder name,
    /// with trailing separators trimmed first: "C:\Work\Gear\" gives "Gear", not an empty string.
    /// </summary>
    private object ChatsEvent() => new
    {
        type = "chats",
        current = _convSaved ? _session.ConversationId : null,
        items = ConversationStore.List(50).Select(c => new
        {
            id = c.Id,
            title = c.Title,
            updated = c.Updated.ToString("yyyy-MM-dd HH:mm"),
            project = c.Project is { } p ? Path.GetFileName(p.TrimEnd('\\', '/')) : null,
            messages = c.Messages,
            planWaiting = c.Pending is not null
        })
    };

    private static object LicenseEvent()
    {
        // Missing dates stay null instead of being formatted.
        var s = LicenseClient.Check();
        return new
        {
            type = "license",
            valid = s.Valid,
            reason = s.Reason,
            email = s.Email,
            company = s.Company,
            group = s.Group,
            paidUntil = s.PaidUntil?.ToString("yyyy-MM-dd"),
            expires = s.Expires?.ToString("yyyy-MM-dd HH:mm"),
            server = LicenseClient.Server,
            edition = s.Edition,
            trial = s.Trial,
            mcpCommand = McpCommand()
        };
    }

    // ---------------------------------------------------------------- connection

    private static string McpCommand()
    {
        // Uses the host executable beside the application directory. If that file is missing, it
        // falls back to the process path, and if that is null, to the missing path itself.
        var exe = Path.Combine(AppContext.BaseDirectory, "SwAssistant.Host.exe");
        return File.Exists(exe) ? exe : Environment.ProcessPath ?? exe;
    }

    /// <summary>Serve one connected browser tab until it closes.</summary>
    public async Task HandleSocketAsync(WebSocket ws, CancellationToken ct)
    {
        // Registering the socket in `_sockets` is what lets broadcasts reach this tab; the finally
        // block removes it however the loop ends.
        var id = Guid.NewGuid();
        _sockets[id] = ws;
        try
        {

        // A tab that opens mid-run catches up on the transcript and is told the state.
        string[] replay;
        // The transcript is copied under the lock and sent outside it, so a slow tab does not hold
        // `_gate` while other code appends events.
        lock (_gate) replay = _transcript.ToArray();
        foreach (var e in replay) await SendRawAsync(ws, e);
        // Approvals still waiting are sent again so that a newly opened tab can answer them too.
        foreach (var e in _pendingApprovalEvents.Values) await SendAsync(ws, e);
        await SendAsync(ws, new { type = "busy", busy = _run is not null });
        var s0 = SettingsStore.Load();
        await SendAsync(ws, SwitchesEvent(s0));
        // Only a dev build sends the benchmark catalogue.
        if (BuildInfo.Dev)
            await SendAsync(ws, new
            {
                type = "dev",
                version = BuildInfo.Version,
                benchmarks = DesignBenchmark.Catalogue()
            });
        await SendAsync(ws, LicenseEvent());
        await SendAsync(ws, _session.MeterEvent());
        await SendAsync(ws, _conventions.State());
        // The active project, so a tab that opens (or reloads) mid-session still
        // shows which project it is working in.
        await SendAsync(ws, ProjectEvent());
        await SendAsync(ws, TasksEvent());
        await SendAsync(ws, Tasks.EngineEvent());
        await SendAsync(ws, UpdateEvent());
        // Not awaited: the update check runs in the background while the receive loop starts.
        _ = CheckUpdateAsync();

        // The SOLIDWORKS connection indicator - answered right away, so a tab opening
        // next to SOLIDWORKS shows its state without waiting for the next poll.
        _ = ReplyStatusAsync(ws);

        // A message larger than the 64 KB buffer arrives over several reads and is gathered in
        // `ms` until EndOfMessage. A 150 KB prompt with images, for example, takes three reads
        // before it is handled.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) break;
            ms.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            var text = Encoding.UTF8.GetString(ms.ToArray());
            // The stream is emptied so that the next message starts clean.
            ms.SetLength(0);
            // A parse or handler failure is reported only to this tab as an error event, and the
            // loop keeps serving it.
            try { await OnMessageAsync(ws, JsonDocument.Parse(text).RootElement); }
            catch (Exception ex) { await SendAsync(ws, new { type = "error", message = ex.Message }); }
        }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        finally { _sockets.TryRemove(id, out _); }
    }

    /// <summary>The images sent with a prompt.</summary>
    private static List<UserImage> ParseImages(JsonElement m)
    {
        // A missing or non-array `images` property gives an empty list. Entries lacking
        // `mediaType` or `data` are skipped without an error.
        if (!m.TryGetProperty("images", out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray().Where(i => i.TryGetProperty("mediaType", out _) && i.TryGetProperty("data", out _))
            .Select(i => new UserImage(i.GetProperty("mediaType").GetString()!, i.GetProperty("data").GetString()!, null)).ToList();
    }

    private async Task NewChatAsync()
    {
        // Any side run is cancelled and the old conversation saved before the session is replaced.
        // `_convSaved` goes false, so the fresh chat is not written until the flag is set again.
        _sideRun?.Cancel();
        SaveConversation();
        _session = new AgentSession(_bridge, new ProjectContext());
        _convSaved = false;
        _convTitle = "";
        _convCreated = DateTime.Now;
        lock (_gate) _transcript.Clear();
        // Every tab is told to reset, so all views follow the new empty conversation, its project,
        // meter and chat list.
        await BroadcastAsync(new { type = "side_reset" });
        await BroadcastAsync(new { type = "cleared" });
        await BroadcastAsync(ProjectEvent());
        await BroadcastAsync(_session.MeterEvent());
        await BroadcastAsync(ChatsEvent());
    }

    /// <summary>Read or write the engineer's live parameters. Refuses while a run is in flight
    /// or the bridge is busy - a rebuild launched from here would compete with the
    /// conversation's own tool calls.</summary>
    private async Task ParametersAsync(WebSocket ws, List<(string Expression, double Value)>? changes)
    {
        // While a run holds `_run` or the bridge reports busy, the tab gets a busy reply and
        // nothing touches SOLIDWORKS.
        if (_run is not null || _bridge.Busy)
        {
            await SendAsync(ws, new { type = "params", busy = true });
            return;
        }

        // One set/replay/read at a time: a second tab's click must not replay the
        // first one's pending change as its own, or race it through set_parameter.
        if (Interlocked.Exchange(ref _paramsBusy, 1) == 1) return;
        // The outer finally releases `_paramsBusy` on every path. A second request that finds the
        // flag set returns above with no reply at all.
        try
        {
        try
        {
            // A write gets the longer allowance: the model has to rebuild before it
            // can be read.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(changes is null ? NoticeSeconds : 90));
            string? note = null;
            string? error = null; // a write that did not happen - shown in place of the read

            if (changes is not null)
            {
                var result = await _bridge.CallToolAsync("set_parameter",
                    JsonSerializer.SerializeToElement(new { changes = changes.Select(c => new { name = c.Expression, value = c.Value }) }),
                    "approved", limit.Token);
                // The tool answer's text parts are joined by line breaks before being interpreted.
                var body = string.Join("\n", result.GetProperty("content").EnumerateArray()
                    .Where(c => c.GetProperty("type").GetString() == "text").Select(c => c.GetProperty("text").GetString()));
                // On a failed write, only the first line of the tool text is kept, and the session
                // is not told of a change that did not happen.
                if (result.TryGetProperty("isError", out var err) && err.ValueKind == JsonValueKind.True)
                    error = body.Split('\n')[0];
                else
                {
                    // `rebuild_errors` takes precedence over `solid_warning`. If the body is not
                    // JSON, the note simply stays null.
                    try
                    {
                        using var written = JsonDocument.Parse(body);
                        var writtenRoot = written.RootElement;
                        if (writtenRoot.TryGetProperty("rebuild_errors", out var broken) &&
                            broken.ValueKind == JsonValueKind.Array && broken.GetArrayLength() > 0)
                            note = "The model rebuilt with errors at this value: " + string.Join(", ", broken.EnumerateArray()
                                .Select(x => x.TryGetProperty("feature", out var fe) ? fe.GetString() : x.ToString())) +
                                ". Put the value back, or ask SydaVik to repair it.";
                        else if (writtenRoot.TryGetProperty("solid_warning", out var warning))
                            note = warning.GetString();
                    }
                    catch (JsonException) { }

                    // Invariant culture keeps the decimal point, so 2.5 reads "Width = 2.5" and
                    // not "2,5". Several changes join as "A = 1, B = 2.5", and any note is
                    // appended after " - ".
                    var summary = string.Join(", ", changes.Select(c => c.Expression + " = " + c.Value.ToString(CultureInfo.InvariantCulture)));
                    _session.Note("(the engineer changed parameters in the Parameters panel, without AI)",
                        summary + (note is not null ? " - " + note : ""));
                }
            }

            // The read runs even after a failed write, so the panel shows current values beside
            // the write error.
            var read = await _bridge.CallToolAsync("get_parameters",
                JsonSerializer.SerializeToElement(new { limit = 40 }), "return", limit.Token);
            var text = string.Join("\n", read.GetProperty("content").EnumerateArray()
                .Where(c => c.GetProperty("type").GetString() == "text").Select(c => c.GetProperty("text").GetString()));
            if (read.TryGetProperty("isError", out var readErr) && readErr.ValueKind == JsonValueKind.True)
            {
                // If both calls failed, the write error is shown in preference to the read's first
                // line.
                await SendAsync(ws, new { type = "params", error = error ?? text.Split('\n')[0] });
                return;
            }

            using var parsed = JsonDocument.Parse(text);
            var root = parsed.RootElement;
            // The elements are cloned so that they stay valid apart from `parsed`, which is
            // disposed when this block ends.
            var a = new { type = "params", error, note,
                document = root.TryGetProperty("document", out var d) ? d.GetString() : null,
                variables = root.TryGetProperty("variables", out var v) ? v.Clone() : (JsonElement?)null,
                dimensions = root.TryGetProperty("dimensions", out var t) ? t.Clone() : (JsonElement?)null,
                more = root.TryGetProperty("more_dimensions", out var md) && md.ValueKind == JsonValueKind.True };
            await SendAsync(ws, a);
        }
        catch (OperationCanceledException)
        {
            // Hitting the time limit lands here for both the write and the read.
            await SendAsync(ws, new { type = "params", error = "SOLIDWORKS did not answer in time - look at its window (it may be rebuilding or showing a dialog), then press Refresh." });
        }
        catch (Exception e)
        {
            await SendAsync(ws, new { type = "params", error = $"The parameters could not be read: {e.Message}" });
        }
        }
        finally { Interlocked.Exchange(ref _paramsBusy, 0); }
    }

    /// <summary>Run one benchmark test: open its document, replay its prompt through the
    /// session - the same route a person's prompt takes - stop at the time limit, then
    /// read the model back and judge it.</summary>
    private async Task RunBenchmarkAsync(DesignBenchmark.Test test, bool cursorOnly, CancellationToken ct)
    {
        // The session is captured once, so the spend, outcome and conversation id reported below
        // all come from the session that ran this test.
        var session = _session; // one test, one conversation
        var started = DateTime.Now;
        var clock = Stopwatch.StartNew();
        string? outcome = null;
        try
        {
            // The prompt is emitted as a user event tagged with the benchmark name, so it appears
            // in the transcript like a typed prompt.
            Emit(new { type = "user", text = test.Prompt, images = Array.Empty<string>(), documents = 0,
                cursor = cursorOnly, benchmark = test.Name });
            _convTitle = "Benchmark " + test.Name;

            // Say what is about to happen, before anything slow starts.
            Emit(new { type = "assistant", text = DesignBenchmark.Intro(test, cursorOnly) });

            // A document that fails to open throws, which the outer handler records as a failed
            // outcome.
            if (test.DocumentPath is { } path)
            {
                var open = await _bridge.CallToolAsync("open_document",
                    JsonSerializer.SerializeToElement(new { path }), "approved", ct);
                if (open.TryGetProperty("isError", out var oe) && oe.ValueKind == JsonValueKind.True)
                    throw new InvalidOperationException(test.Name + " could not open " + path + " in SOLIDWORKS.");
            }

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The limit allows 60 seconds of grace: a 300-second test is cancelled after 360
            // seconds. A limit of zero or less sets no timer.
            if (test.LimitSeconds > 0) limit.CancelAfter(TimeSpan.FromSeconds(test.LimitSeconds + 60));
            try
            {
                await session.RunAsync(test.Prompt, [], this, limit.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates the two cancellations. Only the test's own timer becomes
                // "not finished"; a stop through `ct` reaches the outer handler, which records
                // "stopped" and rethrows.
                outcome = $"not finished - stopped at the time limit ({test.LimitSeconds} s)";
            }
        }
        catch (OperationCanceledException) { outcome = "stopped"; throw; }
        catch (Exception e) { outcome = "failed - " + Describe(e); throw; }
        finally
        {
            // The machine readout, with its own short allowance.
            var (cost, billed, runUsd) = session.Spent;
            // This finally block runs after success, failure or stop alike, so every test is
            // scored when it has an expectation, logged, and summarized in the chat.
            DesignBenchmark.Score? score = null;
            if (test.Expect is not null)
            {
                string reading = null;
                try
                {
                    // The scan uses its own 60-second token that is not linked to `ct`, so it
                    // still reads the model back after the test was stopped.
                    using var scanLimit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    using var expect = JsonDocument.Parse(test.Expect);
                    var scan = await _bridge.CallToolAsync("verify_spec",
                        JsonSerializer.SerializeToElement(new { expect = expect.RootElement }), "approved", scanLimit.Token);
                    reading = string.Join("\n", scan.GetProperty("content").EnumerateArray()
                        .Where(c => c.GetProperty("type").GetString() == "text")
                        .Select(c => c.GetProperty("text").GetString()));
                }
                catch (Exception e) { reading = "verify_spec failed: " + e.Message; }
                // When verify_spec fails, its failure text is passed to Judge as the reading.
                score = DesignBenchmark.Judge(test, reading, clock.Elapsed, cost);
            }

            var result = new DesignBenchmark.Result(test, cursorOnly, started, clock.Elapsed,
                cost, billed, runUsd,
                outcome ?? DesignBenchmark.Outcome(session.LastBuildOutcome), session.ConversationId, score);
            // A logging failure is ignored so that the summary is still emitted.
            try { DesignBenchmark.Log(result); } catch { }
            // The chat answer is the short summary.
            Emit(new { type = "assistant", text = DesignBenchmark.Summary(result) });
        }
    }

    // ---------------------------------------------------------------- one prompt to completion

    /// <summary>Run one prompt to completion, telling every open browser tab and saving the
    /// conversation when it ends.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // A non-null `_run` is the busy marker that ParametersAsync and newly connecting tabs
        // check.
        _run = new CancellationTokenSource();
        _session.CommentsRunStarted();
        await BroadcastAsync(new { type = "busy", busy = true });

        try
        {
            // A vision request queued during the run is handled afterwards under the same token,
            // so Stop also cancels it.
            await work(_run.Token);

            // A vision request queued during the run is approved once the run's own
            // work is done.
            if (_session.TakeQueuedVision() is { } mark)
                await _session.ApproveVisionAsync(mark, this, _run.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a plain "Stopped." line, not as a failure.
            Emit(new { type = "error", message = "Stopped." });
        }
        catch (CreditExhaustedException low)
        {
            // One credit notice and one error line; every tab gets the fresh meter.
            Emit(new { type = "credit", kind = low.Kind, message = low.Message });
            Emit(new { type = "error", message = low.Message });
            await BroadcastAsync(_session.MeterEvent());
        }
        catch (Exception e)
        {
            Emit(new { type = "error", message = Describe(e) });
        }
        finally
        {
            if (_session.PendingComments > 0)
                Emit(new { type = "comment_pending", count = _session.PendingComments });
            // The save happens before `_run` is cleared, so it completes before any tab is told
            // the hub is free.
            SaveConversation();

            // The working document is kept as a small JSON element with title, path and type.
            if (_session.Working is { } doc)
                _lastDocument = JsonSerializer.SerializeToElement(new { title = doc.Title, path = doc.Path, type = doc.Type });

            // `_run` is set to null before busy false is broadcast, so a tab reacting to that
            // event already finds the hub free.
            _run.Dispose();
            _run = null;
            await BroadcastAsync(new { type = "busy", busy = false });

            await BroadcastAsync(ChatsEvent());
            await BroadcastAsync(ProjectEvent());
        }
    }

    /// <summary>Capture the current SOLIDWORKS view and send it to the asking tab.</summary>
    private async Task CaptureViewAsync(WebSocket ws)
    {
        try
        {
            // The capture has a fixed one-minute limit of its own.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var result = await _bridge.CallToolAsync("capture_views",
                JsonSerializer.SerializeToElement(new { views = new[] { "current" }, max_size_px = 1568 }),
                "approved", limit.Token);
            // Picks the first image item. A missing or non-array `content` leaves a default
            // element, whose Undefined kind is caught by the check below.
            var image = !result.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array
                ? default
                : content.EnumerateArray().FirstOrDefault(c => c.TryGetProperty("type", out var ty) && ty.GetString() == "image");
            if (image.ValueKind != JsonValueKind.Object)
            {
                // The first text item from the tool, if any, becomes the reason; otherwise the tab
                // gets a hint to open a document.
                var said = content.ValueKind == JsonValueKind.Array
                    ? content.EnumerateArray().Select(c => c.TryGetProperty("text", out var tx) ? tx.GetString() : null)
                        .FirstOrDefault(x => x is not null)
                    : null;
                await SendAsync(ws, new
                {
                    type = "captured",
                    error = "No view to capture" + (!string.IsNullOrEmpty(said) ? ": " + said : " - open a part, assembly or drawing first.")
                });
                return;
            }

            // A missing `mimeType` string falls back to image/png.
            await SendAsync(ws, new
            {
                type = "captured",
                mediaType = image.GetProperty("mimeType").GetString() ?? "image/png",
                data = image.GetProperty("data").GetString()
            });
        }
        catch (OperationCanceledException)
        {
            await SendAsync(ws, new { type = "captured", error = "SOLIDWORKS did not answer within a minute - try again when it is free." });
        }
        catch (Exception e)
        {
            await SendAsync(ws, new { type = "captured", error = "The view could not be captured: " + e.Message });
        }
    }

    /// <summary>
    /// Any effort level outside fast, standard, high and max is reported as "auto". `work` is true
    /// only when Autonomy is exactly "work".
    /// </summary>
    private static object SwitchesEvent(AppSettings s) => new
    {
        type = "switches",
        cursorOnly = s.CursorOnly,
        planApproval = s.PlanApproval,
        work = s.Autonomy == "work",
        effort = s.EffortLevel is "fast" or "standard" or "high" or "max" ? s.EffortLevel : "auto",
        allowUiControl = s.AllowUiControl,
        version = BuildInfo.Version
    };

    /// <summary>The saved conventions report, if there is one.</summary>
    private object ConvStateWithCurrent()
    {
        // A read failure is swallowed and leaves `markdown` null.
        string? markdown = null;
        try
        {
            if (File.Exists(ConventionsStore.ReportPath))
                markdown = File.ReadAllText(ConventionsStore.ReportPath);
        }
        catch { }

        // The path is always sent; `updated` is null when the report file does not exist.
        return new
        {
            type = "conv_current",
            markdown,
            path = ConventionsStore.ReportPath,
            updated = File.Exists(ConventionsStore.ReportPath)
                ? File.GetLastWriteTime(ConventionsStore.ReportPath).ToString("yyyy-MM-dd HH:mm")
                : null
        };
    }
}
