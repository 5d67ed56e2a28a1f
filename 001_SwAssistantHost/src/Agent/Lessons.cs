using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>
/// MightyCad's memory: the rules distilled from its own past runs, fed back into new
/// planning / building / reviewing prompts. Nothing here trains a model - it holds a
/// checklist of the mistakes it keeps making in this kind of task.
/// </summary>
public static class Lessons
{
    /// <summary>A learned rule. Usefulness is Seen minus Avoided/3: a rule that stopped
    /// biting stops printing, and one that keeps biting returns at the top.</summary>
    public sealed class Lesson
    {
        public string Id { get; set; } = "";
        public DateTime Created { get; set; }
        public DateTime LastSeen { get; set; }
        public string Kind { get; set; } = "general";
        public List<string> Tools { get; set; } = new();
        public string Rule { get; set; } = "";
        public string Because { get; set; } = "";
        public int Seen { get; set; } = 1;
        public int Avoided { get; set; }
        public bool Off { get; set; }
    }

    /// <summary>The lessons shipped with the app, merged under the user's own ones.</summary>
    public static string TrainedPath =
        Path.Combine(AppContext.BaseDirectory, "Training", "lessons.json");

    private static List<Lesson>? _trained;

    /// <summary>This user's lessons.json plus the shipped lessons whose id or rule it doesn't
    /// already hold.</summary>
    public static List<Lesson> All() => All(false);

