using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Mcp;

// MightyCad's own MCP server. Newline-delimited JSON-RPC 2.0 over stdin/stdout, per the
// MCP stdio transport.
//
// This is a transport only. The SOLIDWORKS tools are defined and executed in the add-in;
// the local tools come from LocalToolCatalog.
public sealed class McpServer
{
    private readonly BridgeClient _bridge = new();
    /// <summary>
    /// ToDictionary throws on a repeated name, so catalog tool names must be unique.
    /// </summary>
    private readonly Dictionary<string, ILocalTool> _local = LocalToolCatalog
        .Create(new ProjectContext())
        .ToDictionary(t => t.Name);
    private readonly SemaphoreSlim _out = new(1, 1);
    private readonly Stream _stdin, _stdout;

    public McpServer() : this(Console.OpenStandardInput(), Console.OpenStandardOutput()) { }

    /// <summary>Serves the protocol over the given streams instead of stdin/stdout.</summary>
    public McpServer(Stream stdin, Stream stdout) { _stdin = stdin; _stdout = stdout; }

    private bool _hadTools;               // survives the bridge connect/disconnect

    // Training run: MIGHTYCAD_MCP_TOOLS restricts tools/list and tools/call to the named
    // tools. Unset means the full surface.
    private static readonly HashSet<string>? Only = Environment.GetEnvironmentVariable("MIGHTYCAD_MCP_TOOLS") is { Length: > 0 } l
        ? new HashSet<string>(l.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal)
        : null;
    /// <summary>
    /// Approval is "approved" only when both MIGHTYCAD_MCP_APPROVAL is "approved" and
    /// MIGHTYCAD_TRAINING is "1"; any other combination sends "prompt" with every add-in call.
    /// </summary>
    private static readonly string Approval = Environment.GetEnvironmentVariable("MIGHTYCAD_MCP_APPROVAL") == "approved"
                                              && Environment.GetEnvironmentVariable("MIGHTYCAD_TRAINING") == "1" ? "approved" : "prompt";
    private static readonly string? CallLog = Environment.GetEnvironmentVariable("MIGHTYCAD_MCP_LOG") is { Length: > 0 } log ? log : null;

    /// <summary>
    /// Filtering applies to add-in and local tools alike, and matching is case-sensitive.
    /// </summary>
    static bool Listed(string name) => Only is null || Only.Contains(name);

    // One line per tools/call, written only when MIGHTYCAD_MCP_LOG names a file.
    static void LogCall(string name, JsonElement args, bool error, string result, long ms)
    {
        // Longer text keeps its first n characters plus an ellipsis: 1000 characters of arguments
        // log as 400 plus "…".
        static string Cut(string t, int n) => t.Length <= n ? t : t.Substring(0, n) + "…";
        if (CallLog is null) return;
        try
        {
            var rec = new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("o"),
                ["tool"] = name,
                ["args"] = Cut(args.GetRawText(), 400),
                ["error"] = error,
                ["result"] = Cut(result, 400),
                ["ms"] = ms,
            };
            // Tool calls run concurrently; the lock keeps every line whole.
            lock (typeof(McpServer)) File.AppendAllText(CallLog, rec.ToJsonString() + Environment.NewLine);
        }
        catch { /* logging is never worth a failed call */ }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        using var stdin = new StreamReader(_stdin, new System.Text.UTF8Encoding(false));

