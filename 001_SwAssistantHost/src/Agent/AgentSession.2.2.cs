using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Anthropic.Models.Messages;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

/// <summary>
/// The agent loop: conversation state, approved plans, side questions, scout dispatches and model digests.
/// </summary>
public sealed partial class AgentSession
{
	/// <summary>This conversation's running API spend, as (cost, billed tokens, currency). Null cost = unknown model prices.</summary>
	public (decimal? Cost, decimal Billed, string Currency) Spent
		=> (_conversation.Cost, _conversation.Billed, _conversation.Currency);

	/// <summary>
	/// Builds a saveable snapshot. Lists are copied with ToList so later changes to the session
	/// don't alter the snapshot.
	/// </summary>
	public ConversationState Export()
	{
		var state = new ConversationState { Id = ConversationId, Project = _project.Root };
		lock (_digest) state.Digest = _digest.Select(d => new[] { d.Request, d.Summary }).ToList();
		// Only the last 12 mistakes are saved. This is the same window ExplicitnessNote reads, so
		// a restored conversation is prompted just as explicitly.
		lock (_mistakes) state.Mistakes = _mistakes.TakeLast(12).ToList();
		if (_resume is { } r) state.Resume = new ResumeState
		{
			Stage = r.Stage, Request = r.Request, Images = r.Images.ToList(), Plan = r.Plan,
			ApprovalNotes = r.ApprovalNotes, Vision = r.Vision, VisionAngles = r.Angles ?? new List<UserImage>(),
			Log = r.Log.ToList(), Summary = r.Summary, Reason = r.Reason,
		};
		if (_visionPending is { } v) state.Vision = new VisionState
		{
			Id = v.Id, Request = v.Request, Images = v.Images.ToList(), Shots = v.Shots.ToList(), Versions = v.Versions.ToList(), Feedback = v.Feedback.ToList(),
			Angles = (v.Angles ?? new List<UserImage>()).ToList(), AngleLabels = (v.AngleLabels ?? new List<string>()).ToList(), AnglesShown = v.AnglesShown,
		};
		if (_pending is { } p) state.Pending = new PendingState
		{
			Id = p.Id, Request = p.Request, Images = p.Images.ToList(), Plan = p.Plan, Version = p.Version,
			Discussion = p.Discussion.ToList(), Findings = p.Findings.ToList(), Vision = p.Vision, VisionAngles = (p.VisionAngles ?? new List<UserImage>()).ToList(),
		};
		return state;
	}

	public void Import(ConversationState s)
	{
		ConversationId = s.Id;
		// Digest entries are stored as two-element arrays by Export. Anything of another length is
		// skipped rather than failing the import.
		lock (_digest) { _digest.Clear(); _digest.AddRange(s.Digest.Where(d => d.Length == 2).Select(d => (d[0], d[1]))); }
		lock (_mistakes) { _mistakes.Clear(); _mistakes.AddRange(s.Mistakes); }
		// The plan is kept only when it is a JSON object. Clone detaches it from the document the
		// state was deserialized from, so it stays valid after that document is disposed.
		_resume = s.Resume is { } r ? new ResumePoint(r.Stage, r.Request, r.Images, r.Plan is { ValueKind: JsonValueKind.Object } rp ? rp.Clone() : null, r.ApprovalNotes, r.Vision, r.Log, r.Summary, r.Reason, r.VisionAngles) : null;
		// Vision state with no versions is dropped. AnglesShown only survives when there are
		// angles to show.
		_visionPending = s.Vision is { Versions.Count: > 0 } v
			? new PendingVision { Id = v.Id, Request = v.Request, Images = v.Images, Shots = v.Shots, Versions = v.Versions, Feedback = v.Feedback, Angles = v.Angles, AngleLabels = v.AngleLabels, AnglesShown = v.AnglesShown && v.Angles.Count > 0 }
			: null;
		// Reset first, so importing a state whose pending plan is missing or not an object leaves
		// no plan from the previous conversation behind.
		_pending = null;
		if (s.Pending is { } p && p.Plan.ValueKind == JsonValueKind.Object)
		{
			_pending = new PendingPlan { Id = p.Id, Request = p.Request, Images = p.Images, Plan = p.Plan.Clone(), Version = p.Version, Vision = p.Vision, VisionAngles = p.VisionAngles };
			_pending.Discussion.AddRange(p.Discussion);
			_pending.Findings.AddRange(p.Findings);
		}
	}