    // With strict, an unreadable user file throws instead of reading as no lessons.
    private static List<Lesson> All(bool strict)
    {
        lock (Gate)
        {
            List<Lesson> mine;
            try
            {
                // A missing user file reads as no lessons; so does an unreadable one unless strict.
                mine = !File.Exists(FilePath) ? new()
                    : JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Json)?.Lessons ?? new();
            }
            catch when (!strict) { mine = new(); }
            var have = new HashSet<string>(mine.Select(l => l.Id), StringComparer.OrdinalIgnoreCase);
            var rules = new HashSet<string>(mine.Select(l => l.Rule.Trim()), StringComparer.OrdinalIgnoreCase);
            // The user's lessons win. A shipped lesson is dropped when its id or its trimmed rule
            // matches a user lesson, ignoring case.
            return mine.Concat(Trained().Where(t => !have.Contains(t.Id) && !rules.Contains(t.Rule.Trim()))).ToList();
        }
    }

    private static List<Lesson> Trained()
    {
        // The shipped list is cached for the life of the process. A missing or unreadable file
        // caches an empty list until ReloadTrained().
        if (_trained is not null) return _trained;
        try
        {
            _trained = !File.Exists(TrainedPath) ? new()
                : JsonSerializer.Deserialize<Store>(File.ReadAllText(TrainedPath), Json)?.Lessons ?? new();
        }
        catch { _trained = new(); }
        return _trained;
    }

    /// <summary>Re-read the shipped file on the next All().</summary>
    public static void ReloadTrained() => _trained = null;

    public static string FilePath => Path.Combine(SettingsStore.Dir, "lessons.json");
    public static string CurvePath => Path.Combine(SettingsStore.Dir, "learning-curve.csv");
    public static string GapsPath => Path.Combine(SettingsStore.Dir, "app-gaps.jsonl");

    private sealed class Store
    {
        public List<Lesson> Lessons { get; set; } = new();
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Property names are snake_case on disk, so LastSeen is stored as last_seen in both the user's
    /// and the shipped files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static string MistakesPath => Path.Combine(SettingsStore.Dir, "mistakes.jsonl");

    /// <summary>How many lessons go into one prompt by default.</summary>
    public const int ChecklistSize = 6;

    private static void Save(List<Lesson> lessons)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(SettingsStore.Dir);
            // The file is written to a temp file and then moved over the old one, so a failed
            // write leaves the previous lessons in place.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Store { Lessons = lessons }, Json));
            File.Move(tmp, FilePath, true);
        }
    }

    /// <summary>The lessons for these kinds ("general" always in), most useful first; the
    /// ones handed out are recorded on the run.</summary>
    public static List<Lesson> For(IEnumerable<string> kinds, int max = ChecklistSize, LessonRun? run = null)
    {
        // "general" is always wanted, whatever kinds are passed.
        var want = new HashSet<string>(kinds, StringComparer.OrdinalIgnoreCase) { "general" };
        // The score uses floating division. Seen 4 with Avoided 6 scores 2, the same as Seen 2
        // with Avoided 0; the tie goes to the newer LastSeen.
        var take = All().Where(l => !l.Off && want.Contains(l.Kind))
            .OrderByDescending(l => l.Seen - l.Avoided / 3d).ThenByDescending(l => l.LastSeen)
            .Take(max).ToList();
        if (run is not null)
            foreach (var l in take) run.Given.Add(l.Id);
        return take;
    }

    /// <summary>The task kinds a request touches: "general" always, "part" unless it is a
    /// drawing task.</summary>
    public static HashSet<string> KindsFor(string request, bool drawing)
    {
        var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "general" };
        if (drawing || Regex.IsMatch(request, @"\b(drawings?|title block|gd&t|dimension(ing)?s? the|sheet)\b", RegexOptions.IgnoreCase)) kinds.Add("drawing");
        if (Regex.IsMatch(request, @"\b(assembl\w*|mates?|hinge|mechanism|components?)\b", RegexOptions.IgnoreCase)) kinds.Add("assembly");
        if (Regex.IsMatch(request, @"\b(motion|animat\w*|videos?|movie|scrambl\w*|rubik\w*)\b", RegexOptions.IgnoreCase)) kinds.Add("motion");
        // A request that is not a drawing task is always also a part task.
        if (!kinds.Contains("drawing")) kinds.Add("part");
        return kinds;
    }

    /// <summary>The checklist appended to a planner, executor or reviewer prompt.</summary>
    public static string Prompt(IEnumerable<Lesson> lessons, string role)
    {
        var all = lessons.ToList();
        if (all.Count == 0) return "";
        var sb = new StringBuilder();
        sb.Append(role switch
        {
            "reviewer" => "\n\nMIGHTYCAD'S CHECKLIST - mistakes made in earlier runs of this kind of task. Check that none of them happened again; name a repeat in your findings:\n",
            "executor" => "\n\nMIGHTYCAD'S CHECKLIST - its most repeated mistakes in this kind of task. Before you finish, go through every line and end your summary with the list, each line marked [x] done or [-] not applicable:\n",
            _ => "\n\nMIGHTYCAD'S CHECKLIST - its most repeated mistakes in this kind of task. Plan so none of them can happen:\n",
        });
        foreach (var l in all)
            sb.Append("[ ] [").Append(l.Id).Append("] ").Append(l.Rule).Append(l.Seen > 1 ? $" (made {l.Seen} times)" : "").Append('\n');
        return sb.ToString();
    }

    /// <summary>The prompt that asks the model to turn one run's mistakes into lessons;
    /// mistakes in <paramref name="covered"/> are left out.</summary>
    public static string DistillPrompt(LessonRun run, List<Lesson> known, string outcome, IReadOnlySet<LessonRun.Mistake>? covered = null)
    {
        var sb = new StringBuilder();
        sb.Append("You keep the lessons of MightyCad, an AI assistant that builds SOLIDWORKS parts, assemblies and drawings with tools. " +
                  "Below are the MISTAKES of one run and the LESSONS it already has. Write rules that stop these mistakes next time.\n" +
                  "Rules:\n- One rule per distinct mistake, written as an instruction to MightyCad's planner or builder: what to do (or not do) and with which tool, " +
                  "e.g. 'drawing_setup: when the views do not fit at the planned scale, keep the smaller scale the app chose or use a larger paper - never set the planned scale again.'\n" +
                  "- General enough for similar tasks (no file names, no values of this one part unless the value is the point), at most 230 characters.\n" +
                  "- Skip mistakes that were the app's own fault and say nothing the builder could do differently (a SOLIDWORKS crash, a timeout).\n" +
                  "- A mistake that comes from a GAP in MightyCad's tools or app (a capability no tool has, a tool that refuses a valid case, an app step " +
                  "that misbehaved) is NOT a lesson - a rule cannot teach a missing capability and only sends the builder looking for it. List it under " +
                  "'app_gaps' with the tool and what is missing; the developers fix those.\n" +
                  "- When a mistake is already covered by a known lesson, do not write it again: list that lesson's id in 'repeated'.\n" +
                  "- kind is one of general, part, assembly, drawing, motion.\n" +
                  "Answer with JSON only: {\"lessons\":[{\"kind\":\"...\",\"tools\":[\"...\"],\"rule\":\"...\",\"because\":\"the mistake, in a few words\"}],\"repeated\":[\"L3\"]," +
                  "\"app_gaps\":[{\"tool\":\"...\",\"gap\":\"what is missing or misbehaves\",\"evidence\":\"the mistake\"}],\"retire\":[\"L5\"]}\n" +
                  "'retire': ids of known lessons that turn out to ask for something no tool can do (a gap, not a choice).\n\n");
        sb.Append("TASK: ").Append(run.Request)
          .Append("\nKINDS: ").Append(string.Join(", ", run.Kinds))
          .Append("\nOUTCOME: ").Append(outcome)
          .Append($"\nTOOL CALLS: {run.ToolCalls}, failed: {run.ToolErrors}, review rounds: {run.ReviewRounds}\n\nMISTAKES:\n");
        // Covered mistakes are skipped by the set's own equality, and at most 45 of the rest are
        // listed.
        foreach (var m in run.Mistakes.Where(m => covered is null || !covered.Contains(m)).Take(45))
            sb.Append("- (").Append(m.Kind).Append(", ").Append(m.Role).Append(") ").Append(m.Detail).Append('\n');
        sb.Append("\nKNOWN LESSONS:\n");
        if (known.Count == 0) sb.Append("(none yet)\n");
        // At most the first 40 known lessons are listed, in the order given.
        foreach (var l in known.Take(40))
            sb.Append("- ").Append(l.Id).Append(" [").Append(l.Kind).Append("] ").Append(l.Rule).Append('\n');
        return sb.ToString();
    }

    /// <summary>Lessons written without the model from the run's failed and flip-flopping tool
    /// calls: one per tool and mistake kind, at most 8.</summary>
    public static JsonObject Fallback(LessonRun run)
    {
        var lessons = new JsonArray();
        // "drawing" wins; otherwise the first kind other than "general"; otherwise "general".
        var kind = run.Kinds.Contains("drawing") ? "drawing" : run.Kinds.FirstOrDefault(k => k != "general") ?? "general";
        foreach (var group in run.Mistakes
                     .Where(m => m.Kind is "tool_error" or "repeated_failure" or "back_and_forth")
                     .GroupBy(m => m.Tool + "|" + m.Kind).Take(8))
        {
            var m = group.First();
            var rule = m.Kind == "back_and_forth"
                ? m.Tool + ": decide the value once and keep it - " + LessonRun.Cut(m.Detail, 150)
                : m.Tool + ": avoid the call that failed with: " + LessonRun.Cut(Regex.Replace(m.Detail, @"^.*?→\s*", ""), 170);
            lessons.Add(new JsonObject
            {
                ["kind"] = kind,
                ["tools"] = new JsonArray(JsonValue.Create(m.Tool)),
                ["rule"] = rule,
                ["because"] = m.Kind,
            });
        }
        // "repeated" is empty, so Apply credits no lesson as seen again.
        return new JsonObject { ["lessons"] = lessons, ["repeated"] = new JsonArray() };
    }

    /// <summary>Merge the distilled lessons into the store and return what changed.</summary>
    public static Learned Apply(LessonRun run, JsonObject distilled, string outcome, double seconds, decimal costUsd)
    {
        var all = All(true);
        var now = DateTime.UtcNow;
        // Null or empty entries are filtered out on the next line.
        var repeated = (distilled["repeated"] as JsonArray)?.Select(n => n?.ToString() ?? "").ToHashSet() ?? new();
        var repeatedIds = repeated.Where(s => s.Length > 0).ToHashSet();
        var touched = new List<string>();
        foreach (var h in all.Where(l => repeatedIds.Contains(l.Id))) { h.Seen++; h.LastSeen = now; touched.Add(h.Rule); }
        var avoided = 0;
        // Every lesson handed to this run that the model did not name as repeated counts as
        // avoided. With the fallback answer, whose "repeated" list is empty, every lesson handed
        // out counts.
        foreach (var l in all.Where(l => run.Given.Contains(l.Id) && !repeatedIds.Contains(l.Id))) { l.Avoided++; avoided++; }
        var retire = (distilled["retire"] as JsonArray)?.Select(n => n?.ToString() ?? "").ToList() ?? new();
        foreach (var id in retire)
        {
            // The retire lookup matches ids exactly, including case.
            var l = all.FirstOrDefault(x => x.Id == id);
            // A retired lesson leaves the repeated count, but a Seen already added above stays.
            if (l is not null) { l.Off = true; repeatedIds.Remove(id); }
        }
        // At most 10 gaps are logged and returned.
        var gaps = (distilled["app_gaps"] as JsonArray)?.OfType<JsonObject>().Take(10).ToList() ?? new();
        var appGaps = gaps.Select(g => $"{g["tool"]}: {g["gap"]}").ToList();
        if (gaps.Count > 0)
        {
            // App gaps are not lessons: they go to their own file for the developers.
            try { lock (Gate) File.AppendAllText(GapsPath, JsonSerializer.Serialize(new
            {
                run_utc = run.Started, request = run.Request,
                gaps = gaps.Select(g => new { tool = g["tool"]?.ToString(), gap = g["gap"]?.ToString(), evidence = g["evidence"]?.ToString() }).ToList(),
            }) + Environment.NewLine); } catch { }
        }
        // The next id is one past the highest number after the "L" prefix, across user and shipped
        // lessons; an id that does not parse counts as 0. For example, L3, L12 and X1 give L13.
        var max = all.Select(l => int.TryParse(l.Id.TrimStart('L'), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        var added = new List<string>();
        foreach (var node in distilled["lessons"] as JsonArray ?? [])
        {
            if (node is not JsonObject o) continue;
            var rule = o["rule"]?.ToString()?.Trim() ?? "";
            // Rules under 12 characters are dropped, and rules over 300 are cut to 300.
            if (rule.Length < 12) continue;
            if (rule.Length > 300) rule = rule[..300];
            // A rule close to a known one credits that lesson once instead of adding a copy.
            var existing = all.FirstOrDefault(l => Similar(l.Rule, rule));
            if (existing is not null)
            {
                // A lesson is credited at most once per run, whether it was named in "repeated" or
                // matched by several new rules.
                if (!repeatedIds.Contains(existing.Id)) { existing.Seen++; existing.LastSeen = now; touched.Add(existing.Rule); repeatedIds.Add(existing.Id); }
                continue;
            }
            // A missing or unknown kind becomes "general". The match is case-sensitive.
            var kind = o["kind"]?.ToString() is { } k && new[] { "general", "part", "assembly", "drawing", "motion" }.Contains(k) ? k : "general";
            all.Add(new Lesson
            {
                Id = "L" + max++, Created = now, LastSeen = now, Kind = kind, Rule = rule,
                Because = LessonRun.Cut(o["because"]?.ToString() ?? "", 200),
                Tools = (o["tools"] as JsonArray)?.Select(t => t?.ToString() ?? "").Where(t => t.Length > 0).Take(5).ToList() ?? new(),
            });
            added.Add(rule);
        }
        // The shipped lessons merged in by All() are written to the user's file too, so from now
        // on they load as the user's own.
        Save(all);
        // Total counts the lessons still on for this run's kinds plus "general".
        var total = all.Count(l => !l.Off && (run.Kinds.Contains(l.Kind) || l.Kind == "general"));
        Curve(run, outcome, seconds, costUsd, added.Count, repeatedIds.Count, avoided, total);
        // The new ids are found by their rule text.
        Log(run, outcome, all.Where(l => added.Contains(l.Rule)).Select(l => l.Id).ToList(), repeatedIds.ToList());
        return new(added.Count, repeatedIds.Count, avoided, total, added, touched, appGaps);
    }

    public sealed record Learned(int NewLessons, int Repeated, int Avoided, int Total,
        List<string> NewRules, List<string> RepeatedRules, List<string>? AppGaps = null);

    // Two rules are alike when 80% of the shorter one's words are also in the other.
    private static bool Similar(string a, string b)
    {
        // Words are runs of at least 3 lowercase letters, digits, '_' or ':', so a tool prefix
        // such as "drawing_setup:" stays one word.
        HashSet<string> Words(string s) => Regex.Matches(s.ToLowerInvariant(), @"[a-z0-9_:]{3,}").Select(m => m.Value).ToHashSet();
        var x = Words(a);
        var y = Words(b);
        if (x.Count == 0 || y.Count == 0) return false;
        // Words are compared as sets. If the shorter rule has 5 words and 4 of them appear in the
        // other, 4/5 = 0.8 and the rules count as alike.
        return (double)x.Intersect(y).Count() / Math.Min(x.Count, y.Count) >= 0.8;
    }

    // One line per run: the win rate and cost-per-lesson for a month, no SQL.
    private static void Curve(LessonRun run, string outcome, double seconds, decimal cost,
        int added, int repeated, int avoided, int total)
    {
        // Quotes are escaped for CSV by doubling them, so a request containing quotes stays one
        // field.
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        try
        {
            lock (Gate)
            {
                // The header is written only when the file is created.
                var first = !File.Exists(CurvePath);
                using var f = new StreamWriter(CurvePath, true, Encoding.UTF8);
                if (first) f.WriteLine("run_utc,kind,request,tool_calls,tool_errors,mistakes,repeated_lessons,avoided_lessons,new_lessons,lessons_for_kind,review_rounds,verdict,seconds,cost_usd");
                // Kinds are sorted and "general" is left out, so the field reads, for example,
                // "assembly+part".
                var kind = string.Join("+", run.Kinds.Where(k => k != "general").OrderBy(k => k));
                f.WriteLine(string.Join(",", run.Started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Q(kind), Q(LessonRun.Cut(run.Request, 120).Replace('\n', ' ')),
                    run.ToolCalls, run.ToolErrors, run.Mistakes.Count, repeated, avoided, added, total,
                    run.ReviewRounds, Q(outcome), seconds.ToString("0", CultureInfo.InvariantCulture), cost.ToString("0.000", CultureInfo.InvariantCulture)));
            }
        }
        catch { }
    }

    // The raw record of each run: which mistakes happened on which kind of task, and which
    // known rules the builder was shown.
    private static void Log(LessonRun run, string outcome, List<string> newIds, List<string> repeatedIds)
    {
        try
        {
            var line = JsonSerializer.Serialize(new
            {
                run_utc = run.Started, kinds = run.Kinds.Where(k => k != "general").OrderBy(k => k).ToList(),
                request = run.Request, outcome, tool_calls = run.ToolCalls, tool_errors = run.ToolErrors,
                review_rounds = run.ReviewRounds,
                mistakes = run.Mistakes.Select(m => new { kind = m.Kind, role = m.Role, tool = m.Tool, detail = m.Detail }).ToList(),
                given = run.Given.OrderBy(x => x).ToList(), new_lessons = newIds, repeated_lessons = repeatedIds,
            });
            // Appends share Gate with the other file writes, and failures are ignored so logging
            // never breaks a run.
            lock (Gate) File.AppendAllText(MistakesPath, line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>Turn a rule on or off.</summary>
    public static bool Switch(string id, bool off)
    {
        var all = All();
        // Unlike retiring in Apply, this lookup ignores case in the id.
        var lesson = all.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (lesson is null) return false;
        lesson.Off = off;
        Save(all);
        return true;
    }

    /// <summary>Pull the <code>{...}</code> object out of the model's answer, tolerating a
    /// ``` fence or a sentence before it.</summary>
    public static JsonObject? ParseAnswer(string text)
    {
        // This takes the text from the first '{' to the last '}'. In "Here: ```json {...} ```"
        // only the braces and what lies between them remain.
        var a = text.IndexOf('{');
        var b = text.LastIndexOf('}');
        if (a < 0 || b <= a) return null;
        // Unparsable text or a top-level array gives null.
        try { return JsonNode.Parse(text[a..(b + 1)]) as JsonObject; } catch { return null; }
    }
}
