using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SwAssistant.Host.Licensing;

/// <summary>
/// The licence of this installation: a signed token ("payload.signature", base64url, ECDSA P-256 /
/// SHA-256, raw r||s) kept in settings.json, the same token the add-in checks. Only the licence
/// server issues tokens; this side verifies them with the public key in <see cref="LicenseConstants"/>.
/// </summary>
public static class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The configured licence server (<c>licenseServer</c> in settings.json), else the default.</summary>
    public static string Server =>
        Raw()["licenseServer"]?.GetValue<string>() is { Length: > 0 } s ? s.Trim() : LicenseConstants.DefaultServer;

    public static string ValidateUrl => Server.TrimEnd('/') + "/validate";

    private static JsonObject Raw()
    {
        try { return SettingsFile.Read(SettingsStore.FilePath); } catch { return new JsonObject(); }
    }

    /// <summary>A stored secret: the DPAPI copy first, then a plain one (where DPAPI is not available).</summary>
    private static string? Stored(JsonObject o, string name)
    {
        try
        {
            if (o[name + "Protected"]?.GetValue<string>() is { Length: > 0 } p)
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
        return o[name]?.GetValue<string>() is { Length: > 0 } plain ? plain : null;
    }

    private static void Store(JsonObject o, string name, string? value)
    {
        o.Remove(name); o.Remove(name + "Protected");
        if (string.IsNullOrEmpty(value)) return;
        try { o[name + "Protected"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
        catch (PlatformNotSupportedException) { o[name] = value; }
    }

    /// <summary>The stored licence token, or null.</summary>
    public static string? Token() => Stored(Raw(), "licenseToken");

    /// <summary>The token's claims when its signature verifies, else null.</summary>
    public static JsonElement? Verify(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            var payload = B64(parts[0]);
            if (!SignedEnvelope.Valid(payload, B64(parts[1]))) return null;
            return JsonDocument.Parse(payload).RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>The licence as it stands now, offline.</summary>
    public static LicenseState Check() => StateOf(Token(), Raw());

    private static LicenseState StateOf(string? token, JsonObject o)
    {
        if (string.IsNullOrEmpty(token))
            return new(false, "No active license. Activate with your e-mail and license key.");
        if (Verify(token) is not { } c) return new(false, "License signature is invalid.");
        if (Str(c, "product") != "swassistant") return new(false, "License is for another product.");
        if (Str(c, "machine") != MachineId()) return new(false, "License was activated on another computer. Activate again.");
        var exp = c.TryGetProperty("exp", out var e) && e.TryGetInt64(out var s) ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : DateTime.MinValue;
        if (exp <= DateTime.UtcNow) return new(false, "License expired or needs an online refresh. Open the panel while online.");
        var key = Stored(o, "licenseKey");
        return new(true, "Active", Str(c, "email") ?? o["licenseEmail"]?.GetValue<string>(), Str(c, "company"), Str(c, "group"),
            c.TryGetProperty("paid_until", out var pu) && pu.TryGetInt64(out var ps) ? DateTimeOffset.FromUnixTimeSeconds(ps).LocalDateTime : null,
            exp.ToLocalTime(), Str(c, "edition"), c.TryGetProperty("trial", out var t) && t.ValueKind == JsonValueKind.True,
            key ?? Str(c, "license"), key is not null);
    }

    /// <summary>Activate this computer with the e-mail and key; the server's token is kept only if it verifies here.</summary>
    public static async Task<LicenseState> ActivateAsync(string email, string key)
    {
        var r = await PostAsync(new { mode = "activate", email = email.Trim(), license = key.Trim(), machine_id = MachineId() });
        if (r is not { Ok: true, Token: { Length: > 0 } token }) return new(false, r?.Error ?? "The license server did not activate this key.");
        var state = StateOf(token, Raw());
        if (state.Valid)
            SettingsFile.Update(SettingsStore.FilePath, o => { Store(o, "licenseToken", token); Store(o, "licenseKey", key.Trim()); o["licenseEmail"] = email.Trim(); });
        return state;
    }

    /// <summary>Ask the server for a fresh token. Offline, the stored token stands until it expires;
    /// a token the server refuses is dropped.</summary>
    public static async Task<LicenseState> RefreshAsync()
    {
        var token = Token();
        if (string.IsNullOrEmpty(token)) return Check();
        var o = Raw();
        ValidateResponse? r;
        try { r = await PostAsync(new { mode = "refresh", email = o["licenseEmail"]?.GetValue<string>(), license = Stored(o, "licenseKey"), token, machine_id = MachineId() }); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return Check(); }
        if (r is { Ok: true, Token: { Length: > 0 } fresh })
        {
            if (StateOf(fresh, Raw()).Valid) SettingsFile.Update(SettingsStore.FilePath, o => Store(o, "licenseToken", fresh));
        }
        else if (r is { Ok: false }) SettingsFile.Update(SettingsStore.FilePath, o => Store(o, "licenseToken", null));
        return Check();
    }

    /// <summary>Release this computer's activation and forget the token and key.</summary>
    public static async Task DeactivateAsync()
    {
        var token = Token();
        if (!string.IsNullOrEmpty(token))
            try { await PostAsync(new { mode = "deactivate", token, machine_id = MachineId() }); } catch { }
        SettingsFile.Update(SettingsStore.FilePath, o => { Store(o, "licenseToken", null); Store(o, "licenseKey", null); });
    }

    private static async Task<ValidateResponse?> PostAsync(object form)
    {
        using var resp = await Http.PostAsJsonAsync(ValidateUrl, form);
        var body = await resp.Content.ReadAsStringAsync();
        try { return JsonSerializer.Deserialize<ValidateResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { return new ValidateResponse { Ok = false, Error = $"The license server returned an unexpected response (HTTP {(int)resp.StatusCode})." }; }
    }

    /// <summary>Hardware-derived id that binds the token to one machine and user; the add-in's formula.</summary>
    public static string MachineId()
    {
        string? guid = null, sid = null;
        if (OperatingSystem.IsWindows())
        {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;
            sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        }
        var h = SHA256.HashData(Encoding.UTF8.GetBytes((guid ?? Environment.MachineName) + "|" + (sid ?? Environment.UserName)));
        return Convert.ToHexString(h).ToLowerInvariant()[..32];
    }

    private static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>A payload signed by the licence server, checked with the public key in <see cref="LicenseConstants"/>.</summary>
public static class SignedEnvelope
{
    public static bool Valid(byte[] data, byte[] signature)
    {
        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Convert.FromBase64String(LicenseConstants.PublicKeyX), Y = Convert.FromBase64String(LicenseConstants.PublicKeyY) },
        });
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    /// <summary>True, with the payload read as <typeparamref name="T"/>, only when the signature over the payload's UTF-8 bytes verifies.</summary>
    public static bool Verify<T>(string payload, string signature, out T value)
    {
        value = default!;
        try
        {
            if (!Valid(Encoding.UTF8.GetBytes(payload), LicenseClient.B64(signature))) return false;
            value = JsonSerializer.Deserialize<T>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            return value is not null;
        }
        catch { return false; }
    }
}

/// <summary>A knowledge-pack key issued by the licence server.</summary>
public sealed class PackKeyIssue
{
    [JsonPropertyName("pack")] public string PackId { get; set; } = "";
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("exp")] public long Exp { get; set; }
    [JsonIgnore] public DateTimeOffset Expires => DateTimeOffset.FromUnixTimeSeconds(Exp);
}

/// <summary>The licence server's answer.</summary>
public sealed class ValidateResponse
{
    public bool? Ok { get; set; }
    public string? Error { get; set; }
    public string? Token { get; set; }
    public string? Payload { get; set; }
    public string? Signature { get; set; }
}

public static class AtomicWrite
{
    /// <summary>Write beside the file, then move over it, so a reader never sees half a file.</summary>
    public static void Write(string path, byte[] bytes)
    {
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
