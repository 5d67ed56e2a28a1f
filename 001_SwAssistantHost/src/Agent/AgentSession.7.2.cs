using Current = System.Threading.Tasks;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Commands;
using SwAssistant.Host.Decomposition;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Knowledge;
using SwAssistant.Host.Parts;
using SwAssistant.Host.Presentation;
using SwAssistant.Host.Transcript;
using SwAssistant.Host.Ui;

namespace SwAssistant.Host.Agent;

/// <summary>Runs one task to completion: model <-> tool loop until the model stops.</summary>
public sealed partial class AgentSession
{
    /// <summary>One calculation written as "title | inputs | reasoning | equation | result | decision"
    /// (reasoning may be left out) as a numbered block; any other line is kept as written.</summary>
    internal static string CalculationLine(string line, int number)
    {
        // Fields are split on " | " with the spaces around the bar, so a bar inside a value with
        // no spaces around it stays in that field. With six or more fields, everything from the
        // sixth onward is joined back as the decision, so a decision that itself contains " | "
        // survives intact.
        string[] f = [.. line.Split(" | ").Select(x => x.Trim())];
        // Five fields means reasoning was left out, and it is passed as "". With four or fewer
        // fields the line is not a calculation and is emitted as a bolded, numbered line holding
        // the trimmed original.
        return f.Length >= 6 ? CalculationBlock(number, f[0], f[1], f[2], f[3], f[4], string.Join(" | ", f.Skip(5)))
            : f.Length == 5 ? CalculationBlock(number, f[0], f[1], "", f[2], f[3], f[4])
            : $"**Calculation {number}:** {line.Trim()}";
    }

    /// <summary>The plan's calculations as numbered blocks. Empty when the plan lists none.</summary>
    internal static string CalculationsText(JsonElement? plan)
    {
        // Anything other than a JSON object holding a "calculations" array gives "" instead of
        // throwing.
        if (plan is not { ValueKind: JsonValueKind.Object } p || !p.TryGetProperty("calculations", out var cs)
            || cs.ValueKind != JsonValueKind.Array) return "";
        List<string> lines = [];
        foreach (var c in cs.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object))
        {
            // Missing or non-string fields read as "", so a numeric result is dropped, not
            // formatted.
            string S(string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            // An entry with neither a title nor an equation is skipped. Numbering uses lines.Count
            // + 1, so skipped entries leave no gaps: objects with titles at positions 1, 3 and 4
            // become Calculations 1, 2 and 3.
            if (S("title").Length > 0 || S("equation").Length > 0)
                lines.Add(CalculationBlock(lines.Count + 1, S("title"), S("inputs"), S("reasoning"),
                    S("equation"), S("result"), S("decision")));
        }
        // Blocks are separated by a blank line so each renders as its own Markdown paragraph.
        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// The bill of materials read from the file (get_bom), so the list reaching the engineer
    /// is the file's - not whatever the model typed in its summary.
    /// Empty when there is no SolidWorks to ask, the call fails, or no parts are listed.
    /// </summary>
    private async Current.Task<string> BomTextAsync(CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable) return "";
        try
        {
            var bom = FromBridge(await _bridge.CallToolAsync("get_bom",
                JsonSerializer.SerializeToElement(new { recursive = true }), "approved", ct));
            // A tool error is reported as "no bill of materials", not thrown, so the task's
            // summary still goes out without the table.
            if (bom.IsError) return "";
            // The text items of the tool result are joined with newlines and parsed as a single
            // JSON document. A parse failure lands in the general catch and gives "".
            using var doc = JsonDocument.Parse(string.Join("\n",
                bom.Content.OfType<TextItem>().Select(t => t.Text)));
            return BomTable(doc.RootElement);
        }
        catch (OperationCanceledException) { throw; }
        catch { return ""; }
    }

