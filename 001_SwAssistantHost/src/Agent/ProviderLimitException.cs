namespace SwAssistant.Host.Agent;

/// <summary>
/// A depleted provider — no credits, no quota, a rate limit, the service overloaded, or the
/// connection failing — reported in those terms rather than as "request failed". Rate/overload
/// get a short hold so a burst waits instead of giving up; quota/billing a long hold so we
/// stop retrying a provider that can't answer.
/// </summary>
public sealed class ProviderLimitException : InvalidOperationException
{
    /// <summary>The connection-failure kind (vs one of the provider's limits).</summary>
    public const string ConnectionFailure = "connection failure";

    public ProviderLimitException(string provider, string kind, string message) : base(message)
    {
        Provider = provider;
        Kind = kind;
    }

    public string Provider { get; }
    public string Kind { get; }

    /// <summary>
    /// Any kind other than a connection failure, rate limit or overload, including quota and
    /// billing, gets the 240-minute hold.
    /// </summary>
    public static int HoldMinutes(string kind) => kind switch
    {
        ConnectionFailure => 3,
        "rate limit" or "overloaded" => 10,
        _ => 240,
    };

    /// <summary>How a provider's limit reads in a sentence — a connection failure isn't a
    /// limit the provider hit.</summary>
    public static string Said(string provider, string kind) => kind switch
    {
        ConnectionFailure => "the connection to " + provider + " failed",
        _ => provider + " hit its " + kind,
    };

    /// <summary>A failed connection to the provider's API — DNS, refused, TLS — reported as
    /// that rather than as the limit or error it resembles.</summary>
    public static ProviderLimitException Connection(string provider, Exception ex)
    {
        // The innermost exception usually names the actual DNS, refusal or TLS cause; outer
        // wrappers tend to be generic.
        var root = ex;
        while (root.InnerException != null) root = root.InnerException;
        // The detail is capped at 140 characters so the message stays one readable sentence.
        string detail = root.Message.Length > 140 ? root.Message[..140] : root.Message;
        return new ProviderLimitException(provider, ConnectionFailure,
            $"The connection to the {provider} API failed ({detail.TrimEnd('.')}). " +
            "Check this PC's internet connection or proxy.");
    }

    public static string? KindOf(int status, string body)
    {
        // Matching is case-insensitive and a null body is treated as empty.
        string b = (body ?? "").ToLowerInvariant();
        // Body text is checked before status codes, so a 429 whose body mentions quota is reported
        // as quota with the long hold, not as a rate limit.
        if (b.Contains("insufficient_quota") || b.Contains("quota") || b.Contains("resource_exhausted")
            || b.Contains("spend") || b.Contains("hard limit"))
            return "quota";
        if (status == 402 || b.Contains("billing") || b.Contains("credit balance") || b.Contains("payment"))
            return "billing";
        if (status == 429 || b.Contains("rate_limit") || b.Contains("rate limit")) return "rate limit";
        if (status == 529 || status == 503 || b.Contains("overloaded")) return "overloaded";
        // Null means the failure is not a recognised limit.
        return null;
    }
}
