/*
 * Declares the data AgentSession passes between stages: a resume checkpoint, an agent loop's
 * result, a plan awaiting approval and the user's approval of it, design-rule check state, and a
 * direct-run outcome. Compacted tracks compacted messages in a shared table.
 */
using System.Text.Json;
using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    public sealed record ResumePoint(string Stage, string Request, List<UserImage> Images, JsonElement? Plan, string ApprovalNotes,
        UserImage Vision, List<string> Log, string Summary, string Reason, List<UserImage>? Angles = null);

    /// <summary>
    /// Every outcome flag defaults to false, so a result built from text, log and submission alone
    /// has none set.
    /// </summary>
    private sealed record LoopResult(string FinalText, List<string> ToolLog, JsonElement? Submitted,
        bool Failed = false, bool Blocked = false, bool NoProgress = false, bool Stalled = false, bool SelfEnded = false);

    private sealed class PendingPlan
    {
        public required string Id;
        public required string Request;
        public required List<UserImage> Images;
        public required JsonElement Plan;
        public UserImage? Vision;
        /// <summary>
        /// A new pending plan starts at version 1.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// readonly fixes only the list reference; entries can still be added.
        /// </summary>
        public readonly List<string> Discussion = new();
        public readonly List<string> Findings = new();
        public List<UserImage>? VisionAngles = new();
    }

    public sealed record PlanApproval(string PlanId, List<(string Name, string Value, string Original)> Parameters, List<(string Question, string Answer)> Answers,
        string Notes, List<UserImage>? AttachedImages = null, string? FilesTarget = null, bool AnswersAccepted = false)
    {
        /// <summary>
        /// Returns a new empty list on each access when nothing was attached, so callers never get
        /// null.
        /// </summary>
        public List<UserImage> Images => AttachedImages ?? new List<UserImage>();
    }

    private static class Compacted
    {
        public static bool Contains(MessageParam m) =>
            CompactedTable.TryGetValue(m, out _);
        /// <summary>
        /// The stored object is a placeholder; only membership matters, and re-adding a message is
        /// harmless.
        /// </summary>
        public static void Add(MessageParam m) =>
            CompactedTable.AddOrUpdate(m, new object());
    }

    private sealed class RuleDocState
    {
        public bool NoRules;
        public DateTime? Last;
        public DesignRuleWatch.Check? Current;
        /// <summary>
        /// Names differing only in letter case count as one entry.
        /// </summary>
        public HashSet<string> Failing = new(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed record DirectRun(bool Ran, bool Clean, int Done, int Total, string? Failure, string? Remaining, bool Declined);
}
