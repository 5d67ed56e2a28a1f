using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SwAssistant.Host.Agent;

namespace SwAssistant.Host;

/// <summary>A user-defined model entry. See <see cref="AppSettings.CustomModels"/>.</summary>
public sealed class CustomModel
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";

    /// <summary>$/1M tokens.</summary>
    public decimal InputPerMTok { get; set; }
    public decimal OutputPerMTok { get; set; }
}

/// <summary>
/// App settings persisted to %APPDATA%\SwAssistant\settings.json (or $SWASSISTANT_SETTINGS_DIR).
/// API keys are optional here; each can instead come from the provider's environment variable.
/// </summary>
public static class SettingsStore
{
    public const string Work = "work";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    // Re-read / re-save the whole settings file under this lock so two concurrent saves (e.g. the
    // API-key setter vs Save) don't lose each other's writes.
    private static readonly object Gate = new();

    /// <summary>The API providers SW Assistant can talk to — Anthropic, OpenAI, and Google Gemini.
    /// Each has its own API key.</summary>
    public static readonly string[] Providers = ["anthropic", "openai", "gemini"];

    public static string Dir
        => Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR")
           is { Length: > 0 } d
            ? d
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SwAssistant");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Read the raw settings file as an editable tree. Empty when there's no file or it
    /// can't be read — callers treat it as "start from the defaults".</summary>
    private static JsonObject ReadRaw()
    {
        try { return SettingsFile.Read(FilePath); }
        catch { return new JsonObject(); }
    }

    /// <summary>The saved settings — defaults if there are none, or if the file can't be
    /// deserialized. Reads under the shared lock so it can't land mid-write. Whatever is loaded is
    /// run through the one-time adoptions (task routing, build-first) and <see cref="WorkMode"/>.</summary>
    public static AppSettings Load()
    {
        lock (Gate)
        {
            try
            {
                var s = ReadRaw().Deserialize<AppSettings>(Options) ?? new AppSettings();
                // A saved 60 is read as the old default and raised to 200. A user who deliberately
                // chose 60 is raised as well.
                if (s.AutoCallLimit == 60) s.AutoCallLimit = 200; // limit raised; adopt the new default for saved files
                // One-time: adopt task routing for existing installs.
                // The flag then makes a later change of routing stick.
                if (!s.TaskRoutingAdopted)
                {
                    s.RoutingMode = "task";
                    s.TaskRoutingAdopted = true;
                    try
                    {
                        // Only these two fields are patched, so the rest of the file is left as it
                        // is. The in-memory copy already reflects the change, even if the write
                        // fails.
                        SettingsFile.Update(FilePath, o =>
                        {
                            o["routingMode"] = "task";
                            o["taskRoutingAdopted"] = true;
                        });
                    }
                    catch
                    {
                        // Not persisted — memory holds it; it re-adopts next launch.
                    }
                }
                // One-time: switch an install still on the old defaults to the build-first
                // defaults (quick approval, cursor-only off); the flag then makes the arrangement
                // sticky.
                if (!s.BuildFirstAdopted)
                {
                    s.PlanApproval = "quick";
                    s.CursorOnly = false;
                    s.BuildFirstAdopted = true;
                    try
                    {
                        SettingsFile.Update(FilePath, o =>
                        {
                            o["planApproval"] = "quick";
                            o["cursorOnly"] = false;
                            o["buildFirstAdopted"] = true;
                        });
                    }
                    catch
                    {
                        // Not persisted — memory holds it; it re-adopts next launch.
                    }
                }
                // This runs after the adoptions, so work autonomy keeps quick approval no matter
                // what was loaded.
                WorkMode(s);
                // This runs on every successful load, so the model list follows whatever is in the
                // file. The fallback to defaults below skips this call.
                Agent.Models.SetCustom(s.CustomModels);
                return s;
            }
            catch
            {
                // A file that can't be deserialized yields in-memory defaults and is not
                // overwritten. The custom models are not pushed in that case.
                return new AppSettings();
            }
        }
    }

    /// <summary>Work autonomy: quick approvals, scripts auto-approved, UI control allowed.</summary>
    private static void WorkMode(AppSettings s)
    {
        if (s.Autonomy != Work) return;
        s.PlanApproval = "quick";
        s.AutoApproveScripts = true;
        s.AllowUiControl = true;
    }

