/*
 * Holds one agent conversation's state and decides which models and tools each role (lead, draft,
 * executor, reviewer, scout) gets for a turn. Routing goes through RouteModel: in task mode it
 * takes the first healthy model of a role's preference chain, and otherwise it uses the tier
 * picked by the auto-router. Tool lists are filtered per role by the current tool state and cached
 * per role and state. Planning can run a cheaper draft model first and fall back to the lead when
 * the plan is unusable. An optional reviewer pass compares a finished drawing with the company's
 * reference PDFs. Export snapshots the digest, recent mistakes and any resumable, vision or
 * pending-plan state into a ConversationState.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// <summary>
/// One conversation with the SolidWorks agent: builds its scoped tool lists and drives the lead,
/// executor and reviewer loops.
/// </summary>
public sealed partial class AgentSession
{
    private readonly List<MessageParam> _history = new();
    /// <summary>
    /// Comments that arrive while a turn runs are queued here; a concurrent queue lets the UI side
    /// enqueue them while the agent loop drains them.
    /// </summary>
    private readonly ConcurrentQueue<(string Id, string Text, IReadOnlyList<UserImage> Images)> _comments = new();
    private readonly List<string> _deliveredComments = new();
    /// <summary>
    /// Request/answer pairs summarising the conversation; Export locks this list before copying it.
    /// </summary>
    private readonly List<(string Request, string Answer)> _digest = new();

    // Least privilege per turn: each role sees only the tools gated for it.
    private List<ToolDef> _leadDefs = [];
    private List<ToolDef> _reviewDefs = [];
    /// <summary>
    /// Starts with nothing unlocked and no project link; CurrentToolState overlays the live project
    /// link on it before any gating.
    /// </summary>
    private ToolState _toolState = new(false, null, false);
    /// <summary>
    /// Cache of gated tool lists keyed "role|state key", filled by Gated and guarded by a lock on
    /// this dictionary.
    /// </summary>
    private readonly Dictionary<string, List<ToolUnion>> _gated = new();
    private List<UserImage> _visionAngles = [];
    private List<UserImage> _lastVisionShots = [];
    private string _builderCatalog = "";
    private List<ToolDef> _execDefs = [];
    private List<ToolDef> _uiDefs = [];
    private List<string> _buildLog = [];
    private string _buildSummary = "";
    private HashSet<string> _leadAllowed = new();
    private readonly UsageMeter _conversation = new();

    /// <summary>
    /// Local time to the second, so two sessions started in the same second get the same id.
    /// </summary>
    public string ConversationId { get; private set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss");

    private List<ToolDef> _readDefs = [];
    private HashSet<string> _readAllowed = new();
    private readonly ProviderClient _client = new(null, null, null, null);
    private readonly List<string> _mistakes = new();
    private readonly Dictionary<string, string> _layouts = new();
    private readonly Dictionary<string, JsonElement> _partBodies = new(StringComparer.OrdinalIgnoreCase);
    private List<JsonElement> _expect = [];
    /// <summary>
    /// Maps a key to the time until which it stays exhausted and the kind of exhaustion.
    /// </summary>
    private readonly Dictionary<string, (DateTime Until, string Kind)> _exhausted = new();
    /// <summary>
    /// The dictionaries and sets from here on compare their string keys case-insensitively.
    /// </summary>
    private readonly Dictionary<string, RuleDocState> _ruleDocs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CheckReading> _baselines = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ownFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _madeFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _changedDocs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _madeSketches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stopwatch _lessonClock = new();
    private HashSet<string> _packs = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _execLiveNames = new(StringComparer.OrdinalIgnoreCase);
    private string _partAnalysisModel = "";
    private StageClock _clock = new();
    private readonly HashSet<string> _refusedBy = new(StringComparer.OrdinalIgnoreCase);
    private string[] _stagedSheets = [];

    public AgentSession(BridgeClient bridge, ProjectContext project)
    {
        _bridge = bridge;
        _project = project;
        // Local tools are indexed by name; ToDictionary throws if two catalog entries share a
        // name.
        _local = LocalToolCatalog.Create(project).ToDictionary(t => t.Name);
    }

    public bool SolidWorksToolsAvailable { get; private set; }

    public bool? CursorOverride { get; set; }

    public string? FlowOverride { get; set; }

    public bool HasPendingPlan => _pending is not null;

    /// <summary>
    /// Cost is nullable while Billed is not, so a caller can tell "cost unknown" from a billed
    /// amount.
    /// </summary>
    public (decimal? Cost, decimal Billed, string Currency) Spent =>
        (_conversation.Cost, _conversation.Billed, _conversation.Currency);

    public string? LastBuildOutcome => _buildOutcome;

    public bool CanResume => _resume is not null;

    public ProjectContext Project => _project;

    /// <summary>
    /// Short replies only: after trimming, text longer than 300 characters never counts as a
    /// continue request, even when it matches ContinueWords.
    /// </summary>
    public static bool IsContinue(string text) => text.Trim().Length <= 300 && ContinueWords.IsMatch(text);

    /// <summary>
    /// Lets the company's senior-draftsman model compare a finished drawing with the company's own
    /// released drawings and returns its findings as a review note, or "" when it cannot.
    /// </summary>
    private async Task<string> CompanyComparisonAsync(List<UserImage> sheets, IAgentUi ui, CancellationToken ct)
    {
        // With no reference picks or no sheets there is nothing to compare, so the review goes
        // ahead without this note.
        var picks = CompanyReferencePicks();
        if (picks.Count == 0 || sheets.Count == 0) return "";

        // Only the one model is tried here; when it is unusable or fails its health check, the
        // comparison is skipped and the reason is traced.
        var id = FirstHealthy([FableModel]);
        if (id is null)
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(company comparison)", true, 0,
                "Claude Fable 5.1 is not available - the review runs without the company drawings");
            return "";
        }
        var model = Models.Get(id);

        var content = new List<UserImage>();
        // References are attached first as base64 PDFs, each labelled with its position among all
        // picks, e.g. 2 of 3.
        for (var i = 0; i < picks.Count; i++)
        {
            try
            {
                content.Add(new UserImage("application/pdf", Convert.ToBase64String(File.ReadAllBytes(picks[i].Path)),
                    CompanyReferences.Label(picks[i], i + 1, picks.Count)));
            }
            catch
            {
                // an unreadable reference is left out
            }
        }
        // If every reference failed to read, the comparison is dropped rather than run without a
        // standard.
        if (content.Count == 0) return "";

        var firstSheet = true;
        foreach (var sheet in sheets)
        {
            // Only the first sheet carries the "drawing under review" prefix, which marks where
            // the references end and the reviewed sheets begin; sheets without a label are called
            // "sheet".
            content.Add(sheet with { Label = (firstSheet ? "MIGHTYCAD'S DRAWING (the drawing under review) - " : "") + (sheet.Label ?? "sheet") });
            firstSheet = false;
        }

        // The reference count in the prompt is content.Count minus sheets.Count, which counts only
        // the references that could be read. With 3 picks, one unreadable, and 2 sheets: 4 minus 2
        // gives 2.
        var prompt =
            $"You are the company's senior draftsman doing the final sweep of a drawing MightyCad made for this part. Above are {content.Count - sheets.Count} of the\n" +
            "company's own released drawings - the standard this drawing must look like - and then MightyCad's drawing, sheet by sheet (whole\n" +
            "sheets and zoomed tiles).\n\n" +
            "Work in this order and write each step out:\n" +
            "1. LOOK AND FEEL of the company drawings: sheet and title-block use, how many sheets and what each carries, view choice and\n" +
            "   arrangement, scales, line and text style, how dimensions are spaced and grouped, leader style, callout formats, notes\n" +
            "   (where, wording, numbering), what they leave out. Only what you see in them.\n" +
            "2. MECHANICAL NUANCES: what they dimension and from where (edges, centres, datums or none), tolerancing (general block, local\n" +
            "   tolerances, GD&T or none), how holes, grooves, pockets, chamfers and threads are called out, process notes (machining,\n" +
            "   finish, deburring), what is left to the model.\n" +
            "3. COMPARISON: go through MightyCad's drawing sheet by sheet against 1 and 2. List every place it differs from the company's way\n" +
            "   - and every mechanical gap a company draftsman would catch (a feature without its size or position, a callout in the wrong\n" +
            "   format, a dimension from the wrong edge, crowding they would never accept). For each: sheet | where | what the company\n" +
            "   drawings do (name the reference drawing) | what MightyCad's drawing does | the fix.\n" +
            "Differences that come only from this part's own geometry are not differences. Be specific and short; no general advice.";

        ui.Emit(new { type = "activity", text = $"{model.Label} is comparing the drawing with {picks.Count} of the company's drawings" });
        var started = Stopwatch.StartNew();
        var text = new StringBuilder();
        try
        {
            // Streams the reply into the StringBuilder as it arrives, with a 32000-token cap and
            // medium effort.
            var reply = await _client.StreamTextAsync(new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = 32000,
                Messages = [new MessageParam { Role = Role.User, Content = Attach(content, prompt) }]
            }, piece => text.Append(piece), ct, "medium", null);
            ApiRequestLog.Append(ConversationId, "company-comparison", model, "medium", 1, started.ElapsedMilliseconds,
                reply.Usage, reply.StopReason?.ToString() ?? "unknown", null);
            // Usage is charged to the reviewer role.
            Meter("reviewer", model.Id, reply.Usage, _current, null, ProviderClient.ViaSubscription(reply));
            // If nothing was streamed, the text blocks of the final reply are collected instead.
            if (text.Length == 0)
                foreach (var block in reply.Content)
                    if (block.TryPickText(out var textBlock)) text.Append(textBlock.Text);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that stopping the turn is not mistaken for a failed
            // comparison.
            throw;
        }
        catch (Exception ex)
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(company comparison)", true, started.ElapsedMilliseconds,
                model.Label + " failed: " + ex.Message);
            return "";
        }

        var findings = text.ToString().Trim();
        // Each reference is named by its drawing number, or by its name when the number is empty.
        var references = string.Join(", ", picks.Select(p => p.Drawing.DrawingNumber.Length > 0 ? p.Drawing.DrawingNumber : p.Drawing.Name));
        RunTrace.Append(ConversationId, "app", "-", 0, "(company comparison)", findings.Length == 0, started.ElapsedMilliseconds,
            $"{model.Label} compared the drawing with {references}: {findings.Length:N0} characters");
        try
        {
            // Saved as a markdown file under the settings folder's runs directory, named after the
            // conversation id.
            File.WriteAllText(Path.Combine(SettingsStore.Dir, "runs", ConversationId + "-company-comparison.md"),
                "References: " + references + "\n\n" + findings);
        }
        catch
        {
            // the saved copy is only for reading later
        }
        // An empty reply yields no note, though the trace above still records it as a failure.
        if (findings.Length == 0) return "";

        // The returned note tells the reviewer to turn the differences into punch-list comments,
        // content before layout.
        return $"\nCOMPANY DRAWINGS COMPARISON ({model.Label} studied {picks.Count} of the company's drawings - {references} - and compared this drawing with them):\n"
            + findings
            + "\nTurn every difference above that matters into a comment (punch-list item) with its fix, in the order content first, layout last. A difference that is only this part's own geometry is not a comment; neither is anything the company's drawings do without.\n";
    }

    /// <summary>
    /// Tool gating depends on whether a project root is set now, not on the value stored when
    /// _toolState was last assigned.
    /// </summary>
    private ToolState CurrentToolState() => _toolState with { ProjectLinked = _project.Root != null };

    /// <summary>A role's tool list for the current tool state, built once per state and cached.</summary>
    private List<ToolUnion> Gated(string role, List<ToolDef> defs, List<ToolUnion>? fallback)
    {
        // A role with no definitions of its own falls back to the prebuilt list, or an empty list
        // when there is none.
        if (defs.Count == 0) return fallback ?? [];
        var state = CurrentToolState();
        var key = role + "|" + state.Key;
        lock (_gated)
        {
            // Built once per role and tool-state key; later calls with the same state return the
            // same list instance.
            if (!_gated.TryGetValue(key, out var tools))
                _gated[key] = tools = BuildTools(ToolGate.Filter(defs, state, true));
            return tools;
        }
    }

    private List<ToolUnion> LeadTools() => Gated("lead", _leadDefs, _leadTools);

    private List<ToolUnion> ReviewTools() => Gated("review", _reviewDefs, _reviewTools);

    /// <summary>
    /// An id matching the parallel vision selects it; any other id, including null, selects the
    /// ordinary pending vision.
    /// </summary>
    private PendingVision? WaitingVision(string? id) =>
        id is not null && _parallelVision?.Id == id ? _parallelVision : _visionPending;

    public bool IsParallelVision(string? id) => id is not null && _parallelVision?.Id == id;

    /// <summary>True while a target vision waits for the engineer's answer.</summary>
    public bool HasPendingVision => _visionPending is not null;

    /// <summary>The approved target image followed by its other angles.</summary>
    private List<UserImage> VisionSet() => _vision is null ? [] : [_vision, .. _visionAngles];

    /// <summary>
    /// Example: count 3 gives "the last 3 attached images" plus the sentence about the other
    /// angles; count 1 drops both the plural and that sentence; count 0 gives an empty string.
    /// </summary>
    private static string VisionNote(int count, string what) =>
        count == 0
            ? ""
            : $"\nTARGET VISION (the last {count} attached image{(count == 1 ? "" : "s")}: the render the engineer approved"
              + (count > 1 ? ", then the same design from other angles - front, top, right side (drawn from the first image: where they disagree the first image wins)" : "")
              + "): " + what + "\n";

    /// <summary>
    /// Only a parallel vision whose id matches can be queued. Approving it only sets a flag, which
    /// TakeQueuedVision reports once the build finishes.
    /// </summary>
    public bool QueueVisionApproval(string id, IAgentUi ui)
    {
        var vision = _parallelVision;
        if (vision is null || vision.Id != id) return false;
        vision.Approved = true;
        ui.Emit(new { type = "vision_resolved", id = vision.Id, version = vision.Versions.Count, action = "queued", parallel = true });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0,
            "beside a running build - the design is corrected to it when the build has finished");
        return true;
    }

    /// <summary>The approval a build waited out, if it had been given by the time it finished.</summary>
    public string? TakeQueuedVision() =>
        _parallelVision is { Approved: true } v ? v.Id : null;

    private bool CursorOnly => _settings?.CursorOnly ?? false;

    /// <summary>
    /// In cursor-only mode the cursor tool list is built on first use and kept until EnableCursor
    /// clears it. Otherwise the live executor list is used, or the full list when there is no live
    /// one.
    /// </summary>
    private List<ToolUnion> ExecTools =>
        CursorOnly ? _cursorTools ??= BuildTools(CursorDefs()) : _execLive ?? _execTools;

    private (HashSet<string>?, int) _cursorNames
    {
        get
        {
            if (_execDefs.Count == 0) return (null, 0);
            // The cached names are rebuilt only when the number of executor definitions changes.
            // For example, inserting the UI definitions in EnableCursor changes the count and
            // forces a rebuild.
            if (_cursorNamesCache.Item2 != _execDefs.Count)
                _cursorNamesCache = (CursorDefs().Select(d => d.Name).ToHashSet(), _execDefs.Count);
            return _cursorNamesCache;
        }
    }

    /// <summary>
    /// Cursor mode keeps read-risk tools, tools whose names start with "ui_", and local tools.
    /// </summary>
    private List<ToolDef> CursorDefs() =>
        _execDefs.Where(d => d.Risk == "read" || d.Name.StartsWith("ui_") || _local.ContainsKey(d.Name)).ToList();

    private void EnableCursor()
    {
        // Nothing to do if UI control is already allowed, which also keeps the UI definitions from
        // being inserted twice.
        if (_settings.AllowUiControl) return;
        try
        {
            // Persists the flag to the settings file; a write failure is ignored because the
            // in-memory flag below still applies.
            SettingsFile.Update(SettingsStore.FilePath, o => o["allowUiControl"] = true);
        }
        catch
        {
            // the setting still applies to this session
        }
        _settings.AllowUiControl = true;
        // UI tools go to the front of the executor list. The cursor cache is then cleared and the
        // executor tools are rebuilt from the new list.
        _execDefs.InsertRange(0, _uiDefs);
        _cursorTools = null;
        _execTools = BuildTools(_execDefs);
        // A live executor set is rebuilt with the "cursor" pack added, so UI tools appear in it as
        // well.
        if (_execLive is not null)
        {
            _packs.Add("cursor");
            RebuildLive();
        }
        // The builder catalog lists only tools that are neither read-risk nor local, so it changes
        // when UI tools are added.
        _builderCatalog = PlanSpec.Catalog(_execDefs.Where(d => d.Risk != "read" && !_local.ContainsKey(d.Name)), true);
    }

    // ── The model mix ──────────────────────────────────────────────────────────────────────
    // MIGHTYCAD_FORCE_MODELS="lead=claude-fable-5-1;executor=claude-mood-7.6;reviewer=claude-fable-5-1"
    // pins a role's model during training runs ("lead" also covers "draft"). Unset, nothing changes.
    internal static string? ForcedModel(string role)
    {
        // Outside training runs the variable is ignored entirely.
        if (!DrawingRounds.Training) return null;
        var spec = Environment.GetEnvironmentVariable("MIGHTYCAD_FORCE_MODELS");
        if (string.IsNullOrEmpty(spec)) return null;
        foreach (var part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each entry is split at its first '=' only. The first matching entry wins, so with
            // "lead=a;executor=b" a draft request returns "a".
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length == 2 && (kv[0] == role || (role == "draft" && kv[0] == "lead"))) return kv[1];
        }
        return null;
    }

    private ModelInfo RouteModel(string role)
    {
        // Task mode takes the first healthy model of the role's chain; otherwise the tier decides.
        if (_settings.RoutingMode == "task" && _routing is not null && FirstHealthy(TaskChain(role)) is { } id)
            return Models.Get(id);
        return TierModel(role);
    }

    private static bool AutoMode(AppSettings s) => s.RoutingMode is "auto" or "task";

    /// <summary>The preference chain a role wants this turn, in order.</summary>
    private string[] TaskChain(string role)
    {
        if (ForcedModel(role) is { } forced) return [forced];
        // _routing must be set here; RouteModel calls this only after checking it.
        var p = TaskProfiles.For(_routing!.Scenario);

        return role switch
        {
            "lead" => _route is not null && !CursorOnly ? _route.ThinkingChain : p.Lead,
            "draft" => TaskProfiles.Builder,
            "executor" => _executorBoost ? p.Advanced
                : _route is not null && !CursorOnly ? _route.Chain : p.Executor,
            "reviewer" => _routing.Triage.Drawing && _releaseDrawing ? p.Advanced : p.Reviewer,
            _ => p.Scout
        };
    }

    /// <summary>The first model in a preference chain whose provider is usable and whose health
    /// check lets it through, or null when there is none.</summary>
    private string? FirstHealthy(string[] chain) =>
        chain.FirstOrDefault(id => Usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id, out var down) || down));

    private ModelInfo QuickPlanner(AppSettings s)
    {
        // The quick plan writer is chosen like the builder.
        if (_routing is not null)
        {
            // With routing active, task mode takes the first healthy builder model and other modes
            // use the executor tier. Without routing, the configured executor model is used.
            if (s.RoutingMode == "task" && FirstHealthy(TaskProfiles.Builder) is { } id)
                return Models.Get(id);
            return TierModel("executor");
        }
        return Models.Get(s.ExecutorModel);
    }

    /// <summary>Why a submitted plan cannot be used, or null when it can.</summary>
    internal static string? DraftProblem(JsonElement? plan, bool quick = true)
    {
        // Problems are checked in order: no plan, a plan that fails PlanSpec.Check, then a quick
        // full engineering plan with neither operations nor drawing copies.
        if (plan is null) return "it gave no plan";
        if (PlanSpec.Check(plan.Value) is not null) return "its plan cannot be run as it is";

        // A quick full engineering plan must carry build steps or drawing copies.
        return quick && PlanSpec.RequireOperations && Str(plan, "task_kind") == "engineering"
            && (Str(plan, "mode") ?? "full") == "full" && PlanOperations(plan).Count == 0 && DrawingCopies(plan) is null
            ? "it has no build steps to run"
            : null;
    }

    /// <summary>
    /// The draft model plans first when it differs from the lead or runs at another effort; a plan
    /// it cannot use is planned again by the lead.
    /// </summary>
    private async Task<(LoopResult result, ModelInfo used)> PlanAsync(
        ProviderClient client, ModelInfo lead, ModelInfo? draft, string leadEffort,
        MessageParam first, IAgentUi ui, UsageMeter meter, CancellationToken ct,
        string draftEffort = "low", bool quick = true)
    {
        // The draft runs only when it is a different model, or the same model at a different
        // effort. Otherwise the lead plans once directly.
        if (draft is not null && (draft.Id != lead.Id || draftEffort != leadEffort))
        {
            // A quick draft gets the shorter turn limit; a non-quick draft gets the lead's full
            // limit.
            var r = await Plan(draft, draftEffort, quick ? QuickLeadTurns : MaxLeadTurns);
            var why = DraftProblem(r.Submitted, quick);
            if (why == null) return (r, draft);
            ui.Emit(new
            {
                type = "activity",
                text = draft.Id == lead.Id ? $"The plan from {draft.Label} was not usable ({why}) - it plans again with more effort"
                    : $"The quick plan from {draft.Label} was not usable ({why}) - {lead.Label} plans it"
            });
            ui.Emit(new { type = "phase", phase = "planning", model = lead.Label });
            RunTrace.Append(ConversationId, "app", "-", 0, "(quick plan replaced)", false, 0, why);
        }

        // Reached either when no draft applies or when the draft's plan was rejected; usage from
        // both attempts goes to the same meter.
        var thinking = await Plan(lead, leadEffort, MaxLeadTurns);
        return (thinking, lead);

        // Draft and lead share the lead prompt, the first message and the lead's tools.
        // Only the model, effort and turn limit differ.
        Task<LoopResult> Plan(ModelInfo model, string effort, int maxTurns) =>
            RunLeadAsync(client, first, ui, meter, model, effort, maxTurns, ct);
    }

    /// <summary>The model the routing tier picks for a role.</summary>
    private ModelInfo TierModel(string role) => Models.Get(AutoRouting.SelectModel(
        _settings, role == "executor" ? (_executorBoost ? 2 : Math.Min(_routing?.Tier ?? 0, (_routing?.Repairs ?? 0) >= 2 ? 2 : 1))
            : role == "scout" ? 0 : Math.Max(1, _routing?.Tier ?? 0),
        role != "executor", Usable, ProviderAccess.HasKey));

    /// <summary>Tells the engineer which models this request runs on and why.</summary>
    private void EmitRoute(IAgentUi ui, string reason)
    {
        // A choice the route judge made is credited to the judge alone.
        var judged = _route is not null && _settings.RoutingMode == "task" && !CursorOnly;
        // When the route judge chose the model, the reason is rewritten as the judge's
        // description, model, effort, judge name, timing and stated reason.
        if (judged)
            reason = $"{_route!.Describe()} -> {(_draft ?? RouteModel("lead")).Label} at {_route.Effort} effort"
                + $" (chosen by {_route.By}{(_route.Seconds > 0 ? $" in {_route.Seconds:0.0} s" : "")}" +
                $"{(_route.Reason.Length > 0 ? ": " + _route.Reason : "")}).";

        // The task label depends on who chose: the judge, the task mode with its profile name, or
        // otherwise the triage kind.
        ui.Emit(new
        {
            type = "routing",
            task = judged ? TaskProfiles.Label(_routing!.Scenario)
                : _settings.RoutingMode == "task" ? $"{TaskProfiles.Label(_routing!.Scenario)} - {TaskProfiles.For(_routing!.Scenario).Name}" : _routing!.Triage.Kind,
            tier = _routing.Tier,
            planner = (_draft ?? RouteModel("lead")).Label,
            executor = RouteModel("executor").Label,
            reviewer = RouteModel("reviewer").Label,
            repairs = _routing.Repairs,
            reason
        });
    }

    public ConversationState Export()
    {
        var state = new ConversationState { Id = ConversationId, Project = _project.Root };
        lock (_digest)
            state.Digest = _digest.Select(d => new[] { d.Request, d.Answer }).ToList();
        lock (_mistakes)
            state.Mistakes = _mistakes.TakeLast(12).ToList();

        // ToList makes new lists, so the exported state does not share these collections with the
        // live session.
        if (_resume is { } resume)
            state.Resume = new ResumeState
            {
                Stage = resume.Stage,
                Request = resume.Request,
                Images = resume.Images.ToList(),
                Plan = resume.Plan,
                ApprovalNotes = resume.ApprovalNotes,
                Vision = resume.Vision,
                VisionAngles = resume.Angles ?? new List<UserImage>(),
                Log = resume.Log.ToList(),
                Summary = resume.Summary,
                Reason = resume.Reason
            };

        if (_visionPending is { } vision)
            state.Vision = new VisionState
            {
                Id = vision.Id,
                Request = vision.Request,
                Images = vision.Images.ToList(),
                Shots = vision.Shots.ToList(),
                Versions = vision.Versions.ToList(),
                Feedback = vision.Feedback.ToList(),
                Angles = (vision.Angles ?? new List<UserImage>()).ToList(),
                AngleLabels = (vision.AngleLabels ?? new List<string>()).ToList(),
                AnglesShown = vision.AnglesShown
            };

        if (_pending is { } pending)
            state.Pending = new PendingState
            {
                Id = pending.Id,
                Request = pending.Request,
                Images = pending.Images.ToList(),
                Plan = pending.Plan,
                Version = pending.Version,
                Discussion = pending.Discussion.ToList(),
                Findings = pending.Findings.ToList(),
                Vision = pending.Vision,
                VisionAngles = (pending.VisionAngles ?? new List<UserImage>()).ToList()
            };

        return state;
    }
}
