using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// Target vision: a separate image model draws what the design will look like before any tools run;
/// feedback redraws it; the approved picture becomes a hard target for this turn.
public sealed partial class AgentSession
{
#if LEFT_OUT_OF_BUILD // other versions of QuickDraft and WantsVision; the built ones are in AgentSession.ImportAndApproval.cs
    /// With "only after my instruction" handling, a drawable job is proposed rather than executed -
    /// the vision waits for the build word, like the step waves do.
    private bool QuickDraft(AppSettings s, string message)
        => s.PlanApproval == "quick" && _pending is null && !AutoRouting.Triage(message).Drawing
           && s.Orchestration != "single";

    /// Visions only for image requests: the engineer asked to see or render it, or the step traffic runs on the
    /// vision image model. Detail and dimension steps keep the quiet opening.
    private bool WantsVision(AppSettings s, string request, string message, bool revision)
    {
        if (!s.VisionImage || _metered) return false;
        if (s.Autonomy == "work") return false;  // "work that builds things alone" is executing by default; "approve" keeps the extra beat
        // "After my instruction" also asks whether the enclosing area may be read before scouting more detail.
        // Follow-ups are no exception: before another vision, reading the model can settle the geometry.
        if (s.PlanApproval == "quick" && !AsksForPicture.IsMatch(request + " " + message)) return false;
        // A redraw needs an ask for another picture - "fix the model so it matches the vision" must build, not drift.
        if (revision && !Regex.IsMatch(message,
            @"\b(new|another|different|regenerate|redo|redraw|update)\b.{0,30}\b(vision|image|picture|render|concept)\b",
            RegexOptions.IgnoreCase)) return false;
        if (AutoRouting.Triage(request).Drawing) return false;  // a drawing or page has no shape to show
        // The traffic: asked-to-visualise image work, on its own default or per the model's step policy.
        var scn = _routing?.Scenario
                  ?? TaskProfiles.Detect(request, _activeTitle is null ? null
                      : Path.GetExtension(_activeTitle).ToUpperInvariant() switch { ".SLDASM" => "assembly", ".SLDDRW" => "drawing", _ => "part" }, null);
        if (scn is Scenario.Modify or Scenario.Create) return true;
        return scn is Scenario.BuildOut or Scenario.Reverse
               && Regex.IsMatch(request + " " + message, @"\b(vision|render|picture|image|concept|visuali[sz]e|mock-?up|show me (how|what))\b", RegexOptions.IgnoreCase);
    }
#endif

    private async Task ShowVisionAsync(string request, List<UserImage> images, IAgentUi ui, CancellationToken ct)
    {
        // Two minutes, enforced only on THIS call (cooperative - a shared CTS timer can fire after a
        // quick approve and cancel the next step): a hung image model must not keep the mask window
        // waiting on the picture forever. Cancellation by the engineer stays a real cancel.
        try
        {
            // The two-minute limit lives on its own token source so its timer cannot outlive this
            // call and cancel a later step. The engineer's token is linked in by the registration
            // below.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The callback can race the disposal of the limit source. A cancel that arrives after
            // disposal is ignored rather than thrown out of the registration.
            using var stop = ct.Register(() => { try { limit.Cancel(); } catch (ObjectDisposedException) { } });
            var img = await VisionAsync(request, images, ui, limit.Token);
            if (img is null) return;

            // A fresher draw handed over while this one was still waiting supersedes it: a card for a
            // version that never reached anyone would strand the one actually on screen.
            var superseded = _parallelVision;
            if (superseded is not null)
                ui.Emit(new { type = "vision_resolved", id = superseded.Id, version = superseded.Versions.Count, action = "skipped", parallel = true });

            var v = new PendingVision
            {
                Id = Guid.NewGuid().ToString("N")[..12], Request = request, Images = images.ToList(),
                Shots = _lastVisionShots.ToList(), Parallel = true
            };
            v.Versions.Add(img);
            _parallelVision = v;
            EmitVisionCard(ui, v);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            ui.Emit(new { type = "assistant", text = "The picture of the design did not arrive within two minutes - the image model is slow or not answering. The build is not affected." });
        }
        catch { /* a missing picture must never stop the build */ }
    }

    /// The turn that builds AFTER a parallel vision was approved. "Target only" corrects the built
    /// model to the agreed picture - its dimensions stay fixed, and the plan gets no extra beats,
    /// because the picture was reviewed while the model moved ahead.
    internal static string CorrectionRequest(string original)
        => "I approved the attached target vision for this design after it was built. Take it as the goal now: " +
           "compare the built model with the vision and change the EXISTING parts so the result matches it in shape, arrangement, features and proportions " +
           "(not colour, lighting or rendering style). Keep every dimension the request and the calculations fixed, keep the file names, and do not start new parts unless the vision shows one that is missing. " +
           "Where the model already matches, change nothing and say so.\nThe original request was: " + original;

    private async Task CorrectToVisionAsync(PendingVision pv, IAgentUi ui, CancellationToken ct)
    {
        // The slot is cleared before the correction turn runs, so the card can no longer be
        // refined, skipped or approved again while the build corrects.
        _parallelVision = null;
        // The card may already show as approved. The resolution is only emitted when it was not,
        // so the same card is not resolved twice.
        if (!pv.Approved) ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "approved", parallel = true });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0,
            $"v{pv.Versions.Count} beside the build - the built design is corrected to it");
        // The picture is a hard reference for this turn, as after the build gate: no quality waves,
        // no follow-up visions - "target only" never reopens.
        _approvedVision = (pv.Versions[^1], []);
        await RunAsync(CorrectionRequest(pv.Request), pv.Images, ui, ct);
    }

    private static string DataUrl(UserImage i) => "data:" + i.MediaType + ";base64," + i.Base64Data;

    /// The card's two headers depend on the phase. While the plan waves still use the agent, the
    /// vision PROPOSES holding them and only runs "after my approval" - being parked is the rule.
    /// Once the session cannot be needed any more (built, solved), the picture cannot prevent
    /// mistakes: it waits beside the finished model and settles the build's question.
    private void EmitVisionCard(IAgentUi ui, PendingVision pv)
    {
        ui.Emit(new
        {
            type = "vision", id = pv.Id, version = pv.Versions.Count,
            src = DataUrl(pv.Versions[^1]),
            edit = true, parallel = pv.Parallel
        });
        // A parallel picture sits beside a running build and does not change the phase. Only a
        // parked vision puts the UI into awaiting_vision.
        if (pv.Parallel)
            RunTrace.Append(ConversationId, "app", "-", 0, "(vision shown)", false, 0,
                $"vision v{pv.Versions.Count} beside the build - approve, change or skip");
        else
        {
            ui.Emit(new { type = "phase", phase = "awaiting_vision", text = "" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(vision shown)", false, 0,
                $"vision v{pv.Versions.Count} awaiting the engineer");
        }
    }

    private Task VisionTurnAsync(string text, IReadOnlyList<UserImage> images, IAgentUi ui, CancellationToken ct)
        => RefineVisionAsync(text, images, null, null, ui, ct);

    /// Redraw the pending vision from the engineer's correction, keeping the conversation going. An
    /// attached mask (opaque only over the picked region) with its marked-up original switches the
    /// redraw to an incremental one: only that area may change, the rest of the picture comes
    /// through untouched - and the correction lands back inside the waiting bubble as a sketch card.
    public async Task RefineVisionAsync(string text, IReadOnlyList<UserImage> images, UserImage? mask, UserImage? marked, IAgentUi ui, CancellationToken ct, string? id = null)
    {
        var pv = WaitingVision(id);
        if (pv is null) { ui.Emit(new { type = "error", message = "That vision is no longer waiting." }); return; }
        // The incremental redraw needs both the mask and the marked-up original. With only one of
        // them, the whole picture is redrawn.
        bool regional = mask is not null && marked is not null;
        // A bare approval word with no attachment and no region counts as approval, not a change
        // request. When views are already drawn, it confirms them instead.
        if (!regional && images.Count == 0 && VisionOk.IsMatch(text))
        {
            if (pv.AnglesShown) await ConfirmAnglesAsync(pv.Id, "ok", ui, ct);
            else await ApproveVisionAsync(pv.Id, ui, ct);
            return;
        }
        _settings ??= SettingsStore.Load();
        if (pv.AnglesShown)
        {
            // A change after the views were drawn clears them: the correction redraws the picture first.
            ui.Emit(new { type = "vision_resolved", id = pv.Id, action = "angles", text = "refined" });
            // All three are reset together. EmitAnglesCard pairs images and labels by index, and
            // AnglesShown routes an "ok" to ConfirmAnglesAsync.
            pv.Angles.Clear(); pv.AngleLabels.Clear(); pv.AnglesShown = false;
        }
        // An empty text with attachments still records a feedback entry, so the trace line below
        // always has a last entry to show.
        var change = string.IsNullOrWhiteSpace(text) ? "(see the attached reference)" : text.Trim();
        // The region marker goes into the stored feedback. Later full redraws then still know this
        // change was meant to be local.
        pv.Feedback.Add(regional ? "(only in the area the engineer marked) " + change : change);
        // Attachments pile up across refinements, and the whole set goes with every later full
        // redraw.
        pv.Images.AddRange(images);
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "refined", parallel = pv.Parallel });
        // A parallel vision does not take over the phase line, because the build is still
        // reporting there.
        if (!pv.Parallel)
        {
            ui.Emit(new { type = "phase", phase = "vision", text = "" });
            ui.Emit(new { type = "activity", text = regional ? "Redrawing the marked area…" : "Redrawing the vision with your changes…" });
        }
        VisionImage.Result? v;
        try
        {
            v = regional
                ? await VisionImage.RefineRegionAsync(pv.Request, pv.Versions[^1], change, mask!, marked!, _settings.VisionModel, ct)
                : await VisionImage.RefineAsync(pv.Request, pv.Versions[^1], pv.Feedback, pv.Shots, pv.Images, _settings.VisionModel, ct);
        }
        // The engineer's own Stop (or the session ending) - not an image-model failure, so no
        // "no answer" card: the picture stays as it was and the cancellation moves on for real.
        catch (OperationCanceledException) { EmitVisionCard(ui, pv); throw; }
        catch { v = null; }
        if (v is null) ui.Emit(new { type = "error", message = "The image model did not answer - the previous picture is kept. Try again, or use it as it is." });
        else
        {
            pv.Versions.Add(v.Image);
            RunTrace.Append(ConversationId, "vision", v.Model, 0, "target_vision", false, v.Milliseconds,
                $"v{pv.Versions.Count}: {pv.Feedback[^1]}");
        }
        // The card is re-emitted on both success and failure, so the bubble always ends with a
        // live card.
        EmitVisionCard(ui, pv);
    }

    /// The engineer approved the picture (click, or the word "approve" in the box): the build runs
    /// now with the approved vision as a hard target for every tool call, and waves A/B/C get quality
    /// checks against it. Nothing else may reopen the picture afterwards.
    public async Task ApproveVisionAsync(string id, IAgentUi ui, CancellationToken ct)
    {
        var pv = WaitingVision(id);
        // A different vision waiting under another id is rejected too, so a stale click cannot
        // approve whatever is current.
        if (pv is null || pv.Id != id) { ui.Emit(new { type = "error", message = "That vision is no longer waiting (it was refined, approved or discarded)." }); return; }
        _settings ??= SettingsStore.Load();
        // A parallel picture arrives after the build, so approval means a correction turn rather
        // than the angle step.
        if (pv.Parallel) { await CorrectToVisionAsync(pv, ui, ct); return; }
        var approved = pv.Versions[^1];
        ui.Emit(new { type = "vision_resolved", id = pv.Id, version = pv.Versions.Count, action = "approved" });
        ui.Emit(new { type = "phase", phase = "vision", text = "" });
        ui.Emit(new { type = "activity", text = "Drawing the approved design from other angles…" });
        List<(string Part, UserImage Image)> angles;
        // When the angle drawings fail, the list is empty and the build starts at once with the
        // picture alone.
        try { angles = await VisionImage.AnglesAsync(pv.Request, approved, _settings.VisionModel, ct); }
        // The engineer's own Stop during the step-away drawings: stop the whole turn, not one view.
        catch (OperationCanceledException) { EmitVisionCard(ui, pv); throw; }
        catch { angles = new List<(string, UserImage)>(); }
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision approved)", false, 0,
            $"v{pv.Versions.Count} after {pv.Feedback.Count} change(s); {angles.Count} more angle(s)");
        // The step-away angles stay a proposal until the engineer confirms them.
        if (angles.Count > 0)
        {
            pv.Angles = angles.Select(a => a.Image).ToList();
            pv.AngleLabels = angles.Select(a => a.Part).ToList();
            pv.AnglesShown = true;
            EmitAnglesCard(ui, pv);
            return;
        }
        // The pending slot is cleared before the build runs, so the build's own turn never finds a
        // vision still waiting.
        _visionPending = null;
        _approvedVision = (approved, []);
        await RunAsync(pv.Request, pv.Images, ui, ct);
    }

    /// The step-away drawings of the approved picture, with the model's notes under each: keep them
    /// (they travel as references), redraw them from the finished picture, or drop them.
    private void EmitAnglesCard(IAgentUi ui, PendingVision pv)
    {
        ui.Emit(new { type = "vision_angles", id = pv.Id, edit = true,
            views = pv.Angles.Select((_, i) => new
            {
                label = i < pv.AngleLabels.Count ? pv.AngleLabels[i] : "",
                src = DataUrl(pv.Angles[i])
            })
        });
        ui.Emit(new { type = "phase", phase = "awaiting_vision", text = "" });
    }

    public async Task ConfirmAnglesAsync(string id, string action, IAgentUi ui, CancellationToken ct)
    {
        var p = _visionPending;
        // Views are only confirmable while AnglesShown holds. A refinement clears that flag, so
        // confirming after a redraw is refused.
        if (p is null || p.Id != id || !p.AnglesShown) { ui.Emit(new { type = "error", message = "Those views are no longer waiting." }); return; }
        _settings ??= SettingsStore.Load();
        if (action == "redo")
        {
            ui.Emit(new { type = "vision_resolved", id = p.Id, action = "angles", text = "redrawn" });
            ui.Emit(new { type = "phase", phase = "vision", text = "" });
            ui.Emit(new { type = "activity", text = "Drawing the other views again…" });
            List<(string Part, UserImage Image)> again;
            try { again = await VisionImage.AnglesAsync(p.Request, p.Versions[^1], _settings.VisionModel, ct); }
            catch (OperationCanceledException) { EmitAnglesCard(ui, p); throw; }
            catch { again = new(); }
            // An empty redraw keeps the old views and labels in place instead of leaving an empty
            // card.
            if (again.Count > 0)
            {
                p.Angles = again.Select(a => a.Image).ToList();
                p.AngleLabels = again.Select(a => a.Part).ToList();
            }
            else ui.Emit(new { type = "error", message = "The image model did not answer - the previous views are kept." });
            EmitAnglesCard(ui, p);
            return;
        }
        // Every action except "drop", including an unknown one, keeps the views.
        var use = action != "drop";
        ui.Emit(new { type = "vision_resolved", id = p.Id, action = "angles", text = use ? "approved" : "dropped" });
        RunTrace.Append(ConversationId, "app", "-", 0, "(vision views confirmed)", false, 0,
            use ? $"{p.Angles.Count} view(s) kept" : "views dropped - the approved picture only");
        _visionPending = null;
        // The angles go along as references only when kept. Dropping them leaves the approved
        // picture alone.
        _approvedVision = (p.Versions[^1], use ? p.Angles : []);
        await RunAsync(p.Request, p.Images, ui, ct);
    }

    /// Skip the vision turn: run the request as a normal agent turn. A picture waiting beside the
    /// build is simply dropped and the design stays as built; discard drops a waiting picture
    /// without running anything.
    public async Task SkipVisionAsync(string id, bool discard, IAgentUi ui, CancellationToken ct)
    {
        var par = _parallelVision;
        // The parallel slot is checked first. A picture beside the build is only dropped, and no
        // turn runs.
        if (par is not null && par.Id == id)
        {
            _parallelVision = null;
            ui.Emit(new { type = "vision_resolved", id = par.Id, version = par.Versions.Count, action = "skipped", parallel = true });
            RunTrace.Append(ConversationId, "app", "-", 0, "(vision skipped)", false, 0,
                "the picture beside the build was not approved - the design stays as built");
            return;
        }
        var p = _visionPending;
        // An unknown or stale id is ignored quietly, so a double click does nothing.
        if (p is null || p.Id != id) return;
        _visionPending = null;
        ui.Emit(new { type = "vision_resolved", id = p.Id, version = p.Versions.Count, action = discard ? "discarded" : "skipped" });
        if (discard)
        {
            ui.Emit(new { type = "phase_clear" });
            // The discard is written to the digest, so later turns know the request ended without
            // a build.
            _digest.Add((p.Request, "(vision discarded by the engineer - nothing was planned or built)"));
            return;
        }
        // The flag keeps the vision step from coming back when RunAsync reaches its approval step.
        _skipVision = true;   // the skip holds across the approval step too
        await RunAsync(p.Request, p.Images, ui, ct);
    }

    /// One vision step: gather screenshots of the current design (SolidWorks tools, best effort -
    /// no SolidWorks just means no screenshots), ground the picture in any model-sheet digest,
    /// then have an image model draw it with the request's colours and sketches. Any failure
    /// returns null and the turn proceeds unchanged.
    private async Task<UserImage?> VisionAsync(string request, List<UserImage> attachments, IAgentUi ui, CancellationToken ct)
    {
        var id = "vision_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "target_vision", input = new { request }, agent = "app" });
        ui.Emit(new { type = "activity", text = "Drawing the target vision from the current parts…" });
        var shots = new List<UserImage>();
        // Screenshots are taken only when the SolidWorks tools are available. Without them, the
        // picture is drawn from the request and the digests alone.
        if (SolidWorksToolsAvailable)
        {
            try
            {
                var r = FromBridge(await _bridge.CallToolAsync("capture_views",
                    JsonSerializer.SerializeToElement(new { views = new[] { "isometric" }, longest_px = 1024 }), "return", ct));
                if (!r.IsError) shots.AddRange(r.Content.OfType<ImageItem>().Select(i => new UserImage(i.MediaType, i.Base64)));
            }
            // Cancellation must propagate, or the gallery Stop waits on a redraw that never gave up.
            catch (OperationCanceledException) { throw; }
            // A failed screenshot leaves the model image-less - visions work without any.
            catch { }
        }
        // The same 120 000-byte digest budget as the request, so the pictures match the sheets the
        // model sees.
        foreach (var (title, path) in ModelDigests.Load(request, _activeTitle, budget: 120_000).Images)
        {
            // At most four pictures go to the image model, counting the live screenshot and the
            // sheet pictures together.
            if (shots.Count >= 4) break;
            // When a live screenshot exists, the sheet picture of the active document itself is
            // skipped as a stale duplicate.
            if (shots.Count > 0 && _activeTitle is not null &&
                string.Equals(Path.GetFileNameWithoutExtension(title),
                    Path.GetFileNameWithoutExtension(_activeTitle), StringComparison.OrdinalIgnoreCase))
                continue;
            // An unreadable sheet picture is skipped, and the rest still load.
            try { shots.Add(new UserImage("image/png", Convert.ToBase64String(File.ReadAllBytes(path)))); }
            catch { }
        }

        VisionImage.Result? v;
        try { v = await VisionImage.GenerateAsync(request, shots, attachments, _settings?.VisionModel ?? "auto", ct); }
        // Let the cancellation end the turn instead of swallowing it as "no image model".
        catch (OperationCanceledException) { throw; }
        catch { v = null; }
        if (v is null)
        {
            // VisionImage's last failure reason is used when it has one. Otherwise a generic
            // reason is shown.
            var why = VisionImage.LastFailure.Length > 0 ? VisionImage.LastFailure : "no image model answered";
            ui.Emit(new { type = "tool_result", id, isError = true, text = "No target vision: " + why + ".", resultImages = Array.Empty<string>() });
            ui.Emit(new { type = "assistant", text = "The picture of the design could not be drawn: " + why + ". The work continues without it." });
            return null;
        }
        // Set only on success, so a failed draw leaves the shots of the last good picture.
        _lastVisionShots = shots;   // kept with any approved picture, for an on-request sketch check
        // Whole seconds by integer division: 2500 ms shows as 2 s.
        ui.Emit(new { type = "tool_result", id, isError = false, text = $"Target vision drawn by {v.Model} in {v.Milliseconds / 1000} s from {shots.Count} screenshot(s)", resultImages = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "vision", v.Model, 0, "target_vision", false, v.Milliseconds, $"{shots.Count} screenshot(s), {attachments.Count} attachment(s)");
        return v.Image;
    }

    /// Model-sheet digests for the turn's request, loaded until the byte budget is spent.
    /// Loaded digests are announced when new ones appear.
    private ModelDigests.Loaded LoadDigests(IAgentUi? ui)
    {
        // The digest is subject to its own size cap, independent of the engineer's context limit.
        var loaded = ModelDigests.Load(_activeRequest, _activeTitle, budget: 120_000);
        // The announcement only goes out when the count or size of the loaded sheets changes, so
        // repeated loads in one turn stay quiet.
        if (ui is not null && loaded.Models > 0 && (_digestsAnnounced.Item1 != loaded.Models || _digestsAnnounced.Item2 != loaded.Chars))
        {
            _digestsAnnounced = (loaded.Models, loaded.Chars);
            // Integer kilobytes: 3000 characters shows as 2 KB.
            ui.Emit(new { type = "activity", text = $"Loaded {loaded.Models} model sheet(s) ({loaded.Chars / 1024} KB" +
                           (loaded.Images.Count > 0 ? $", {loaded.Images.Count} picture(s)" : "") + ") into the request - no scouting needed for them" });
        }
        return loaded;
    }

    /// Puts the model sheets (their text, then a picture per sheet) ahead of the request's content,
    /// closed by a cache breakpoint. With onlyNamedIn set, the sheets are picked from that text instead.
    private List<ContentBlockParam> WithDigests(List<ContentBlockParam> content, IAgentUi? ui, string? onlyNamedIn = null)
    {
        // With onlyNamedIn, the sheets come straight from ModelDigests.Load, so LoadDigests'
        // announcement is not emitted.
        var loaded = onlyNamedIn is not null ? ModelDigests.Load(onlyNamedIn, _activeTitle, 120_000, true) : LoadDigests(ui);
        // Without sheet text the content goes back unchanged, with no cache breakpoint added.
        if (loaded.Text.Length == 0) return content;
        var blocks = new List<ContentBlockParam> { new TextBlockParam { Text = loaded.Text } };
        foreach (var (title, path) in loaded.Images)
        {
            try
            {
                var data = Convert.ToBase64String(File.ReadAllBytes(path));
                blocks.Add(new TextBlockParam { Text = "Picture of " + title + " (isometric):" });
                blocks.Add(new ImageBlockParam { Source = new Base64ImageSource { Data = data, MediaType = MediaType.ImagePng } });
            }
            catch { }
        }
        // The breakpoint sits after the last sheet block, so the sheets form a cached prefix ahead
        // of the changing request content.
        blocks.Add(new TextBlockParam { Text = "(end of model sheets)", CacheControl = new CacheControlEphemeral() });
        return blocks.Concat(content).ToList();
    }

    /// What the active document is, per SolidWorks (bridge call, best effort) - part / assembly /
    /// drawing. Null on older bridges, missing macros or any failure.
    private async Task<string?> ActiveTypeAsync(CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable) return null;
        try
        {
            var r = FromBridge(await _bridge.CallToolAsync("get_active_doc", JsonSerializer.SerializeToElement(new { }), "return", ct));
            // The text items are joined before parsing, because one JSON answer can arrive split
            // over several items.
            using var d = JsonDocument.Parse(string.Concat(r.Content.OfType<TextItem>().Select(t => t.Text)));
            // A missing "type" gives null, the same "unknown" as a failed call.
            return d.RootElement.TryGetProperty("type", out var ty) ? ty.GetString() : null;
        }
        // A cancelled turn's open bridge read must not be turned into a completed (null) call - that
        // let the turn carry on past the engineer's Stop.
        catch (OperationCanceledException) { throw; }
        // Macro not installed / old bridge / bridge busy - the caller treats null as "unknown".
        catch { return null; }
    }

    /// What the active document is, by the file's own extension - available before any bridge call.
    private string? ActiveKind() => _activeTitle is null ? null
        : Path.GetExtension(_activeTitle).ToUpperInvariant() switch { ".SLDASM" => "assembly", ".SLDDRW" => "drawing", ".SLDPRT" => "part", _ => null };

    private static string? ActiveTitle(string context)
    {
        // Context that is not JSON, or has no string active_document, gives null.
        try { return System.Text.Json.Nodes.JsonNode.Parse(context)?["active_document"]?.GetValue<string>(); }
        catch { return null; }
    }

    private string ProjectLine()
    {
        var root = _project.Root;
        return root is null
            ? "no project folder linked - PRD, calculations and project-file tools are unavailable (do not call them)"
            : "folder linked: " + root;
    }

    /// Where every component's bounding box sits in assembly units - measured once through the
    /// checker's component-execution context and cached per active document (its id changes on
    /// save, so fresh geometry is re-read; a failed measurement is tried again on the next turn).
    private async Task<string> LayoutAsync(IAgentUi ui, CancellationToken ct)
    {
        // Without permission to read the model context, no layout is measured and the prompt gets
        // an empty string.
        if (!SolidWorksToolsAvailable || !_readAllowed.Contains("get_model_context")) return "";
        string? stamp = null;
        try
        {
            // Cancellation reaching THIS bridge call propagates now; any other exception still falls back to "" below.
            var first = await _bridge.CallToolAsync("get_model_context",
                JsonSerializer.SerializeToElement(new { max_features = 300 }), "approve", ct);
            // Only a non-empty id is used as a cache key. Without it, nothing is cached and every
            // turn measures again.
            if (first.TryGetProperty("id", out var idEl) && idEl.GetString() is { Length: > 0 } id)
                stamp = id;
            if (stamp is not null)
                lock (_layouts) if (_layouts.TryGetValue(stamp, out var hit)) return hit;
            // First call is the main context read (it returned the id) - reuse it, then walk the tree.
            var fetched = false;
            var clock = Stopwatch.StartNew();
            // The walk goes through the local Call, so its first get_model_context request reuses
            // the answer already fetched.
            var built = await AssemblyLayout.ReadAsync(Call, LayoutBudget);
            var text = built ?? "";
            // An empty result is also stored under the id.
            if (stamp is not null) lock (_layouts) _layouts[stamp] = text;
            if (text.Length > 0)
            {
                ui.Emit(new { type = "activity", text = "Measured where every component sits in the assembly" });
                RunTrace.Append(ConversationId, "app", "-", 0, "(assembly layout)", false, (int)clock.ElapsedMilliseconds, $"{text.Length} characters of positions and boxes in assembly coordinates");
            }
            return text;

            async Task<JsonElement?> Call(string name, object args)
            {
                // Only the first get_model_context request is served from the earlier answer.
                // Later requests go to the bridge.
                if (name == "get_model_context" && !fetched) { fetched = true; return first; }
                // Tree reads run in the component-exec context. A failed read gives null, so the
                // walk can go on without it.
                try { return await _bridge.CallToolAsync(name, JsonSerializer.SerializeToElement(args), "component-exec", ct); }
                catch (OperationCanceledException) { throw; }   // the walk must stop at once when the turn is cancelled
                catch { return null; }
            }
        }
        // A cancelled turn stops here too - returning "" let the caller carry on into geometry
        // reads, edits and gates the engineer had already stopped.
        catch (OperationCanceledException) { throw; }
        catch { return ""; }
    }
}
