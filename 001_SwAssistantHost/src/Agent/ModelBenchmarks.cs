/*
 * Downloads benchmark score tables from a zipped CSV archive and a paged JSON leaderboard service,
 * keeps them in memory and in a cache file, and turns them into per-model role suggestions.
 * FetchAsync parses each source, runs every model name through Norm and keeps the highest score
 * per normalized name in each table. Set stores a result in memory and on disk, and Current
 * reloads it lazily from the cache file. Suggest matches the listed model ids to those names
 * through the same Norm, rescales each table to 0-100 among the listed models, averages per
 * category, and assigns roles by a price-adjusted fit.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Benchmark-informed model suggestions. Sources only - no benchmark numbers are hard-coded:
/// - Epoch AI Benchmarking Hub data for the Epoch Capabilities Index, GPQA Diamond, ARC-AGI-2, DeepSWE and SciCode;
/// - LMArena text and WebDev ratings (Hugging Face Datasets Server, lmarena-ai/leaderboard-dataset).
/// Each table is scaled to 0-100 among the listed models and averaged per category
/// (intelligence, coding, overall). The categories are weighted into the three role profiles.
/// Models are ranked by profile score minus a per-role fee on ln(price / median price),
/// where price = (3 * input + output) / 4.
/// </summary>
public static class ModelBenchmarks
{
    /// <summary>
    /// Role names double as keys in the fit and rank dictionaries of Suggest and are the text
    /// placed in Suggestion.Role, joined with ", " when one model holds several roles.
    /// </summary>
    public const string Lead = "Lead / reviewer";
    public const string Executor = "Executor";
    public const string Scout = "Scout / side questions";

    /// <summary>
    /// Key must match the key FetchAsync stores scores under in Data.Scores; Category decides which
    /// average in Suggest a table feeds, and Label is the text shown next to the raw score.
    /// </summary>
    public sealed record Table(string Key, string Label, string Category, string Publisher);

    /// <summary>
    /// The capabilities index appears twice, as "eci" and "eci_overall", and FetchAsync fills both
    /// with the same values, so it counts toward both the intelligence and the overall average;
    /// array order also sets the order of labels in the explanation text.
    /// </summary>
    public static readonly Table[] Tables =
    {
        new("eci", "Epoch Capabilities Index", "intelligence", "Epoch AI"),
        new("gpqa", "GPQA Diamond", "intelligence", "Epoch AI"),
        new("arc2", "ARC-AGI-2", "intelligence", "ARC Prize (via Epoch AI)"),
        new("webdev", "LMArena WebDev", "coding", "LMArena"),
        new("deepswe", "DeepSWE", "coding", "via Epoch AI"),
        new("scicode", "SciCode", "coding", "via Epoch AI"),
        new("text", "LMArena Text", "overall", "LMArena"),
        new("eci_overall", "Epoch Capabilities Index", "overall", "Epoch AI"),
    };

    /// <summary>
    /// Serialized as JSON to the cache file; FetchedUtc is printed as a date in every suggestion's
    /// note.
    /// </summary>
    public sealed class Data
    {
        public DateTime FetchedUtc { get; set; }
        /// <summary>Table key -> normalized model name -> score.</summary>
        public Dictionary<string, Dictionary<string, double>> Scores { get; set; } = new();
    }

    /// <summary>
    /// Role is empty when no role was assigned; the three doubles are the 0-100 category averages
    /// and BlendedPrice is (3 * input + output) / 4.
    /// </summary>
    public sealed record Suggestion(string Id, string Role, string Why,
        double? Intelligence, double? Coding, double? Overall, decimal? BlendedPrice,
        bool Recommended = false);

    private static string CachePath => Path.Combine(SettingsStore.Dir, "benchmarks.json");
    public const string EpochUrl = "https://epoch.ai/data/benchmark_data.zip";
    public const string LmArenaRows =
        "https://datasets-server.huggingface.co/rows?dataset=lmarena-ai/leaderboard-dataset&split=latest&length=100";
    // Each address can be replaced through its variable, eg by a localhost copy while testing.
    static string Epoch => Environment.GetEnvironmentVariable("SWASSISTANT_EPOCH_URL") is { Length: > 0 } v ? v : EpochUrl;
    /// <summary>
    /// An unset or empty variable falls back to the built-in address, and the Epoch property above
    /// works the same way.
    /// </summary>
    static string LmArena => Environment.GetEnvironmentVariable("SWASSISTANT_LMARENA_URL") is { Length: > 0 } v ? v : LmArenaRows;

    /// <summary>
    /// Anchored at the end, so one Replace removes only the last suffix, such as "-high", "-32k" or
    /// "-no-thinking"; Norm therefore applies it in a loop.
    /// </summary>
    private static readonly Regex Effort = new(@"-(max|high|low|medium|xhigh|minimal|unknown|none|default|thinking|no-?think(ing)?|\d+k)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Stays null while nothing is set and the cache file is missing or unreadable, so Current
    /// tries the file again on each access until something loads.
    /// </summary>
    private static ModelBenchmarks.Data? _current;

    public static ModelBenchmarks.Data? Current
    {
        get
        {
            // Any read or parse error is swallowed and the getter returns null rather than
            // throwing.
            if (_current != null) { return _current; }
            try
            {
                if (File.Exists(CachePath))
                {
                    _current = JsonSerializer.Deserialize<ModelBenchmarks.Data>(File.ReadAllText(CachePath));
                }
            }
            catch { }
            return _current;
        }
    }

    public static void Set(ModelBenchmarks.Data d)
    {
        // Memory is updated before the write, so even if saving fails Current still returns the
        // new data for the rest of the session.
        _current = d;
        try
        {
            Directory.CreateDirectory(SettingsStore.Dir);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    /// <summary>
    /// Maps differently spelled names to one key. Example: "openai/GPT-5.1 (high)" lowercases,
    /// loses "(high)", loses the "openai/" prefix, turns the space and dot into hyphens and trims
    /// the trailing hyphen, giving "gpt-5-1".
    /// </summary>
    public static string Norm(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        n = Regex.Replace(n, @"\(.*?\)", " ");
        n = Regex.Replace(n, @"^(anthropic|openai|google|gemini|models)[/:]", "");
        n = Regex.Replace(n, @"[\s_]+", "-").Replace('.', '-');
        n = Regex.Replace(n, @"-+", "-").Trim('-');
        // Strip effort-suffixes in any order and combination ("-xhigh-thinking", "-max-high")
        // and dated snapshot suffixes ("-20250929").
        for (var pass = 0; pass < 3; pass++)
        {
            // Each pass drops at most one date and one effort suffix: "model-x-20250929-high"
            // loses "-high" in pass one and "-20250929" in pass two; longer chains than three
            // passes can strip keep their remaining suffixes.
            n = Regex.Replace(n, @"-\d{8}$", "");
            n = Effort.Replace(n, "");
        }
        return n;
    }

    /// <summary>Parse CSV text with a header row into one dictionary per row; handles quoted cells, doubled quotes and embedded newlines.</summary>
    internal static List<Dictionary<string, string>> ParseCsv(string text)
    {
        // A character-by-character state machine: inQuotes decides whether commas, quotes and line
        // breaks end a cell or are kept as text.
        var rows = new List<List<string>>();
        var cell = new System.Text.StringBuilder();
        var row = new List<string>();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                // Inside quotes a doubled quote becomes one literal quote, and the index skips its
                // second half.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') { inQuotes = false; }
                else { cell.Append(c); }
            }
            else if (c == '"') { inQuotes = true; }
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as a single break, while a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { i++; }
                row.Add(cell.ToString()); cell.Clear();
                // A row holding one empty cell is a blank line and is dropped.
                if (row.Count > 1 || row[0].Length > 0) { rows.Add(row); }
                row = new List<string>();
            }
            else { cell.Append(c); }
        }
        // Keeps the last row when the text does not end with a line break.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        if (rows.Count == 0) { return new List<Dictionary<string, string>>(); }
        // Header names are trimmed of a byte-order mark and spaces; data cells are not trimmed.
        var header = rows[0].Select(h => h.Trim('\uFEFF', ' ')).ToList();
        // Cells pair with headers by position: short rows get "" for missing columns, cells beyond
        // the header are dropped, and a repeated header name keeps its first column.
        return rows.Skip(1).Select(r => header.Select((h, k) => (h, k < r.Count? r[k] : ""))
            .GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().Item2)).ToList();
    }

    private static void Add(string table, string name, double? score, ref ModelBenchmarks.Data d)
    {
        // Null or NaN scores and blank names are skipped, so unparsed cells add nothing.
        if (score is not { } s || double.IsNaN(s) || string.IsNullOrWhiteSpace(name)) { return; }
        if (!d.Scores.TryGetValue(table, out var m)) { d.Scores[table] = m = new Dictionary<string, double>(); }
        var key = Norm(name);
        // Different spellings that normalize to one key keep the highest score, e.g. "x-high" at
        // 60 and "x-low" at 55 both become "x" with 60.
        if (!m.TryGetValue(key, out var prev) || s > prev) { m[key] = s; }
    }

    public static async Task<Data> FetchAsync(HttpClient http, List<string> errors, CancellationToken ct)
    {
        // Each source fails on its own: its error is appended to errors and the other source still
        // loads, while cancellation is not caught and ends the whole fetch.
        var d = new Data { FetchedUtc = DateTime.UtcNow };
        try
        {
            // Epoch AI Benchmarking Hub zip (ECI, and GPQA / ARC-AGI-2 / DeepSWE / SciCode available there)
            var bytes = await http.GetByteArrayAsync(Epoch, ct);
            // The whole archive is held in memory before any entry is read.
            using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(bytes));
            static List<Dictionary<string, string>> Csv(System.IO.Compression.ZipArchive z, string file)
            {
                var e = z.GetEntry(file);
                // A missing entry yields no rows, so a renamed file silently leaves that table
                // empty.
                if (e == null) { return new List<Dictionary<string, string>>(); }
                using var sr = new StreamReader(e.Open());
                return ModelBenchmarks.ParseCsv(sr.ReadToEnd());
            }
            foreach (var r in Csv(zip, "epoch_capabilities_index/eci_scores.csv"))
            {
                var s = Num(r.GetValueOrDefault("eci"));
                // Every alias of a row, its Model, Display name and each comma- or
                // semicolon-separated version, gets the score, so any of them can match a listed
                // id.
                foreach (var id in new[] { r.GetValueOrDefault("Model"), r.GetValueOrDefault("Display name") }
                    .Concat((r.GetValueOrDefault("model_versions") ?? "").Split(new[] { ',', ';' })))
                {
                    if (!string.IsNullOrWhiteSpace(id)) { Add("eci", id, s, ref d); Add("eci_overall", id, s, ref d); }
                }
            }
            foreach (var (table, file, key) in new[] {
                ("gpqa", "gpqa_diamond.csv", "mean_score"),
                ("arc2", "arc_agi_2_external.csv", "Score"),
                ("deepswe", "deepswe_external.csv", "Pass@1"),
                ("scicode", "scicode_external.csv", "Score") })
            {
                foreach (var r in Csv(zip, file))
                {
                    // The other tables are keyed by their "Model version" column and read the
                    // score column named in the tuple.
                    Add(table, r.GetValueOrDefault("Model version") ?? "", Num(r.GetValueOrDefault(key)), ref d);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add("benchmarks (Epoch AI): " + ex.Message);
        }

        // LMArena text and WebDev leaderboards, "overall" category rows only.
        foreach (var (table, config) in new[] { ("text", "text"), ("webdev", "webdev") })
        {
            try
            {
                // Pages hold 100 rows and at most ten pages are read, so each leaderboard
                // contributes up to 1000 rows.
                for (var offset = 0; offset < 1000; offset += 100)
                {
                    var json = await http.GetStringAsync($"{LmArena}&config={config}&offset={offset}", ct);
                    var rows = System.Text.Json.Nodes.JsonNode.Parse(json)?["rows"]?.AsArray() ?? new();
                    // Only a full page suggests more rows may follow.
                    var more = rows.Count == 100;
                    foreach (var row in rows.Select(x => x?["row"]))
                    {
                        // The first row outside the "overall" category ends paging, including the
                        // rest of that page.
                        if (row?["category"]?.GetValue<string>() != "overall") { more = false; break; }
                        // A rating that is not a number throws into the catch below, which records
                        // the error but keeps rows added from earlier pages.
                        Add(table, row["model_name"]?.GetValue<string>() ?? "", row["rating"]?.GetValue<double>(), ref d);
                    }
                    if (!more) { break; }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors.Add("benchmarks (LMArena " + config + "): " + ex.Message);
            }
        }
        return d;
    }

    /// <summary>
    /// Only called with the three non-empty category names.
    /// </summary>
    private static string Cap(string s) => char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Values up to 1 are shown as percentages, so 0.873 prints "87.3%" while 1450 prints "1450";
    /// "0.#" keeps at most one decimal.
    /// </summary>
    private static string Fmt(double v) =>
        v <= 1.0 // proportion scale (GPQA, DeepSWE, SciCode); leave LMArena/ECI points on their own scale
            ? (v * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
            : v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    public static List<Suggestion> Suggest(Data? data, IReadOnlyList<(string id, decimal input, decimal output)> models)
    {
        // With no models this returns an empty list; with no data every model gets the same hint.
        if (data == null || models.Count == 0)
        {
            return models.Select(m => new Suggestion(m.id, "",
                "Benchmarks not loaded yet - use \"Check for new models\".", null, null, null, null)).ToList();
        }
        // Model ids must be unique, since ToDictionary throws on a repeated key.
        var norms = models.ToDictionary(m => m.id, m => ModelBenchmarks.Norm(m.id));
        var scaled = new Dictionary<string, Dictionary<string, double>>();
        var raw = new Dictionary<string, Dictionary<string, double>>();
        foreach (var t in Tables)
        {
            if (data.Scores.TryGetValue(t.Key, out var table))
            {
                var hits = models.Where(m => table.ContainsKey(norms[m.id])).ToDictionary(m => m.id, m => table[norms[m.id]]);
                // A table counts only when at least three listed models have a score in it.
                if (hits.Count >= 3)
                {
                    var lo = hits.Values.Min(); var hi = hits.Values.Max();
                    // Min-max scaling among the listed models: with lo 1200 and hi 1300, a score
                    // of 1250 becomes 50; if all scores are equal each becomes 50.
                    scaled[t.Key] = hits.ToDictionary(kv => kv.Key, kv => hi > lo ? 100.0 * (kv.Value - lo) / (hi - lo) : 50.0);
                    raw[t.Key] = hits;
                }
            }
        }
        double? Comp(string id, string cat)
        {
            // Averages the scaled scores of the category's tables that contain the model, e.g.
            // index 80 and GPQA 60 give intelligence 70; null when none do.
            var v = ModelBenchmarks.Tables.Where(t => t.Category == cat && scaled.TryGetValue(t.Key, out var m) && m.ContainsKey(id))
                .Select(t => scaled[t.Key][id]).ToList();
            return v.Count == 0 ? null : v.Average();
        }
        var priced = models.Select(m => (id: m.id, intel: Comp(m.id, "intelligence"), cod: Comp(m.id, "coding"), ovr: Comp(m.id, "overall"),
            price: m.input > 0 && m.output > 0 ? (3m * m.input + m.output) / 4m : (decimal?)null)).ToList();
        // Ranking needs a price and at least one category average.
        var ranked = priced.Where(r => (r.price.HasValue) && (r.intel ?? r.cod ?? r.ovr).HasValue).ToList();
        if (ranked.Count == 0) { return priced.Select(r => new Suggestion(r.id, "", (r.intel ?? r.cod ?? r.ovr) is null ? "No benchmark data for this model." : "No price - enter $ in / $ out to get a suggestion.", r.intel, r.cod, r.ovr, r.price)).ToList(); }
        // For an even count this takes the upper middle element: prices 1, 2, 4, 8 give 4.
        var medianPrice = ranked.Select(r => r.price!.Value).OrderBy(p => p).ElementAt(ranked.Count / 2);
        // Weights in each profile sum to 1; at twice the median price a model loses fee * ln 2,
        // about 2.8 points as Lead, 6.9 as Executor and 13.9 as Scout, and gains as much at half
        // the median.
        var profiles = new[]
        {
            (name: Lead, f: new Func<double, double, double, double>((i, c, o) => 0.5 * i + 0.3 * c + 0.2 * o), fee: 4.0),
            (name: Executor, f: new Func<double, double, double, double>((i, c, o) => 0.25 * i + 0.6 * c + 0.15 * o), fee: 10.0),
            (name: Scout, f: new Func<double, double, double, double>((i, c, o) => 0.3 * i + 0.3 * c + 0.4 * o), fee: 20.0),
        };
        // Net fit of each ranked model per role: profile score minus the role's fee on ln(price / median price).
        // The model with the best net fit for a role gets that role.
        var top = priced.ToDictionary(r => r.id, _ => new List<string>());
        var fit = new Dictionary<(string, string), double>();
        var bestFor = new Dictionary<string, (string id, double fit)>();
        foreach (var (name, f, fee) in profiles)
        {
            foreach (var r in ranked)
            {
                // Missing categories are filled with the mean of the present ones, so a model with
                // only coding 80 counts as 80 in all three.
                var vals = new[] { r.intel, r.cod, r.ovr }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
                var mean = vals.Average();
                // Example: Lead with intelligence 70, coding 80, overall 60 at the median price
                // scores 35 + 24 + 12 - 0 = 71.
                fit[(name, r.id)] = f(r.intel ?? mean, r.cod ?? mean, r.ovr ?? mean) - fee * Math.Log((double)r.price!.Value / (double)medianPrice);
                // Strict comparison means that on a tie the earlier model in the list keeps the
                // role.
                if (!bestFor.TryGetValue(name, out var b) || fit[(name, r.id)] > b.fit) { bestFor[name] = (r.id, fit[(name, r.id)]); }
            }
        }
        // Each role goes to exactly one model, though one model may take several roles.
        foreach (var (name, _, _) in profiles) { top[bestFor[name].id].Add(name); }
        var rank = new Dictionary<(string, string), int>();
        foreach (var (name, _, _) in profiles)
        {
            var order = ranked.OrderByDescending(r => fit[(name, r.id)]).Select(r => r.id).ToList();
            // Positions are zero-based; OrderByDescending is stable, so ties keep list order.
            for (var i = 0; i < order.Count; i++) { rank[(name, order[i])] = i; }
        }
        var closest = new Dictionary<string, (string role, double behind, int pos)>();
        foreach (var r in ranked)
        {
            // Only the role where the model ranks highest is considered, with ties broken by the
            // smallest gap; gap is zero or negative.
            var near = profiles.Select(p => (role: p.name, pos: rank[(p.name, r.id)], gap: fit[(p.name, r.id)] - bestFor[p.name].fit))
                .OrderBy(x => x.pos).ThenByDescending(x => x.gap).First();
            closest[r.id] = (near.role, -near.gap, near.pos);
            // Being within 10 points of that role's best also earns the role, so several models
            // can be recommended for one role.
            if (near.gap >= -10 && !top[r.id].Contains(near.role)) { top[r.id].Add(near.role); }
        }
        var suggestions = new List<Suggestion>();
        foreach (var r in priced)
        {
            // Benchmark table shown to the user, with that model's raw score and normalized comparison score.
            var tableLines = new List<string>();
            foreach (var cat in new[] { "intelligence", "coding", "overall" })
            {
                var comp = cat == "intelligence" ? r.intel : cat == "coding" ? r.cod : r.ovr;
                // Lists the raw, unscaled scores behind the category average, each formatted by
                // Fmt.
                var rel = Tables.Where(t => t.Category == cat && raw.TryGetValue(t.Key, out var m) && m.ContainsKey(r.id)).Select(t => t.Label + " " + ModelBenchmarks.Fmt(raw[t.Key][r.id])).ToList();
                // The 0-100 category average is printed rounded to a whole number.
                tableLines.Add(comp is { } c ? $"{Cap(cat)} {c:0}/100 ({string.Join(", ", rel)})" : $"{Cap(cat)}: no data");
            }
            var comparisonNote =
                $" Scores compared among the listed models; benchmarks from {data.FetchedUtc:yyyy-MM-dd} (Epoch AI, ARC Prize, LMArena).";
            if ((r.intel ?? r.cod ?? r.ovr) is null)
            {
                suggestions.Add(new Suggestion(r.id, "", "No benchmark data for this exact model - dated snapshots, -pro/-mini variants and previews are often not in the public tables." + comparisonNote, null, null, null, r.price));
            }
            else if (r.price is null)
            {
                suggestions.Add(new Suggestion(r.id, "",
                    "No price - enter $ in / $ out to get a suggestion. " + string.Join("; ", tableLines) + "." + comparisonNote, r.intel, r.cod, r.ovr, null));
            }
            else
            {
                // True when the model won a role or came within 10 points of its best in its
                // nearest role.
                var recommended = top[r.id].Count > 0;
                var role = recommended ? string.Join(", ", top[r.id]) : closest[r.id].role;
                var cheaper = ranked
                    .Where(o => o.id != r.id && o.price < r.price && (r.intel == null || o.intel >= r.intel) && (r.cod == null || o.cod >= r.cod) && (r.ovr == null || o.ovr >= r.ovr))
                    .Select(o => o.id).FirstOrDefault();
                var detail = recommended
                    ? "Best value for this role among the listed models."
                    : $"Closest fit: {role} (#{closest[r.id].pos + 1} of {ranked.Count} for this role), {closest[r.id].behind:0} points behind the best-value {role} model ({Models.Get(bestFor[role].id).Label})."
                      + (cheaper is not null ? " " + Models.Get(cheaper).Label + " scores as well or better and costs less." : "");
                // The price is printed with up to three decimals.
                suggestions.Add(new Suggestion(r.id, role, string.Join("; ", tableLines) + $". Blended price ${r.price:0.###}/1M (3 input : 1 output). " + detail + comparisonNote, r.intel, r.cod, r.ovr, r.price, recommended));
            }
        }
        return suggestions;
    }

    private static double? Num(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) { return null; }
        // A trailing percent sign is removed without rescaling, so "45.2%" parses as 45.2.
        s = s.Trim().TrimEnd('%');
        // Parsing uses the invariant culture without thousands separators, so "1,234" or any
        // unparsable text gives null and Add skips it.
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)? v : null;
    }
}
