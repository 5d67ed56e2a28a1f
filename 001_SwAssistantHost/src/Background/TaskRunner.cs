/*
 * Runs background tasks one at a time on a single worker SOLIDWORKS session, and queues scheduled
 * tasks once their time comes. Add, RunNow and the 30-second schedule loop all feed ids into one
 * queue, which a single drain loop empties in order. The queue, the current id, its cancellation
 * source and the draining flag are shared state, always read and written under one lock. Every
 * change to a task or to the engine is saved through TaskStore and then sent out through the
 * broadcast callback.
 */
using System.Text.Json;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Background;

/// <summary>Runs background tasks one at a time on the worker's SOLIDWORKS (<see cref="WorkerEngine"/>),
/// and queues scheduled ones when they are due. Every change goes out through the broadcast.</summary>
public sealed class TaskRunner
{
    /// <summary>
    /// Web defaults give camelCase property names. These options are used only for the events
    /// stored with a task.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Action<object> _broadcast;
    /// <summary>
    /// Guards _queue, _current, _cts and _draining. The drain loop and the public callers run on
    /// different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _queue = new();
    /// <summary>
    /// The id being run right now, or null between tasks. It is set only by DrainAsync.
    /// </summary>
    private string? _current;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while a DrainAsync loop is alive. This keeps a second drain from starting and running
    /// two tasks at once on the one engine.
    /// </summary>
    private bool _draining;

    public WorkerEngine Engine { get; }

    public TaskRunner(Action<object> broadcast, WorkerEngine? engine)
    {
        _broadcast = broadcast;
        Engine = engine ?? new WorkerEngine();
        // Engine state changes go straight to the broadcast, with no task attached.
        Engine.Changed += () => _broadcast(EngineEvent());
        // The schedule loop is started without being awaited and runs for the life of the runner.
        _ = ScheduleLoopAsync();
    }

    /// <summary>
    /// Busy while a task runs or any id is still waiting in the queue.
    /// </summary>
    public bool IsBusy { get { lock (_gate) return _current != null || _queue.Count > 0; } }

    public bool IsRunning(string id) { lock (_gate) return _current == id || _queue.Contains(id); }

    /// <summary>Store a new task: scheduled ones wait for their time, the rest are queued now.</summary>
    public void Add(BackgroundTask t)
    {
        // The next run is counted from now. A scheduled task is only saved here, and the schedule
        // loop queues it once NextRun is no later than the clock.
        t.NextRun = t.Schedule?.Next(DateTime.Now);
        t.Status = t.Schedule != null ? "scheduled" : "queued";
        TaskStore.Save(t);
        if (t.Schedule == null) Enqueue(t.Id);
    }

    /// <summary>False when the task is gone or already waiting or running.</summary>
    public bool RunNow(string id)
    {
        var t = TaskStore.Load(id);
        // A task already queued or running is refused, so the same id never sits in the queue
        // twice.
        if (t == null || IsRunning(id)) return false;
        t.Status = "queued";
        TaskStore.Save(t);
        Changed(t);
        Enqueue(id);
        return true;
    }

    public void Stop(string id)
    {
        lock (_gate)
        {
            // A running task is only cancelled here. Its status is written by RunAsync when it
            // stops.
            if (_current == id) { _cts?.Cancel(); return; }
            // An id that is neither running nor queued leaves the stored task untouched.
            if (!_queue.Remove(id)) return;
        }
        if (TaskStore.Load(id) is not { } t) return;
        // A queued scheduled task goes back to waiting for its time; any other task is marked
        // stopped.
        t.Status = t.Schedule != null ? "scheduled" : "stopped";
        TaskStore.Save(t);
        Changed(t);
    }

    public object EngineEvent() => new
    {
        type = "engine",
        state = Engine.State,
        problem = Engine.Problem,
        installed = WorkerEngine.Exe != null,
    };

    /// <summary>
    /// Only the ten newest runs are sent. RunAsync inserts each run at index 0, so the list is
    /// newest first.
    /// </summary>
    public static object View(BackgroundTask t) => new
    {
        id = t.Id, kind = t.Kind, kindName = BackgroundTask.KindName(t.Kind), title = t.Title, request = t.Request,
        status = t.Status, created = t.Created.ToString("yyyy-MM-dd HH:mm"), folder = t.Folder, output = t.Output,
        outputs = t.Outputs, automationName = t.AutomationName, usesAi = t.UsesAi,
        schedule = t.Schedule is { } s ? new { every = s.Every, at = s.At, day = s.Day } : null,
        nextRun = t.NextRun?.ToString("yyyy-MM-dd HH:mm"),
        runs = t.Runs.Take(10).Select(r => new
        {
            started = r.Started.ToString("yyyy-MM-dd HH:mm"), ended = r.Ended?.ToString("yyyy-MM-dd HH:mm"), status = r.Status, message = r.Message,
        }),
    };

