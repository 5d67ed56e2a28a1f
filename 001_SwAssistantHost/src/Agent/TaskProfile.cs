namespace SwAssistant.Host.Agent;

/// <summary>
/// The standard crew for one kind of work: which model plays which part.
/// </summary>
public sealed record TaskProfile(
    string Name,
    string[] Lead,
    string[] Executor,
    string[] Reviewer,
    string[] Scout,
    string[] Advanced);
