/*
 * Restores a saved conversation into the session and settles the engineer's decision on a plan
 * card. Answers to open questions go back through RunAsync for one more planning round, and an
 * approval goes to BuildAsync with a text preamble of the engineer's changes. Around these sit
 * discarding a plan, a side-question thread with only read-only tools, a read-only scout sub-run,
 * and the sweep that refreshes model digests. Shared fields carry state between the steps:
 * _pending is the open card, _digest and _mistakes are locked lists, _current is the meter that
 * scout turns charge to, and _routing is the routing state. An approval runs PrepareAsync, then a
 * digest sweep, then the build, and it always ends with another sweep and EndRequest.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Anthropic.Models.Messages;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
	// The conversation outlives the in-memory session (idle timeout,
	// relaunch): restore its history up front so the next message continues
	// the same thread instead of starting cold.
	public void Import(ConversationState s)
	{
		// Import replaces the session state instead of merging into it: each list is cleared
		// before it is refilled, and any open plan or vision not present in the saved state is
		// dropped.
		ConversationId = s.Id;
		// The lists are locked on themselves, the same way ExplicitnessNote reads _mistakes.
		lock (_digest)
		{
			_digest.Clear();
			// Only saved entries with exactly two strings become pairs. An entry with one or three
			// elements is skipped without an error.
			_digest.AddRange(s.Digest.Where(d => d.Length == 2).Select(d => (d[0], d[1])));
		}
		lock (_mistakes)
		{
			_mistakes.Clear();
			_mistakes.AddRange(s.Mistakes);
		}

		var resume = s.Resume;
		// The saved plan is kept only when it is a JSON object, and it is cloned so the element
		// stays usable after its source JsonDocument is gone. Any other kind becomes a null plan.
		_resume = resume == null
			? null
			: new ResumePoint(resume.Stage, resume.Request, resume.Images,
				resume.Plan is { ValueKind: JsonValueKind.Object } resumePlan ? resumePlan.Clone() : (JsonElement?)null,
				resume.ApprovalNotes, resume.Vision, resume.Log, resume.Summary, resume.Reason, resume.VisionAngles);

		var vision = s.Vision;
		// A pending vision is restored only if it has at least one version. AnglesShown stays true
		// only when angles actually exist.
		_visionPending = vision?.Versions is { Count: > 0 }
			? new PendingVision
			{
				Id = vision.Id,
				Request = vision.Request,
				Images = vision.Images,
				Shots = vision.Shots,
				Versions = vision.Versions,
				Feedback = vision.Feedback,
				Angles = vision.Angles,
				AngleLabels = vision.AngleLabels,
				AnglesShown = vision.AnglesShown && vision.Angles.Count > 0
			}
			: null;

		// Cleared first, so a saved state with no pending plan, or with a plan that is not a JSON
		// object, leaves no stale card behind.
		_pending = null;
		if (s.Pending is { } pending && pending.Plan.ValueKind == JsonValueKind.Object)
		{
			_pending = new PendingPlan
			{
				Id = pending.Id,
				Request = pending.Request,
				Images = pending.Images,
				Plan = pending.Plan.Clone(),
				Version = pending.Version,
				Vision = pending.Vision,
				VisionAngles = pending.VisionAngles
			};
			// Discussion and findings are added to the new card's lists, not assigned.
			_pending.Discussion.AddRange(pending.Discussion);
			_pending.Findings.AddRange(pending.Findings);
		}
	}

	/// <summary>
	/// Races the step against a WaitNotice delay. If the delay finishes first, one notice is shown,
	/// but the step is still awaited in full. It is never cancelled, and its result or exception
	/// passes through unchanged.
	/// </summary>
	private static async Task<T> Noticed<T>(Task<T> step, IAgentUi ui, string what)
	{
		var timer = await Task.WhenAny(step, Task.Delay(WaitNotice));
		if (!ReferenceEquals(timer, step))
			ui.Emit(new { type = "activity", text = what + " - SOLIDWORKS is not answering yet (busy, rebuilding, or a dialog is open in it)" });
		return await step;
	}

	/// <summary>
	/// Wraps a plain Task as a Task&lt;bool&gt; so the generic overload can time it. GetResult
	/// rethrows the step's own exception or cancellation instead of an AggregateException.
	/// </summary>
	private static Task Noticed(Task step, IAgentUi ui, string what)
		=> Noticed(step.ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }, TaskScheduler.Default), ui, what);

	/// <summary>The engineer's decision on an open plan card: answers to its open questions (another
	/// planning round) or approval (build it).</summary>
	public async Task ApproveAsync(PlanApproval approval, IAgentUi ui, CancellationToken ct)
	{
		_runUi = ui;
		var p = _pending;
		// Only the card that is currently pending can be acted on. An approval carrying the id of
		// an earlier version, or arriving after a build or discard, is refused.
		if (p == null || p.Id != approval.PlanId)
		{
			ui.Emit(new { type = "error", text = "That plan is no longer waiting for approval (it was revised, built or discarded)." });
			return;
		}

		// Open questions answered: revise with the answers and resubmit an updated plan card.
		if (approval.Answers.Any(a => !string.IsNullOrWhiteSpace(a.Answer)) && !approval.AnswersAccepted)
		{
			// The message lists the non-blank answers, then the parameters whose Value differs
			// from Original, then the notes. For example, the answer "Wall: 2 mm" and a Length
			// changed from 40 to 50 produce "Wall: 2 mm" and "Length: 50" on separate lines.
			string answered = "The engineer answered the open questions. Revise the plan to use these answers (do not ask them again) and resubmit it for approval. This is the FINAL planning round: do not ask new questions - decide anything still open yourself (basis 'assumed') so the next step is building.\n"
				+ string.Join("\n", approval.Answers.Where(a => !string.IsNullOrWhiteSpace(a.Answer)).Select(a => a.Question + ": " + a.Answer)) + "\n"
				+ string.Join("\n", approval.Parameters.Where(x => x.Original != null && x.Original != x.Value).Select(x => x.Name + ": " + x.Value)) + "\n" + approval.Notes;
			if (approval.Images.Count > 0)
				answered += $"\nThe engineer attached {approval.Images.Count} file(s) with these answers - use them.";
			var answeredTarget = approval.FilesTarget;
			// The files choice is mentioned only when the engineer picked one that differs from
			// the plan's current target.
			if (answeredTarget != null && answeredTarget != DocumentTarget.Of(p.Plan))
				answered += $"\nFiles: the engineer chose document_target={answeredTarget} ({DocumentTarget.Describe(answeredTarget)}).";
			// The flag is held only for this RunAsync call and is reset in finally, even on
			// failure or cancellation.
			_forceApprovalCard = true;
			try { await RunAsync(answered, approval.Images, ui, ct); }
			finally { _forceApprovalCard = false; }
			return;
		}
		// The digests are swept before building. The new meter becomes _current so scout runs
		// during the build are charged to this request. Clearing _pending stops the same card from
		// being approved twice.
		var (client, settings) = await PrepareAsync(ui, ct);
		await SweepDigestsAsync(ui, ct);
		var meter = _current = new UsageMeter();
		_pending = null;
		// Routing exists only in auto mode. It is triaged from the original request and then
		// refined with the approved plan. The scenario is detected only in the "task" routing
		// mode.
		_routing = AutoMode(settings) ? new RoutingRun(AutoRouting.Triage(p.Request)) : null;
		if (_routing != null)
		{
			_routing.Refine(p.Plan);
			if (settings.RoutingMode == "task") _routing.Scenario = TaskProfiles.Detect(p.Request, await ActiveTypeAsync(ct), p.Plan);
			EmitRoute(ui, "Executing the confirmed plan.");
		}
		ui.Emit(new { type = "plan_resolved", id = p.Id, action = "approved" });
		RunTrace.Append(ConversationId, "app", "-", 0, "(plan approved)", false, 0, $"plan v{p.Version} approved by the engineer");

		var answers = new StringBuilder("The engineer APPROVED this plan.");
		var changedParameters = approval.Parameters.Where(x => x.Original != null && x.Original != x.Value).ToList();
		// Value holds the engineer's value and Original holds the plan's, as the text shows. Only
		// parameters whose two values differ are listed.
		if (changedParameters.Count > 0) answers.Append("\nParameters the engineer CHANGED (these override the plan):\n").Append(string.Join("\n", changedParameters.Select(x => $"- {x.Name}: {x.Value} (plan said {x.Original})")));
		var decisionAnswers = approval.Answers.Where(a => !string.IsNullOrWhiteSpace(a.Answer)).ToList();
		if (decisionAnswers.Count > 0) answers.Append("\nAnswers to the open questions:\n").Append(string.Join("\n", decisionAnswers.Select(a => "- " + a.Question + " -> " + a.Answer)));
		// Counts the questions left blank. With 5 questions and 3 answered, 2 are reported as
		// unanswered.
		int notAnswered = approval.Answers.Count - decisionAnswers.Count;
		if (notAnswered > 0) answers.Append($"\n{notAnswered} question(s) were left unanswered: use the plan's assumptions for them and list them in your summary.");
		if (!string.IsNullOrWhiteSpace(approval.Notes)) answers.Append("\nEngineer's notes (override the plan): ").Append(approval.Notes.Trim());
		// Only the last 12 discussion entries are included, which keeps the preamble bounded.
		if (p.Discussion.Count > 0) answers.Append("\nDiscussion that led to this plan:\n").Append(string.Join("\n", p.Discussion.TakeLast(12)));
		if (approval.Images.Count > 0) answers.Append($"\nThe engineer attached {approval.Images.Count} file(s) with the approval - binding input for this build.");
		var preamble = answers.ToString();
		var plan = p.Plan;
		var filesTarget = approval.FilesTarget;
		// The target is applied only if it is one of the known values and differs from the plan's
		// own target. The plan is then rewritten with DocumentTarget.With, and the change is
		// marked as binding in the preamble.
		if (filesTarget != null && DocumentTarget.All.Contains(filesTarget) && filesTarget != DocumentTarget.Of(plan))
		{
			plan = DocumentTarget.With(plan, filesTarget);
			preamble += $"\nFiles (the engineer changed this - binding): {DocumentTarget.Describe(filesTarget)}.";
		}

		_activeRequest = "building the approved plan for: " + p.Request;
		_vision = p.Vision;
		_visionAngles = p.VisionAngles;
		// The pending card's images come first and the approval's images follow. The closing sweep
		// uses CancellationToken.None, so it still runs after a cancelled build, and EndRequest
		// always closes out the meter.
		try { await BuildAsync(client, settings, meter, ui, p.Request, p.Images.Concat(approval.Images).ToList(), plan, preamble, ct); }
		finally { _activeRequest = null; await SweepDigestsAsync(ui, CancellationToken.None); EndRequest(ui, meter, "(approved plan) " + p.Request); }
	}

	/// <summary>Throws the open plan away without building anything.</summary>
	public void DiscardPlan(IAgentUi ui)
	{
		// Does nothing when no plan is open. Otherwise the discard is recorded in the digest, so
		// later turns know nothing was built.
		if (_pending == null) return;
		ui.Emit(new { type = "plan_resolved", id = _pending.Id, action = "discarded" });
		_digest.Add((_pending.Request, "(plan discarded by the engineer - nothing was built)"));
		_pending = null;
	}

	/// <summary>
	/// A tool counts as progress only if it is neither in the read-allowed set nor listed in
	/// NotProgress.
	/// </summary>
	private bool IsProgress(string tool) => !_readAllowed.Contains(tool) && !NotProgress.Contains(tool);

	public void SideClose() => _side = null;  // the next exchange starts fresh

	public async Task SideAskAsync(string text, IReadOnlyList<UserImage> images, bool mainBusy, IAgentUi ui, CancellationToken ct)
	{
		// Prepared with main: false, because side questions run alongside the main conversation.
		var (client, settings) = await PrepareAsync(ui, ct, main: false);
		await SideAnswerAsync(client, settings, text, images, mainBusy, ui, ct);
	}

	// The side question behind the licence check: one read-only exchange, answered to the page.
	private async Task SideAnswerAsync(ProviderClient client, AppSettings settings, string text, IReadOnlyList<UserImage> images, bool mainBusy, IAgentUi ui, CancellationToken ct)
	{
		// Falls back to the executor model when no side model is set.
		var model = Models.Get(string.IsNullOrWhiteSpace(settings.SideModel) ? settings.ExecutorModel : settings.SideModel);
		// The side system prompt and tool list are built once and reused for every later side
		// question in this session.
		if (_sideSystem == null)
		{
			_sideSystem = SystemPrompt.Build(settings)
				+ "\n\n# Your role right now: SIDE QUESTION (\"by the way\")\n"
				+ "The engineer opened a small side window to ask a quick question while working in the main chat. This thread is separate and is thrown away when the window closes:\n"
				+ "- Never continue, change, re-plan or approve the main work, and never modify anything - you only have read-only tools.\n"
				+ "- Use the main-conversation context only to understand what they are referring to.\n"
				+ "- Answer directly and briefly: a few sentences, a formula, a small table. No preamble, no offer to do the main task.\n"
				+ "- Inspect the model or project files with the read-only tools only when the answer depends on them. If SOLIDWORKS is busy with the main task, answer from the context and say what you would check.";
		}
		_sideTools ??= BuildTools(_readDefs);
		_mainBusy = mainBusy;
		// The thread is created on first use and lives until SideClose clears it.
		var history = _side ?? (_side = []);
		var question = string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text;
		// Only the first turn of a thread carries the main conversation's digest and state. Later
		// turns send just the question, prefixed with a note when the main task is busy.
		var turnText = history.Count == 0
			? $"MAIN CONVERSATION - context only, do not continue or change it:\n{Digest()}\n{MainState()}\n\nSIDE QUESTION:\n{question}"
			: (mainBusy ? "(The main task is still running - SOLIDWORKS tools are unavailable for now.)\n" : "") + question;
		history.Add(new MessageParam { Role = Role.User, Content = Attach(images, turnText) });
		var meter = new UsageMeter();
		try
		{
			// The turn count is capped at 12. Usage is logged in finally, so a failed or cancelled
			// answer is still recorded.
			var side = await RunLoopAsync(client, "side", model, settings.SideEffort, _sideSystem!, _sideTools!, history, ui, meter, maxTurns: 12, ct: ct);
			ui.Emit(new { type = "answer", text = side.FinalText, model = model.Label, cost = meter.Cost });
		}
		finally { UsageLog.Append(ConversationId, "(side question) " + question, meter); }
	}

	/// <summary>
	/// Chooses how literal the plan or review fixes must be. Friction is the number of recent
	/// mistakes (at most 12) plus, for reviews, the rounds already done. One mistake in review
	/// round 3 gives 1 + 2 = 3, which selects the literal-script tier; 0 selects numbered steps and
	/// 1–2 selects the very explicit tier.
	/// </summary>
	private string ExplicitnessNote(bool forReview, int round)
	{
		List<string> known;
		// Copied under the lock, so the count and the listed mistakes come from the same snapshot.
		lock (_mistakes) { known = [.. _mistakes.TakeLast(12)]; }
		// An executor that has already failed needs a more explicit script.
		int friction = known.Count + (forReview ? round - 1 : 0);
		var note = new StringBuilder(forReview
			? "\nIf the verdict is 'fix', write each issue's `fix` as instructions for the executor, not as a description of the defect: "
			: "\nWrite the plan for the executor, not for an engineer: ");
		note.Append(friction switch
		{
			0 => "numbered steps, each naming the tool to call and the exact values (units, planes/faces, dimension and feature names, file names), plus a one-line check of the expected result.",
			<= 2 => "the executor HAS ALREADY MADE MISTAKES in this conversation, so be very explicit - one tool call per step, every argument value spelled out, how to select the right face/edge/plane (by name or by a point on it), the feature name to give it, and the exact check to run afterwards (tool + expected value). Leave nothing to interpretation.",
			_ => "the executor has repeatedly made mistakes, so write a LITERAL SCRIPT: one line per tool call in the form `tool_name {exact JSON arguments}`, in execution order, including any undo/delete of wrong features first, each followed by `CHECK: tool_name {args} -> expected value`. No prose steps, no choices, no 'as appropriate'."
		});

		if (known.Count > 0)
			note.Append("\nMistakes the executor already made in this conversation - pre-empt them explicitly:\n"
				+ string.Join("\n", known.Select(p => "- " + p)));
		return note.ToString();
	}

	// Bounded text exploration: a junior scout turn with read-only tools only.
	private async Task<ToolOutput> ScoutAsync(JsonElement input, IAgentUi ui, CancellationToken ct)
	{
		var settings = _settings;
		// When routing is active it picks the scout model. Otherwise the ScoutModel setting is
		// used, with claude-haiku-4-5 when that setting is blank.
		var model = _routing != null ? RouteModel("scout") : Models.Get(string.IsNullOrWhiteSpace(settings.ScoutModel) ? "claude-haiku-4-5" : settings.ScoutModel);
		// A missing or non-array "questions" value gives an empty list, which returns an error
		// output without running the scout.
		var questions = input.TryGetProperty("questions", out var q) && q.ValueKind == JsonValueKind.Array
			? q.EnumerateArray().Select(x => x.ToString()).ToList() : [];
		if (questions.Count == 0)
			return ToolOutput.Text("Give the scout at least one question.", true);

		_scoutSystem ??= "You are the SCOUT for a lead engineer working in SOLIDWORKS. The lead sends you numbered questions; answer them by calling the read-only\n"
			+ "tools (SOLIDWORKS inspection, measurements, mass properties, interference checks, drawing info, custom properties, conventions, project files).\n"
			+ "Rules:\n"
			+ "- Facts only: exact feature/sketch/dimension names (full names like D1@Sketch1), entity ids, values with units, counts, file names. No opinions, no design advice.\n"
			+ "- Answer every question, numbered like the questions. If something does not exist or a tool fails, say so plainly with the error.\n"
			+ "- Be efficient: call several tools in one turn when they are independent; do not re-query what you already have.\n"
			+ "- Keep the report compact (lists/tables), but never drop a name, id or value the lead asked for.";
		// The scout gets the read tools minus request_convention_drawings, passed through the
		// "scout" gate.
		_scoutTools = Gated("scout", _readDefs.Where(d => d.Name != "request_convention_drawings").ToList(), _scoutTools);

		var context = LocalToolCatalog.S(input, "context");
		var state = await ScoutStateAsync(ct);
		// The brief is the project and model state, then the optional lead context, then the
		// questions numbered from 1.
		var brief = state
			+ (context != null ? "Lead engineer's context: " + context + "\n\n" : "")
			+ "Questions:\n" + string.Join("\n", questions.Select((x, i) => $"{i + 1}. {x}"));

		// Runs at low effort for at most 20 turns. Cost goes to the current request's meter, or to
		// a throwaway meter when no request is active.
		var scout = await RunLoopAsync(_client, "scout", model, "low", _scoutSystem, _scoutTools,
			[new MessageParam { Role = Role.User, Content = WithDigests(new List<ContentBlockParam> { new TextBlockParam { Text = brief } }, null, null) }],
			ui, _current ?? new UsageMeter(), maxTurns: 20, ct: ct);
		// An empty report is returned as an error so the lead sees that the scout produced
		// nothing.
		return ToolOutput.Text(scout.FinalText.Length > 0
			? "[Scout report - " + model.Label + "]\n" + scout.FinalText
			: "The scout returned no answer.", scout.FinalText.Length == 0);
	}

	private async Task<string> ScoutStateAsync(CancellationToken ct)
	{
		var sb = new StringBuilder("PROJECT: ").Append(ProjectLine()).Append("\n");
		// The model context is collected only when SOLIDWORKS tools are available and the tool is
		// allowed, limited to 120 entries. Any failure except cancellation is ignored, so the
		// brief then holds just the project line.
		if (SolidWorksToolsAvailable && _readAllowed.Contains("get_model_context"))
		{
			try
			{
				var modelContext = FromBridge(await CallBridgeAsync("get_model_context", JsonSerializer.SerializeToElement(new { limit = 120 }), "return", ct, true, null));
				if (!modelContext.IsError)
				{
					sb.Append("CURRENT MODEL CONTEXT (collected just now - it already holds the status, open documents, active model, feature tree, dimensions, faces, selection and mates: do NOT call get_status, get_active_doc, get_feature_tree or get_model_context again; query only what is missing - named dimensions, entities, measurements, other documents):\n")
						.Append(string.Join("\n", modelContext.Content.OfType<TextItem>().Select(t => t.Text)))
						.Append("\n\n");
				}
			}
			catch (OperationCanceledException) { throw; }
			catch { }
		}
		return sb.ToString();
	}

	private async Task SweepDigestsAsync(IAgentUi ui, CancellationToken ct, int? budgetMs = null)
	{
		// Background projects skip the whole sweep, including the timestamp and the folder scan.
		if (_project.Background)
			return;
		if (SolidWorksToolsAvailable)
		{
			try
			{
				// Uses the caller's budget if one is given, otherwise DigestBudgetMs.
				var result = FromBridge(await CallBridgeAsync("write_model_digests", JsonSerializer.SerializeToElement(new { budget_ms = budgetMs ?? DigestBudgetMs }), "return", ct, true, null));
				if (!result.IsError)
				{
					using var doc = JsonDocument.Parse(string.Join("\n", result.Content.OfType<TextItem>().Select(t => t.Text)));
					ModelDigests.Update(doc.RootElement);
					// Every digest whose status starts with "skipped" counts as not refreshed in
					// time.
					int skipped = doc.RootElement.GetProperty("digests").EnumerateArray()
						.Count(d => (d.GetProperty("status").GetString() ?? "").StartsWith("skipped"));
					if (skipped > 0)
					{
						ui.Emit(new
						{
							type = "activity",
							text = doc.RootElement.TryGetProperty("busy", out var busy) && busy.ValueKind == JsonValueKind.True
								? "SOLIDWORKS is busy (a command or dialog is open) - continuing without refreshing the model sheets"
								: $"{skipped} model sheet(s) not refreshed in time - continuing"
						});
					}
					var written = doc.RootElement.GetProperty("digests").EnumerateArray()
						.Where(d => d.GetProperty("status").GetString() == "written")
						.Select(d => d.GetProperty("document").GetString())
						.ToList();
					if (written.Count > 0)
						ui.Emit(new { type = "activity", text = "Model digests updated: " + string.Join(", ", written) });
				}
			}
			catch (OperationCanceledException) { throw; }
			catch { }
		}
		// The timestamp and folder scan run even when the tools are unavailable or the bridge call
		// failed. The scan covers the project root plus the folders of every known digest.
		_sweptAt = DateTime.UtcNow;
		ModelDigests.ScanFolders(new[] { _project.Root }.Concat(ModelDigests.All().Select(e => Path.GetDirectoryName(e.Path))));
	}

	/// <summary>
	/// Only the text part of the loaded digests is returned.
	/// </summary>
	private string DigestContents(IAgentUi ui) => LoadDigests(ui).Text;
	/// <summary>Whether this message takes the quick-draft path: quick plan approval, not recreating, no open plan,
	/// not a drawing task, and not single-model orchestration.</summary>
	private bool QuickDraft(AppSettings s, string message)
		=> s.PlanApproval == "quick" && !_recreate && _pending == null && !AutoRouting.Triage(message).Drawing && s.Orchestration != "single";
	/// <summary>Whether to render a concept picture for this request: never when metered, recreating, in Work autonomy,
	/// for a drawing task, in quick mode unless a picture is asked for, or on a revision unless a new one is asked for.
	/// Some task scenarios always get one; others only when the request mentions a picture.</summary>
	private bool WantsVision(AppSettings s, string request, string message, bool revision)
		=> s.VisionImage && !_metered
		&& !_recreate && !RecreateTask.Is(request) && !RecreateTask.Is(message)
		// Work mode builds without a render.
		&& s.Autonomy != "work"
		&& !(s.PlanApproval == "quick" && !AsksForPicture.IsMatch(request + " " + message))
		&& !(revision && !Regex.IsMatch(message, @"\b(new|another|different|regenerate|redo|redraw|update)\b.{0,30}\b(vision|image|picture|render|concept)\b", RegexOptions.IgnoreCase))
		&& !AutoRouting.Triage(request).Drawing
		&& (_routing?.Scenario ?? TaskProfiles.Detect(request, _activeTitle == null ? null : Path.GetExtension(_activeTitle).ToUpperInvariant() switch { ".SLDASM" => "assembly", ".SLDDRW" => "drawing", _ => "part" })) is var scenario
		&& (scenario is Scenario.NewPart or Scenario.NewAssembly
			|| (scenario is Scenario.EditPart or Scenario.EditAssembly
				&& Regex.IsMatch(request + " " + message, @"\b(vision|render|picture|image|concept|visuali[sz]e|mock-?up|show me (how|what))\b", RegexOptions.IgnoreCase)));
}
