using System.Net.WebSockets;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Background;
using System.Text.Json;

namespace SwAssistant.Host.Web;

public sealed partial class ChatHub : IAgentUi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static System.TimeSpan HelloLimit = System.TimeSpan.FromSeconds(3);

    /* One sender at a time per socket. A WebSocket accepts one pending SendAsync, so every send
     * goes through a per-connection gate (a weak table: no leak when an ended socket is dropped). */
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WebSocket, SemaphoreSlim> SendGates = new();
    internal static System.TimeSpan SendTimeout = System.TimeSpan.FromSeconds(30);
    // Update state: is there an update, and how far along is it. Session-only.
    private static DateTime _checkedAt = DateTime.MinValue;
    private static string _updateState = "none";        // none|available|downloading|ready|installing|failed|scheduled
    private static readonly SemaphoreSlim UpdateGate = new(1);
    /// <summary>Ends the host once the swap script has started (Program points it at the web host's stop).</summary>
    public Action? Quit { get; init; }

    private sealed class SideUi(ChatHub hub) : IAgentUi
    {
        public void Emit(object evt)
        {
            // The meter goes to the main view; every other event of a side session is broadcast as a side event.
            var json = JsonSerializer.Serialize(evt, Json);
            // This test relies on the serialized text: "type" must be the first property of the
            // event, and the Web defaults keep its name lower-case. An event with "type" in
            // another position is broadcast as a side event.
            if (json.StartsWith("{\"type\":\"meter\"")) { hub.Emit(evt); return; }
            // Clone detaches the element from the parsed document so it stays valid on its own.
            // The broadcast is not awaited because Emit is synchronous.
            hub.BroadcastAsync(new { type = "side", @event = JsonDocument.Parse(Labelled(json)).RootElement.Clone() });
        }

        // A side session has no one to ask: every approval is refused.
        public Task<bool> RequestApprovalAsync(string id, string tool, string risk,
            JsonElement input, CancellationToken ct) => Task.FromResult(false);
    }

    // Project chooser: existing folders + OS picker + a new-folder textbox that lands in the
    // chosen parent. Returns true when the message is one of ours so Serve can short-circuit.
    private async Task<bool> OnProjectMessageAsync(WebSocket ws, string type, JsonElement m)
    {
        switch (type)
        {
            case "project_set":
                await LinkProjectAsync(ws, m.TryGetProperty("path", out var p) ? p.GetString() : null);
                return true;

            case "project_pick":
                string picked;
                try
                {
                    var res = await _bridge.RequestAsync("pick_folder",
                        new { prompt = "Choose the project folder for this conversation (STEP, schematics, drawings, datasheets - and where MightyCad saves its files)" });
                    picked = res.GetProperty("path").GetString();
                }
                catch (Exception ex)
                {
                    await SendAsync(ws, new { type = "project_error",
                        message = "The folder dialog needs SOLIDWORKS with MightyCad connected (" + ex.Message + "). Paste the folder path instead." });
                    return true;
                }
                // An empty answer still ends the request with a project_error that carries an
                // empty message.
                if (!string.IsNullOrEmpty(picked)) await LinkProjectAsync(ws, picked);
                else await SendAsync(ws, new { type = "project_error", message = "" });
                return true;

            case "project_parent":
                try
                {
                    var res = await _bridge.RequestAsync("pick_folder",
                        new { prompt = "Choose where the new project folder is created" });
                    var path = res.GetProperty("path").GetString();
                    if (!string.IsNullOrEmpty(path)) await SendAsync(ws, new { type = "project_parent", path });
                }
                catch (Exception ex)
                {
                    await SendAsync(ws, new { type = "project_error",
                        message = "The folder dialog needs SOLIDWORKS with MightyCad connected (" + ex.Message + ")." });
                }
                return true;

            case "project_new":
                // A missing or null name becomes empty and is refused below.
                var name = (m.TryGetProperty("name", out var nm) ? nm.GetString() : null) ?? "";
                var name2 = name.Trim();
                // Parent comes with the message; empty means the default parent
                var rawParent = m.TryGetProperty("parent",
                    out var pp) && pp.ValueKind == JsonValueKind.String ? pp.GetString() ?? "" : "";
                // Surrounding quotes are stripped, so a pasted "C:\Projects" works.
                var parent = rawParent.Trim().Trim('"');
                if (parent.Length == 0) parent = NewProjectParent();
                // Names made only of dots, such as "." or "..", are refused because they would
                // point at the parent or above it.
                if (name2.Length == 0 || name2.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name2.Trim('.').Length == 0)
                {
                    await SendAsync(ws, new { type = "project_error", message = "Give the new folder a name (letters, digits, spaces, - and _)." });
                    return true;
                }
                var path2 = Path.Combine(parent, name2);
                // An existing folder is refused here rather than linked; choosing it goes through
                // project_set.
                if (Directory.Exists(path2))
                {
                    await SendAsync(ws, new { type = "project_error", message = path2 + " already exists - choose it from the list or with Choose folder, or give another name." });
                    return true;
                }
                try { Directory.CreateDirectory(path2); }
                catch (Exception ex) { await SendAsync(ws, new { type = "project_error", message = "Could not create the folder: " + ex.Message }); return true; }
                await LinkProjectAsync(ws, path2);
                return true;
        }
        return false;
    }


    // Every agent request passes here first: without a linked project folder, no run.
    // The client sends why; we answer by asking. Returns true if blocked.
    private async Task<bool> NeedsProjectAsync(WebSocket ws, string text)
    {
        if (ProjectFolder != null) return false;
        await SendAsync(ws, new { type = "need_project", text });
        await SendAsync(ws, ProjectEvent());
        return true;
    }

    // A benchmark test with no linked folder: create one under Documents/MightyCad Benchmarks,
    // named with test and time, and link it.
    private void LinkBenchmarkProject(string test)
    {
        // Invalid file-name characters are dropped, not replaced. For example, "a/b" becomes "ab".
        string name = string.Concat(test.Split(Path.GetInvalidFileNameChars()));
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "MightyCad Benchmarks", $"{name} {DateTime.Now:yyyy-MM-dd HHmm}");
        // Two runs of the same test within one minute share one folder; CreateDirectory leaves an
        // existing folder as it is.
        Directory.CreateDirectory(folder);
        _session.Project.Link(folder);
    }

    private bool UpdateBusy => _run != null || Tasks.IsBusy;

    private static object UpdateEvent()
    {
        var installed = Update.Updater.Installed();
        // The card shows "none" whenever there is no offer or this is not an installed copy,
        // whatever _updateState holds.
        string state = _offer == null || installed == null ? "none" : _updateState;
        return new
        {
            type = "update",
            state,
            current = BuildInfo.Version,
            version = _offer?.Version,
            released = _offer?.Released,
            whatsNew = _offer?.WhatsNew,
            edition = installed?.kind,
            size = _offer is { Bytes: > 0 } o ? $"{o.Bytes / 1048576.0:0.0} MB" : null,
            progress = Math.Round(_updateProgress * 100),
            message = _updateMessage,
            auto = SettingsStore.Load().AutoUpdate,
            seconds = _updateState == "scheduled" ? Math.Max(0, (int)Math.Ceiling((_scheduledAt - DateTime.UtcNow).TotalSeconds)) : 0
        };
    }

    // Background checker: an installed copy ticks every 5 minutes; CheckUpdateAsync only goes
    // online once Updater.CheckEvery has passed.
    private async Task UpdateLoop()
    {
        if (Update.Updater.Installed() == null) return;             // not an installed copy: nothing to update
        await Task.Delay(TimeSpan.FromSeconds(20));
        while (true)
        {
            // Errors are swallowed so one failed check does not end the loop.
            try { await CheckUpdateAsync(false); } catch { }
            await Task.Delay(TimeSpan.FromMinutes(5));
        }
    }

    private async Task CheckUpdateAsync(bool force = false)
    {
        var installed = Update.Updater.Installed();
        if (installed == null) return;
        // The online check is not due yet, but auto-update still runs on every tick, so an install
        // postponed by busy work is tried again within 5 minutes.
        if (!force && DateTime.UtcNow - _checkedAt < Update.Updater.CheckEvery) { await AutoUpdateAsync(); return; }
        // This is a non-blocking try. A second caller returns at once, without broadcasting, while
        // a check is in flight.
        if (!await UpdateGate.WaitAsync(0)) return;                  // a check is already running
        try
        {
            _checkedAt = DateTime.UtcNow;
            var found = await Update.Updater.CheckAsync(installed.Value.kind, BuildInfo.Version);
            // A different version, including an offer appearing or disappearing, drops any
            // download progress and package. The same version keeps them.
            if (found?.Version != _offer?.Version)
            {
                _updateState = "available"; _updateProgress = 0; _updateMessage = null; _updatePackage = null;
            }
            _offer = found;
            // A forced check revives an offer that was left at "none".
            if (found == null) _updateState = "none";
            else if (force && _updateState == "none") _updateState = "available";
        }
        catch (Exception ex)
        {
            // Background checks fail silently; only a user-requested check reports the error.
            if (force) _updateMessage = "Could not reach the downloads page: " + ex.Message;
        }
        finally { UpdateGate.Release(); }
        await BroadcastAsync(UpdateEvent());
        await AutoUpdateAsync();
    }

    // The toggle settles the question by itself: on + nothing running -> act.
    // A failed download is never retried by this path - the update card's Retry is the retry.
    private async Task AutoUpdateAsync()
    {
        if (_offer == null || Update.Updater.Installed() == null) return;
        string step = Update.Updater.AutoStep(SettingsStore.Load().AutoUpdate, Update.Updater.Installed().Value.kind,
            UpdateBusy, Update.Updater.AutoAttempted(_offer.Version) || _notNow == _offer.Version);
        if (step == "none") return;
        // A failed download keeps its message, so it is not retried here. A new version clears the
        // message in CheckUpdateAsync, and that version is then downloaded.
        if ((_updateState == "available" || _updateState == "failed") && _updateMessage == null)
        { StartDownload(_offer, false); return; }
        if (step == "install" && _updateState == "ready") await ScheduleInstallAsync(_offer);
    }

    /* Wait 30 seconds before installing, so the user can still say not now; work that started
     * in the meantime postpones the install. */
    private async Task ScheduleInstallAsync(Update.Updater.Offer offer)
    {
        // Only one countdown at a time.
        if (_scheduled != null) return;
        var cts = new CancellationTokenSource();
        // _scheduledAt drives the "seconds" countdown in UpdateEvent.
        _scheduled = cts; _scheduledAt = DateTime.UtcNow.AddSeconds(30);
        _updateState = "scheduled"; _updateMessage = null;
        await BroadcastAsync(UpdateEvent());
        try
        {
            // Update now and Not now cancel this token. They set the resulting state themselves.
            await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
            if (UpdateBusy) { _updateState = "ready"; _updateMessage = "Updates when MightyCad has finished its work."; }
            else
            {
                // Stamped only here, so a postponed install is tried again on a later check.
                Update.Updater.MarkAutoAttempt(offer.Version);
                string result = await InstallAsync();
                _updateMessage = result;
            }
        }
        catch (TaskCanceledException) { }
        finally { if (_scheduled == cts) _scheduled = null; }
        await BroadcastAsync(UpdateEvent());
    }

    // Never two downloads at once; an Update now during a download installs it once it is ready.
    private void StartDownload(Update.Updater.Offer offer, bool install)
    {
        // While busy, only the wish to install is recorded. The OR keeps an earlier Update now
        // from being lost.
        if (_updateState == "downloading" || _updateState == "installing" || _updateState == "scheduled")
        {
            _installWhenReady |= install;
            return;
        }
        _installWhenReady = install;
        _updateState = "downloading"; _updateProgress = 0; _updateMessage = null;
        _ = BroadcastAsync(UpdateEvent());
        _ = Task.Run(async () =>
        {
            try
            {
                // Broadcasts are throttled to steps of at least 5%. For example, 0.03 sends
                // nothing, 0.06 sends and sets last = 0.06, and the next send comes at 0.11 or
                // more.
                double last = -1;
                string path = await Update.Updater.DownloadAsync(offer, p =>
                {
                    _updateProgress = p;
                    if (p - last >= 0.05) { last = p; _ = BroadcastAsync(UpdateEvent()); }
                });
                _updatePackage = path;
                _updateState = "ready";
            }
            catch (Exception ex)
            {
                _updateState = "failed";
                _updateMessage = "The download failed: " + ex.Message;
                // A failed download drops a pending Update now, so a later download does not
                // install unasked.
                _installWhenReady = false;
            }
            await BroadcastAsync(UpdateEvent());
            if (_updateState != "ready") return;
            if (_installWhenReady)
            { _installWhenReady = false; string msg = await InstallAsync(); _updateMessage = msg; await BroadcastAsync(UpdateEvent()); }
            else
            {
                await AutoUpdateAsync();
            }
        });
    }

    private async Task<string> InstallAsync()
    {
        // The package path is checked on disk, not only remembered.
        if (_offer == null || _updatePackage == null || !File.Exists(_updatePackage) || Update.Updater.Installed() == null)
            return "The package is missing - download it again.";
        // Never update under a working agent or a running background task.
        string busy = _run != null ? "MightyCad is working on a request"
            : Tasks.IsBusy ? "a background task is running" : null;
        // State goes back to "ready", so a later check or Update now can install once the work
        // ends.
        if (busy != null) { _updateState = "ready"; return "Updates when it has finished - " + busy + "."; }
        try
        {
            // A running engine is stopped before the update starts.
            if (Tasks.Engine.Running)
                await Task.Run(() => Tasks.Engine.Stop());
            var inst = Update.Updater.Installed().Value;
            Update.Updater.Start(inst.kind, inst.folder, _updatePackage, _offer.Version);
            _updateState = "installing";
            // The caller sends this reply first; then the host ends, so the script can replace its files.
            _ = Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ => Quit?.Invoke());
            return inst.kind == "installer"
                ? "Installing: SOLIDWORKS closes (save your documents when it asks) and opens again with the new version."
                : "Installing: MightyCad closes, the new version replaces the old one and opens in a few seconds.";
        }
        catch (Exception ex)
        {
            // The package is kept, so Install can be tried again without downloading.
            _updateState = "ready";
            return ex.Message;
        }
    }

    private async Task<bool> OnUpdateMessageAsync(WebSocket ws, string type, JsonElement m)
    {
        switch (type)
        {
            case "update_check": case "update_download": case "update_now": case "update_install":
            case "update_not_now": case "update_auto":
                break;
            default: return false;
        }
        if (type == "update_check")
        {
            await CheckUpdateAsync(force: true);
            // The requester alone gets checkedNow, so it can tell the check finished even though
            // nothing was found.
            if (_offer == null)                                            // nothing newer came out of the check
                await SendAsync(ws, new { type = "update", state = "none", current = BuildInfo.Version,
                    checkedNow = true, message = _updateMessage, auto = SettingsStore.Load().AutoUpdate });
            return true;
        }
        if (type == "update_download") { var offerDl = _offer; if (offerDl != null) StartDownload(offerDl, false); return true; }
        if (type == "update_now")
        {
            var offer = _offer;
            if (offer == null) return true;
            if (_updateState == "ready" || _updateState == "scheduled")  // already in hand: install now
            {
                // Cancelling sends the countdown into its catch, and this installs right away
                // instead.
                _scheduled?.Cancel();
                var msg = await InstallAsync();
                _updateMessage = msg;
                await BroadcastAsync(UpdateEvent());
            }
            else StartDownload(offer, install: true);
            return true;
        }
        if (type == "update_install")
        {
            var msg = await InstallAsync();
            _updateMessage = msg;
            await BroadcastAsync(UpdateEvent());
            return true;
        }
        if (type == "update_not_now")
        {
            if (_scheduled != null)
            {
                _scheduled.Cancel();
                _updateState = "ready";
                _updateMessage = "Not now - Update now installs it, or it updates the next time MightyCad starts.";
            }
            // This version, not the next one: a newer update must still be offered
            _notNow = _offer?.Version;
            await BroadcastAsync(UpdateEvent());
            return true;
        }
        var s = SettingsStore.Load();
        // Only a JSON true turns auto-update on. A missing property or the string "true" turns it
        // off.
        s.AutoUpdate = m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
        SettingsStore.Save(s);
        await BroadcastAsync(UpdateEvent());
        if (s.AutoUpdate) await AutoUpdateAsync();
        return true;
    }


    /// <summary>
    /// Only the exact text "true" shows as "yes" for a bool input; anything else, null included,
    /// shows as "no". Other input types show null as "".
    /// </summary>
    internal static string FormatInputValue(Engineering.AutomationInput i, string v)
        => i.Type == "bool" ? (v == "true" ? "yes" : "no") : (v ?? "");

}
