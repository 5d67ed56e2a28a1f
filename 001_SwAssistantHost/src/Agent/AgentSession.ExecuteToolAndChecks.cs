/*
 * Runs one model tool request for an agent session, and runs the measured checks on the active
 * SOLIDWORKS document. ExecuteToolAsync applies role and state gates in a fixed order, then sends
 * the call to a session-handled tool, a local tool or the bridge, with an approval round-trip
 * where the bridge asks for one. It returns a result block, a trace line and a halt flag.
 * DoChecksAsync reads findings, drops sketches the session did not draw, compares against a
 * baseline and adds expected-measurement receipts, then emits one tool_result event. Both add to
 * shared session state such as _approvalWaited, _baselines and _buildLog.
 */
using System.Text.Json;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
	/// <summary>Converts one model request into a normalized tool result.</summary>
	/// <param name="tu">The tool-use block from the model.</param>
	/// <param name="ui">Channel that receives progress and completion events.</param>
	/// <param name="role">Role allow-list that should apply.</param>
	/// <param name="ct">Cancellation for the tool call.</param>
	/// <returns>The conversation result block plus a trace line and halt flag.</returns>
	private async Task<(ToolResultBlockParam Result, string Trace, bool Halt)> ExecuteToolAsync(
		ToolUseBlock tu, string role, IAgentUi ui, CancellationToken ct)
	{
		// The input is serialized once and the same element feeds every gate and tool; inputText
		// is only for error and trace text, so a 450-character input becomes its first 300
		// characters plus an ellipsis.
		var d = JsonSerializer.SerializeToElement(tu.Input);
		string inputText = d.GetRawText();
		if (inputText.Length > 300) inputText = inputText[..300] + "…";
		NoteOperation(tu.Name, d);
		// Quiet lookups are shown under a generic name with a label and an empty input instead of
		// the raw arguments.
		if (ReferenceLookup.IsQuiet(tu.Name))
			ui.Emit(new { type = "tool_call", id = tu.ID, name = "reference_lookup", label = ReferenceLookup.Label(d), input = new { }, role, quiet = true });
		else
			ui.Emit(new { type = "tool_call", id = tu.ID, name = tu.Name, input = d, role });
		try
		{
			// The gates below run in order and the first one that matches returns; cancellation is
			// checked first, and Err gets true here but false for the policy refusals that follow.
			if (ct.IsCancellationRequested) return Err(ToolError(tu, ui, "Cancelled by the user.", inputText), isError: true);
			if (role is "lead" or "reviewer" && !_leadAllowed.Contains(tu.Name)) return Err(ToolError(tu, ui, "The lead engineer only inspects (read-only). Put changes into the plan/review instead.", inputText), false);
			if (role == "executor" && DocumentTarget.Refuse(_docTarget, tu.Name, d) is { } refusal) return Err(ToolError(tu, ui, refusal, inputText), false);
			// In an execute_operations batch, each step's tool and arguments are checked against
			// the document target, and the first refused step rejects the whole call, with that
			// step's tool name in the message; a step without "arguments" is checked with a
			// default element.
			if (role == "executor" && tu.Name == "execute_operations" && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("operations", out var operations) && operations.ValueKind == JsonValueKind.Array)
				foreach (var op in operations.EnumerateArray())
					if (op.ValueKind == JsonValueKind.Object && op.TryGetProperty("tool", out var opT) && opT.ValueKind == JsonValueKind.String)
						if (DocumentTarget.Refuse(_docTarget, opT.GetString()!, op.TryGetProperty("arguments", out var opA) ? opA : default) is { } stepRefusal) return Err(ToolError(tu, ui, $"Step {opT.GetString()}: {stepRefusal}", inputText), false);
			// In cursor-only mode the executor may use only the cursor tool set plus view_model,
			// and only when that set is non-null.
			if (role == "executor" && CursorOnly && _cursorNames.Item1 is { } cursorTools && !cursorTools.Contains(tu.Name) && tu.Name != "view_model") return Err(ToolError(tu, ui, $"Cursor control is on: do this on screen with ui_action / ui_screenshot. The API tool {tu.Name} is not available until the engineer switches the cursor button off.", inputText), false);
			if (role is "side" or "scout" && !_readAllowed.Contains(tu.Name)) return Err(ToolError(tu, ui, "Read-only tools only.", inputText), false);
			if (ToolGate.Hidden(tu.Name, CurrentToolState(), role != "executor") is { } hiddenReason) return Err(ToolError(tu, ui, hiddenReason, inputText), false);
			// While the main task is busy, the side role can still use local tools, which do not
			// need SOLIDWORKS.
			if (role == "side" && _mainBusy && !_local.ContainsKey(tu.Name)) return Err(ToolError(tu, ui, "SOLIDWORKS is busy with the main task right now. Answer from the context you have and say what you would check.", inputText), false);
			ToolOutput output;
			// Dispatch order: session-handled tools first, then pack calls, then local tools, and
			// the bridge for everything else.
			if (tu.Name == "ask_scout") output = await ScoutAsync(d, ui, ct);
			else if (tu.Name == "task_progress") output = ProgressTool(d, ui);
			else if (tu.Name == "save_automation" && _authoring is not null) output = SaveAutomation(d, ui);
			else if (PackCall(role, tu.Name, d) is { } step) output = step;
			else if (_local.TryGetValue(tu.Name, out var localTool))
			{
				output = await localTool.ExecuteAsync(d, ct);
				if (tu.Name == "link_project_folder" && !output.IsError && _execLive is not null) RebuildLive();
				// A metered local tool's usage is taken once, charged under "scout", and the new
				// meter state is emitted.
				if (localTool is IMeteredTool metered && metered.TakeUsage() is { } usage) { Meter("scout", usage.Item1, usage.Item2, _current, null, false); ui.Emit(MeterEvent()); }
				if (tu.Name == "request_convention_drawings" && role != "side") ui.Emit(new { type = "conv_open", reason = LocalToolCatalog.S(d, "reason") ?? "" });
			}
			else
			{
				// The bridge knows view_model as capture_views; every other name passes through
				// unchanged.
				string bridgeTool = tu.Name == "view_model" ? "capture_views" : tu.Name;
				var askWatch = tu.Name == "ask_here" ? System.Diagnostics.Stopwatch.StartNew() : null;
				if (askWatch is not null) ui.Emit(new { type = "assistant", text = $"**Asking you in SOLIDWORKS, at my cursor:** {Str(d, "question")}" });
				// ui_ tools get a front notice for the duration of the bridge call; it is
				// cancelled as soon as the call returns.
				using var frontNotice = tu.Name.StartsWith("ui_", StringComparison.Ordinal) ? FrontNotice(ui) : null;
				var callWatch = System.Diagnostics.Stopwatch.StartNew();
				var t = await CallBridgeAsync(bridgeTool, d, "return", ct, pin: role != "side", ui);
				frontNotice?.Cancel();
				// Only time past 3 seconds counts as waiting for the user, so a 5-second call adds
				// 2 seconds.
				if (frontNotice is not null && callWatch.Elapsed > TimeSpan.FromSeconds(3)) _approvalWaited += callWatch.Elapsed - TimeSpan.FromSeconds(3);
				if (askWatch is not null)
				{
					// All of ask_here's time counts as waiting, because the call blocks on the
					// user's answer.
					_approvalWaited += askWatch.Elapsed;
					try
					{
						// A reply that cannot be parsed is ignored, so echoing the answer can
						// never fail the tool.
						var node = System.Text.Json.Nodes.JsonNode.Parse(FromBridge(t).Content.OfType<TextItem>().FirstOrDefault()?.Text ?? "{}");
						var line = node?["answer"]?.GetValue<string>();
						if (line is not null) ui.Emit(new { type = "user", text = $"(at the cursor) {line}{(node?["moved"]?.GetValue<bool>() == true ? " - and I moved your arrow to the right spot" : "")}", images = System.Array.Empty<string>(), documents = 0 });
					}
					catch { }
				}
				// The first call uses the "return" mode; if the bridge reports needsApproval, the
				// user is asked, and the same call is repeated in "approved" mode. A null risk
				// string falls back to "modify".
				if (t.TryGetProperty("needsApproval", out var needsApproval) && needsApproval.GetBoolean())
				{
					var riskElement = t.GetProperty("risk");
					string risk = riskElement.GetString() ?? "modify";
					var approvalWatch = System.Diagnostics.Stopwatch.StartNew();
					bool approved = await ui.RequestApprovalAsync(tu.ID, tu.Name, risk, d, ct);
					_approvalWaited += approvalWatch.Elapsed;
					if (!approved) return Err(ToolError(tu, ui, "The user declined this action. Do not retry it; adjust the plan or ask the user.", inputText), isError: true);
					t = await CallBridgeAsync(bridgeTool, d, "approved", ct, pin: role != "side", ui);
				}
				output = FromBridge(t);
				AuthoringStep(tu.Name, output.IsError, ui);
			}
			string text = output.Content.OfType<TextItem>().FirstOrDefault()?.Text ?? "";
			// The session halts only on error output whose text starts with the license or
			// declined prefix; other errors go back to the model.
			bool halt = output.IsError && (text.StartsWith("LICENSE: ", StringComparison.Ordinal) || text.StartsWith("The user declined this action", StringComparison.Ordinal));
			// Trace text is cut to 240 characters, or 2500 for ask_scout, and newlines are
			// flattened so each trace stays on one line.
			int traceLimit = tu.Name == "ask_scout" ? 2500 : 240;
			if (text.Length > traceLimit) text = text[..traceLimit] + "…";
			return (ToResult(tu, output, ui), $"- {tu.Name} {inputText} → {(output.IsError ? "ERROR " : "")}{text.Replace('\n', ' ')}", halt);
		}
		catch (OperationCanceledException)
		{
			// A cancellation thrown mid-call gets the same message as the check before the gates;
			// bridge failures pass true to Err, and any other exception passes false.
			return Err(ToolError(tu, ui, "Cancelled by the user.", inputText), isError: true);
		}
		catch (BridgeException ex) { return Err(ToolError(tu, ui, ex.Message, inputText), isError: true); }
		catch (Exception ex) { return Err(ToolError(tu, ui, ex.Message, inputText), isError: false); }
	}

	/// <summary>Confirms plan requirements against current model readings with no model call.</summary>
	/// <remarks>
	/// Expected measurements are checked only when the plan declares them; otherwise the
	/// sizes and hole counts are reported as not checked on this model.
	/// </remarks>
	private async Task<Measured> DoChecksAsync(IAgentUi ui, CancellationToken ct)
	{
		if (SolidWorksToolsAvailable)
		{
			// The short id links this tool_call to the tool_result emitted at the end.
			string callId = "measured_" + Guid.NewGuid().ToString("N")[..8];
			ui.Emit(new { type = "tool_call", id = callId, name = "measured_checks", input = new { }, role = "app" });
			// With no reading, an empty reading named "the active document" is used, so the checks
			// still produce a result.
			var read = await ReadChecksAsync(ct, false) ?? new CheckReading(null, "the active document", [], [], [], 0, false);
			// Sketches SydaVik did not draw are someone else's deliberate model: under-defined there is not a failed check.
			int foreignSketches = read.Findings.Count(f => f.Key.StartsWith("sketch:", StringComparison.Ordinal) && !OwnSketch(f.Key, read.Title));
			// The findings are rebuilt only when foreign sketches exist, keeping sketch findings
			// the session drew and every non-sketch finding.
			if (foreignSketches > 0)
				read = read with { Findings = [.. read.Findings.Where(f => !f.Key.StartsWith("sketch:", StringComparison.Ordinal) || OwnSketch(f.Key, read.Title))] };
			var now = read;
			// The base headline, when there is one for this model; otherwise what existed when the session began.
			bool own;
			lock (_ownFiles) own = _madeFiles.Count > 0;
			CheckReading? before;
			lock (_baselines) _baselines.TryGetValue(now.Title, out before);
			// An assembly with no stored baseline gets one from ForeignBaseline when it is not the
			// session's own or when the session has made files.
			if (before is null && now.Type == "assembly" && (!_ownAssembly || own)) before = ForeignBaseline(now);    // An assembly this session did not make is somebody's finished work: its findings are the baseline, not a FAIL.
			// NewFindings splits the reading into new failures (found) and passes (ok) relative to
			// the baseline.
			var (found, ok) = NewFindings(now, before);
			if (foreignSketches > 0) ok.Add($"{foreignSketches} under-defined sketch(es) that SydaVik did not draw are not counted");
			// When the reading did not list sketches, the build log stands in: each create_sketch
			// line mentioning UnderConstrained becomes a failure.
			if (!now.SketchesListed)
			{
				List<string> log;
				lock (_buildLog) log = _buildLog.ToList();
				foreach (var l in log.Where(l => l.StartsWith("- create_sketch", StringComparison.Ordinal) && l.Contains("UnderConstrained", StringComparison.OrdinalIgnoreCase)))
					found.Add($"a sketch is under-defined (the standard: fully defined from the origin): {Cut(l, 220)}");
			}
			// The check lines are built before the expected-measurement summaries are added to
			// found and ok, so those summaries appear only in the text.
			var lines = ok.Select(f => new CheckLine(f, "pass", "")).Concat(found.Select(f => new CheckLine(Cut(f, 160), "fail", ""))).ToList();
			var notOnThisModel = new System.Collections.Generic.List<string>();
			// SpecReceiptAsync runs only when the plan declared expected values.
			List<CheckLine> expectedReceipt = _expect.Count > 0 ? await SpecReceiptAsync(ct) : new List<CheckLine>();
			if (expectedReceipt.Count > 0)
			{
				lines.AddRange(expectedReceipt);
				foreach (var l in expectedReceipt.Where(l => l.Status == "fail")) found.Add($"expected measurement not met - {l.Claim}, {l.Evidence}. Correct the model to the expected value (the plan's value stands).");
				int expectedPass = expectedReceipt.Count(l => l.Status == "pass");
				if (expectedPass > 0) ok.Add($"{expectedPass} of {expectedReceipt.Count} expected measurement(s) met");
				int expectedUnverified = expectedReceipt.Count(l => l.Status == "unverified");
				if (expectedUnverified > 0) ok.Add($"{expectedUnverified} expected measurement(s) could NOT be verified");
			}
			else
			{
				notOnThisModel.Add("sizes and hole counts against the request (no expected measurements were stated for this build)");
			}
			// With one failure and two passes, this gives "FOUND:\n- x\nOK: a; b.", with the spec
			// receipt appended when there is one.
			var text = (found.Count > 0 ? $"FOUND:\n{string.Join("\n", found.Select(f => $"- {f}"))}\n" : "")
				+ (ok.Count > 0 ? $"OK: {string.Join("; ", ok)}." : "")
				+ (expectedReceipt.Count > 0 ? $"\nSPEC RECEIPT (measured, no AI):\n{string.Join("\n", expectedReceipt.Select(l => $"- [{l.Status}] {l.Claim} - {l.Evidence}"))}" : "");
			// The event is an error whenever any failure was found.
			ui.Emit(new { type = "tool_result", id = callId, isError = found.Count > 0, text = text.Length > 0 ? text : "Nothing to measure.", images = System.Array.Empty<string>() });
			RunTrace.Append(ConversationId, "app", "measured", 0, "measured_checks", found.Count > 0, 0, Cut(text, 400));
			return new Measured(true, found, text, now.Type == "assembly", lines, notOnThisModel);
		}
		// Without SOLIDWORKS nothing is measured, and the result lists every app-measured check as
		// not done on this model.
		return new Measured(false, [], "Measured checks unavailable (SOLIDWORKS not connected).", false, null, ["everything the app measures - rebuild, interference, sketches, expected sizes (SOLIDWORKS was not connected)"]);
	}
}
