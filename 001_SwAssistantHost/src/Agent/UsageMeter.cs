namespace SwAssistant.Host.Agent;

using Anthropic.Models.Messages;

/// <summary>Accumulates token usage per role and model and derives the cost from the model rate card.</summary>
public sealed class UsageMeter
{
    /// <summary>
    /// Running totals for one role+model pair. Every field is a value type or a string, so the
    /// shallow copy below is independent of the live row.
    /// </summary>
    private sealed class Row
    {
        public string Role = "", Model = "";
        public int Calls;
        public long Input, Output, CacheRead, CacheWrite, CacheWrite1h;
        /// <summary>
        /// Starts at 0 rather than null. Nullable arithmetic keeps it null once any call comes back
        /// unpriced.
        /// </summary>
        public decimal? Cost = 0;
        /// <summary>Calls on an included plan, valued at the card rate (lands in the transparency "you would have paid" figure).</summary>
        public decimal Subscription;

        /// <summary>What we actually charged for this role+model (separate from the list-price cost).</summary>
        public decimal Billed;
        public Row Copy() => (Row)MemberwiseClone();
    }

    /// <summary>
    /// The dictionary doubles as the lock for every field, including _calls and _currency.
    /// </summary>
    private readonly Dictionary<(string Role, string Model), Row> _rows = new();
    private int _calls;
    private string _currency;

    /// <summary>
    /// Billing can arrive for a pair with no metered call yet. The row it creates has Calls = 0,
    /// and _calls is not touched.
    /// </summary>
    public void AddBilled(string role, string model, decimal billed, string currency)
    {
        lock (_rows)
        {
            if (!_rows.TryGetValue((role, model), out var r)) _rows[(role, model)] = r = new Row { Role = role, Model = model };
            r.Billed += billed;
            // Only the first non-null currency is kept.
            _currency ??= currency;
        }
    }

    public decimal Billed { get { lock (_rows) return _rows.Values.Sum(r => r.Billed); } }
    public string Currency { get { lock (_rows) return _currency; } }

    /// <summary>
    /// Missing cache counts are taken as 0 tokens.
    /// </summary>
    public void Add(string role, string model, Usage u, bool subscription = false) => Add(role, model, u.InputTokens, u.OutputTokens, u.CacheReadInputTokens ?? 0, u.CacheCreationInputTokens ?? 0, u.CacheCreation?.Ephemeral1hInputTokens ?? 0, subscription);

    public void Add(string role, string model, long input, long output, long cacheRead, long cacheWrite, long cacheWrite1h = 0, bool subscription = false)
    {
        lock (_rows)
        {
            // Counts every Add, so it equals the sum of Row.Calls. AddBilled never moves it.
            _calls++;
            if (!_rows.TryGetValue((role, model), out var r)) _rows[(role, model)] = r = new Row { Role = role, Model = model };
            r.Calls++;
            r.Input += input;
            r.Output += output;
            r.CacheRead += cacheRead;
            r.CacheWrite += cacheWrite;
            r.CacheWrite1h += cacheWrite1h;
            var cost = Models.Get(model).Cost(input, output, cacheRead, cacheWrite, cacheWrite1h);
            // null + x stays null, so one unpriced call leaves this row's Cost null for good.
            r.Cost = r.Cost + cost;
            // An unpriced call adds nothing here.
            if (subscription) r.Subscription += cost ?? 0;  // what this would have billed metered - shown as "would have paid"
        }
    }

    private List<Row> Snapshot()
    {
        // Rows are copied inside the lock so callers can sum them afterwards without holding it.
        lock (_rows) return _rows.Values.Select(r => r.Copy()).ToList();
    }

    public int Calls { get { lock (_rows) return _calls; } }

