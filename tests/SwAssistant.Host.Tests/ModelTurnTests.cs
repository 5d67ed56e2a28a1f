/*
 * Runs AgentSession's private steps directly, through reflection, against a local model server and
 * scripted named-pipe bridges. BehindTheLicence starts the model process on a free port, serves a
 * one-tool bridge, points the provider variables at that process and runs InitAsync before the
 * chosen step, so the licence check in PrepareAsync is never reached. ServeDocuments scripts two
 * open parts and records which part each sketch fix and save lands in. EventUi collects every
 * event the session emits for the assertions.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>The chat page: keeps every event the session emits.</summary>
sealed class EventUi : IAgentUi
{
    public readonly List<JsonElement> Events = new();
    /// <summary>
    /// Events may come from more than one thread, so additions are locked.
    /// </summary>
    public void Emit(object evt) { lock (Events) Events.Add(JsonSerializer.SerializeToElement(evt)); }
    /// <summary>
    /// Every approval request is granted, so tool calls run without a prompt.
    /// </summary>
    public Task<bool> RequestApprovalAsync(string id, string tool, string risk, JsonElement input, CancellationToken ct) => Task.FromResult(true);
}

[Collection("settings")]
public class ModelTurnTests
{
    // The add-in's end of the bridge: one read tool, get_status.
    static async Task ServeBridge(string name, CancellationToken ct)
    {
        // Each pass accepts one client and serves its lines until that client disconnects, then
        // waits for the next, until the token is cancelled.
        while (!ct.IsCancellationRequested)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            var r = new StreamReader(pipe); var w = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            while (await r.ReadLineAsync(ct) is { } line)
            {
                var q = JsonNode.Parse(line)!; var id = (int)q["id"]!;
                // Only hello, list_tools and a get_status call are answered; anything else gets an
                // error reply with the same id.
                JsonNode result = (string)q["method"] switch
                {
                    "hello" => new JsonObject { ["solidworks_revision"] = "test" },
                    "list_tools" => JsonNode.Parse("""{"tools":[{"name":"get_status","description":"SOLIDWORKS status","inputSchema":{"type":"object","properties":{}},"risk":"read"}]}"""),
                    "call_tool" when (string)q["params"]!["name"] == "get_status" => JsonNode.Parse("""{"content":[{"type":"text","text":"2 documents open, bracket.SLDPRT active"}]}"""),
                    _ => null,
                };
                await w.WriteLineAsync(result is null ? new JsonObject { ["id"] = id, ["error"] = "not served here" }.ToJsonString() : new JsonObject { ["id"] = id, ["result"] = result }.ToJsonString());
            }
        }
    }

    // A session behind the licence check, with the model stand-in and the bridge above: RunAsync and SideAskAsync ->
    // PrepareAsync refuse without a licence, so the test starts behind it: the rest of PrepareAsync (InitAsync), then
    // the step the request goes on to, with the session's client and settings.
    static async Task<List<JsonElement>> BehindTheLicence(string step, Func<object, object, EventUi, CancellationToken, object?[]> args)
    {
        // A free port is found by binding port 0 and releasing it; the model process is then told
        // to listen there.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // The model server runs as its own process from ModelApi.StandIn.dll next to the test
        // binaries, with its port passed in MODEL_STANDIN_PORT.
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ModelApi.StandIn.dll")]) { Environment = { ["MODEL_STANDIN_PORT"] = port.ToString() } };
        using var standIn = Process.Start(psi)!;
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var pipe = "swassistant-test-" + Guid.NewGuid().ToString("N");
        _ = ServeBridge(pipe, cts.Token);
        var file = Path.Combine(TestDir.Settings, "settings.json");
        var before = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL"), Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
        try
        {
            // Polls /v1/models until the process answers; after 100 failed tries the filter stops
            // matching and the exception fails the test.
            using (var http = new HttpClient())
                for (int i = 0; ; i++)
                    try { await http.GetStringAsync($"http://127.0.0.1:{port}/v1/models"); break; }
                    catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
            // Manual routing and single orchestration keep the turn on one model; the two adopted
            // flags are set as well.
            File.WriteAllText(file, """{"taskRoutingAdopted":true,"buildFirstAdopted":true,"routingMode":"manual","orchestration":"single"}""");

            var session = new AgentSession(new BridgeClient(pipe), new ProjectContext());
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            object Field(string n) => typeof(AgentSession).GetField(n, F)!.GetValue(session)!;
            // Private members are reached by name, so renaming or changing the signature of these
            // methods breaks the tests at run time.
            Task Call(string n, params object?[] a) => (Task)typeof(AgentSession).GetMethod(n, F)!.Invoke(session, a)!;
            // InitAsync has to run first, because _client and _settings are read from the session
            // only after it.
            await Call("InitAsync", cts.Token);
            var ui = new EventUi();
            await Call(step, args(Field("_client"), Field("_settings"), ui, cts.Token));
            return ui.Events;
        }
        finally
        {
            // The process is killed and the settings and variables are restored even when the step
            // throws.
            cts.Cancel(); standIn.Kill(); File.WriteAllText(file, "{}");
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", before.Item1); Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", before.Item2);
        }
    }

    [Fact]
    public async Task A_turn_behind_the_licence_check_calls_the_tool_the_model_names_and_reports_its_result()
    {
        // The arguments follow BuildAsync's parameter order: client, settings, a new UsageMeter,
        // the UI, the request text, no images, two nulls and the token.
        var events = await BehindTheLicence("BuildAsync", (client, settings, ui, ct) => [client, settings, new UsageMeter(), ui, "call get_status {}", new List<UserImage>(), null, null, ct]);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "tool_call" && e.GetProperty("name").GetString() == "get_status");
        // The reply must contain the text that the bridge's get_status returned.
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "assistant" && e.GetProperty("text").GetString()!.Contains("2 documents open, bracket.SLDPRT active"));
    }

    // Two open parts, A in front: open_document brings one forward, define_sketches and save_document act on the front one.
    static async Task ServeDocuments(string name, List<string> done, CancellationToken ct)
    {
        // A single connection is served, unlike ServeBridge, so the front document persists for
        // the whole test.
        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(ct);
        var r = new StreamReader(pipe); var w = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
        var front = "A.SLDPRT";
        while (await r.ReadLineAsync(ct) is { } line)
        {
            var q = JsonNode.Parse(line)!; var args = q["params"]?["arguments"];
            JsonNode? reply = (string?)q["params"]?["name"] switch
            {
                "get_active_doc" => new JsonObject { ["title"] = front },
                "get_status" => JsonNode.Parse($$"""{"active_document":"{{front}}","open_documents":[{"title":"A.SLDPRT"},{"title":"B.SLDPRT"}]}"""),
                "open_document" => new JsonObject { ["opened"] = front = (string)args!["title"]! },
                "define_sketches" => new JsonObject { ["still_under_defined"] = 0, ["document"] = front },
                "save_document" => new JsonObject { ["saved"] = front },
                _ => null,
            };
            // Each define_sketches or save_document call is logged with the front part, as "<part>
            // <sketch names>" or "<part> saved".
            if (reply?["document"] is not null || reply?["saved"] is not null) done.Add(front + " " + (reply["saved"] is null ? args!["sketches"]!.ToJsonString() : "saved"));
            // hello gets the revision object; every tool call is wrapped as text content, and an
            // unknown tool gets empty text.
            var result = (string)q["method"]! == "hello" ? new JsonObject { ["solidworks_revision"] = "test" }
                : new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply?.ToJsonString() ?? "" }) };
            await w.WriteLineAsync(new JsonObject { ["id"] = (int)q["id"]!, ["result"] = result }.ToJsonString());
        }
    }

    [Fact]
    public async Task Sketches_are_defined_in_their_own_part_and_each_changed_part_is_saved()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var pipe = "swassistant-test-" + Guid.NewGuid().ToString("N");
        var done = new List<string>();
        _ = ServeDocuments(pipe, done, cts.Token);
        var session = new AgentSession(new BridgeClient(pipe), new ProjectContext());
        const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
        // The tools-available flag is set by reflection so that DefineSketchesAsync uses the
        // bridge.
        typeof(AgentSession).GetProperty("SolidWorksToolsAvailable")!.SetValue(session, true);
        // One message names B.SLDPRT and one names no part, so that sketch is expected in the
        // front part, A.SLDPRT.
        var measured = new AgentSession.Measured(true, ["sketch Slot in B.SLDPRT is under-defined", "sketch Base is under-defined"], "");
        await (Task<bool>)typeof(AgentSession).GetMethod("DefineSketchesAsync", F)!.Invoke(session, [measured, new EventUi(), cts.Token])!;
        cts.Cancel();
        // Expected order: the named part's sketch first, then the front part's, then each changed
        // part saved after all defines.
        Assert.Equal(["B.SLDPRT [\"Slot\"]", "A.SLDPRT [\"Base\"]", "B.SLDPRT saved", "A.SLDPRT saved"], done);
    }

    [Fact]
    public void A_drawing_stage_under_manual_routing_gets_its_model_from_the_tier_rules()
    {
        var file = Path.Combine(TestDir.Settings, "settings.json");
        var found = File.Exists(file) ? File.ReadAllText(file) : "{}";
        // A saved key is recorded under apiKeyProtected, so key access is available without any
        // environment variable.
        File.WriteAllText(file, """{"apiKeyProtected":"saved"}""");
        try
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            var session = new AgentSession(new BridgeClient("swassistant-test-unused"), new ProjectContext());
            ((AppSettings)typeof(AgentSession).GetField("_settings", F)!.GetValue(session)!).RoutingMode = "manual";
            var model = (ModelInfo)typeof(AgentSession).GetMethod("RouteModel", F)!.Invoke(session, ["executor"])!;
            // Under manual routing the executor stage gets the same model the tier rules pick for
            // default settings at tier 0 with key access.
            Assert.Equal(AutoRouting.SelectModel(new AppSettings(), 0, false, ProviderAccess.HasKey), model.Id);
        }
        finally { File.WriteAllText(file, found); }
    }

    [Fact]
    public async Task A_side_question_behind_the_licence_check_is_answered_with_a_read_tool()
    {
        // SideAnswerAsync's argument order differs from BuildAsync's: client, settings, text,
        // images, a false flag, the UI and the token.
        var events = await BehindTheLicence("SideAnswerAsync", (client, settings, ui, ct) => [client, settings, "call get_status {}", new List<UserImage>(), false, ui, ct]);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "answer" && e.GetProperty("text").GetString()!.Contains("2 documents open, bracket.SLDPRT active"));
    }
}
