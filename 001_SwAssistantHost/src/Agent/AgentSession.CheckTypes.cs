using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>What the mechanical Checks found, in measured form. Ran=false → nothing
    /// we can measure; Text is the human rendering for the ledger/log.</summary>
    internal sealed record Measured(
        bool Ran, List<string> Findings, string Text,
        bool Assembly = false,
        List<CheckLine>? Lines = null,
        List<string>? NotTested = null);

    /// <summary>Pure reading of a Checks call, separated so it can be tested on what a
    /// part actually returns: the classification (what the report says), and the
    /// structured findings that become corrections. SketchesListed records whether the
    /// listing ran at all — total:0 can mean nothing was listed, so absence of evidence
    /// is not treated as evidence of absence.</summary>
    internal sealed record CheckReading(
        string Type, string Title,
        List<(string Key, string Msg)> Findings,
        List<string> Facts,
        List<string> Pairs,
        int Interferences,
        bool SketchesListed);

    /// <summary>
    /// An IAgentUi with no one behind it: nothing is shown and nothing is approved.
    /// </summary>
    private sealed class QuietUi : IAgentUi
    {
        /// <summary>
        /// Events are dropped, not buffered, so none can be replayed later.
        /// </summary>
        public void Emit(object evt) { }
        /// <summary>
        /// Returns an already-completed false without reading id, tool, risk or input and ignoring
        /// the token, so every approval request is denied at once instead of waiting.
        /// </summary>
        public Task<bool> RequestApprovalAsync(string id, string tool, string risk,
            JsonElement input, CancellationToken ct) => Task.FromResult(false);
    }
}
