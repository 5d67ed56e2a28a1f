using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
	/// <summary>
	/// Walks the role's model chain and stops at the first model that passes its
	/// health check. The user is told about every model passed over.
	/// </summary>
	async Task EnsureHealthyAsync(ProviderClient client, IAgentUi ui, CancellationToken ct, params string[] roles)
	{
		// Models the usable filter rejects are skipped without any message.
		foreach (var role in roles)
		foreach (string id in TaskChain(role).Where(id => Usable(Models.ProviderOf(id))))
		{
			// A healthy model ends the walk, so models after it are never checked or announced.
			if (await ModelHealth.CheckAsync(client, id, ct))
				break;
			ui.Emit(new
			{
				type = "activity",
				text = $"{Models.Get(id).Label} is not available right now ({ModelHealth.Problem(id)}) - the {(role == "draft" ? "quick planner" : role)} uses the next model",
			});
		}
	}

	/// <summary>
	/// Runs the lead loop on the first message. The loop ends on submit_plan, which
	/// is checked against the plan spec while the loop runs.
	/// </summary>
	async Task<LoopResult> RunLeadAsync(ProviderClient client, MessageParam first, IAgentUi ui, UsageMeter meter, ModelInfo model, string effort, int turns, CancellationToken ct)
	{
		// In cursor-only mode the plan is checked with the second argument false; otherwise the
		// full check runs. This runs before the loop so submit_plan sees it.
		_submitCheck = CursorOnly ? p => PlanSpec.Check(p, false) : PlanSpec.Check;
		_submitRejected = false;
		try
		{
			return await RunLoopAsync(client, "lead", model, effort, _leadSystem, _leadTools, new List<MessageParam> { first }, ui, meter, "submit_plan", turns, ct);
		}
		finally
		{
			// Cleared in finally so a later loop, or one that threw, never reuses this run's
			// submit check.
			_submitCheck = null;
		}
	}
}
