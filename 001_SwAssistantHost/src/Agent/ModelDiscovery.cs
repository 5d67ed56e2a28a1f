using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Fetches the model list straight from each provider with the user's key, so the picker
/// offers what the key actually produces.
/// </summary>
public static class ModelDiscovery
{
    // Id fragments that mark a model as something other than a chat model.
    static readonly string[] NotChat =
        ["embedding", "embed", "tts", "image", "audio", "realtime", "transcribe",
         "search", "moderation", "dall-e", "whisper", "davinci", "babbage",
         "aqa", "imagen", "veo", "live", "native-audio", "computer-use"];

    internal static bool Chat(string id) => !NotChat.Any(n => id.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A model the provider answered with — found by asking, not from the catalogue. A model
    /// can exist on the provider before it exists here.
    ///
    /// PriceSource names where the price came from; null means no price was found for it.
    /// </summary>
    public sealed record Found(string Id, string Label, string Provider,
        decimal? InputPerMTok = null, decimal? OutputPerMTok = null, string? PriceSource = null);

    /// <summary>
    /// The models the providers list that the catalogue does not know yet.
    /// A provider that fails or has no key is reported, not fatal.
    ///
    /// Returns (known, errors, unpriced): known is the new models found; unpriced is the
    /// catalogue models without a known price for which a price was found.
    /// </summary>
    public static async Task<(List<Found> Known, List<string> Errors, List<Found> Unpriced)> DiscoverAsync(
        HttpClient http, Func<string, string> key, CancellationToken ct)
    {
        var all = new List<Found>();
        var errors = new List<string>();
        foreach (var provider in SettingsStore.Providers)
        {
            var k = key(provider);
            // A provider with no key is skipped without adding an error entry.
            if (string.IsNullOrEmpty(k)) continue;
            // Cancellation propagates; any other failure, including bad JSON or a non-success
            // status, becomes one error line for that provider.
            try { all.AddRange(await ListAsync(http, provider, k, ct)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add($"{provider}: {ex.Message}"); } // A dead provider must not break the rest
        }

        // Hidden ones stay hidden if rediscovered — that is what hiding means
        var hidden = SettingsStore.Load().HiddenModels.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Models the catalogue already knows, and hidden ones, are out of scope.
        var catalog = Models.Catalog().Where(m => !hidden.Contains(m.Id)).ToList();
        var known = catalog
            .Select(m => (m.Provider, m.ApiId)).Concat(hidden.Select(h => (SafeProvider(h), Models.ApiId(h)))).ToHashSet();
        // Ids are compared as (provider, ApiId), so a discovered "openai:gpt-x" matches a
        // catalogue or hidden entry for the same model whatever prefix it was stored with.
        // DistinctBy then drops repeats, and the ordering keeps the result stable across runs.
        var fresh = all.Where(f => !known.Contains((f.Provider, Models.ApiId(f.Id)))).DistinctBy(f => f.Id).OrderBy(f => f.Provider).ThenBy(f => f.Id).ToList();

        // New models and catalogue models without a known price are looked up;
        // every other catalogue model keeps the catalogue's price.
        var unpriced = catalog.Where(m => !m.PriceKnown).Select(m => new Found(m.Id, m.Label, m.Provider)).ToList();
        // Distinct ids mean a model that is both new and unpriced is looked up once. Lookup
        // failures land in the same errors list as provider failures.
        var prices = await PriceLookup.LookupAsync(http,
            fresh.Concat(unpriced).Select(f => f.Id).Distinct().ToList(), errors, ct);

        // New models come back even without a price (PriceSource null). Catalogue models come back
        // only when a price was found, because otherwise there is nothing to update.
        return (fresh.Select(f => prices.TryGetValue(f.Id, out var p)
                ? f with { InputPerMTok = p.InputPerMTok, OutputPerMTok = p.OutputPerMTok, PriceSource = p.Source } : f).ToList(),
                errors,
                unpriced.Select(f => prices.TryGetValue(f.Id, out var p)
                    ? f with { InputPerMTok = p.InputPerMTok, OutputPerMTok = p.OutputPerMTok, PriceSource = p.Source } : f)
                    .Where(f => f.PriceSource is not null).ToList());

    }

    /// <summary>
    /// A hidden id whose provider cannot be resolved maps to "", which no discovered model carries,
    /// so it excludes nothing and cannot throw.
    /// </summary>
    static string SafeProvider(string id) { try { return Models.ProviderOf(id); } catch { return ""; } }


    static async Task<List<Found>> ListAsync(HttpClient http, string provider, string key, CancellationToken ct)
    {
        var found = new List<Found>();
        string? page = null;
        // The cap bounds the requests if a provider keeps returning a cursor. OpenAI never sets
        // one, so it always takes one pass.
        for (int i = 0; i < 10; i++)                                     // at most ten pages
        {
            // Any provider other than anthropic or openai is sent to the Gemini endpoint.
            var url = provider switch
            {
                "anthropic" => $"{Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")?.TrimEnd('/') ?? "https://api.anthropic.com"}/v1/models?limit=1000{(page == null ? "" : $"&after_id={Uri.EscapeDataString(page)}")}",
                "openai"    => $"https://api.openai.com/v1/models",
                _           => $"https://generativelanguage.googleapis.com/v1beta/models?pageSize=1000{(page == null ? "" : $"&pageToken={Uri.EscapeDataString(page)}")}"
            };
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (provider == "anthropic") { req.Headers.Add("x-api-key", key); req.Headers.Add("anthropic-version", "2023-06-01"); }
            else if (provider == "openai") { req.Headers.Authorization = new("Bearer", key); }
            else req.Headers.Add("x-goog-api-key", key);

            using var res = await http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");

            var parsed = JsonNode.Parse(body)!;
            found.AddRange(Parse(provider, parsed));
            // Anthropic continues only while has_more is true and last_id is present; an empty
            // cursor ends the loop.
            page = provider switch
            {
                "anthropic" => parsed["has_more"]?.GetValue<bool>() == true ? parsed["last_id"]?.GetValue<string>() : null,
                "gemini"    => parsed["nextPageToken"]?.GetValue<string>(),
                _ => null
            };
            if (string.IsNullOrEmpty(page)) break;
        }
        return found;
    }