    /// <summary>
    /// Write settings without replacing the whole file: known settings are overlaid on the existing
    /// tree, and anything else already in settings.json — such as the saved API keys — survives.
    /// </summary>
    public static void Save(AppSettings s)
    {
        lock (Gate)
        {
            // The flag is forced on here so the one-time build-first switch in Load never
            // overrides choices the user has just saved.
            s.BuildFirstAdopted = true; // the file is already adopted
            WorkMode(s); // same normalization that Load applies — never persist a work-mode contradiction
            SettingsFile.Update(FilePath, raw =>
            {
                // Only properties AppSettings serializes are overwritten. DeepClone is needed
                // because a JsonNode can have only one parent, and the serialized tree still owns
                // these values.
                foreach (var kv in JsonSerializer.SerializeToNode(s, Options)!.AsObject())
                    raw[kv.Key] = kv.Value?.DeepClone();
            });
        }
    }

    /// <summary>
    /// The provider's key — the one saved in Settings (encrypted for the current Windows user)
    /// first, then the environment (<c>ANTHROPIC_API_KEY</c> / <c>OPENAI_API_KEY</c> /
    /// <c>GEMINI_API_KEY</c>; Gemini also accepts <c>GOOGLE_API_KEY</c>). Null when there is none.
    /// </summary>
    public static string? GetApiKey(string provider = "anthropic")
    {
        var property = KeyProperty(provider);
        lock (Gate) // callers may be on another thread while Settings is saving
        {
            // The key is read and decrypted under the lock, but the environment fallback runs
            // outside it because it doesn't touch the file. A stored value that isn't valid base64
            // or can't be unprotected (saved by another Windows user, for example) falls through
            // to the environment instead of throwing.
            var envelope = ReadRaw()[property]?.GetValue<string>();
            if (!string.IsNullOrEmpty(envelope))
            {
                try
                {
                    return Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(Convert.FromBase64String(envelope), null,
                            DataProtectionScope.CurrentUser));
                }
                catch { /* unreadable envelope — fall through to the environment */ }
            }
        }
        // The provider name is upper-cased into the variable name, so "openai" becomes
        // OPENAI_API_KEY. A whitespace-only variable counts as absent, which makes the result null
        // rather than blank.
        var env = Environment.GetEnvironmentVariable(provider.ToUpperInvariant() + "_API_KEY");
        if (provider == "gemini" && string.IsNullOrWhiteSpace(env))
            env = Environment.GetEnvironmentVariable("GOOGLE_API_KEY");
        return string.IsNullOrWhiteSpace(env) ? null : env;
    }

    /// <summary>Whether the provider's key is saved in the settings file (as opposed to coming from
    /// the environment).</summary>
    public static bool HasSavedKey(string provider)
    {
        lock (Gate)
            return !string.IsNullOrEmpty(ReadRaw()[KeyProperty(provider)]?.GetValue<string>());
    }

    /// <summary>
    /// Update one provider's key while preserving the rest of settings.json. A blank/whitespace key
    /// clears it. Stored encrypted-for-this-Windows-user under that provider's settings key, so the
    /// plaintext never touches disk.
    /// </summary>
    public static void SetApiKey(string key, string provider = "anthropic")
    {
        var property = KeyProperty(provider);
        lock (Gate)
            SettingsFile.Update(FilePath, raw => raw[property] = string.IsNullOrWhiteSpace(key)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser)));
    }

    /// <summary>
    /// An unknown provider throws before any lock or file access, so a bad name can't read or write
    /// the wrong property.
    /// </summary>
    private static string KeyProperty(string provider) => provider switch
    {
        "anthropic" => "apiKeyProtected",
        "openai" => "openaiApiKeyProtected",
        "gemini" => "geminiApiKeyProtected",
        _ => throw new ArgumentException("Unknown API provider.", nameof(provider)),
    };

    /// <summary>Which providers have a key on this device (saved or in the environment); never a
    /// key's own value.</summary>
    public static Dictionary<string, bool> ProviderKeys()
        => Providers.ToDictionary(p => p, p => GetApiKey(p) is not null);

    /// <summary>The model IDs the settings would route main-loop work to, in settings order.</summary>
    public static IEnumerable<string> MainModels(AppSettings s)
    {
        yield return s.ExecutorModel;
        // With "single" orchestration, only the executor model is used.
        if (s.Orchestration != "single")
        {
            yield return s.LeadModel;
            if (s.LeadInspection == "scout") yield return s.ScoutModel;
            if (s.Orchestration == "plan_review")
                yield return string.IsNullOrWhiteSpace(s.ReviewerModel) ? s.LeadModel : s.ReviewerModel;
        }
    }
}
