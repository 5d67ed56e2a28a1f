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
    public void Emit(object evt) { lock (Events) Events.Add(JsonSerializer.SerializeToElement(evt)); }
    public Task<bool> RequestApprovalAsync(string id, string tool, string risk, JsonElement input, CancellationToken ct) => Task.FromResult(true);
}

[Collection("settings")]
public class ModelTurnTests
{
    // The add-in's end of the bridge: one read tool, get_status.
    static async Task ServeBridge(string name, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            var r = new StreamReader(pipe); var w = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            while (await r.ReadLineAsync(ct) is { } line)
            {
                var q = JsonNode.Parse(line)!; var id = (int)q["id"]!;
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

    [Fact]
    public async Task A_turn_behind_the_licence_check_calls_the_tool_the_model_names_and_reports_its_result()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ModelApi.StandIn.dll")]) { Environment = { ["MODEL_STANDIN_PORT"] = port.ToString() } };
        using var standIn = Process.Start(psi)!;
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var pipe = "swassistant-test-" + Guid.NewGuid().ToString("N");
        _ = ServeBridge(pipe, cts.Token);
        var file = Path.Combine(TestDir.Settings, "settings.json");
        var before = (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL"), Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
        try
        {
            using (var http = new HttpClient())
                for (int i = 0; ; i++)
                    try { await http.GetStringAsync($"http://127.0.0.1:{port}/v1/models"); break; }
                    catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
            File.WriteAllText(file, """{"taskRoutingAdopted":true,"buildFirstAdopted":true,"routingMode":"manual","orchestration":"single"}""");

            // RunAsync -> PrepareAsync refuses without a licence; the test starts behind it: the rest of
            // PrepareAsync (InitAsync), then the single-model build RunAsync goes on to, with the session's client.
            var session = new AgentSession(new BridgeClient(pipe), new ProjectContext());
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            object Field(string n) => typeof(AgentSession).GetField(n, F)!.GetValue(session)!;
            Task Call(string n, params object?[] a) => (Task)typeof(AgentSession).GetMethod(n, F)!.Invoke(session, a)!;
            await Call("InitAsync", cts.Token);
            var ui = new EventUi();
            await Call("BuildAsync", Field("_client"), Field("_settings"), new UsageMeter(), ui, "call get_status {}", new List<UserImage>(), null, null, cts.Token);

            Assert.Contains(ui.Events, e => e.GetProperty("type").GetString() == "tool_call" && e.GetProperty("name").GetString() == "get_status");
            Assert.Contains(ui.Events, e => e.GetProperty("type").GetString() == "assistant" && e.GetProperty("text").GetString()!.Contains("2 documents open, bracket.SLDPRT active"));
        }
        finally
        {
            cts.Cancel(); standIn.Kill(); File.WriteAllText(file, "{}");
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", before.Item1); Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", before.Item2);
        }
    }
}
