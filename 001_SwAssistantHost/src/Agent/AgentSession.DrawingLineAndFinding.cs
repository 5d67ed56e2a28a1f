/*
 * Adds to AgentSession a test for plan lines that name drawing steps, and a helper pairing a
 * finding with a fixed instruction to correct it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Matches ordinal and case-sensitive, so "- Drawing_x" fails; quoted names match anywhere in
    /// the line.
    /// </summary>
    static readonly Func<string, bool> DrawingPlanLine = l =>
        l.StartsWith("- drawing_", StringComparison.Ordinal)
        || l.StartsWith("- create_drawing", StringComparison.Ordinal)
        || l.Contains("\"drawing_", StringComparison.Ordinal)
        || l.Contains("\"create_drawing", StringComparison.Ordinal);

    /// <summary>
    /// The finding is the key and every value is the same text.
    /// </summary>
    static KeyValuePair<string, string> TurnFinding(string f) =>
        new(f, "Correct this in the model, keeping the plan's values; then the checks run again.");
}
