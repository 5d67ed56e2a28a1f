using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

/// <summary>The external view: no model names, no provider names, no token figures.</summary>
public static class Presentation
{
    static (DateTime at, bool on)? _cache;

    /// <summary>On while the signed-in account's entitlement grants the blackbox view.</summary>
    public static bool BlackBox
    {
        get
        {
            // Answered from a five-second cache; a sign-in or a settings save calls Invalidate.
            if (_cache is { } c && DateTime.UtcNow - c.at < TimeSpan.FromSeconds(5)) return c.on;
            bool on;
            // A failing entitlement lookup counts as off, so the full view is shown rather than
            // blocking events.
            try { on = SwAssistant.Host.Licensing.Entitlement.Current.BlackBox(SettingsStore.Load()); }
            catch { on = false; }
            _cache = (DateTime.UtcNow, on);
            return on;
        }
    }

    /// <summary>Call after a sign-in, logout or settings save.</summary>
    public static void Invalidate() => _cache = null;

    public static string LogModel(string model) => BlackBox ? "rave" : model;

    static string[]? _names;
    /// <summary>
    /// Built once and never rebuilt. Longest names come first so a longer name is replaced before a
    /// shorter one inside it; names of one or two characters are dropped to avoid replacing
    /// ordinary text.
    /// </summary>
    static string[] Names() => _names ??= Models.Known
        .SelectMany(m => new[] { m.Label, m.Id, m.ApiId })
        .Concat(new[] { "Anthropic", "OpenAI", "Gemini", "Google", "Claude", "GPT-6", "GPT", "anthropic", "openai", "gemini" })
        .Where(s => s.Length > 2).Distinct().OrderByDescending(s => s.Length).ToArray();

    /// <summary>Scrubs an outgoing event in blackbox mode, per event type:
    ///   meter       -> the conversation and request totals become billed figures
    ///   cost        -> only the currency, the billed roles and their summed `billed` remain
    ///   settings    -> models, provider keys and hasApiKey dropped
    ///   routing     -> every stage named 'SydaVik'
    ///   discovered_models -> replaced by an error
    /// Afterwards every known model or provider name is renamed.</summary>
    public static string Scrub(string json)
    {
        if (!BlackBox) return json;
        JsonNode? node;
        // Text that is not JSON skips the per-type handling but still goes through the name
        // replacement below.
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { node = null; }                 // not JSON: only names replaced

        if (node is JsonObject o)
        {
            switch ((string?)o["type"])
            {
                case "meter":
                    o["conversation"] = Billed(o["conversation"]);
                    if (o["request"] is { } r) o["request"] = Billed(r);
                    break;
                case "cost":
                    {
                        // Roles and currency are copied before Clear, which drops everything else,
                        // including any per-role token or model figures outside billedRoles.
                        var roles = o["billedRoles"]?.DeepClone() ?? new JsonArray();
                        var cur   = o["currency"]?.DeepClone();
                        o.Clear();
                        o["type"] = "cost"; o["currency"] = cur;
                        // billed: summed over the roles
                        o["billed"] = 0m;
                        // The running total is read back from the node on each pass; a role
                        // without "billed" adds 0.
                        foreach (var role in roles.AsArray()) o["billed"] = (decimal)o["billed"] + (decimal)(role?["billed"] ?? 0m);
                        o["roles"]  = roles;
                    }
                    break;
                case "settings":
                    // model ids and provider keys carry real names: dropped; tier is kept.
                    o.Remove("models"); o.Remove("providerKeys"); o.Remove("hasApiKey");
                    break;
                case "routing":
                    foreach (var stage in new[] { "planner", "executor", "reviewer" })
                        o[stage] = "SydaVik";                 // a stage, never a model name
                    break;
                case "discovered_models":
                    // The model list is never passed on; the client receives an error event in its
                    // place.
                    return "{\"type\":\"error\",\"message\":\"Model management is handled by SydaVik on this plan.\"}";
            }
            json = o.ToJsonString();
        }
        // Plain ordinal replacement over the whole JSON text, so a model name inside any value or
        // key becomes "SydaVik"; only the casings listed in Names are caught.
        foreach (var name in Names())
            json = json.Replace(name, "SydaVik", StringComparison.Ordinal);
        return json;
    }

    /// <summary>The billed totals in place of the real token and cost figures.</summary>
    static JsonObject Billed(JsonNode? totals) => new()
    {
        // deep copies: assigning a node that already has a parent throws.
        ["cost"]    = totals?["billed"]?.DeepClone()   ?? 0,
        ["billed"]  = totals?["billed"]?.DeepClone()   ?? 0,
        ["currency"] = totals?["currency"]?.DeepClone(),
        ["calls"]   = totals?["calls"]?.DeepClone()    ?? 0,
        ["roles"]   = totals?["billedRoles"]?.DeepClone() ?? new JsonArray()
    };
}
