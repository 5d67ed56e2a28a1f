/*
 * Resumes an interrupted request, switches to another provider's model when one hits a limit, and
 * runs app-side drawing tools through the bridge. ResumeAsync uses the saved _resume state. If the
 * stop came during planning, it plans again. Otherwise it calls BuildAsync with a seed prompt
 * built from the earlier tool log. ContinueOnFallbackAsync either hands the conversation to a
 * fallback model or throws a message the user can act on. Each drawing method emits a
 * tool_call/tool_result pair to the UI under a fresh random id and appends to RunTrace. Bridge
 * exceptions become result text, while cancellation is rethrown.
 */
using Anthropic.Models.Messages;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Expects _resume to be set and clears it at once, so a later message does not resume the same
    /// stop a second time.
    /// </summary>
    private async Task ResumeAsync(string text, IReadOnlyList<UserImage> images, IAgentUi ui, CancellationToken ct)
    {
        var r = _resume!;
        // Only text that ContinueWords matches is kept as an extra note; any other text
        // contributes nothing.
        var extra = ContinueWords.Match(text).Success ? text.Trim() : "";
        // Strips a leading continue phrase and its trailing punctuation, so "please continue, add
        // fillets" leaves "add fillets", and a bare "continue" leaves an empty note.
        extra = Regex.Replace(extra, @"^\s*(?:please\s+|ok(?:ay)?[,.]?\s+|now\s+)?(continue|go on|keep going|resume|carry on|proceed|go ahead|pick up|המשך|תמשיך|להמשיך)\b[\s,.:;!-]*", "", RegexOptions.IgnoreCase).Trim();
        _resume = null;
        // Clearing the exhausted-provider list and model health lets providers that hit a limit
        // before the stop be tried again.
        lock (_exhausted) _exhausted.Clear();
        ModelHealth.Reset();
        RunTrace.Append(ConversationId, "app", "-", 0, "(continue)", false, 0,
            "resuming the " + r.Stage + " stopped by: " + r.Reason);
        // A stop during planning has no plan to resume, so the whole request runs again with the
        // saved images first and then any new ones.
        if (r.Stage == "planning")
        {
            ui.Emit(new { type = "activity", text = "Continuing: planning the interrupted request again" });
            await RunAsync(r.Request + (extra.Length > 0 ? "\n\n" + extra : ""),
                [.. r.Images, .. images], ui, ct);
            return;
        }
        var (client, s) = await PrepareAsync(ui, ct, main: true);
        await SweepDigestsAsync(ui, ct);
        // The new meter becomes _current and is the same meter that EndRequest reports on in the
        // finally block.
        var meter = _current = new UsageMeter();
        // Routing exists only in auto mode and is triaged from the original request, not from the
        // continue text.
        _routing = AutoMode(s) ? new RoutingRun(AutoRouting.Triage(r.Request)) : null;
        // With a saved plan, routing is refined from it, and in "task" routing mode the scenario
        // is detected from the request, the active document type and the plan.
        if (_routing != null && r.Plan is { } rp)
        {
            _routing.Refine(rp);
            if (s.RoutingMode == "task") _routing.Scenario = TaskProfiles.Detect(r.Request, await ActiveTypeAsync(ct), rp);
            EmitRoute(ui, "Continuing the interrupted build.");
        }
        _vision = r.Vision;
        _visionAngles = r.Angles ?? [];
        ui.Emit(new { type = "activity", text = "Continuing the build where it stopped (" + r.Reason + ")" });
        // The seed carries at most the last 60 tool-log lines, so a long earlier run is trimmed to
        // its most recent steps.
        var seed = r.ApprovalNotes + "\n\nRESUMING an interrupted build (it stopped: " + r.Reason + "). Done before the stop (tool log):\n" +
            (r.Log.Count > 0 ? string.Join("\n", r.Log.TakeLast(60)) : "(nothing recorded)") +
            (r.Summary.Length > 0 ? "\nLast summary: " + r.Summary : "") +
            "\nContinue from the ACTUAL current SOLIDWORKS state (the model sheets show it): do NOT redo completed steps - send only the remaining plan steps." +
            (extra.Length > 0 ? "\nEngineer's note with 'continue': " + extra : "");
        _activeRequest = "continuing the interrupted build of: " + r.Request;
        // _resumeLog hands the earlier log to BuildAsync alongside the seed text.
        _resumeLog = r.Log;
        try
        {
            await BuildAsync(client, s, meter, ui, r.Request,
                [.. r.Images, .. images], r.Plan, seed, ct);
        }
        finally
        {
            _activeRequest = null;
            // The sweep uses CancellationToken.None so that cleanup still runs when the build was
            // cancelled.
            await SweepDigestsAsync(ui, CancellationToken.None);
            EndRequest(ui, meter, "(continue) " + r.Request);
        }
    }

    private async Task<LoopResult> ContinueOnFallbackAsync(ProviderClient client, string role, ModelInfo model, string effort,
        string system, List<ToolUnion> tools, List<MessageParam> messages, IAgentUi ui, UsageMeter meter,
        string submitTool, int maxTurns, CancellationToken ct, List<string> log, string finalText, string kind)
    {
        // The fallback excludes exhausted providers and requires a saved key; the last argument is
        // true only for the executor, lead and reviewer roles.
        var fallbackId = AutoRouting.Fallback(model.Id, Exhausted(), ProviderAccess.HasKey,
            role is "executor" or "lead" or "reviewer");
        // Throws instead of continuing when no fallback model exists or no turns remain.
        if (fallbackId == null || maxTurns <= 0)
        {
            var limited = string.Join(", ", Exhausted());
            bool offline;
            // Counts as offline only when at least one provider is recorded and every recorded
            // reason is "connection failure"; a mix of limits and connection failures gets the
            // limit message.
            lock (_exhausted)
                offline = _exhausted.Count > 0 && _exhausted.Values.All(v => v.Item2 == "connection failure");
            throw new InvalidOperationException(offline
                ? "The connection to the AI providers failed (" + limited + "). Check this PC's internet connection or proxy, then send the request again. Work done so far stays in SOLIDWORKS."
                : "Every AI provider with a saved key hit a limit (" + limited + "). Add credit or another provider's key in Settings, or wait for the rate limit to reset. Work done so far stays in SOLIDWORKS.");
        }
        var fallback = Models.Get(fallbackId);
        var said = ProviderLimitException.Said(model.Provider, kind);
        ui.Emit(new { type = "activity", text = $"{Models.Get(model.Id).Label}: {said} - continuing with {fallback.Label}" });
        // Capitalizes the first letter of the provider's message for the chat line, so this line
        // assumes that message is not empty.
        ui.Emit(new { type = "assistant", text = $"_{char.ToUpperInvariant(said[0])}{said[1..]} - the {role} continues with **{fallback.Label}** (cheapest available default of another provider)._" });
        RunTrace.Append(ConversationId, role, model.Id, 0, "(provider limit)", true, 0,
            $"{model.Provider} {kind} -> {fallback.Id}");
        // Both the limited model and the fallback are passed on, so ContinueWithAsync receives the
        // original model alongside the replacement.
        return await ContinueWithAsync(client, role, model, fallback, said, effort, system, tools, messages, ui, meter,
            submitTool, maxTurns, ct, log, finalText);
    }

    /// <summary>
    /// Returns null when there is nothing for the app to build. Otherwise it returns whether the
    /// result needs no further AI work, a one-line log entry, and a prompt fragment to append.
    /// </summary>
    private async Task<(bool clean, string log, string prompt)?> BuildDrawingFromSpecAsync(JsonElement? plan, bool release, IAgentUi ui, CancellationToken ct)
    {
        if (CursorOnly)
            return null;
        // A drawing_spec that is missing, not an object, or an empty object means no app build.
        if (plan is not { } p || p.ValueKind != JsonValueKind.Object ||
            !p.TryGetProperty("drawing_spec", out var specEl) || specEl.ValueKind != JsonValueKind.Object ||
            !specEl.EnumerateObject().Any())
            return null;
        if (DocumentTarget.Of(plan) == "edit_existing")
            return (false, "- drawing_build (app) → skipped: the plan edits the existing drawing",
                "\n\n<app_built_drawing status=\"skipped\">The plan edits the EXISTING drawing, so the app did not build a new one. Bring the open drawing to the plan's drawing_spec in place: edit, rotate or re-cut existing views (drawing_view edit/rotate/edit_section/edit_detail), add only missing views and annotations, delete only wrong ones, then run drawing_check.</app_built_drawing>");
        // An earlier log entry holding a JSON build result shows the drawing was already built
        // before a stop, so building again would duplicate it.
        if (_buildLog.Any(l => l.StartsWith("- drawing_build (app) → {", StringComparison.Ordinal)))
            return (false, "- drawing_build (app) → skipped: the drawing was built before the stop",
                "\n\n<app_built_drawing status=\"kept\">The app built this request's drawing BEFORE the build was stopped, and drawings saved since then exist (the tool log names them). Do NOT build or create any drawing again (no drawing_build, create_drawing, drawing_duplicate). Open each existing drawing (open_document with its path or title), finish it in place, run drawing_check and save_document without file_name.</app_built_drawing>");

        // Copies the spec into a mutable JsonObject so that release status, company fixes and hole
        // tables can change it without touching the plan.
        var args = JsonNode.Parse(specEl.GetRawText())!.AsObject();
        if (release) args["status"] = "RELEASE";
        // Each convention fix that is applied is written to the run trace as its own entry.
        foreach (var fix in CompanyFlow().Apply(args, _partSurvey))
            RunTrace.Append(ConversationId, "app", "-", 0, "(company conventions)", false, 0, fix);
        Engineering.PartAnalysis.EnrichHoleTables(args, _partSurvey);
        // An explicit general tolerance class (ISO 2768-m, etc.) in the notes becomes the saved default
        // when no general tolerance is set yet.
        if (string.IsNullOrEmpty(_settings?.GeneralTolerance))
        {
            var cls = DrawingStyle.ClassIn(args["notes"]?.ToJsonString() ?? "");
            if (cls != null)
            {
                // Settings are reloaded and checked again before saving, so a general tolerance
                // already saved elsewhere is not overwritten; the in-memory settings are then kept
                // in step.
                var updated = SettingsStore.Load();
                if (string.IsNullOrEmpty(updated.GeneralTolerance))
                {
                    updated.GeneralTolerance = cls;
                    SettingsStore.Save(updated);
                    _settings.GeneralTolerance = cls;
                }
            }
        }
        var recipe = DrawingStyle.Recipe(plan);

        // The id is the first 8 hex characters of a GUID and pairs this tool_call with its
        // tool_result in the UI.
        var id = "drawing_build_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "phase", phase = "executing", model = "SydaVik drawing builder (no AI)" });
        ui.Emit(new { type = "tool_call", id, name = "drawing_build", input = args, role = "app" });
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var text = ""; var error = false; var clean = false;
        try
        {
            var result = FromBridge(await CallBridgeAsync("drawing_build", JsonSerializer.SerializeToElement(args), "approved", ct));
            text = string.Join("\n", result.Content.OfType<TextItem>().Select(x => x.Text));
            error = result.IsError;
            if (!error)
            {
                using var doc = JsonDocument.Parse(text);
                var rootBuild = doc.RootElement;
                // Clean requires both parts: "problems" absent or empty, and a "check" object that
                // passes; a result with no "check" is never clean.
                clean = (!rootBuild.TryGetProperty("problems", out var pr) || pr.GetArrayLength() == 0)
                    && rootBuild.TryGetProperty("check", out var ck) && ReviewPolicy.DrawingCheckPasses(ck);
                // Drawing and model file names, without extensions, are recorded as changed
                // documents under the _ownFiles lock.
                if (rootBuild.TryGetProperty("drawing", out var dwgProp) && dwgProp.ValueKind == JsonValueKind.String
                    && dwgProp.GetString() is { Length: > 0 } dwgPath)
                    lock (_ownFiles) _changedDocs.Add(Path.GetFileNameWithoutExtension(dwgPath));
                if (rootBuild.TryGetProperty("model", out var mdlProp) && mdlProp.ValueKind == JsonValueKind.String
                    && mdlProp.GetString() is { Length: > 0 } mdlPath)
                    lock (_ownFiles) _changedDocs.Add(Path.GetFileNameWithoutExtension(mdlPath));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { text = "drawing_build failed: " + e.Message; error = true; }
        ui.Emit(new { type = "tool_result", id, isError = error, text, images = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "app", "-", 0, "drawing_build", error, sw.ElapsedMilliseconds, text);
        // Only the first 300 characters go into the log line, with newlines flattened to spaces
        // when it is returned.
        var reportSummary = text.Length > 300 ? text[..300] + "…" : text;
        // The "confirm only" sentence is added only when the check is clean and no style recipe
        // remains.
        var instructions = error
            ? "\n\n<app_built_drawing status=\"failed\">\n" + text + "\n</app_built_drawing>\nThe automatic drawing build failed: build the drawing from the plan's drawing_spec with the tools, then run drawing_check."
            : "\n\n<app_built_drawing>\n" + text + "\n</app_built_drawing>\nThe app already BUILT this drawing from the plan's drawing_spec (views, sections, details, functional DimXpert scheme, notes, status). Do NOT recreate views or re-import dimensions. Fix ONLY the listed problems and check issues, editing views and annotations in place, then run drawing_check. Keep the sheet format, paper and scale the app set: they fit the views (a scale_note says why the scale differs from the plan). Change them only when drawing_check reports views that do not fit, and then as drawing_setup's warning says - never back to a scale the views did not fit at." + (clean && recipe.Length == 0 ? " The check is clean: only confirm the result." : "");
        if (!error && recipe.Length > 0) instructions += DrawingStyle.BuilderWork(recipe);
        // A pending recipe forces clean to false, so the AI still gets the builder work even after
        // a clean check.
        return (clean && !error && recipe.Length == 0, "- drawing_build (app) → " + (error ? "ERROR " : "") + reportSummary.Replace('\n', ' '), instructions);
    }
    /// <summary>
    /// Returns the bridge text whether it succeeded or failed, so callers cannot tell an error from
    /// this value alone. The elapsed time is traced as 0.
    /// </summary>
    private async Task<string> EnsureDrawingBaselineAsync(IAgentUi ui, CancellationToken ct)
    {
        var id = "drawing_baseline_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "drawing_baseline", input = new { }, role = "app" });
        string text; bool error;
        try
        {
            // existing_only is true when the document target is editing the existing drawing.
            var result = FromBridge(await CallBridgeAsync("drawing_baseline", JsonSerializer.SerializeToElement(new { existing_only = _docTarget == "edit_existing" }), "approved", ct));
            text = string.Join("\n", result.Content.OfType<TextItem>().Select(x => x.Text));
            error = result.IsError;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { text = "Drawing baseline unavailable: " + e.Message; error = true; }
        ui.Emit(new { type = "tool_result", id, isError = error, text, images = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "app", "-", 0, "drawing_baseline", error, 0, text);
        return text;
    }
    /// <summary>
    /// Passes only when the bridge reports no error and ReviewPolicy accepts the parsed check.
    /// Exceptions and error results leave it failing.
    /// </summary>
    private async Task<(bool Pass, string Text)> VerifyDrawingAsync(IAgentUi ui, CancellationToken ct, bool release = false)
    {
        var id = "drawing_check_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "drawing_check", input = new { }, role = "app" });
        var passed = false;
        string result;
        try
        {
            var output = FromBridge(await CallBridgeAsync("drawing_check", JsonSerializer.SerializeToElement(new { release }), "return", ct));
            result = string.Join("\n", output.Content.OfType<TextItem>().Select(item => item.Text));
            if (!output.IsError)
            {
                using var doc = JsonDocument.Parse(result);
                passed = ReviewPolicy.DrawingCheckPasses(doc.RootElement);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            result = "Drawing verification unavailable: " + e.Message;
        }
        // The UI error flag mirrors the check outcome, so a failing check is shown as an error
        // even when the tool call itself succeeded.
        ui.Emit(new { type = "tool_result", id, isError = !passed, text = result, images = Array.Empty<string>() });
        if (!passed)
            ui.Emit(new { type = "error", message = "Drawing verification remains incomplete. Resolve the reported requirements and checks before treating this drawing as ready." });
        return (passed, result);
    }
}
