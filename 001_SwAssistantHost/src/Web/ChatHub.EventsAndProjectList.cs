/*
 * Runs the conventions-learning and side-question jobs, sends every UI event to all connected
 * websockets, and keeps those events in the conversation transcript. It also handles tool approval
 * prompts, builds the settings, status and project events, and links a project folder to the
 * session. Shared state includes the transcript and `_convSaved` flag under `_gate`, and the
 * `_run`, `_sideRun` and `_convRun` run slots. Recent project folders are kept in the settings
 * file, and project linking refuses to change folders once the conversation has been saved.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Web;

/// <summary>
/// Connects the browser clients to one AgentSession and the bridge.
/// </summary>
public sealed partial class ChatHub : IAgentUi
{
    /// <summary>
    /// Puts its cancellation source in `_convRun` so a stop request can cancel it. All token usage
    /// goes into one `UsageMeter`, which is written to the usage log in `finally` whether the run
    /// finishes, fails or is stopped.
    /// </summary>
    private async Task RunConventionsAsync()
    {
        var cts = _convRun = new CancellationTokenSource();
        var job = new UsageMeter();
        // The local copy keeps usage recording, the note and the usage log on the session that
        // started the job, even if `_session` is reassigned during the awaits.
        var session = _session;
        try
        {
            // Progress events are broadcast without awaiting, so a slow client does not hold up
            // the build. Each usage report is charged to the session and added to the shared job
            // meter.
            await _conventions.BuildAsync(AgentSession.CreateClient(), SettingsStore.Load(), evt => { _ = BroadcastAsync(evt); },
                (role, model, u) => session.RecordUsage(role, model, u, this, job), cts.Token);
            var all = _conventions.Items;
            // With five items, four "done" and one "failed", the reply says "learned from 4
            // drawing(s)" and ends with "Could not read: " followed by that item's name.
            var done = all.Count(i => i.Status == "done");
            var unreadable = all.Where(i => i.Status == "failed").Select(i => i.Name).ToList();
            var reply = $"**Company conventions learned from {done} drawing(s)** and saved to `{ConventionsStore.ReportPath}` "
                + $"(previous version kept as .bak)."
                + (unreadable.Count > 0 ? "\n\nCould not read: " + string.Join(", ", unreadable) + "." : "")
                + "\n\nReview the report (Settings → Company conventions) - especially **Open questions** - and tell me any corrections.";
            Emit(new { type = "assistant", text = reply });
            // Leaves a note in the session so later turns know the report exists and should be
            // read before drawing work.
            session.Note("(engineer provided sample drawings to learn company conventions)",
                $"Conventions report saved from {done} drawings; use get_company_conventions before any drawing/data-card/revision work.");
            await BroadcastAsync(ConvStateWithCurrent());
        }
        catch (OperationCanceledException)
        {
            // The cancellation token comes from `_convRun`, so a stop request ends up here.
            await BroadcastAsync(new { type = "conv_error", text = "Stopped. Drawings already read are kept - press Learn again to continue." });
        }
        catch (Exception ex) { await BroadcastAsync(new { type = "conv_error", text = Describe(ex) }); }
        finally
        {
            // Logs usage, clears the run slot and disposes the source, then broadcasts the final
            // state so every client leaves the busy view.
            UsageLog.Append(session.ConversationId, "(learn company conventions)", job);
            _convRun = null;
            cts.Dispose();
            await BroadcastAsync(_conventions.State());
        }
    }

    /// <summary>
    /// A side question can run while a main request is active. Whether `_run` is set is passed
    /// through, and replies go out through `SideUi` rather than straight through `Emit`. The busy
    /// flag is reset in `finally`, so the indicator always clears.
    /// </summary>
    private async Task RunSideAsync(string text, List<UserImage> images)
    {
        var cts = _sideRun = new CancellationTokenSource();
        var ui = new SideUi(this);
        await BroadcastAsync(new { type = "side_state", busy = true });
        try
        {
            await _session.SideAskAsync(text, images, _run is not null, ui, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Stopped on request.
        }
        catch (Exception ex)
        {
            ui.Emit(new { type = "error", text = Describe(ex) });
        }
        finally
        {
            _sideRun = null;
            cts.Dispose();
            await BroadcastAsync(new { type = "side_state", busy = false });
        }
    }

    /// <summary>Turn a failure into something the user can act on.</summary>
    private static string Describe(Exception ex)
    {
        // Matches on type-name substrings, so any exception class whose name contains
        // "Unauthorized", "Authentication" or "RateLimit" gets the key or rate-limit message.
        var name = ex.GetType().Name;
        if (name.Contains("Unauthorized") || name.Contains("Authentication")) return "The Anthropic API key was rejected. Check it in Settings.";
        if (name.Contains("RateLimit")) return "Rate limited by the Anthropic API. Wait a moment and try again.";
        // A failed request is wrapped in layers, so the real reason is at the end of the chain.
        if (ex is HttpRequestException or IOException)
        {
            // Walks to the innermost exception. For example, an `HttpRequestException` wrapping an
            // inner error "No such host is known." gives "A network connection failed (No such
            // host is known)".
            var root = ex;
            while (root.InnerException is not null) root = root.InnerException;
            var reason = root.Message.TrimEnd('.');
            return "A network connection failed (" + reason + "). Check this PC's internet connection or proxy and send the request again.";
        }
        return ex.Message;
    }

    // --- IAgentUi -> send to every connected client ---
    public void Emit(object evt)
    {
        // Meter and thinking-delta events are not kept in the transcript.
        var json = Labelled(JsonSerializer.Serialize(evt, Json));
        if (!json.StartsWith("{\"type\":\"meter\"") && !json.StartsWith("{\"type\":\"thinking_delta\""))
        {
            string[]? snapshot = null;
            // The transcript append and the first-save decision happen together under the lock, so
            // only one event can trigger the full snapshot.
            lock (_gate)
            {
                _transcript.Add(json);
                // The first "user" event takes the conversation title from its text (a parse
                // failure leaves the title unchanged), stamps the creation time and copies the
                // whole transcript. Events before it are held in memory only.
                if (!_convSaved && json.StartsWith("{\"type\":\"user\"", StringComparison.Ordinal))
                {
                    _convSaved = true;
                    try { _convTitle = ConversationStore.TitleFrom(JsonDocument.Parse(json).RootElement.GetProperty("text").GetString() ?? ""); }
                    catch { }
                    _convCreated = DateTime.Now;
                    snapshot = _transcript.ToArray();
                }
                else if (_convSaved) snapshot = new[] { json };
            }
            // The file write happens outside the lock, and its errors are ignored so a storage
            // failure never stops delivery to the clients.
            if (snapshot is not null)
            {
                // The first user message saves the transcript so far; later events are appended one by one.
                try { ConversationStore.Append(_session.ConversationId, snapshot); } catch { }
            }
        }
        // Meter and thinking-delta events are still sent to the clients; they are only left out of
        // storage.
        foreach (var ws in _sockets.Values) _ = SendRawAsync(ws, json);
    }

    /// <summary>
    /// Unless autonomy is "work", broadcasts an `approval_request` and waits. Completing the source
    /// stored in `_approvals` under `id` releases the wait. `RunContinuationsAsynchronously` stops
    /// the completing thread from running the rest of this method inline.
    /// </summary>
    public async Task<bool> RequestApprovalAsync(string id, string tool, string risk, JsonElement input, CancellationToken ct)
    {
        // "Work freely" means no prompts at all.
        if (SettingsStore.Load().Autonomy == "work") return true;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _approvals[id] = tcs;
        // Only for `execute_operations` with an `operations` array is each operation labelled from
        // its "tool" and "arguments". A missing tool becomes "", missing arguments become a
        // default element, and other tools get null steps.
        var steps = tool == "execute_operations" && input.ValueKind == JsonValueKind.Object
                    && input.TryGetProperty("operations", out var ops) && ops.ValueKind == JsonValueKind.Array
            ? ops.EnumerateArray().Select(o => StepNames.Describe(
                    o.TryGetProperty("tool", out var t) ? t.GetString() ?? "" : "",
                    o.TryGetProperty("arguments", out var a) ? a : default))
                .ToList()
            : null;
        var approvalEvt = new { type = "approval_request", id, tool, risk, input, label = StepNames.Describe(tool, input), steps };
        // The request stays in `_pendingApprovalEvents` until it is resolved.
        _pendingApprovalEvents[id] = approvalEvt;
        await BroadcastAsync(approvalEvt);
        // Cancellation counts as a denial. `TrySetResult` does nothing if an answer already
        // arrived, and disposing the registration detaches the callback once the wait ends.
        using (ct.Register(() => tcs.TrySetResult(false)))
        {
            var ok = await tcs.Task;
            _pendingApprovalEvents.TryRemove(id, out _);
            await BroadcastAsync(new { type = "approval_resolved", id, approved = ok });
            return ok;
        }
    }

    private object SettingsEvent() => new
    {
        type = "settings",
        settings = SettingsStore.Load(),
        hasApiKey = SettingsStore.GetApiKey("anthropic") is not null,
        billing = BillingState(),
        // Which providers have a key on file.
        providerKeys = SettingsStore.ProviderKeys(),
        cli = Agent.CliModels.Describe(),
        models = CatalogWithRoles(),
    };

    private static object BillingState()
    {
        var ent = Licensing.Entitlement.Current;
        return new { metered = ent.Metered, blackBox = ent.BlackBox(SettingsStore.Load()), forced = ent.BlackBoxForced, locked = ent.BlackBoxLocked, currency = ent.Currency };
    }

    // One ranking of the visible models feeds the role badges and the recommended marks.
    private static IEnumerable<object> CatalogWithRoles()
    {
        // Only models that are not hidden are ranked, but the whole catalog is returned. Hidden
        // models get an empty role and are never recommended. Custom models are matched on their
        // trimmed id, ignoring case.
        var catalog = Models.Catalog().ToList();
        var settings = SettingsStore.Load();
        var custom = settings.CustomModels;
        var hidden = settings.HiddenModels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var roles = ModelBenchmarks.Suggest(ModelBenchmarks.Current, catalog.Where(m => !hidden.Contains(m.Id)).Select(m => (m.Id, m.InputPerMTok, m.OutputPerMTok)).ToList())
            .ToDictionary(r => r.Id);
        return catalog.Select(m => (object)new
        {
            id = m.Id, label = m.Label, provider = m.Provider, input = m.InputPerMTok, output = m.OutputPerMTok,
            custom = custom.Any(c => string.Equals(c.Id.Trim(), m.Id, StringComparison.OrdinalIgnoreCase)),
            role = roles.TryGetValue(m.Id, out var r) ? r.Role : "",
            roleWhy = roles.TryGetValue(m.Id, out r) ? r.Why : "",
            hidden = hidden.Contains(m.Id),
            recommended = roles.TryGetValue(m.Id, out r) && r.Recommended,
        });
    }

    private async Task ReplyStatusAsync(WebSocket ws)
    {
        // Allows one status reply at a time. For example, if two clients ask at once, the first
        // takes the counter to 1 and replies, while the second takes it to 2, steps back to 1 and
        // returns without a reply.
        if (Interlocked.Increment(ref _statusReplies) > 1) { Interlocked.Decrement(ref _statusReplies); return; }
        // After the status is sent, the session is warmed up only when no request is running and
        // the license allows the app.
        try { var status = await StatusAsync(); await SendAsync(ws, status); if (_run is null && Licensing.LicenseClient.Check().AppAllowed) _session.WarmUp(); }
        catch { }
        finally { Interlocked.Decrement(ref _statusReplies); }
    }

    private async Task<object> StatusAsync()
    {
        // The hello probe is capped by HelloLimit so the connection light never spins forever; while the
        // bridge is busy, the last known revision answers.
        string? revision = null;
        // If the hello succeeds, the cached revision and active document are refreshed; the
        // document is cloned so it outlives the reply. A timeout keeps the last revision, and any
        // other failure clears it, which reports the bridge as disconnected.
        if (_bridge.Busy) revision = _lastRevision;
        else try { using var limit = new CancellationTokenSource(HelloLimit); var h = await _bridge.RequestAsync("hello", ct: limit.Token); revision = (_lastRevision = h.GetProperty("solidworks_revision").GetString()); _lastDocument = h.TryGetProperty("active_document", out var d) && d.ValueKind == JsonValueKind.Object ? d.Clone() : null; }
            catch (OperationCanceledException) { revision = _lastRevision; }
            catch { _lastRevision = null; }
        var settings = SettingsStore.Load();
        // Lists the providers whose models are in use but have no key. Auto and task routing look
        // at the three tier models, other modes at the main models. For example, if the routine
        // model's provider has no key, that provider is listed.
        var mainProviders = settings.RoutingMode is "auto" or "task"
            ? new[] { settings.AutoRoutineModel, settings.AutoStandardModel, settings.AutoAdvancedModel }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Models.ProviderOf).Distinct().Where(p => SettingsStore.GetApiKey(p) is null).ToArray()
            : SettingsStore.MainModels(settings).Select(Models.ProviderOf).Distinct().Where(p => SettingsStore.GetApiKey(p) is null).ToArray();
        // With auto or task routing and no key for any provider, the user is asked for "any
        // supported provider". Task routing needs only one key, and metered billing needs none.
        // `hasApiKey` is true when the list ends up empty.
        if (settings.RoutingMode is "auto" or "task" && !SettingsStore.ProviderKeys().Values.Any(v => v)) mainProviders = new[] { "any supported provider" };
        if (settings.RoutingMode == "task") mainProviders = SettingsStore.ProviderKeys().Values.Any(v => v) ? [] : mainProviders;
        if (Licensing.Entitlement.Current.Metered) mainProviders = [];
        // Report a bridge call that has been waiting for more than a minute.
        var waiting = _bridge.Waiting is { } w && w.Item2 > TimeSpan.FromSeconds(60) ? new { what = w.Item1, seconds = (int)w.Item2.TotalSeconds } : null;
        // During a run the session's working document is shown and marked as working. Otherwise
        // the last document from the hello reply is shown, and nothing is shown while
        // disconnected.
        object? now = _run is not null && _session.Working is { } g ? new { title = g.Title, path = g.Path, type = g.Type, working = true }
            : _lastDocument is { } doc ? (object)doc
            : null;
        if (revision is null) now = null;
        return new { type = "status", connected = revision is not null, solidworks = revision, hasApiKey = mainProviders.Length == 0, missingProviders = mainProviders, waiting, document = now };
    }

    /// <summary>
    /// Adds a readable step label to tool_call events that do not carry one yet.
    /// </summary>
    internal static string Labelled(string json)
    {
        // Only `tool_call` events written with `type` first and with no `label` yet are changed.
        // The label is added as a new property, and if parsing fails the text is returned
        // unchanged.
        if (!json.StartsWith("{\"type\":\"tool_call\"", StringComparison.Ordinal) || json.Contains("\"label\":", StringComparison.Ordinal)) return json;
        try
        {
            var obj = System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
            var name = obj["name"]?.GetValue<string>() ?? "";
            var input = obj["input"] is { } inNode ? System.Text.Json.JsonSerializer.SerializeToElement(inNode) : default;
            obj["label"] = SwAssistant.Host.Agent.StepNames.Describe(name, input);
            return obj.ToJsonString();
        }
        catch { return json; }
    }

    /// <summary>
    /// Waits for every socket. Unlike `Emit`, nothing sent here is stored in the transcript.
    /// </summary>
    private Task BroadcastAsync(object evt) => Task.WhenAll(_sockets.Values.Select(ws => SendAsync(ws, evt)));

    private static Task SendAsync(WebSocket ws, object evt) => SendRawAsync(ws, JsonSerializer.Serialize(evt, Json));

    private static async Task SendRawAsync(WebSocket ws, string json)
    {
        // Every outgoing message passes through `Scrub` here, whichever send path it came from.
        json = SwAssistant.Host.Agent.Presentation.Scrub(json);
        // A per-socket semaphore allows one send at a time, as a websocket permits only one
        // outstanding send. A send that runs past `SendTimeout` aborts the socket. Other errors
        // are ignored, and the gate is always released.
        var gate = SendGates.GetValue(ws, _ => new(1, 1));
        await gate.WaitAsync();
        try
        {
            if (ws.State != WebSocketState.Open) return;
            using var limit = new CancellationTokenSource(SendTimeout);
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, limit.Token); }
            catch (OperationCanceledException) { ws.Abort(); }
        }
        catch { }
        finally { gate.Release(); }
    }

    /// <summary>Answers company-folder messages; true when the message was one of ours.</summary>
    private async Task<bool> OnKnowledgeMessageAsync(WebSocket ws, string type, JsonElement m)
    {
        // Returns false for any other message type so the caller can pass it to another handler.
        switch (type)
        {
            // --- Settings > Libraries: company folders ---
            case "company_folders_get":
                // The current list is sent at once. Each folder is then walked in the background
                // and the event is sent again to the same client.
                await SendAsync(ws, CompanyFolders.Event());
                // File counts are sent again once the folders have been walked.
                _ = Task.Run(async () =>
                {
                    foreach (var f in CompanyFolders.All()) CompanyFolders.Files(f);
                    await SendAsync(ws, CompanyFolders.Event());
                });
                return true;
            case "company_folders_save":
            {
                // Blank paths are skipped. The first path that is malformed or missing stops the
                // whole save and reports the error only to the sender. A missing `folders` array
                // saves an empty list. A blank name falls back to `NameOf`.
                var list = new List<CompanyFolder>();
                if (m.TryGetProperty("folders", out var fs) && fs.ValueKind == JsonValueKind.Array)
                    foreach (var f in fs.EnumerateArray())
                    {
                        var path = (Text(f, "path") ?? "").Trim().Trim('"');
                        if (path.Length == 0) continue;
                        try { path = Path.GetFullPath(path); }
                        catch { await SendAsync(ws, new { type = "company_folders_error", text = "'" + path + "' is not a folder path." }); return true; }
                        if (!Directory.Exists(path)) { await SendAsync(ws, new { type = "company_folders_error", text = "Folder not found: " + path }); return true; }
                        var given = (Text(f, "name") ?? "").Trim();
                        list.Add(new(path, given.Length > 0 ? given : CompanyFolders.NameOf(path)));
                    }
                CompanyFolders.Save(list);
                await BroadcastAsync(CompanyFolders.Event());
                return true;
            }
        }
        return false;
    }

    /// <summary>The session's linked project folder, or null when none is linked or it no longer exists.</summary>
    private string? ProjectFolder
    {
        get
        {
            // Checked on every read, so a folder deleted after linking reads as unlinked.
            var root = _session.Project.Root;
            return root is null || !Directory.Exists(root) ? null : root;
        }
    }

    private object ProjectEvent()
    {
        var path = ProjectFolder;
        // Up to six recent folders other than the current one. The compare ignores case, matching
        // how the paths are treated elsewhere.
        var recent = RecentProjects()
            .Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .Select(p => new { path = p, name = FolderName(p) })
            .ToList();
        return new
        {
            type = "project",
            path,
            name = path is null ? null : FolderName(path),
            locked = path is not null && _convSaved,
            recent,
            parent = NewProjectParent(),
        };
    }

    private static string FolderName(string path)
    {
        // Trailing separators are trimmed first, so "C:\Work\Pump\" gives "Pump". When no name
        // remains, as with a drive root, the full path is used.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>Recently used project folders that still exist, most recent first.</summary>
    private static List<string> RecentProjects()
    {
        // Falls back to the single `projectFolder` value when the `recentProjects` array is absent
        // or empty. The result keeps only folders that still exist and drops case-insensitive
        // duplicates, keeping the first.
        var list = new List<string>();
        try
        {
            var settings = SettingsFile.Read(SettingsStore.FilePath);
            if (settings["recentProjects"] is JsonArray recent)
                list.AddRange(recent.Select(n => n?.GetValue<string>()).OfType<string>());
            if (list.Count == 0)
            {
                var single = settings["projectFolder"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(single)) list.Add(single);
            }
        }
        catch { }
        return list.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void RememberProject(string folder)
    {
        try
        {
            // Moves the folder to the front, drops its older copy and keeps at most eight.
            // Vanished folders are pruned on each write because `RecentProjects` filters them out.
            var list = new[] { folder }
                .Concat(RecentProjects().Where(p => !string.Equals(p, folder, StringComparison.OrdinalIgnoreCase)))
                .Take(8)
                .ToList();
            SettingsFile.Update(SettingsStore.FilePath, o =>
            {
                o["recentProjects"] = new JsonArray(list.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
            });
        }
        catch { }
    }

    /// <summary>Where a new project folder is suggested: beside the recent ones, else under Documents.</summary>
    private static string NewProjectParent() =>
        RecentProjects()
            .Select(p => Path.GetDirectoryName(p.TrimEnd('\\', '/')))
            .FirstOrDefault(d => d is not null && Directory.Exists(d))
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SydaVik Projects");

    private async Task<bool> LinkProjectAsync(WebSocket ws, string? folder)
    {
        // An empty value returns false without any message. Every other refusal sends a
        // `project_error` to the requesting client only.
        folder = (folder ?? "").Trim().Trim('"');
        if (folder.Length == 0) return false;
        if (_run is not null)
        {
            await SendAsync(ws, new { type = "project_error", text = "Wait until the current request is finished." });
            return false;
        }
        try { folder = Path.GetFullPath(folder); }
        catch
        {
            await SendAsync(ws, new { type = "project_error", text = "'" + folder + "' is not a folder path." });
            return false;
        }
        if (!Directory.Exists(folder))
        {
            await SendAsync(ws, new { type = "project_error", text = "Folder not found: " + folder });
            return false;
        }
        var current = ProjectFolder;
        // Relinking the same folder, compared without case, is allowed after the conversation is
        // saved; only a different folder is refused.
        if (current is not null && _convSaved && !string.Equals(current, folder, StringComparison.OrdinalIgnoreCase))
        {
            await SendAsync(ws, new { type = "project_error", text = "This conversation works in " + current + ". Start a new chat for another project folder." });
            return false;
        }
        // The folder joins the recent list before `Link` is tried, so it stays there even if
        // linking fails.
        RememberProject(folder);
        try { _session.Project.Link(folder); }
        catch (Exception ex)
        {
            await SendAsync(ws, new { type = "project_error", text = "Could not use that folder: " + ex.Message });
            return false;
        }
        // Saves the conversation, then tells every client about the new project and chat list.
        SaveConversation();
        await BroadcastAsync(ProjectEvent());
        await BroadcastAsync(ChatsEvent());
        return true;
    }
}