    /// <summary>Parse a provider's own list, without touching the network.</summary>
    internal static IEnumerable<Found> Parse(string provider, JsonNode body)
    {
        switch (provider)
        {
            case "anthropic":
            {
                // Display name from the provider, else the id.
                foreach (var m in body["data"]?.AsArray() ?? new JsonArray())
                {
                    var id = m?["id"]?.GetValue<string>();
                    // Anthropic ids are kept bare, while OpenAI and Gemini ids get an "openai:" or
                    // "gemini:" prefix.
                    if (id is null || !id.StartsWith("claude-") || !Chat(id)) continue;
                    yield return new Found(id, m?["display_name"]?.GetValue<string>() ?? id, provider);
                }
                break;
            }
            case "openai":
            {
                foreach (var m in body["data"]?.AsArray() ?? new JsonArray())
                {
                    var id = m?["id"]?.GetValue<string>();
                    if (id is null || !(id.StartsWith("gpt-") || id.StartsWith("o3") || id.StartsWith("o4"))) continue;
                    // For example, "gpt-4o-2024-08-06" is skipped and "gpt-4o" is kept.
                    if (!Chat(id) || Regex.IsMatch(id, @"-\d{4}-\d{2}-\d{2}$")) continue; // dated snapshots are not the family floor
                    yield return new Found("openai:" + id, "OpenAI " + id, provider);
                }
                break;
            }
            case "gemini":
            {
                foreach (var m in body["models"]?.AsArray() ?? new JsonArray())
                {
                    // "models/gemini-x" becomes "gemini-x".
                    var id = m?["name"]?.GetValue<string>()?.Replace("models/", "");
                    var methods = m?["supportedGenerationMethods"]?.AsArray().Select(x => x?.GetValue<string>()) ?? Enumerable.Empty<string?>();
                    // A model without a method list counts as having no methods and is skipped.
                    if (id is null || !id.StartsWith("gemini-") || !Chat(id) || !methods.Contains("generateContent")) continue;
                    yield return new Found("gemini:" + id, m?["displayName"]?.GetValue<string>() ?? id, provider);
                }
                break;
            }
        }
    }
}
