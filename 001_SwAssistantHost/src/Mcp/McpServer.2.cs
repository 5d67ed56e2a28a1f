using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Mcp;

/// <summary>
/// Model Context Protocol server over stdio. The MCP client (Claude Code / Claude Desktop) spawns
/// this host process and exchanges newline-delimited JSON-RPC over its stdin/stdout. Tool calls
/// are forwarded to the in-SOLIDWORKS pipe resource.
/// </summary>
public sealed class McpServer
{
    private readonly BridgeClient _bridge = new();
    // Local engineering tools run inside the host process; the SOLIDWORKS-side pipe is never
    // asked for them, so a broken bridge cannot block them.
    private readonly Dictionary<string, ILocalTool> _local =
        LocalToolCatalog.Create(new ProjectContext()).ToDictionary(t => t.Name);

    /// <summary>
    /// Serializes every write to stdout. Responses from concurrent handlers and the watcher's
    /// notification would otherwise interleave bytes and corrupt the newline-delimited framing.
    /// </summary>
    private readonly SemaphoreSlim _out = new(1, 1);
    private readonly Stream _stdout = Console.OpenStandardOutput();

    // True once a client (and therefore its tools) has been seen. After that, a pipe drop during a
    // long build must NOT resurface a "0 tools" placeholder to the client: that tears an in-flight
    // call down to "disconnected" even though the host is still waiting for the bridge to return.
    private bool _hadTools;

