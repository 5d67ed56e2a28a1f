using SwAssistant.Host.Agent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

/// <summary>Rules of thumb - the short orders a mechanical engineer follows without looking them up (system 1),
/// distilled from the engineering notes (system 2). The <c>MC/Rules of thumb</c> note's <c>## </c> sections each hold
/// a topic's orders. An order can carry further levels, and what the agent has learned about each order is kept
/// beside the pack.</summary>
public static class RulesOfThumb
{
    public const string NoteName = "MC/Rules of thumb";
    /// <summary>
    /// MaxChars counts only the order lines, not the "- " prefixes or the prompt header.
    /// </summary>
    public const int MaxOrders = 14, MaxChars = 3000;
    public const int MaxGeneral = 3;

    public static string StatePath => Path.Combine(SettingsStore.Dir, "rules-of-thumb.json");
    public static List<Order> Parse(string text)
    {
        var o = new List<Order>();
        string note = null, id = null, kinds = null, order = null;
        int weight = 0;
        bool core = false;
        var steps = new List<string>();
        var rules = new List<int>();
        void Flush()
        {
            // An order met before any "## " heading is dropped. Unknown kind names are filtered
            // out, so an order can end up with no kinds and then never matches in For.
            if (id != null && note != null && order != null)
                o.Add(new Order(id, note, kinds.Split(',').Select(l => l.Trim()).Where(m => KindNames.Contains(m)).ToArray(),
                    weight, core, new[] { order }.Concat(steps).ToArray(), rules.ToArray()));
            // The note is kept, since it belongs to the whole section and not to one order.
            id = null;
            order = null;
            steps = new List<string>();
            rules = new List<int>();
        }
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var l = raw.TrimEnd();
            if (l.StartsWith("## "))
            {
                Flush();
                note = l[3..].Trim();
                continue;
            }
            // An order line reads "- RT 1.2 | part, drawing | 3* | text": kinds in lowercase
            // letters only, weight 1 to 3, and an optional star marking it core.
            var m = Regex.Match(l, @"^- (RT \d+\.\d+) \| ([a-z, ]+) \| ([123])(\*?) \| (.+)$");
            if (m.Success)
            {
                Flush();
                id = m.Groups[1].Value;
                kinds = m.Groups[2].Value;
                weight = int.Parse(m.Groups[3].Value);
                core = m.Groups[4].Value == "*";
                order = m.Groups[5].Value.Trim();
            }
            else if (id != null)
            {
                var t = l.TrimStart();
                // "++ " and "+ " steps both go flat into Levels after the order, so their depth is
                // not kept.
                if (t.StartsWith("++ "))
                    steps.Add(t[3..].Trim());
                else if (t.StartsWith("+ "))
                    steps.Add(t[2..].Trim());
                else if (t.StartsWith("src:"))
                    rules.AddRange(Regex.Matches(t, @"\d+").Select(x => int.Parse(x.Value)));
            }
        }
        Flush();
        return o;
    }
    /// <summary>The base pack: the note's <c>## </c> sections, parsed again only when the note's raw text changes.</summary>
    private static (string Raw, List<Order> Parsed) _cache;
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    public static List<Order> Base()
    {
        var doc = EngineeringNotes.Resolve(NoteName);
        if (doc == null || !EngineeringNotes.All().TryGetValue(doc, out var raw))
            return new();
        lock (Gate)
        {
            // A hit needs the very same string instance from EngineeringNotes.All(); an equal but
            // new string is parsed again. Callers share the cached list, so it must not be
            // changed.
            if (ReferenceEquals(_cache.Raw, raw))
                return _cache.Parsed;
            var parsed = Parse(raw);
            _cache = (raw, parsed);
            return parsed;
        }
    }
    /// <summary>
    /// Only the pack counts here; local orders alone do not make the rules available.
    /// </summary>
    public static bool Available => Base().Count > 0;
    private static readonly string[] KindNames = { "drawing", "part", "assembly", "motion", "general" };
    public sealed record Order(string Id, string Note, string[] Kinds, int Weight, bool Core, string[] Levels, int[] Rules, bool Local = false);
    public sealed class Mark
    {
        public int Level { get; set; }          // further levels shown with the order
        public bool Promoted { get; set; }      // already in system 1
        public int Hits { get; set; }
        public int Held { get; set; }
        public DateTime? LastHit { get; set; }
    }
    /// <summary>An order kept in the agent's own store, beside the pack.</summary>
    public sealed class LocalOrder { public string Id { get; set; } = ""; public string Note { get; set; } = ""; public int Rule { get; set; } public List<string> Kinds { get; set; } = new(); public string Text { get; set; } = ""; public string Because { get; set; } = ""; public DateTime Created { get; set; } }
    private sealed class Store { public Dictionary<string, Mark> Orders { get; set; } = new(); public List<LocalOrder> Local { get; set; } = new(); }
    private static Store Load()
    {
        lock (Gate)
        {
            // The user's file wins. The bundled copy is read only until the first Save, and an
            // unreadable or bad file gives an empty store.
            var src = File.Exists(StatePath) ? StatePath : Path.Combine(AppContext.BaseDirectory, "Training", "rules-of-thumb.json");
            try { return File.Exists(src) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(src), Json) ?? new() : new(); }
            catch { return new(); }
        }
    }
    private static void Save(Store s)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(SettingsStore.Dir);
            // Writing to a temporary file and then moving it over means a failed write leaves the
            // previous state whole.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            File.Move(tmp, StatePath, true);
        }
    }
    /// <summary>The pack plus the agent's own local orders, in one listing.</summary>
    public static List<Order> All() => All(Load());
    /// <summary>
    /// Local orders are always weight 3, so they pass For's filter without being promoted; they
    /// have a single level and list after the pack.
    /// </summary>
    private static List<Order> All(Store s) => Base().Concat(s.Local.Select(l => new Order(l.Id, l.Note, l.Kinds.ToArray(), 3, false, new[] { l.Text }, new[] { l.Rule }, true))).ToList();
    public static string Line(Order o, Mark m)
    {
        int l = Math.Max(0, m?.Level ?? 0);
        var sb = new StringBuilder("[").Append(o.Id).Append("] ").Append(o.Levels[0]);
        for (int i = 1; i <= Math.Min(l, o.Levels.Length - 1); i++)
            sb.Append(' ').Append(o.Levels[i]);
        // The pointer to the note shows only once Level reaches the count of levels. With three
        // levels, Level 2 shows all of them and Level 3 adds "(see [[note]] rule n)".
        if (l >= o.Levels.Length)
            sb.Append(" (see [[").Append(o.Note).Append("]]").Append(o.Rules.Length > 0 ? " rule " + o.Rules[0] : "").Append(')');
        return sb.ToString();
    }
    /// <summary>Ranks an order for a run: weight, core, a wanted kind, promotion and hits count up, held runs count down.</summary>
    private static double Score(Order o, Mark m, HashSet<string> want)
        => o.Weight + (o.Core ? .5 : 0) + (o.Kinds.Any(k => k != "general" && want.Contains(k)) ? .3 : 0)
           + (m?.Promoted == true ? .5 : 0) + 1.5 * (m?.Hits ?? 0) - .25 * Math.Min(8, m?.Held ?? 0);
    public static List<(Order Order, string Line)> For(IEnumerable<string> kinds, LessonRun run = null)
    {
        // "general" is always wanted, so general orders are eligible for every task.
        var want = new HashSet<string>(kinds, StringComparer.OrdinalIgnoreCase) { "general" };
        var store = Load();
        var all = All(store);
        var given = new List<(Order Order, string Line)>();
        bool General(Order o) => !o.Kinds.Any(k => k != "general" && want.Contains(k));
        // Only weight-3 or promoted orders are offered. Ties keep listing order, pack before
        // local.
        var ranked = all.Select(o => (o, m: store.Orders.GetValueOrDefault(o.Id)))
            .Where(x => x.o.Kinds.Any(want.Contains) && (x.o.Weight == 3 || x.m?.Promoted == true))
            .OrderByDescending(x => Score(x.o, x.m, want)).ThenBy(x => all.IndexOf(x.o)).ToList();
        // At most MaxGeneral orders that match no wanted kind but "general"; the orders of the wanted kinds get the rest.
        int cut = MaxOrders - Math.Min(MaxGeneral, ranked.Count(x => General(x.o)));
        int chars = 0, generals = 0, extra = 0;
        foreach (var (o, m) in ranked)
        {
            // Proven orders can pass the kind caps but never MaxOrders or MaxChars, and they still
            // use up a slot.
            if (given.Count >= MaxOrders) break;
            bool generalOnly = General(o), proven = (m?.Hits ?? 0) > 0;   // an order with hits goes in beyond the caps
            if (!proven && (generalOnly ? generals >= MaxGeneral : extra >= cut)) continue;
            var line = Line(o, m);
            // Skipping instead of stopping lets a shorter, lower-ranked line still fit.
            if (chars + line.Length > MaxChars) continue;
            given.Add((o, line));
            chars += line.Length;
            if (generalOnly) generals++; else extra++;
        }
        // The given ids are what TracePrompt later lists as given this run.
        if (run != null)
            foreach (var (o, _) in given)
                run.GivenRules.Add(o.Id);
        return given;
    }
    public static string Prompt(IEnumerable<string> kinds, string role, LessonRun run = null)
    {
        var given = For(kinds, run);
        if (given.Count == 0) return "";
        var sb = new StringBuilder("\n\nSYDAVIK'S RULES OF THUMB (system 1, from its engineering notes) - follow them as given, without looking them up. For a decision they do not settle, read the topic note's rules of thumb (read_engineering_note with quick: true); read the whole note (system 2) only when those do not settle it or a value needs its source:\n");
        foreach (var (_, line) in given)
            sb.Append("- ").Append(line).Append('\n');
        if (role == "reviewer")
            sb.Append("Check the result against these too and name a broken one by its id.\n");
        return sb.ToString();
    }
    public static List<object> ForNote(string note, int max = 20)
        => All().Where(o => o.Note.Equals(note, StringComparison.OrdinalIgnoreCase)).Take(max)
           .Select(o => (object)new { id = o.Id, order = o.Levels[0], more = o.Levels.Skip(1).ToArray(), kinds = o.Kinds, rules = o.Rules, learned = o.Local }).ToList();
    /// <summary>Of one note's orders, the heaviest few by weight.</summary>
    public static List<string> Top(string note, int max = 3)
        => All().Where(o => o.Note.Equals(note, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(o => o.Weight).Take(max).Select(o => o.Levels[0]).ToList();
    // === The rules behind the rules ===
    // A rule of thumb leaves more out than it reads; the note rules it condenses are named on its `src:` line.
    /// <summary>A note's numbered rules under its <c>rules</c> header, keyed by rule number.</summary>
    public static Dictionary<int, string> NoteRules(string note)
    {
        var set = new Dictionary<int, string>();
        if (!EngineeringNotes.All().TryGetValue(note, out var text)) return set;
        bool under = false;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            if (raw.StartsWith("## "))
            {
                var l = raw;
                // Any heading with the word "rules" in any case opens a rules section, "## Rules
                // of thumb" included. Any other heading closes it.
                under = Regex.IsMatch(l[3..], @"\brules\b", RegexOptions.IgnoreCase);
                continue;
            }
            // Only unindented lines like "12. text" count.
            var m = under ? Regex.Match(raw, @"^(\d+)\.\s+(.+)$") : null;
            // If a number appears twice, the first text is kept.
            if (m?.Success == true && !set.ContainsKey(int.Parse(m.Groups[1].Value)))
                set[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value.Trim();
        }
        return set;
    }
    /// <summary>Words worth comparing - three letters and up, stop words left out.</summary>
    private static readonly HashSet<string> Stop = new() { "the", "and", "for", "with", "not", "was", "were", "are", "from", "that", "this", "each", "its", "but", "has", "have", "into", "only", "one", "all", "any" };
    /// <summary>
    /// For example, "The M6 bolt was loose" gives {bolt, loose}: "m6" is too short and "the" and
    /// "was" are stop words.
    /// </summary>
    private static HashSet<string> Words(string s)
        => Regex.Matches(s.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).Where(w => !Stop.Contains(w)).ToHashSet();
    /// <summary>One run's mistakes with the orders and note rules that might have covered them, as a prompt
    /// asking a model which mistakes the notes already covered.</summary>
    public static (string Prompt, List<LessonRun.Mistake> Mistakes)? TracePrompt(LessonRun run)
    {
        // Null tells the caller there is nothing to ask the model.
        if (!Available || run.Mistakes.Count == 0) return null;
        // Review mistakes come first, then back and forth, then the rest, with tool errors and
        // repeated failures last. The sort is stable and only 20 are kept. Their 1-based positions
        // are the numbers the model answers with.
        var mistakes = run.Mistakes.OrderBy(m => m.Kind == "review" ? 0 : m.Kind == "back_and_forth" ? 1 : m.Kind is "tool_error" or "repeated_failure" ? 3 : 2).Take(20).ToList();
        var pack = All();
        var given = pack.Where(o => run.GivenRules.Contains(o.Id)).ToList();
        var notes = new List<string>();
        foreach (var m in mistakes)
            foreach (var n in EngineeringNotes.SearchNames(m.Detail, 3))
                if (IsTopic(n) && !notes.Contains(n)) notes.Add(n);
        // Notes are kept in order of first appearance, up to three per mistake.
        notes = notes.Take(6).ToList();   // what the model is asked about; the orders come from the whole pack
        var mistakeWords = mistakes.SelectMany(m => Words(m.Detail)).ToHashSet();
        var sb = new StringBuilder();
        sb.Append("You keep SydaVik's RULES OF THUMB (its system 1): short orders distilled from its engineering notes (system 2). An AI mechanical ")
          .Append("engineer made the MISTAKES below in one run. For each mistake decide whether the engineering notes ALREADY covered it:\n")
          .Append("- covered by an order listed below (given this run or not) -> {\"mistake\": n, \"order\": \"RT x.y\"};\n")
          .Append("- covered by a numbered note rule listed below that no order carries -> {\"mistake\": n, \"note\": \"<note>\", \"rule\": N, ")
          .Append("\"order_text\": \"one imperative order of at most 20 words taken from that rule only\", \"kinds\": [\"drawing\"|\"part\"|\"assembly\"|\"motion\"|\"general\"]};\n")
          .Append("- not covered (a tool's mechanics, an app fault, something the notes do not say) -> leave it out.\n")
          .Append("Only trace a mistake when the order or rule really would have prevented it. Answer with compact JSON only, no explanation: {\"traces\": [...]}\n\n")
          .Append("TASK: ").Append(run.Request).Append("\nKINDS: ").Append(string.Join(", ", run.Kinds)).Append("\n\nMISTAKES:\n");
        for (int i = 0; i < mistakes.Count; i++)
            sb.Append(i + 1).Append(". (").Append(mistakes[i].Kind).Append(") ").Append(mistakes[i].Detail).Append('\n');
        sb.Append("\nORDERS GIVEN THIS RUN:\n");
        if (given.Count == 0) sb.Append("(none)\n");
        foreach (var o in given)
            sb.Append("- ").Append(o.Id).Append(" [").Append(o.Note).Append("] ").Append(string.Join(" ", o.Levels)).Append('\n');
        foreach (var n in notes)
        {
            sb.Append("\nNOTE ").Append(n).Append("\nits orders not given:\n");
            // The note match here is case-sensitive, unlike in ForNote.
            foreach (var o in pack.Where(o => o.Note == n && !run.GivenRules.Contains(o.Id)).Take(10))
                sb.Append("- ").Append(o.Id).Append(": ").Append(o.Levels[0]).Append('\n');
            var nr = NoteRules(n);
            // A rule sharing no word with the mistakes is left out. The five with the most shared
            // words are then printed in rule-number order.
            var rel = nr.Select(r => (r, hits: Words(r.Value).Count(mistakeWords.Contains))).Where(x => x.hits > 0)
                .OrderByDescending(x => x.hits).Take(5).OrderBy(x => x.r.Key);
            sb.Append("its rules closest to the mistakes:\n");
            foreach (var (r, _) in rel)
                sb.Append("rule ").Append(r.Key).Append(": ").Append(LessonRun.Cut(r.Value, 320)).Append('\n');
        }
        return (sb.ToString(), mistakes);
    }
    /// <summary>Whether a note is a topic note (not an MC/ note, a MOC, the index or a source listing).</summary>
    private static bool IsTopic(string n) => !n.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase) && !n.StartsWith("MC/", StringComparison.OrdinalIgnoreCase) && !n.StartsWith("MOC", StringComparison.OrdinalIgnoreCase) && !n.Equals("00 Index", StringComparison.OrdinalIgnoreCase);
    /// <summary>Which mistakes a consolidation answer says are already covered: a trace counts when it names
    /// an order, or a note and a rule.</summary>
    public static HashSet<LessonRun.Mistake> Covered(JsonObject traced, List<LessonRun.Mistake> mistakes)
    {
        var set = new HashSet<LessonRun.Mistake>();
        // Numbers out of 1 to the mistake count are skipped. A trace naming an order counts
        // whether or not that id exists, and repeats collapse in the set.
        foreach (var k in traced?["traces"] as JsonArray ?? new JsonArray())
            if (k is JsonObject t && int.TryParse(t["mistake"]?.ToString(), out var n) && n is >= 1 && n <= mistakes.Count
                && (t["order"] != null || (t["note"] != null && t["rule"] != null)))
                set.Add(mistakes[n - 1]);
        return set;
    }
    public sealed record Result(int Expanded, int Promoted, int Added, int Held, List<string> Changes);
    /// <summary>Learns from a run's trace: a given order that did not prevent its mistake shows a further level
    /// (or is held once all show), an order not given is promoted, and a note rule no order carries becomes a local order.</summary>
    public static Result Apply(LessonRun run, JsonObject traced, List<LessonRun.Mistake> mistakes)
    {
        var store = Load();
        var orders = All(store).ToDictionary(o => o.Id);
        int expanded = 0, promoted = 0, added = 0, held = 0;
        var changes = new List<string>();
        foreach (var k in traced?["traces"] as JsonArray ?? new JsonArray())
        {
            if (k is not JsonObject t || !int.TryParse(t["mistake"]?.ToString(), out var n) || n < 1 || n > (mistakes?.Count ?? 0)) continue;
            if (t["order"]?.ToString() is { } id && orders.TryGetValue(id, out var o))
            {
                var m = store.Orders.TryGetValue(id, out var had) ? had : store.Orders[id] = new Mark();
                m.Hits++; m.LastHit = DateTime.UtcNow;
                if (!run.GivenRules.Contains(id)) { if (!m.Promoted && o.Weight < 3) { m.Promoted = true; promoted++; changes.Add(id + " promoted"); } }
                else if (m.Level < o.Levels.Length) { m.Level++; expanded++; changes.Add(id + " expanded"); }
                else { m.Held++; held++; }
            }
            else if (t["note"]?.ToString() is { } note && int.TryParse(t["rule"]?.ToString(), out var rule) && t["order_text"]?.ToString() is { Length: > 0 } text)
            {
                var local = new LocalOrder { Id = "L" + (store.Local.Count + 1), Note = note, Rule = rule, Text = text, Because = mistakes[n - 1].Detail, Created = DateTime.UtcNow,
                    Kinds = (t["kinds"] as JsonArray)?.Select(x => x?.ToString()).Where(x => KindNames.Contains(x)).ToList() ?? new() };
                store.Local.Add(local); added++; changes.Add($"{local.Id} written from [[{note}]] rule {rule}");
            }
        }
        if (expanded + promoted + added + held > 0) Save(store);
        return new Result(expanded, promoted, added, held, changes);
    }
    /// <summary>Forget everything the agent has learned about rules of thumb (the pack stays).</summary>
    public static void Forget() { lock (Gate) { try { File.Delete(StatePath); } catch { } } }
}
