namespace SwAssistant.Host.Agent;

/// <summary>What drives an agent session; no member of it is called through this interface.</summary>
public interface IAgentController;
