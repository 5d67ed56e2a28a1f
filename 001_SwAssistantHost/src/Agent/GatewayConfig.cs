using System.Net.Http.Headers;
using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>What SydaVik permits this account to run (backend GET /rave/v1/config).
/// SydaVik settings are the ceiling: a value it names replaces the local one.</summary>
public sealed record GatewayConfig(
    bool BlackBox,
    bool BlackBoxLocked,
    HashSet<string> Providers,
    HashSet<string> Models,
    Dictionary<string, string> Settings,
    // The account's balance, in `Currency`
    string Currency, decimal Available, bool LowBalance,
    // The account's own monthly spend and cap
    decimal UserMonthSpent, decimal? UserMonthlyCap)
{
    // process-wide cache; the DateTime is when the config was read (UtcNow)
    private static (DateTime At, GatewayConfig Cfg)? _cache;

    // The most recently read config, without another lookup.
    public static GatewayConfig? Last => _cache?.Cfg;

    /// <summary>
    /// Missing credit, allowed_providers, allowed_models or settings throws, and so does a
    /// non-boolean black_box. A duplicate settings key throws; duplicate names in the allowed lists
    /// collapse. A null settings value becomes "", and a cap that is absent or not a number means
    /// no cap.
    /// </summary>
    public static GatewayConfig Parse(JsonElement r)
    {
        var credit = r.GetProperty("credit");
        return new GatewayConfig(
            r.TryGetProperty("black_box", out var bb) && bb.GetBoolean(),
            r.TryGetProperty("black_box_locked", out var lk) && lk.GetBoolean(),
            r.GetProperty("allowed_providers").EnumerateArray().Select(x => x.GetString()!).ToHashSet(),
            r.GetProperty("allowed_models").EnumerateArray().Select(x => x.GetString()!).ToHashSet(),
            r.GetProperty("settings").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? ""),
            credit.GetProperty("currency").GetString() ?? "USD",
            Dec(credit, "available"),
            credit.TryGetProperty("low_balance", out var lb) && lb.ValueKind == JsonValueKind.True,
            Dec(credit, "user_month_spent"),
            credit.TryGetProperty("user_monthly_cap", out var cp) && cp.ValueKind == JsonValueKind.Number ? cp.GetDecimal() : null);

        // A field that is absent or not a number, such as null or "12.5", reads as 0.
        static decimal Dec(JsonElement o, string p) =>
            o.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
    }

    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<GatewayConfig> GetAsync(
        Licensing.Entitlement e, HttpClient? http = null, CancellationToken ct = default)
    {
        if (_cache is { } hit && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(1))
            return hit.Cfg;
        // singleflight: without the lock a burst of callers would each fire a redundant GET /rave/v1/config
        await Gate.WaitAsync(ct);
        try
        {
        // Check again under the lock, because a caller that held it may have just filled the
        // cache.
        if (_cache is { } hit2 && DateTime.UtcNow - hit2.At < TimeSpan.FromMinutes(1))
            return hit2.Cfg;

        // Trimming means a GatewayUrl ending in "/" still gives a single slash before rave.
        using var req = new HttpRequestMessage(HttpMethod.Get, e.GatewayUrl.TrimEnd('/') + "/rave/v1/config");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Licensing.LicenseClient.Token());
        using var res = await (http ?? GatewayHttp.Plain).SendAsync(req, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // The cache is dropped and the caller must retry. The finally still releases Gate.
            await Licensing.LicenseClient.RefreshAsync();   // the cached token was the problem - recover here too
            _cache = null;
            throw new InvalidOperationException("The license needed a refresh - send the request again.");
        }
        // The body is read first so that an error message can be taken from it.
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(GatewayHttp.ErrorMessage(body, $"SydaVik's AI service answered HTTP {(int)res.StatusCode}."));

        var cfg = Parse(JsonDocument.Parse(body).RootElement);
        // The minute counts from when the response arrived, not from when the request was sent. A
        // parse failure leaves the old cache in place.
        _cache = (DateTime.UtcNow, cfg);
        return cfg;
        }
        finally { Gate.Release(); }
    }

    /// <summary>Updates the cached config's balance fields from a newer response, keeping
    /// the time it was read.</summary>
    public static void UpdateAvailable(decimal available, bool low)
    {
        // With no cached config this does nothing. Keeping At means a balance update never extends
        // freshness.
        if (_cache is { } hit) _cache = (hit.At, hit.Cfg with { Available = available, LowBalance = low });
    }

    /// <summary>Drops the cached config so the next call re-reads it. With a <paramref name="cfg"/>
    /// it seeds the cache with that config instead.</summary>
    public static void Reset(GatewayConfig? cfg = null) =>
        _cache = cfg == null ? null : (DateTime.UtcNow, cfg);

    /// <summary>
    /// Applies the SydaVik settings over the local ones: when SydaVik names a value, it overrides
    /// the local field. Works on a copy, never touches the local settings passed in.
    /// </summary>
    public AppSettings Overlay(AppSettings s)
    {
        // The JSON round trip copies only what System.Text.Json serializes. Anything else comes
        // back with its default.
        var c = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(s))!;

        // a missing or blank value keeps the local model
        c.LeadModel = Setting("leadModel") is { Length: > 0 } lm ? lm : c.LeadModel;
        c.ReviewerModel = Setting("reviewerModel") is { Length: > 0 } rm ? rm : c.ReviewerModel;
        c.ExecutorModel = Setting("executorModel") is { Length: > 0 } em ? em : c.ExecutorModel;
        c.SideModel = Setting("sideModel") is { Length: > 0 } sm ? sm : c.SideModel;
        c.ScoutModel = Setting("scoutModel") is { Length: > 0 } co ? co : c.ScoutModel;

        // convention-synthesis models - only a missing value keeps the local one
        c.ConventionsReaderModel = Setting("conventionsReaderModel") ?? c.ConventionsReaderModel;
        c.ConventionsSynthesisModel = Setting("conventionsSynthesisModel") ?? c.ConventionsSynthesisModel;

        // auto tiers: a missing value leaves the tier empty
        c.AutoRoutineModel = Setting("autoRoutineModel") ?? "";
        c.AutoStandardModel = Setting("autoStandardModel") ?? "";
        c.AutoAdvancedModel = Setting("autoAdvancedModel") ?? "";

        return c;
    }

    /// <summary>
    /// Null means the key is absent. A present value may be "".
    /// </summary>
    private string? Setting(string k) =>
        Settings.TryGetValue(k, out var v) ? v : null;
}
