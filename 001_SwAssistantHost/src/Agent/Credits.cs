/*
 * Declares two exception types deriving from InvalidOperationException; only the credit one also
 * carries a Kind string.
 */
namespace SwAssistant.Host.Agent;

using System.Text.Json;

public sealed class CreditExhaustedException(string kind, string message) : InvalidOperationException(message)
{
    public string Kind { get; } = kind;
}

public sealed class RaveBusyException(string message) : InvalidOperationException(message);
