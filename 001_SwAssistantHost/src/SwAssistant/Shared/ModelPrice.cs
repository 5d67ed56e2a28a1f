using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwAssistant.Shared;

/// <summary>
/// Per-model pricing in dollars per million tokens.
/// </summary>
public sealed record ModelPrice(
    string Provider,
    string ApiId,
    decimal InputPerMTok,
    decimal OutputPerMTok);
