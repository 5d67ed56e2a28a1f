/*
 * Runs the MCP server over in-memory streams with four newline-separated JSON-RPC requests and
 * checks each reply by its id. The add-in pipe is pointed at a name nothing serves and settings
 * are reset, so the server runs without a licence. Output goes to Sink, which keeps writes and
 * reads apart with a lock.
 */
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Mcp;
using Xunit;

namespace SwAssistant.Host.Tests;

[Collection("settings")]
public class McpTests
{
    /// <summary>Collects what the server writes.</summary>
    sealed class Sink : MemoryStream
    {
        /// <summary>
        /// Writes and reads of Lines share one lock, so a reader never sees a half-written buffer.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> b) { lock (this) base.Write(b); }
        public override void Write(byte[] b, int o, int n) { lock (this) base.Write(b, o, n); }
        /// <summary>
        /// Async writes go through the locked synchronous Write and complete at once.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> b, CancellationToken ct = default) { Write(b.Span); return ValueTask.CompletedTask; }
        public string[] Lines { get { lock (this) return Encoding.UTF8.GetString(ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries); } }
    }

    [Fact]
    public async Task Initialize_tools_list_and_a_refused_tools_call_answer_over_streams()
    {
        var pipe = Environment.GetEnvironmentVariable("SWASSISTANT_PIPE");
        Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", "swassistant-test-none");
        File.WriteAllText(Path.Combine(TestDir.Settings, "settings.json"), "{}");
        var input = new MemoryStream(Encoding.UTF8.GetBytes(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"nope\"}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"list_project_files\"}}\n"));
        var output = new Sink();
        using var cts = new CancellationTokenSource();
        try
        {
            await new McpServer(input, output).RunAsync(cts.Token);
            // Waits up to 100 × 100 ms, that is 10 seconds, for all four replies.
            for (var i = 0; i < 100 && output.Lines.Length < 4; i++) await Task.Delay(100);
        }
        finally { cts.Cancel(); Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", pipe); }

        // Replies are keyed by id, so their order in the output does not matter.
        var replies = output.Lines.Select(l => JsonDocument.Parse(l).RootElement).ToDictionary(r => r.GetProperty("id").GetInt32());
        Assert.Equal("2025-03-26", replies[1].GetProperty("result").GetProperty("protocolVersion").GetString());
        var tools = replies[2].GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("read_project_file", tools);
        // -32601 is JSON-RPC's "method not found" code, given for the unknown method "nope".
        Assert.Equal(-32601, replies[3].GetProperty("error").GetProperty("code").GetInt32());
        // Without a licence, tools/call still answers with a result rather than a protocol error,
        // marked isError, with the licence message as its text.
        var refused = replies[4].GetProperty("result");
        Assert.True(refused.GetProperty("isError").GetBoolean());
        Assert.StartsWith("LICENSE: No active license", refused.GetProperty("content")[0].GetProperty("text").GetString());
    }
}
