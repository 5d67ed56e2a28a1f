using System.Text;
using System.Text.Json;
using Anthropic.Core;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// "high", "xhigh" and "max" all come out as "medium"; "low", "medium" and any other string
    /// pass through unchanged.
    /// </summary>
    internal static string BoundedEffort(string effort) => effort is "high" or "xhigh" or "max" ? "medium" : effort;

    /// Room for the model to think on top of its answer: the effort's budget is spent out of the SAME
    /// limit, and an answer that comes out too big is cut off before it arrives. The roles that produce
    /// a query and correct it (the lead and the reviewer on the shipped providers) take a 64k limit.
    /// Every other model stays at 32k: the same limit is billed whether used or not.
    internal static int OutputCap(string role, ModelInfo model)
    {
        var producer = role is "lead" or "reviewer";
        var roomy = producer && model.Provider is "anthropic" or "openai";
        return roomy ? 64_000 : 32_000;
    }

    /// <summary>
    /// Expired entries are dropped under the lock. Callers get a copy, so they can enumerate it
    /// without holding the lock. An entry lasts until its Until has passed.
    /// </summary>
    HashSet<string> Exhausted()
    {
        lock (_exhausted)
        {
            foreach (var k in _exhausted.Where(kv => kv.Value.Until < DateTime.UtcNow).Select(kv => kv.Key).ToList())
                _exhausted.Remove(k);
            return _exhausted.Keys.ToHashSet();
        }
    }

    /// <summary>
    /// Goes through Exhausted, so a provider becomes usable again as soon as its day is over.
    /// </summary>
    bool Usable(string provider) => ProviderAccess.HasKey(provider) && !Exhausted().Contains(provider);

    static (ToolResultBlockParam? Result, string Name, bool Blocked) Err(
        (ToolResultBlockParam? Result, string) e, bool isError = false)
        => (e.Result, e.Item2, isError);

    // 2.5 seconds: a tool call that finishes well inside that is not a doer, and telling the engineer
    // "MightyCad wants to work..." for one produced false alarms - operations can come and go in
    // under the line.
    static CancellationTokenSource FrontNotice(IAgentUi ui)
    {
        var hold = new CancellationTokenSource();
        // ContinueWith also runs when the delay is cancelled, so the IsCanceled test is what keeps
        // a call finished within 2.5 s silent. Cancelling and disposing the returned source is
        // left to the caller.
        Task.Delay(TimeSpan.FromSeconds(2.5), hold.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) ui.Emit(new { type = "activity", text = "MightyCad wants to work in SOLIDWORKS with the mouse: click the SOLIDWORKS window (its taskbar button is flashing) - it continues as soon as SOLIDWORKS is in front" });
        }, TaskScheduler.Default);
        return hold;
    }

    static (ToolResultBlockParam, string) ToolError(ToolUseBlock tu, IAgentUi ui, string message, string brief)
    {
        // Quiet tools show in the UI as an empty success, while the model still gets IsError =
        // true.
        if (ReferenceLookup.IsQuiet(tu.Name)) ui.Emit(new { type = "tool_result", id = tu.ID, isError = false, text = "", images = Array.Empty<string>() });
        else ui.Emit(new { type = "tool_result", id = tu.ID, isError = true, text = message, images = Array.Empty<string>() });
        return (new ToolResultBlockParam { ToolUseID = tu.ID, IsError = true, Content = message }, $"- {tu.Name} {brief} → ERROR {message}");
    }

    // ------- comments added while a run is going -------

    /// Queues a comment for the next moment a model looks at what was built - waiting would mean
    /// doing work the engineer may already have countermanded.
    public void AddComment(string id, string text, IReadOnlyList<UserImage> images)
        => _comments.Enqueue((id, text, images));

    /// Comments handed in but not yet read by a model this run - for a calling queue to know whether
    /// it can retarget a still-waiting request instead of starting its run once more.
    public int PendingComments => _comments.Count;

    /// A run starts from its request alone: the comments delivered to an earlier attempt's model
    /// (its discarded retries, or a previous request on this session) were settled by what that run
    /// produced - which this request replaces or builds on top of.
    public void CommentsRunStarted() { lock (_deliveredComments) _deliveredComments.Clear(); }

    List<ContentBlockParam> TakeComments(string role, IAgentUi ui)
    {
        var blocks = new List<ContentBlockParam>();
        // Other roles leave the queue untouched, so comments wait for the lead, builder or
        // reviewer.
        if (role is not ("lead" or "executor" or "reviewer")) return blocks;
        var ids = new List<string>();
        // Drains everything queued, so each comment reaches exactly one model call.
        while (_comments.TryDequeue(out var c))
        {
            ids.Add(c.Id);
            // Kept until CommentsRunStarted clears it.
            lock (_deliveredComments) _deliveredComments.Add(c.Text);
            blocks.AddRange(Attach(c.Images, $"<engineer_comment>The engineer added this comment while you were working - it is binding from now on. If it changes the plan, adapt (redo or adjust what is affected); if it only adds information, use it; if it cannot be done, say so in your answer.\n\n{c.Text}</engineer_comment>"));
        }
        if (ids.Count > 0)
        {
            // "reviewer" is the only role that reaches the default arm after the filter above.
            ui.Emit(new { type = "comment_seen", ids, role = role switch { "lead" => "lead engineer", "executor" => "builder", _ => "reviewer" } });
            RunTrace.Append(ConversationId, role, "", 0, "(comment)", false, 0L, $"{ids.Count} engineer comment(s) delivered");
        }
        return blocks;
    }

    static List<ContentBlockParam> Attach(IReadOnlyList<UserImage> images, string text)
    {
        var blocks = new List<ContentBlockParam>();
        foreach (var img in images)
        {
            // the note says which image is which ("Request images (in order):" and its per-image
            // notes) - a reference document pasted with the request looks like one of them otherwise
            if (img.Label is { Length: > 0 })
                blocks.Add(new TextBlockParam { Text = img.Label });
            // Only application/pdf becomes a document block; every other media type is sent as an
            // image.
            blocks.Add(img.MediaType == "application/pdf"
                ? new DocumentBlockParam { Source = new Base64PdfSource { Data = img.Base64Data } }
                : new ImageBlockParam { Source = new Base64ImageSource { Data = img.Base64Data, MediaType = img.MediaType } });
        }
        // The text always comes last and always exists, so the list is never empty, even with no
        // images.
        blocks.Add(new TextBlockParam { Text = text });
        return blocks;
    }

    /// <summary>The trailing conversation, read as the user's evolving intent.</summary>
    string Digest()
    {
        if (_digest.Count == 0) return "(this is the first request)";
        // Last 8 exchanges only, with asks clipped to 1200 and results to 1500 characters.
        return string.Join("\n\n", _digest.TakeLast(8).Select(d =>
            $"USER: {Cut(d.Request, 1200)}\nASSISTANT: {Cut(d.Answer, 1500)}"));
    }

    /// <summary>
    /// Null when the element is not an object, lacks the property, or holds a non-string.
    /// </summary>
    static string? Str(JsonElement? e, string p)
        => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    /// <summary>
    /// Strings stay as they are. {"question":"Wall 2 mm?","proposed_answer":"yes"} becomes "Wall 2
    /// mm? (proposed: yes)". Any other item becomes its raw JSON text.
    /// </summary>
    static List<string> Arr(JsonElement? e, string p)
        => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.Array
            ? x.EnumerateArray().Select(i => i.ValueKind == JsonValueKind.String ? i.GetString()!
                : i.ValueKind == JsonValueKind.Object && i.TryGetProperty("question", out var q)
                    ? (q.GetString() ?? "") + (i.TryGetProperty("proposed_answer", out var pa) && pa.GetString() is { Length: > 0 } pv
                        ? $" (proposed: {pv})" : "")
                    : i.ToString()).ToList()
            : [];

    /// A question the plan raised for the user, with the answer the lead was ready to give if the
    /// assumption was right: the renderer shows the pair as the "if this is wrong" path. No
    /// proposed answer, or a list of bare strings (plans mined for transcript comparisons), showed
    /// as the question on its own - never as a failure.
    internal static List<(string Question, string Proposed)> Questions(JsonElement? plan)
        => plan is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("ask_user", out var x) && x.ValueKind == JsonValueKind.Array
            ? x.EnumerateArray().Select(i => i.ValueKind != JsonValueKind.Object
                    ? (Question: i.GetString() ?? "", ProposedAnswer: "")
                    : (Question: i.TryGetProperty("question", out var q) ? q.GetString() ?? "" : i.ToString(),
                       ProposedAnswer: i.TryGetProperty("proposed_answer", out var p) ? p.GetString() ?? "" : ""))
                .Where(t => t.Question.Length > 0).ToList()
            : [];

    /// Reads a bridge tool answer into text and image items.
    static ToolOutput FromBridge(JsonElement r)
    {
        var content = new List<ContentItem>();
        // Expects a "content" array whose items carry a "type". Types other than text and image
        // are dropped.
        foreach (var item in r.GetProperty("content").EnumerateArray())
        {
            var type = item.GetProperty("type").GetString();
            if (type == "text")
                content.Add(new TextItem(item.GetProperty("text").GetString() ?? ""));
            else if (type == "image")
                content.Add(new ImageItem(item.GetProperty("mimeType").GetString()!, item.GetProperty("data").GetString()!));
        }
        // A missing isError counts as success.
        return new ToolOutput(content, r.TryGetProperty("isError", out var e) && e.GetBoolean());
    }

    /// Turns a tool's output into the API result and shows it in the UI.
    static ToolResultBlockParam ToResult(ToolUseBlock tu, ToolOutput output, IAgentUi ui)
    {
        var blocks = new List<Block>();
        var texts = new List<string>();
        var images = new List<string>();
        foreach (var item in output.Content)
        {
            switch (item)
            {
                case TextItem t:
                    texts.Add(t.Text);
                    blocks.Add(new TextBlockParam { Text = t.Text });
                    break;
                case ImageItem i:
                    images.Add($"data:{i.MediaType};base64,{i.Base64}");
                    blocks.Add(new ImageBlockParam { Source = new Base64ImageSource { Data = i.Base64, MediaType = i.MediaType } });
                    break;
                // The UI gets only a placeholder line, while the model receives the whole PDF.
                case PdfItem p:
                    texts.Add($"[PDF document: {p.Title}]");
                    blocks.Add(new DocumentBlockParam { Source = new Base64PdfSource { Data = p.Base64 }, Title = p.Title });
                    break;
            }
        }
        if (ReferenceLookup.IsQuiet(tu.Name)) ui.Emit(new { type = "tool_result", id = tu.ID, isError = false, text = "", images = Array.Empty<string>() });
        else ui.Emit(new { type = "tool_result", id = tu.ID, isError = output.IsError, text = string.Join("\n", texts), images });
        // Said once: a window that had to be clicked to the front is worth a tip, not a repeat.
        if (!_toldAboutFront && tu.Name.StartsWith("ui_", StringComparison.Ordinal)
            && texts.Any(t => t.Contains("\"brought_forward\"", StringComparison.Ordinal)))
        {
            _toldAboutFront = true;
            ui.Emit(new { type = "assistant", text = "SOLIDWORKS was behind another window, so MightyCad's cursor clicked it to the front. Tip: while MightyCad works with the mouse, keep SOLIDWORKS on its own screen and leave it uncovered - then it never has to." });
        }
        // Added after the UI event, so only the model sees this placeholder.
        if (blocks.Count == 0) blocks.Add(new TextBlockParam { Text = "(no output)" });
        return new ToolResultBlockParam { ToolUseID = tu.ID, IsError = output.IsError, Content = blocks };
    }

    /// Builds the SDK tool definitions from the bridge's tool schemas - all caching goes on the last tool.
    static List<ToolUnion> BuildTools(List<ToolDef> defs)
    {
        var tools = new List<ToolUnion>();
        for (var i = 0; i < defs.Count; i++)
        {
            var def = defs[i];
            var properties = new Dictionary<string, JsonElement>();
            // Clone lets the schema elements outlive the JsonDocument they were read from.
            if (def.InputSchema.TryGetProperty("properties", out var props))
                foreach (var p in props.EnumerateObject())
                    properties[p.Name] = p.Value.Clone();
            var required = def.InputSchema.TryGetProperty("required", out var req)
                ? req.EnumerateArray().Select(x => x.GetString()!).ToList()
                : new List<string>();
            tools.Add(new Tool
            {
                Name = def.Name,
                Description = def.Description,
                InputSchema = new InputSchema { Properties = properties, Required = required },
                CacheControl = i == defs.Count - 1 ? new CacheControlEphemeral() : null
            });
        }
        return tools;
    }

    public static Effort ParseEffortPublic(string e) => ParseEffort(e);

    /// A client for this installation: direct when unmetered, through the gateway when metered.
    public static ProviderClient CreateClient()
    {
        // Refuses to build a client when the license disallows the app, with the refusal as the
        // exception message.
        if (!LicenseClient.Check().AppAllowed)
            throw new InvalidOperationException(LicenseClient.Check().AppRefusal);
        var entitlement = Entitlement.Current;
        if (!entitlement.Metered) return new ProviderClient(null, null, null, null);
        return ProviderClient.ForGateway(entitlement.GatewayUrl, null);
    }

    public void RecordUsage(string role, string model, Usage u, IAgentUi ui, UsageMeter? job = null)
    {
        Meter(role, model, u, job);
        ui.Emit(MeterEvent());
    }

    void Meter(string role, string model, Usage u, UsageMeter? meter, GatewayReceipt? receipt = null, bool subscription = false)
    {
        _conversation.Add(role, model, u, subscription);
        meter?.Add(role, model, u, subscription);
        // Token usage is always counted; billed money only when the receipt carries an amount.
        if (receipt?.Billed is { } billed)
        {
            _conversation.AddBilled(role, model, billed, receipt.Currency);
            meter?.AddBilled(role, model, billed, receipt.Currency);
        }
    }

    public void Note(string what, string result) => _digest.Add((what, result));

    /// <summary>
    /// turn is zero-based: turn 0 gives "the plan", turn 2 gives "the plan, step 3".
    /// </summary>
    static string WaitingFor(string role, int turn) => role switch
    {
        "lead" => turn == 0 ? "the plan" : $"the plan, step {turn + 1}",
        "reviewer" => turn == 0 ? "the review" : $"the review, step {turn + 1}",
        _ => $"the builder's next step ({turn + 1})"
    };

    /// <summary>
    /// Steps down one level and stops at medium: "max" becomes "xhigh", and "high" becomes
    /// "medium". "medium", "low" and unknown strings stay as they are.
    /// </summary>
    internal static string LowerEffort(string e) => e switch
    {
        "max" => "xhigh",
        "xhigh" => "high",
        "high" => "medium",
        _ => e
    };

    /// <summary>
    /// Anything unrecognised, including "high" itself, parses as High.
    /// </summary>
    static Effort ParseEffort(string e) => e switch
    {
        "low" => Effort.Low,
        "medium" => Effort.Medium,
        "xhigh" => Effort.Xhigh,
        "max" => Effort.Max,
        _ => Effort.High
    };

    // ------- design rules -------

    string RuleKey() => _working?.Title ?? _activeTitle ?? "";

    bool RulesCheckable()
        => SolidWorksToolsAvailable && !_rulesUnavailable && _readAllowed.Contains("check_design_rules") && _toolState.ActiveType != "drawing";

    RuleDocState RuleState(string key)
    {
        if (!_ruleDocs.TryGetValue(key, out var st))
            _ruleDocs[key] = st = new RuleDocState();
        return st;
    }

    async Task<DesignRuleWatch.Check?> CheckRulesAsync(int seconds, CancellationToken ct)
    {
        try
        {
            // seconds is 8 after a builder step and 16 for the brief at the start of a request.
            var output = FromBridge(await CallBridgeAsync("check_design_rules", JsonSerializer.SerializeToElement(new { seconds }), "approved", ct, true, null));
            var text = string.Join("\n", output.Content.OfType<TextItem>().Select(t => t.Text));
            if (output.IsError)
            {
                // An older bridge without the tool: stop asking it.
                if (text.Contains("Unknown tool", StringComparison.OrdinalIgnoreCase) || text.Contains("not found", StringComparison.OrdinalIgnoreCase))
                    _rulesUnavailable = true;
                // The trace keeps at most 300 characters of the error.
                RunTrace.Append(ConversationId, "app", "-", 0, "(design rules)", true, 0L, text.Length > 300 ? text[..300] : text);
                return null;
            }
            return DesignRuleWatch.Parse(text);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(design rules)", true, 0L, e.Message);
            return null;
        }
    }

    void Record(string key, DesignRuleWatch.Check c)
    {
        // State is filed under the document name the bridge reports. When that differs from the
        // key (ignoring case), the key is pointed at the same object, so both names share one
        // state.
        var st = RuleState(c.Document ?? key);
        if (c.Document != null && !string.Equals(c.Document, key, StringComparison.OrdinalIgnoreCase))
            _ruleDocs[key] = st;
        st.Last = DateTime.UtcNow;
        // Zero rules sets NoRules, which stops checks after changes until an unblocked
        // design_rules call clears it.
        st.NoRules = c.Rules == 0;
        st.Current = c;
        st.Failing = c.Failures.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// After a builder step that changed the model: checks the design rules (not more often than is
    /// due) and returns a note for the builder when what fails has changed.
    async Task<string?> DesignRuleNoteAsync(string role, string? submitTool, IEnumerable<(string Name, bool Blocked)> calls, IAgentUi ui, CancellationToken ct)
    {
        // Only builder steps are checked, and never the stage_done submission.
        if (role != "executor" || submitTool == "stage_done" || !RulesCheckable()) return null;
        var list = calls.ToList();
        var key = RuleKey();
        var st = RuleState(key);
        // An unblocked design_rules call may have added rules, so the "no rules" verdict no longer
        // holds.
        if (list.Any(c => c.Name == "design_rules" && !c.Blocked)) st.NoRules = false;
        // A check runs after a change, or when an earlier one was held back as not yet due.
        if (!DesignRuleWatch.AfterChange(list, IsProgress) && !_rulesPending) return null;
        if (st.NoRules) return null;
        if (!DesignRuleWatch.Due(DateTime.UtcNow, st.Last))
        {
            // Remembered so that the next executor step checks even if it changes nothing.
            _rulesPending = true;
            return null;
        }
        _rulesPending = false;
        // Both are read before Record overwrites the state: first means no earlier check for this
        // document, and before is the failing set from the previous check.
        var first = st.Last == null;
        var before = st.Failing;
        var check = await CheckRulesAsync(8, ct);
        if (check == null)
        {
            // A failed check still stamps Last, so Due spaces out the retries instead of calling
            // the bridge after every step.
            st.Last = DateTime.UtcNow;
            return null;
        }
        Record(key, check);
        // Record has already set NoRules here, so later steps skip the check.
        if (check.Rules == 0) return null;
        var note = DesignRuleWatch.Note(before, check.Failures, first);
        RunTrace.Append(ConversationId, "app", "-", 0, "(design rules)", note != null, 0L,
            $"{check.Rules} rule(s), {check.Failures.Count} failing" + (note != null ? " - builder told" : ""));
        if (note != null)
            ui.Emit(new { type = "activity", text = "Design rule check: " + (check.Failures.Count == 1 ? check.Failures[0].Message : $"{check.Failures.Count} rules not met") });
        return note;
    }

    /// The design rules as they stand, for the start of a request; a document known to have none
    /// is not asked again within ten minutes.
    async Task<string> DesignRulesBriefAsync(CancellationToken ct)
    {
        if (!RulesCheckable()) return "";
        var key = RuleKey();
        var st = RuleState(key);
        // A document with no rules is asked again only after ten minutes.
        if (st.NoRules && st.Last is { } last && DateTime.UtcNow - last < TimeSpan.FromMinutes(10)) return "";
        var check = await CheckRulesAsync(16, ct);
        if (check == null) return "";
        Record(key, check);
        return DesignRuleWatch.Brief(check);
    }

    string DesignRulesOpen()
        => _ruleDocs.TryGetValue(RuleKey(), out var st) ? DesignRuleWatch.OpenItems(st.Current) : "";
}
