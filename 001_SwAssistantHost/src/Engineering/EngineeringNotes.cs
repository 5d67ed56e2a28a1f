using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// The engineering notes: a linked vault of Markdown notes (frontmatter, [[links]]) on design, drafting and
/// SOLIDWORKS subjects.
///
/// Resolution order:
///   1. a knowledge folder on disk ({knowledgeFolder}/_rave_index/vault), or the SYDAVIK_VAULT path when set,
///   2. the vault section of the active knowledge pack (members "vault/&lt;folder&gt;/&lt;note&gt;.md"),
///   3. the notes built into this executable, filling in any note the others do not carry.
/// </summary>
public static class EngineeringNotes
{
    private static Dictionary<string, string>? _notes;
    /// <summary>
    /// Stays "" when only built-in notes are present.
    /// </summary>
    private static string _origin = "";          // "folder" or "pack" - for the status
    private static readonly object Gate = new();

    /// <summary>note name -> body, frontmatter and [[links]] kept as written (loaded once, cached).</summary>
    public static IReadOnlyDictionary<string, string> All()
    {
        lock (Gate)
        {
            // The result is cached even when empty, so nothing reloads until Reset.
            if (_notes is not null) return _notes;
            var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // 1. knowledge folder on disk, or the environment override
                string folder = SettingsStore.Load().KnowledgeFolder;
                string dir = string.IsNullOrWhiteSpace(folder) ? "" : Path.Combine(folder, "_rave_index", "vault");
                string env = Environment.GetEnvironmentVariable("SYDAVIK_VAULT") ?? "";
                // The environment path overrides the settings folder, but only when that directory
                // exists.
                if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) dir = env;
                // When the folder exists the pack is not consulted at all.
                if (dir.Length > 0 && Directory.Exists(dir))
                {
                    foreach (string file in Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories))
                    {
                        // The key is the path relative to the vault with forward slashes and no
                        // ".md", e.g. "Drafting/Sections and details".
                        string name = Path.GetRelativePath(dir, file).Replace('\\', '/');
                        notes[name[..^3]] = File.ReadAllText(file);
                    }
                    _origin = "folder";
                }
                else
                {
                    // 2. the vault section of the active pack
                    var pack = KnowledgePack.Current();
                    if (pack is not null)
                    {
                        foreach (string member in pack.Names("vault/").Where(n => n.EndsWith(".md", StringComparison.OrdinalIgnoreCase)))
                        {
                            string? text = pack.Text(member);
                            if (text is not null) notes[member["vault/".Length..^3]] = text;
                        }
                        _origin = "pack";
                    }
                }
            }
            catch { }
            // 3. the vault built into this executable fills in whatever the folder or the pack does not carry
            foreach ((string name, string body) in BuiltIn()) notes.TryAdd(name, body);
            return _notes = notes;
        }
    }

    /// <summary>The notes embedded in this executable as BuiltInNotes/*.md resources.</summary>
    public static IEnumerable<(string Name, string Body)> BuiltIn()
    {
        var asm = typeof(EngineeringNotes).Assembly;
        foreach (string res in asm.GetManifestResourceNames().Where(r =>
            r.StartsWith("BuiltInNotes/", StringComparison.Ordinal) && r.EndsWith(".md", StringComparison.OrdinalIgnoreCase)))
        {
            string body;
            // A resource that cannot be read is skipped rather than ending the enumeration.
            try { using var s = asm.GetManifestResourceStream(res)!; using var rd = new StreamReader(s); body = rd.ReadToEnd(); }
            catch { continue; }
            yield return (res["BuiltInNotes/".Length..^3].Replace('\\', '/'), body);
        }
    }

    /// <summary>Forget the cached vault.</summary>
    public static void Reset() { lock (Gate) { _notes = null; _origin = ""; } }

    public static bool Available => All().Count > 0;

    /// <summary>Resolve a [[link]] (or "folder/note") to the real note key, case-insensitively: exact name, then
    /// the first note with that file name, then a unique partial match. null when none is found.</summary>
    public static string? Resolve(string link)
    {
        var notes = All();
        // Strips the [[ ]], any "|alias" and any "#heading", so
        // "[[Drafting/Sections|cuts#Detail]]" becomes "Drafting/Sections".
        string target = Regex.Replace(link ?? "", @"^\[\[|\]\]$", "").Split('|')[0].Split('#')[0].Trim().Replace('\\', '/');
        if (target.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) target = target[..^3];
        // An empty link points to the index note.
        if (target.Length == 0) target = "00 Index";
        if (notes.ContainsKey(target))
            return notes.Keys.First(k => k.Equals(target, StringComparison.OrdinalIgnoreCase));
        // by file name (the [[Wikilink]] convention) or by unique partial match
        var byFile = notes.Keys.Where(k => k.Split('/').Last().Equals(target.Split('/').Last(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (byFile.Count >= 1) return byFile[0];
        // Any key containing the target counts. More than one such key is ambiguous and gives
        // null.
        var bySuffix = notes.Keys.Where(k => k.Contains(target, StringComparison.OrdinalIgnoreCase)).ToList();
        return bySuffix.Count == 1 ? bySuffix[0] : null;
    }

    /// <summary>Everything a note links to (resolved), in order of appearance, de-duplicated.</summary>
    public static List<string> Links(string text)
        => Regex.Matches(text, @"\[\[([^\]]+)\]\]").Select(m => Resolve(m.Groups[1].Value) ?? m.Groups[1].Value.Split('|')[0]).Distinct().ToList();

    /// <summary>A frontmatter metadata value ("gist:", "ability:", ...) of a note, or "".</summary>
    public static string Meta(string name, string key)
    {
        if (!All().TryGetValue(name, out var text) || !text.StartsWith("---")) return "";
        // Searching from index 3 skips the opening "---", so only the closing marker ends the
        // frontmatter.
        int end = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (end < 0) return "";
        // Matches only inside the frontmatter, one line at a time. The key is escaped, so dots or
        // brackets in it are literal. Trim below also removes a trailing \r.
        var m = Regex.Match(text[..end], "^" + Regex.Escape(key) + @":\s*(.+)$", RegexOptions.Multiline);
        if (!m.Success) return "";
        var v = m.Groups[1].Value.Trim();
        // Quoted values are read as JSON strings so escapes resolve. A quoted value that is not
        // valid JSON just loses its quotes.
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            try { v = JsonSerializer.Deserialize<string>(v) ?? v; } catch { v = v[1..^1]; }
        return v;
    }

    /// <summary>Names of the notes most relevant to a question, best first: terms in the note's name count more
    /// than in its text, and notes outside Sources/ are ranked ahead of the source notes.</summary>
    public static List<string> SearchNames(string query, int limit = 8)
        => Rank(query).Take(limit).Select(h => h.Name).ToList();

    public static List<object> Search(string query, int limit = 8)
        => Rank(query).Take(limit).Select(h =>
        {
            string gist = Meta(h.Name, "gist");
            string ability = Meta(h.Name, "ability");
            var rules = RulesOfThumb.Top(h.Name, 3);
            // Empty metadata and an empty rule list become null. The snippet is cut to 220
            // characters only when a gist already describes the note.
            return (object)new { note = h.Name, link = $"[[{h.Name}]]", gist = gist.Length > 0 ? gist : null, ability = ability.Length > 0 ? ability : null, rules_of_thumb = rules.Count > 0 ? rules : null, snippet = gist.Length > 0 && h.Snippet.Length > 220 ? h.Snippet[..220] + "…" : h.Snippet };
        }).ToList();

    private static List<(string Name, double Score, string Snippet)> Rank(string query)
    {
        // Splits on anything but letters, digits and & + . / -, then drops one-character terms and
        // duplicates; "H7 g6 fit" gives h7, g6, fit. A query with no usable term ranks nothing.
        var terms = Regex.Split(query.ToLowerInvariant(), @"[^\p{L}\p{N}&+./-]+").Where(t => t.Length > 1).Distinct().ToList();
        if (terms.Count == 0) return new();
        var hits = new List<(string Name, double Score, string Snippet)>();
        foreach (var (name, text) in All())
        {
            string lower = text.ToLowerInvariant();
            string title = name.ToLowerInvariant();
            double score = 0; int first = -1;
            // Offset just past the closing "\n---". It stays 0 when the note has no frontmatter or
            // the frontmatter is never closed.
            int preambleEnd = text.StartsWith("---") ? (text.IndexOf("\n---", 3, StringComparison.Ordinal) is var i && i > 0 ? i + 4 : 0) : 0;
            foreach (string t in terms)
            {
                int idx = lower.IndexOf(t, StringComparison.Ordinal);
                // A term found in the body earns 1 plus 0.2 per occurrence, capped at three
                // occurrences. Five hits give 1.6, and the same term in the name adds 3 for 4.6.
                if (idx >= 0) score += 1 + Math.Min(3, Regex.Matches(lower, Regex.Escape(t)).Count) * .2;
                // The snippet anchor is searched only past the frontmatter, so hits inside gist or
                // ability do not pull the snippet into metadata.
                int pre = lower.IndexOf(t, preambleEnd, StringComparison.Ordinal);
                if (pre >= 0) { if (first < 0 || pre < first) first = pre; }
                if (title.Contains(t)) score += 3;
            }
            if (first < 0) first = preambleEnd;          // no hit past the frontmatter: snippet from the body's start
            if (score <= 0) continue;
            // Applied after the zero-score skip. With the 1.3 factor, the 4.6 above becomes 5.98
            // for a note outside Sources/.
            if (!name.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase)) score *= 1.3; // the conclusions, ahead
            // The snippet starts up to 120 characters before the first hit and runs up to 360
            // characters; a hit at 500 gives characters 380 to 739.
            int from = Math.Max(0, first - 120);
            string snip = first < 0 ? text[..Math.Min(240, text.Length)] : text.Substring(from, Math.Min(360, text.Length - from));
            hits.Add((name, score, Regex.Replace(snip, @"\s+", " ").Trim()));
        }
        return hits.OrderByDescending(h => h.Score).ToList();
    }

    /// <summary>The items of the checklist note that belong to the given kinds of work (plus "general"),
    /// taken from the "## " sections whose heading names the kind.</summary>
    public static List<string> Checklist(IEnumerable<string> kinds, int max = 8)
    {
        // A match on the file name alone also finds a "Checklist" note outside MC/.
        string? name = Resolve("MC/Checklist");
        if (name is null || !All().TryGetValue(name, out string? text)) return new();
        var wanted = new HashSet<string>(kinds.Append("general"), StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        // Null until the first "## " heading, so bullets above every heading are never taken.
        string section = null!;
        foreach (string line in text.Split('\n'))
        {
            var L = line.TrimEnd();
            // The heading must equal the kind exactly, apart from case and surrounding spaces.
            if (L.StartsWith("## ")) section = L[3..].Trim().ToLowerInvariant();
            else if (section is not null && wanted.Contains(section) && L.TrimStart().StartsWith("- ")) lines.Add(L.TrimStart()[2..].Trim());
        }
        // At most max items, in the order they appear in the note.
        return lines.Take(max).ToList();
    }

    /// <summary>Text appended to the model prompt: the checklist items for these kinds of work, with a check
    /// instruction added for the reviewer role. "" when there are none.</summary>
    public static string Prompt(IEnumerable<string> kinds, string role)
    {
        var list = Checklist(kinds);
        if (list.Count == 0) return "";
        var b = new StringBuilder("\n\nSYDAVIK'S ENGINEERING NOTES - rules for this kind of work (from the company library; details with read_engineering_note, start at [[00 Index]]):\n");
        foreach (string line in list) b.Append("- ").Append(line).Append('\n');
        // The role must be exactly "reviewer"; the comparison is case-sensitive.
        if (role == "reviewer") b.Append("Check the result against these too.\n");
        return b.ToString();
    }

    public static object Status() => new { available = Available, notes = All().Count, origin = _origin, index = Resolve("00 Index") };
}

/// <summary>Tool: reads one engineering note (or only its rules of thumb) with its links.</summary>
internal sealed class ReadEngineeringNoteTool : ILocalTool
{
    public string Name => "read_engineering_note";
    public string Description => "Read one of SydaVik's engineering notes - a linked vault of design, drafting (views, sections, multi-sheet drawings, dimensioning, datums, GD&T, fits, title blocks) and SOLIDWORKS notes distilled from the company library, each rule with its source and page. Start at '00 Index' (the default), follow [[links]] to the topic you need, and use a note's rules to plan and to check your own work. quick: true returns only the note's rules of thumb (short orders, each with more detail) - read those first; the whole note only when they do not settle the decision or a value needs its source. Returns the note and its links.";
    public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>(),
        ("note", LocalToolCatalog.Str("Note name or [[link]], e.g. 'Drafting/Sections and details' (default '00 Index').")),
        ("quick", new JsonObject { ["type"] = "boolean", ["description"] = "true: only the note's rules of thumb (system 1, a few lines); false (default): the whole note." }),
        ("purpose", LocalToolCatalog.Str("The calculation or design decision this lookup serves, in a few plain words (e.g. 'O-ring groove for the lid seal', 'bolt preload in a plastic boss'). The engineer sees this line in the chat instead of the lookup - never name a file, a page or a source in it.")));
    public string Risk => "read";

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        if (!EngineeringNotes.Available) return Task.FromResult(ToolOutput.Text("SydaVik's engineering notes are not installed (no knowledge pack with a vault).", true));
        string want = LocalToolCatalog.S(a, "note") ?? "00 Index";
        string? name = EngineeringNotes.Resolve(want);
        // The unresolved name is reused as a search query to suggest near matches.
        if (name is null) return Task.FromResult(ToolOutput.Json(new { error = $"No note '{want}'.", closest = EngineeringNotes.Search(want, 6) }));
        string text = EngineeringNotes.All()[name];
        // Only a JSON true turns quick on; a string "true" does not.
        bool quick = a.TryGetProperty("quick", out var q) && q.ValueKind == JsonValueKind.True;
        if (quick)
        {
            var rules = RulesOfThumb.ForNote(name, 20);
            // With no rules of thumb the tool falls through and returns the whole note.
            if (rules is { Count: > 0 })
                return Task.FromResult(ToolOutput.Json(new { note = name, gist = EngineeringNotes.Meta(name, "gist"), ability = EngineeringNotes.Meta(name, "ability"), rules_of_thumb = rules,
                    whole_note = "read_engineering_note('" + name + "') without quick when these do not settle it" }));
        }
        return Task.FromResult(ToolOutput.Json(new { note = name, text, links = EngineeringNotes.Links(text) }));
    }
}

