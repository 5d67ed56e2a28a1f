using System.Text;
using System.Text.Json;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Scored company conventions. Every drawing that is added contributes weighted evidence for its
/// parameters; the current convention for a parameter is whatever the engineer's drawings show most
/// of, in their own amounts - no rule is written, no keyword is guessed.
/// </summary>
public sealed class ConventionsDb
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Serialises file access across all instances in this process. In-memory changes do not take
    /// it.
    /// </summary>
    static readonly object Gate = new();

    public int Schema { get; set; } = 1;
    public const int CurrentSchema = 1;
    public DateTime Updated { get; set; }
    public List<DrawingRecord> Drawings { get; set; } = [];
    /// <summary>Key = canonical id ("tol.linear"). Everything seen, in order of first appearance.</summary>
    public Dictionary<string, ParamScore> Parameters { get; set; } = [];
    public Dictionary<string, ConfirmedValue> Confirmed { get; set; } = [];
    public PrimarySources Sources { get; set; } = new();
    public string ReportMarkdown { get; set; } = "";

    // ------------------------------------------------------------------ paths

    public static string Folder => Path.Combine(SettingsStore.Dir, "conventions");
    public static string DbPath => Path.Combine(Folder, "company-conventions.ravconv.json");
    /// <summary>The synthesised convention report - the artifact the engineer edits and promotes.</summary>
    public static string ReportPath => Path.Combine(Folder, "company-conventions.md");
    /// <summary>The programme's factual read of a library, held apart from the human report.</summary>
    public static string ParametersPath => Path.Combine(Folder, "company-conventions.parameters.md");

    // ------------------------------------------------------------------ IO

    public static ConventionsDb Load()
    {
        lock (Gate)
        {
            // Runs under the same lock. It does nothing once either the store or the report
            // exists.
            Migrate();
            try
            {
                if (File.Exists(DbPath))
                {
                    var db = JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(DbPath), Json);
                    // Save writes the report just after setting Updated, so the report's write
                    // time always trails Updated slightly. The 5-second margin keeps that from
                    // counting as a newer edit.
                    if (db is not null)
                    {
                        // The human report wins when it is newer (edited, or promoted from a draft).
                        if (File.Exists(ReportPath) && File.GetLastWriteTime(ReportPath) > db.Updated.AddSeconds(5))
                            db.ReportMarkdown = File.ReadAllText(ReportPath);
                        return db;
                    }
                }
            }
            catch
            {
                // A corrupt store must not silently become an empty knowledge base (that would look
                // like the programme forgot everything). Fall back to the backup.
                if (File.Exists(DbPath + ".bak"))
                {
                    // If the backup is unreadable too, its exception leaves the catch in place of
                    // the original.
                    var bak = JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(DbPath + ".bak"), Json);
                    if (bak is not null) return bak;
                }
                throw;
            }
            // No store yet: start empty but adopt an existing report.
            var fresh = new ConventionsDb();
            if (File.Exists(ReportPath)) fresh.ReportMarkdown = File.ReadAllText(ReportPath);
            return fresh;
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            // Set before serializing, so the stored Updated is the time Load compares the report
            // against.
            Updated = DateTime.Now;
            var tmp = DbPath + ".tmp";
            // Written to a temp file first, so an interrupted write never truncates the store.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
            // File.Replace swaps in the new file and keeps the previous one as .bak, which Load
            // falls back to. The first save has no previous file, so no backup exists until the
            // second.
            if (File.Exists(DbPath)) File.Replace(tmp, DbPath, DbPath + ".bak", ignoreMetadataErrors: true);
            else File.Move(tmp, DbPath);
            // The human-facing report is only rewritten by synthesis or an explicit edit - not by every drawing.
            if (ReportMarkdown.Length > 0) File.WriteAllText(ReportPath, ReportMarkdown, new UTF8Encoding(false));
            // The parameter table is cheap and always derivable, so keep it current.
            File.WriteAllText(ParametersPath, ParameterTable(), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// 0.5.1 moved the report from the installed "Knowledge" folder into %ProgramData%. If a report
    /// exists only in an old location (previous AppData shapes included), adopt it once.
    /// </summary>
    static void Migrate()
    {
        // Runs only when neither file exists, so an adopted report is never overwritten.
        if (File.Exists(DbPath) || File.Exists(ReportPath)) return;
        var candidates = new[]
        {
            Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\', '/')) ?? "", "Knowledge"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SwAssistant", "Knowledge"),
        };
        foreach (var older in candidates)
        {
            var md = Path.Combine(older, "company-conventions.md");
            if (!File.Exists(md)) continue;
            try
            {
                Directory.CreateDirectory(Folder);
                File.Copy(md, ReportPath);
                var side = Path.Combine(older, "company-conventions.sources.json");
                if (File.Exists(side))
                    File.Copy(side, Path.Combine(Folder, "company-conventions.sources-before-0.5.1.json"),
                        overwrite: true);
            }
            catch { /* programme files are never user data - a failed migration is not an error */ }
            // Stops at the first location holding a report, even if copying it failed.
            return;
        }
    }

    // ------------------------------------------------------------------ weighting

    const int HalfLifeYears = 5;
    const double PreliminaryFactor = 0.5;
    const double Floor = 0.25;

    /// <summary>Age weighting with a floor, plus the preliminary discount. Undated material weighs 1.</summary>
    public static double WeightOf(string? drawingDate, bool preliminary, DateTime? now = null)
    {
        var w = 1.0;
        var n = now ?? DateTime.Now;
        DateTime? when = null;
        if (DateTime.TryParseExact(drawingDate ?? "", ["yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "dd.MM.yyyy",
                "dd-MM-yyyy", "dd-MMM-yyyy", "yyyy-MM"], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)) when = d;
        else
        {
            var m = System.Text.RegularExpressions.Regex.Match(drawingDate ?? "", @"\b(19[5-9]\d|20\d\d)\b");
            // A date that only yields a year is placed mid-year. The pattern accepts 1950 to 2099,
            // so an unparsed string with no such year weighs 1.
            if (m.Success) when = new DateTime(int.Parse(m.Value), 7, 1);
        }
        if (when is { } date && date <= n)
            w = Math.Max(Floor, Math.Pow(0.5, (n - date).TotalDays / 365.25 / HalfLifeYears));
        // The preliminary discount applies after the floor, so a 10-year-old preliminary drawing
        // weighs 0.125.
        return preliminary ? w * PreliminaryFactor : w;
    }

    public static string Key(string? value)
    {
        // Lowercases and collapses runs of whitespace, so "Ra  3.2" and "ra 3.2" score as one
        // value. Keys are cut to 160 characters, so values that differ only beyond that share a
        // key.
        var s = string.Join(' ', (value ?? "").Trim().ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length > 160 ? s[..160] : s;
    }

    /// <summary>The ways a drawing counts as process evidence: each process alone, and the set.</summary>
    public static List<string> ScopesOf(IEnumerable<string> processes)
    {
        var ps = processes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().ToLowerInvariant())
            .Distinct().OrderBy(p => p).ToList();
        var scopes = new List<string>(ps);
        // For example, ["Milling", "turning", " "] gives "milling", "turning" and
        // "=milling+turning"; ["milling"] alone gives "milling" and "=milling". No processes gives
        // no scopes, so such a drawing adds to no per-process score.
        if (ps.Count > 0) scopes.Add("=" + string.Join("+", ps));
        return scopes;
    }

    /// <summary>
    /// Only the "=" keys, meaning each exact set of processes seen, including single-process sets.
    /// </summary>
    static IEnumerable<string> Combinations(ParamScore p) =>
        p.Values.Values.SelectMany(v => v.Scopes.Keys).Where(k => k.StartsWith('=')).Distinct().OrderBy(k => k);

    // ------------------------------------------------------------------ adding

    /// <summary>
    /// Record one already-extracted drawing. Re-processing a drawing (same SHA) replaces its record,
    /// so nothing is counted twice. The drawing's parameters are scored with its own age weight.
    /// Returns (parameters created, values created).
    /// </summary>
    public (int newParameters, int newValues) Add(DrawingRecord rec)
    {
        // The SHA length check keeps records with an empty SHA from replacing one another.
        if (Drawings.RemoveAll(d => d.Sha == rec.Sha && rec.Sha.Length > 0) > 0) Rescore();
        rec.Weight = WeightOf(rec.DrawingDate, rec.Preliminary);
        // Reset so the counts reflect only what this drawing added.
        rec.NewByGroup = [];
        var counted = Score(rec);
        Drawings.Add(rec);
        return counted;
    }

    (int newParameters, int newValues) Score(DrawingRecord rec)
    {
        int newParams = 0, newVals = 0;
        var scopes = ScopesOf(rec.Processes);
        foreach (var o in rec.Observations.Where(o => !string.IsNullOrWhiteSpace(o.Id) && !string.IsNullOrWhiteSpace(o.Value)))
        {
            var id = o.Id.Trim().ToLowerInvariant();
            var val = Key(o.Value);
            // "Not shown / N/A / none" is a reading, not a finish or a tolerance - storing it as the
            // value for a machining allowance let the weakest "not shown" drawing dethrone evidence
            // from 44 that had measured the allowance. Absence of information is never evidence.
            if (val is "not shown" or "n/a" or "none shown" or "unknown" or "not visible") continue;
            if (!Parameters.TryGetValue(id, out var p))
            {
                var definition = ConventionParameters.Find(id);
                // Uncatalogued parameters default to process-scoped and are flagged Extra. The
                // description falls back from catalogue to observation to the id.
                Parameters[id] = p = new ParamScore { Id = id, Description = definition?.Description ?? o.Description ?? id,
                    Scoped = definition?.Scoped ?? true, Extra = definition is null };
                newParams++;
                // NewByGroup counts new parameters and new values alike, so a drawing that
                // introduces a parameter adds 2 to its group: the parameter and its first value.
                // Saturation reads these counts.
                rec.NewByGroup[p.Group] = rec.NewByGroup.GetValueOrDefault(p.Group) + 1;
            }
            p.Count++;
            // Every observation adds the drawing weight to both the parameter and the value, so
            // the value weights sum to the parameter weight. Confidence relies on that.
            p.Weight += rec.Weight;
            if (!p.Values.TryGetValue(val, out var v))
            {
                var cap = id == "flow.notes_template" ? 4000 : 200;
                // The displayed text comes from the first drawing to show the value. It is capped
                // at 4000 characters for the notes template and 200 otherwise, independently of
                // the key length.
                p.Values[val] = v = new ValueScore { Display = o.Value.Trim().Length > cap ? o.Value.Trim()[..cap] : o.Value.Trim() };
                newVals++;
                rec.NewByGroup[p.Group] = rec.NewByGroup.GetValueOrDefault(p.Group) + 1;
            }
            v.Count++;
            v.Weight += rec.Weight;
            if (o.Evidence.Length > 0 && v.Examples.Count < 3 && !v.Examples.Contains(o.Evidence))
                v.Examples.Add(o.Evidence.Length > 200 ? o.Evidence[..200] : o.Evidence);
            // At most 25 drawing names are kept per value, with the drawing number preferred over
            // the file name.
            if (v.Drawings.Count < 25) v.Drawings.Add(rec.DrawingNumber.Length > 0 ? rec.DrawingNumber : rec.Name);
            foreach (var s in scopes) v.Scopes[s] = v.Scopes.GetValueOrDefault(s) + rec.Weight;
        }
        return (newParams, newVals);
    }

    /// <summary>Recompute every score from the stored drawings, oldest first so "new" counts stay meaningful.</summary>
    public void Rescore()
    {
        Parameters.Clear();
        // Oldest first, so the first drawing to show a parameter or value keeps the credit for it
        // in NewByGroup.
        foreach (var rec in Drawings.OrderBy(d => d.AddedAt))
        {
            // Age weighting is relative to NOW - a stored number goes stale the moment the month
            // changes, so it is recomputed here rather than trusted from when the drawing was added.
            rec.Weight = WeightOf(rec.DrawingDate, rec.Preliminary);
            rec.NewByGroup = [];
            Score(rec);
        }
    }

    /// <summary>Withdraw a drawing that should never have counted (wrong drawing added by mistake).</summary>
    public bool Remove(string sha)
    {
        // The stored copy goes too - a convention drawing is read-only reference, and leaving a
        // file behind for every mistake nobody admitted would fill the disk invisibly.
        foreach (var victim in Drawings.Where(d => d.Sha == sha))
            if (StoredPath(victim.Stored) is { } file)
                try { File.Delete(file); } catch { }
        var n = Drawings.RemoveAll(d => d.Sha == sha);
        // Scores are running sums with no per-drawing undo, so a removal has to rebuild them from
        // scratch.
        if (n > 0) Rescore();
        return n > 0;
    }

    /// <summary>Mark a drawing as a reference example the engineer points at by name. Max 4 - these are
    /// handed to a model every time, and a model cannot tell reference apart from instruction, so more
    /// than a handful would read as authority.</summary>
    /// <returns>Null on success, or the reason it could not be pinned.</returns>
    public string? Pin(string sha, bool pinned)
    {
        var r = Drawings.FirstOrDefault(x => x.Sha == sha);
        if (r is null) return "That drawing is not in the conventions any more.";
        // The limit only applies when newly pinning. Re-pinning a pinned drawing, or unpinning, is
        // always allowed.
        if (pinned && !r.Pinned && Drawings.Count(x => x.Pinned) >= MaxPinnedReferences)
            return $"Up to {MaxPinnedReferences} reference drawings - unpin one first.";
        // Pinning requires the stored copy to exist on disk. Unpinning does not.
        if (pinned && (StoredPath(r.Stored) is not { } stored || !File.Exists(stored)))
            return "MightyCad has no copy of this drawing - add it again and learn, then pin it.";
        r.Pinned = pinned;
        return null;
    }

    /// <summary>An engineer-confirmed value always wins, and is never re-scored away.</summary>
    public void Confirm(string id, string value, string note = "")
    {
        id = id.Trim().ToLowerInvariant();
        // An empty or whitespace value withdraws the confirmation.
        if (string.IsNullOrWhiteSpace(value)) { Confirmed.Remove(id); return; }
        // At is compared by Import to decide which confirmation is newer.
        Confirmed[id] = new ConfirmedValue { Value = value.Trim(), By = Environment.UserName, At = DateTime.Now, Note = note };
    }

    // ------------------------------------------------------------------ the rule

    /// <summary>
    /// The convention for a parameter: the engineer's confirmed value, else the most-common value,
    /// preferred within the process that applies when several see it.
    /// </summary>
    public (string? value, string basis) Rule(ParamScore p, string? scope = null)
    {
        // A confirmed value is returned for every scope, ahead of any scoring.
        if (Confirmed.TryGetValue(p.Id, out var c)) return (c.Value, "confirmed by " + c.By);
        IEnumerable<ValueScore> values = p.Values.Values;
        var total = p.Weight;
        if (scope is not null)
        {
            // A bare process name becomes an exact-set key such as "=milling" when any value has
            // drawings with that process alone. Otherwise it stays bare and counts every drawing
            // that lists milling among others. For example, a turning-only library asked for
            // "milling" still reads the bare key.
            if (!scope.StartsWith('=') && p.Values.Values.Any(v => v.Scopes.ContainsKey("=" + scope)))
                scope = "=" + scope; // a drawing showing two processes counts for each of them
            values = values.Where(v => v.Scopes.ContainsKey(scope));
            total = values.Sum(v => v.Scopes[scope]);
            var winner = values.OrderByDescending(v => v.Scopes[scope]).FirstOrDefault();
            if (winner is not null && total > 0)
                return (winner.Display, $"{winner.Scopes[scope] / total:P0} of {scope.TrimStart('=')}");
            return (null, "not seen");
        }
        var top = p.Top;
        // The unscoped rule needs at least 3 drawings and a top value with at least 60% of the
        // weight. For example, 2.0 against 1.0 gives 67% and passes.
        if (top is not null && p.Count >= 3 && p.Confidence >= 0.60)
            return (top.Display, $"{p.Confidence:P0}, {p.Count} drawings");
        return (null, p.Count < 3 ? "thin evidence" : "conflicting");
    }

    /// <summary>Parameters where the library genuinely disagrees - the only questions worth asking.</summary>
    public IEnumerable<ParamScore> OpenQuestions() => Parameters.Values
        .Where(p => !Confirmed.ContainsKey(p.Id) && p.Count >= 3 && p.Confidence < 0.60 && !ScopeExplains(p))
        .OrderByDescending(p => p.Weight);

    /// <summary>
    /// A disagreement between processes is not an open question - each process is internally
    /// consistent, and the split between them is a fact about the library.
    /// </summary>
    public bool ScopeExplains(ParamScore p)
    {
        if (!p.Scoped) return false;
        var combos = Combinations(p).ToList();
        // A single process set cannot explain a split, so at least two are required.
        if (combos.Count < 2) return false;
        return combos.All(s =>
        {
            var sv = p.Values.Values.Where(v => v.Scopes.ContainsKey(s)).ToList();
            var t = sv.Sum(v => v.Scopes[s]);
            // Each exact process set must have one value holding at least 75% of its weight. For
            // example, milling at 3.0 against 0.5 (86%) passes, but turning at 2.0 against 1.0
            // (67%) makes the whole parameter fail.
            return t > 0 && sv.Max(v => v.Scopes[s]) / t >= 0.75;
        });
    }

    /// <summary>Have recent drawings said anything new, parameter by parameter?</summary>
    public Dictionary<string, (double share, bool done)> Saturation()
    {
        // The recent window is the last fifth of drawings by AddedAt, but never fewer than 5. For
        // example, 100 drawings give 20.
        var recent = Drawings.OrderBy(d => d.AddedAt).TakeLast(Math.Max(5, Drawings.Count / 5)).ToList();
        var groups = Parameters.Values.Select(p => p.Group).Distinct();
        return groups.ToDictionary(g => g, g =>
        {
            // With no drawings the share is 1, so nothing reads as saturated.
            var share = recent.Count == 0 ? 1 : (double)recent.Sum(d => d.NewByGroup.GetValueOrDefault(g)) / recent.Count;
            // A group counts as saturated only with at least 10 drawings and fewer than 0.2 new
            // parameters or values per recent drawing.
            return (Math.Round(share, 2), done: Drawings.Count >= 10 && share < 0.2);
        });
    }

    // ------------------------------------------------------------------ outputs

    /// <summary>The parameter table - a factual artifact kept separate from the human report.</summary>
    public string ParameterTable(string? groupFilter = null)
    {
        var sb = new StringBuilder("# Company conventions - scored parameters\n\n");
        sb.Append($"{Drawings.Count} drawings, {Parameters.Count} parameters ({Parameters.Values.Count(p => p.Extra)} learned beyond the catalogue), {Confirmed.Count} confirmed by the engineer. Score = weighted appearances (newer drawings weigh more).\n");
        foreach (var g in Parameters.Values.Where(p => groupFilter is null || p.Group.Contains(groupFilter, StringComparison.OrdinalIgnoreCase)).GroupBy(p => p.Group).OrderBy(g => g.Key))
        {
            sb.Append($"\n## {g.Key}\n| parameter | convention | basis | score | variants |\n|---|---|---|---|---|\n");
            foreach (var p in g.OrderByDescending(p => p.Weight))
            {
                var (rule, basis) = Rule(p);
                // When a rule exists its winner is already in the convention column, so it is
                // skipped among the variants.
                var variants = string.Join("; ", p.Values.Values.OrderByDescending(v => v.Weight).Skip(rule is null ? 0 : 1).Take(4).Select(v => $"{Cell(v.Display)} ({v.Count})"));
                if (p.Scoped && ScopeExplains(p))
                    variants = "by process: " + string.Join("; ", Combinations(p).Select(s => $"{s.TrimStart('=')} → {Cell(Rule(p, s).value ?? "?")}"));
                sb.Append($"| `{p.Id}`{(p.Extra ? " *" : "")} {Cell(p.Description)} | {Cell(rule ?? "—")} | {basis} | {p.Weight:0.#} ({p.Count}) | {variants} |\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>The evidence block handed to the model when the company report is re-synthesised.</summary>
    public string SynthesisInput()
    {
        var sb = new StringBuilder();
        var kinds = Drawings.GroupBy(d => d.Kind.Length > 0 ? d.Kind : "unknown").Select(g => $"{g.Key} {g.Count()}");
        var procs = Drawings.GroupBy(d => string.Join("+", d.Processes.OrderBy(p => p))).Select(g => $"{(g.Key.Length > 0 ? g.Key : "unknown")} {g.Count()}");
        sb.Append($"DRAWINGS: {Drawings.Count}. Kinds: {string.Join(", ", kinds)}. Processes (as read from each drawing): {string.Join(", ", procs)}.\n");
        if (Sources.Template.Length > 0 || Sources.SheetFormat.Length > 0)
            sb.Append($"PRIMARY SOURCES: template {Sources.Template}, sheet format {Sources.SheetFormat}.\n");
        foreach (var nb in Sources.NoteBlocks) sb.Append($"COMPANY NOTE BLOCK '{nb.Name}' (verbatim):\n{nb.Text}\n");
        if (Confirmed.Count > 0) sb.Append("CONFIRMED BY THE ENGINEER (always wins):\n" + string.Join("\n", Confirmed.Select(c => $"- {c.Key} = {c.Value.Value}{(c.Value.Note.Length > 0 ? " (" + c.Value.Note + ")" : "")}")) + "\n");
        sb.Append("\nPARAMETERS (id | weighted share of each value, count, example; per-process split where it differs):\n");
        // Parameters seen on a single drawing are left out unless they are Extra.
        foreach (var p in Parameters.Values.Where(p => p.Count >= 2 || p.Extra).OrderBy(p => p.Id))
        {
            // The 1e-9 lower bound keeps a zero-weight parameter from dividing by zero.
            var variants = string.Join(" | ", p.Values.Values.OrderByDescending(v => v.Weight).Take(4)
                .Select(v => $"'{v.Display}' {v.Weight / Math.Max(1e-9, p.Weight):P0} x{v.Count}{(v.Examples.Count > 0 ? " e.g. «" + v.Examples[0] + "»" : "")}"));
            sb.Append($"- {p.Id} [{p.Description}]: {variants}");
            if (p.Scoped && p.Values.Count > 1)
            {
                var byProc = Combinations(p).Select(s => $"{s.TrimStart('=')}→'{Rule(p, s).value}'");
                sb.Append($" || by process: {string.Join(", ", byProc)}");
            }
            sb.Append('\n');
        }
        var open = OpenQuestions().Take(25).ToList();
        if (open.Count > 0)
            sb.Append("\nCONFLICTS (no clear majority, not explained by process):\n" + string.Join("\n", open.Select(p =>
                "- " + p.Id + ": " + string.Join(" / ", p.Values.Values.OrderByDescending(v => v.Weight).Take(4).Select(v => $"'{v.Display}' x{v.Count}")))) + "\n");
        return sb.ToString();
    }

    /// <summary>
    /// Keeps a value from breaking a markdown table row.
    /// </summary>
    internal static string Cell(string s) => s.Replace("|", "/").Replace("\n", " ");

    public object Summary() => new
    {
        drawings = Drawings.Count, parameters = Parameters.Count,
        learned = Parameters.Values.Count(p => p.Extra),
        rules = Parameters.Values.Count(p => Rule(p).value is not null),
        flow = DrawingFlow.From(this).Summary(),
        // What the engineer is currently pointing the model at - the proof that references are
        // actually in circulation rather than merely recorded.
        references = Drawings.Where(d => StoredPath(d.Stored) is { } stored && File.Exists(stored))
            .OrderByDescending(d => d.Pinned).ThenBy(d => d.DrawingNumber.Length > 0 ? d.DrawingNumber : d.Name)
            .Select(d => new
            {
                sha = d.Sha,
                number = d.DrawingNumber.Length > 0 ? d.DrawingNumber : d.Name,
                title = d.Title,
                kind = d.Kind.Replace('_', ' '),
                processes = string.Join(" + ", d.Processes),
                pinned = d.Pinned,
                file = StoredPath(d.Stored),
            }),
        pinMax = MaxPinnedReferences,
        confirmed = Confirmed.Count,
        open = OpenQuestions().Take(30).Select(p => new { id = p.Id, description = p.Description, count = p.Count,
            options = p.Values.Values.OrderByDescending(v => v.Weight).Take(5).Select(v => new { value = v.Display, count = v.Count }) }),
        saturation = Saturation().OrderBy(kv => kv.Key).Select(kv => new { group = kv.Key, per_drawing = kv.Value.share, saturated = kv.Value.done }),
        processes = Drawings.GroupBy(d => string.Join("+", d.Processes.OrderBy(p => p)))
            .Select(g => new { processes = g.Key.Length > 0 ? g.Key : "unknown", count = g.Count() }),
        path = DbPath,
    };

    /// <summary>
    /// The drawings themselves, copied once at learn time and never touched again. A pin, a
    /// process and the Process Flows guidance read all three, and the guidance is only as good
    /// as what can still be opened after the source file moved. Never under the user's
    /// Downloads - that is their landing place, not a place the programme may keep things.
    /// </summary>
    public static string DrawingsFolder => Path.Combine(Folder, "drawings");

    /// <summary>The full path of a stored drawing, or null when the name is not a plain file name.</summary>
    static string? StoredPath(string stored) =>
        stored.Length > 0 && stored != "." && stored != ".." && stored == Path.GetFileName(stored)
            ? Path.Combine(DrawingsFolder, stored)
            : null;

    /// <summary>
    /// How many reference drawings the engineer can point at. Both halves of the limit are
    /// evidence-based rather than arbitrary: four is as many as a drawing master actually names
    /// in one mail, and a model given a handful of examples treats them as examples rather than
    /// as further instruction telling it what not to do. The reference travels only with a
    /// process, so this bounds a set that is already narrow.
    /// </summary>
    public const int MaxPinnedReferences = 4;

    public static void Export(string target)
    {
        lock (Gate)
        {
            if (!File.Exists(DbPath)) throw new InvalidOperationException("No conventions learned yet.");
            File.Copy(DbPath, target, overwrite: true);
        }
    }

    public int Import(ConventionsDb other)
    {
        int added = 0;
        // Incoming drawings are matched by SHA only, and a local record with the same SHA is kept.
        foreach (var d in other.Drawings.Where(d => Drawings.All(x => x.Sha != d.Sha)))
        { Drawings.Add(d); added++; }
        // The other person's confirmations win where they are the same decision, because the
        // whole point of two files is that knowledge did not live in one head to start with.
        foreach (var c in other.Confirmed)
            if (!Confirmed.TryGetValue(c.Key, out var mine) || mine.At < c.Value.At)
                Confirmed[c.Key] = c.Value;
        // The other report is taken only when that file was saved later and has one.
        if (other.Updated > Updated && other.ReportMarkdown.Length > 0) ReportMarkdown = other.ReportMarkdown;
        // Primary sources are filled only where this library has none. Note blocks are merged by
        // name.
        if (Sources.Template.Length == 0) Sources.Template = other.Sources.Template;
        if (Sources.SheetFormat.Length == 0) Sources.SheetFormat = other.Sources.SheetFormat;
        foreach (var nb in other.Sources.NoteBlocks.Where(nb => Sources.NoteBlocks.All(x => x.Name != nb.Name)))
            Sources.NoteBlocks.Add(nb);
        // Imported drawings are not yet scored, and every weight is recomputed against the current
        // date.
        Rescore();
        return added;
    }

    /// <summary>
    /// A file holding JSON null is rejected here, and malformed JSON throws from the deserializer.
    /// </summary>
    public static ConventionsDb ReadFile(string path) =>
        JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(path), Json)
        ?? throw new InvalidOperationException("Not a MightyCad conventions file.");

    // ------------------------------------------------------------------ records

    public sealed class Observation
    {
        public string Id { get; set; } = "";
        public string Value { get; set; } = "";
        public string Evidence { get; set; } = "";
        public string? Description { get; set; }
    }

    public sealed class DrawingRecord
    {
        public string Name { get; set; } = "";
        public string Sha { get; set; } = "";
        public string DrawingNumber { get; set; } = "";
        public string Title { get; set; } = "";
        public string Revision { get; set; } = "";
        public string DrawingDate { get; set; } = "";
        public string Kind { get; set; } = "";
        public List<string> Processes { get; set; } = [];
        public string ProcessEvidence { get; set; } = "";  // why these processes - auditable, like every convention here
        public bool Preliminary { get; set; }
        public bool Pinned { get; set; } // an engineer-marked reference example worth showing the model directly
        /// <summary>
        /// Overwritten by Add and Rescore from the drawing date and preliminary flag.
        /// </summary>
        public double Weight { get; set; } = 1;
        public DateTime AddedAt { get; set; }
        public List<Observation> Observations { get; set; } = [];
        public Dictionary<string, int> NewByGroup { get; set; } = [];
        /// <summary>File name under DrawingsFolder. Empty on drawings learned before 0.6.6 - those
        /// still score, but there is nothing to open for them until they are learned again.</summary>
        public string Stored { get; set; } = "";
    }

    public sealed class ParamScore
    {
        public string Id { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Scoped { get; set; } // vary by process (surface finish) rather than by drawing (drawn dates)
        public bool Extra { get; set; } // learned without a catalogue entry - flagged for human review
        public int Count { get; set; }
        public double Weight { get; set; }
        public Dictionary<string, ValueScore> Values { get; set; } = [];

        [System.Text.Json.Serialization.JsonIgnore]
        public string Group => Id.Contains('.') ? Id[..Id.IndexOf('.')] : Id;
        [System.Text.Json.Serialization.JsonIgnore]
        public ValueScore? Top => Values.Values.OrderByDescending(v => v.Weight).FirstOrDefault();
        [System.Text.Json.Serialization.JsonIgnore]
        public double Confidence => Weight > 0 && Top is not null ? Top.Weight / Weight : 0;
    }

    public sealed class ValueScore
    {
        public string Display { get; set; } = "";
        public int Count { get; set; }
        public double Weight { get; set; }
        public List<string> Examples { get; set; } = [];
        public List<string> Drawings { get; set; } = [];
        /// <summary>
        /// Keys are those from ScopesOf. Each holds the summed weight of the drawings in that
        /// scope.
        /// </summary>
        public Dictionary<string, double> Scopes { get; set; } = [];
    }

    public sealed class ConfirmedValue
    {
        public string Value { get; set; } = "";
        public string By { get; set; } = "";
        public DateTime At { get; set; }
        public string Note { get; set; } = "";
    }

    public sealed class PrimarySources
    {
        public string Template { get; set; } = "";
        public string SheetFormat { get; set; } = "";
        public List<NoteBlock> NoteBlocks { get; set; } = [];
    }

    public sealed class NoteBlock
    {
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
