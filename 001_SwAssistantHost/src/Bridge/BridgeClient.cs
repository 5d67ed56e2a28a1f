using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Bridge;

/// <summary>
/// The connection to the add-in named pipe.
/// Messages are serialised: one request at a time, and a second caller waits in line.
/// </summary>
public sealed class BridgeClient : IDisposable
{
    /// <summary>One user - one pipe, not a welcome for whoever is running Windows first.</summary>
    public static string PipeName
    {
        get
        {
            var fixed_    = Environment.GetEnvironmentVariable("SWASSISTANT_PIPE");    // Both sides.
            // The override must be set the same on both sides; otherwise the name is per user.
            return !string.IsNullOrEmpty(fixed_)    ? fixed_    : "SwAssistant.Bridge." + Environment.UserName;
        }
    }

    /// <summary>This client's pipe: the add-in's, or a worker's own.</summary>
    private readonly string _name = PipeName;

    public BridgeClient() { }

    public BridgeClient(string pipe) => _name = pipe;

    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _nextId = 1;

    public bool IsConnected => _pipe?.IsConnected == true;
    public bool Busy        => _gate.CurrentCount == 0;

    /// <summary>
    /// The request now being answered, and for how long. A rebuild runs for minutes and the chat
    /// has nothing to show for it—no animation, no progress, no way to say stop—so it watches
    /// this on the live channel and keeps the silent ones talking. Not through the gate, or it
    /// would wait in line with the very call it is waiting for.
    /// </summary>
    private string _asked  = "";
    private long   _askedAt;
    /// <summary>
    /// Read without the gate. Started at tick 10000 and read at 13500, it gives 3.5 s.
    /// </summary>
    public (string Tool, TimeSpan Ago)? Waiting
        => Interlocked.Read(ref _askedAt) is var at and not 0
            ? (_asked, TimeSpan.FromMilliseconds(Environment.TickCount64 - at))
            : null;