    public async Task RunAsync(CancellationToken ct)
    {
        // UTF-8 without a BOM, so the first request line does not start with a stray byte-order
        // mark that would make JSON parsing fail.
        using var stdin = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));

        // Advertise real tools the moment SOLIDWORKS is up — no waiting for a client to prompt —
        // so a newly opened session shows its tool list without a manual reconnect.
        _ = WatchConnectionAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line = await stdin.ReadLineAsync(ct);
            // A null line means stdin reached end of stream. The loop exits instead of spinning on
            // empty reads.
            if (line is null) break; // client closed the pipe
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonObject? msg;
            // Malformed lines and JSON that is not an object, such as arrays or bare values, are
            // dropped silently. No error response goes out, because there is no id to answer.
            try { msg = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { continue; }
            if (msg is null) continue;

            // Dispatch concurrently so long tool calls don't block protocol traffic.
            _ = Task.Run(() => HandleAsync(msg, ct), ct);
        }
    }

    private async Task WatchConnectionAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Once tools have been seen, this loop only sleeps until a failed listing clears the
            // flag. It then announces list_changed once more, unless ListToolsAsync sets the flag first.
            if (!_hadTools && await _bridge.TryConnectAsync(500, ct))
            {
                _hadTools = true;
                await SendAsync(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "notifications/tools/list_changed",
                });
            }
            // The poll period is 3 s, plus up to 500 ms for each connect attempt. Cancellation
            // throws out of the delay and ends the watcher.
            await Task.Delay(3000, ct);
        }
    }

    private async Task HandleAsync(JsonObject msg, CancellationToken ct)
    {
        // The id is cloned because a JsonNode can have only one parent, and the same id is
        // attached to whichever response object gets built.
        var id = msg["id"]?.DeepClone(); // null for notifications
        var method = msg["method"]?.GetValue<string>();
        // Notifications such as notifications/initialized carry no id and get no reply, even when
        // the method is unknown.
        if (id is null) return;
        try
        {
            JsonNode? result = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = msg["params"]?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true } },
                    ["serverInfo"] = new JsonObject { ["name"] = "solidworks-assistant", ["version"] = "0.1.0" },
                    ["instructions"] =
                        "Tools operate the user's running SOLIDWORKS session. Lengths are mm, angles degrees. " +
                        "Call get_status first. Verify geometry changes with capture_views.",
                },
                "ping" => new JsonObject(),
                "tools/list" => await ListToolsAsync(ct),
                "tools/call" => await CallToolAsync(msg["params"] as JsonObject ?? new JsonObject(), ct),
                _ => throw new McpError(-32601, $"Method not found: {method}"),
            };
            await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
        }
        catch (McpError e)
        {
            await SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message },
            });
        }
        catch (Exception e)
        {
            // Any other exception becomes JSON-RPC internal error -32603. Its message is passed to
            // the client, so the request never goes unanswered.
            await SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = -32603, ["message"] = e.Message },
            });
        }
    }

    private async Task<JsonNode?> ListToolsAsync(CancellationToken ct)
    {
        var arr = new JsonArray();
        try
        {
            foreach (var t in await _bridge.ListToolsAsync(ct))
            {
                arr.Add(new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["inputSchema"] = JsonNode.Parse(t.InputSchema.GetRawText()),
                    // Lets MCP clients auto-approve read tools and require confirmation for destructive ones.
                    ["annotations"] = new JsonObject
                    {
                        ["readOnlyHint"] = t.Risk == "read",
                        ["destructiveHint"] = t.Risk is "destructive" or "script",
                    },
                });
            }
            // Reached only when the bridge listed successfully. It stops the watcher from sending
            // a redundant list_changed after this reply.
            _hadTools = true;
        }
        catch (BridgeException)
        {
            // SOLIDWORKS not running (or the add-in hasn't loaded its router). Hide SOLIDWORKS tools
            // rather than advertise placeholders — the client only shows tools that actually exist,
            // never a fake "0 tools" entry. WatchConnectionAsync re-advertises once the bridge returns.
            _hadTools = false;
        }

        // Local tools are appended regardless of whether SOLIDWORKS is connected, so drawing
        // tooling works even before the add-in's bridge is in place.
        foreach (var t in _local.Values)
            arr.Add(new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["inputSchema"] = t.Schema.DeepClone() });

        return new JsonObject { ["tools"] = arr };
    }

    private async Task<JsonNode?> CallToolAsync(JsonObject p, CancellationToken ct)
    {
        var name = p["name"]?.GetValue<string>()
                   ?? throw new McpError(-32602, "Missing tool name.");
        var args = (JsonNode?)p["arguments"] ?? new JsonObject();

        // Converts the node into a standalone JsonElement, which is the form both local tools and
        // the bridge accept. A missing "arguments" becomes {}.
        var jsonArgs = JsonSerializer.SerializeToElement(args);

        // Revalidate at every call boundary so a rotated invite code or license takes effect
        // without restarting either process. Listing tools stays free.
        var licence = await LicenseClient.RefreshAsync();
        // The pack sync runs only for a valid license. Any failure is swallowed so an offline
        // machine can still use tools with its last synced pack.
        if (licence.Valid)
        {
            try { await KnowledgePack.EnsureAsync(ct); }
            catch { /* offline — a previously-synced pack still works */ }
        }
        // An invalid license is reported as a tool result with isError=true, not as a JSON-RPC
        // error, so the client shows the reason to the model.
        if (!licence.Valid)
            return new JsonObject
            {
                ["content"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = $"LICENSE: {licence.Reason} Activate in the SydaVik panel inside SOLIDWORKS.",
                    },
                },
                ["isError"] = true,
            };

        // ---- Local, self-contained tools (no SOLIDWORKS round trip) ---------------------
        if (_local.TryGetValue(name, out var local))
        {
            try
            {
                var output = await local.ExecuteAsync(jsonArgs, ct);

                var content = new JsonArray();
                // Each output item maps to an MCP content block. Unrecognized item types become
                // empty text, which keeps the array length unchanged.
                foreach (var item in output.Content)
                    content.Add(item switch
                    {
                        TextItem t => (JsonNode)new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = t.Text,
                        },
                        ImageItem img => new JsonObject
                        {
                            ["type"] = "image",
                            ["data"] = img.Base64,
                            ["mimeType"] = img.MediaType,
                        },
                        PdfItem pdf => new JsonObject
                        {
                            ["type"] = "resource",
                            ["resource"] = new JsonObject
                            {
                                ["uri"] = "file:///" + Uri.EscapeDataString(pdf.Title),
                                ["mimeType"] = "application/pdf",
                                ["blob"] = pdf.Base64,
                            },
                        },
                        _ => (JsonNode)new JsonObject { ["type"] = "text", ["text"] = "" },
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
            // "prompt" is passed to the bridge as a fixed argument on every forwarded call.
            var result = await _bridge.CallToolAsync(name, jsonArgs, "prompt", ct);
            // The bridge's result is passed through unchanged as the MCP tool result.
            return JsonNode.Parse(result.GetRawText());
        }
        catch (BridgeException e)
        {
            // Bridge failures, such as SOLIDWORKS not running, become an isError text result, like
            // license and local-tool failures.
            return new JsonObject
            {
                ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = e.Message } },
                ["isError"] = true,
            };
        }
    }

    private async Task SendAsync(JsonNode msg)
    {
        // Newline framing needs msg.ToJsonString() to be a single line. Its default output is
        // compact.
        var bytes = System.Text.Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");
        await _out.WaitAsync();
        try
        {
            await _stdout.WriteAsync(bytes);
            await _stdout.FlushAsync();
        }
        finally { _out.Release(); }
    }

    private sealed class McpError : Exception
    {
        public McpError(int code, string message) : base(message) => Code = code;
        public int Code { get; }
    }
}
