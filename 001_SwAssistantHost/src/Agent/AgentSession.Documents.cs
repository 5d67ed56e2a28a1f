/*
 * Handles the documents a request works on. It splits check readings into new findings and
 * pre-existing facts, saves the documents the request made or changed through the bridge, and
 * brings the requested assembly back to the front. It also fully defines under-defined sketches
 * named in findings, and reads drawing-related fields out of a plan. It feeds the active drawing's
 * reading into the model's context and starts a drawing-copy build from a fixed plan. Bridge calls
 * go through CallBridgeAsync and FromBridge, joining the text items of a result with newlines.
 * _madeFiles and _changedDocs are touched under a lock on _ownFiles, and DefineSketchesAsync adds
 * to _changedDocs before calling SaveOwnDocumentsAsync, which reads them back.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Splits a check reading into what is new since the build started and what is only a fact
    /// (findings that were already there before the build are counted, not reported).
    /// </summary>
    internal static (List<string>, List<string>) NewFindings(CheckReading now, CheckReading? before)
    {
        var fresh = new List<string>();
        var facts = now.Facts.ToList();
        // Findings are matched by their first item, case-insensitively; with no earlier reading
        // the set is empty, so every current finding counts as fresh.
        var known = before?.Findings.Select(f => f.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>();
        // Only the second item of each unmatched finding is reported, as the text the user sees.
        fresh.AddRange(now.Findings.Where(f => !known.Contains(f.Item1)).Select(f => f.Item2));
        // Findings whose key was already there are only counted, and that count becomes a single
        // fact line below.
        var carried = now.Findings.Count(f => known.Contains(f.Item1));
        if (now.Interferences > 0)
        {
            // Pairs are compared as whole strings, case-insensitively, and deduplicated so a pair
            // listed twice is reported once.
            var knownPairs = before?.Pairs.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
            var newPairs = now.Pairs.Where(p => !knownPairs.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Example: 2 interferences before and 4 now, with the same pairs listed, gives no new
            // pairs and grown = 2, so the message reports 2 new interferences and lists every
            // current pair.
            var grown = now.Interferences - (before?.Interferences ?? 0);
            // Without a baseline every interference is new, and the pair list is cut to 500
            // characters.
            if (before == null)
                fresh.Add($"{now.Interferences} interference(s) between components - "
                    + Cut(string.Join("; ", now.Pairs.Distinct()), 500));
            else if (newPairs.Count > 0 || grown > 0)
                fresh.Add($"{Math.Max(newPairs.Count, grown)} NEW interference(s) between components since the build started - "
                    + Cut(string.Join("; ", newPairs.Count > 0 ? newPairs : now.Pairs.Distinct()), 500));
            else
                facts.Add($"no new interference ({now.Interferences} were there before the build)");
        }
        if (carried > 0)
            facts.Add($"{carried} finding(s) that were there before the build are not counted (fixed components / sketches / mates of the existing model)");
        return (fresh, facts);
    }

    /// <summary>Saves every open document this request made or changed, then brings the active one back to the front.</summary>
    private async Task SaveOwnDocumentsAsync(IAgentUi ui, CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable) return;
        HashSet<string> made;
        // The names are copied under the lock so the loop below works on a fixed snapshot.
        lock (_ownFiles)
            made = _madeFiles.Concat(_changedDocs).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (made.Count == 0) return;

        // Returns null on any bridge error or exception, otherwise the parsed JSON or, when the
        // text is not JSON, the text as a JSON string; cancellation is rethrown so Stop still ends
        // the run.
        async Task<JsonNode?> CallAsync(string tool, object input)
        {
            try
            {
                var result = FromBridge(await CallBridgeAsync(tool, JsonSerializer.SerializeToElement(input), "approved", ct));
                if (result.IsError) return null;
                var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
                try { return JsonNode.Parse(text) ?? JsonValue.Create(text); }
                catch (JsonException) { return JsonValue.Create(text); }
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        var status = await CallAsync("get_status", new { });
        var activeTitle = status?["active_document"]?.GetValue<string>();
        // Without a readable active document nothing is saved, because it could not be restored
        // afterwards.
        if (activeTitle == null) return;
        var documents = status?["open_documents"] as JsonArray ?? new JsonArray();
        // A title matches a recorded name as-is or without its extension; ordering puts the active
        // title last (OrderBy is stable), so the active document is saved last and is left in
        // front.
        var titles = documents
            .Where(d => d is JsonObject)
            .Select(d => d?["title"]?.GetValue<string>() ?? "")
            .Where(t => t.Length > 0 && (made.Contains(t) || made.Contains(Path.GetFileNameWithoutExtension(t))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => string.Equals(t, activeTitle, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();
        if (titles.Count == 0) return;

        var saved = new List<string>();
        foreach (var title in titles)
        {
            var other = !string.Equals(title, activeTitle, StringComparison.OrdinalIgnoreCase);
            // save_document takes no title and saves whatever is active, so each title is opened
            // first; the active title needs reopening only when an earlier iteration switched away
            // from it, and a title that cannot be opened is skipped unsaved.
            if ((other || titles.Count > 1) && await CallAsync("open_document", new { title }) == null) continue;
            if (await CallAsync("save_document", new { }) != null) saved.Add(title);
        }
        // Puts the originally active document back in front whenever another document was brought
        // forward.
        if (titles.Any(t => !string.Equals(t, activeTitle, StringComparison.OrdinalIgnoreCase)))
            await CallAsync("open_document", new { title = activeTitle });
        if (saved.Count > 0)
        {
            // Only documents whose save call succeeded are reported, in the UI, the run trace and
            // the build log.
            ui.Emit(new { type = "activity", text = "Saved " + string.Join(", ", saved) });
            RunTrace.Append(ConversationId, "app", "-", 0, "(saved)", false, 0, string.Join(", ", saved));
            lock (_buildLog) _buildLog.Add("- save (app) → saved " + string.Join(", ", saved));
        }
    }

    /// <summary>Brings the assembly the request was asked on back to the front when the run left another document active.</summary>
    private async Task ReturnToRequestDocAsync(CancellationToken ct)
    {
        // Runs only when the request was asked on an assembly and no new assembly was made during
        // it, so a freshly built assembly stays in front.
        if (!SolidWorksToolsAvailable || _newAssemblyThisRequest
            || _requestDoc is not { } asked || asked.Item2 != "assembly")
            return;
        try
        {
            var result = FromBridge(await CallBridgeAsync("get_active_doc", JsonSerializer.SerializeToElement(new { }), "approved", ct));
            // A non-JSON reply makes Parse throw, and the catch below turns that into doing
            // nothing.
            var title = result.IsError ? null
                : JsonNode.Parse(string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text)))?["title"]?.GetValue<string>();
            // Nothing to do when the title is unknown or the asked assembly is already active.
            if (title == null || string.Equals(title, asked.Item1, StringComparison.OrdinalIgnoreCase)) return;
            await CallBridgeAsync("open_document", JsonSerializer.SerializeToElement(new { title = asked.Item1 }), "approved", ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>Under-defined sketches named by the findings, grouped by the file they are in ("" for the active part).</summary>
    internal static Dictionary<string, List<string>> OpenSketches(IEnumerable<string> findings)
    {
        // Keys are compared case-insensitively, so findings naming the same file in different case
        // share one list.
        var byFile = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var finding in findings)
        {
            var match = OpenSketch.Match(finding);
            if (!match.Success) continue;
            // The "file" group is optional in the OpenSketch pattern; without it the sketch
            // belongs to the active part, keyed by "".
            var file = match.Groups["file"].Success ? match.Groups["file"].Value.Trim() : "";
            if (!byFile.TryGetValue(file, out var names))
                byFile[file] = names = new List<string>();
            names.Add(match.Groups["name"].Value.Trim());
        }
        return byFile;
    }

    /// <summary>Fully defines the sketches the checks found under-defined, file by file, without a model call.</summary>
    private async Task<bool> DefineSketchesAsync(Measured measured, IAgentUi ui, CancellationToken ct)
    {
        // _noDefineTool latches once the bridge reports the define_sketches tool as unknown, so
        // later runs skip the attempt.
        if (_noDefineTool || !SolidWorksToolsAvailable || !measured.Ran) return false;
        var open = OpenSketches(measured.Findings);
        if (open.Count == 0) return false;

        // Unlike the helper in SaveOwnDocumentsAsync, this one keeps the error text so each
        // failure shows up in the summary.
        async Task<(JsonNode? Node, string Text, bool Error)> CallAsync(string tool, object input)
        {
            try
            {
                var result = FromBridge(await CallBridgeAsync(tool, JsonSerializer.SerializeToElement(input), "approved", ct));
                var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
                if (result.IsError) return (null, text, true);
                try { return (JsonNode.Parse(text), text, false); }
                catch (JsonException) { return (null, text, false); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return (null, tool + " failed: " + ex.Message, true); }
        }

        // The same id ties the tool_call event to the tool_result event emitted at the end.
        var id = "define_" + Guid.NewGuid().ToString("N")[..8];
        var count = open.Values.Sum(v => v.Count);
        ui.Emit(new { type = "tool_call", id, name = "define_sketches", input = new { sketches = count }, role = "app" });
        ui.Emit(new { type = "activity", text = $"Fully defining {count} sketch(es) from the origin (no AI)" });
        // The front document is remembered so it can be restored, and entries keyed "" are defined
        // in it.
        var front = (await CallAsync("get_active_doc", new { })).Node?["title"]?.GetValue<string>();
        var lines = new List<string>();
        var defined = 0;
        var current = front;
        foreach (var (file, names) in open)
        {
            var target = file.Length > 0 ? file : front;
            // A document is opened only when it differs from the one last made active; if it fails
            // to open, that file is recorded and skipped.
            if (target != null && !string.Equals(target, current, StringComparison.OrdinalIgnoreCase)
                && (await CallAsync("open_document", new { title = target })).Error)
            {
                lines.Add((file.Length > 0 ? file : "active part") + ": could not be opened");
                continue;
            }
            if (target != null) current = target;
            var (node, text, error) = await CallAsync("define_sketches", new { sketches = names });
            if (error)
            {
                // "nknown" matches both "Unknown" and "unknown"; together with the tool name this
                // marks the tool as missing, and the loop stops since no other file can succeed.
                if (text.Contains("define_sketches", StringComparison.OrdinalIgnoreCase)
                    && (text.Contains("nknown", StringComparison.Ordinal) || text.Contains("not found", StringComparison.OrdinalIgnoreCase)))
                    _noDefineTool = true;
                lines.Add((file.Length > 0 ? file : "active part") + ": " + text);
                if (_noDefineTool) break;
                continue;
            }
            // A reply without still_under_defined counts as nothing defined; example: 3 names with
            // still_under_defined 1 adds 2 to defined.
            var still = node?["still_under_defined"]?.GetValue<int>() ?? names.Count;
            defined += names.Count - still;
            var shown = file.Length > 0 ? file : node?["document"]?.GetValue<string>() ?? "active part";
            lines.Add($"{shown}: {names.Count - still} of {names.Count} sketch(es) fully defined");
            lock (_ownFiles)
                _changedDocs.Add(Path.GetFileNameWithoutExtension(file.Length > 0 ? file : node?["document"]?.GetValue<string>() ?? ""));
        }
        if (front != null)
            await CallAsync("open_document", new { title = front });
        var summary = string.Join("; ", lines);
        // The combined result is an error only when no sketch at all got fully defined.
        ui.Emit(new { type = "tool_result", id, isError = defined == 0, text = summary, images = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "app", "-", 0, "define_sketches", defined == 0, 0, summary);
        lock (_buildLog) _buildLog.Add("- define_sketches (app) → " + summary);
        // Saving happens only when at least one sketch changed, and the return value tells the
        // caller the same.
        if (defined > 0)
            await SaveOwnDocumentsAsync(ui, ct);
        return defined > 0;
    }

    /// <summary>
    /// Keeps the first n characters and marks the cut with an ellipsis; shorter strings pass
    /// unchanged.
    /// </summary>
    private static string Cut(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    /// <summary>The drawing spec's open items, one line each, with their basis and approver.</summary>
    internal static string DraftOpenItems(JsonElement? plan)
    {
        // Returns "" unless the plan is an object holding a drawing_spec object with an open_items
        // array.
        if (plan is not { ValueKind: JsonValueKind.Object } p
            || !p.TryGetProperty("drawing_spec", out var spec) || spec.ValueKind != JsonValueKind.Object
            || !spec.TryGetProperty("open_items", out var items) || items.ValueKind != JsonValueKind.Array)
            return "";
        // Non-object items are skipped, and non-string fields read as "", so a malformed item
        // still yields a line.
        return string.Join("\n", items.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).Select(i =>
        {
            string Str(string key) =>
                i.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var why = string.Join("; ", new[] { Str("basis"), Str("approver") }.Where(x => x.Length > 0));
            // Example: basis "B" and no approver give "- item: proposed (B)"; with neither, the
            // parenthesis is left out.
            return $"- {Str("item")}: {Str("proposed")}{(why.Length > 0 ? " (" + why + ")" : "")}";
        }));
    }

    /// <summary>The assumed parameters and the answers chosen for open questions, for the reply's end.</summary>
    private static string Assumptions(JsonElement plan)
    {
        // Keeps only parameters whose fourth field is "assumed"; the fifth field is appended as a
        // note only when non-empty, and TrimEnd drops the space an empty third field would leave.
        var lines = Params(plan).Where(p => p.Item4 == "assumed")
            .Select(p => $"- {p.Item1}: {p.Item2} {p.Item3}{(p.Item5.Length > 0 ? " - " + p.Item5 : "")}".TrimEnd())
            .ToList();
        // An open question with no chosen answer is reported as answered by "my own judgement".
        lines.AddRange(Questions(plan).Select(q =>
            "- " + q.Item1 + " I went with: " + (q.Item2.Length > 0 ? q.Item2 : "my own judgement")));
        // With nothing assumed the reply gets no extra section at all.
        return lines.Count == 0 ? ""
            : "\n\n**Assumptions I made** (tell me which to change):\n" + string.Join("\n", lines);
    }

    /// <summary>The plan's drawing_copies: a reference drawing and the distinct models to copy it for.</summary>
    internal static (string source, List<string> targets)? DrawingCopies(JsonElement? plan)
    {
        if (plan is not { ValueKind: JsonValueKind.Object } p
            || !p.TryGetProperty("drawing_copies", out var copies) || copies.ValueKind != JsonValueKind.Object)
            return null;
        // A missing or non-string reference becomes "", but the copies are still returned when
        // models exist.
        var reference = copies.TryGetProperty("reference", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString()!.Trim() : "";
        // Model names are trimmed, blanks dropped and duplicates removed case-insensitively.
        var models = copies.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Array
            ? m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        // Without any model there is nothing to copy, so null is returned even when a reference is
        // given.
        return models.Count == 0 ? null : (reference, models);
    }

    /// <summary>When the active document is a drawing, its full reading for the model's context.</summary>
    private async Task<string> ActiveDrawingAsync(string context, CancellationToken ct)
    {
        // Skipped entirely unless drawing_read is among the allowed reads.
        if (!_readAllowed.Contains("drawing_read")) return "";
        try
        {
            // context is JSON with active_document and open_documents; the active document counts
            // as a drawing only when an open-document entry with that exact title has type
            // "drawing".
            using var doc = JsonDocument.Parse(context);
            var root = doc.RootElement;
            var active = root.TryGetProperty("active_document", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            if (active == null || !root.TryGetProperty("open_documents", out var documents) || documents.ValueKind != JsonValueKind.Array)
                return "";
            var isDrawing = documents.EnumerateArray().Any(d => d.ValueKind == JsonValueKind.Object
                && d.TryGetProperty("title", out var title) && title.GetString() == active
                && d.TryGetProperty("type", out var type) && type.GetString() == "drawing");
            if (!isDrawing) return "";
            var result = FromBridge(await CallBridgeAsync("drawing_read", JsonSerializer.SerializeToElement(new { }), "return", ct));
            if (result.IsError) return "";
            var text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
            // The reading is capped at 24000 characters, and the note tells the model where the
            // rest can be read.
            return "\nACTIVE DRAWING (read by the app just now: every sheet, view, dimension, note and title-block field - this is what 'the open drawing' means; do not read it again):\n"
                + (text.Length > 24000 ? text[..24000] + "… (cut - drawing_read gives the rest)" : text) + "\n";
        }
        catch (OperationCanceledException) { throw; }
        catch { return ""; }
    }

    /// <summary>
    /// Copies one reference drawing for several models: builds a fixed plan for the copies
    /// and runs the build on it.
    /// </summary>
    /// <param name="reference">The standards drawing to copy.</param>
    /// <param name="models">Each model's own .sldprt to receive a copy.</param>
    public async Task CopyDrawingsAsync(
        string reference, IReadOnlyList<string> models,
        IAgentUi ui, CancellationToken ct)
    {
        // Per-run state is reset before connecting, so nothing from an earlier request leaks into
        // this build.
        _runUi = ui;
        _resume = null;
        NewWorkingDocument();
        _progress = null;
        var request = $"The same drawing as {Path.GetFileName(reference)} "
            + $"for {string.Join(", ", models.Select(Path.GetFileName))}.";
        StartLessonRun(request, drawing: true);
        _clock = new StageClock();
        _clock.Mark("getting ready");
        ui.Emit(new { type = "activity", text = "Connecting to SOLIDWORKS" });
        var (client, s) = await PrepareAsync(ui, ct, true);
        var meter = _current = new UsageMeter();
        // The fixed plan carries drawing_copies in the same shape DrawingCopies reads, so the
        // build sees the same copy list as a planned request.
        var plan = JsonSerializer.SerializeToElement(new
        {
            mode = "full",
            task_kind = "drawing",
            document_target = "new_document",
            plan = "Copy the reference drawing " + reference
                + " for each part and point its views at the part; repair only what differs.",
            drawing_copies = new { reference, models },
        });
        // Routing exists only in auto mode; in "task" routing mode a scenario is also detected
        // from the request, the active document type and the plan.
        _routing = AutoMode(s) ? new RoutingRun(AutoRouting.Triage(request)) : null;
        if (_routing is { } r) { r.Refine(plan); if (s.RoutingMode == "task") r.Scenario = TaskProfiles.Detect(request, await ActiveTypeAsync(ct), plan); }
        _activeRequest = request;
        // The finally block clears the active request and ends it even when the build fails or is
        // cancelled.
        try { await BuildAsync(client, s, meter, ui, request, [], plan, approvalNotes: null, ct); }
        finally { _activeRequest = null; EndRequest(ui, meter, request); }
    }

    /// <summary>One app-run tool call, shown in the same progress surface a model's own call uses.</summary>
    async Task<(bool failed, string text)> AppToolAsync(string name, object? input, string mode, IAgentUi ui, CancellationToken ct)
    {
        // The id pairs this call's tool_call and tool_result events in the UI.
        var id = name + "_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name, input, role = "app" });
        var started = Stopwatch.StartNew();
        string text; bool error;
        try
        {
            var result = FromBridge(await CallBridgeAsync(name,
                JsonSerializer.SerializeToElement(input), mode, ct));
            text = string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text));
            error = result.IsError;
        }
        catch (OperationCanceledException) { throw; }      // do not start the next model call after Stop
        catch (Exception ex) { text = name + " failed: " + ex.Message; error = true; }
        ui.Emit(new { type = "tool_result", id, isError = error, text, images = Array.Empty<string>() });
        // The elapsed time recorded in the trace covers the bridge call only.
        RunTrace.Append(ConversationId, "app", "-", 0, name, error, started.ElapsedMilliseconds, text);
        return (error, text);
    }

    /// <summary>One sheet's verdict line as the build log keeps it.</summary>
    private static string CopyLine(string model, string saved, bool error, string detail) =>
        "- drawing_duplicate (app) [" + Path.GetFileName(model) + "] → " + (error ? "ERROR " + detail : "saved " + saved);

    /// <summary>Starts this request's lesson run (when lessons are on) and clears the per-request analysis.</summary>
    private void StartLessonRun(string request, bool drawing)
    {
        // The per-request analysis is cleared before the lessons check, so it is reset even when
        // lessons are off.
        _partAnalysis = null;
        _companyFlow = null;
        if (!LessonsEnabled)
        {
            _lessonRun = null;
            return;
        }
        // The lesson kinds depend on both the request text and whether this is a drawing run.
        _lessonRun = new LessonRun(request, Lessons.KindsFor(request, drawing));
        _lessonClock.Restart();
    }
}