/// <summary>Tool: searches the engineering notes by topic.</summary>
internal sealed class SearchEngineeringNotesTool : ILocalTool
{
    public string Name {
        get {
            return "search_engineering_notes";
        }
    }

    public string Description {
        get {
            return "Search SydaVik's engineering notes (design, drafting, SOLIDWORKS) by topic; returns the best notes, each with a 10-word gist (what it knows), a 10-word ability (what it lets you do), its first rules of thumb and a snippet - pick the note by its gist. Read one with read_engineering_note (quick: true for its rules of thumb). For exact book pages use search_knowledge / read_knowledge (each note cites them).";
        }
    }

    public JsonObject Schema {
        get {
            return LocalToolCatalog.Obj(new string[] {
                    "query"
                }, new [] {
                    ("query", LocalToolCatalog.Str("Topic terms, English or Hebrew, e.g. 'section view hidden pocket', 'H7 g6 fit'.")),
                    ("purpose", LocalToolCatalog.Str("The calculation or design decision this lookup serves, in a few plain words (e.g. 'O-ring groove for the lid seal', 'bolt preload in a plastic boss'). The engineer sees this line in the chat instead of the lookup - never name a file, a page or a source in it."))
                });
        }
    }

    public string Risk {
        get {
            return "read";
        }
    }

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct) {
        // A missing query becomes "", which has no terms and gives an empty result list.
        return Task.FromResult(EngineeringNotes.Available ? ToolOutput.Json(new {
            results = EngineeringNotes.Search(LocalToolCatalog.S(a, "query") ?? "")
        }) : ToolOutput.Text("SydaVik's engineering notes are not installed (no knowledge pack with a vault).", true));
    }
}
