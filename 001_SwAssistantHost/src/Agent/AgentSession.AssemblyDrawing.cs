/*
 * Builds a drawing in stages from a plan's drawing_spec, then runs review fix passes over that
 * staged run. BuildDrawingInStagesAsync first reworks a copy of the spec from the part analysis,
 * the survey and the company's conventions. It then walks DrawingStages.All in order: the views
 * stage goes through drawing_build, and every stage is checked through StageCallAsync, with a
 * stage agent working any gate left open. At the end of the loop it stores the spec, the DimXpert
 * flag, the sheet names and the run folder in session fields. CanFixInStages and FixInStagesAsync
 * rely on those fields, so a fix pass needs a staged build to have reached the end first.
 * CompanyFlow decides which stages run and is cached per process route.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Staged drawings: the plan's drawing_spec is built by the app stage by stage, each stage is
/// checked against its gate, and a stage whose gate stays open is worked by a stage agent.
/// Every stage's script result and check are written beside its checkpoint in the run folder.
/// </summary>
public sealed partial class AgentSession
{
    /// <summary>
    /// Builds the drawing in stages from the plan's drawing_spec. Returns null when the staged
    /// build does not apply (no spec, an edit of an existing document, or a build already run).
    /// </summary>
    private async Task<(bool open, string step, string? extra)?> BuildDrawingInStagesAsync(ProviderClient client, UsageMeter meter,
        JsonElement? plan, bool release, string request, IAgentUi ui, CancellationToken ct)
    {
        // Reset first, so a layout flag from an earlier build cannot carry into this run; it
        // becomes true again only when this run's layout stage finishes.
        _stagedLayoutDone = false;
        if (!DrawingStages.Enabled || CursorOnly || !SolidWorksToolsAvailable) return null;
        // A spec that is missing, not an object, or an empty object also means the staged build
        // does not apply.
        if (plan is not { ValueKind: JsonValueKind.Object } planEl
            || !planEl.TryGetProperty("drawing_spec", out var drawingSpec)
            || drawingSpec.ValueKind != JsonValueKind.Object
            || !drawingSpec.EnumerateObject().Any())
            return null;
        // The build log lines mark an earlier app build or staged run, so a second staged build is
        // not started over the first in the same session.
        if (DocumentTarget.Of(plan) == "edit_existing"
            || _buildLog.Any(l => l.StartsWith("- drawing_build (app) → {", StringComparison.Ordinal)
                                  || l.StartsWith("- drawing stages (app)", StringComparison.Ordinal)))
            return null;

        // All edits below go to a mutable copy parsed from the raw text, so the plan element
        // itself is left unchanged.
        var spec = JsonNode.Parse(drawingSpec.GetRawText())!.AsObject();
        if (release) spec["status"] = "RELEASE";
        PartAnalysis.InferOverallAxes(spec, _partSurvey);
        int merged = PartAnalysis.MergeAnalysisPlan(spec, _partAnalysis);
        // The axes are inferred again only when analysis items were added, so the added items are
        // covered as well.
        if (merged > 0)
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan from the analysis)", false, 0L,
                $"{merged} dimension item(s) of the part analysis the spec did not carry");
            PartAnalysis.InferOverallAxes(spec, _partSurvey);
        }
        // Duplicates are removed before intents are split off, so copies of a feature are not sent
        // to the stage agents.
        int deduped = PartAnalysis.DedupeCoverage(spec, _partSurvey);
        if (deduped > 0)
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan copies)", false, 0L,
                $"{deduped} plan item(s) on features another item already covers left out");
        int intents = PartAnalysis.SplitIntents(spec);
        if (intents > 0)
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan intents)", false, 0L,
                $"{intents} plan item(s) without entity ids go to the stage agents to resolve");
        var completed = PartAnalysis.CompleteFromSurvey(spec, _partSurvey);
        if (completed is { Count: > 0 })
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(plan completed)", false, 0L,
                "added from the survey: " + string.Join("; ", completed));
            // Tables added from the survey can cover features that existing items already carry,
            // which is why coverage is deduplicated a second time.
            int dedupedAgain = PartAnalysis.DedupeCoverage(spec, _partSurvey);
            if (dedupedAgain > 0)
                RunTrace.Append(ConversationId, "app", "-", 0, "(plan copies)", false, 0L,
                    $"{dedupedAgain} plan item(s) a table added from the survey already covers left out");
        }
        PartAnalysis.EnrichHoleTables(spec, _partSurvey);
        // Each rename is traced as key->value, taking the old view letter to the new one.
        var renamed = DrawingStages.AvoidDatumLetters(spec);
        if (renamed is { Count: > 0 })
            RunTrace.Append(ConversationId, "app", "-", 0, "(view letters)", false, 0L,
                "sections/details renamed off the datum letters: " + string.Join(", ", renamed.Select(kv => kv.Key + "->" + kv.Value)));
        await EnsureSurveyAsync(spec, ui, ct);
        var flow = CompanyFlow();
        // Each change the company flow makes to the spec becomes its own trace line.
        foreach (var change in flow.Apply(spec, _partSurvey))
            RunTrace.Append(ConversationId, "app", "-", 0, "(company conventions)", false, 0L, change);

        bool training = DrawingRounds.Training;
        // The run folder is the settings folder's runs directory plus the conversation id and
        // "-stages". A failure to create it or write into it is swallowed, so the build continues
        // without files.
        var dir = Path.Combine(SettingsStore.Dir, "runs", ConversationId + "-stages");
        try { Directory.CreateDirectory(dir); } catch { }
        try
        {
            // The spec is written indented with relaxed escaping, so non-ASCII text stays readable
            // in spec.json.
            File.WriteAllText(Path.Combine(dir, "spec.json"), spec.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        }
        catch { }

        // records holds one object per stage that ran or was skipped, and open collects the text
        // of gates left open. dimxpert is set by the views stage and passed to every later stage,
        // and sheets holds the latest sheet names a stage reported.
        var records = new List<JsonObject>();
        var open = new StringBuilder();
        bool dimxpert = false;
        bool allPassed = true;
        string[] sheets = Array.Empty<string>();
        foreach (var st in DrawingStages.All)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is emitted only when StageStarted returns true.
            if (_progress != null
                && _progress.StageStarted(st.Number, DrawingStages.All.Length, flow.Runs(st.Id) ? st.Title : st.Title + " (skipped)"))
                EmitProgress(ui);
            // A skipped stage is recorded as passed, with zero seconds and zero cost, so it never
            // clears allPassed.
            if (!flow.Runs(st.Id))
            {
                var skipped = new JsonObject
                {
                    ["stage"] = st.Id, ["number"] = st.Number, ["title"] = st.Title,
                    ["skipped"] = true, ["passed"] = true, ["seconds"] = 0d, ["cost_usd"] = 0d,
                    ["note"] = "skipped - the company's drawings do not use it (" + flow.SkipReason(st.Id) + ")"
                };
                records.Add(skipped);
                RecordStage(skipped, ui);
                continue;
            }

            ui.Emit(new { type = "phase", phase = $"drawing stage {st.Number}/{DrawingStages.All.Length}: {st.Title}", model = "SydaVik (no AI)" });
            _clock.Mark("stage " + st.Id);
            var started = Stopwatch.StartNew(); decimal costBefore = meter.Cost ?? 0m;
            // The checkpoint file is named after the stage number and id; for example, number 3
            // with id x gives 3-x.SLDDRW in the run folder.
            var checkpoint = Path.Combine(dir, $"{st.Number}-{st.Id}.SLDDRW");
            JsonElement result;
            if (st.Id == "views")
            {
                // drawing_build gets a clone marked stage "views", so the shared spec keeps no
                // stage key. Its raw reply is kept in 0-build.json.
                var buildSpec = (JsonObject)spec.DeepClone();
                buildSpec["stage"] = "views";
                var (error, text) = await AppToolAsync("drawing_build", buildSpec, "approved", ui, ct);
                try { File.WriteAllText(Path.Combine(dir, "0-build.json"), text ?? ""); } catch { }
                // A failed views build ends the whole method here with open set to false and a
                // block telling the model to build from the spec itself. Later stages do not run
                // and the staged fields are not set.
                if (error || !TryJson(text, out var built))
                {
                    RunTrace.Append(ConversationId, "app", "-", 0, "(drawing stages)", true, started.ElapsedMilliseconds,
                        "views stage failed: " + Cut(text, 300));
                    return (false, "- drawing stages (app) → ERROR views: " + Cut(text, 300).Replace('\n', ' '),
                        "\n\n<app_built_drawing status=\"failed\">\n" + text + "\n</app_built_drawing>\n"
                        + "The app could not build the views: build the drawing from the plan's drawing_spec with the tools, then run drawing_check.");
                }
                // The names of the drawing and model files are added to _changedDocs under the
                // _ownFiles lock.
                if (built.TryGetProperty("drawing", out var drawingEl) && drawingEl.GetString() is { Length: > 0 } drawingPath)
                    lock (_ownFiles) _changedDocs.Add(Path.GetFileNameWithoutExtension(drawingPath));
                if (built.TryGetProperty("model", out var modelEl) && modelEl.GetString() is { Length: > 0 } modelPath)
                    lock (_ownFiles) _changedDocs.Add(Path.GetFileNameWithoutExtension(modelPath));
                // DimXpert counts as placed when the build reports datums and its steps do not
                // mention "no DimXpert scheme"; a reply with no steps at all also counts.
                dimxpert = built.TryGetProperty("datums", out _)
                           && (!built.TryGetProperty("steps", out var steps) || !steps.GetRawText().Contains("no DimXpert scheme"));
                // A plan with 8 or more dimension items turns the scheme off. For example, 10
                // items sets dimxpert to false for every later stage.
                if (dimxpert && spec["dimension_plan"] is JsonArray planItems && planItems.Count >= 8)
                {
                    dimxpert = false;
                    RunTrace.Append(ConversationId, "app", "-", 0, "(drawing stages)", false, 0L,
                        $"DimXpert's scheme not placed: the plan's {planItems.Count} items define the part");
                }
                // The views stage is then only checked; if that check fails, the drawing_build
                // result stands in as the stage result.
                result = await StageCallAsync("views", spec, dimxpert, true, checkpoint, ui, ct) ?? built;
            }
            else
            {
                // Other stages make a full, not check-only, call. A null becomes a default
                // JsonElement whose ValueKind is Undefined, which the next test catches.
                result = (await StageCallAsync(st.Id, spec, dimxpert, false, checkpoint, ui, ct)).GetValueOrDefault();
            }

            // A stage that could not run adds a line to open and clears allPassed, but writes no
            // record.
            if (result.ValueKind != JsonValueKind.Object)
            {
                open.Append($"- {st.Title}: the stage could not run\n");
                allPassed = false;
                continue;
            }
            // Sheets are replaced only when the result carries an array; empty names are dropped.
            if (result.TryGetProperty("sheets", out var stageSheets) && stageSheets.ValueKind == JsonValueKind.Array)
                sheets = stageSheets.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
            int gateBefore = DrawingStages.GateCount(result);
            var after = result;
            bool agentRan = false;
            string agentNote = "";
            // Layout-only findings of an earlier stage wait for the layout stage (outside training).
            bool layoutLater = !training && st.Id != "layout" && DrawingStages.LayoutOnly(result);
            if (layoutLater) agentNote = "layout-only findings - left to the layout stage";
            // The agent runs only on AI stages whose findings are not deferred to layout: always
            // in training, otherwise only when the gate is open. A failed recheck afterwards keeps
            // the pre-agent result.
            if (st.Ai && !layoutLater && (training || !DrawingStages.GatePassed(result)))
            {
                agentRan = true;
                agentNote = await StageAgentAsync(client, meter, st, request, spec, result, sheets, training, ui, ct, "", 0);
                after = await StageCallAsync(st.Id, spec, dimxpert, true, checkpoint, ui, ct) ?? result;
            }
            if (st.Id == "layout")
            {
                // The layout stage places views by eye, then spaces views and inks. Failures of
                // those bridge calls are ignored except cancellation. It then marks the layout
                // done and rechecks.
                var byEye = await PlaceByEyeAsync(ui, ct);
                if (byEye is { Length: > 0 }) agentNote = "placed by eye: " + Cut(byEye, 200);
                foreach (var name in new[] { "drawing_space_views", "drawing_ink" })
                    try { await CallBridgeAsync(name, JsonSerializer.SerializeToElement(new { }), "approved", ct); } catch (OperationCanceledException) { throw; } catch { }
                _stagedLayoutDone = true;
                after = await StageCallAsync("layout", spec, dimxpert, true, checkpoint, ui, ct) ?? after;
            }
            // && binds tighter than ||: a stage passes when its gate passes, or when its deferred
            // findings are still layout-only after the agent.
            bool passed = DrawingStages.GatePassed(after) || layoutLater && DrawingStages.LayoutOnly(after);
            allPassed &= passed;
            if (!passed)
                open.Append($"- {st.Title} (stage {st.Number}):\n  ").Append(DrawingStages.GateText(after).Replace("\n", "\n  ")).Append('\n');
            // placed and not_placed come from the stage's first result, while the gate count after
            // the agent, annotations and failures come from the latest check.
            var rec = new JsonObject
            {
                ["stage"] = st.Id, ["number"] = st.Number, ["title"] = st.Title,
                ["seconds"] = Math.Round(started.Elapsed.TotalSeconds, 1),
                ["cost_usd"] = Math.Round((double)((meter.Cost ?? 0m) - costBefore), 3),
                ["placed"] = result.TryGetProperty("placed", out var placed) && placed.ValueKind == JsonValueKind.Number ? placed.GetInt32() : 0,
                ["not_placed"] = result.TryGetProperty("not_placed", out var notPlaced) && notPlaced.ValueKind == JsonValueKind.Array ? notPlaced.GetArrayLength() : 0,
                ["gate_before"] = gateBefore, ["agent"] = agentRan,
                ["gate_after"] = DrawingStages.GateCount(after),
                ["passed"] = passed,
                ["annotations"] = after.TryGetProperty("annotations", out var annotations) && annotations.ValueKind == JsonValueKind.Number ? annotations.GetInt32() : 0,
                ["failures"] = new JsonArray(FailureCodes(after).Select(c => (JsonNode)c).ToArray()),
                ["note"] = Cut(agentNote, 400)
            };
            // At most 20 reasons are kept, each cut to 300 characters.
            if (result.TryGetProperty("not_placed", out var reasons) && reasons.ValueKind == JsonValueKind.Array && reasons.GetArrayLength() > 0)
                rec["not_placed_reasons"] = new JsonArray(reasons.EnumerateArray().Take(20).Select(x => (JsonNode)Cut(x.ToString(), 300)).ToArray());
            records.Add(rec);
            RecordStage(rec, ui);
        }

        // These fields carry the staged run into later fix passes; CanFixInStages reads two of
        // them.
        _stagedSpec = spec;
        _stagedDimxpert = dimxpert;
        _stagedSheets = sheets;
        _stagedDir = dir;
        // A record without a "skipped" key reads like "3 title: 2 open (12.4 s)" when two gate
        // items stayed open after 12.4 seconds, or "pass" in place of the count.
        var summary = string.Join("; ", records.Select(r => r["skipped"] == null
            ? $"{r["number"]} {r["title"]}: {(r["passed"]!.GetValue<bool>() ? "pass" : $"{r["gate_after"]} open")} ({r["seconds"]} s)"
            : $"{r["number"]} {r["title"]}: skipped (company conventions)"));
        var ran = string.Join(", ", DrawingStages.All.Where(x => flow.Runs(x.Id)).Select(x => x.Title));
        // When every gate passed, the block tells the model only to confirm. Otherwise it lists
        // the open gates and asks for in-place fixes to just those, without rebuilding.
        var extra = allPassed
            ? "\n\n<app_built_drawing staged=\"true\">\nThe app built this drawing in stages (" + ran
              + "); every stage's gate passed. Do NOT recreate views or re-place annotations. The check is clean: only confirm the result.\n</app_built_drawing>"
            : "\n\n<app_built_drawing staged=\"true\">\nThe app built this drawing in stages (" + ran + "). " + flow.Brief()
              + "These stage gates are still open - fix ONLY these, in place (edit views and annotations; do not rebuild, do not delete what other stages placed), then run drawing_check:\n"
              + open + "</app_built_drawing>";
        return (allPassed, "- drawing stages (app) → " + summary, extra);
    }

    /// <summary>
    /// The company's drawing flow for the part's process route, cached until the route changes.
    /// </summary>
    DrawingFlow CompanyFlow()
    {
        // The route is the part analysis's part.process_route as text, or null when missing; a
        // null route is cached like any other.
        var route = ((_partAnalysis?["part"] as JsonObject)?["process_route"])?.ToString();
        if (_companyFlow != null && _companyFlowRoute == route) return _companyFlow;
        _companyFlowRoute = route;
        // The assignment both stores the new flow and returns it.
        return _companyFlow = DrawingFlow.Current(DrawingFlow.ProcessesIn(route));
    }

    /// <summary>
    /// This is true only once a staged build has reached the end of its stage loop.
    /// </summary>
    private bool CanFixInStages => _stagedSpec != null && _stagedDir != null;

    /// <summary>
    /// A fix pass over the staged run: review comments are grouped by the stage that owns them,
    /// and each group is worked by that stage's agent and checked against that stage's gate.
    /// Stages the company's drawings do not use take no corrections.
    /// </summary>
    private async Task<LoopResult> FixInStagesAsync(ProviderClient client, UsageMeter meter, string request,
        List<JsonElement> punch, int round, IAgentUi ui, CancellationToken ct)
    {
        // The spec is assumed non-null, so this pass must only follow a true CanFixInStages.
        var spec = _stagedSpec!;
        bool trainingFix = DrawingRounds.Training;
        // Review items are grouped by the stage id that StageOfItem assigns to each.
        var groups = punch.GroupBy(DrawingStages.StageOfItem)
            .ToDictionary(g => g.Key, g => g.ToList());
        var lines = new List<string>();
        var flow = CompanyFlow();
        // The keys are copied with ToList, so groups can be removed from the dictionary inside the
        // loop.
        foreach (var key in groups.Keys.Where(k => !flow.Runs(k)).ToList())
        {
            lines.Add($"{DrawingStages.Get(key).Title} ({groups[key].Count} comment(s)): not worked - the company's drawings do not use it");
            groups.Remove(key);
        }
        // Groups are worked in stage order, not in the order of the punch list.
        foreach (var st in DrawingStages.All.Where(s => groups.ContainsKey(s.Id)))
        {
            ct.ThrowIfCancellationRequested();
            var items = groups[st.Id];
            var started = Stopwatch.StartNew(); decimal costBefore = meter.Cost ?? 0m;
            // Fix checkpoints carry the round as well; for example, round 2 on stage 3 with id x
            // gives fix2-3-x.SLDDRW.
            var checkpoint = Path.Combine(_stagedDir!, $"fix{round}-{st.Number}-{st.Id}.SLDDRW");
            _clock.Mark($"fix {round} {st.Id}");
            // A check-only call first gives the agent the current gate; a failed call yields an
            // empty object instead.
            var gate = await StageCallAsync(st.Id, spec, _stagedDimxpert, true, checkpoint, ui, ct) ?? JsonSerializer.SerializeToElement(new { });
            // Sheets reported here update the stored names that later fix stages receive.
            if (gate.TryGetProperty("sheets", out var fixSheets) && fixSheets.ValueKind == JsonValueKind.Array)
                _stagedSheets = fixSheets.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
            // Unlike the first build, the agent here gets the stage's review comments from
            // ForStage and the round number.
            var note = await StageAgentAsync(client, meter, st, request, spec, gate, _stagedSheets, trainingFix, ui, ct,
                DrawingRounds.ForStage(items), round);
            var after = await StageCallAsync(st.Id, spec, _stagedDimxpert, true, checkpoint, ui, ct) ?? gate;
            var rec = new JsonObject
            {
                ["stage"] = st.Id, ["number"] = st.Number, ["title"] = st.Title, ["fix_round"] = round,
                ["items"] = new JsonArray(items.Select(i => (JsonNode)(i.TryGetProperty("id", out var p) ? p.GetString() ?? "" : "")).ToArray())
            };
            rec["seconds"] = Math.Round(started.Elapsed.TotalSeconds, 1);
            rec["cost_usd"] = Math.Round((double)((meter.Cost ?? 0m) - costBefore), 3);
            rec["gate_before"] = DrawingStages.GateCount(gate); rec["agent"] = true;
            rec["gate_after"] = DrawingStages.GateCount(after);
            rec["passed"] = DrawingStages.GatePassed(after);
            rec["failures"] = new JsonArray(FailureCodes(after).Select(c => (JsonNode)c).ToArray());
            rec["note"] = Cut(note, 400);
            RecordStage(rec, ui);
            lines.Add($"{st.Title} ({items.Count} comment(s)): {Cut(note, 600)}");
        }
        // Spacing, inking and saving run after all groups, even when no group was worked; only
        // cancellation escapes them.
        foreach (var name in new[] { "drawing_space_views", "drawing_ink" })
            try { await CallBridgeAsync(name, JsonSerializer.SerializeToElement(new { }), "approved", ct); } catch (OperationCanceledException) { throw; } catch { }
        try { await CallBridgeAsync("save_document", JsonSerializer.SerializeToElement(new { }), "approved", ct); } catch (OperationCanceledException) { throw; } catch { }
        return new LoopResult("Review fix round " + round + ", stage by stage: " + string.Join(" | ", lines), new List<string>(), null, false, false, false, false, false);
    }

    async Task<JsonElement?> StageCallAsync(string stage, JsonObject spec, bool dimxpert, bool checkOnly,
        string checkpoint, IAgentUi ui, CancellationToken ct)
    {
        // The part's extents from the survey ride along with every stage call.
        var extents = new Dictionary<string, double>();
        // Only the X, Y and Z extents whose size_mm reads as a number are sent; a missing axis is
        // simply left out.
        if (_partSurvey?["extents"] is JsonObject sx)
            foreach (var a in new[] { "X", "Y", "Z" })
                if (sx[a]?["size_mm"] is JsonValue v && v.TryGetValue<double>(out var mm)) extents[a] = mm;
        var (error, text) = await AppToolAsync("drawing_stage",
            new { stage, spec, dimxpert, check_only = checkOnly, checkpoint, extents_mm = extents }, "approved", ui, ct);
        // Each stage's result is kept beside its checkpoint (".check" for a check-only call).
        try
        {
            // The result file is named from the checkpoint without its extension, plus ".check"
            // for a check-only call. For example, 3-x.SLDDRW gives 3-x.check.json, so a full call
            // and a check of one stage keep separate files.
            var folder = Path.GetDirectoryName(checkpoint);
            if (!string.IsNullOrEmpty(folder))
                File.WriteAllText(Path.Combine(folder, Path.GetFileNameWithoutExtension(checkpoint) + (checkOnly ? ".check" : "") + ".json"), text);
        }
        catch { }
        // A tool error or text that does not parse as JSON gives null, which callers replace with
        // an earlier result.
        if (error || !TryJson(text, out var json)) return null;
        return json;
    }
}