    private void Changed(BackgroundTask t) => _broadcast(new { type = "task", task = View(t) });

    private void Enqueue(string id)
    {
        lock (_gate)
        {
            // An id is always appended, but a new drain starts only when none is running.
            _queue.Add(id);
            if (_draining) return;
            _draining = true;
        }
        _ = Task.Run(DrainAsync);
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            CancellationToken ct;
            string id;
            lock (_gate)
            {
                // The flag is cleared under the same lock that checked the empty queue. An Enqueue
                // racing with this either sees the flag still set and leaves its id for this loop,
                // or starts a new drain.
                if (_queue.Count == 0) { _draining = false; return; }
                id = _current = _queue[0];
                _queue.RemoveAt(0);
                // Each task gets a fresh token, so stopping one task never cancels the next.
                _cts = new CancellationTokenSource();
                ct = _cts.Token;
            }
            // A task deleted while it waited is skipped. _current is cleared even if RunAsync
            // throws, so the loop moves on to the next id.
            try { if (TaskStore.Load(id) is { } t) await RunAsync(t, ct); }
            finally { lock (_gate) _current = null; }
        }
    }

    private async Task RunAsync(BackgroundTask t, CancellationToken ct)
    {
        var run = new TaskRun();
        // The run record is saved with the task before any work starts, so the page shows it as
        // running.
        t.Runs.Insert(0, run);
        t.Status = "running";
        TaskStore.Save(t);
        Changed(t);
        var ui = new TaskUi(this, t.Id);
        try
        {
            // The licence is checked before the engine is started. A refusal fails the run with
            // the refusal text as its message.
            if (!LicenseClient.Check().AppAllowed) throw new InvalidOperationException(LicenseClient.Check().AppRefusal);
            var bridge = await Engine.EnsureAsync(ct);
            if (t.Kind == "automation")
            {
                // An automation removed after the task was made fails the run with its stored
                // name.
                var a = Automations.Find(t.AutomationId) ?? throw new InvalidOperationException($"The automation {t.AutomationName} no longer exists.");
                var call = await bridge.CallToolAsync("run_csharp_script",
                    JsonSerializer.SerializeToElement(new { purpose = a.Name, code = Automations.Script(a, t.Values) }), "approved", ct);
                var text = string.Join("\n", call.GetProperty("content").EnumerateArray()
                    .Where(c => c.GetProperty("type").GetString() == "text").Select(c => c.GetProperty("text").GetString()));
                // The call counts as successful unless it carries an isError property that is
                // exactly true.
                var ok = !call.TryGetProperty("isError", out var e) || e.ValueKind != JsonValueKind.True;
                ui.Emit(new { type = "tool_result", name = a.Name, text, isError = !ok });
                // The first item of Automations.Output becomes the run's message, and on failure
                // it is also the error thrown.
                run.Message = Automations.Output(text, ok).Item1;
                if (!ok) throw new InvalidOperationException(run.Message);
            }
            else
            {
                // The folder is created first because ProjectContext.Link throws for a folder that
                // does not exist.
                Directory.CreateDirectory(t.Output);
                var session = new AgentSession(bridge, new ProjectContext());
                session.Project.Link(t.Output);
                // Missing attachments are skipped. A ".pdf" file becomes application/pdf, and
                // other files become "image/" plus the lower-cased extension with jpg turned into
                // jpeg. For example, "photo.JPG" is sent as image/jpeg.
                var files = t.Attachments.Where(File.Exists).Select(f => new UserImage(
                    Path.GetExtension(f).ToLowerInvariant() == ".pdf" ? "application/pdf" : "image/" + Path.GetExtension(f).TrimStart('.').ToLowerInvariant().Replace("jpg", "jpeg"),
                    Convert.ToBase64String(File.ReadAllBytes(f)), null)).ToList();
                await session.RunAsync(Prompt(t), files, ui, ct);
                // The picture is taken only after a successful session, and its own failures never
                // fail the run.
                await PictureAsync(bridge, t.Id);
            }
            run.Status = "done";
        }
        catch (OperationCanceledException) { run.Status = "stopped"; }
        catch (Exception ex) { run.Status = "failed"; run.Message = ex.Message; ui.Emit(new { type = "error", message = ex.Message }); }
        // The catches above do not rethrow, so the end time and the saves below happen for done,
        // stopped and failed runs alike.
        run.Ended = DateTime.Now;
        try
        {
            // Files written since the run started, except .tmp files, go in front of the earlier
            // outputs. The list is de-duplicated without regard to case and capped at 500. Any
            // error while listing, such as an Output folder never created for an automation task,
            // leaves Outputs as it was.
            t.Outputs = Directory.EnumerateFiles(t.Output, "*", SearchOption.AllDirectories)
                .Where(f => File.GetLastWriteTime(f) >= run.Started && !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Concat(t.Outputs).Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList();
        }
        catch { }
        t.NextRun = t.Schedule?.Next(DateTime.Now);
        // A scheduled task always returns to "scheduled" with a new NextRun, whatever this run's
        // result. Only unscheduled tasks keep done, stopped or failed.
        t.Status = t.Schedule != null ? "scheduled" : run.Status;
        TaskStore.Save(t);
        Changed(t);
    }

    /// <summary>What the AI is asked to do for a task of this kind.</summary>
    private static string Prompt(BackgroundTask t)
    {
        // Empty without a folder. With Folder "Parts" and Subfolders set, this gives " in Parts
        // and its subfolders".
        var where = t.Folder is null ? "" : $" in {t.Folder}" + (t.Subfolders ? " and its subfolders" : "");
        var ask = t.Kind switch
        {
            "from_drawing" => "Model what the attached drawing shows, to its dimensions.",
            "drawings" => $"Make a drawing for each {string.Join(", ", t.Types)} file{where}"
                + (t.Reference is null ? "." : $", following the reference drawing {t.Reference}."),
            "step_native" => $"Open each STEP file{where} and save it as native SOLIDWORKS files beside it.",
            _ => "",
        };
        // Lines that come out empty are dropped: an unknown kind, an empty request or switched-off
        // options. The output line is always present.
        return string.Join("\n", new[] { ask, t.Request,
            t.Rebuild ? "Rebuild each model before working on it." : "",
            t.SaveFiles ? "Save every file you change." : "",
            $"Put new files in {t.Output}." }.Where(s => s.Length > 0));
    }

    /// <summary>A picture of the result for the task's card; none when SOLIDWORKS has nothing to show.</summary>
    private static async Task PictureAsync(Bridge.BridgeClient bridge, string id)
    {
        try
        {
            // The screenshot has its own 60-second limit, separate from the task's token.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var shot = await bridge.CallToolAsync("capture_views",
                JsonSerializer.SerializeToElement(new { views = new[] { "current" }, max_size_px = 800 }), "approved", limit.Token);
            // First throws when no image item comes back. The catch below turns that into "no
            // picture".
            var image = shot.GetProperty("content").EnumerateArray().First(c => c.GetProperty("type").GetString() == "image");
            await File.WriteAllBytesAsync(TaskStore.PictureOf(id), Convert.FromBase64String(image.GetProperty("data").GetString()!));
        }
        catch { }
    }

    private async Task ScheduleLoopAsync()
    {
        while (true)
        {
            // The delay comes first, so the first check happens 30 seconds after start.
            await Task.Delay(TimeSpan.FromSeconds(30));
            try
            {
                // A due task keeps NextRun in the past until its run ends. Meanwhile RunNow
                // refuses it every 30 seconds because it is already running, so it is never queued
                // twice.
                foreach (var t in TaskStore.All().Where(t => t.Schedule != null && t.NextRun <= DateTime.Now))
                    RunNow(t.Id);
            }
            catch { }
        }
    }

    /// <summary>A task's events: kept with the task and sent to the Tasks page. Nobody is there
    /// to ask, so the worker's work is approved, as in work autonomy.</summary>
    private sealed class TaskUi(TaskRunner runner, string id) : IAgentUi
    {
        public void Emit(object evt)
        {
            var json = JsonSerializer.Serialize(evt, Json);
            // Meter and thinking-delta events are dropped by the start of their JSON. This matches
            // only events whose type property is declared first.
            if (json.StartsWith("{\"type\":\"meter\"") || json.StartsWith("{\"type\":\"thinking_delta\"")) return;
            // A failure to store the event still lets it be broadcast.
            try { TaskStore.AppendEvent(id, json); } catch { }
            runner._broadcast(new { type = "task_event", id, @event = evt });
        }

        /// <summary>
        /// Every tool approval is granted at once, with no prompt.
        /// </summary>
        public Task<bool> RequestApprovalAsync(string toolId, string tool, string risk, JsonElement input, CancellationToken ct) => Task.FromResult(true);
    }
}