        // The add-in's pipe may come up after the client has read the tool list, so the
        // tool surface has to be announced on its own once the pipe is there.
        _ = WatchConnectionAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            var line = await stdin.ReadLineAsync(ct);
            if (line is null) break;                      // client closed stdin: clean exit
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonObject? msg;
            try { msg = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { continue; }           // not JSON: nothing to reply to
            // A batch array or a bare value parses but isn't an object, so it is dropped without a
            // reply.
            if (msg is null) continue;

            // Don't block stdin on a slow tool call.
            _ = Task.Run(() => HandleAsync(msg, ct), ct);
        }
    }

    // Polls until the MightyCad add-in's pipe is up, then says the tool surface
    // changed. Contacts the pipe directly rather than waiting on client requests.
    async Task WatchConnectionAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Once _hadTools is true the loop only sleeps, until a failed listing clears it and a
            // connection is sought again.
            if (!_hadTools && await _bridge.TryConnectAsync(500, ct))
            {
                _hadTools = true;
                await SendAsync(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "notifications/tools/list_changed",
                });
            }
            // Each attempt waits up to 500 ms to connect, then 3 s pass before the next.
            await Task.Delay(3000, ct);
        }
    }

    async Task HandleAsync(JsonObject msg, CancellationToken ct)
    {
        // The id is cloned because a JsonNode can have only one parent; attaching the original to
        // the reply while it still belongs to msg would throw.
        var id = msg["id"]?.DeepClone();
        var method = msg["method"]?.GetValue<string>();
        if (id is null) return;     // a notification: it doesn't want (and can't take) a reply

        try
        {
            // The client's requested protocol version is echoed back; the fixed version is used
            // only when none is sent.
            JsonNode? result = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = msg["params"]?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true } },
                    ["serverInfo"] = new JsonObject
                    {
                        // `name` is the machine id; `title` is the human-facing label clients show.
                        ["name"] = "mightycad", ["title"] = "MightyCad for SOLIDWORKS", ["version"] = BuildInfo.Version,
                    },
                    ["instructions"] = "MightyCad: tools that operate the user's running SOLIDWORKS session. Lengths are mm, angles degrees. Call get_status first. Verify geometry changes with capture_views.",
                },
                "ping" => new JsonObject(),
                "tools/list" => await ListToolsAsync(ct),
                "tools/call" => await CallToolAsync(msg["params"] as JsonObject ?? new JsonObject(), ct),
                _ => throw new McpError(-32601, $"Method not found: {method}"),
            };

            await SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = result,
            });
        }
        catch (McpError e)
        {
            // -32601 and -32602 come through McpError; anything else is reported as -32603,
            // internal error.
            await SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message },
            });
        }
        catch (Exception e)
        {
            await SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = -32603, ["message"] = e.Message },
            });
        }
    }

    async Task<JsonNode> ListToolsAsync(CancellationToken ct)
    {
        var tools = new JsonArray();

        // SOLIDWORKS tools are whatever its add-in reports right now. If it isn't running
        // the session advertises only the local tools rather than failing outright.
        try
        {
            foreach (var t in await _bridge.ListToolsAsync(ct))
            {
                if (!Listed(t.Name)) continue;
                tools.Add(new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["inputSchema"] = JsonNode.Parse(t.InputSchema.GetRawText()),
                    ["annotations"] = new JsonObject
                    {
                        ["readOnlyHint"] = t.Risk == "read",
                        ["destructiveHint"] = t.Risk is "destructive" or "script",
                    },
                });
            }
            // Setting this after a successful add-in listing stops the watcher from announcing a
            // change the client has already seen.
            _hadTools = true;
        }
        catch (BridgeException) { _hadTools = false; /* SOLIDWORKS isn't running; local tools still register */ }

        foreach (var t in _local.Values.Where(t => Listed(t.Name)))
            tools.Add(new JsonObject
            {
                ["name"] = t.Name, ["description"] = t.Description, ["inputSchema"] = t.Schema.DeepClone(),
            });

        return new JsonObject { ["tools"] = tools };
    }

    async Task<JsonNode> CallToolAsync(JsonObject p, CancellationToken ct)
    {
        // A missing name is a protocol error (-32602), unlike an unlisted one.
        var name = p["name"]?.GetValue<string>() ?? throw new McpError(-32602, "Missing tool name.");
        var args = p["arguments"] ?? new JsonObject();
        // One JsonElement serves both the tool and the log, so both see the same arguments.
        var argsElem = JsonSerializer.SerializeToElement(args);

        // An unlisted tool comes back as a tool result with isError, not a protocol error, so the
        // model reads the message.
        if (!Listed(name))
        {
            return new JsonObject
            {
                ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = $"{name} is not one of this stage's tools." } },
                ["isError"] = true,
            };
        }

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var result = await CallToolCoreAsync(name, argsElem, ct);
        // The log keeps only the first content item that has text; a call returning only images
        // logs an empty result.
        var err = result["isError"]?.GetValue<bool>() ?? false;
        var text = ((result["content"] as JsonArray)?.OfType<JsonObject>()
            .Select(c => c["text"]?.ToString()).FirstOrDefault(t => t is not null)) ?? "";
        LogCall(name, argsElem, err, text, watch.ElapsedMilliseconds);
        return result;
    }

    async Task<JsonNode> CallToolCoreAsync(string name, JsonElement args, CancellationToken ct)
    {
        // The licence is refreshed on every call, before any tool runs.
        var lic = await LicenseClient.RefreshAsync();
        if (lic.Valid)
        {
            // Best effort: a knowledge pack that can't be refreshed doesn't stop the call.
            try { await KnowledgePack.EnsureAsync(ct); } catch { }
        }
        // An invalid licence is likewise a tool result, so its reason reaches the model instead of
        // a bare error code.
        if (!lic.Valid)
        {
            return new JsonObject
            {
                ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = $"LICENSE: {lic.Reason} Activate in the MightyCad panel inside SOLIDWORKS." } },
                ["isError"] = true,
            };
        }

        // A local tool shadows an add-in tool of the same name; the call never reaches the bridge.
        if (_local.TryGetValue(name, out var local))
        {
            try
            {
                var output = await local.ExecuteAsync(args, ct);
                var content = new JsonArray();
                foreach (var item in output.Content)
                    content.Add(item switch
                    {
                        TextItem t => new JsonObject { ["type"] = "text", ["text"] = t.Text },
                        ImageItem i => new JsonObject { ["type"] = "image", ["data"] = i.Base64, ["mimeType"] = i.MediaType },
                        PdfItem d => new JsonObject
                        {
                            ["type"] = "resource",
                            ["resource"] = new JsonObject
                            {
                                ["uri"] = "file:///" + Uri.EscapeDataString(d.Title),
                                ["mimeType"] = "application/pdf",
                                ["blob"] = d.Base64,
                            },
                        },
                        _ => new JsonObject { ["type"] = "text", ["text"] = "" },
                    });
                return new JsonObject { ["content"] = content, ["isError"] = output.IsError };
            }
            catch (Exception e)
            {
                return new JsonObject
                {
                    ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = e.Message } },
                    ["isError"] = true,
                };
            }
        }

        try
        {
            var approval = Approval;
            var resultElem = await _bridge.CallToolAsync(name, args, approval, ct);
            // The result is reparsed into a mutable node so keys can be removed before it goes to
            // the client.
            var resultJson = JsonNode.Parse(resultElem.GetRawText());

            // The active document is the per-session selection a parallel chat must not
            // see. Stripping it here is what makes selection session-local without a
            // session registry in the add-in.
            if (resultJson is JsonObject mj)
            {
                mj.Remove("active_document");
                mj.Remove("document_restored");
            }
            return resultJson!;
        }
        catch (BridgeException e)
        {
            return new JsonObject
            {
                ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = e.Message } },
                ["isError"] = true,
            };
        }
    }

    async Task SendAsync(JsonNode msg)
    {
        // The bytes are built before taking the lock so the lock covers only the write.
        // ToJsonString is unindented, so the trailing newline is the only line break and frames
        // exactly one message.
        var bytes = System.Text.Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");
        // Handlers run concurrently and await inside the write, so a SemaphoreSlim rather than
        // lock keeps each message's bytes contiguous on stdout.
        await _out.WaitAsync();
        try
        {
            await _stdout.WriteAsync(bytes);
            await _stdout.FlushAsync();
        }
        finally { _out.Release(); }
    }

    private sealed class McpError(int code, string message) : Exception(message)
    {
        public int Code => code;
    }
}
