using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Mcp;
using SwAssistant.Host.Web;

namespace SwAssistant.Host;

/// <summary>
/// The host's start. With --mcp it serves the MCP protocol on stdin/stdout; otherwise it serves
/// the page and the WebSocket that ChatHub answers, on 127.0.0.1 at SWASSISTANT_PORT.
/// </summary>
public static class Program
{
    public static int Port => int.TryParse(Environment.GetEnvironmentVariable("SWASSISTANT_PORT"), out var p) ? p : 5173;

    public static async Task Main(string[] args)
    {
        if (args.Contains("--mcp")) { await new McpServer().RunAsync(CancellationToken.None); return; }
        var app = Build(Port);
        await app.RunAsync();
    }

    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var hub = new ChatHub(new BridgeClient()) { Quit = app.Lifetime.StopApplication };
        app.UseWebSockets();
        app.MapGet("/", () => Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html"), "text/html; charset=utf-8"));
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // A stopping host (an update hand-over) ends the open pages' sockets instead of waiting for them.
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            await hub.HandleSocketAsync(ws, ended.Token);
        });
        return app;
    }
}