    public object Totals()
    {
        var rows = Snapshot();   // one consistent snapshot - every sum below agrees
        // Null when any row is unpriced.
        decimal? total = rows.Aggregate((decimal?)0m, (sum, r) => sum + r.Cost);
        // Per-role input counts cache traffic too: 1000 input + 200 cache read + 50 cache write
        // shows as 1250.
        var perRole = rows.Select(r => new { role = r.Role, model = Models.Get(r.Model).Label, calls = r.Calls, input = r.Input + r.CacheRead + r.CacheWrite, output = r.Output, cacheRead = r.CacheRead, cost = Models.Round(r.Cost, 4) }).ToList();
        // Per-model input is raw input only. Unpriced models sort last via -1.
        var perModel = rows.GroupBy(r => r.Model)
            .Select(g => new
            {
                model = Models.Get(g.Key).Label,
                id = g.Key,
                calls = g.Sum(r => r.Calls),
                input = g.Sum(r => r.Input),
                cacheRead = g.Sum(r => r.CacheRead),
                cacheWrite = g.Sum(r => r.CacheWrite),
                output = g.Sum(r => r.Output),
                cost = Models.Round(g.Aggregate((decimal?)0m, (sum, r) => sum + r.Cost), 4),
                roles = string.Join(", ", g.Select(r => r.Role).Distinct()),
            })
            .OrderByDescending(m => m.cost ?? -1m).ToList();
        return new
        {
            cost = Models.Round(total, 4),
            input = rows.Sum(r => r.Input + r.CacheRead + r.CacheWrite),
            output = rows.Sum(r => r.Output),
            calls = Calls,
            roles = perRole,
            models = perModel,
            price_version = "2026-09-29-direct-api-standard",   // the card the standard figure is built from
            billed = Math.Round(rows.Sum(r => r.Billed), 4),
            currency = _currency,
            billedRoles = rows.GroupBy(r => r.Role).Select(g => new { role = g.Key, billed = Math.Round(g.Sum(r => r.Billed), 4) }).ToList(),
        };
    }

    /// <summary>
    /// Null as soon as any row is unpriced.
    /// </summary>
    public decimal? Cost
    {
        get
        {
            var rows = Snapshot();
            return rows.Aggregate((decimal?)0m, (sum, r) => sum + r.Cost);
        }
    }

    /// <summary>Metered cost with the included-plan calls' attributed value removed (null if no rate card priced it).</summary>
    public decimal? PaidCost
    {
        get
        {
            var rows = Snapshot();
            // Example: 0.30 metered with 0.10 of it included-plan gives 0.20. An unpriced total
            // stays null.
            return rows.Aggregate((decimal?)0m, (sum, r) => sum + r.Cost) is decimal total ? total - rows.Sum(r => r.Subscription) : (decimal?)null;
        }
    }

    /// <summary>Per role+model split for the session's cost record; each row carries its standard cost and what we actually billed.</summary>
    public IEnumerable<(string Role, string Model, long Input, long Output, long CacheRead, long CacheWrite, long CacheWrite1h, (decimal? Cost, decimal Billed) Amounts)> Rows =>
        Snapshot().Select(r => (r.Role, r.Model, r.Input, r.Output, r.CacheRead, r.CacheWrite, r.CacheWrite1h, (r.Cost, r.Billed)));

    /// <summary>
    /// Same figures as Totals without the call counts, tagged as a "cost" message.
    /// </summary>
    public object Summary()
    {
        var rows = Snapshot();   // one pass feeds the total, the per-role rows and the per-role billed sums
        var perRole = rows.Select(r => new { role = r.Role, model = Models.Get(r.Model).Label, input = r.Input + r.CacheRead + r.CacheWrite, output = r.Output, cost = Models.Round(r.Cost, 4) }).ToList();
        return new
        {
            type = "cost",
            total = Models.Round(rows.Aggregate((decimal?)0m, (sum, r) => sum + r.Cost), 4),
            roles = perRole,
            billed = Math.Round(rows.Sum(r => r.Billed), 4),
            currency = _currency,
            billedRoles = rows.GroupBy(r => r.Role).Select(g => new { role = g.Key, billed = Math.Round(g.Sum(r => r.Billed), 4) }).ToList(),
        };
    }
}