    /// <summary>
    /// The shopping/assembly record as a Markdown table - the engineer's main artifact and
    /// the file's own listing, never the model's paraphrase. Rows keep the file's order.
    /// </summary>
    internal static string BomTable(JsonElement bom)
    {
        // Non-string values such as numbers are written with their JSON text, so a quantity of 2
        // prints as "2". A missing property, or an explicit null, prints as an empty cell.
        string S(JsonElement row, string l) => row.TryGetProperty(l, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Undefined || v.ValueKind == JsonValueKind.Null
                ? "" : v.ToString();
        // A bar would split a Markdown table cell and a newline would end the row, so bars become
        // slashes and newlines become spaces. Item, quantity and source are not passed through
        // Cell.
        static string Cell(string s) => s.Replace("|", "/").Replace("\n", " ").Trim();
        // An absent, non-array or empty rows list gives "". This keeps callers treating an empty
        // string as "no bill of materials", the same result as a failed get_bom call.
        if (!bom.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array
            || rows.GetArrayLength() == 0) return "";
        var sb = new System.Text.StringBuilder(
            $"**Bill of materials - {Cell(S(bom, "assembly"))}**\n\n" +
            "| Item | Qty | Part | Description | Material | Source |\n" +
            "|---|---|---|---|---|---|\n");
        foreach (var r in rows.EnumerateArray())
        {
            string pn = S(r, "manufacturer_part_number");
            string cat = S(r, "catalogue_link");
            // A row counts as bought when it has either a manufacturer or a manufacturer part
            // number; otherwise it is "Made". Trim removes the leftover space when only one of the
            // two is present.
            string source = pn.Length > 0 || S(r, "manufacturer").Length > 0
                ? ("Bought: " + Cell(S(r, "manufacturer")) + " " + Cell(pn)).Trim()
                    + (cat.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? $" - [catalogue]({cat.Trim()})" : "")
                : "Made";
            // A blank part_number falls back to the file name without its folder or extension. For
            // example, "C:/p/Bracket.SLDPRT" becomes "Bracket".
            string part = S(r, "part_number") is { Length: > 0 } pt ? pt : Path.GetFileNameWithoutExtension(S(r, "file"));
            sb.Append($"| {S(r, "item")} | {S(r, "quantity")} | {Cell(part)} | " +
                $"{Cell(S(r, "description"))} | {Cell(S(r, "material"))} | {source} |\n");
        }
        // TrimEnd removes the last row's newline so callers can join sections without leaving a
        // blank line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>The plan's `UI:` steps - the engineer's program. Empty when the plan names none.</summary>
    internal static List<string> UiSteps(JsonElement? plan) => [.. Regex.Matches(Str(plan, "plan") ?? "",
        @"^\s*(?:\d+[.)]|[-*•])?\s*(?:\*\*)?UI:.*$", RegexOptions.Multiline).Select(m => m.Value.Trim())];

    /// <summary>
    /// A task is about to start: connect SolidWorks now, in the quiet between turns.
    /// Best-effort and background: the task it warms for is already on its way to the model.
    /// </summary>
    public void WarmUp()
    {
        // Only one warm-up runs per session. It is also skipped when the bridge is not connected,
        // since there is nothing to reach SolidWorks through.
        if (_warm is not null || !_bridge.IsConnected) return;
        // QuietUi and the background token keep the warm-up from reporting to the engineer or
        // being tied to the task's own cancellation.
        var quiet = new QuietUi(); var idle = BackgroundToken();
        _warm = Current.Task.Run(async () =>
        {
            // Exceptions are swallowed here because nothing awaits this task on the warm-up path,
            // and the task that follows connects on its own.
            try { await _bridge.EnsureSwThrottledAsync(quiet, idle, retryNow: true); }
            catch { /* best-effort - the task that follows connects on its own terms */ }
        });
    }

    private static readonly string[] LeadLocalTools =
        ["read_prd", "list_project_files", "read_project_file", "read_calculations", "request_convention_drawings",
         "search_knowledge", "read_knowledge", "knowledge_status", "read_drawing_reference", "get_model_digest",
         "find_online"];

    /// <summary>Designer/Drafter feedback that means the vision shape is approved as-is.</summary>
    private static readonly Regex VisionOk = new(
        @"^\s*(ok(ay)?|yes|yep|approved?|looks? (good|great|right)|good|great|perfect|go( ahead)?|use (this|it)|this is it|that'?s it|build( it)?|מאשר|טוב|מעולה)\b[\s.!]*$",
        RegexOptions.IgnoreCase);

    /// <summary>A paused task's resume word, at the start of the engineer's reply.</summary>
    private static readonly Regex ContinueWords = new(
        @"^\s*(?:please\s+|ok(?:ay)?[,.]?\s+|now\s+)?(continue|go on|keep going|resume|carry on|proceed|go ahead|pick up|המשך|תמשיך|להמשיך)\b[\s\S]*$",
        RegexOptions.IgnoreCase);

    /// <summary>How long a model call may stall with no event before the engineer is asked;
    /// the stop is the longest silence they are asked to tolerate.</summary>
    internal static TimeSpan StallNudge = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The stop should stay longer than the nudge, so the engineer is asked before the call is
    /// given up.
    /// </summary>
    internal static TimeSpan StallStop = TimeSpan.FromMinutes(6);

    /// <summary>How long a read-only request waits for the model's first words before telling
    /// the engineer what everyone is waiting on.</summary>
    public static TimeSpan WaitNotice { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Tools whose calls are not evidence of progress on the work.</summary>
    private static readonly HashSet<string> NotProgress = new()
    { "open_document", "close_document", "rebuild", "save_document", "export_document",
      "link_project_folder", "ui_screenshot" };

    /// <summary>Tools the lead agent calls directly.</summary>
    private static readonly string[] LeadDirectTools =
        ["read_prd", "read_calculations", "request_convention_drawings", "drawing_check", "drawing_feature_checklist",
         "get_model_context", "get_dimxpert", "search_knowledge", "read_knowledge",
         "knowledge_status", "get_dimensions", "measure", "get_mass_properties",
         "check_interference", "get_mates", "get_model_digest"];

    /// <summary>How long reading an existing part or assembly - digest or context - may take.</summary>
    public static int DigestBudgetMs { get; set; } = 120_000;

    /// <summary>How long a model call's digest reads may wait for the board.</summary>
    public static int RequestDigestBudgetMs { get; set; } = 5_000;

    /// <summary>
    /// Word boundaries keep words like "imagery" or "rendering" from matching, although "show me
    /// how" matches anywhere in the text.
    /// </summary>
    private static readonly Regex AsksForPicture =
        new(@"\b(vision|render|picture|image|concept|visuali[sz]e|mock-?up|show me (how|what))\b", RegexOptions.IgnoreCase);

    /// <summary>Winding down a finished window's pane counts against that window, not against
    /// the next one - ten seconds per leg keeps a stuck teardown from outliving the task.</summary>
    internal static TimeSpan LayoutBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Entries are keyed weakly on the message object, so marking a message here does not keep it
    /// alive after the conversation drops it.
    /// </summary>
    private static readonly ConditionalWeakTable<MessageParam, object> CompactedTable = new();

    /// <summary>
    /// The file group is optional and must end in .SLDPRT, ignoring case, so a bare "sketch X is
    /// under-defined" still matches, with only the name captured.
    /// </summary>
    private static readonly Regex OpenSketch = new(
        @"^sketch (?<name>.+?)(?: in (?<file>.+?\.SLDPRT))? is under-defined", RegexOptions.IgnoreCase);

    /// <summary>A vision-approved concept waiting on the engineer's words of approval.</summary>
    private sealed class PendingVision
    {
        public required string Id;
        public required string Request;
        public required List<UserImage> Images;
        public bool AnglesShown;
        public bool Parallel;
        public bool Approved;
        public List<UserImage> Shots = [];
        public List<UserImage> Versions = [];
        public List<string> Feedback = [];
        public List<UserImage> Angles = [];
        public List<string> AngleLabels = [];
    }

    /// <summary>Where a paused task stopped, kept so that it can be resumed.</summary>
    public sealed record ResumePoint(string Stage, string Request, List<UserImage> Images,
        JsonElement? Plan, string ApprovalNotes, UserImage? Vision, List<string> Log,
        string Summary, string Reason, List<UserImage>? Angles = null);

    /// <summary>An unresolved build plan awaiting the engineer's answer to it.</summary>
    private sealed class PendingPlan
    {
        public required string Id;
        public required string Request;
        public required List<UserImage> Images;
        public required JsonElement Plan;
        public UserImage? Vision;
        public int Version = 1;
        public readonly List<string> Discussion = [];
        public readonly List<string> Findings = [];
        public List<UserImage> VisionAngles = [];
    }

    /// <summary>One model call's result. FinalText is empty when the loop was aborted
    /// or hit its no-progress cap; Submitted holds submit_plan's input when the plan
    /// was sent for approval.</summary>
    private sealed record LoopResult(string FinalText, List<string> ToolLog,
        JsonElement? Submitted, bool Failed = false, bool Blocked = false,
        bool NoProgress = false, bool Stalled = false);

    /// <summary>An approval from the UI: the parameter values the engineer accepted,
    /// answers to the plan's open questions, and optional notes.</summary>
    public sealed partial record PlanApproval(string PlanId,
        List<(string Group, string Name, string Value)> Parameters,
        List<(string Question, string Answer)> Answers, string Notes,
        List<UserImage>? AttachedImages = null, string? FilesTarget = null,
        bool AnswersAccepted = false);
}
