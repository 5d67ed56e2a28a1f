using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// The company's own drawing conventions, learned from its drawings. Instead of a
/// "first reading wins" rule, every observation is counted: each parameter knows how many
/// times each value appeared, in which drawings, under which process tags, and how old the
/// drawing was. In reading, the answer is the weighted-majority value with its support;
/// conflicting conventions therefore surface as several values with their shares instead
/// of a forced verdict. Confirmed values always win and never decay.
/// </summary>
public sealed class ConventionsDb {
  public const int CurrentSchema = 1;

  private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
  private static readonly object Gate = new();

  public int Schema { get; set; } = CurrentSchema;
  public DateTime Updated { get; set; }
  public List<DrawingRecord> Drawings { get; set; } = [];
  public Dictionary<string, ParamScore> Parameters { get; set; } = new();
  public Dictionary<string, ConfirmedValue> Confirmed { get; set; } = new();
  public PrimarySources Sources { get; set; } = new();
  public string ReportMarkdown { get; set; } = "";

  static internal string Cell(string s) { return s.Replace("|", "/").Replace("\n", " "); }

  public static string Folder => Path.Combine(SettingsStore.Dir, "conventions");
  public static string DbPath => Path.Combine(Folder, "company-conventions.ravconv.json");
  public static string ReportPath => Path.Combine(Folder, "company-conventions.md");
  public static string ParametersPath => Path.Combine(Folder, "company-conventions.parameters.md");

