using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SwAssistant.Host.Bridge;
/// <summary>One MCP tool/resource-template with its input schema, for the model-facing catalog.</summary>
public sealed record ToolDef(string Name, string Description, JsonElement InputSchema, string Risk);
