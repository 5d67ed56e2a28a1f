using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace SwAssistant.Host.Engineering;
/// <summary>What each staged agent is given: the engineering notes for the pass it is about to run,
/// chosen from the agent-reviewed deep notes by rule - never by summarising them. A long note with
/// thresholds and override logic gets used in full by the stage that needs it, and the others get the
/// sections that concern them. Rule-picked notes arrive at a named "## " section or "### " sub-section.
/// Each pick is opened at the sections its content actually has: a section name that matches no heading
/// is skipped, and a pick that matches nothing adds nothing.</summary>
public static class StageKnowledge
{
    public sealed record Pick(string Note, params string[]? Sections);
    /// <summary>
    /// Order within each array sets the budget share, so the first pick of a stage gets the largest
    /// slice.
    /// </summary>
    public static readonly Dictionary<string, Pick[]> Notes = new()
    {
        // A drawing question is a question of convention as much as of technique: the notes fix the
        // projection method, the line widths, the label wording and the sheet layout, and "which views to
        // draw" is a statement of the part against them. SydaVik's own drawing notes (the "MC" sections)
        // ride along with the drafting rules.
        ["views"] = new Pick[] { new("Drafting/Views and projection", "Rules/B.", "Rules/C.", "Mistakes", "MC"), new("Drafting/Sections and details", "Rules/A.", "Rules/B.", "Rules/F.", "Rules/G.", "MC"), new("Drafting/Drawing set and sheets", "Rules/B.", "Rules/C.", "Rules/E.", "Mistakes"),
            new("Drafting/Feature recognition", "Rules/A.", "Rules/B."), new("SolidWorks/Drawings in SOLIDWORKS", "Rules/B.", "Values/1.") },
        ["datums"] = new Pick[] { new("Drafting/Datums and datum reference frames", "Rules/A.", "Rules/B.", "Rules/C.", "Mistakes", "MC"), new("Drafting/Feature recognition", "Rules/B.") },
        ["overall"] = new Pick[] { new("Drafting/Functional dimensioning", "Rules/B."), new("SolidWorks/Drawings in SOLIDWORKS", "Rules/C.") },
        ["features"] = new Pick[] { new("Drafting/Functional dimensioning", "Rules", "Mistakes", "MC"), new("Drafting/Feature recognition", "Rules/C."), new("Drafting/Dimension chains and stacks", "Rules/A.", "Mistakes"), new("Design/Fasteners and threaded joints", "Rules/C.", "Rules/G."),
            new("SolidWorks/Drawings in SOLIDWORKS", "Rules/C."), new("SolidWorks/Annotation symbols", "Rules/A.", "Rules/B.", "Values/1.", "Mistakes"), new("Drafting/Hatching blind cuts", "Rules", "Mistakes", "MC") },
        ["sections"] = new Pick[] { new("Drafting/Sections and details", "Rules/A.", "Rules/F.", "Rules/G.", "Mistakes"), new("Drafting/Functional dimensioning", "Rules/B."), new("Drafting/Feature recognition", "Rules/C.") },
        ["gdt"] = new Pick[] { new("Drafting/GD&T characteristics", "Rules", "Values", "Mistakes", "MC"), new("Drafting/Datums and datum reference frames", "Rules/B.", "Rules/C.", "Rules/D."), new("Drafting/Tolerances and fits", "Rules", "Mistakes"),
            new("Design/Measurement and inspection", "Rules/A.", "Values/How geometric tolerances are inspected"), new("SolidWorks/Drawings in SOLIDWORKS", "Rules/D."),
            new("SolidWorks/Annotation symbols", "Rules/A.", "Rules/C.", "Values/2.", "Values/3.") },
        ["notes"] = new Pick[] { new("Drafting/Title block, notes and revisions", "Rules/A.", "Rules/B.", "Values", "Mistakes"), new("Drafting/General tolerances", "Rules", "Values", "Mistakes"), new("Design/Coatings and finishes", "Rules/I.", "Values/Company finish pick-list"),
            new("SolidWorks/Drawings in SOLIDWORKS", "Rules/E."), new("SolidWorks/Annotation symbols", "Rules/A.", "Rules/C.", "Values/19.", "Mistakes") },
    };
    // engineering processes the part calls for, matched on the analysis text: each pick names the
    // notes that apply to this stage when the part casts, is machined, moulded or bent - and the
    // stages that get nothing from that note stay out.
    static readonly (string Pattern, string Add, Dictionary<string, string[]> Stages)[] Processes =
    [
        ("cast|die[- ]?cast|foundry", "Design/Casting and die casting", new()
        {
            ["views"] = new[] { "Rules/B.", "Rules/C." }, ["datums"] = new[] { "Rules/C." }, ["features"] = new[] { "Rules/C." }, ["sections"] = new[] { "Rules/B." },
            ["gdt"] = new[] { "Rules/C.", "Rules/D." }, ["notes"] = new[] { "Rules/D.", "Values/Casting-drawing notes" } }),
        ("machin|cnc|mill|turn|drill", "Design/Machining (DFM)", new()
        {
            ["features"] = new[] { "Rules/D.", "Rules/E." }, ["sections"] = new[] { "Rules/D." }, ["gdt"] = new[] { "Rules/A.", "Rules/F." }, ["notes"] = new[] { "Rules/F.", "Values/Roughness" }
        }),
        ("mou?ld|inject", "Design/Plastics part design", new() { ["views"] = new[] { "Rules" }, ["sections"] = new[] { "Rules" }, ["notes"] = new[] { "Rules" } }),
        ("sheet ?metal|bent|bend|laser", "Design/Sheet metal", new() { ["views"] = new[] { "Rules" }, ["features"] = new[] { "Rules" }, ["notes"] = new[] { "Rules" } }),
    ];
    /// <summary>The evidence search terms per stage: what each stage can put into the drawing is itself
    /// a cue - a seal's gland, a cooling channel's wall, a fastener's engagement - so the library half
    /// is pointed at that content rather than given everything.</summary>
    static readonly Dictionary<string, string> StageTerms = new()
    {
        ["views"] = "section view detail view cutting plane drawing sheet layout",
        ["datums"] = "datum feature datum reference frame",
        ["features"] = "dimensioning hole callout position pattern thread depth",
        ["sections"] = "section dimension wall thickness groove depth",
        ["gdt"] = "geometric tolerance position flatness perpendicularity datum",
        ["notes"] = "general tolerance drawing notes surface roughness finish",
    };
    // Role words a critical or functional feature carries, named as the terms a library excerpt about that
    // element says itself: a seal groove answers to O-ring gland depth, a thermal feature to cooling
    // channel and wall thickness.
    static readonly Dictionary<string, string> RoleTerms = new()
    {
        ["sealing"] = "O-ring groove seal gland depth width", ["thermal"] = "cooling channel pin fin wall thickness",
        ["fastening"] = "tapped hole thread engagement insert boss", ["locating"] = "locating pin hole slot datum",
        ["interface"] = "connector port window", ["standard_element"] = "screw insert standard",
    };
    /// <summary>
    /// Every role named here must be a key of RoleTerms, because the evidence query indexes
    /// RoleTerms directly.
    /// </summary>
    static readonly Dictionary<string, string[]> StageRoles = new()
    {
        ["views"] = new[] { "sealing", "thermal", "interface" }, ["datums"] = new[] { "locating" },
        ["features"] = new[] { "fastening", "locating", "interface" }, ["sections"] = new[] { "sealing", "thermal", "fastening" },
        ["gdt"] = new[] { "sealing", "locating", "fastening" }, ["notes"] = new[] { "standard_element" },
    };

