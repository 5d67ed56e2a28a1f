/*
 * Exercises the host end to end, as a browser tab would. Page builds the host with
 * Program.Build(0), starts it and connects a WebSocket to /ws. Ask sends a message, and Next reads
 * frames until one of the wanted type arrives, recording every frame type it passes in Types.
 * Serve adds a throwaway loopback HTTP server that gives every request one fixed body.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SwAssistant.Host;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>A browser tab: the host built as Program.Main builds it, on a free port, with its socket open.</summary>
sealed class Page : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the host pick a free port, so the real address is known only from App.Urls after
    /// StartAsync.
    /// </summary>
    public readonly WebApplication App = Program.Build(0);
    readonly ClientWebSocket _ws = new();
    public readonly List<string> Types = new();

    /// <summary>Opened once the greeting frames are in (they come before the answer to get_settings).</summary>
    public static async Task<Page> Open()
    {
        var p = new Page();
        await p.App.StartAsync();
        await p._ws.ConnectAsync(new Uri($"ws://{new Uri(p.App.Urls.First()).Authority}/ws"), default);
        // Greeting frames such as busy and license arrive before the settings reply, so waiting
        // for settings leaves them recorded in Types.
        await p.Ask(new { type = "get_settings" }, "settings");
        return p;
    }

    /// <summary>Sends the message and reads up to the first frame of that type.</summary>
    public async Task<JsonElement> Ask(object message, string type)
    {
        await _ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
        return await Next(type);
    }

    public async Task<JsonElement> Next(string type)
    {
        // A frame larger than this 1 MiB buffer still arrives whole, because the inner loop
        // appends chunks until EndOfMessage.
        var buf = new byte[1 << 20];
        while (true)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            // Each receive gets its own 20-second timeout, so a frame that never comes fails the
            // test instead of hanging it.
            do { r = await _ws.ReceiveAsync(buf, new CancellationTokenSource(20000).Token); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            var e = JsonDocument.Parse(ms.ToArray()).RootElement;
            // Every frame's type is kept, including the ones skipped on the way, so tests can
            // check what came before the awaited frame.
            Types.Add(e.GetProperty("type").GetString()!);
            if (Types[^1] == type) return e;
        }
    }

    public static string Text(JsonElement e, string name = "message") => e.GetProperty(name).GetString()!;

    /// <summary>A loopback HTTP server that gives every request the same answer.</summary>
    public static HttpListener Serve(string body, out string url)
    {
        // The free port comes from binding a TcpListener to port 0 and stopping it at once;
        // HttpListener then claims that port.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/"; free.Stop();
        var h = new HttpListener { Prefixes = { url } };
        h.Start();
        _ = Task.Run(async () =>
        {
            // The loop answers requests one at a time for as long as the listener runs; every
            // request, whatever its path, gets the same body.
            while (true) { var c = await h.GetContextAsync(); await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body)); c.Response.Close(); }
        });
        return h;
    }

    public async ValueTask DisposeAsync()
    {
        if (_ws.State == WebSocketState.Open) await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// Tests in the "settings" collection run one after another, since they share the settings file and
/// process environment variables.
/// </summary>
[Collection("settings")]
public class HostServerTests
{
    [Fact]
    public async Task PageAndSocketAnswerGetSettings()
    {
        await using var page = await Page.Open();
        using var http = new HttpClient();
        Assert.Contains("WebSocket", await http.GetStringAsync(page.App.Urls.First()));
        Assert.Contains("busy", page.Types);
        Assert.Contains("license", page.Types);
    }
}
