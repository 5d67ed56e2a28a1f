using System.Net.WebSockets;
using System.Text.Json;
using Anthropic.Models.Messages;

namespace SwAssistant.Host.Agent;

public sealed class LiveAnswer
{
    /// <summary>
    /// Optional callback receiving thinking text; left unset, nothing is notified.
    /// </summary>
    public Action<string>? Thinking;

    public Action<int>? Writing;
}

/// <summary>
/// The model did the work but the response could not be returned. The spend belongs in the
/// usage totals — this is what carries it out of the ask.
/// </summary>
public sealed class BilledResponseException : InvalidOperationException
{
    /// <summary>
    /// The usage is carried so the spend still reaches the totals even though the answer was lost.
    /// </summary>
    public BilledResponseException(string message, string model, Usage usage) : base(message)
    {
        Model = model;
        Usage = usage;
    }

    public string Model { get; }
    public Usage Usage { get; }
}
