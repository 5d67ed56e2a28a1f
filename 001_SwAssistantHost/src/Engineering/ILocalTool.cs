using System.Text.Json;
using System.Text.Json.Nodes;
namespace SwAssistant.Host.Engineering;

/// <summary>A tool the agent runs locally (advisory math — strength check,
/// countersink sizing … — as opposed to SolidWorks tools).</summary>
public interface ILocalTool
{
    string Name { get; }
    string Description { get; }
    /// <summary>JSON-Schema "input_schema" object (as in an Anthropic tool).</summary>
    JsonObject Schema { get; }
    /// <summary>
    /// Risk text is what RequestApprovalAsync receives when the agent asks approval.
    /// </summary>
    string Risk { get; }
    /// <summary>
    /// Args arrive as raw JSON; the tool must check them against Schema itself, since nothing shown
    /// validates them first.
    /// </summary>
    Task<ToolOutput> ExecuteAsync(JsonElement args, CancellationToken ct);
}

/// <summary>Tool side-channel: model usage incurred by the tool.</summary>
public interface IMeteredTool
{
    (string Model, Anthropic.Models.Messages.Usage Usage)? TakeUsage();
}