	/// <summary>Await a step, and if SolidWorks makes it wait too long, say so in the activity log - just once, since the step itself keeps its normal timeout and sometimes SolidWorks does come back.</summary>
	private static async Task<T> Noticed<T>(Task<T> step, IAgentUi ui, string what)
	{
		if (await Task.WhenAny(step, Task.Delay(WaitNotice)) != step)
			ui.Emit(new { type = "activity", text = what + " - SOLIDWORKS is not answering yet (busy, rebuilding, or a dialog is open in it)" });
		return await step;
	}

	/// <summary>
	/// Adapter for steps without a result. GetResult rethrows the step's own fault or cancellation,
	/// so awaiting the wrapper fails the same way the step would. Running on TaskScheduler.Default
	/// keeps the continuation off the caller's context.
	/// </summary>
	private static async Task Noticed(Task step, IAgentUi ui, string what)
		=> await Noticed(step.ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }, TaskScheduler.Default), ui, what);

	/// <summary>Build a plan that was waiting for the engineer's approval - with anything they changed on the card: parameter values, notes, answers to open questions, attached files and the documents it's saved in. Answers that still need a revision go back through one more planning round instead.</summary>
	public async Task ApproveAsync(PlanApproval approval, IAgentUi ui, CancellationToken ct)
	{
		var p = _pending;
		// Approvals are matched by plan id, so a card for a revised, built or discarded plan is
		// refused.
		if (p is null || p.Id != approval.PlanId) { ui.Emit(new { type = "error", message = "That plan is no longer waiting for approval (it was revised, built or discarded)." }); return; }

		// Engineer answered some open questions and left others open: hand both back to the same model
		// conversation to decide, update and re-present the plan - the request arrives as a correction in
		// context. One more round only: the revision pass below is final, the next round builds.
		if (approval.Answers.Any(a => !string.IsNullOrWhiteSpace(a.Answer)) && !approval.AnswersAccepted)
		{
			var correction = "The engineer answered the open questions. Revise the plan to use these answers (do not ask them again) and resubmit it for approval. This is the FINAL planning round: do not ask new questions - decide anything still open yourself (basis 'assumed') so the next step is building.\n"
				+ string.Join("\n", approval.Answers.Where(a => !string.IsNullOrWhiteSpace(a.Answer)).Select(a => $"{a.Question}: {a.Answer}"))
				+ "\n" + string.Join("\n", approval.Parameters.Where(x => x.Current is not null && x.Current != x.Value).Select(x => $"{x.Name}: {x.Value}"))
				+ "\n" + approval.Notes;
			if (approval.Images.Count > 0) correction += $"\nThe engineer attached {approval.Images.Count} file(s) with these answers - use them.";
			// The file choice is only passed back when it differs from the plan's current target.
			if (approval.FilesTarget is { } changedFiles && changedFiles != DocumentTarget.Of(p.Plan))
				correction += $"\nFiles: the engineer chose document_target={changedFiles} ({DocumentTarget.Describe(changedFiles)}).";
			// Forces the revision round to end on an approval card. It is reset in finally so a
			// failed round doesn't force it on later runs.
			_forceApprovalCard = true;
			try { await RunAsync(correction, approval.Images, ui, ct); } finally { _forceApprovalCard = false; }
			return;
		}

		var (client, settings) = await PrepareAsync(ui, ct);
		// The model may have sat waiting for the engineer: refresh the digests before it edits
		await SweepDigestsAsync(ui, ct);
		// Also published as _current, so scout dispatches made during this build bill into the
		// same meter.
		var meter = _current = new UsageMeter();
		// Cleared before building starts, so a second approval of the same card fails the id check
		// above instead of building the plan twice.
		_pending = null;
		// Auto mode: build on this request's routed model (Triage's pick, refined by the plan).
		_routing = AutoMode(settings) ? new RoutingRun(AutoRouting.Triage(p.Request)) : null;
		_routing?.Refine(p.Plan);
		// The task scenario is only detected when routing is on and the routing mode is "task".
		if (_routing is { } rt && settings.RoutingMode == "task") rt.Scenario = TaskProfiles.Detect(p.Request, await ActiveTypeAsync(ct), p.Plan);
		if (_routing is not null) EmitRoute(ui, "Executing the confirmed plan.");
		ui.Emit(new { type = "plan_resolved", id = p.Id, status = "approved" });
		RunTrace.Append(ConversationId, "app", "-", 0, "(plan approved)", false, 0, $"plan v{p.Version} approved by the engineer");

		var plan = new StringBuilder("The engineer APPROVED this plan.");
		// Only parameters that had a plan value and were edited count as changes. Parameters
		// without a Current value are never reported.
		var changed = approval.Parameters.Where(x => x.Current is not null && x.Current != x.Value).ToList();
		if (changed.Count > 0) plan.Append("\nParameters the engineer CHANGED (these override the plan):\n").Append(string.Join("\n", changed.Select(x => $"- {x.Name}: {x.Value} (plan said {x.Current})")));
		var answered = approval.Answers.Where(a => !string.IsNullOrWhiteSpace(a.Answer)).ToList();
		if (answered.Count > 0) plan.Append("\nAnswers to the open questions:\n").Append(string.Join("\n", answered.Select(a => "- " + a.Question + " -> " + a.Answer)));
		// Answers left blank count as unanswered. They are resolved from the plan's assumptions
		// rather than by asking again.
		var unanswered = approval.Answers.Count - answered.Count;
		if (unanswered > 0) plan.Append($"\n{unanswered} question(s) were left unanswered: use the plan's assumptions for them and list them in your summary.");
		if (!string.IsNullOrWhiteSpace(approval.Notes)) plan.Append("\nEngineer's notes (override the plan): ").Append(approval.Notes.Trim());
		if (p.Discussion.Count > 0)
			plan.Append("\nDiscussion that led to this plan:\n").Append(string.Join("\n", p.Discussion.TakeLast(12)));
		if (approval.Images.Count > 0)
			plan.Append($"\nThe engineer attached {approval.Images.Count} file(s) with the approval - binding input for this build.");

		// The files the engineer chose on the card, when they changed it: the plan's target is rewritten to match.
		var buildPlan = p.Plan;
		// A target outside DocumentTarget.All is ignored and the plan keeps its own target.
		if (approval.FilesTarget is { } target && DocumentTarget.All.Contains(target) && target != DocumentTarget.Of(buildPlan))
		{
			buildPlan = DocumentTarget.With(buildPlan, target);
			plan.Append($"\nFiles (the engineer changed this - binding): {DocumentTarget.Describe(target)}.");
		}

		_activeRequest = "building the approved plan for: " + p.Request;
		_vision = p.Vision;                  // the bench frame the plan was discussed against feeds the build step
		_visionAngles = p.VisionAngles;
		try { await BuildAsync(client, settings, meter, ui, p.Request, p.Images.Concat(approval.Images).ToList(), buildPlan, plan.ToString(), ct); }
		finally { _activeRequest = null; await SweepDigestsAsync(ui, CancellationToken.None); EndRequest(ui, meter, "(approved plan) " + p.Request); }
	}

	/// <summary>The engineer dismissed the card without approving: drop the pending plan without building it, so later answers in the chat can't build it by accident (and say so in the digest).</summary>
	public void DiscardPlan(IAgentUi ui)
	{
		// Nothing is pending: the call is a no-op and emits nothing.
		if (_pending is null) return;
		ui.Emit(new { type = "plan_resolved", id = _pending.Id, status = "discarded" });
		_digest.Add((_pending.Request, "(plan discarded by the engineer - nothing was built)"));
		_pending = null;
	}

	/// <summary>
	/// A tool counts as progress only when it is neither read-only nor listed in NotProgress.
	/// _readAllowed must already be set.
	/// </summary>
	private bool IsProgress(string tool) => !_readAllowed!.Contains(tool) && !NotProgress.Contains(tool);

	// ----- side questions ("by the way") -----

	/// <summary>Close the side window / forget its thread.</summary>
	public void SideClose() { _side = null; }

	/// <summary>
	/// A quick question besides the main task - a separate thread that can read the model and the project (read-only
	/// tools) but can never change anything, so it interleaves safely with whatever the main chat is doing.
	/// </summary>
	public async Task SideAskAsync(string text, IReadOnlyList<UserImage> images, bool mainBusy, IAgentUi ui, CancellationToken ct)
	{
		var (client, settings) = await PrepareAsync(ui, ct, connect: false);
		// A blank side model falls back to the executor model.
		var model = Models.Get(string.IsNullOrWhiteSpace(settings.SideModel) ? settings.ExecutorModel : settings.SideModel);
		_sideSystem ??= SystemPrompt.Build(settings) + """


# Your role right now: SIDE QUESTION ("by the way")
The engineer opened a small side window to ask a quick question while working in the main chat. This thread is separate and is thrown away when the window closes:
- Never continue, change, re-plan or approve the main work, and never modify anything - you only have read-only tools.
- Use the main-conversation context only to understand what they are referring to.
- Answer directly and briefly: a few sentences, a formula, a small table. No preamble, no offer to do the main task.
- Inspect the model or project files with the read-only tools only when the answer depends on them. If SOLIDWORKS is busy with the main task, answer from the context and say what you would check.
""";
		_sideTools ??= BuildTools(_readDefs);
		_mainBusy = mainBusy;
		// The thread persists across questions until SideClose drops it.
		var side = _side ??= new List<MessageParam>();
		var question = string.IsNullOrWhiteSpace(text) ? "(see attachments)" : text;
		// Only the first message of a side thread carries the main-conversation digest and state.
		// Later ones send just the question, prefixed with a note when the main task is busy.
		var framed = side.Count == 0
			? $"MAIN CONVERSATION - context only, do not continue or change it:\n{Digest()}\n{MainState()}\n\nSIDE QUESTION:\n{question}"
			: (mainBusy ? "(The main task is still running - SOLIDWORKS tools are unavailable for now.)\n" : "") + question;
		side.Add(new MessageParam { Role = Role.User, Content = Attach(images, framed) });

		var meter = new UsageMeter();
		try
		{
			var r = await RunLoopAsync(client, "side", model, settings.SideEffort, _sideSystem, _sideTools, side, ui, meter, null, 12, ct);
			ui.Emit(new { type = "answer", text = r.FinalText, model = model.Label, cost = meter.Cost });
		}
		finally { UsageLog.Append(ConversationId, "(side question) " + question, meter); }
	}

	/// <summary>Closing instruction for a review or plan prompt: the more mistakes are on record in this conversation,
	/// the more explicit the executor's instructions have to be - up to a literal script of tool calls.</summary>
	private string ExplicitnessNote(bool forReview, int round)
	{
		List<string> recent;
		lock (_mistakes) recent = _mistakes.TakeLast(12).ToList();
		// Review rounds after the first count as extra mistakes. Example: 1 recorded mistake in
		// review round 3 gives 1 + 2 = 3, which selects the literal-script wording. Zero selects
		// plain numbered steps, and 1-2 selects very explicit steps.
		var count = recent.Count + (forReview ? round - 1 : 0);
		var line = new StringBuilder();
		line.Append(forReview
			? "\nIf the verdict is 'fix', write each issue's `fix` as instructions for the executor, not as a description of the defect: "
			: "\nWrite the plan for the executor, not for an engineer: ");
		line.Append(count == 0
			? "numbered steps, each naming the tool to call and the exact values (units, planes/faces, dimension and feature names, file names), plus a one-line check of the expected result."
			: count <= 2
				? "the executor HAS ALREADY MADE MISTAKES in this conversation, so be very explicit - one tool call per step, every argument value spelled out, how to select the right face/edge/plane (by name or by a point on it), the feature name to give it, and the exact check to run afterwards (tool + expected value). Leave nothing to interpretation."
				: "the executor has repeatedly made mistakes, so write a LITERAL SCRIPT: one line per tool call in the form `tool_name {exact JSON arguments}`, in execution order, including any undo/delete of wrong features first, each followed by `CHECK: tool_name {args} -> expected value`. No prose steps, no choices, no 'as appropriate'.");
		if (recent.Count > 0)
			line.Append("\nMistakes the executor already made in this conversation - pre-empt them explicitly:\n").Append(string.Join("\n", recent.Select(p => "- " + p)));
		return line.ToString();
	}

	/// <summary>The scout's dispatch tool: a read-only researcher that answers the lead's numbered questions with facts from the model and the project.</summary>
	private async Task<ToolOutput> ScoutAsync(JsonElement input, IAgentUi ui, CancellationToken ct)
	{
		var settings = _settings;
		// Auto mode routes the scout; otherwise the configured scout model (Haiku by default).
		var model = _routing is not null ? RouteModel("scout")
			: Models.Get(string.IsNullOrWhiteSpace(settings.ScoutModel) ? "claude-haiku-4-5" : settings.ScoutModel);

		// A missing or non-array "questions" yields an empty list, which is refused with an error
		// below.
		var questions = input.TryGetProperty("questions", out var q) && q.ValueKind == JsonValueKind.Array
			? q.EnumerateArray().Select(x => x.ToString()).ToList() : new List<string>();
		if (questions.Count == 0) return ToolOutput.Text("Give the scout at least one question.", isError: true);

		_scoutSystem ??= """
			You are the SCOUT for a lead engineer working in SOLIDWORKS. The lead sends you numbered questions; answer them by calling the read-only
			tools (SOLIDWORKS inspection, measurements, mass properties, interference checks, drawing info, custom properties, conventions, project files).
			Rules:
			- Facts only: exact feature/sketch/dimension names (full names like D1@Sketch1), entity ids, values with units, counts, file names. No opinions, no design advice.
			- Answer every question, numbered like the questions. If something does not exist or a tool fails, say so plainly with the error.
			- Be efficient: call several tools in one turn when they are independent; do not re-query what you already have.
			- Keep the report compact (lists/tables), but never drop a name, id or value the lead asked for.
			""";
		_scoutTools ??= BuildTools(_readDefs!.Where(d => d.Name != "request_convention_drawings").ToList());
		var context = LocalToolCatalog.S(input, "context");
		var state = await ScoutStateAsync(ct);   // collected once: every scout turn (and its cache) starts from the same model snapshot
		var seed = new List<MessageParam> { new()
		{
			Role = Role.User,
			Content = WithDigests(new List<ContentBlockParam> { new TextBlockParam { Text = state + (context is null ? "" : $"Lead engineer's context: {context}\n\n") + "Questions:\n" + string.Join("\n", questions.Select((x, i) => $"{i + 1}. {x}")) } })
		} };
		// Outside a build there is no _current meter, so the scout bills into a fresh meter that
		// is not logged here.
		var r = await RunLoopAsync(_client, "scout", model, "low", _scoutSystem, _scoutTools, seed, ui, _current ?? new UsageMeter(), null, 20, ct);
		// An empty report is returned as an error so the lead can tell it apart from an answer.
		return ToolOutput.Text(r.FinalText.Length > 0 ? "[Scout report - " + model.Label + "]\n" + r.FinalText : "The scout returned no answer.", isError: r.FinalText.Length == 0);
	}

	// ----- model state for dispatches -----

	/// <summary>
	/// What the scout is handed at the start of a dispatch: the project line and, when the tool is available, the current
	/// model context (status, open documents, active model's feature tree). Failures leave the context out - the dispatch
	/// still runs, just with less of a head start.
	/// </summary>
	private async Task<string> ScoutStateAsync(CancellationToken ct)
	{
		var sb = new StringBuilder("PROJECT: ").Append(ProjectLine()).Append('\n');
		// The model context is only collected when SolidWorks tools are available and
		// get_model_context is among the read-allowed tools.
		if (SolidWorksToolsAvailable && _readAllowed!.Contains("get_model_context"))
		{
			try
			{
				var r = FromBridge(await _bridge.CallToolAsync("get_model_context", JsonSerializer.SerializeToElement(new { maxFeatures = 120 }), ct: ct));
				if (!r.IsError) sb.Append("CURRENT MODEL CONTEXT (collected just now - it already holds the status, open documents, active model, feature tree, dimensions, faces, selection and mates: do NOT call get_status, get_active_doc, get_feature_tree or get_model_context again; query only what is missing - named dimensions, entities, measurements, other documents):\n")
					.Append(string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text))).Append("\n\n");
			}
			catch (OperationCanceledException) { throw; }
			catch { /* best effort - the dispatch goes out without it */ }
		}
		return sb.ToString();
	}

	/// <summary>Has SolidWorks write the digests of the open design documents, merges them into the cache, then rescans the project's folders and the folders of the known documents.</summary>
	/// <param name="budgetMs">How long SolidWorks may take to write the digests; null uses DigestBudgetMs.</param>
	private async Task SweepDigestsAsync(IAgentUi ui, CancellationToken ct, int? budgetMs = null)
	{
		// Write the digest files first, then scan.
		if (SolidWorksToolsAvailable)
		{
			try
			{
				var r = FromBridge(await _bridge.CallToolAsync("write_model_digests", JsonSerializer.SerializeToElement(new { budgetMs = budgetMs ?? DigestBudgetMs }), ct: ct));
				if (!r.IsError)
				{
					using var doc = JsonDocument.Parse(string.Join("\n", r.Content.OfType<TextItem>().Select(t => t.Text)));
					ModelDigests.Update(doc.RootElement);
					// A status that is missing or null counts as not skipped. A missing "digests"
					// property throws here and is swallowed below, after the cache was already
					// updated.
					var skipped = doc.RootElement.GetProperty("digests").EnumerateArray().Count(d => (d.GetProperty("status").GetString() ?? "").StartsWith("skipped"));
					if (skipped > 0)
						ui.Emit(new { type = "activity", text = doc.RootElement.TryGetProperty("busy", out var busy) && busy.ValueKind == JsonValueKind.True
							? "SOLIDWORKS is busy (a command or dialog is open) - continuing without refreshing the model sheets"
							: $"{skipped} model sheet(s) not refreshed in time - continuing" });
					// Only documents whose status is exactly "written" are reported as refreshed.
					var refreshed = doc.RootElement.GetProperty("digests").EnumerateArray().Where(d => d.GetProperty("status").GetString() == "written").Select(d => d.GetProperty("document").GetString()!).ToList();
					if (refreshed.Count > 0) ui.Emit(new { type = "activity", text = "Model digests updated: " + string.Join(", ", refreshed) });
				}
			}
			catch (OperationCanceledException) { throw; }
			catch { /* keep what's cached */ }
		}
		// Stamped even when the SolidWorks write was skipped or failed; the folder scan still
		// runs.
		_sweptAt = DateTime.UtcNow;
		// Rescans the project root plus the folder of every document already in the digest cache.
		ModelDigests.ScanFolders(new[] { _project.Root }.Concat(ModelDigests.All().Select(e => Path.GetDirectoryName(e.Path)!)));
	}

	/// <summary>The text of the loaded model digests.</summary>
	private string DigestContents(IAgentUi ui) => LoadDigests(ui).Text;

}