    /// <summary>The notes for a stage (clean - citations lose their path), within a character budget -
    /// with the matching rules of thumb appended after each note's own thresholds, so the agent has both. Also
    /// returns the note sections it was given, for the outcome's provenance. The budget keeps the
    /// passes within a request; reaching it ends with a marker the agent can read past with the
    /// read_engineering_note tool.</summary>
    public static (string Text, List<string> Used) For(string stage, JsonObject analysis, int budget = 24000)
    {
        var sb = new StringBuilder();
        var sources = new List<string>();
        if (!Notes.TryGetValue(stage, out var picks)) return (string.Empty, sources);
        var process = (analysis?["part"]?["process_route"]?.ToString() ?? "") + " " + analysis?["process"]?.ToJsonString();
        var picked = picks.ToList();
        // Process notes are appended after the stage's own picks, so they always get the smallest
        // budget share.
        foreach (var (pattern, add, stages) in Processes)
            if (Regex.IsMatch(process ?? "", pattern, RegexOptions.IgnoreCase) && stages.TryGetValue(stage, out var extra))
                picked.Add(new Pick(add, extra));
        var notes = EngineeringNotes.All();
        // Budget shares follow pick order: the first pick weighs 4, the second 2 and every later
        // one 1. With five picks (4+2+1+1+1 = 9) and a budget of 24000, that is about 10666, 5333
        // and 2666 characters each.
        var weights = picked.Select((_, i) => (double)(i == 0 ? 4 : i == 1 ? 2 : 1)).ToList();
        foreach (var (p, w) in picked.Zip(weights))
        {
            if (!notes.TryGetValue(p.Note, out var body)) continue;
            // Each pick gets at least 1500 characters whatever its share, so many picks together
            // can exceed the budget. A null section list means no names, which yields nothing.
            var (excerpt, taken) = Excerpt(body, p.Sections ?? Array.Empty<string>(), (int)Math.Max(1500, budget * w / weights.Sum()));
            // A pick that matched no heading adds neither a header, nor rules of thumb, nor a
            // source.
            if (excerpt.Length == 0) continue;
            sb.Append($"\n[[{p.Note}]] - {string.Join(", ", taken)}:\n").Append(excerpt).Append('\n');
            sources.AddRange(taken.Select(n => p.Note + " § " + n));
            var rules = RulesOfThumb.Top(p.Note, 3);
            if (rules.Count > 0) sb.Append("Rules of thumb: ").Append(string.Join(" | ", rules)).Append('\n');
        }
        var features = (analysis?["features"] as JsonArray) ?? new JsonArray();
        // Only critical or functional features count. A feature without a role gives "", which no
        // stage lists.
        var roles = features.OfType<JsonObject>().Where(f => f["criticality"]?.ToString() is "critical" or "functional")
            .Select(f => f["role"]?.ToString() ?? "").ToHashSet();
        // The evidence query is the stage's own terms plus the role terms of roles the stage cares
        // about. Take "datums" with a critical locating feature: the query becomes "datum feature
        // datum reference frame locating pin hole slot datum".
        var evidence = (StageTerms.TryGetValue(stage, out var terms) ? terms : "") + " "
            + string.Join(" ", (StageRoles.TryGetValue(stage, out var rs) ? rs : Array.Empty<string>())
                .Where(roles.Contains).Select(x => RoleTerms[x]));
        // the library half of the packet: knowledge-base cards from the source books this stage draws on,
        // at most four, in rank order.
        var bookSearch = new StringBuilder();
        try
        {
            // Twelve hits are fetched because notes outside "Sources/" are filtered out before the
            // first four are kept. Each hit is serialised to a JsonElement so its fields can be
            // read by name. A hit without "note" throws, and the catch keeps only the lines
            // appended before it.
            var hits = EngineeringNotes.Search(evidence, 12).Select(h => (JsonElement)JsonSerializer.SerializeToElement(h))
                .Where(h => h.GetProperty("note").GetString()?.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase) == true).Take(4);
            foreach (var h in hits)
            {
                var id = h.GetProperty("note").GetString();
                bookSearch.Append($"- [[{id}]]: ").Append(h.TryGetProperty("gist", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() + " - " : "")
                    .Append(h.TryGetProperty("snippet", out var s) ? s.GetString() : "").Append('\n');
                sources.Add(id!);
            }
        }
        catch { /* best-effort: the books half is optional packet, the agent-reviewed notes are the authority */ }
        // the firm's own knowledge library rides beside the books: evidence the agent may look up by
        // chunk id, never an instruction.
        try
        {
            var kb = KnowledgeStore.Current();
            if (kb.Available)
            {
                var hits = JsonSerializer.Serialize(kb.Search(evidence, 3));
                // The serialised result is used only if it contains "chunk" somewhere, and it is
                // capped at 2500 characters. The source recorded is the search text, not the chunk
                // ids.
                if (hits.Contains("chunk")) { bookSearch.Append("- company library (read_knowledge with a chunk id for more): ").Append(hits.Length > 2500 ? hits[..2500] + "…" : hits).Append('\n'); sources.Add("library: " + evidence); }
            }
        }
        catch { /* best-effort */ }
        if (bookSearch.Length > 0)
            sb.Append("\nFROM THE INDEXED LIBRARY (source excerpts for this part's elements; unreviewed - the notes above decide):\n").Append(bookSearch);
        var text = sb.ToString();
        // The slack of 4000 over the budget absorbs the 1500-character floors and the library
        // lines. Only text past that point is cut.
        if (text.Length > budget + 4000) text = text[..(budget + 4000)] + "…";
        // When nothing was found, the result is "" with no heading, so the stage gets no empty
        // knowledge block.
        return (text.Length == 0 ? "" : $"KNOWLEDGE FOR THIS STAGE (SydaVik's engineering notes - the sections this stage needs; read_engineering_note for the rest):{text}", sources);
    }

