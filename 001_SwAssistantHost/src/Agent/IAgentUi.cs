using System.Text.Json;
namespace SwAssistant.Host.Agent;

/// <summary>Channel from the agent loop to the chat page.</summary>
public interface IAgentUi
{
    /// <summary>
    /// Accepts any object, so each caller decides the event shape the chat page receives.
    /// </summary>
    void Emit(object evt);
    Task<bool> RequestApprovalAsync(string id, string tool, string risk,
        JsonElement input, CancellationToken ct);
}

public enum Scenario { NewPart, NewAssembly, NewDrawing, EditPart, EditAssembly, EditDrawing, Lookup }
