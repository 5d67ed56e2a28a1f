/*
 * Takes a picture of the requested design, drawn by an image model, through its whole life before
 * or beside a build. A waiting vision is found by WaitingVision and can be redrawn from text or a
 * marked region, approved, or skipped or discarded. Approving it draws extra angles, which the
 * engineer keeps, redraws or drops. Approval stores the picture and any kept angles in
 * _approvedVision, and RunAsync then starts the build. A parallel vision in _parallelVision is
 * drawn while a build runs, and approving it runs the agent again with a correction request. The
 * file also builds the model-sheet blocks placed ahead of a request and reads the active
 * document's title and kind.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// <summary>
/// The target vision: a picture of the requested design drawn by the image model, which the engineer can
/// refine, approve (with further angles) or skip before the build, or approve beside a running build to
/// correct it afterwards. Also the model sheets that go into a request, and the active document's kind.
/// </summary>
public sealed partial class AgentSession
{
    // Draws a vision beside a build that already runs; it is shown only if it arrives within two minutes.
    private async Task ShowVisionAsync(string request, List<UserImage> images, IAgentUi ui, CancellationToken ct)
    {
        // Every exception ends inside this method. A timeout of the local two-minute limit gets a
        // message, and everything else is swallowed by the final bare catch, including
        // cancellation through ct.
        try
        {
            // Cancels itself after two minutes; cancellation of ct is forwarded into it by the
            // registration below.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The registration is disposed before limit, in reverse using order. The
            // ObjectDisposedException catch covers a callback that races the disposal of limit.
            using var stop = ct.Register(() =>
            {
                try { limit.Cancel(); }
                catch (ObjectDisposedException) { }
            });
            var vision = await VisionAsync(request, images, ui, limit.Token);
            if (vision is null)
                return;
            // Only one parallel vision is held, so an earlier one still on screen is reported as
            // skipped before it is replaced.
            var previous = _parallelVision;
            if (previous != null)
                ui.Emit(new { type = "vision_resolved", id = previous.Id, version = previous.Versions.Count, action = "skipped", parallel = true });
            var pv = new PendingVision
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Request = request,
                Images = images.ToList(),
                Shots = _lastVisionShots.ToList(),
                Parallel = true
            };
            pv.Versions.Add(vision);
            _parallelVision = pv;
            EmitVisionCard(ui, pv);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the two-minute timer fired and ct itself was not cancelled.
            ui.Emit(new { type = "assistant", text = "The picture of the design did not arrive within two minutes - the image model is slow or not answering. The build is not affected." });
        }
        catch { }
    }

    /// <summary>
    /// Builds the prompt for the correction run: edit the existing parts toward the approved
    /// picture, keep dimensions and file names, and end with the original request appended.
    /// </summary>
    internal static string CorrectionRequest(string original) =>
        "I approved the attached target vision for this design after it was built. Take it as the goal now: compare the built model with the vision and change the EXISTING parts so the result matches it in shape, arrangement, features and proportions (not colour, lighting or rendering style). Keep every dimension the request and the calculations fixed, keep the file names, and do not start new parts unless the vision shows one that is missing. Where the model already matches, change nothing and say so.\nThe original request was: " + original;

    private async Task CorrectToVisionAsync(PendingVision pv, IAgentUi ui, CancellationToken ct)
    {
        // The parallel slot is emptied before the correction run, so a later build can hold a new
        // parallel vision.
        _parallelVision = null;
        // The approved event is sent here only if the vision is not already marked approved.
        if (!pv.Approved)
            ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "approved", parallel = true });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0L,
            $"v{pv.Versions.Count} beside the build - the built design is corrected to it");
        // A vision approved beside a build carries no extra angles, so the second item of the
        // tuple is an empty list.
        _approvedVision = (pv.Versions[^1], new List<UserImage>());
        await RunAsync(CorrectionRequest(pv.Request), pv.Images, ui, ct);
    }

    /// <summary>
    /// Builds a data URL from the media type and base64 text, for example
    /// "data:image/png;base64,...".
    /// </summary>
    private static string DataUrl(UserImage i) => "data:" + i.MediaType + ";base64," + i.Base64Data;

    private void EmitVisionCard(IAgentUi ui, PendingVision pv)
    {
        // The version number is the count of drawn versions, so the first picture is v1.
        ui.Emit(new { type = "vision", id = pv.Id, version = pv.Versions.Count, image = DataUrl(pv.Versions[^1]), awaiting = true, parallel = pv.Parallel });
        // Parallel cards leave the phase alone because a build is running; they only add a trace
        // entry.
        if (pv.Parallel)
        {
            RunTrace.Append(ConversationId, "app", "-", 0, "(vision shown)", false, 0L,
                $"vision v{pv.Versions.Count} beside the build - approve, change or skip");
            return;
        }
        // A non-parallel vision moves the UI to the awaiting_vision phase until the engineer
        // approves, refines or skips it.
        ui.Emit(new { type = "phase", phase = "awaiting_vision", model = "" });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision shown)", false, 0L,
            $"vision v{pv.Versions.Count} awaiting the engineer");
    }

    /// <summary>
    /// A plain chat turn while a vision waits becomes a whole-picture refinement, with no mask and
    /// the default id.
    /// </summary>
    private Task VisionTurnAsync(string text, IReadOnlyList<UserImage> images, IAgentUi ui, CancellationToken ct) =>
        RefineVisionAsync(text, images, null, null, ui, ct);

    public async Task RefineVisionAsync(string text, IReadOnlyList<UserImage> images, UserImage? mask, UserImage? marked,
        IAgentUi ui, CancellationToken ct, string? id = null)
    {
        var pv = WaitingVision(id);
        if (pv == null)
        {
            ui.Emit(new { type = "error", message = "That vision is no longer waiting." });
            return;
        }
        // A regional redraw needs both the mask and the marked image. If only one is given, the
        // whole picture is refined.
        var regional = mask != null && marked != null;
        // Text matched by VisionOk, with no images and no region, is taken as approval. It
        // confirms shown angles with "ok", or approves the current version.
        if (!regional && images.Count == 0 && VisionOk.IsMatch(text))
        {
            if (pv.AnglesShown)
                await ConfirmAnglesAsync(pv.Id, "ok", ui, ct);
            else
                await ApproveVisionAsync(pv.Id, ui, ct);
            return;
        }
        _settings ??= SettingsStore.Load();
        // Refining after the angles appeared throws them away; approving again draws new ones.
        if (pv.AnglesShown)
        {
            ui.Emit(new { type = "vision_resolved", id = pv.Id, version = "angles", action = "refined" });
            pv.Angles.Clear();
            pv.AngleLabels.Clear();
            pv.AnglesShown = false;
        }
        // Empty text, for example when only a reference image is attached, becomes a placeholder
        // so the feedback entry is never blank.
        var feedback = string.IsNullOrWhiteSpace(text) ? "(see the attached reference)" : text.Trim();
        // Feedback builds up across refinements. A whole-picture redraw receives the full list,
        // while a regional redraw receives only this latest entry.
        pv.Feedback.Add(regional ? "(only in the area the engineer marked) " + feedback : feedback);
        pv.Images.AddRange(images);
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "refined", parallel = pv.Parallel });
        if (!pv.Parallel)
        {
            ui.Emit(new { type = "phase", phase = "vision", model = "" });
            ui.Emit(new { type = "activity", text = regional ? "Redrawing the marked area…" : "Redrawing the vision with your changes…" });
        }
        VisionImage.Result? result;
        try
        {
            // Both branches redraw from the latest version, pv.Versions[^1].
            result = regional
                ? await VisionImage.RefineRegionAsync(pv.Request, pv.Versions[^1], feedback, mask!, marked!, _settings.VisionModel, ct, false)
                : await VisionImage.RefineAsync(pv.Request, pv.Versions[^1], pv.Feedback, pv.Shots, pv.Images, _settings.VisionModel, ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the card is shown again with the unchanged latest version, so the
            // vision can still be acted on, and the exception is rethrown.
            EmitVisionCard(ui, pv);
            throw;
        }
        catch
        {
            // Any other failure is handled the same way as an empty answer.
            result = null;
        }
        if (result == null)
            ui.Emit(new { type = "error", message = "The image model did not answer - the previous picture is kept. Try again, or use it as it is." });
        else
        {
            pv.Versions.Add(result.Image);
            RunTrace.Append(ConversationId, "vision", result.Model, 0, "target_vision", false, result.Milliseconds,
                $"v{pv.Versions.Count}: {pv.Feedback[^1]}");
        }
        // The card is emitted in both cases; after a failure it shows the previous picture under
        // the same version number.
        EmitVisionCard(ui, pv);
    }

    public async Task ApproveVisionAsync(string id, IAgentUi ui, CancellationToken ct)
    {
        var pv = WaitingVision(id);
        // The id comparison also rejects the call when WaitingVision returns a vision other than
        // the one named.
        if (pv == null || pv.Id != id)
        {
            ui.Emit(new { type = "error", message = "That vision is no longer waiting (it was refined, approved or discarded)." });
            return;
        }
        _settings ??= SettingsStore.Load();
        // A parallel vision gets no extra angles and goes straight to the correction run.
        if (pv.Parallel)
        {
            await CorrectToVisionAsync(pv, ui, ct);
            return;
        }
        var approved = pv.Versions[^1];
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "approved" });
        ui.Emit(new { type = "phase", phase = "vision", model = "" });
        ui.Emit(new { type = "activity", text = "Drawing the approved design from other angles…" });
        List<(string, UserImage)> angles;
        try
        {
            // Returns (label, image) pairs, one for each further view.
            angles = await VisionImage.AnglesAsync(pv.Request, approved, _settings.VisionModel, ct);
        }
        catch (OperationCanceledException)
        {
            EmitVisionCard(ui, pv);
            throw;
        }
        catch
        {
            // A failure gives an empty list, so the build starts with the approved picture alone.
            angles = new List<(string, UserImage)>();
        }
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0L,
            $"v{pv.Versions.Count} after {pv.Feedback.Count} change(s); {angles.Count} more angle(s)");
        // When angles exist, the flow stops at the angles card and ConfirmAnglesAsync continues
        // it.
        if (angles.Count > 0)
        {
            pv.Angles = angles.Select(a => a.Item2).ToList();
            pv.AngleLabels = angles.Select(a => a.Item1).ToList();
            pv.AnglesShown = true;
            EmitAnglesCard(ui, pv);
            return;
        }
        // With no angles, the pending vision is cleared and the build runs with the picture alone.
        _visionPending = null;
        _approvedVision = (approved, new List<UserImage>());
        await RunAsync(pv.Request, pv.Images, ui, ct);
    }

    private void EmitAnglesCard(IAgentUi ui, PendingVision pv)
    {
        ui.Emit(new
        {
            type = "vision_angles",
            id = pv.Id,
            awaiting = true,
            images = pv.Angles.Select((image, i) => new { label = i < pv.AngleLabels.Count ? pv.AngleLabels[i] : "", image = DataUrl(image) })
        });
        ui.Emit(new { type = "phase", phase = "awaiting_vision", model = "" });
    }

    public async Task ConfirmAnglesAsync(string id, string action, IAgentUi ui, CancellationToken ct)
    {
        var pv = _visionPending;
        // Only the pending non-parallel vision whose angles are currently shown can be confirmed.
        if (pv == null || pv.Id != id || !pv.AnglesShown)
        {
            ui.Emit(new { type = "error", message = "Those views are no longer waiting." });
            return;
        }
        _settings ??= SettingsStore.Load();
        // "redo" redraws the views from the latest version and waits again. If nothing comes back,
        // the old views stay.
        if (action == "redo")
        {
            ui.Emit(new { type = "vision_resolved", id = pv.Id, version = "angles", action = "redrawn" });
            ui.Emit(new { type = "phase", phase = "vision", model = "" });
            ui.Emit(new { type = "activity", text = "Drawing the other views again…" });
            List<(string, UserImage)> angles;
            try
            {
                angles = await VisionImage.AnglesAsync(pv.Request, pv.Versions[^1], _settings.VisionModel, ct);
            }
            catch (OperationCanceledException)
            {
                EmitAnglesCard(ui, pv);
                throw;
            }
            catch
            {
                angles = new List<(string, UserImage)>();
            }
            if (angles.Count > 0)
            {
                pv.Angles = angles.Select(a => a.Item2).ToList();
                pv.AngleLabels = angles.Select(a => a.Item1).ToList();
            }
            else
                ui.Emit(new { type = "error", message = "The image model did not answer - the previous views are kept." });
            EmitAnglesCard(ui, pv);
            return;
        }
        // Any action other than "redo" and "drop" keeps the views, including the "ok" sent by
        // RefineVisionAsync.
        var keep = action != "drop";
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = "angles", action = keep ? "approved" : "dropped" });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision views confirmed)", false, 0L,
            keep ? $"{pv.Angles.Count} view(s) kept" : "views dropped - the approved picture only");
        _visionPending = null;
        // The pending slot is cleared before the build, and the dropped case passes an empty list
        // of angles.
        _approvedVision = (pv.Versions[^1], keep ? pv.Angles : new List<UserImage>());
        await RunAsync(pv.Request, pv.Images, ui, ct);
    }

    public async Task SkipVisionAsync(string id, bool discard, IAgentUi ui, CancellationToken ct)
    {
        // The parallel vision is checked first. Skipping it only logs the skip, and the built
        // design stays as it is.
        var parallel = _parallelVision;
        if (parallel != null && parallel.Id == id)
        {
            _parallelVision = null;
            ui.Emit(new { type = "vision_resolved", id = parallel.Id, version = parallel.Versions.Count, action = "skipped", parallel = true });
            RunTrace.Append(ConversationId, "app", "-", 0, "(vision skipped)", false, 0L,
                "the picture beside the build was not approved - the design stays as built");
            return;
        }
        var pv = _visionPending;
        // An unknown or stale id is ignored without any message.
        if (pv == null || pv.Id != id)
            return;
        _visionPending = null;
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = discard ? "discarded" : "skipped" });
        // Discarding ends without a build and records the request in _digest with a note that
        // nothing was built.
        if (discard)
        {
            ui.Emit(new { type = "phase_clear" });
            _digest.Add((pv.Request, "(vision discarded by the engineer - nothing was planned or built)"));
            return;
        }
        // Skipping sets _skipVision and then runs the original request with its images.
        _skipVision = true;
        await RunAsync(pv.Request, pv.Images, ui, ct);
    }

    // Draws the target vision from an isometric capture of the open model and the saved model pictures (at most four).
    private async Task<UserImage?> VisionAsync(string request, List<UserImage> attachments, IAgentUi ui, CancellationToken ct)
    {
        // The same id links the tool_call event to its tool_result.
        var id = "vision_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "target_vision", input = new { goal = request }, role = "app" });
        ui.Emit(new { type = "activity", text = "Drawing the target vision from the current parts…" });
        var shots = new List<UserImage>();
        if (SolidWorksToolsAvailable)
        {
            try
            {
                // Asks the bridge for one isometric capture of the open document at up to 1024 px.
                // An error result leaves shots empty.
                var output = FromBridge(await CallBridgeAsync("capture_views",
                    JsonSerializer.SerializeToElement(new { views = new[] { "isometric" }, max_size_px = 1024 }),
                    "return", ct, true, null));
                if (!output.IsError)
                    shots.AddRange(output.Content.OfType<ImageItem>().Select(i => new UserImage(i.MediaType, i.Base64, null)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch { }
        }
        // Saved model pictures fill up the list until it holds four screenshots in total, counting
        // the live capture.
        foreach (var (name, path) in ModelDigests.Load(request, _activeTitle, 120000, false).Images)
        {
            if (shots.Count >= 4)
                break;
            // When a live capture exists, the saved picture of the active document is skipped.
            // Names are compared without extension and case, for example "Bracket.png" against
            // "bracket.SLDPRT".
            if (shots.Count > 0 && _activeTitle != null
                && string.Equals(Path.GetFileNameWithoutExtension(name), Path.GetFileNameWithoutExtension(_activeTitle), StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // Saved pictures are sent as PNG, and a file that cannot be read is skipped.
                shots.Add(new UserImage("image/png", Convert.ToBase64String(File.ReadAllBytes(path)), null));
            }
            catch { }
        }
        VisionImage.Result? result;
        try
        {
            // If settings were never loaded, the model choice falls back to "auto".
            result = await VisionImage.GenerateAsync(request, shots, attachments, _settings?.VisionModel ?? "auto", ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            result = null;
        }
        if (result == null)
        {
            // Uses VisionImage.LastFailure as the reason when it is not empty.
            var why = VisionImage.LastFailure.Length > 0 ? VisionImage.LastFailure : "no image model answered";
            ui.Emit(new { type = "tool_result", id, isError = true, text = "No target vision: " + why + ".", images = Array.Empty<string>() });
            ui.Emit(new { type = "assistant", text = "The picture of the design could not be drawn: " + why + ". The work continues without it." });
            return null;
        }
        // Stored only on success, so later visions copy the shots that actually produced this
        // picture.
        _lastVisionShots = shots;
        ui.Emit(new
        {
            type = "tool_result",
            id,
            isError = false,
            text = $"Target vision drawn by {result.Model} in {result.Milliseconds / 1000} s from {shots.Count} screenshot(s)",
            images = Array.Empty<string>()
        });
        RunTrace.Append(ConversationId, "vision", result.Model, 0, "target_vision", false, result.Milliseconds,
            $"{shots.Count} screenshot(s), {attachments.Count} attachment(s)");
        return result.Image;
    }

    private ModelDigests.Loaded LoadDigests(IAgentUi? ui)
    {
        // Background projects get no model sheets.
        if (_project.Background)
            return ModelDigests.Loaded.None;
        var loaded = ModelDigests.Load(_activeRequest, _activeTitle, 120000, false);
        // The announcement appears only when the sheet count or size differs from the last one
        // shown, so repeated turns with the same sheets stay silent.
        if (ui != null && loaded.Models > 0 && _digestsAnnounced != (loaded.Models, loaded.Chars))
        {
            _digestsAnnounced = (loaded.Models, loaded.Chars);
            ui.Emit(new
            {
                type = "activity",
                text = $"Loaded {loaded.Models} model sheet(s) ({loaded.Chars / 1024} KB"
                       + (loaded.Images.Count > 0 ? $", {loaded.Images.Count} picture(s)" : "")
                       + ") into the request - no scouting needed for them"
            });
        }
        return loaded;
    }

    // Puts the model sheets (and their pictures) ahead of the content, closed by a cache mark.
    private List<ContentBlockParam> WithDigests(List<ContentBlockParam> content, IAgentUi? ui, string? onlyNamedIn = null)
    {
        // With onlyNamedIn, only sheets named in that text are loaded (the last argument is true).
        // This skips the background check and the announcement in LoadDigests.
        var loaded = onlyNamedIn != null
            ? ModelDigests.Load(onlyNamedIn, _activeTitle, 120000, true)
            : LoadDigests(ui);
        // Without sheet text, the content is returned unchanged and any pictures are ignored too.
        if (loaded.Text.Length == 0)
            return content;
        var blocks = new List<ContentBlockParam> { new TextBlockParam { Text = loaded.Text } };
        foreach (var (name, path) in loaded.Images)
        {
            try
            {
                var data = Convert.ToBase64String(File.ReadAllBytes(path));
                blocks.Add(new TextBlockParam { Text = "Picture of " + name + " (isometric):" });
                // Each picture is preceded by a caption naming it and is sent as PNG.
                blocks.Add(new ImageBlockParam { Source = new Base64ImageSource { Data = data, MediaType = MediaType.ImagePng } });
            }
            catch { }
        }
        // The closing marker carries an ephemeral cache-control breakpoint, so the prefix of
        // sheets and pictures up to here can be reused from the prompt cache.
        blocks.Add(new TextBlockParam { Text = "(end of model sheets)", CacheControl = new CacheControlEphemeral() });
        // The sheets come ahead of the caller's content blocks.
        return blocks.Concat(content).ToList();
    }

    private async Task<string?> ActiveTypeAsync(CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable)
            return null;
        try
        {
            var output = FromBridge(await CallBridgeAsync("get_active_doc", JsonSerializer.SerializeToElement(new { }), "return", ct, true, null));
            // The text items of the bridge result are joined and parsed as one JSON object, and
            // its "type" property is read.
            using var doc = JsonDocument.Parse(string.Join("", output.Content.OfType<TextItem>().Select(t => t.Text)));
            return doc.RootElement.TryGetProperty("type", out var type) ? type.GetString() : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A bridge, parse or type failure gives null, the same as having no SolidWorks tools.
            return null;
        }
    }

    /// <summary>
    /// The kind comes from the extension of _activeTitle without regard to case, so "Frame.sldasm"
    /// gives "assembly". Any other extension gives null.
    /// </summary>
    private string? ActiveKind() =>
        _activeTitle == null
            ? null
            : Path.GetExtension(_activeTitle).ToUpperInvariant() switch
            {
                ".SLDASM" => "assembly",
                ".SLDDRW" => "drawing",
                ".SLDPRT" => "part",
                _ => null
            };

    private static string? ActiveTitle(string context)
    {
        try
        {
            // Reads active_document from the context JSON. Missing or null gives null, and invalid
            // JSON or a non-string value throws and is caught below.
            return JsonNode.Parse(context)?["active_document"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    private string ProjectLine()
    {
        var root = _project.Root;
        // Without a linked root, the line tells the model which tools are unavailable.
        var line = root != null
            ? "folder linked: " + root
            : "no project folder linked - PRD, calculations and project-file tools are unavailable (do not call them)";
        var company = CompanyFolders.PromptLine();
        // The company folder line is appended on a new line only when PromptLine returns one.
        return line + (company != null ? "\n" + company : "");
    }
}