    /// <summary>The named sections of a note, capped at a number of characters. A name matching no
    /// heading is skipped, so a note with none of the named sections yields nothing.</summary>
    public static (string Text, List<string> Sections) Excerpt(string note, string[] sections, int max)
    {
        // Carriage returns are removed so that "## " headings and the "---" front-matter line
        // compare exactly on CRLF files.
        var lines = note.Replace("\r", "").Split('\n');
        var start = 0;
        if (lines.Length > 0 && lines[0] == "---") { start = Array.IndexOf(lines, "---", 1) + 1; if (start <= 0) start = 0; }
        // group under top-level "## " sections with their "### " sub-sections; a name picks a top-level
        // section by its key (Rules, Values, Mistakes, MC) or, as "key/prefix", the sub-sections whose
        // titles start with the prefix.
        var top = new List<(string Title, List<string> Body, List<(string Title, List<string> Body)> Subs)>();
        // A key outside the four names matches no section, so that name is skipped.
        int TopIndex(string key) => top.FindIndex(t => key switch
        {
            "Rules" => t.Title.StartsWith("Rules", StringComparison.OrdinalIgnoreCase),
            "Values" => t.Title.StartsWith("Values", StringComparison.OrdinalIgnoreCase),
            "Mistakes" => t.Title.StartsWith("Common mistakes", StringComparison.OrdinalIgnoreCase),
            "MC" => t.Title.StartsWith("How SydaVik", StringComparison.OrdinalIgnoreCase),
            _ => false,
        });
        foreach (var line in lines.Skip(start))
        {
            // Once a section has sub-sections, later plain lines go to the latest sub-section,
            // never back to the section's own body.
            if (line.StartsWith("## ")) top.Add((line[3..].Trim(), new(), new()));
            else if (line.StartsWith("### ") && top.Count > 0) top[^1].Subs.Add((line[4..].Trim(), new()));
            else if (top.Count > 0) (top[^1].Subs.Count > 0 ? top[^1].Subs[^1].Body : top[^1].Body).Add(line);
        }
        var sb = new StringBuilder();
        var taken = new List<string>();
        // A citation such as "(src: [[Sources/Book|alias]] p. 12)" becomes "(src: Book)". Runs of
        // blank lines collapse to one, and an empty body adds nothing under its heading.
        string Clean(List<string> body) { var s = Regex.Replace(string.Join("\n", body), @"\(src: \[\[(?:Sources/)?([^\]|]+)[^)]*\)", "(src: $1)"); s = Regex.Replace(s, @"\n{3,}", "\n\n").Trim(); return s.Length > 0 ? s + "\n" : ""; }
        foreach (var key in sections)
        {
            var parts = key.Split('/', 2);
            var ti = TopIndex(parts[0]); if (ti < 0) continue;
            var (tt, tb, subs) = top[ti];
            if (parts.Length == 1)
            {
                sb.Append("## ").Append(tt).Append('\n').Append(Clean(tb));
                // A whole-section pick leaves out any sub-section whose title contains "gold", in
                // any letter case.
                foreach (var (st, sb2) in subs.Where(s => !s.Title.Contains("gold", StringComparison.OrdinalIgnoreCase)))
                    sb.Append("### ").Append(st).Append('\n').Append(Clean(sb2));
                taken.Add(tt);
            }
            else foreach (var (st, sb2) in subs.Where(s => s.Title.StartsWith(parts[1], StringComparison.OrdinalIgnoreCase)))
            {
                sb.Append("### ").Append(st).Append('\n').Append(Clean(sb2));
                // Provenance drops a trailing "(src: ...)" from the sub-section title.
                taken.Add(Regex.Replace(st, @"\s*\(src:.*$", ""));
            }
            if (sb.Length > max) break;
        }
        var t = sb.ToString();
        // Sections already listed in taken stay listed even when the cut drops part of their text.
        return (t.Length > max ? t[..max] + "…\n" : t, taken);
    }
}
