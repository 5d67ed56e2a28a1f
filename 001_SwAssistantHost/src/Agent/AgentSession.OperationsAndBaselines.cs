/*
 * Runs a planned list of bridge operations directly, reads the active document's checks, and
 * tracks which files, sketches and documents this request's tool calls touched, so that findings
 * already present can be told apart from new ones. PlanOperations extracts the steps, and
 * RunPlanOperationsAsync vets all of them against the document target before executing them as
 * solo steps or batches. NoteOperation fills _ownFiles, _madeFiles and _madeSketches under a lock
 * on _ownFiles, and ForeignBaseline and OwnSketch read those sets. EnsureBaselineAsync stores one
 * baseline ReadChecksAsync reading per document title in _baselines, while SpecReceiptAsync
 * measures each _expect entry through verify_spec and turns the reply into CheckLine rows.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>The operations of a planned build routine that are run in code instead of through the
    /// model. Only objects carrying a string "tool" count as steps; anything else in "operations" is
    /// ignored. A plan that is not an object with an "operations" array yields no step.</summary>
    internal static List<JsonElement> PlanOperations(JsonElement? plan)
    {
        // Each condition must hold in turn: the plan must be an object, "operations" must exist,
        // and it must be an array; failing any of them falls through to the empty list.
        if (plan is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("operations", out var ops) && ops.ValueKind == JsonValueKind.Array)
            return ops.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.Object
                && o.TryGetProperty("tool", out var t) && t.ValueKind == JsonValueKind.String).ToList();
        // Callers rely on Count, so an empty list rather than null is returned for every unusable
        // plan.
        return new List<JsonElement>();
    }

    /// <summary>Run the planned operations on the bridge: solo steps one at a time, the rest in
    /// consecutive runs of at most 40. Every operation is first checked against the document target,
    /// and a refused one stops the run before anything executes. The run stops at the first failed
    /// operation or failed batch, handing what is left back to the model.</summary>
    private async Task<DirectRun> RunPlanOperationsAsync(JsonElement plan, IAgentUi ui, CancellationToken ct)
    {
        var ops = PlanOperations(plan);
        // With no steps or no SolidWorks tools, the result reports zero done out of ops.Count with
        // both flags false and no error or remaining text.
        if (ops.Count == 0 || !SolidWorksToolsAvailable)
            return new DirectRun(false, false, 0, ops.Count, "", "", false);
        // All operations are vetted before any is executed, so a refusal at step 5 still leaves
        // steps 1 to 4 unrun and hands back the whole plan via RemainingOperations(0).
        for (var i = 0; i < ops.Count; i++)
        {
            // _docTarget is reread for every operation.
            var target = _docTarget;
            var tool = ops[i].GetProperty("tool").GetString();
            // A step without "arguments" passes a default JsonElement (ValueKind Undefined) to
            // DocumentTarget.Refuse.
            var arguments = ops[i].TryGetProperty("arguments", out var rawArgs) ? rawArgs : default;
            var refused = DocumentTarget.Refuse(target, tool, arguments);
            if (refused != null)
                return new DirectRun(true, false, 0, ops.Count,
                    $"operation {i + 1} ({ops[i].GetProperty("tool").GetString()}): {refused}", RemainingOperations(0), false);
        }
        var done = 0;
        while (done < ops.Count)
        {
            ct.ThrowIfCancellationRequested();
            // A non-solo batch takes up to DirectBatch steps but stops before the next solo step:
            // for [a, b, S, c] the runs are [a, b], then [S], then [c].
            var batch = IsSoloStep(ops[done])
                ? new List<JsonElement> { ops[done] }
                : ops.Skip(done).Take(DirectBatch).TakeWhile(o => !IsSoloStep(o)).ToList();
            // The same IsSoloStep test as the batch choice routes to RunSoloAsync or
            // RunBatchAsync, so a solo step always runs alone.
            var (ran, err, stopped) = IsSoloStep(ops[done])
                ? await RunSoloAsync(ops[done], done, ops.Count, ui, ct)
                : await RunBatchAsync(batch, done, ops.Count, ui, ct);
            // A stopped run counts none of the current batch as done, hands back everything from
            // its first step, and sets the last flag.
            if (stopped)
                return new DirectRun(true, false, done, ops.Count, err, RemainingOperations(done), true);
            // An error text or fewer steps run than in the batch ends the run; with done = 3 and
            // ran = 1 the message reads "operation 5 failed" (1-based) and the remaining
            // operations start at index 4.
            if (err.Length > 0 || ran < batch.Count)
                return new DirectRun(true, false, done + ran, ops.Count,
                    err.Length > 0 ? err : $"operation {done + ran + 1} failed", RemainingOperations(done + ran), false);
            done += batch.Count;
        }
        return new DirectRun(true, true, ops.Count, ops.Count, "", "", false);

        // Serialises the untouched steps, from the given index, as a JSON array so the model can
        // pick them up.
        string RemainingOperations(int from) => JsonSerializer.Serialize(ops.Skip(from).ToList());
    }

    /// <summary>Measure every expected spec on the bridge and turn the answer into check lines.</summary>
    private async Task<List<CheckLine>> SpecReceiptAsync(CancellationToken ct)
    {
        var lines = new List<CheckLine>();
        foreach (var expect in _expect)
        {
            // Only "document" is taken out; every other property of the expectation is forwarded
            // as the spec to check.
            var document = expect.GetProperty("document").GetString()!.Trim();
            var ask = new JsonObject();
            foreach (var p in expect.EnumerateObject().Where(p => p.Name != "document"))
                ask[p.Name] = JsonNode.Parse(p.Value.GetRawText());
            string result; bool failed;
            try
            {
                var r = FromBridge(await CallBridgeAsync("verify_spec",
                    JsonSerializer.SerializeToElement(new JsonObject { ["document"] = document, ["expect"] = ask }),
                    "approved", ct, true, null));
                // the document may no longer be open: measure the working document instead
                if (r.IsError && _working is not null && string.Join("", r.Content.OfType<TextItem>().Select(t => t.Text)).Contains("No open document"))
                {
                    // The retry omits "document", and ask is deep-cloned because a JsonNode
                    // already attached to the first request object cannot be given a second
                    // parent.
                    r = FromBridge(await CallBridgeAsync("verify_spec",
                        JsonSerializer.SerializeToElement(
                            new JsonObject { ["expect"] = ask.DeepClone() }), "approved", ct, true, null));
                    // Later lines are labelled with the working document, since that is what was
                    // measured.
                    document = _working.Name;
                }
                result = string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text));
                failed = r.IsError;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { result = ex.Message; failed = true; }
            // Every measurement is traced, with the document and result cut to 400 characters.
            RunTrace.Append(ConversationId, "app", "measured", 0, "verify_spec", failed, 0, Cut(document + ": " + result, 400));
            if (failed)
            {
                // A failed call yields a single "unverified" line showing only the first line of
                // the error, cut to 160 characters.
                lines.Add(new CheckLine(document + ": expected measurements", "unverified",
                    Cut(result.Split('\n')[0], 160)));
                continue;
            }
            try
            {
                // A reply without a "claims" array produces no lines at all for this document;
                // invalid JSON or a wrongly typed field lands in the catch below.
                foreach (var c in JsonNode.Parse(result)?["claims"] as JsonArray ?? new JsonArray())
                {
                    // Missing fields fall back to "unverified", "?" and "not measured", so a
                    // partial claim still yields a line.
                    var status = c?["status"]?.GetValue<string>() ?? "unverified";
                    var expected = c?["expected"]?.ToJsonString() ?? "?";
                    var measured = c?["measured"]?.ToJsonString() ?? "not measured";
                    var note = c?["note"]?.GetValue<string>();
                    // A passing claim shows only the measured value; any other status also appends
                    // the note in brackets when there is one.
                    lines.Add(new CheckLine(
                        $"{document}: {c?["claim"]?.GetValue<string>()} = {expected}", status,
                        status == "pass" ? "measured " + measured
                            : "measured " + measured + (note is null ? "" : " (" + note + ")")));
                }
            }
            catch
            {
                lines.Add(new CheckLine(document + ": expected measurements", "unverified",
                    "the receipt could not be read"));
            }
        }
        return lines;
    }

    /// <summary>Remember what a tool did this request: the sketches it made, the files it saved, the
    /// components it inserted, and which document the model is working in.</summary>
    internal void NoteOperation(string tool, JsonElement args)
    {
        try
        {
            if (args.ValueKind != JsonValueKind.Object) return;
            // The lock on _ownFiles guards all the tracking sets and _workingDoc, and because C#
            // locks are re-entrant, the recursive calls for batch steps can take it again.
            lock (_ownFiles)
            {
                // a batch is noted step by step
                if (tool == "execute_operations" && args.TryGetProperty("operations", out var steps)
                    && steps.ValueKind == JsonValueKind.Array)
                {
                    // Steps lacking a string "tool" or an "arguments" property are skipped, and
                    // the batch itself records nothing further.
                    foreach (var step in steps.EnumerateArray())
                        if (step.ValueKind == JsonValueKind.Object
                            && step.TryGetProperty("tool", out var t) && t.ValueKind == JsonValueKind.String
                            && step.TryGetProperty("arguments", out var a))
                            NoteOperation(t.GetString()!, a);
                    return;
                }
                // A named sketch also marks the working document as own via NotePassageDocument.
                if (tool == "create_sketch" && Name("name") is { Length: > 0 } sk)
                {
                    _madeSketches.Add(sk);
                    NotePassageDocument();
                    return;
                }
                switch (tool)
                {
                    case "new_document":
                        // A new document has no name until it is saved, so the working document is
                        // cleared.
                        _workingDoc = "";
                        if (Name("type") == "assembly") { _ownAssembly = true; _newAssemblyThisRequest = true; }
                        break;
                    case "open_document":
                        // "title" is preferred over "path", and an empty result keeps the previous
                        // working document.
                        _workingDoc = Path.GetFileNameWithoutExtension(Name("title") ?? Name("path") ?? "") is { Length: > 0 } odoc ? odoc : _workingDoc;
                        break;
                    // The when guard covers both tool names, so save_document_as without a
                    // file_name falls to default, while plain save_document without one matches
                    // the next case.
                    case "save_document" or "save_document_as" when Name("file_name") is { Length: > 0 } fileName:
                        // Appending ".x" makes GetFileNameWithoutExtension strip only that suffix
                        // and any folder, so "Bracket.v2" stays "Bracket.v2" rather than becoming
                        // "Bracket".
                        _ownFiles.Add(Path.GetFileNameWithoutExtension(fileName + ".x"));
                        _madeFiles.Add(Path.GetFileNameWithoutExtension(fileName + ".x"));
                        _workingDoc = Path.GetFileNameWithoutExtension(fileName + ".x");
                        break;
                    case "save_document":
                        break;
                    // An inserted component counts as own (used in interference filtering) but not
                    // as made.
                    case "insert_component" when Name("path") is { Length: > 0 } comp:
                        _ownFiles.Add(Path.GetFileNameWithoutExtension(comp));
                        NotePassageDocument();
                        break;
                    default:
                        // Any tool not in _readAllowed, other than rebuild and not prefixed "ui_",
                        // is treated as changing the working document.
                        if (!_readAllowed.Contains(tool) && tool != "rebuild"
                            && !tool.StartsWith("ui_", StringComparison.Ordinal))
                            NotePassageDocument();
                        break;
                }
            }

            // Returns the argument only when it is a JSON string, otherwise null.
            string? Name(string p)
            {
                if (args.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
                return null;
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Callers hold the lock on _ownFiles; with no working document nothing is recorded.
    /// </summary>
    private void NotePassageDocument()
    {
        if (_working is not null)
            _ownFiles.Add(_working.Name);
    }

    /// <summary>A baseline built from a current reading: interference pairs that involve none of the
    /// model's own files, and findings that do not concern what it made.</summary>
    internal CheckReading ForeignBaseline(CheckReading now)
    {
        HashSet<string> own, made;
        lock (_ownFiles)
        {
            // Copies are taken under the lock, so the filtering below runs on stable,
            // case-insensitive sets.
            own = _ownFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // If nothing has been saved yet, the own files stand in for the made files.
            made = _madeFiles.Count > 0 ? _madeFiles.ToHashSet(StringComparer.OrdinalIgnoreCase) : own;
        }
        // Pair strings have the form "A / B", so a pair is foreign only when neither name is an
        // own file.
        var foreignPairs = now.Pairs.Where(pair => !pair.Split(" / ").Any(name => own.Contains(name))).ToList();
        var ownPairs = now.Pairs.Count - foreignPairs.Count;
        // A finding is matched on the text after its first colon ("fixed:Bracket-1" gives
        // "Bracket-1"; with no colon, the whole key); facts are dropped, and the interference
        // count is lowered by the own pairs, floored at zero.
        return new CheckReading(now.Type, now.Title,
            now.Findings.Where(f => !made.Contains(f.Item1[(f.Item1.IndexOf(':') + 1)..])).ToList(),
            new List<string>(), foreignPairs, Math.Max(0, now.Interferences - ownPairs), now.SketchesListed);
    }

    /// <summary>Whether a sketch finding ("sketch:NAME in DOCUMENT") belongs to the model's work. With
    /// nothing made or changed yet, every sketch counts as its own.</summary>
    internal bool OwnSketch(string key, string activeTitle)
    {
        // The 7 skipped characters are "sketch:"; keys without that prefix are parsed whole.
        var rest = key.StartsWith("sketch:", StringComparison.Ordinal) ? key[7..] : key;
        var at = rest.LastIndexOf(" in ", StringComparison.Ordinal);
        var sketch = (at < 0 ? rest : rest[..at]).Trim();
        // "sketch:Sketch1 in Plate.SLDPRT" gives sketch "Sketch1" and document "Plate"; without "
        // in ", the active title supplies the document.
        var document = Path.GetFileNameWithoutExtension((at >= 0 ? rest[(at + 4)..] : activeTitle).Trim());
        lock (_ownFiles)
        {
            if (_madeFiles.Count == 0 && _madeSketches.Count == 0 && _changedDocs.Count == 0)
                return true;
            // A sketch name made this request matches in any document.
            return _madeFiles.Contains(document) || _madeSketches.Contains(sketch);
        }
    }

    /// <summary>Read the active document's checks: rebuild errors, fixed components, mate errors,
    /// interferences and under-defined sketches. A baseline reading does not rebuild, and skips the
    /// interference check on assemblies of more than 60 components.</summary>
    private async Task<CheckReading?> ReadChecksAsync(CancellationToken ct, bool baseline = false)
    {
        // A bridge error on get_active_doc, or a reply without "type", returns null.
        var active = await Read("get_active_doc", new { });
        var type = active?["type"]?.GetValue<string>();
        if (type is null) return null;
        var title = active?["title"]?.GetValue<string>() ?? "the active document";
        var findings = new List<(string Key, string Text)>();
        var facts = new List<string>();
        var pairs = new List<string>();
        var interferences = 0;

        // A baseline skips the rebuild, so its reading has no rebuild findings, no under-defined
        // sketches and SketchesListed false.
        var rebuilt = baseline ? null : await Read("rebuild", new { });
        if (rebuilt?["rebuild_errors"] is JsonArray errors)
        {
            // The key embeds the cut error list, so the same errors give the same key across
            // readings.
            if (errors.Count > 0)
                findings.Add(("rebuild:" + Cut(errors.ToJsonString(), 400),
                    $"{title}: {errors.Count} rebuild error(s) - {Cut(errors.ToJsonString(), 400)}"));
            else
                facts.Add(title + " rebuilds without errors");
        }

        if (type == "assembly")
        {
            var components = await Read("list_components", new { });
            if (components?["components"] is JsonArray componentList)
            {
                facts.Add($"{componentList.Count} components");
                // Only components whose "fixed" is exactly true are reported.
                foreach (var component in componentList.Where(x => x?["fixed"]?.GetValue<bool>() == true))
                    findings.Add(("fixed:" + component?["name"]?.ToString(),
                        $"component {component?["name"]} is FIXED - the modelling standard wants it mated (base part: origin to origin; others: to the base part)"));
            }
            var mates = await Read("get_mates", new { });
            if (mates?["mates"] is JsonArray mateList)
            {
                facts.Add($"{mateList.Count} mates");
                foreach (var mate in mateList.Where(m => m?["error"] is not null))
                    findings.Add(("mate:" + mate?["name"]?.ToString(), $"mate {mate?["name"]} has an error: {mate?["error"]}"));
            }
            // Only baseline readings skip interference, and only when the component list exceeds
            // BaselineInterferenceLimit.
            var skipInterference = baseline && components?["components"] is JsonArray all && all.Count > BaselineInterferenceLimit;
            var interference = skipInterference ? null
                : await Read("check_interference", new { treat_coincidence_as_interference = false });
            // A count that is missing, skipped or errored leaves null, adding neither a pair nor
            // the "no interference" fact.
            var count = interference?["interference_count"]?.GetValue<int>();
            if (count > 0)
            {
                interferences = count.Value;
                if (interference?["interferences"] is JsonArray found)
                    foreach (var item in found)
                        if (item?["components"] is JsonArray names)
                            pairs.Add(string.Join(" / ", names.Select(x => x?.ToString() ?? "")
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            }
            else if (count == 0)
                facts.Add("no interference");
        }

        var sketchesListed = false;
        if (rebuilt?["under_defined_sketches"] is JsonArray sketches)
        {
            sketchesListed = true;
            foreach (var sketch in sketches)
                findings.Add(("sketch:" + sketch?.ToString(),
                    $"sketch {sketch} is under-defined (the standard: fully defined from the origin by relations and dimensions)"));
            if (sketches.Count == 0)
                facts.Add("all sketches fully defined");
        }
        return new CheckReading(type, title, findings, facts, pairs, interferences, sketchesListed);

        // A bridge error gives null, while a reply that is not valid JSON throws from
        // JsonNode.Parse to the caller.
        async Task<JsonNode?> Read(string tool, object args)
        {
            var r = FromBridge(await CallBridgeAsync(tool, JsonSerializer.SerializeToElement(args), "approved", ct, true, null));
            return r.IsError ? null : JsonNode.Parse(string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text)));
        }
    }

    /// <summary>Record the active document as the request's document and, once per document, take a
    /// baseline reading of its checks, so findings that were already there are not counted against
    /// the build.</summary>
    private async Task EnsureBaselineAsync(CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable) return;
        try
        {
            var r = FromBridge(await CallBridgeAsync("get_active_doc", JsonSerializer.SerializeToElement(new { }),
                "approved", ct, true, null));
            if (r.IsError) return;
            var active = JsonNode.Parse(string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text)));
            var title = active?["title"]?.GetValue<string>();
            if (string.IsNullOrEmpty(title)) return;
            // The request's document is recorded on every call, even when its baseline already
            // exists.
            _requestDoc = (title, active?["type"]?.GetValue<string>() ?? "");
            lock (_baselines)
            {
                // A document gets its baseline only once per title, and later checks reuse it.
                if (_baselines.ContainsKey(title)) return;
            }
            // The reading runs outside the lock; if two calls race, TryAdd keeps the first reading
            // stored.
            var reading = await ReadChecksAsync(ct, true);
            if (reading is null) return;
            lock (_baselines)
            {
                _baselines.TryAdd(reading.Title, reading);
            }
            // The trace line is written only when the baseline already holds findings or
            // interferences.
            if (reading.Findings.Count + reading.Interferences > 0)
                RunTrace.Append(ConversationId, "app", "measured", 0, "(baseline)", false, 0,
                    $"{reading.Title}: {reading.Findings.Count} finding(s) and {reading.Interferences} interference(s) were there before this build - not counted against it");
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }
}