  public static ConventionsDb Load() {
    lock (Gate) {
      Migrate();
      try {
        if (File.Exists(DbPath)) {
          var loaded = JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(DbPath), Json);
          if (loaded is not null) {
            // An engineer may have edited the report directly; adopt it.
            if (File.Exists(ReportPath) && File.GetLastWriteTime(ReportPath) > loaded.Updated.AddSeconds(5))
              loaded.ReportMarkdown = File.ReadAllText(ReportPath);
            return loaded;
          }
        }
      } catch {
        // If the main file cannot be read or parsed, fall back to the copy that File.Replace kept
        // on the previous save. Without a readable backup the original exception is rethrown.
        var bak = DbPath + ".bak";
        if (File.Exists(bak)) {
          var loaded = JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(bak), Json);
          if (loaded is not null) return loaded;
        }
        throw;
      }
      // No database file yet: start empty, but keep a report that already exists, such as one
      // adopted by Migrate.
      var db = new ConventionsDb();
      if (File.Exists(ReportPath)) db.ReportMarkdown = File.ReadAllText(ReportPath);
      return db;
    }
  }

  public void Save() {
    lock (Gate) {
      Directory.CreateDirectory(Folder);
      Updated = DateTime.Now;
      var tmp = DbPath + ".tmp";
      File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
      // The new content is written to a temporary file first and then swapped in, so a crash
      // mid-write never leaves a half-written database. The previous file becomes the .bak that
      // Load falls back to.
      if (File.Exists(DbPath)) File.Replace(tmp, DbPath, DbPath + ".bak", ignoreMetadataErrors: true);
      else File.Move(tmp, DbPath);
      // An empty report never overwrites the report file on disk.
      if (ReportMarkdown.Length > 0) File.WriteAllText(ReportPath, ReportMarkdown, new UTF8Encoding(false));
      File.WriteAllText(ParametersPath, ParameterTable(), new UTF8Encoding(false));
    }
  }

  // ------------------------------------------------------------------------------ migrate ---
  // From 0.4: the report lived in Knowledge/ (product folder). Adopt it.

  static void Migrate() {
    // Migration runs only while neither the database nor the report exists. Once either is
    // present, the legacy folders are never consulted again.
    if (File.Exists(DbPath) || File.Exists(ReportPath)) return;
    string[] legacy = [
      Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\', '/')) ?? "", "Knowledge"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SwAssistant", "Knowledge"),
    ];
    foreach (var dir in legacy) {
      var md = Path.Combine(dir, "company-conventions.md");
      if (!File.Exists(md)) continue;
      try {
        Directory.CreateDirectory(Folder);
        // overwrite is false, so an existing report is never replaced. Any failure leaves the
        // database to start empty.
        File.Copy(md, ReportPath, overwrite: false);
        var sources = Path.Combine(dir, "company-conventions.sources.json");
        if (File.Exists(sources))
          File.Copy(sources, Path.Combine(Folder, "company-conventions.sources-before-0.5.1.json"), overwrite: true);
      } catch { /* start empty */ }
      // Only the first legacy folder that has a report is adopted.
      return;
    }
  }

  // ------------------------------------------------------------------------------ weight ---

  /// <summary>A drawing's weight by age (half-life 5 years, never below 0.25); a preliminary
  /// drawing counts at half weight.</summary>
  public static double WeightOf(string? drawingDate, bool preliminary, DateTime? now = null) {
    double w = 1.0;
    var today = now ?? DateTime.Now;
    DateTime? date = null;
    if (DateTime.TryParseExact(drawingDate ?? "", ["yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "dd.MM.yyyy",
        "dd-MM-yyyy", "dd-MMM-yyyy", "yyyy-MM"], System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var d)) date = d;
    else {
      var y = Regex.Match(drawingDate ?? "", @"\b(19[5-9]\d|20\d\d)\b");
      // A bare year such as "2012" is dated 1 July, the middle of the year. Years outside
      // 1950-2099 are not matched and the drawing keeps full weight.
      if (y.Success) date = new DateTime(int.Parse(y.Value), 7, 1);
    }
    // Undated and future-dated drawings keep weight 1.0.
    if (date is { } dt && dt <= today)
      w = Math.Max(0.25, Math.Pow(0.5, (today - dt).TotalDays / 365.25 / 5.0));
    // A preliminary 5-year-old drawing therefore weighs 0.25, and an old preliminary one can drop
    // to 0.125.
    return preliminary ? w * 0.5 : w;
  }

  /// <summary>Normalise a value for the tally: lowercase, collapsed whitespace, at most 160 characters.
  /// The display form is kept separately.</summary>
  public static string Key(string value) {
    // Example: "  Ra   3.2 " becomes "ra 3.2". Null becomes the empty key.
    var s = string.Join(' ', (value ?? "").Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    return s.Length > 160 ? s[..160] : s;
  }

  // ------------------------------------------------------------------------------- scopes ---

  /// <summary>Process tags grouped: each component is a scope, and so is the exact combination.</summary>
  public static List<string> ScopesOf(IEnumerable<string> processes) {
    var tags = processes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().ToLowerInvariant())
      .Distinct().OrderBy(p => p).ToList();
    var scopes = new List<string>(tags);
    // Example: ["Turning", "hardsoft"] gives "hardsoft", "turning" and "=hardsoft+turning". A
    // drawing with no tags gets no scopes at all.
    if (tags.Count > 0) scopes.Add("=" + string.Join("+", tags));
    return scopes;
  }

  /// <summary>
  /// Only the "=" keys, meaning exact process combinations, are returned, each once and in sorted
  /// order.
  /// </summary>
  static IEnumerable<string> Combinations(ParamScore p) =>
    p.Values.Values.SelectMany(v => v.Scopes.Keys).Where(k => k.StartsWith("=")).Distinct().OrderBy(k => k);

  // ------------------------------------------------------------------------------ counting ---

  public (int NewParams, int NewValues) Add(DrawingRecord rec) {
    if (Drawings.RemoveAll(d => d.Sha == rec.Sha && rec.Sha.Length > 0) > 0) Rescore(); // same file again: replace, do not double count
    // The weight is computed against the current time, which is why Rescore recomputes it.
    rec.Weight = WeightOf(rec.DrawingDate, rec.Preliminary);
    rec.NewByGroup = new();
    var (np, nv) = Score(rec);
    Drawings.Add(rec);
    return (np, nv);
  }

  (int np, int nv) Score(DrawingRecord rec) {
    int np = 0, nv = 0;
    var scopes = ScopesOf(rec.Processes);
    foreach (var obs in rec.Observations) {
      // An observation with no id or no value is ignored and counts toward nothing.
      if (string.IsNullOrWhiteSpace(obs.Id) || string.IsNullOrWhiteSpace(obs.Value)) continue;
      var id = obs.Id.Trim().ToLowerInvariant();
      var key = Key(obs.Value);
      // Placeholder readings are dropped, so "not shown" never becomes a competing convention.
      if (key is "not shown" or "n/a" or "none shown" or "unknown" or "not visible") continue;
      if (!Parameters.TryGetValue(id, out var p)) {
        var entry = ConventionParameters.Find(id);
        p = Parameters[id] = new ParamScore {
          Id = id, Description = entry?.Description ?? obs.Description ?? id,
          // The catalogue's judgement on whether the process is the axis; an unknown
          // parameter gets the benefit of doubt.
          Scoped = entry?.Scoped ?? true, Extra = entry is null,
        };
        np++;
        // A new parameter's first value is also new, so that observation adds 2 to its group's
        // novelty count.
        rec.NewByGroup[p.Group] = rec.NewByGroup.GetValueOrDefault(p.Group) + 1;
      }
      p.Count++; p.Weight += rec.Weight;
      if (!p.Values.TryGetValue(key, out var vs)) {
        // Display keeps the first spelling read, trimmed and capped at 200 characters. Later
        // variants differing only in case or spacing share its key.
        vs = p.Values[key] = new ValueScore { Display = obs.Value.Trim().Length > 200 ? obs.Value.Trim()[..200] : obs.Value.Trim() };
        nv++;
        rec.NewByGroup[p.Group] = rec.NewByGroup.GetValueOrDefault(p.Group) + 1;
      }
      vs.Count++; vs.Weight += rec.Weight;
      if (obs.Evidence.Length > 0 && vs.Examples.Count < 3 && !vs.Examples.Contains(obs.Evidence))
        vs.Examples.Add(obs.Evidence.Length > 200 ? obs.Evidence[..200] : obs.Evidence);
      // Only the first 25 drawings are listed; Count and Weight keep counting past that.
      if (vs.Drawings.Count < 25) vs.Drawings.Add(rec.DrawingNumber.Length > 0 ? rec.DrawingNumber : rec.Name);
      foreach (var s in scopes) vs.Scopes[s] = vs.Scopes.GetValueOrDefault(s) + rec.Weight;
    }
    return (np, nv);
  }

  /// <summary>Recompute every score from the stored drawings (after removal, since decay depends on now).</summary>
  public void Rescore() {
    Parameters.Clear();
    // Replaying in AddedAt order reproduces the original first-seen Display texts and the
    // per-drawing novelty counts used by Saturation.
    foreach (var rec in Drawings.OrderBy(d => d.AddedAt)) {
      rec.Weight = WeightOf(rec.DrawingDate, rec.Preliminary);
      rec.NewByGroup = new();
      Score(rec);
    }
  }

  public bool Remove(string sha) {
    var n = Drawings.RemoveAll(d => d.Sha == sha);
    if (n > 0) Rescore();
    return n > 0;
  }

  public void Confirm(string id, string value, string note = "") {
    id = id.Trim().ToLowerInvariant();
    // An empty value withdraws a confirmation instead of storing an empty one.
    if (string.IsNullOrWhiteSpace(value)) { Confirmed.Remove(id); return; }
    Confirmed[id] = new ConfirmedValue {
      Value = value.Trim(), By = Environment.UserName, At = DateTime.Now, Note = note,
    };
  }

  // -------------------------------------------------------------------------------- reading ---

  /// <summary>The company convention for one parameter: confirmed value wins; otherwise the
  /// weighted majority with its support. Conflicting or too thin - no verdict.</summary>
  public (string? value, string basis) Rule(ParamScore p, string? scope = null) {
    // A confirmed value wins in every scope and is never weighed against the observations.
    if (Confirmed.TryGetValue(p.Id, out var conf)) return (conf.Value, "confirmed by " + conf.By);
    var pool = p.Values.Values as IEnumerable<ValueScore>;
    var total = p.Weight;
    if (scope is not null) {
      // bare component: the combination that carries it
      if (!scope.StartsWith("=") && p.Values.Values.Any(v => v.Scopes.ContainsKey("=" + scope))) scope = "=" + scope;
      pool = pool.Where(v => v.Scopes.ContainsKey(scope));
      total = pool.Sum(v => v.Scopes[scope]);
      // The share is the best value's weight within that scope divided by the scope's total
      // weight.
      var best = pool.OrderByDescending(v => v.Scopes[scope]).FirstOrDefault();
      // no observations in this scope: no basis
      return best is null || total <= 0 ? (null, "not seen") : (best.Display, $"{best.Scopes[scope] / total:P0} of {scope.TrimStart('=')}");
    }
    var top = p.Top;
    // A verdict needs at least 3 drawings and a top share of at least 60 %. Example: weights 2.1
    // against 0.9 give 70 %, which is a verdict; 1.5 against 1.5 give 50 %, which is reported as
    // conflicting.
    if (top is null || p.Count < 3 || p.Confidence < 0.6)
      return (null, p.Count < 3 ? "thin evidence" : "conflicting");
    return (top.Display, $"{p.Confidence:P0}, {p.Count} drawings");
  }

  /// <summary>Parameters the company appears to do two ways, or that no single process explains. Best
  /// evidence first. A split fully explained by the process tag has no question in it.</summary>
  public IEnumerable<ParamScore> OpenQuestions() =>
    Parameters.Values.Where(p => !Confirmed.ContainsKey(p.Id) && p.Count >= 3 && p.Confidence < 0.6
      && !ScopeExplains(p)).OrderByDescending(p => p.Weight);

  /// <summary>Across at least two process combinations, does one value hold ≥75 % of each combination's weight?</summary>
  public bool ScopeExplains(ParamScore p) {
    if (!p.Scoped) return false; // the process is not the axis; nothing is explained that way
    var combos = Combinations(p).ToList();
    // A single combination cannot show that the process separates the values.
    if (combos.Count < 2) return false;
    return combos.All(s => {
      var pool = p.Values.Values.Where(v => v.Scopes.ContainsKey(s)).ToList();
      var t = pool.Sum(v => v.Scopes[s]);
      // Example: under "=milling" 0.8 of 1.0 goes to one value, and under "=turning" 0.9 of 1.2
      // goes to another. Both shares are at least 75 %, so the process explains the split.
      return t > 0 && pool.Max(v => v.Scopes[s]) / t >= 0.75;
    });
  }

  /// <summary>Per group: new parameters and values per drawing over the most recent drawings (at least 5, or a fifth of all).</summary>
  public Dictionary<string, (double rate, bool saturated)> Saturation() {
    // Example: 40 drawings gives the latest 8; with fewer than 5, all drawings are used.
    var recent = Drawings.OrderBy(d => d.AddedAt).TakeLast(Math.Max(5, Drawings.Count / 5)).ToList();
    var groups = Parameters.Values.Select(p => p.Group).Distinct();
    return groups.ToDictionary(g => g, g => {
      // The rate counts new parameters plus new values per recent drawing, as recorded in
      // NewByGroup.
      double rate = recent.Count == 0 ? 1 : (double)recent.Sum(d => d.NewByGroup.GetValueOrDefault(g)) / recent.Count;
      // Under 10 drawings a group is never reported as saturated, however low its rate.
      return (Math.Round(rate, 2), Drawings.Count >= 10 && rate < 0.2);
    });
  }

  public string ParameterTable(string? groupFilter = null) {
    var sb = new StringBuilder("# Company conventions - scored parameters\n\n");
    sb.Append($"{Drawings.Count} drawings, {Parameters.Count} parameters " +
      $"({Parameters.Values.Count(p => p.Extra)} learned beyond the catalogue), " +
      $"{Confirmed.Count} confirmed by the engineer. Score = weighted appearances (newer drawings weigh more).\n");
    foreach (var g in Parameters.Values.Where(p => groupFilter is null || p.Group.Contains(groupFilter, StringComparison.OrdinalIgnoreCase)).GroupBy(p => p.Group).OrderBy(g => g.Key)) {
      sb.Append($"\n## {g.Key}\n| parameter | convention | basis | score | variants |\n|---|---|---|---|---|\n");
      foreach (var p in g.OrderByDescending(p => p.Weight)) {
        var (value, basis) = Rule(p);
        // The top value is skipped only when it is already shown as the convention.
        var variants = string.Join("; ", p.Values.Values.OrderByDescending(v => v.Weight).Skip(value is not null ? 1 : 0).Take(4)
          .Select(v => $"{Cell(v.Display)} ({v.Count})"));
        if (p.Scoped && ScopeExplains(p))
          variants = "by process: " + string.Join("; ", Combinations(p).Select(s => s.TrimStart('=') + " → " + Cell(Rule(p, s).value ?? "?")));
        // The asterisk marks parameters learned beyond the catalogue.
        sb.Append($"| `{p.Id}`{(p.Extra ? " *" : "")} {Cell(p.Description)} | {Cell(value ?? "—")} | {basis} | {p.Weight:0.#} ({p.Count}) | {variants} |\n");
      }
    }
    return sb.ToString();
  }

  /// <summary>The full picture handed to the synthesis model: weighted distribution per
  /// parameter, per-process splits, the company note blocks verbatim, the conflicts,
  /// and the confirmed answers - which outrank everything.</summary>
  public string SynthesisInput() {
    var sb = new StringBuilder();
    sb.Append($"DRAWINGS: {Drawings.Count}. Kinds: {string.Join(", ", Drawings.GroupBy(d => d.Kind.Length > 0 ? d.Kind : "unknown").Select(g => $"{g.Key} {g.Count()}"))}. " +
      $"Processes (as read from each drawing): {string.Join(", ", Drawings.GroupBy(d => string.Join("+", d.Processes.OrderBy(p => p))).Select(g => $"{(g.Key.Length > 0 ? g.Key : "unknown")} {g.Count()}"))}.\n");
    if (Sources.Template.Length > 0 || Sources.SheetFormat.Length > 0)
      sb.Append($"PRIMARY SOURCES: template {Sources.Template}, sheet format {Sources.SheetFormat}.\n");
    foreach (var nb in Sources.NoteBlocks)
      sb.Append($"COMPANY NOTE BLOCK '{nb.Name}' (verbatim):\n{nb.Text}\n");
    if (Confirmed.Count > 0) sb.Append("CONFIRMED BY THE ENGINEER (always wins):\n" +
      string.Join("\n", Confirmed.Select(c => $"- {c.Key} = {c.Value.Value}{(c.Value.Note.Length > 0 ? " (" + c.Value.Note + ")" : "")}")) + "\n");
    sb.Append("\nPARAMETERS (id | weighted share of each value, count, example; per-process split where it differs):\n");
    // Parameters seen only once are left out unless they are outside the catalogue.
    foreach (var p in Parameters.Values.Where(p => p.Count >= 2 || p.Extra).OrderBy(p => p.Id)) {
      // The 1e-9 floor keeps the share finite if a parameter's total weight is zero.
      var votes = p.Values.Values.OrderByDescending(v => v.Weight).Take(4).Select(v => $"'{v.Display}' {v.Weight / Math.Max(1e-9, p.Weight):P0} x{v.Count}" + (v.Examples.Count > 0 ? " e.g. «" + v.Examples[0] + "»" : ""));
      sb.Append($"- {p.Id} [{p.Description}]: {string.Join(" | ", votes)}");
      if (p.Scoped && p.Values.Count > 1) {
        var split = Combinations(p).Select(s => s.TrimStart('=') + "→'" + Rule(p, s).value + "'");
        sb.Append($" || by process: {string.Join(", ", split)}");
      }
      sb.Append('\n');
    }
    var open = OpenQuestions().Take(25).ToList();
    if (open.Count > 0) sb.Append("\nCONFLICTS (no clear majority, not explained by process):\n" +
      string.Join("\n", open.Select(p => "- " + p.Id + ": " + string.Join(" / ", p.Values.Values.OrderByDescending(v => v.Weight).Take(4).Select(v => $"'{v.Display}' x{v.Count}")))) + "\n");
    return sb.ToString();
  }

  /// <summary>Summary for the card (no model call): counts, open questions, saturation and process groups.</summary>
  public object Summary() => new {
    drawings = Drawings.Count, parameters = Parameters.Count,
    extra = Parameters.Values.Count(p => p.Extra),
    read = Parameters.Values.Count(p => Rule(p).value is not null),
    confirmed = Confirmed.Count,
    open = OpenQuestions().Take(30).Select(p => new { id = p.Id, description = p.Description, count = p.Count,
      values = p.Values.Values.OrderByDescending(v => v.Weight).Take(5).Select(v => new { display = v.Display, count = v.Count }) }),
    saturation = Saturation().OrderBy(kv => kv.Key).Select(kv => new { group = kv.Key, rate = kv.Value.rate, saturated = kv.Value.saturated }),
    groups = Drawings.GroupBy(d => string.Join("+", d.Processes.OrderBy(p => p))).Select(g => new { processes = g.Key.Length > 0 ? g.Key : "unknown", n = g.Count() }),
    db = DbPath,
  };

  // --------------------------------------------------------- export / import (company-wide) ---

  public static void Export(string target) {
    lock (Gate) {
      if (!File.Exists(DbPath)) throw new InvalidOperationException("No conventions learned yet.");
      File.Copy(DbPath, target, overwrite: true);
    }
  }

  /// <summary>Merge a colleague's database. Drawings dedupe by file hash; confirmed
  /// answers merge by the later wins; the report is adopted if theirs is newer, template
  /// paths if ours are unset.</summary>
  public int Import(ConventionsDb other) {
    int added = 0;
    // Their drawings keep their stored weights and novelty counts until the Rescore below. A
    // drawing whose hash we already hold is skipped.
    foreach (var d in other.Drawings.Where(d => Drawings.All(x => x.Sha != d.Sha))) { Drawings.Add(d); added++; }
    foreach (var c in other.Confirmed)
      if (!Confirmed.TryGetValue(c.Key, out var cur) || cur.At < c.Value.At) Confirmed[c.Key] = c.Value;
    if (other.Updated > Updated && other.ReportMarkdown.Length > 0) ReportMarkdown = other.ReportMarkdown;
    if (Sources.Template.Length == 0) Sources.Template = other.Sources.Template;
    if (Sources.SheetFormat.Length == 0) Sources.SheetFormat = other.Sources.SheetFormat;
    // Note blocks merge by name; ours wins on a clash.
    foreach (var nb in other.Sources.NoteBlocks.Where(nb => Sources.NoteBlocks.All(x => x.Name != nb.Name))) Sources.NoteBlocks.Add(nb);
    // Scores are rebuilt from scratch, so imported drawings are reweighted against the current
    // time.
    Rescore();
    return added;
  }

  public static ConventionsDb ReadFile(string path) =>
    JsonSerializer.Deserialize<ConventionsDb>(File.ReadAllText(path), Json) ?? throw new InvalidOperationException("Not a SydaVik conventions file.");

  // -------------------------------------------------------------------- data types ---

  public sealed class DrawingRecord {
    public string Name { get; set; } = "";
    public string Sha { get; set; } = "";              // file hash
    public string DrawingNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public string Revision { get; set; } = "";
    public string DrawingDate { get; set; } = "";
    public string Kind { get; set; } = "";             // part / assembly / ...
    public bool Preliminary { get; set; }              // a preliminary or reference drawing: its facts still count, at half weight
    public List<string> Processes { get; set; } = []; // process tags as read from the drawing
    public string ProcessEvidence { get; set; } = "";
    public double Weight { get; set; } = 1.0;
    public DateTime AddedAt { get; set; }
    public List<Observation> Observations { get; set; } = [];
    public Dictionary<string, int> NewByGroup { get; set; } = new();
  }

  public sealed class Observation {
    public string Id { get; set; } = "";               // dotted parameter id
    public string? Description { get; set; }
    public string Value { get; set; } = "";            // as read
    public string Evidence { get; set; } = "";         // verbatim or description
  }

  public sealed class ParamScore {
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Scoped { get; set; }                    // the process tag is a real axis for this parameter
    public bool Extra { get; set; }                    // learned beyond the catalogue
    public Dictionary<string, ValueScore> Values { get; set; } = new();
    public int Count { get; set; }                     // drawings that stated it at all
    public double Weight { get; set; }
    /// <summary>
    /// Example: "dim.tolerance" belongs to group "dim". An id without a dot is its own group.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Group => Id.Contains('.') ? Id[..Id.IndexOf('.')] : Id;
    [System.Text.Json.Serialization.JsonIgnore] public ValueScore? Top => Values.Values.OrderByDescending(v => v.Weight).FirstOrDefault();
    /// <summary>
    /// Confidence is the top value's share of the total weight, from 0 to 1. It is 0 when nothing
    /// has been weighed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Confidence => Weight <= 0 || Top is null ? 0 : Top.Weight / Weight;
  }

  public sealed class ValueScore {
    public string Display { get; set; } = "";          // as first read
    public int Count { get; set; }
    public double Weight { get; set; }
    public List<string> Examples { get; set; } = [];    // verbatim from drawings, up to 3
    public List<string> Drawings { get; set; } = [];   // drawing numbers, up to 25
    /// <summary>Weight carried when this value was read under one process (the component, e.g. "turning"), and under the exact combination (e.g. "=hardsoft+turning").</summary>
    public Dictionary<string, double> Scopes { get; set; } = new();
  }

  public sealed class ConfirmedValue {
    public string Value { get; set; } = "";             // never decays
    public string By { get; set; } = "";
    public DateTime At { get; set; }
    public string Note { get; set; } = "";
  }

  public sealed class PrimarySources {
    public string Template { get; set; } = "";
    public string SheetFormat { get; set; } = "";
    public List<NoteBlock> NoteBlocks { get; set; } = [];
  }

  public sealed class NoteBlock { public string Name { get; set; } = ""; public string Text { get; set; } = ""; }
}
