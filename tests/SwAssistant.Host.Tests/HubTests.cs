using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Web;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>A browser tab: keeps every frame the hub sends it.</summary>
sealed class TabSocket : WebSocket
{
    public readonly List<JsonElement> Frames = new();
    public JsonElement Last(string type) => Frames.Last(f => f.GetProperty("type").GetString() == type);
    public override WebSocketCloseStatus? CloseStatus => null;
    public override string? CloseStatusDescription => null;
    public override WebSocketState State => WebSocketState.Open;
    public override string? SubProtocol => null;
    public override void Abort() { }
    public override Task CloseAsync(WebSocketCloseStatus s, string? d, CancellationToken ct) => Task.CompletedTask;
    public override Task CloseOutputAsync(WebSocketCloseStatus s, string? d, CancellationToken ct) => Task.CompletedTask;
    public override void Dispose() { }
    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken ct) => Task.Delay(-1, ct).ContinueWith(_ => new WebSocketReceiveResult(0, WebSocketMessageType.Close, true));
    public override Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool end, CancellationToken ct)
    {
        lock (Frames) Frames.Add(JsonDocument.Parse(b.AsMemory()).RootElement.Clone());
        return Task.CompletedTask;
    }
}

[Collection("settings")]
public class HubTests
{
    static JsonElement Msg(object o) => JsonSerializer.SerializeToElement(o);

    [Fact]
    public async Task Send_without_a_licence_is_refused()
    {
        File.WriteAllText(Path.Combine(TestDir.Settings, "settings.json"), "{}");
        var hub = new ChatHub(new BridgeClient("swassistant-test-none"));
        var tab = new TabSocket();
        await hub.HandleAsync(tab, Msg(new { type = "send", text = "make a bracket" }));
        Assert.False(tab.Last("license").GetProperty("valid").GetBoolean());
        Assert.Contains("No active license", tab.Last("error").GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_saved_automation_is_listed()
    {
        var hub = new ChatHub(new BridgeClient("swassistant-test-none"));
        var tab = new TabSocket();
        await hub.HandleAsync(tab, Msg(new { type = "automation_save", code = "Print(1);", name = "Count faces", category = "checks" }));
        var id = tab.Last("automation_stored").GetProperty("id").GetString();
        await hub.HandleAsync(tab, Msg(new { type = "automations_get" }));
        var saved = tab.Last("automations").GetProperty("mine").EnumerateArray().Single(a => a.GetProperty("id").GetString() == id);
        Assert.Equal("Count faces", saved.GetProperty("name").GetString());
        Assert.Equal("Checks", saved.GetProperty("category").GetString());
    }
}

