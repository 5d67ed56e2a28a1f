/*
 * Runs the app's own drawing steps for an agent session through the bridge: building a sheet from
 * the plan's drawing_spec, taking a drawing baseline and checking the drawing. Each step emits a
 * tool_call event, calls one bridge tool, joins the text items of the reply, and emits a
 * tool_result under the same generated id. Any failure other than cancellation becomes error text
 * instead of propagating. The build and baseline steps also append to RunTrace. The build returns
 * a context block for the worker, and the check returns a pass flag with the raw reply.
 */
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Builds the sheet deterministically from the plan's drawing_spec via the drawing_build tool,
    /// then returns a context block for the worker: only fix+recheck remains.
    /// Returns null when the app should not build: no drawing_spec, or CursorOnly mode.
    /// </summary>
    private async Task<(bool Clean, string Note, string? Context)?> BuildDrawingFromSpecAsync(
        JsonElement? plan, bool release, IAgentUi ui, CancellationToken ct)
    {
        if (CursorOnly)
            return null;

        // Returns null when the plan is not a JSON object, has no drawing_spec, or the spec is not
        // an object or is an empty object such as {}.
        if (plan is not { ValueKind: JsonValueKind.Object } p
            || !p.TryGetProperty("drawing_spec", out var spec)
            || spec.ValueKind != JsonValueKind.Object
            || !spec.EnumerateObject().Any())
            return null;

        // Unlike the null cases, this returns a tuple with Clean false, so the caller still gets a
        // note and instructions to edit the open drawing in place.
        if (DocumentTarget.Of(plan) == "edit_existing")
            return (false, "- drawing_build (app) → skipped: the plan edits the existing drawing",
                "\n\n<app_built_drawing status=\"skipped\">The plan edits the EXISTING drawing, so the app did not build a new one. Bring the open drawing to the plan's drawing_spec in place: edit, rotate or re-cut existing views (drawing_view edit/rotate/edit_section/edit_detail), add only missing views and annotations, delete only wrong ones, then run drawing_check.</app_built_drawing>");

        // Copies the spec into a mutable node so a release build can set status without touching
        // the plan element.
        var input = JsonNode.Parse(spec.GetRawText())!.AsObject();
        if (release)
            input["status"] = "RELEASE";

        // The first 8 hex characters of the GUID pair this tool_call with its tool_result event.
        var id = "drawing_build_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "phase", phase = "executing", label = "SydaVik drawing builder (no AI)" });
        ui.Emit(new { type = "tool_call", id, name = "drawing_build", input, source = "app" });
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var clean = false;
        string result;
        bool isError;
        try
        {
            var output = FromBridge(await _bridge.CallToolAsync("drawing_build",
                JsonSerializer.SerializeToElement(input), "approved", ct));
            result = string.Join("\n", output.Content.OfType<TextItem>().Select(t => t.Text));
            isError = output.IsError;
            if (!isError)
            {
                // Reply text that is not valid JSON throws here, and the general catch turns it
                // into a failed build.
                using var doc = JsonDocument.Parse(result);
                var root = doc.RootElement;
                // Clean needs no problems (a missing array counts as none) and a passing check;
                // for example {"problems":[],"check":{...}} is clean only if DrawingCheckPasses
                // accepts the check, and a missing check gives false.
                clean = (!root.TryGetProperty("problems", out var problems)
                         || problems.GetArrayLength() == 0)
                        && root.TryGetProperty("check", out var checkEl)
                        && ReviewPolicy.DrawingCheckPasses(checkEl);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result = "drawing_build failed: " + ex.Message;
            isError = true;
        }

        ui.Emit(new { type = "tool_result", id, isError, content = result, images = Array.Empty<string>() });
        RunTrace.Append(ConversationId, "app", "-", 0, "drawing_build", isError, sw.ElapsedMilliseconds, result);
        // The note keeps at most 300 characters of the reply plus an ellipsis, and its newlines
        // become spaces on return.
        var brief = result.Length > 300 ? result[..300] + "…" : result;
        var context = isError
            ? "\n\n<app_built_drawing status=\"failed\">\n" + result + "\n</app_built_drawing>\n" +
              "The automatic drawing build failed: build the drawing from the plan's drawing_spec with the tools, then run drawing_check."
            : "\n\n<app_built_drawing>\n" + result + "\n</app_built_drawing>\n" +
              "The app already BUILT this drawing from the plan's drawing_spec (views, sections, details, functional DimXpert scheme, notes, status). Do NOT recreate views or re-import dimensions. " +
              "Fix ONLY the listed problems and check issues, editing views and annotations in place, then run drawing_check." +
              (clean ? " The check is clean: only confirm the result." : "");
        return (clean && !isError, "- drawing_build (app) → " + (isError ? "ERROR " : "") + brief.Replace('\n', ' '), context);
    }

    private async Task<string> EnsureDrawingBaselineAsync(IAgentUi ui, CancellationToken ct)
    {
        var id = "drawing_baseline_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "drawing_baseline", input = new { }, source = "app" });
        string result;
        bool isError;
        try
        {
            // Tells the tool whether the session targets the existing drawing, taken from
            // _docTarget.
            var r = FromBridge(await _bridge.CallToolAsync("drawing_baseline",
                JsonSerializer.SerializeToElement(new { edit_existing = _docTarget == "edit_existing" }),
                "approved", ct));
            result = string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text));
            isError = r.IsError;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result = "Drawing baseline unavailable: " + ex.Message;
            isError = true;
        }
        ui.Emit(new { type = "tool_result", id, isError, content = result, images = Array.Empty<string>() });
        // The baseline step logs 0 as its elapsed time because it starts no stopwatch.
        RunTrace.Append(ConversationId, "app", "-", 0, "drawing_baseline", isError, 0, result);
        return result;
    }

    private async Task<(bool Passed, string Json)> VerifyDrawingAsync(
        IAgentUi ui, CancellationToken ct, bool release = false)
    {
        var id = "drawing_check_" + Guid.NewGuid().ToString("N")[..8];
        ui.Emit(new { type = "tool_call", id, name = "drawing_check", input = new { }, source = "app" });
        var passed = false;
        string result;
        try
        {
            // The release flag from the caller is passed through.
            var output = FromBridge(await _bridge.CallToolAsync("drawing_check",
                JsonSerializer.SerializeToElement(new { release }), "return", ct));
            result = string.Join("\n", output.Content.OfType<TextItem>().Select(t => t.Text));
            if (!output.IsError)
            {
                // A reply that cannot be parsed is caught below and leaves passed false.
                using var doc = JsonDocument.Parse(result);
                passed = ReviewPolicy.DrawingCheckPasses(doc.RootElement);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result = "Drawing verification unavailable: " + ex.Message;
        }
        // isError is reported as not passed, so a tool call that returns normally but fails the
        // check still shows as an error, followed by the incomplete-verification message.
        ui.Emit(new { type = "tool_result", id, isError = !passed, content = result, images = Array.Empty<string>() });
        if (!passed)
            ui.Emit(new { type = "error", message = "Drawing verification remains incomplete. Resolve the reported requirements and checks before treating this drawing as ready." });
        return (passed, result);
    }
}
