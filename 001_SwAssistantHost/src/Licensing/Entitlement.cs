using System.Text.Json;

namespace SwAssistant.Host.Licensing;

/// <summary>
/// What the authenticated installation is allowed to use.
///
/// No valid token means BYOK and every license control is absent (US-UNIT-008).
/// </summary>
public sealed record Entitlement(
    string BillingMode,
    string? GatewayUrl,
    bool BlackBoxForced,
    bool BlackBoxLocked,
    string Currency)
{
    /// <summary>No valid token. US-UNIT-008: no license controls, unchanged behavior.</summary>
    public static readonly Entitlement Byok = new("byok", null, false, false, "USD");

    /// <summary>
    /// Metered needs both a metered or hybrid mode and a non-blank gateway URL; a token naming
    /// metered without a gateway gets no metering.
    /// </summary>
    public bool Metered
        => (BillingMode is "metered" or "hybrid") && !string.IsNullOrWhiteSpace(GatewayUrl);

    /// <summary>
    /// Forced always wins. Locked means the workstation switch can only
    /// turn it on (US-UNIT-006).
    /// </summary>
    public bool BlackBox(AppSettings s) => BlackBoxForced || (!BlackBoxLocked && s.BlackBox);

    public static Entitlement Current
    {
        get
        {
            // The override wins over any token, so tests get a fixed entitlement whatever the
            // license state.
            if (_override is not null) return _override;
            var token = LicenseClient.Token();
            if (string.IsNullOrEmpty(token)) return Byok;

            // Re-verify only when the token changed.
            if (_cache is { } c && c.Token == token) return c.E;
            // A token that fails verification is cached as Byok too, so it is not re-verified on
            // every read.
            var e = FromToken(token);
            _cache = (token, e);
            return e;
        }
    }

    public static Entitlement FromToken(string token)
    {
        if (LicenseClient.Verify(token) is not { } p) return Byok;
        return new Entitlement(
            BillingMode: Str(p, "bm") ?? "byok",
            GatewayUrl: Str(p, "gw"),
            BlackBoxForced: Bool(p, "bb"),
            BlackBoxLocked: Bool(p, "bbl"),
            Currency: Str(p, "cur") ?? "USD");
    }

    static string? Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Only a JSON true counts; the string "true" or 1 reads as false.
    /// </summary>
    static bool Bool(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    static (string Token, Entitlement E)? _cache;

    /// <summary>Test seam. Null restores token-driven resolution.</summary>
    public static void Override(Entitlement? e) => _override = e;
    static Entitlement? _override;
}
