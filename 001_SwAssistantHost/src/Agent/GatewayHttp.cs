using System.Text.Json;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Plain HTTP access to the gateway, which does not ride the gateway handler, and readers for the
/// gateway's error envelope.
/// </summary>
public static class GatewayHttp
{
    /// <summary>
    /// This is one shared instance for every plain call. The 30-second timeout applies to each
    /// request.
    /// </summary>
    public static readonly HttpClient Plain = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// The machine-readable type out of a <c>{ "error": { "type": "..." } }</c> body, nothing else -
    /// the message half belongs to the user, this half decides behaviour. Null when the body isn't
    /// the gateway's envelope at all.
    public static string? ErrorType(string body)
    {
        try
        {
            // A parse failure, a missing property, or a non-string type all throw and end as null.
            // A JSON null type also returns null.
            var root = JsonDocument.Parse(body).RootElement;
            var error = root.GetProperty("error");
            var type = error.GetProperty("type");
            return type.GetString();
        }
        catch { return null; }
    }

    /// The human-readable message out of the same envelope, either nested as
    /// <c>{ "error": { "message": "..." } }</c> or flat as <c>{ "error": "..." }</c>.
    public static string ErrorMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // The nested shape is tried first. A JSON null message gives the fallback, and a
            // non-string message throws and also gives the fallback.
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? fallback;
            if (root.TryGetProperty("error", out var flat) && flat.ValueKind == JsonValueKind.String)
                return flat.GetString() ?? fallback;
            return fallback;
        }
        catch { return fallback; }
    }
}
