using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

public static class PriceLookup
{
    // LiteLLM's price list: per-token USD for models of many providers. Asked first.
    public const string LiteLlmUrl =
        "https://raw.githubusercontent.com/BerriAI/litellm/main/model_prices_and_context_window.json";
    // Each address can be replaced through its variable, eg by a localhost copy while testing.
    static string LiteLlm => Environment.GetEnvironmentVariable("SWASSISTANT_LITELLM_URL") is { Length: > 0 } v ? v : LiteLlmUrl;

    // OpenRouter's model list with its own prices. The fallback for ids LiteLLM has no price for.
    public const string OpenRouterUrl = "https://openrouter.ai/api/v1/models";
    static string OpenRouter => Environment.GetEnvironmentVariable("SWASSISTANT_OPENROUTER_URL") is { Length: > 0 } v ? v : OpenRouterUrl;

    // $/MTok for each id that either list prices; ids found in neither are left out.
    public static async Task<Dictionary<string, Price>> LookupAsync(
        HttpClient http, IReadOnlyCollection<string> ids, List<string> errors, CancellationToken ct)
    {
        var result = new Dictionary<string, Price>();
        // An empty request returns before any list is fetched.
        if (ids.Count == 0) return result;
        try
        {
            // The whole list is fetched once per call. A network or parse failure is recorded in
            // errors and the lookup moves on to OpenRouter, but cancellation still propagates.
            var doc = JsonNode.Parse(await http.GetStringAsync(LiteLlm, ct));
            foreach (var id in ids)
                if (FromLiteLlm(doc, id) is { } p) result[id] = p;
        }
        catch (Exception e) when (e is not OperationCanceledException) { errors.Add("price list (LiteLLM): " + e.Message); }

        // Only ids still without a price go to OpenRouter; when every id was priced, the second
        // fetch is skipped.
        var missing = ids.Where(id => !result.ContainsKey(id)).ToList();
        if (missing.Count == 0) return result;
        try
        {
            var doc = JsonNode.Parse(await http.GetStringAsync(OpenRouter, ct));
            foreach (var id in missing)
                if (FromOpenRouter(doc, id) is { } p) result[id] = p;
        }
        catch (Exception e) when (e is not OperationCanceledException) { errors.Add("price list (OpenRouter): " + e.Message); }
        return result;
    }

    // The price of one model in LiteLLM's list, or null when the list has no usable entry for it.
    internal static Price FromLiteLlm(JsonNode doc, string id)
    {
        var provider = Models.ProviderOf(id);
        var api = Models.ApiId(id);
        // A gemini model is tried under its "gemini/" key first; any other model is tried bare
        // first, then with its provider prefix.
        var keys = provider == "gemini" ? new[] { "gemini/" + api, api } : new[] { api, provider + "/" + api };
        foreach (var key in keys)
        {
            var e = doc[key];
            if (e is null) continue;
            // The entry must belong to the model's provider; a gemini model may be listed
            // under either the gemini or the vertex provider.
            var lp = e["litellm_provider"]?.GetValue<string>() ?? "";
            if (provider == "gemini" ? !lp.StartsWith("gemini") && !lp.StartsWith("vertex") : lp != provider) continue;
            // A chat and a Responses row carry the same tariff; anything else is not an ask.
            var mode = e["mode"]?.GetValue<string>();
            if (mode is not (null or "chat" or "responses")) continue;
            var input = Num(e["input_cost_per_token"]);
            var output = Num(e["output_cost_per_token"]);
            // Per-token prices become per-million: 0.000003 × 1,000,000 = 3. An entry missing
            // either price falls through to the next key.
            if (input > 0 && output > 0) return new Price(Round(input * 1_000_000), Round(output * 1_000_000), "LiteLLM price list");
        }
        return null;
    }

    internal static Price FromOpenRouter(JsonNode doc, string id)
    {
        var provider = Models.ProviderOf(id);
        var api = Models.ApiId(id);
        string[] slugs = provider switch
        {
            // OpenRouter's slug drops the snapshot date and writes the version with a dot.
            "anthropic" => new[] { "anthropic/" + System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(api, @"-\d{8}$", ""), @"-(\d+)-(\d+)$", "-$1.$2"), "anthropic/" + api },
            "openai" => new[] { "openai/" + api },
            _ => new[] { "google/" + api },
        };
        // A response without a data array matches nothing.
        foreach (var m in doc["data"]?.AsArray() ?? [])
        {
            if (m?["id"]?.GetValue<string>() is { } mid && slugs.Contains(mid))
            {
                // A zero price means unknown.
                var input = Num(m["pricing"]?["prompt"]);
                var output = Num(m["pricing"]?["completion"]);
                if (input > 0 && output > 0) return new Price(Round(input * 1_000_000), Round(output * 1_000_000), "OpenRouter list price");
            }
        }
        return null;
    }

    private static decimal Num(JsonNode n)
    {
        if (n is null) return 0;
        try
        {
            // String prices are parsed with the invariant culture, so the decimal point never
            // depends on the machine's locale. Anything unparsable counts as 0, which means
            // unknown.
            return n.GetValueKind() == JsonValueKind.String
                ? decimal.Parse(n.GetValue<string>(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
                : (decimal)n.GetValue<double>();
        }
        catch { return 0; }
    }

    /// <summary>
    /// Four decimals keep sub-cent tariffs: 0.0000001234 per token gives 0.1234 per million.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 4);

    public sealed record Price(decimal InputPerMTok, decimal OutputPerMTok, string Source);
}
