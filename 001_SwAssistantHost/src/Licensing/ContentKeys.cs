using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Licensing;

/// <summary>
/// Per-pack knowledge-pack decryption keys.
///
/// A protected knowledge pack's payload is unreadable without its pack key. The license server
/// issues that key for an entitled customer and it is cached under DPAPI for the current user.
/// Without a cached key the pack stays sealed.
/// </summary>
public static class ContentKeys
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string LastProblem { get; private set; } = "";

    private static string Dir => Path.Combine(SettingsStore.Dir, "content-keys");

    /// <summary>
    /// Any character other than a letter, digit, '-', '.' or '_' is replaced with '_'. So "a/b" and
    /// "a_b" map to the same cache file.
    /// </summary>
    private static string Safe(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());

    private static string CacheFile(string packId) => Path.Combine(Dir, Safe(packId) + ".bin");

    /// <summary>
    /// DPAPI entropy ties each blob to the pack id and this machine id. A file copied to another
    /// pack name or machine fails Unprotect.
    /// </summary>
    private static byte[] Entropy(string packId) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("rave-content|" + packId + "|" + LicenseClient.MachineId()));

    /// <summary>The pack key from a prior <c>Fetch</c>, or <c>null</c> if none is cached.</summary>
    public static byte[]? Cached(string packId)
    {
        // No key without a valid license — even a freshly fetched one must not outlive its owner.
        if (!LicenseClient.Check().Valid) { LastProblem = "No valid license on this computer."; return null; }

        try
        {
            var file = CacheFile(packId);
            if (!File.Exists(file)) { LastProblem = "The knowledge key has not been fetched from the license server yet."; return null; }

            var plain = System.Text.Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(packId), DataProtectionScope.CurrentUser));
            var root = System.Text.Json.JsonDocument.Parse(plain).RootElement;

            // "exp" is Unix seconds. A past value rejects the key and leaves the file in place,
            // and a later FetchAsync overwrites it.
            if (System.DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()) < System.DateTimeOffset.UtcNow)
            { LastProblem = "The cached knowledge key expired; SydaVik fetches a new one when online."; return null; }

            return Convert.FromBase64String(root.GetProperty("key").GetString()!);
        }
        catch (Exception e) { LastProblem = "Cached knowledge key unreadable: " + e.Message; return null; }
    }

    /// <summary>Fetches the pack key from the license server and caches it under DPAPI for this user.
    /// Returns null on any failure, with <see cref="LastProblem"/> explaining why.</summary>
    public static async Task<byte[]?> FetchAsync(string packId, CancellationToken ct = default)
    {
        LastProblem = "";
        var lic = LicenseClient.Check();
        if (!lic.Valid) { LastProblem = "No valid license on this computer."; return null; }

        // Activated licenses send their code as invite_code, and others send it as license.
        object form = lic.Activated
            ? new { mode = "pack-key", email = lic.Email, invite_code = lic.Code, pack = packId, machine_id = LicenseClient.MachineId() }
            : new { mode = "pack-key", email = lic.Email, license = lic.Code, pack = packId, machine_id = LicenseClient.MachineId() };

        // Network errors and the 20 s timeout are not caught here. They propagate to the caller
        // instead of returning null.
        using var resp = await Http.PostAsJsonAsync(LicenseClient.ValidateUrl, form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        ValidateResponse? r;
        try
        {
            r = System.Text.Json.JsonSerializer.Deserialize<ValidateResponse>(body,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { r = null; /* not valid JSON at all */ }

        // An explicit server error is preferred over the generic checks below it.
        if (r is { Ok: false, Error: { } directError } && !string.IsNullOrEmpty(directError))
        { LastProblem = directError; return null; }

        if (r is null || string.IsNullOrEmpty(r.Payload) || string.IsNullOrEmpty(r.Signature))
        {
            LastProblem = string.IsNullOrWhiteSpace(body)
                ? $"The licence server returned an unexpected response (HTTP {(int)resp.StatusCode}). Try again in a moment."
                : body.Length > 160 ? body[..160] + "…" : body;
            return null;
        }
        if (r.Ok is false) { LastProblem = r.Error ?? "The licence server did not issue a knowledge key."; return null; }
        // Only a payload whose signature verifies is trusted and cached. Cached() later reads
        // "exp" and "key" from that same payload.
        if (!SignedEnvelope.Verify<PackKeyIssue>(r.Payload, r.Signature, out var issue))
        { LastProblem = "The licence server returned a key this host couldn't verify."; return null; }

        // The issued key must match the requested pack, so one pack's key cannot be cached under
        // another pack's name.
        if (issue.PackId != packId) { LastProblem = "The licence server issued a key for a different knowledge pack."; return null; }
        if (issue.Expires < DateTimeOffset.UtcNow) { LastProblem = "The licence server issued an already-expired knowledge key."; return null; }

        Directory.CreateDirectory(Dir);
        // The signed payload is cached rather than just the key, so the expiry travels with it.
        AtomicWrite.Write(CacheFile(packId), ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(r.Payload),
                Entropy(packId), DataProtectionScope.CurrentUser));
        return Convert.FromBase64String(issue.Key);
    }

    /// <summary>Drops the cached key (used when a user's subscription lapses).</summary>
    public static void Forget(string packId)
    {
        try { File.Delete(CacheFile(packId)); } catch { }
    }
}
