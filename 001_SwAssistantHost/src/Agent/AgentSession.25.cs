/*
 * Holds the session's tuning limits, the prompt text for the builder, cursor-control, reviewer and
 * quick-build roles, and the state one conversation keeps between turns. The routing helpers pick
 * a model for each role: TaskChain gives a chain of model ids from the task profile or the route
 * decision, FirstHealthy takes the first usable one, and RouteModel falls back to TierModel's tier
 * arithmetic. The vision helpers track two target renders: one waiting for approval and a parallel
 * one approved while a build runs. DrawingPacketAsync asks the bridge for the drawing review
 * packet and turns its JSON into pass and complete flags, emitting paired tool_call and
 * tool_result events. EnableCursor changes the settings and rebuilds the executor tool lists,
 * resetting the cached cursor tools in the same step.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Protocol;

namespace SwAssistant.Host.Agent;

/// <summary>One conversation with a model working in SolidWorks through the bridge.</summary>
public sealed partial class AgentSession
{
    const int MaxExecutorTurns = 60;
    const int MaxConsecutiveFailures = 4;
    const int FullToolResults = 4;
    const int DrawingContinuations = 4;
    const int MaxLeadTurns = 12;
    const int NoProgressTurns = 12;
    const int QuickLeadTurns = 6;
    internal const int BaselineInterferenceLimit = 60;

    /// <summary>
    /// Starts with a newline so it can follow other prompt text. Its limit of 40 steps per call is
    /// the same number as DirectBatch, so change the two together.
    /// </summary>
    const string BuildRules =
        "\nBUILD RULES: you are the BUILDER. The plan was investigated and approved; it holds every value. Do not read, measure, re-derive or second-guess anything before building.\n" +
        "1. Your FIRST reply is ONE execute_operations call with ALL the plan's steps in order: each part (new_document, sketches, features, save_document with the file name from the parameters), then the assembly (new_document assembly, insert_component of each saved file, move_component/add_mate, save_document), then what else the plan lists (up to 40 steps per call - continue with the next call).\n" +
        "2. The batch stops at the first failing step: fix only that step (one look-up if it needs a face/edge id), then send the remaining steps as the next batch. A step that fails twice: make the closest valid change that keeps the plan's intent, note it, go on.\n" +
        "3. Build with the tools. run_csharp_script only where the plan names an operation no tool can do - never the whole build as a script (C# 5: no 'dynamic'). No studying, no verification passes - an independent check follows.\n" +
        "4. Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry); in assemblies no fixed components - the base part is mated origin-to-origin (insert_component does it), every other part is mated to the base part.\n" +
        "Finish with a short summary: what was built (files) and every deviation from the plan.";

    /// <summary>Cursor-control branch of the build rules: the same modelling standard and the same
    /// completeness, but the model works on screen like an engineer - there is no bridge script to
    /// run and no modelling tool to call.</summary>
    internal const string CursorBuildRules =
        "\nCURSOR CONTROL IS ON (the engineer switched it on with the cursor button): you are the BUILDER and you work in SOLIDWORKS ONLY with your own mouse and keyboard - ui_screenshot / ui_action - the way an engineer works. The engineer is watching. Nothing is changed through the API: the modelling, document and script tools are not available to you in this mode.\n" +
        "1. Take ui_screenshot, then work one action at a time: ui_action command=<swCommands_e name> opens a command or its PropertyManager (also New, Open, Save); click controls BY NAME from the screenshot's 'controls' list (or at [x,y]); type values into the focused field; confirm with enter or the OK control. Give every action a short 'purpose' - the engineer reads it at your cursor.\n" +
        "2. Read each returned screenshot before the next action. If the screen is not what you expected: key escape, take a new ui_screenshot and try once more another way.\n" +
        "3. The read-only tools (get_model_context, capture_views, measure, find_entities) are for looking things up and for checking the result - nothing else.\n" +
        "4. When a tool reports that SOLIDWORKS is not in front, that the engineer is using the mouse, or that the action budget is used - or a step cannot be done on screen: stop and say what is done and what is left. Never switch to the API tools on your own; the engineer switches the cursor button off when they want them.\n" +
        "5. Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry); in assemblies no fixed components - the base part is mated to the assembly origin, every other part to the base part.\n" +
        "Finish with a short summary: what was done on screen and every deviation from the plan.";

    /// <summary>
    /// Starts with a newline like the other rule blocks. It names the three verdict words pass, fix
    /// and blocked, and reserves fix for measured deviations from the plan, not for design
    /// opinions.
    /// </summary>
    const string ReviewRules =
        "\nREVIEW RULES: compare the result with the APPROVED PLAN (and the TARGET VISION when attached). Check each step's acceptance criterion with a few direct read-only calls (dimensions, measurements, interference, a view_model screenshot to compare with the vision). Verdict pass when the plan's steps are built and their criteria hold. Verdict fix ONLY for a concrete deviation from the plan (planned vs. found, measured) or a clear mismatch with the vision in something the plan intended, each with exact repair operations. The modelling standard is part of the plan: an under-defined or fixed sketch, a fixed component, or a part not mated to the base part is a deviation. Never ask for new investigations, more evidence than the plan's criteria, or design changes - put design concerns in summary as notes for the engineer; they do not block. Use blocked only when the plan cannot be built at all.";

    /// <summary>
    /// Sets a line-based output in which the first word marks each line's kind. A CALC line has six
    /// parts split by ' | ', and an OP line carries one complete JSON object on a single line, so
    /// each line can be acted on as soon as it ends. A lone NEEDS_PLAN line declines the quick
    /// build.
    /// </summary>
    internal const string QuickSystem =
        "You are SydaVik, an engineer who builds in SOLIDWORKS. The engineer chose QUICK BUILD: they are waiting to see geometry appear - not a plan, not questions. You write the build as operations; every line you finish is executed in SOLIDWORKS at once, while you write the next one.\n\n" +
        "OUTPUT - plain text lines and nothing else (no markdown, no code fences, no prose between the lines):\n" +
        "NOTE <one short sentence: what you are about to build>\n" +
        "CALC <what is calculated> | <inputs with values and units> | <the reasoning: model chosen, simplifications> | <the equation with the numbers put in> | <result with unit and margin> | <what the design takes from it>\n" +
        "OP {\"tool\":\"<tool name>\",\"arguments\":{...}}\n" +
        "OP ...\n" +
        "ASSUME <name>: <value> - <why, a few words>\n" +
        "DONE <one or two sentences: what was built and under which file names>\n\n" +
        "RULES\n" +
        "- One operation per line, its JSON complete on that single line. Operations run in the order written. A later one may use a name an earlier one creates (sketch, feature, plane, saved file name) - never an id that only exists after building.\n" +
        "- Use only the BUILDER TOOLS below that show an `arguments` schema, with exactly those arguments.\n" +
        "- Write the first operation as early as you can - do not think the whole design through before you start; keep the order buildable.\n" +
        "- Build EVERYTHING the request asks for in this one answer - nothing is left for a follow-up. Where an operation needs edges or faces (fillet, chamfer, shell), pick them with its `edges` / `faces` selector - geometry that is resolved when the step runs. A sketch or holes ON a model face: the `face` selector of create_sketch / add_holes (never an empty face_id); a plane works wherever the feature starts on one.\n" +
        "- Directions are in model axes: a sketch on the Front plane is in x-y and extrudes along z; on the Top plane in x-z, along y; on the Right plane in y-z, along x.\n" +
        "- A value you CALCULATE (a strength, deflection, thermal, fit, force or tolerance result) is written as a CALC line BEFORE the operations that use it - one line per calculation, the six parts separated by ' | '. The engineer reads it in the chat while the model is built: show the numbers and the thinking, never the name of a file, document or page you took a value from. The operations then use exactly the calculated values.\n" +
        "- Never ask. Decide every open value yourself: first from the request, then the DESIGN DEFAULTS, then engineering judgement. List each value you decided as an ASSUME line, after the operations.\n" +
        "- A part: new_document, its sketches and features (named), and as its LAST operation save_document with a descriptive file_name - always. An assembly: every part built and saved first, then new_document assembly, insert_component for each, mates, save_document.\n" +
        "- Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry) - leave create_sketch's fully_define at its default. Assemblies: no fixed components - the first (base) part is inserted first (insert_component mates it origin to origin), every other part is mated to the base part with plane mates: 'plane:<Plane>@<Component>', where a component is the saved file name plus its instance number (Lid_60x40 -> 'Lid_60x40-1').\n" +
        "- A cut through ONE wall is a blind cut a little deeper than the wall; through_all goes through everything behind it as well.\n" +
        "- A bought part (fan, O-ring, gas spring, gland, insert, bearing, heat sink ...) needs a real catalogue part number and link, which you can only get by looking it up: such a request is NEEDS_PLAN.\n" +
        "- A result none of the BUILDER TOOLS can produce (it needs the mouse and keyboard: a motion study, a video, a dialog option) is NEEDS_PLAN as well - it is then planned and done with cursor control. Never drop it.\n" +
        "- If the request cannot be built this way - it is a question, a drawing, a change that needs a fact that is not in the context (a face or edge id, a measurement), or it is too unclear to decide - write this ONE line and stop:\n" +
        "NEEDS_PLAN <why, one sentence>\n";

    private readonly BridgeClient _bridge;
    /// <summary>
    /// Local tools keyed by name, built once in the constructor. CursorDefs and EnableCursor test
    /// membership here to tell local tools apart from bridge tools.
    /// </summary>
    private readonly Dictionary<string, ILocalTool> _local;
    private readonly ProjectContext _project;

    /// <summary>
    /// Not readonly and not set by the constructor. CursorOnly and BuilderEffort read it with ?.
    /// and so tolerate null, while EnableCursor, TierModel and EmitRoute dereference it directly.
    /// </summary>
    private AppSettings _settings;
    private readonly List<MessageParam> _history = new();
    private string _execSystem, _leadSystem;
    private List<ToolUnion> _execTools, _leadTools, _reviewTools;

    // Target vision: the render the engineer approved, then the same design from other angles.
    private UserImage _vision;
    /// <summary>
    /// VisionSet puts these angle renders after _vision, and only when _vision is set; VisionNote
    /// tells the model that the first image wins where they disagree.
    /// </summary>
    private List<UserImage> _visionAngles = new();
    private List<UserImage> _lastVisionShots = new();
    private string _builderCatalog = "";
    /// <summary>
    /// Executor tool definitions. _cursorNames uses their count as its cache key, and EnableCursor
    /// puts _uiDefs at their front.
    /// </summary>
    private List<ToolDef> _execDefs = new();
    private List<ToolDef> _uiDefs = new();
    private List<string> _buildLog = new();
    private string _buildSummary = "";
    private HashSet<string> _leadAllowed = new();
    /// <summary>
    /// _parallelVision is a render that can be approved beside a running build. WaitingVision and
    /// IsParallelVision tell it apart from _visionPending by its Id.
    /// </summary>
    PendingVision _visionPending, _parallelVision;
    (UserImage First, List<UserImage> Angles)? _approvedVision;
    bool _skipVision;
    Func<JsonElement, string> _submitCheck;
    bool _submitRejected;
    bool _metered;
    /// <summary>
    /// Built lazily by ExecTools in cursor-only mode and set back to null by EnableCursor, so the
    /// next read rebuilds it from the current definitions.
    /// </summary>
    List<ToolUnion> _cursorTools;
    (HashSet<string>, int) _cursorNamesCache;
    TimeSpan _approvalWaited;
    ResumePoint _resume;
    string _buildOutcome;
    RoutingRun _routing;
    bool _executorBoost;
    bool _releaseDrawing;
    ModelInfo _draft;
    PendingPlan _pending;
    bool _forceApprovalCard;

    /// <summary>Messages typed while the conversation was working.</summary>
    readonly ConcurrentQueue<(string Text, string Source, IReadOnlyList<UserImage> Images)> _comments = new();
    readonly List<string> _deliveredComments = new();
    /// <summary>
    /// Local time in the yyyyMMdd-HHmmss pattern, so two sessions created within the same second
    /// get the same id. RunTrace.Append records entries under it.
    /// </summary>
    public string ConversationId { get; private set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss");

    readonly List<(string Who, string Text)> _digest = new();
    List<ToolDef> _readDefs = new();
    HashSet<string> _readAllowed = new();

    readonly ProviderClient _client = new(null);
    readonly UsageMeter _conversation = new();
    readonly List<string> _mistakes = new();

    readonly Dictionary<string, string> _layouts = new();
    /// <summary>
    /// The part-body and baseline maps compare keys without regard to case, so names that differ
    /// only in case share one entry.
    /// </summary>
    readonly Dictionary<string, JsonElement> _partBodies = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, CheckReading> _baselines = new(StringComparer.OrdinalIgnoreCase);

    readonly Dictionary<string, (DateTime At, string Plan)> _exhausted = new();

    /// <summary>
    /// These file, document and sketch sets also ignore case: adding a name that differs from an
    /// existing one only in case does not add a second entry.
    /// </summary>
    readonly HashSet<string> _ownFiles = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _madeFiles = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _changedDocs = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _madeSketches = new(StringComparer.OrdinalIgnoreCase);
    StageClock _clock = new();

    /// <summary>
    /// _settings is not assigned here, so members that dereference it must not run until it has
    /// been set.
    /// </summary>
    public AgentSession(BridgeClient bridge, ProjectContext project)
    {
        _bridge = bridge;
        _project = project;
        // ToDictionary throws if the catalog yields two tools with the same Name, so tool names
        // must be unique.
        _local = LocalToolCatalog.Create(project).ToDictionary(t => t.Name);
    }

    public bool SolidWorksToolsAvailable { get; private set; }

    string _docTarget;

    UsageMeter _current;

    List<MessageParam> _side;
    string _sideSystem;
    List<ToolUnion> _sideTools;

    bool _expectChanges;

    ProviderClient _gwClient;
    string _scoutSystem;
    List<ToolUnion> _scoutTools;

    /// <summary>
    /// Volatile so that a write from one thread is seen by reads on other threads without a lock.
    /// </summary>
    volatile bool _mainBusy;
    string _activeRequest, _activeTitle;
    (int, int) _digestsAnnounced;
    CancellationTokenSource _background;
    Task _init;
    bool _warnedNoSw;

    internal const string CommentTag = "<engineer_comment>";

    /// <summary>Largest batch the executor may plan in one call.</summary>
    const int DirectBatch = 40;

    string _workingDoc;

    bool _ownAssembly;

    (string, string)? _requestDoc;

    bool _newAssemblyThisRequest;

    bool _noDefineTool;
    RouteDecision _route;
    DirectRun _preDirect;
    bool _quickDeclined;
    Task _warm;
    DateTime _sweptAt;

    /// <summary>
    /// Effort is medium for a drawing, for any retry (attempt &gt; 0) and in cursor-only mode. In
    /// task routing it is medium only when the scenario's profile is BuildFromScratch. Otherwise it
    /// is medium when the routing tier is non-zero. For example, a first attempt at tier 0 outside
    /// task mode gives low. Past the first line this reads _routing without a null check.
    /// </summary>
    string BuilderEffort(bool drawing, int attempt)
    {
        if (drawing || attempt > 0 || CursorOnly) return "medium";
        if (_settings?.RoutingMode == "task")
            return TaskProfiles.For(_routing.Scenario) == TaskProfiles.BuildFromScratch ? "medium" : "low";
        return _routing.Tier != 0 ? "medium" : "low";
    }

    /// <summary>Asks the app for the drawing review packet: the check report and one image per sheet.</summary>
    async Task<(bool Passed, bool Complete, string Report, List<UserImage> Sheets, bool ManySheets)> DrawingPacketAsync(IAgentUi ui, CancellationToken ct)
    {
        // A short random id, eight hex characters from a GUID, that pairs the tool_call event with
        // its tool_result in the UI.
        var id = "review_packet_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ui.Emit(new { type = "tool_call", id, name = "drawing_review_packet", input = new { }, source = "app" });
        try
        {
            var output = FromBridge(await _bridge.CallToolAsync("drawing_review_packet", JsonSerializer.SerializeToElement(new { }), "return", ct));
            var report = string.Join("\n", output.Content.OfType<TextItem>().Select(x => x.Text));
            var sheets = output.Content.OfType<ImageItem>().Select(i => new UserImage(i.MediaType, i.Base64)).ToList();
            // Only the first text item is parsed as JSON. A packet with no text item, text that is
            // not JSON, or a missing "complete" property throws, and the general catch below turns
            // that into a failed, incomplete packet.
            using var doc = JsonDocument.Parse(output.Content.OfType<TextItem>().First().Text);
            var root = doc.RootElement;
            // Complete needs four things: no bridge error, complete set to true, at least one
            // sheet image, and sheet_count equal to the number of images. For example, sheet_count
            // 3 with only 2 images counts as incomplete. Because && short-circuits, sheet_count is
            // not read when an earlier test fails.
            bool complete = !output.IsError
                && root.GetProperty("complete").ValueKind == JsonValueKind.True
                && sheets.Count > 0
                && root.GetProperty("sheet_count").GetInt32() == sheets.Count;
            // The drawing check is applied only to a complete packet, so an incomplete packet
            // never passes.
            bool passed = complete && ReviewPolicy.DrawingCheckPasses(root);
            // TryGetProperty is used because the complete test may not have reached sheet_count.
            // More than 12 sheets sets the flag, so 13 does and 12 does not.
            bool manySheets = root.TryGetProperty("sheet_count", out var count)
                && count.ValueKind == JsonValueKind.Number && count.GetInt32() > 12;
            // isError here means the packet did not pass; it is not the bridge's own error flag.
            ui.Emit(new { type = "tool_result", id, isError = !passed, text = report, images = Array.Empty<string>() });
            return (passed, complete, report, sheets, manySheets);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var report = "Drawing evidence unavailable: " + ex.Message;
            ui.Emit(new { type = "tool_result", id, isError = true, text = report, images = Array.Empty<string>() });
            return (false, false, report, new List<UserImage>(), false);
        }
    }

    /// <summary>
    /// Returns the parallel vision only when id matches its Id. A null or other id falls back to
    /// _visionPending, which may itself be null.
    /// </summary>
    PendingVision WaitingVision(string id) =>
        id != null && _parallelVision?.Id == id ? _parallelVision : _visionPending;

    public bool IsParallelVision(string id) => id != null && _parallelVision?.Id == id;

    /// <summary>
    /// Acts only on the parallel vision with this id and returns false otherwise. On a match it
    /// marks the vision approved, emits a queued resolution and writes a trace line.
    /// </summary>
    public bool QueueVisionApproval(string id, IAgentUi ui)
    {
        var vision = _parallelVision;
        if (vision == null || vision.Id != id) return false;
        vision.Approved = true;
        ui.Emit(new { type = "vision_resolved", id = vision.Id, versions = vision.Versions.Count, decision = "queued", parallel = true });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0,
            "beside a running build - the design is corrected to it when the build has finished");
        return true;
    }

    /// <summary>
    /// Returns the approved parallel vision's id without clearing it, so repeated calls return the
    /// same id until the field changes.
    /// </summary>
    public string TakeQueuedVision()
    {
        var vision = _parallelVision;
        return vision != null && vision.Approved ? vision.Id : null;
    }

    public bool HasPendingVision => _visionPending != null;

    /// <summary>
    /// Returns an empty list when no vision is set, otherwise the approved render followed by its
    /// angle views.
    /// </summary>
    List<UserImage> VisionSet() =>
        _vision != null ? new[] { _vision }.Concat(_visionAngles).ToList() : new List<UserImage>();

    /// <summary>
    /// A count of 0 gives an empty string. A count of 1 gives the singular form without the angles
    /// clause. For example, 3 gives "the last 3 attached images" plus the angles clause and its
    /// rule that the first image wins.
    /// </summary>
    static string VisionNote(int count, string what)
    {
        if (count == 0) return "";
        return $"\nTARGET VISION (the last {count} attached image{(count == 1 ? "" : "s")}: the render the engineer approved"
            + (count > 1 ? ", then the same design from other angles - front, top, right side (drawn from the first image: where they disagree the first image wins)" : "")
            + "): " + what + "\n";
    }

    /// <summary>
    /// False when no settings are loaded.
    /// </summary>
    bool CursorOnly => _settings?.CursorOnly ?? false;

    /// <summary>
    /// In cursor-only mode the cursor tool list is built on first use and cached; otherwise the
    /// full executor list is returned.
    /// </summary>
    List<ToolUnion> ExecTools => CursorOnly ? _cursorTools ??= BuildTools(CursorDefs()) : _execTools;

    (HashSet<string>, int) _cursorNames
    {
        // Gives (null, 0) while no executor definitions exist. The cached set is rebuilt whenever
        // the definition count differs from the stored one, and EnableCursor's insert raises that
        // count when _uiDefs is not empty.
        get
        {
            if (_execDefs.Count == 0) return (null, 0);
            if (_cursorNamesCache.Item2 != _execDefs.Count)
                _cursorNamesCache = (CursorDefs().Select(d => d.Name).ToHashSet(), _execDefs.Count);
            return _cursorNamesCache;
        }
    }

    /// <summary>
    /// Keeps read-risk tools, ui_ tools and local tools, which leaves out every bridge tool that
    /// changes the model.
    /// </summary>
    List<ToolDef> CursorDefs() =>
        _execDefs.Where(d => d.Risk == "read" || d.Name.StartsWith("ui_") || _local.ContainsKey(d.Name)).ToList();

    /// <summary>
    /// Returns at once if cursor control is already allowed, so the UI definitions are never
    /// inserted twice.
    /// </summary>
    void EnableCursor()
    {
        if (_settings.AllowUiControl) return;
        try
        {
            // Any failure to write the settings file is swallowed, so the switch below still takes
            // effect for this session even if it is not saved.
            SettingsFile.Update(SettingsStore.FilePath, o => o["allowUiControl"] = true);
        }
        catch
        {
        }
        _settings.AllowUiControl = true;
        // After the insert, the cursor cache is cleared and both the executor tools and the
        // builder catalog are rebuilt from the new list. The catalog leaves out read-only and
        // local tools.
        _execDefs.InsertRange(0, _uiDefs);
        _cursorTools = null;
        _execTools = BuildTools(_execDefs);
        _builderCatalog = PlanSpec.Catalog(_execDefs.Where(d => d.Risk != "read" && !_local.ContainsKey(d.Name)), true);
    }

    public string LastBuildOutcome => _buildOutcome;

    public bool CanResume => _resume != null;

    /// <summary>
    /// The trimmed text must be 300 characters or fewer and must also match ContinueWords.
    /// </summary>
    public static bool IsContinue(string text) => text.Trim().Length <= 300 && ContinueWords.IsMatch(text);

    /// <summary>
    /// Only the modes "auto" and "task" count as automatic routing.
    /// </summary>
    static bool AutoMode(AppSettings s) => s.RoutingMode is "auto" or "task";

    /// <summary>
    /// The lead and executor roles take the route decision's chain when a route exists and
    /// cursor-only mode is off. The executor boost overrides that with the profile's Advanced
    /// chain. The reviewer gets Advanced only when the triage marks a drawing and _releaseDrawing
    /// is set. Any other role name gets the Scout chain.
    /// </summary>
    string[] TaskChain(string role)
    {
        var profile = TaskProfiles.For(_routing.Scenario);
        bool releaseDrawing = _routing.Triage.Drawing && _releaseDrawing;
        return role switch
        {
            "lead" => _route != null && !CursorOnly ? _route.Chain : profile.Lead,
            "draft" => TaskProfiles.Builder,
            "executor" => _executorBoost ? profile.Advanced : _route != null && !CursorOnly ? _route.Chain : profile.Executor,
            "reviewer" => releaseDrawing ? profile.Advanced : profile.Reviewer,
            _ => profile.Scout,
        };
    }

    /// <summary>
    /// Picks the first id whose provider is usable and whose health is either unknown or known to
    /// be healthy. Returns null when none qualifies.
    /// </summary>
    string FirstHealthy(string[] chain) =>
        chain.FirstOrDefault(id => Usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id, out var healthy) || healthy));

    /// <summary>
    /// The task chain is used only in task mode, with routing present and a healthy id found; in
    /// every other case the tier-based choice is used.
    /// </summary>
    ModelInfo RouteModel(string role)
    {
        if (_settings.RoutingMode == "task" && _routing != null && FirstHealthy(TaskChain(role)) is { } id)
            return Models.Get(id);
        return TierModel(role);
    }

    /// <summary>
    /// Without routing the configured executor model is used as it stands. In task mode the first
    /// healthy Builder id comes next, and the tier choice for the executor role is last.
    /// </summary>
    ModelInfo QuickPlanner(AppSettings s)
    {
        if (_routing == null) return Models.Get(s.ExecutorModel);
        if (s.RoutingMode == "task" && FirstHealthy(TaskProfiles.Builder) is { } id)
            return Models.Get(id);
        return TierModel("executor");
    }

    /// <summary>Why a drafted plan cannot be used, or null when it can.</summary>
    internal static string DraftProblem(JsonElement? plan, bool quick = true)
    {
        // Checks run in order and the first failing one gives the reason: no plan, a plan that
        // fails PlanSpec.Check, then the quick-only test for missing operations.
        if (!plan.HasValue) return "it gave no plan";
        if (PlanSpec.Check(plan.Value) != null) return "its plan cannot be run as it is";
        // Applies only to quick drafts while RequireOperations is on, for an engineering task in
        // full mode (a missing mode counts as full) with no operations.
        if (quick && PlanSpec.RequireOperations && Str(plan, "task_kind") == "engineering"
            && (Str(plan, "mode") ?? "full") == "full" && PlanOperations(plan).Count == 0)
            return "it has no build steps to run";
        return null;
    }

    /// <summary>
    /// The executor's tier is 2 when boosted. Otherwise it is the routing tier capped at 1, or at 2
    /// once there have been two or more repairs. For example, tier 2 with no repairs gives 1, and
    /// tier 2 with two repairs gives 2. The scout is always tier 0, and every other role is at
    /// least 1.
    /// </summary>
    ModelInfo TierModel(string role)
    {
        int tier = role == "executor"
            ? (_executorBoost ? 2 : Math.Min(_routing?.Tier ?? 0, (_routing?.Repairs ?? 0) >= 2 ? 2 : 1))
            : role == "scout" ? 0 : Math.Max(1, _routing?.Tier ?? 0);
        return Models.Get(AutoRouting.SelectModel(_settings, tier, role != "executor", Usable, ProviderAccess.HasKey));
    }

    void EmitRoute(IAgentUi ui, string reason)
    {
        // The routed description replaces the given reason only in task mode with a route decision
        // and cursor-only mode off. This method reads _routing without a null check.
        bool routed = _route != null && _settings.RoutingMode == "task" && !CursorOnly;
        if (routed)
            reason = $"{_route.Describe()} -> {(_draft ?? RouteModel("lead")).Label} at {_route.Effort} effort"
                + $" (chosen by {_route.By}{(_route.Seconds > 0d ? $" in {_route.Seconds:0.0} s" : "")}{(_route.Reason.Length > 0 ? ": " + _route.Reason : "")}).";
        ui.Emit(new
        {
            type = "routing",
            kind = routed ? TaskProfiles.Label(_routing.Scenario)
                : _settings.RoutingMode == "task" ? TaskProfiles.Label(_routing.Scenario) + " - " + TaskProfiles.For(_routing.Scenario).Name
                : _routing.Triage.Kind,
            tier = _routing.Tier,
            lead = (_draft ?? RouteModel("lead")).Label,
            executor = RouteModel("executor").Label,
            reviewer = RouteModel("reviewer").Label,
            repairs = _routing.Repairs,
            reason,
        });
    }

    public bool HasPendingPlan => _pending != null;

    public string? FlowOverride { get; set; }
    public bool? CursorOverride { get; set; }
}
