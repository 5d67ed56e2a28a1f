using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SwAssistant.Host;
using Xunit;

namespace SwAssistant.Host.Tests;

[Collection("settings")]
public class HostServerTests
{
    [Fact]
    public async Task PageAndSocketAnswerGetSettings()
    {
        await using var app = Program.Build(0);
        await app.StartAsync();
        var url = new Uri(app.Urls.First());

        using var http = new HttpClient();
        Assert.Contains("WebSocket", await http.GetStringAsync(url));

        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://{url.Authority}/ws"), CancellationToken.None);
        var types = new List<string>();
        async Task<JsonElement> Next()
        {
            var buf = new byte[1 << 20]; using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do { r = await ws.ReceiveAsync(buf, new CancellationTokenSource(10000).Token); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            var e = JsonDocument.Parse(ms.ToArray()).RootElement;
            types.Add(e.GetProperty("type").GetString()!);
            return e;
        }
        await ws.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"get_settings\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        while (types.LastOrDefault() != "settings") await Next();
        Assert.Contains("busy", types);
        Assert.Contains("license", types);
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        await app.StopAsync();
    }
}