    /// <summary>
    /// Connect to SOLIDWORKS, waiting if another call is using the pipe.
    /// </summary>
    public async Task<bool> TryConnectAsync(int timeoutMs, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return await ConnectCoreAsync(timeoutMs, ct); }
        finally { _gate.Release(); }
    }

    private async Task<bool> ConnectCoreAsync(int timeoutMs, CancellationToken ct)
    {
        // A live connection is reused; a dead one is cleared before reconnecting.
        if (IsConnected) return true;
        Close();

        var pipe = new NamedPipeClientStream(".", _name,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeoutMs, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            await pipe.DisposeAsync();
            return false;
        }

        _pipe   = pipe;
        _reader = new StreamReader(pipe, new UTF8Encoding(false));
        // Each message is one "\n"-terminated line, flushed at once so the add-in sees it without
        // waiting for a buffer. No BOM, which would otherwise lead the first line.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        return true;
    }

    /// <summary>
    /// How long one read-only request may run before it is given up on—not how long anything is
    /// expected to take. A read only asks SOLIDWORKS something it already knows—it does not wait
    /// out a rebuild or a command. One that has gone this long is not working, it is stuck, and
    /// the call comes back.
    /// </summary>
    public static TimeSpan ReadLimit { get; set; } = TimeSpan.FromSeconds(150);

    /// <summary>
    /// One request, one answer. Serialised because the pipe has a single reader and a single
    /// writer—a second request on it would read the first one's answer.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string method, object? parameters = null,
        CancellationToken ct = default)
    {
        var caller = ct;
        // Only a call_tool whose name starts with "get_", or list_tools, counts as a read and gets
        // a deadline; "get_mass" is limited, "set_dim" runs as long as it takes. The name is kept
        // for the message.
        var read = method == "call_tool"
            && JsonSerializer.SerializeToNode(parameters)?["name"]?.GetValue<string>() is { Length: > 0 } n
            && n.StartsWith("get_", StringComparison.Ordinal) ? n : method == "list_tools" ? method : null;
        // Linked to the caller's token, so the caller can still cancel a read before its deadline.
        var limit = read is null ? null : CancellationTokenSource.CreateLinkedTokenSource(caller);
        try
        {
            if (limit is not null)
            {
                limit.CancelAfter(ReadLimit);
                ct = limit.Token;
            }
            try
            {
                return await RequestCoreAsync(method, parameters, ct);
            }
            catch (OperationCanceledException) when (limit is not null && !caller.IsCancellationRequested)
            {
                throw new BridgeException(
                    $"SOLIDWORKS did not answer '{read}' within {(int)ReadLimit.TotalSeconds} s. It may be busy with a rebuild or a command, or a dialog "
                    + "may be waiting in the SOLIDWORKS window - look at it, finish or close what is open there, and send the request again.");
            }
        }
        finally { limit?.Dispose(); }
    }

    private async Task<JsonElement> RequestCoreAsync(string method, object? parameters,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Runs inside the gate, so a connection dropped by an earlier failure is rebuilt here.
            if (!await ConnectCoreAsync(2000, ct))
                throw new BridgeException("SOLIDWORKS is not running or the SydaVik add-in is not loaded.");

            // Ids start at 1; a yield uses 0, so it never matches an ordinary request.
            var id  = _nextId++;
            var msg = new JsonObject
            {
                ["id"]     = id,
                ["method"] = method,
                ["params"] = parameters is null
                    ? new JsonObject()
                    : JsonSerializer.SerializeToNode(parameters),
            };

            try
            {
                // The name is written before the timestamp, so a nonzero timestamp shows this
                // request's name.
                _asked = method is "call_tool"
                    && msg["params"]?["name"]?.GetValue<string>() is { Length: > 0 } n
                       ? n : method;
                Interlocked.Exchange(ref _askedAt, Environment.TickCount64);
                await _writer!.WriteLineAsync(msg.ToJsonString().AsMemory(), ct);

                while (true)
                {
                    var line = await _reader!.ReadLineAsync(ct)
                               ?? throw new IOException("Bridge closed.");
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;

                    // Only a numeric id that differs is skipped; a reply with no id, or a
                    // non-numeric one, is taken as this request's answer.
                    if (root.TryGetProperty("id", out var mid)
                            && mid.ValueKind == JsonValueKind.Number
                            && mid.GetInt64() != id)
                        continue; // a leftover from an earlier request - skip it.

                    if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                        throw new BridgeException(err.GetString()!);

                    // Cloned because the document, and everything read from it, is disposed at the
                    // end of this iteration.
                    return root.GetProperty("result").Clone();
                }
            }
            catch (OperationCanceledException)
            {
                // Dropping the connection makes the next request open a fresh pipe instead of
                // reading this stale answer as its own.
                Close();        // The stream may hold an answer sent after the deadline, in line behind those of others.
                throw;
            }
            catch (JsonException ex)
            {
                Close();        // Lost in the reply - the next caller has no business reading it.
                throw new BridgeException("Unreadable answer from SOLIDWORKS: " + ex.Message);
            }
            catch (IOException ex)    // Such as the pipe breaking down in the middle.
            {
                Close();        // Do not use it any more.
                throw new BridgeException("Lost connection to SOLIDWORKS: " + ex.Message);
            }
        }
        finally
        {
            // Zero means idle, so Waiting returns null between requests.
            Interlocked.Exchange(ref _askedAt, 0);
            _gate.Release();
        }
    }

    /// <summary>
    /// Ask the add-in to yield until the next request, on a connection of its own. Fire and
    /// forget, success or not.
    /// </summary>
    public async Task YieldAsync()
    {
        try
        {
            // One 2 s budget covers connect, write and the answer together.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // A connection of its own, so it does not wait behind the gate or read another
            // request's answer.
            var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(500, cts.Token);    // 500 ms up front, not the default.
                // leaveOpen so the pipe is disposed once, in the finally below.
                using var w = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
                using var r = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
                await w.WriteLineAsync("{\"id\":0,\"method\":\"yield\",\"params\":{}}".AsMemory(), cts.Token);
                await r.ReadLineAsync(cts.Token);   // The answer, so the add-in is not left writing into a closed pipe.
            }
            finally { await pipe.DisposeAsync(); }
        }
        catch { /* A yield that does not make it is just not this time. */ }
    }

    public async Task<List<ToolDef>> ListToolsAsync(CancellationToken ct = default)
    {
        var result = await RequestAsync("list_tools", null, ct);
        return result.GetProperty("tools").EnumerateArray().Select(t => new ToolDef(
            t.GetProperty("name").GetString()!,
            t.GetProperty("description").GetString()!,
            t.GetProperty("inputSchema").Clone(),
            t.GetProperty("risk").GetString()!)).ToList();
    }

    public Task<JsonElement> CallToolAsync(string name, JsonElement arguments, string approval,
        CancellationToken ct = default)
        => RequestAsync("call_tool", new { name, arguments, approval }, ct);

    /// <summary>
    /// The reader and writer wrap the pipe, so disposing the pipe is enough. Safe to call
    /// repeatedly.
    /// </summary>
    private void Close()
    {
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        _reader = null;
        _writer = null;
    }

    public void Dispose() => Close();
}

public sealed class BridgeException : Exception
{
    public BridgeException(string message) : base(message) { }
}
