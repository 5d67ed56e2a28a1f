using System.Diagnostics;
using System.Text.Json.Nodes;
using SwAssistant.Host.Bridge;

namespace SwAssistant.Host.Background;

/// <summary>Keeps the background worker: one hidden SOLIDWORKS from the worker's own folder of settings, reached by its own private pipe.</summary>
public sealed class WorkerEngine : IDisposable
{
    /// <summary>
    /// The user name and process id keep two hosts from sharing a pipe; the stop event name is
    /// built from it too.
    /// </summary>
    private readonly string _pipe = $"MightyCad.Worker.{Environment.UserName}.{Environment.ProcessId}";
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private BridgeClient? _bridge;

    /// <summary>Its own folder beside the user's settings.</summary>
    public static string SettingsDir => Path.Combine(SettingsStore.Dir, "worker");

    /// <summary>The worker program beside MightyCad, or the <c>MIGHTYCAD_WORKER_EXE</c> override.</summary>
    public static string? Exe
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("MIGHTYCAD_WORKER_EXE");
            if (!string.IsNullOrEmpty(over) && File.Exists(over)) return over;
            string beside = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "SwAssistant.Worker.exe"));
            return File.Exists(beside) ? beside : null;
        }
    }

    /// <summary>May change only inside <see cref="Set"/>.</summary>
    public string State { get; private set; } = "off";
    /// <summary>Why it has stopped.</summary>
    public string? Problem { get; private set; }
    public event Action? Changed;

    private void Set(string state, string? problem = null)
    {
        State = state;
        Problem = problem;
        // A throwing subscriber must not interrupt a start or stop halfway.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>True only while its process is alive and it is ready.</summary>
    public bool Running
    {
        // Reads the field once so a concurrent StopCore cannot null it between the checks.
        get { Process? p = _process; return p is { HasExited: false } && State == "ready"; }
    }

    public async Task<BridgeClient> EnsureAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (Running && _bridge != null) return _bridge;
            // Clears any dead or half-started worker before launching another.
            StopCore();
            string exe = Exe ?? throw new InvalidOperationException("The background worker (SwAssistant.Worker.exe) is not installed beside MightyCad - reinstall MightyCad.");
            WriteSettings(null);
            Set("starting");

            var psi = new ProcessStartInfo(exe, $"--pipe {_pipe} --parent {Environment.ProcessId}")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            // Points the worker at its own settings folder instead of the user's.
            psi.Environment["SWASSISTANT_SETTINGS_DIR"] = SettingsDir;
            var process = Process.Start(psi) ?? throw new InvalidOperationException("The background worker did not start.");
            _process = process;

            // SOLIDWORKS may take long to start.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromMinutes(7));
            string? failed = null;
            while (true)
            {
                string? line;
                try { line = await process.StandardOutput.ReadLineAsync(limit.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { failed = "the background SOLIDWORKS did not start within 7 minutes"; break; }
                if (line == null) { failed = "the background worker ended while starting"; break; }
                if (line.StartsWith("ready", StringComparison.Ordinal)) break;
                // Drops the six letters of "failed" plus the next two characters, so "failed: no
                // licence" gives "no licence"; a line of eight characters or fewer is kept whole.
                if (line.StartsWith("failed", StringComparison.Ordinal)) { failed = line.Length > 8 ? line[8..] : line; break; }
            }
            // Keep draining its stdout so nothing wedges it.
            _ = Task.Run(async () =>
            {
                try { string? rest; do { rest = await process.StandardOutput.ReadLineAsync(); } while (rest != null); } catch { }
            });
            if (failed != null)
            {
                StopCore();
                Set("failed", failed);
                throw new InvalidOperationException("The background SOLIDWORKS could not start: " + failed);
            }

            var bridge = new BridgeClient(_pipe);
            if (!await bridge.TryConnectAsync(15000, ct))
            {
                bridge.Dispose();
                StopCore();
                Set("failed", "its tools did not answer");
                throw new InvalidOperationException("The background SOLIDWORKS started, but its tools did not answer.");
            }
            _bridge = bridge;
            Set("ready");
            return bridge;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Copies the user's settings minus every key, token and secret but the licence token (the worker's tool gate reads it), with <c>allowUiControl</c> and <c>cursorOnly</c> turned off.</summary>
    public static void WriteSettings(string? saveFolder)
    {
        Directory.CreateDirectory(SettingsDir);
        JsonObject source;
        // Unreadable settings fall back to an empty object, so the forced values are still
        // written.
        try { source = SettingsFile.Read(SettingsStore.FilePath); }
        catch { source = new JsonObject(); }
        // Keys are collected first because removing while enumerating throws. Matching is by
        // substring, ignoring case, so "apiKey" and "TOKENS" both go; the two licence entries stay.
        foreach (string dead in source.Select(kv => kv.Key).Where(k => k is not ("licenseToken" or "licenseTokenProtected") && (
            k.Contains("key", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("secret", StringComparison.OrdinalIgnoreCase))).ToList())
            source.Remove(dead);
        source["projectFolder"] = saveFolder;
        source["autonomy"] = "work";
        source["allowUiControl"] = false;
        source["cursorOnly"] = false;
        string file = Path.Combine(SettingsDir, "settings.json");
        SettingsFile.Update(file, target =>
        {
            target.Clear();
            // A JsonNode can have only one parent, so each value is detached from source before it
            // is added to target; otherwise the assignment throws.
            foreach (var kv in source.ToList()) { source.Remove(kv.Key); target[kv.Key] = kv.Value; }
        });
    }

    public void Stop() { _gate.Wait(); try { StopCore(); Set("off"); } finally { _gate.Release(); } }

    /// <summary>Signals the worker to end, and kills it if it has not exited in time.</summary>
    private void StopCore()
    {
        try { _bridge?.Dispose(); } catch { }
        _bridge = null;
        Process? p = _process;
        _process = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                // If the worker has not created the event, or named events are Windows-only (as in
                // .NET elsewhere), nothing is signalled and only the wait and kill apply.
                if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting("Local\\MightyCad.Worker.Stop." + _pipe, out var stop))
                    using (stop) stop.Set();
                // Waits up to 45 seconds after the signal, then kills the whole process tree.
                if (!p.WaitForExit(45000)) p.Kill(true);
            }
        }
        catch { }
        finally { p.Dispose(); }
    }

    public void Dispose() => Stop();
}
