/*
 * Resolves per-million-token list prices for a set of model ids from two public JSON price lists,
 * fetched over the caller's HttpClient. LookupAsync downloads the primary list once and prices
 * every id it can through FromLiteLlm. It then downloads the fallback list only for ids still
 * unpriced and tries FromOpenRouter on those. A failed download or parse is added to the caller's
 * errors list and the lookup carries on, so the result may be partial or empty.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Looks up the providers' current LIST prices from public machine-readable price lists.
/// LiteLLM's model_prices_and_context_window.json is the primary source (per-token rates,
/// converted to per million tokens); OpenRouter's public /models for anything it doesn't list.
/// </summary>
public static class PriceLookup
{
    public const string LiteLlmUrl =
        "https://raw.githubusercontent.com/BerriAI/litellm/main/model_prices_and_context_window.json";
    public const string OpenRouterUrl = "https://openrouter.ai/api/v1/models";

    public sealed record Price(decimal InputPerMTok, decimal OutputPerMTok, string Source);

    /// <summary>Current list price for each model id; ids neither source lists are left out.</summary>
    public static async Task<Dictionary<string, Price>> LookupAsync(
        HttpClient http, IReadOnlyCollection<string> ids, List<string> errors, CancellationToken ct)
    {
        var result = new Dictionary<string, Price>();
        // An empty id collection returns an empty dictionary without any network call.
        if (ids.Count == 0) return result;
        try
        {
            string json = await http.GetStringAsync(LiteLlmUrl, ct);
            var doc = JsonNode.Parse(json);
            foreach (string id in ids)
            {
                var p = FromLiteLlm(doc, id);
                if (p != null) result[id] = p;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is kept out of this filter so it propagates. Any other failure leaves
            // the ids unpriced for now and moves on to the fallback list.
            errors.Add("price list (LiteLLM): " + ex.Message);
        }

        var missing = ids.Where(id => !result.ContainsKey(id)).ToList();
        // When the primary list priced every id, the second download is skipped entirely.
        if (missing.Count == 0) return result;
        try
        {
            string json = await http.GetStringAsync(OpenRouterUrl, ct);
            var doc = JsonNode.Parse(json);
            foreach (string id in missing)
            {
                var p = FromOpenRouter(doc, id);
                if (p != null) result[id] = p;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add("price list (OpenRouter): " + ex.Message);
        }
        return result;
    }

    internal static Price? FromLiteLlm(JsonNode doc, string id)
    {
        string provider = Models.ProviderOf(id);
        string api = Models.ApiId(id);
        // Keys are "<litellm_provider>/<model>" for the routed provider and the bare model
        // name for first-party entries — try the canonical keys first, then by field.
        string[] keys = provider == "gemini"
            ? new[] { "gemini/" + api, api }
            : new[] { api, provider + "/" + api };
        // A key only counts if its litellm_provider field matches; for gemini ids, providers
        // starting with gemini or vertex both qualify. Entries with no mode are accepted, as are
        // chat and responses.
        foreach (string key in keys)
        {
            var entry = doc[key];
            if (entry == null) continue;
            string lp = entry["litellm_provider"]?.GetValue<string>() ?? "";
            bool ok = provider == "gemini"
                ? (lp.StartsWith("gemini") || lp.StartsWith("vertex"))
                : lp == provider;
            if (!ok) continue;
            string? mode = entry["mode"]?.GetValue<string>();
            if (mode != null && mode != "chat" && mode != "responses") continue;
            // Rates are per token, so 0.000003 becomes 3 after multiplying by one million. A
            // missing or unreadable rate reads as 0, and both rates must be positive or the next
            // key is tried.
            decimal inP = Num(entry["input_cost_per_token"]);
            decimal outP = Num(entry["output_cost_per_token"]);
            if (inP > 0 && outP > 0)
                return new Price(Round(inP * 1_000_000m), Round(outP * 1_000_000m), "LiteLLM price list");
        }
        return null;
    }

    internal static Price? FromOpenRouter(JsonNode doc, string id)
    {
        string provider = Models.ProviderOf(id);
        string api = Models.ApiId(id);
        // For anthropic ids, a trailing eight-digit suffix is dropped and a final -N-M becomes
        // -N.M. For example, "m-3-5-12345678" is tried as "anthropic/m-3.5", then as the unchanged
        // id. Any provider other than anthropic or openai gets the google/ prefix.
        string[] candidates = provider switch
        {
            "anthropic" => new[] { "anthropic/" + Regex.Replace(Regex.Replace(api, "-\\d{8}$", ""),
                                   "-(\\d+)-(\\d+)$", "-$1.$2"), "anthropic/" + api },
            "openai" => new[] { "openai/" + api },
            _ => new[] { "google/" + api }
        };
        // A missing data array yields no match. The first listed model whose id is a candidate and
        // whose two rates are positive wins.
        var data = doc["data"]?.AsArray() ?? new JsonArray();
        foreach (var m in data)
        {
            string? mid = m?["id"]?.GetValue<string>();
            if (mid == null || !candidates.Contains(mid)) continue;
            decimal inP = Num(m?["pricing"]?["prompt"]);
            decimal outP = Num(m?["pricing"]?["completion"]);
            if (inP > 0 && outP > 0)
                return new Price(Round(inP * 1_000_000m), Round(outP * 1_000_000m), "OpenRouter list price");
        }
        return null;
    }

    private static decimal Num(JsonNode? n)
    {
        if (n == null) return 0;
        try
        {
            // String values are parsed with the invariant culture and Float style, so exponent
            // forms like "3e-06" work. Numeric values go through double, and any failure returns
            // 0.
            return n.GetValueKind() == JsonValueKind.String
                ? decimal.Parse(n.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture)
                : (decimal)n.GetValue<double>();
        }
        catch { return 0; }
    }

    /// <summary>
    /// Keeps four decimal places; Math.Round's default rounds midpoints to even.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 4);
}
