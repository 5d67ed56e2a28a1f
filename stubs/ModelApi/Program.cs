// Stand-in for the model API (Anthropic Messages API: POST /v1/messages, GET /v1/models), serving
// 127.0.0.1:MODEL_STANDIN_PORT (default 5180). It reasons about nothing: each answer is made from the
// request. "call NAME {json}" in the last user text, for a tool the request lists, becomes that
// tool_use block; a tool_result is answered with text quoting it; other text is answered by repeating it.
using System.Text;
using System.Text.Json.Nodes;

var port = int.TryParse(Environment.GetEnvironmentVariable("MODEL_STANDIN_PORT"), out var p) ? p : 5180;
var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/v1/models", () =>
{
    var ids = (Environment.GetEnvironmentVariable("MODEL_STANDIN_MODELS") ?? "claude-standin-1").Split(',', StringSplitOptions.RemoveEmptyEntries);
    var data = new JsonArray(ids.Select(id => (JsonNode)new JsonObject { ["type"] = "model", ["id"] = id, ["display_name"] = id + " (stand-in)", ["created_at"] = "2025-01-01T00:00:00Z" }).ToArray());
    return Results.Text(new JsonObject { ["data"] = data, ["has_more"] = false, ["first_id"] = ids.FirstOrDefault(), ["last_id"] = ids.LastOrDefault() }.ToJsonString(), "application/json");
});

// No API key or version header is checked here, whereas the real API rejects a request without a
// valid key.
app.MapPost("/v1/messages", async (HttpContext ctx) =>
{
    var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    // A body that is not JSON, or that has no messages, throws here and gives a server error; the
    // real API answers 400 with an error object.
    var req = JsonNode.Parse(raw)!.AsObject();
    var block = Answer(req);
    // Token counts here are character lengths divided by four, plus one, and the cache counts are
    // always zero; the real API reports counts from its tokenizer.
    var usage = new JsonObject { ["input_tokens"] = raw.Length / 4 + 1, ["output_tokens"] = block.ToJsonString().Length / 4 + 1, ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0 };
    var stop = (string)block["type"] == "tool_use" ? "tool_use" : "end_turn";
    var message = new JsonObject { ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = (string)req["model"],
        ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null, ["usage"] = usage };
    if (req["stream"]?.GetValue<bool>() != true)
    {
        message["content"] = new JsonArray(block); message["stop_reason"] = stop;
        await Results.Text(message.ToJsonString(), "application/json").ExecuteAsync(ctx);
        return;
    }
    ctx.Response.ContentType = "text/event-stream";
    async Task Send(string type, JsonObject evt) { evt["type"] = type; await ctx.Response.WriteAsync($"event: {type}\ndata: {evt.ToJsonString()}\n\n"); await ctx.Response.Body.FlushAsync(); }
    await Send("message_start", new JsonObject { ["message"] = message });
    var tool = (string)block["type"] == "tool_use";
    var body = tool ? block["input"]!.ToJsonString() : (string)block["text"];
    var start = (JsonObject)block.DeepClone();
    if (tool) start["input"] = new JsonObject(); else start["text"] = "";
    await Send("content_block_start", new JsonObject { ["index"] = 0, ["content_block"] = start });
    for (int i = 0; i < body.Length; i += 16)
        await Send("content_block_delta", new JsonObject { ["index"] = 0, ["delta"] = tool
            ? new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = body.Substring(i, Math.Min(16, body.Length - i)) }
            : new JsonObject { ["type"] = "text_delta", ["text"] = body.Substring(i, Math.Min(16, body.Length - i)) } });
    await Send("content_block_stop", new JsonObject { ["index"] = 0 });
    await Send("message_delta", new JsonObject { ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null }, ["usage"] = new JsonObject { ["output_tokens"] = usage["output_tokens"]!.GetValue<int>() } });
    await Send("message_stop", new JsonObject());
});

app.Run();

// The answer block made from the last message of the request.
static JsonObject Answer(JsonObject req)
{
    var last = req["messages"]!.AsArray().Last()!;
    var blocks = last["content"] is JsonArray a ? a.Select(b => b!).ToList() : [new JsonObject { ["type"] = "text", ["text"] = (string)last["content"] }];
    var results = blocks.Where(b => (string)b["type"] == "tool_result").Select(b => b["content"] is JsonArray parts
        ? string.Concat(parts.Where(x => (string)x!["type"] == "text").Select(x => (string)x!["text"])) : (string)b["content"]).ToList();
    if (results.Count > 0) return Text("The tool returned: " + string.Join("\n", results));
    var text = string.Concat(blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"])).Trim();
    var call = System.Text.RegularExpressions.Regex.Match(text, @"\bcall\s+([\w.-]+)\s*(\{.*\})?", System.Text.RegularExpressions.RegexOptions.Singleline);
    var tools = (req["tools"] as JsonArray ?? []).Select(t => (string)t!["name"]).ToHashSet();
    if (call.Success && tools.Contains(call.Groups[1].Value))
        return new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..20], ["name"] = call.Groups[1].Value,
            ["input"] = call.Groups[2].Success ? JsonNode.Parse(call.Groups[2].Value) : new JsonObject() };
    return Text(text.Length == 0 ? "(The last message had no text.)" : "You wrote: " + text);
}

static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };
