/*
 * Builds drawings by copying a reference drawing for each target part through app tools, then
 * checks the copies against the reference with a comparison tool and lets an executor model repair
 * what differs, with a fresh comparison after each round. The build log is shared state: lines
 * naming a substituted reference or a saved copy are read back so a re-run reuses them, and new
 * lines are appended for the next run. The outcome goes to the UI as a markdown summary and a
 * review event, to the digest, and, in a finally block, to the build-outcome fields and routing
 * audit. A second method hands a stopped model's conversation to a fallback model as one fresh
 * user message and merges both results.
 */
using System.Text;
using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>Makes the planned drawings by copying the reference drawing for each part (no AI), compares
    /// the copies with the reference, and lets the builder model repair what still differs - bounded to at
    /// most two repair rounds, each measured by a new comparison. The outcome is reported as data.</summary>
    private async Task<bool> BuildDrawingCopiesAsync(ProviderClient client, AppSettings s, UsageMeter meter, IAgentUi ui, string request,
        List<UserImage>? images, JsonElement? plan, string? approvalNotes, CancellationToken ct)
    {
        // False is returned only here, before any work starts: when the plan yields no copies, or
        // the session is cursor-only, or SOLIDWORKS tools are unavailable. Every later path
        // returns true or rethrows cancellation.
        var copies = DrawingCopies(plan);
        if (copies is null || CursorOnly || !SolidWorksToolsAvailable) return false;
        var (reference, targets) = copies.Value;
        // Outcome starts as "exception" so that any exception not caught below is still recorded
        // that way by the finally block.
        var log = _buildLog; string outcome = "exception"; var outcomeDetail = "";
        try
        {
            ui.Emit(new { type = "phase", phase = "executing", model = "MightyCad drawing copy (no AI)" });
            _clock.Mark("copying the reference drawing");
            var made = new List<string>();
            var failed = new List<string>();
            var currentReference = reference;
            // The last logged reference substitution overrides the planned reference, so a re-run
            // keeps using the drawing the app actually copied from.
            var savedDrawingLine = log.LastOrDefault(l => l.StartsWith("- reference drawing (app) → ", StringComparison.Ordinal));
            if (savedDrawingLine != null)
            {
                // The text after the fixed prefix is the reference path, e.g. "- reference drawing
                // (app) → Ref.SLDDRW" gives "Ref.SLDDRW".
                var trimmed = savedDrawingLine["- reference drawing (app) → ".Length..].Trim();
                currentReference = trimmed;
            }

            foreach (var model in targets)
            {
                ct.ThrowIfCancellationRequested();
                // A copy already made for this part is reused - re-running the request never makes a
                // second, differently-named copy of a part that is already done.
                var existing = log.LastOrDefault(l => l.StartsWith($"- drawing for {Path.GetFileNameWithoutExtension(model)} (app) → saved ", StringComparison.Ordinal)
                                                            || (l.Contains("- drawing for ", StringComparison.Ordinal) && l.Contains("- drawing for " + Path.GetFileNameWithoutExtension(model) + " (app) → saved ", StringComparison.Ordinal)));
                // A reused copy goes straight into the made list and makes no tool call, but it is
                // still included in the comparison below.
                if (existing != null)
                {
                    // The offset 8 is the length of "→ saved ", since the arrow is a single
                    // character; e.g. "... (app) → saved Bracket.SLDDRW" gives "Bracket.SLDDRW".
                    var after = existing[(existing.IndexOf("→ saved ", StringComparison.Ordinal) + 8)..].Trim();
                    made.Add(after);
                    continue;
                }
                // With an empty reference only the model path is sent. The object cast gives the
                // two anonymous types a common type for the conditional.
                var duplicate = await AppToolAsync("drawing_duplicate",
                    currentReference.Length > 0
                        ? (object)new { reference = currentReference, model_path = model }
                        : new { model_path = model }, "approved", ui, ct);
                string? copiedAs = null;
                if (!duplicate.failed)
                {
                    try
                    {
                        // A reply that is not JSON, or that lacks a string "saved" property,
                        // leaves copiedAs null, and the part is counted as failed.
                        using var doc = JsonDocument.Parse(duplicate.text);
                        copiedAs = doc.RootElement.TryGetProperty("saved", out var sv) &&
                                   sv.ValueKind == JsonValueKind.String ? sv.GetString() : null;
                        if (doc.RootElement.TryGetProperty("reference", out var used) &&
                            used.ValueKind == JsonValueKind.String)
                        {
                            var usedRef = used.GetString();
                            // When the tool reports a different reference (compared ignoring
                            // case), later parts and the comparison use it. It is also logged so
                            // the next run starts from it.
                            if (usedRef is { Length: > 0 } && !string.Equals(usedRef, currentReference, StringComparison.OrdinalIgnoreCase))
                            {
                                currentReference = usedRef;
                                log.Add("- reference drawing (app) → " + usedRef);
                            }
                        }
                    }
                    catch { }
                }
                // Failure text for the engineer is cut at 400 characters and the log entry at 300,
                // each with an ellipsis.
                if (copiedAs != null) made.Add(copiedAs);
                else failed.Add(Path.GetFileName(model) + ": " + (duplicate.text.Length > 400 ? duplicate.text[..400] + "…" : duplicate.text));
                log.Add(CopyLine(model, copiedAs, copiedAs == null, duplicate.text.Length > 300 ? duplicate.text[..300] + "…" : duplicate.text));
            }
            // With nothing made there is nothing to compare, so the run ends as blocked with the
            // per-part failures listed.
            if (made.Count == 0)
            {
                var why = "No drawing could be made from the reference:\n" + string.Join("\n", failed.Select(f => "- " + f));
                outcome = "blocked"; ui.Emit(new { type = "error", message = why });
                _digest.Add((request, why)); return true;
            }

            // Compare what the app made with the files it copied. This needs no model.
            _clock.Mark("comparing with the reference");
            var cmp = await AppToolAsync("drawing_compare", new { reference = currentReference, drawings = made }, "return", ui, ct);
            var diffs = CompareDifferences(cmp);
            // Bounded: at most two repair rounds by the model, each measured by a new comparison.
            _docTarget = "edit_existing";
            // The loop runs only while the latest comparison is unmatched, so a clean first
            // comparison skips the model entirely.
            for (var attempt = 1; attempt <= 2 && !diffs.matched; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var executor = _routing == null ? Models.Get(s.ExecutorModel) : RouteModel("executor");
                // Under routing, repairs stop once fewer than three calls remain.
                if (_routing != null && _routing.RemainingCalls(s) < 3) break;
                // The turn budget is the remaining calls minus one, clamped between 2 and
                // MaxExecutorTurns; e.g. 5 remaining calls give 4 turns if the maximum allows.
                // Without routing the full maximum is used.
                var budget = _routing != null ? Math.Clamp(_routing.RemainingCalls(s) - 1, 2, MaxExecutorTurns) : MaxExecutorTurns;
                ui.Emit(new { type = "phase", phase = attempt == 1 ? "executing" : "fixing", model = executor.Label });
                _clock.Mark(attempt == 1 ? "builder model" : "fixing");
                // The reference is read afresh each round. If the read fails, its text is simply
                // left out of the prompt.
                var referenceRead = await AppToolAsync("drawing_read", new { document = currentReference }, "return", ui, ct);
                var prompt = $"USER REQUEST:\n{request}\nENGINEER NOTES:\n{approvalNotes}\n" +
                    "THE APP ALREADY MADE THE DRAWINGS: it copied the reference drawing file for each part and pointed its views at that part (no AI). Sheets, sheet format, title block, notes, views and scales are the reference's own.\n" +
                    $"REFERENCE DRAWING: {currentReference}\n{(referenceRead.failed ? "" : Cut(referenceRead.text, 20000))}\n" +
                    "THE COPIES AND WHAT STILL DIFFERS FROM THE REFERENCE (drawing_compare, no AI):\n" +
                    Cut(diffs.text, 30000) + "\n" +
                    (failed.Count > 0 ? "NOT MADE (report these, do not work around them):\n" + string.Join("\n", failed.Select(f => "- " + f)) + "\n" : "") +
                    (attempt > 1 ? "This is the second repair round: the differences above are what is still left after the first.\n" : "") +
                    DrawingCopyRules;
                var msgs = new List<MessageParam> { new() { Role = Role.User, Content = WithDigests(Attach(images, prompt), ui, request + "\n" + string.Join("\n", targets)) } };
                var result = await RunLoopAsync(client, "executor", executor, "medium", _execSystem, ExecTools,
                    msgs, ui, meter, null, budget, ct);
                // Only the last round's final text survives, and it appears under "Repairs" in the
                // summary.
                outcomeDetail = result.FinalText;
                // A blocked run returns at once without a further comparison. The finally block
                // still records "blocked".
                if (result.Blocked)
                {
                    ui.Emit(new { type = "error", message = "Stopped: an action was declined, required access is unavailable, or the model declined. The copies stay as they are." });
                    outcome = "blocked";
                    _digest.Add((request, "Blocked while repairing the copies. " + outcomeDetail));
                    return true;
                }
                // Measure the repair: the engineer is shown whether the differences came down or stayed.
                _clock.Mark("comparing with the reference");
                // The comparison is redone before the no-progress check, so the reported
                // differences always reflect the state after the last repair.
                cmp = await AppToolAsync("drawing_compare", new { reference = currentReference, drawings = made }, "return", ui, ct);
                diffs = CompareDifferences(cmp);
                // When the model reports no progress, no second round is tried even if differences
                // remain.
                if (result.NoProgress) break;
            }

            // Outcome, as data: the differences are read from the comparison's JSON properties.
            var differences = new List<string>();
            try
            {
                // Expects a root "drawings" array. Each entry adds its "error", or every
                // difference whose severity is not "info"; differences without a severity are
                // skipped. Malformed JSON or a missing array lands in the catch, which adds raw
                // text only when unmatched.
                using var doc = JsonDocument.Parse(diffs.text);
                foreach (var dr in doc.RootElement.GetProperty("drawings").EnumerateArray())
                {
                    var dname = dr.TryGetProperty("drawing", out var dn) ? dn.GetString() : "?";
                    if (dr.TryGetProperty("error", out var derr)) differences.Add($"{dname}: {derr.GetString()}");
                    else if (dr.TryGetProperty("differences", out var difs))
                        foreach (var df in difs.EnumerateArray())
                            if (df.TryGetProperty("severity", out var sv) && sv.GetString() != "info") differences.Add($"{dname}: {(df.TryGetProperty("what", out var dw) ? dw.GetString() : "")}");
                }
            }
            catch { if (!diffs.matched) differences.Add(Cut(diffs.text, 600)); }
            // Open means the final comparison did not match, whatever the parsed list holds.
            var open = !diffs.matched;
            var sb = new StringBuilder();
            // The clean headline needs both a matched comparison and no failed parts.
            sb.Append(!open && failed.Count <= 0
                ? $"**{made.Count} drawing{(made.Count == 1 ? "" : "s")} made from the reference** - same sheets, sheet format and title block, views, notes and dimension scheme."
                : $"**{made.Count} drawing{(made.Count == 1 ? "" : "s")} made from the reference - not everything matches yet.**");
            sb.Append("\n\nReference: `").Append(currentReference).Append("`\n");
            foreach (var d in made) sb.Append("- `").Append(d).Append("`\n");
            if (failed.Count > 0) sb.Append("\nNot made:\n").Append(string.Join("\n", failed.Select(f => "- " + f))).Append('\n');
            // When the comparison matched, the listed items are framed as things to look at rather
            // than faults. At most 40 are shown.
            if (differences.Count > 0)
                sb.Append(open ? "\nStill different from the reference:\n" : "\nTo look at (may be right for the part):\n")
                    .Append(string.Join("\n", differences.Take(40).Select(o => "- " + o))).Append('\n');
            if (outcomeDetail.Trim().Length > 0) sb.Append("\nRepairs: ").Append(outcomeDetail.Trim()).Append('\n');
            sb.Append("\nThe drawings carry the reference's revision table and status as they are - set each drawing's own revision before release.");
            var review = sb.ToString();
            // Any failed part forces "fix" even when every made copy matches.
            var rstatus = open || failed.Count > 0 ? "fix" : "pass";
            ui.Emit(new { type = "review", model = "Compared with the reference (no AI)", round = 1, verdict = rstatus,
                          summary = open ? "Differences from the reference remain." : "Every copy matches the reference.",
                          issues = JsonSerializer.SerializeToElement(differences.Take(40).Select(o => new { problem = o, fix = "" })) });
            // Outcome is "pass" only with a "pass" status; otherwise it is
            // "built_with_open_items".
            outcome = rstatus == "pass" ? "pass" : "built_with_open_items";
            ui.Emit(new { type = "assistant", text = review, final = true });
            EmitTiming(ui);
            _digest.Add((request, review));
            return true;
        }
        catch (Exception ex) when (ex is CreditExhaustedException or RaveBusyException or RoutingLimitException)
        {
            // Credit, busy and routing-limit stops are mapped to short outcome labels. Only the
            // credit case also emits a credit event carrying its kind.
            var kind = ex is CreditExhaustedException ? "credit" : ex is RaveBusyException ? "busy" : "limit";
            outcome = kind;
            if (ex is CreditExhaustedException creditError)
                ui.Emit(new { type = "credit", kind = creditError.Kind, message = creditError.Message });
            ui.Emit(new { type = "error", message = ex.Message + " The drawings made so far remain in SOLIDWORKS." });
            _digest.Add((request, "Stopped: " + ex.Message + " " + outcomeDetail));
            return true;
        }
        catch (OperationCanceledException)
        {
            // The outcome is set before rethrowing so the finally block records "cancelled".
            outcome = "cancelled"; throw;
        }
        finally
        {
            // This runs on every exit path, so routing audit and build-outcome fields reflect even
            // uncaught exceptions.
            if (_routing != null) RoutingAudit.Append(ConversationId, _routing, "final:" + outcome, meter);
            _buildOutcome = outcome; _buildSummary = outcomeDetail;
        }
    }

    /// <summary>The drawing_compare result: matched when the call worked and the comparison came back clean.</summary>
    static (bool matched, string text) CompareDifferences((bool failed, string text) cmp)
    {
        // Matched requires a successful call and a passing policy check. Unparsable text counts as
        // unmatched, and its text is kept for the prompt and summary.
        try { using var doc = JsonDocument.Parse(cmp.text); return (!cmp.failed && ReviewPolicy.DrawingCheckPasses(doc.RootElement), cmp.text); }
        catch { return (false, cmp.text); }
    }

    /// <summary>Hands the work over to the fallback model: a fresh conversation built from the request, the
    /// engineer's comments and a note on what the stopped model did; its result carries the earlier text
    /// and tool calls in front of its own.</summary>
    private async Task<LoopResult> ContinueWithAsync(ProviderClient client, string role, ModelInfo model, ModelInfo fallback,
        string said, string effort, string system, List<ToolUnion> tools, List<MessageParam> messages, IAgentUi ui, UsageMeter meter,
        string? submitTool, int maxTurns, CancellationToken ct, List<string> log, string finalText)
    {
        // Only the first user message's non-tool-result blocks carry over. Plain string content
        // becomes a single text block.
        var first = messages.FirstOrDefault(m => m.Role == Role.User);
        var blocks = new List<ContentBlockParam>();
        if (first is not null)
        {
            if (first.Content.TryPickContentBlockParams(out var firstBlocks))
                blocks.AddRange(firstBlocks.Where(b => !b.TryPickToolResult(out _)));
            else if (first.Content.TryPickString(out var firstText))
                blocks.Add(new TextBlockParam { Text = firstText });
        }
        var last = messages.LastOrDefault(m => m.Role == Role.User);
        // The last user message adds only its text blocks, and only when it is a different object
        // from the first.
        if (last is not null && !ReferenceEquals(last, first) && last.Content.TryPickContentBlockParams(out var lastBlocks))
        {
            foreach (var block in lastBlocks)
                if (block.TryPickText(out var text)) blocks.Add(new TextBlockParam { Text = text.Text });
        }
        List<string> comments;
        // The comments are copied under the lock, so additions from elsewhere during the handover
        // do not affect this list.
        lock (_deliveredComments) comments = _deliveredComments.ToList();
        if (comments.Count > 0)
            blocks.Add(new TextBlockParam { Text = "<engineer_comment>Comments the engineer added during this work (still binding):\n" +
                string.Join("\n", comments.Select(c => "- " + c)) + "</engineer_comment>" });
        // At most the last 25 tool-log entries are quoted, to tell the fallback model what was
        // already done.
        blocks.Add(new TextBlockParam
        {
            Text = $"<runtime_note>The previous AI model ({model.Id}) stopped: {said}. You continue its work. " +
                (log.Count > 0 ? "Its tool calls so far:\n" + string.Join("\n", log.TakeLast(25)) + "\n" : "") +
                "Continue from the ACTUAL current SOLIDWORKS state - inspect before acting, never repeat completed creation steps.</runtime_note>"
        });
        var handover = new List<MessageParam> { new() { Role = Role.User, Content = blocks } };
        var result = await RunLoopAsync(client, role, fallback, effort, system, tools, handover, ui, meter, submitTool, maxTurns, ct);
        // The earlier text is prefixed with no separator, and the earlier tool calls come before
        // the fallback model's own.
        return result with { FinalText = finalText + result.FinalText, ToolLog = log.Concat(result.ToolLog).ToList() };
    }
}
