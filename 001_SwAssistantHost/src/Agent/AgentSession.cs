/*
 * Holds the rule texts sent to the model for API building, cursor-driven building, review, drawing
 * copies and quick builds, plus the state the session's stages share across calls. Builder
 * reasoning effort is picked from the drawing flag, the retry count, cursor mode and the routing
 * result. A drawing review packet is fetched from the bridge, split into a JSON report and
 * captioned sheet images, and judged complete and passing. For automation authoring, the code
 * defines the save_automation tool schema, caches the tool list offered while writing an
 * automation and picks the model that does it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using Message = Anthropic.Models.Messages.Message;

namespace SwAssistant.Host.Agent;

/// <summary>
/// The plan -> build -> verify -> fix loop.
/// </summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// Builder instructions for API building: one batched execute_operations call with every plan
    /// step, repair only the first failing step, scripts only where no tool fits, and no
    /// verification passes because a separate review follows. The 40-step batch cap in the text is
    /// the same number as DirectBatch below.
    /// </summary>
    private const string BuildRules = "\nBUILD RULES: you are the BUILDER. The plan was investigated and approved; it holds every value. Do not read, measure, re-derive or second-guess anything before building.\n1. Your FIRST reply is ONE execute_operations call with ALL the plan's steps in order: each part (new_document, sketches, features, save_document with the file name from the parameters), then the assembly (new_document assembly, insert_component of each saved file, move_component/add_mate, save_document), then what else the plan lists (up to 40 steps per call - continue with the next call).\n2. The batch stops at the first failing step: fix only that step (one look-up if it needs a face/edge id), then send the remaining steps as the next batch. A step that fails twice: make the closest valid change that keeps the plan's intent, note it, go on.\n3. Build with the tools. run_csharp_script only where the plan names an operation no tool can do - never the whole build as a script (C# 5: no 'dynamic'). No studying, no verification passes - an independent check follows.\n4. Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry); in assemblies no fixed components - the base part is mated origin-to-origin (insert_component does it), every other part is mated to the base part.\nFinish with a short summary: what was built (files) and every deviation from the plan.";
    /// <summary>
    /// Builder instructions used when cursor control is on: the model works only through
    /// ui_screenshot / ui_action plus the listed read-only tools, reads each screenshot before
    /// acting, and stops and reports instead of switching back to API tools.
    /// </summary>
    internal const string CursorBuildRules = "\nCURSOR CONTROL IS ON (the engineer switched it on with the cursor button): you are the BUILDER and you work in SOLIDWORKS ONLY with your own mouse and keyboard - ui_screenshot / ui_action - the way an engineer works. The engineer is watching. Nothing is changed through the API: the modelling, document and script tools are not available to you in this mode.\n1. Take ui_screenshot, then work one action at a time: ui_action command=<swCommands_e name> opens a command or its PropertyManager (also New, Open, Save); click controls BY NAME from the screenshot's 'controls' list (or at [x,y]); type values into the focused field; confirm with enter or the OK control. Give every action a short 'purpose' - the engineer reads it at your cursor.\n2. Read each returned screenshot before the next action. If the screen is not what you expected: key escape, take a new ui_screenshot and try once more another way.\n3. The read-only tools (get_model_context, capture_views, measure, find_entities) are for looking things up and for checking the result - nothing else.\n4. A cursor step waits by itself (up to 2 minutes) for SOLIDWORKS to come to the front - never stop at the first refusal. When it still reports, after that wait, that SOLIDWORKS is not in front, or that the engineer is using the mouse, or that the action budget is used - or a step cannot be done on screen: stop and say what is done and what is left. Never switch to the API tools on your own; the engineer switches the cursor button off when they want them.\n5. Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry); in assemblies no fixed components - the base part is mated to the assembly origin, every other part to the base part.\nFinish with a short summary: what was done on screen and every deviation from the plan.";
    /// <summary>
    /// Reviewer instructions: verdict pass, fix (only for a measured deviation from the approved
    /// plan, with repair operations) or blocked, and an issue without a `measured` value is not
    /// repaired but listed for the engineer. The claims / not_tested report shape is defined here
    /// in the text.
    /// </summary>
    private const string ReviewRules = "\nREVIEW RULES: compare the result with the APPROVED PLAN (and the TARGET VISION when attached). Check each step's acceptance criterion with a few direct read-only calls (dimensions, measurements, interference, a view_model screenshot to compare with the vision). Verdict pass when the plan's steps are built and their criteria hold. Verdict fix ONLY for a concrete deviation from the plan (planned vs. found, measured) or a clear mismatch with the vision in something the plan intended, each with exact repair operations. The modelling standard is part of the plan: an under-defined or fixed sketch, a fixed component, or a part not mated to the base part is a deviation. Never ask for new investigations, more evidence than the plan's criteria, or design changes - put design concerns in summary as notes for the engineer; they do not block. Use blocked only when the plan cannot be built at all.\nMEASURE, DO NOT JUDGE BY EYE: a picture shows where to look, it does not prove anything. Before something you see becomes an issue, turn it into a measurement - verify_spec (size, volume, bodies, holes by diameter and count), measure, get_dimensions, find_entities, get_feature_tree, check_interference - and put the result in the issue's `measured`. An issue without `measured` is not repaired; it is listed for the engineer as 'to look at'. One view_model call with views ['sheet'] shows the whole part in one picture. The SPEC RECEIPT under AUTOMATIC CHECKS is already measured: do not measure those claims again.\nREPORT WHAT YOU CHECKED: `claims` = each thing you checked with status pass / fail (measured), review (seen, not measured) or unverified (could not be measured) and its evidence; `not_tested` = requirements of the request or plan you did not check. A failed or missing measurement is never a pass.";
    private Automation? _authored;
    private AutomationAsk? _authoring;
    /// <summary>
    /// Filled lazily by AutomationTools through ??=; setting it back to null makes the next call
    /// rebuild the list from the current _execDefs.
    /// </summary>
    private List<ToolUnion>? _automationTools;
    private const int AutomationTurns = 40;
    private bool _lastScriptOk;
    public const string FableModel = "claude-fable-5-1";
    private const int MaxExecutorTurns = 60;
    private const int MaxConsecutiveFailures = 4;
    private const int FullToolResults = 4;
    private const int DrawingContinuations = 4;
    private const int MaxLeadTurns = 12;
    private readonly BridgeClient _bridge;
    private readonly Dictionary<string, ILocalTool> _local;
    /// <summary>
    /// Starts as a new instance, so it is non-null at construction even though BuilderEffort reads
    /// it with ?. .
    /// </summary>
    private AppSettings _settings = new();
    private string _execSystem = "";
    private string _leadSystem = "";
    private List<ToolUnion> _execTools = new();
    private List<ToolUnion> _leadTools = new();
    private List<ToolUnion> _reviewTools = new();
    private UserImage? _vision;
    private PendingVision? _visionPending;
    private PendingVision? _parallelVision;
    /// <summary>
    /// The guide image is optional while the sample list is always present once the tuple itself is
    /// set.
    /// </summary>
    private (UserImage? Guide, List<UserImage> Samples)? _approvedVision;
    private bool _skipVision;
    private Func<JsonElement, string?>? _submitCheck;
    private bool _submitRejected;
    private bool _metered;
    private List<ToolUnion> _cursorTools = new();
    private (HashSet<string> Names, int Count) _cursorNamesCache;
    private TimeSpan _approvalWaited;
    private ResumePoint? _resume;
    private string _buildOutcome = "";

    private readonly ProjectContext? _project;
    private DateTime? _timeBoxUtc;
    private const int NoProgressTurns = 12;
    private RoutingRun? _routing;
    private bool _executorBoost;
    private bool _releaseDrawing;
    /// <summary>
    /// Static, so its value is shared by every AgentSession in the process rather than held per
    /// session.
    /// </summary>
    private static bool _toldAboutFront;
    private const int QuickLeadTurns = 6;
    private ModelInfo? _draft;
    private PendingPlan? _pending;
    private bool _forceApprovalCard;
    private string? _docTarget;
    private UsageMeter? _current;
    private List<MessageParam>? _side;
    private string? _sideSystem;
    private List<ToolUnion>? _sideTools;
    private bool _expectChanges;
    private ProviderClient? _gwClient;
    private string? _scoutSystem;
    private List<ToolUnion>? _scoutTools;
    /// <summary>
    /// Volatile so a write on one thread is seen by reads on other threads without a stale cached
    /// copy.
    /// </summary>
    private volatile bool _mainBusy;
    private string? _activeRequest;
    private (int, int) _digestsAnnounced;
    private string? _activeTitle;
    private ProviderClient? _lastClient;
    private CancellationTokenSource? _background;
    private List<string>? _resumeLog;
    private Task? _init;
    private bool _warnedNoSw;
    internal const string CommentTag = "<engineer_comment>";
    private bool _rulesPending;
    private bool _rulesUnavailable;
    private const int DirectBatch = 40;
    private string? _workingDoc;
    private bool _ownAssembly;
    private (string, string)? _requestDoc;
    private bool _newAssemblyThisRequest;
    internal const int BaselineInterferenceLimit = 60;
    private bool _noDefineTool;
    /// <summary>
    /// Planning text for requests to copy an existing drawing: the planner fills `drawing_copies`
    /// (reference plus model paths) instead of `drawing_spec` and keeps the plan to a few lines.
    /// </summary>
    internal const string DrawingCopyPlanning = "\nSAME DRAWING AS A REFERENCE: when the engineer asks for drawings \"like\", \"similar to\", \"the same as\", \"based on\" or \"duplicated\nfrom\" an existing drawing (usually the open one - it is described under ACTIVE DRAWING below; read any other open drawing with\ndrawing_read document=<title>), do NOT design a new drawing. Fill `drawing_copies` = { reference: <the reference drawing's path\nor title>, models: [<full path of each part/assembly that gets a drawing, from open_documents>] } and leave `drawing_spec` empty.\nThe app then copies the reference drawing file for each part and points its views at that part - same sheets, sheet format and\ntitle block, notes, views, scales and dimension scheme - and a builder only repairs what the other geometry does not carry\nover. Keep `plan` to a few lines (which reference, which parts, where the files go: beside each part, under the part's name).\nNever add views, sections, details, dimensions, notes or DRAFT markings the reference does not have, and never include the\nreference's own part in `models`. document_target is new_document. Ask only when it is unclear which drawing is the reference\nor which parts are meant.\n";
    /// <summary>
    /// Builder text for repairing copied drawings one at a time, limited to the listed differences,
    /// with a single drawing_compare per copy at the end and no new views, dimensions or documents.
    /// </summary>
    private const string DrawingCopyRules = "\nRULES - COPIES OF A REFERENCE DRAWING: the goal is that each copy looks like the reference drawing, for its own part.\n1. Work on one copy at a time: open_document path=<the copy's path>, repair, save_document (no file_name), then the next one.\n2. Repair ONLY what is listed under \"differences\" for that copy:\n   - dangling dimension: find the matching geometry on THIS part (find_entities document=<part title>; the message says what the\n     dimension is attached to on the reference part), make the same kind of dimension there - several positions from one end:\n     ONE drawing_dimension_chain call (style baseline or ordinate as on the reference); a single one: drawing_add_dimension -\n     then remove the dangling ones with drawing_delete_annotations filter=dangling.\n   - dangling callout: drawing_add_note with the same text, view and entity_id of the matching geometry, then delete the old one.\n   - view or annotation off the sheet / views overlapping: drawing_view (move, or scale) and drawing_move_annotations.\n   - a note that reads differently than the reference only because of the part: correct the text for this part.\n3. Never create a new drawing (no create_drawing, drawing_build, drawing_duplicate, new_document), never touch the reference\n   drawing or any part, and add nothing the reference does not have: no extra views, sections, details, dimensions, tolerances,\n   DRAFT notes or tables. drawing_check, drawing_baseline, drawing_feature_checklist and drawing_mark_draft do not apply here.\n4. When a copy's listed differences are repaired, run drawing_compare reference=<reference> drawings=[<copy path>] once.\n   A difference that is right for this part (it simply has fewer or more of a feature) stays - say so in the summary.\nFinish with one line per drawing: its path and what you changed.";
    private LessonRun? _lessonRun;
    private List<ToolUnion>? _execLive;
    private JsonObject? _partAnalysis;
    private JsonObject? _partSurvey;
    private TaskProgress? _progress;
    private RouteDecision? _route;
    private DirectRun? _preDirect;
    /// <summary>
    /// Extra quick-build text for simple parts; it starts with two newlines so it reads as a
    /// separate block when appended to a prompt.
    /// </summary>
    internal const string SimpleNote = "\n\nSIMPLE PART: there is nothing to calculate and nothing to deliberate. No CALC lines. At most 3 STEP lines. Write the first OP line right after NOTE. EXPECT only size_mm, bodies and holes (no volume or mass - you did not calculate one). ASSUME only values the request did not give, a few words each.\n";
    /// <summary>
    /// System prompt for quick build: the reply is a line protocol (NOTE, STEP, CALC, OP, EXPECT,
    /// ASSUME, DONE) in which each OP line is a complete single-line JSON operation. A lone
    /// NEEDS_PLAN line is the way out for requests that need lookups, cursor work or facts missing
    /// from the context.
    /// </summary>
    internal const string QuickSystem = "You are MightyCad, an engineer who builds in SOLIDWORKS. The engineer chose QUICK BUILD: they are waiting to see geometry appear - not a plan, not questions. You write the build as operations; every line you finish is executed in SOLIDWORKS at once, while you write the next one.\n\nOUTPUT - plain text lines and nothing else (no markdown, no code fences, no prose between the lines):\nNOTE <one or two plain sentences in the first person: what you will build and what stays unchanged>\nSTEP <the next part of the work in a few plain words, e.g. Sketch and extrude the 60 x 40 base> - before its OP lines; 3 to 7 STEP lines per build\nCALC <what is calculated> | <inputs with values and units> | <the reasoning: model chosen, simplifications> | <the equation with the numbers put in> | <result with unit and margin> | <what the design takes from it>\nOP {\"tool\":\"<tool name>\",\"arguments\":{...}}\nOP ...\nEXPECT {\"document\":\"<file name as saved>\",\"size_mm\":[a,b,c],\"bodies\":1,\"holes\":[{\"diameter_mm\":d,\"count\":n}]}\nASSUME <name>: <value> - <why, a few words>\nDONE <one or two sentences: what was built and under which file names>\n\nRULES\n- One operation per line, its JSON complete on that single line. Operations run in the order written. A later one may use a name an earlier one creates (sketch, feature, plane, saved file name) - never an id that only exists after building.\n- Use only the BUILDER TOOLS below that show an `arguments` schema, with exactly those arguments.\n- Write the first operation as early as you can - do not think the whole design through before you start; keep the order buildable.\n- Build EVERYTHING the request asks for in this one answer - nothing is left for a follow-up. Where an operation needs edges or faces (fillet, chamfer, shell), pick them with its `edges` / `faces` selector - geometry that is resolved when the step runs. A sketch or holes ON a model face: the `face` selector of create_sketch / add_holes (never an empty face_id); a plane works wherever the feature starts on one.\n- Directions are in model axes: a sketch on the Front plane is in x-y and extrudes along z; on the Top plane in x-z, along y; on the Right plane in y-z, along x.\n- A value you CALCULATE (a strength, deflection, thermal, fit, force or tolerance result) is written as a CALC line BEFORE the operations that use it - one line per calculation, the six parts separated by ' | '. The engineer reads it in the chat while the model is built: show the numbers and the thinking, never the name of a file, document or page you took a value from. The operations then use exactly the calculated values.\n- After a part's save_document write ONE EXPECT line for it: what the finished part must measure - its overall size (any order), solid bodies (1 unless separate bodies are intended), round holes by diameter and count; also volume_mm3 or mass_g when you calculated one, material, and components for an assembly. The app measures the result against it without AI, so state only what you decided.\n- Never ask. Decide every open value yourself: first from the request, then the DESIGN DEFAULTS, then engineering judgement. List each value you decided as an ASSUME line, after the operations.\n- A part: new_document, its sketches and features (named), and as its LAST operation save_document with a descriptive file_name - always. An assembly: every part built and saved first, then new_document assembly, insert_component for each, mates, save_document.\n- Modelling standard: sketches fully defined from the origin by relations and dimensions (never fixed geometry) - leave create_sketch's fully_define at its default. Assemblies: no fixed components - the first (base) part is inserted first (insert_component mates it origin to origin), every other part is mated to the base part with plane mates: 'plane:<Plane>@<Component>', where a component is the saved file name plus its instance number (Lid_60x40 -> 'Lid_60x40-1').\n- A cut through ONE wall is a blind cut a little deeper than the wall; through_all goes through everything behind it as well.\n- A bought part (fan, O-ring, gas spring, gland, insert, bearing, heat sink ...) needs a real catalogue part number and link, which you can only get by looking it up: such a request is NEEDS_PLAN.\n- A result none of the BUILDER TOOLS can produce (it needs the mouse and keyboard: a motion study, a video, a dialog option) is NEEDS_PLAN as well - it is then planned and done with cursor control. Never drop it.\n- If the request cannot be built this way - it is a question, a drawing, a change that needs a fact that is not in the context (a face or edge id, a measurement), or it is too unclear to decide - write this ONE line and stop:\nNEEDS_PLAN <why, one sentence>\n";
    private bool _quickDeclined;
    private Task? _warm;
    private DateTime _sweptAt;
    private bool _recreate;
    private string? _compareVerdict;
    private int _recreatePushes;
    private int _changesAtPush;
    internal const int MaxRecreatePushes = 8;
    internal const int RecreateReadTurns = 40;
    internal const int MaxFreshReads = 30;
    internal const int MaxRefusals = 3;
    private bool _stagedLayoutDone;
    private DrawingFlow? _companyFlow;
    private string? _companyFlowRoute;
    private JsonObject? _stagedSpec;
    private bool _stagedDimxpert;
    private string? _stagedDir;
    private WorkingDoc? _working;
    private WorkingDoc? _lastWorking;
    private bool _engineerAnswered;
    private bool _mapAnswered;
    private IAgentUi? _runUi;

    /// <summary>
    /// Returns "medium" or "low". Drawings, any retry (attempt above zero) and cursor-only mode
    /// always get "medium"; otherwise routing decides, and _routing must be non-null then or the !
    /// dereference throws.
    /// </summary>
    private string BuilderEffort(bool drawing, int attempt)
    {
        if (drawing || attempt > 0 || CursorOnly) return "medium";
        // Only routing mode "task" looks at the scenario profile: "medium" just for
        // BuildFromScratch, "low" for every other profile. Any other mode falls through to the
        // tier check.
        if (_settings?.RoutingMode == "task")
            return TaskProfiles.For(_routing!.Scenario) == TaskProfiles.BuildFromScratch ? "medium" : "low";
        // Tier 0 gives "low" and any other tier gives "medium"; e.g. tier 2 yields "medium".
        return _routing!.Tier != 0 ? "medium" : "low";
    }

    private async Task<(bool Passed, bool Complete, string Report, List<UserImage> Sheets, bool ManySheets)> DrawingPacketAsync(
        IAgentUi ui, CancellationToken ct)
    {
        // The first 8 of the 32 hex digits of a GUID in "N" format; the same id ties the tool_call
        // event here to the tool_result event emitted later.
        var id = "review_packet_" + Guid.NewGuid().ToString("N")[..8];
        // Shown in the UI as an app-initiated call with an empty input, so the engineer sees the
        // packet being gathered.
        ui.Emit(new { type = "tool_call", id, name = "drawing_review_packet", input = new { }, role = "app" });
        try
        {
            var output = FromBridge(await CallBridgeAsync("drawing_review_packet",
                JsonSerializer.SerializeToElement(new { tiles = true }), "return", ct, true, null));
            // The first text item is taken as the JSON report. First() throws when the output has
            // no text item, and the general catch below turns that into an "unavailable" result.
            var first = output.Content.OfType<TextItem>().First();
            var report = first.Text;
            var sheets = new List<UserImage>();
            string? caption = null;
            // Each later text item becomes the caption of the next image only, because the caption
            // is cleared after use. E.g. [report, "Sheet 1", img, img] captions the first image
            // "Sheet 1" and leaves the second uncaptioned; two texts in a row keep only the later
            // one.
            foreach (var item in output.Content)
            {
                if (item is TextItem text && !ReferenceEquals(item, first))
                {
                    caption = text.Text;
                }
                else if (item is ImageItem image)
                {
                    sheets.Add(new UserImage(image.MediaType, image.Base64, caption));
                    caption = null;
                }
            }
            // The report must be JSON; a parse error or a missing "complete" / "sheet_count"
            // property throws into the general catch. The document is disposed at the end of the
            // try block, so root is read only inside it.
            using var doc = JsonDocument.Parse(report);
            var root = doc.RootElement;
            // Complete means the call did not error, the report says complete, at least one image
            // came back, and captured_sheets equals sheet_count. E.g. sheet_count 3 with
            // captured_sheets 2 is incomplete. && short-circuits, so on an error result the
            // properties are never read.
            var complete = !output.IsError
                && root.GetProperty("complete").ValueKind == JsonValueKind.True
                && sheets.Count > 0
                && root.TryGetProperty("captured_sheets", out var captured)
                && captured.GetInt32() == root.GetProperty("sheet_count").GetInt32();
            // The policy check runs only for a complete packet; an incomplete one can never pass.
            var passed = complete && ReviewPolicy.DrawingCheckPasses(root);
            // Computed even for incomplete packets; the kind check keeps GetInt32 from throwing on
            // a non-number. E.g. 13 sheets gives true and 12 gives false.
            var manySheets = root.TryGetProperty("sheet_count", out var count)
                && count.ValueKind == JsonValueKind.Number && count.GetInt32() > 12;
            // Marked as an error whenever the packet did not pass, even if the bridge call
            // succeeded. The sheet images go back to the caller only, not into this UI event.
            ui.Emit(new { type = "tool_result", id, isError = !passed, text = report, images = Array.Empty<string>() });
            return (passed, complete, report, sheets, manySheets);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var note = "Drawing evidence unavailable: " + ex.Message;
            ui.Emit(new { type = "tool_result", id, isError = true, text = note, images = Array.Empty<string>() });
            return (false, false, note, new List<UserImage>(), false);
        }
    }

    public AutomationAsk? Automating { get; set; }

    /// <summary>
    /// Only name, description, category and code are required; inputs and automation_id are
    /// optional. Each input needs a name, a label and a type, and its default is a string whatever
    /// that type is.
    /// </summary>
    internal static ToolDef SaveAutomationTool()
    {
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["name"] = new JsonObject { ["type"] = "string", ["description"] = "Short, starts with a verb: 'Export every part as STEP'." },
                ["description"] = new JsonObject { ["type"] = "string", ["description"] = "One sentence: what it does and on what document." },
                ["category"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(Automations.Categories.Select(c => (JsonNode?)c).ToArray()),
                },
                ["inputs"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "The values the engineer may change per run - each declared at the top of the code with the same name.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The variable name in the code." },
                            ["label"] = new JsonObject { ["type"] = "string", ["description"] = "What the engineer sees: 'Fillet radius'." },
                            ["type"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("number", "integer", "text", "bool") },
                            ["default"] = new JsonObject { ["type"] = "string" },
                            ["unit"] = new JsonObject { ["type"] = "string", ["description"] = "mm, deg, … (optional)" },
                        },
                        ["required"] = new JsonArray("name", "label", "type"),
                    },
                },
                ["code"] = new JsonObject { ["type"] = "string", ["description"] = "The script body exactly as it ran (with its input declarations at the top)." },
                ["automation_id"] = new JsonObject { ["type"] = "string", ["description"] = "Only when changing a saved automation of the engineer's: its id (the new version replaces it)." },
            },
            ["required"] = new JsonArray("name", "description", "category", "code"),
        };
        // The last argument is the same "read" value that AutomationTools filters on; this tool is
        // appended there directly instead of passing through that filter.
        return new ToolDef("save_automation",
            "Save the script that just ran successfully as one of the engineer's automations (it then runs from the Automations list without AI). Call it once, after a successful test run, with the code exactly as it ran.",
            JsonSerializer.SerializeToElement(schema), "read");
    }

    /// <summary>
    /// Built once and cached. The list holds the read tools except ui_-prefixed ones and
    /// task_progress, plus run_csharp_script and open_document whatever their risk, plus
    /// save_automation. _execDefs must be set before the first call, and later changes to it show
    /// up only after _automationTools is reset to null.
    /// </summary>
    private List<ToolUnion> AutomationTools() =>
        _automationTools ??= BuildTools(_execDefs!
            .Where(d => (d.Risk == "read" && !d.Name.StartsWith("ui_", StringComparison.Ordinal) && d.Name != "task_progress")
                || d.Name is "run_csharp_script" or "open_document")
            .Append(SaveAutomationTool())
            .ToList());

    /// <summary>
    /// `is "task" or "auto"` is one pattern, and &amp;&amp; joins it to the health check. So in
    /// those two modes the first healthy strong builder is used, and any other mode, or no healthy
    /// strong builder, falls back to the lead model.
    /// </summary>
    private ModelInfo AutomationModel(AppSettings s)
    {
        if (s.RoutingMode is "task" or "auto" && FirstHealthy(TaskProfiles.StrongBuilder) is { } strong)
            return Models.Get(strong, null);
        return Models.Get(s.LeadModel, null);
    }
}
