using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// What the company's drawings SHOW, learned from them, with the way each switch was decided.
/// The learning engine records per drawing whether each sheet feature occurs; this turns those weighted
/// votes into build-time switches: a feature that most of the drawings leave out is not printed, one that
/// most of them show is.  Below MinDrawings drawings, or when the evidence is split, the standard applies
/// and SAYS SO ("SydaVik's default"); a confirmed answer (dissent log) wins.
/// </summary>
public sealed class DrawingFlow
{
    public sealed record Switch(string Id, string Label, bool On, bool Learned, string Basis);

    /// <summary>The sheet switches with what the drawings say, in the order the generator uses them.</summary>
    public static readonly (string Id, string Label, string Stage)[] Switches =
    {
        ("flow.gdt_frames",            "GD&T frames",              "gdt"),
        ("flow.datum_symbols",         "datum symbols",            "datums"),
        ("flow.section_views",         "section views",            null),
        ("flow.detail_views",          "detail views",             null),
        ("flow.hole_tables",           "hole/position tables",     "tables"),
        ("flow.general_notes",         "general notes block",      null),
        ("flow.surface_finish_symbols","surface finish symbols",   null),
        ("flow.notes_sheet",           "separate notes sheet",     null),
        ("flow.blind_cut_hatch",       "blind cuts hatched grey",  null),
    };

    public const int MinDrawings = 3;              // below this nothing is learned, each flow keeps SydaVik's default
    public const double Share = 0.75;              // a switch flips once at least this share of the weighted evidence says so
    /// <summary>
    /// Three placeholder forms, up to 40 characters on one line: &lt;…&gt;, {…}, and [ followed by
    /// an uppercase word, so "[1]" or "[see below]" stay literal text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"<[^<>\n]{1,40}>|\{[^{}\n]{1,40}\}|\[[A-Z][A-Z _/-]{1,38}\]");

    public string Scope { get; private init; } = "";
    public int Drawings { get; private init; }
    public Dictionary<string, Switch> All { get; private init; } = new();
    public string NotesTemplate { get; private init; } = "";
    public string NotesBasis { get; private init; } = "";
    public List<Callout> Callouts { get; private init; } = new();
    public sealed record Callout(string Feature, string Template, string Example, string Basis);

    /// <summary>The decision for one flow; unknown flows are on.</summary>
    public Switch Get(string id) => All.TryGetValue(id, out var s) ? s : new Switch(id, id, true, false, "not learned");

    public bool Gdt => Get("flow.gdt_frames").On;
    public bool Datums => Get("flow.datum_symbols").On;
    public bool Sections => Get("flow.section_views").On;
    public bool Details => Get("flow.detail_views").On;
    public bool HoleTables => Get("flow.hole_tables").On;
    public bool Notes => Get("flow.general_notes").On;
    public bool Roughness => Get("flow.surface_finish_symbols").On;
    public bool NotesSheet => Get("flow.notes_sheet").On;

    /// <summary>The switches that changed the general drawing (the learning appears in the result).</summary>
    public bool Changes => All.Values.Any(s => s.Learned && !s.On)
        || NotesTemplate.Length > 0 || Callouts.Count > 0;

    /// <summary>The pipeline stages whose work does not run.</summary>
    public IEnumerable<string> SkippedStages
    {
        get
        {
            foreach (var (id, _, stage) in Switches)
                if (stage != null && !Get(id).On) yield return stage;
            // Views are one stage, skipped only when both section and detail views are off.
            if (!Sections && !Details) yield return "sections";
        }
    }
    public bool Runs(string stage) => !SkippedStages.Contains(stage);

    /// <summary>Why a stage was skipped; the generator's summary quotes this instead of inventing a reason.</summary>
    public string SkipReason(string stage) => stage is "sections"
        ? $"sections: {Get("flow.section_views").Basis}; details: {Get("flow.detail_views").Basis}"
        : Switches.Where(x => x.Stage == stage).Select(x => Get(x.Id).Basis).FirstOrDefault() ?? "";

    // ---------------------------------------------------------------------
    public static DrawingFlow Current(IEnumerable<string> processes = null)
    {
        // If the conventions fail to load, the result has no switches: every Get is on and not
        // learned, and Changes is false.
        try { return From(ConventionsDb.Load(), processes); } catch { return new DrawingFlow(); }
    }

    /// <summary>The part's processes in the words the drawings are tagged with.  Keywords, not a list of
    /// the company's process names - this only reads what the part IS.</summary>
    public static List<string> ProcessesIn(string route)
    {
        var r = (route ?? "").ToLowerInvariant();
        var found = new List<string>();
        // Each key is added once and in the order of these calls; From sorts them again anyway.
        void tag(string key, string pattern) { if (Regex.IsMatch(r, pattern) && !found.Contains(key)) found.Add(key); }
        tag("machined_cnc", "machin|cnc|mill");
        tag("turned", @"\bturn|lathe");
        tag("die_cast", "die.?cast|hpdc|pressure.?cast");
        tag("sand_cast", "sand.?cast");
        tag("investment_cast", "investment");
        tag("injection_molded", "injection|mou?ld");
        tag("sheet_metal", "sheet");
        tag("extruded", "extru");
        tag("welded", "weld");
        tag("additive_3d_print", "3d.?print|additive|sls|fdm|slm");
        return found;
    }

    /// <summary>The switches for THIS part's process, learned from the drawings tagged with exactly the same
    /// processes when at least MinDrawings of them carry 'flow.' evidence, otherwise from the whole library;
    /// SydaVik's defaults are the final source, per switch and always said where a value came from.</summary>
    public static DrawingFlow From(ConventionsDb db, IEnumerable<string> processes = null)
    {
        // Trimmed, lowercased, deduplicated and sorted, so the order or case of the given
        // processes does not change the sample.
        var wanted = (processes ?? Array.Empty<string>()).Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0)
                        .Distinct().OrderBy(p => p).ToList();
        List<ConventionsDb.DrawingRecord> sample = db.Drawings;
        var scope = "drawings";
        // The drawings of the part's own processes decide when there are enough of them; otherwise everything.
        if (wanted.Count > 0)
        {
            // The tag list must match exactly after lowercasing and sorting: a part tagged only
            // machined_cnc does not use drawings tagged machined_cnc+welded.
            var tagged = db.Drawings.Where(d => d.Processes.Select(p => p.ToLowerInvariant()).OrderBy(p => p).SequenceEqual(wanted)).ToList();
            // The threshold counts drawings with any 'flow.' observation, not evidence for each
            // switch, so a switch can still have n below MinDrawings here and fall to the default
            // instead of to the whole library.
            if (tagged.Count(d => d.Observations.Any(o => o.Id.StartsWith("flow.", StringComparison.Ordinal))) >= MinDrawings)
            { sample = tagged; scope = string.Join("+", wanted) + " drawings"; }
        }

        // Switches, in order: a confirmed answer wins; otherwise the sample's weighted votes
        // ('not shown' checked first, both need MinDrawings of evidence).
        var all = new Dictionary<string, Switch>();
        foreach (var (id, label, _) in Switches)
        {
            // A confirmed value that does not read as yes or no is ignored, and the votes decide.
            if (db.Confirmed.TryGetValue(id, out var confirmed) && YesNo(confirmed.Value) is bool answer)
            {
                all[id] = new Switch(id, label, answer, true, (answer ? "yes" : "no") + " - confirmed by " + confirmed.By);
                continue;
            }
            double yes = 0, no = 0;
            int yn = 0, nn = 0;
            foreach (var d in sample)
            {
                var o = d.Observations.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                // Only the first matching observation of a drawing votes, and a value that is not
                // yes or no is ignored.
                if (o == null || YesNo(o.Value) is not bool v) continue;
                if (v) { yes += d.Weight; yn++; } else { no += d.Weight; nn++; }
            }
            int n = yn + nn;
            double total = yes + no;
            // With mixed evidence the notes sheet ends up off but not learned, so Apply leaves
            // company["notes_sheet"] unset and the generator's own default decides.
            bool fallback = id != "flow.notes_sheet" || n == 0;   // defaults are on; a notes sheet only without any evidence
            // Counts n are drawings, the shares are weights: 3 'no' drawings at weight 1 and 1
            // 'yes' at weight 1 give no/total = 0.75, so the switch is off. With Share above 0.5
            // both tests cannot hold at once.
            if (n >= MinDrawings && total > 0 && no / total >= Share)
                all[id] = new Switch(id, label, false, true, $"not on {nn} of {n} {scope}");
            else if (n >= MinDrawings && total > 0 && yes / total >= Share)
                all[id] = new Switch(id, label, true, true, $"on {yn} of {n} {scope}");
            else
                all[id] = new Switch(id, label, fallback, false, n == 0 ? "not learned" : $"mixed ({yn} yes, {nn} no of {scope}) - SydaVik's default");
        }

        // Notes wording, if the block is on: a company note block named after the part's process first,
        // the most common one among the drawings second, when those agree.
        var template = "";
        var notesBasis = "";
        if (all["flow.general_notes"].On)
        {
            // A company with one note block uses it whatever the part.
            var block = db.Sources.NoteBlocks.FirstOrDefault(nb => wanted.Any(p => nb.Name.Contains(p.Split('_')[0], StringComparison.OrdinalIgnoreCase)))
                ?? (db.Sources.NoteBlocks.Count == 1 ? db.Sources.NoteBlocks[0] : null);
            if (block != null)
            { template = block.Text.Trim(); notesBasis = "company note block '" + block.Name + "'"; }
            else if (Top(db, sample, "flow.notes_template") is { } top) { template = top.Value; notesBasis = top.Basis; }
        }

        // Callout templates: a company-confirmed answer wins, otherwise the most common template per
        // callout across the drawings, when most of them agree.
        var callouts = new List<Callout>();
        // Ids are lowercased, so the same callout spelled in different cases is learned once.
        foreach (var id in sample.SelectMany(d => d.Observations).Select(o => o.Id.ToLowerInvariant())
                                  .Where(i => i.StartsWith("callout.", StringComparison.Ordinal)).Distinct().OrderBy(i => i))
        {
            if (db.Confirmed.TryGetValue(id, out var confirmed))
                callouts.Add(new Callout(id["callout.".Length..], confirmed.Value, "", "confirmed by " + confirmed.By));
            else if (Top(db, sample, id) is { } learned)
                callouts.Add(new Callout(id["callout.".Length..], learned.Value, learned.Example, learned.Basis));
        }

        // Counts only drawings with 'flow.' evidence, the same count the process threshold used.
        return new DrawingFlow
        {
            Drawings = sample.Count(d => d.Observations.Any(o => o.Id.StartsWith("flow.", StringComparison.Ordinal))),
            Scope = scope,
            All = all,
            NotesTemplate = template,
            NotesBasis = notesBasis,
            Callouts = callouts,
        };
    }

    /// <summary>The most-voted value of a switch or template id over the sample, with its basis; null when nothing does.</summary>
    private static (string Value, string Example, string Basis)? Top(ConventionsDb db, List<ConventionsDb.DrawingRecord> sample, string id)
    {
        var counts = sample
            .Select(d => (d, o: d.Observations.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.o != null && !string.IsNullOrWhiteSpace(x.o.Value)).ToList();
        if (counts.Count == 0) return null;
        var groups = counts.GroupBy(x => ConventionsDb.Key(x.o.Value))
            .Select(g => (g, weight: g.Sum(x => x.d.Weight))).OrderByDescending(x => x.weight).ToList();
        double total = groups.Sum(x => x.weight);
        var (g, w) = groups[0];
        // A value needs at least two agreeing drawings (one is enough when only one drawing has
        // the id) and at least half the weight. With A, A, B at weight 1 each, A wins with "2 of 3
        // drawings"; with A, B nothing is learned. OrderByDescending is stable, so a tie goes to
        // the value first seen in sample order.
        if (g.Count() < Math.Min(2, counts.Count) || w / total < 0.5) return null;   // no value learned
        // The returned text is the first drawing's wording in the winning group, trimmed, not the
        // grouping key.
        var o = g.First().o;
        return (o.Value.Trim(), o.Evidence ?? "", $"{g.Count()} of {counts.Count} drawings");
    }

    public static bool? YesNo(string value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        // Only the first word decides: "on request" reads true, "no longer used" reads false. A
        // value that fits neither list, or an empty one, gives null and is not a vote.
        return Regex.IsMatch(v, @"^(yes|y|true|used|present|shown|on)\b")
            ? true : (Regex.IsMatch(v, @"^(no|n|false|none|not used|not shown|absent|off)\b") ? (bool?)false : null);
    }

    /// <summary>Applies the switches to a spec-in-progress; returns one line per applied change.</summary>
    public List<string> Apply(JsonObject spec, JsonObject survey = null)
    {
        var applied = new List<string>();
        // Named features first, so their callouts lead the drawing.
        if (survey?["recesses"] is JsonArray recessesForCallout && Callouts.Count > 0) applied.AddRange(AddCallouts(spec, recessesForCallout));
        // Hole rows get their callout text in the company's format.
        if (Callouts.Count > 0) applied.AddRange(FormatHoles(spec, survey));
        // Blind recess floors are hatched grey: one hatch per floor.
        if (Get("flow.blind_cut_hatch").On && survey?["recesses"] is JsonArray recessesForHatch)
            applied.AddRange(AddHatches(spec, recessesForHatch));
        // Without a plan in the spec this array is not attached to it, so edits to it change
        // nothing.
        var plan = spec["dimension_plan"] as JsonArray ?? new JsonArray();
        var company = spec["company"] as JsonObject ?? new JsonObject();
        // Attached now so the switches below can write into it; it is removed again at the end if
        // it stays empty.
        spec["company"] = company;

        // Off datums: positions ordinate from the outer walls (the faces a datum would name).
        if (!Datums)
        {
            // Built before the datum rows are removed further down; labels are uppercased and the
            // first entity per label wins.
            var datumEntity = plan.Where(i => Kind(i) == "datum" && Str(i?["label"]) != null && Str(i?["entity"]) != null)
                .GroupBy(i => Str(i["label"]).Trim().ToUpperInvariant()).ToDictionary(g => g.Key, g => Str(g.First()["entity"]));
            foreach (var position in plan.Where(i => Kind(i) is "locate" or "heights" or "hole_table"))
            {
                if (string.IsNullOrWhiteSpace(Str(position?["origin"])))
                {
                    // X and Y ordinate from the outer walls when their datums exist: B before A, never C.
                    var letters = Kind(position) == "heights" ? new[] { "A" } : new[] { "B", "A" };
                    var entity = letters.Select(l => datumEntity.GetValueOrDefault(l)).FirstOrDefault(e => e != null);
                    if (entity != null) position["origin"] = entity;
                }
                // C becomes the second origin only when the row's origin is B's entity, whether it
                // was set just now or was already there.
                if (Kind(position) == "locate" && datumEntity.TryGetValue("B", out var ex) && datumEntity.TryGetValue("C", out var ey)
                    && Str(position["origin"]) == ex && string.IsNullOrWhiteSpace(Str(position["origin_2"])))
                    position["origin_2"] = ey;
                position.AsObject().Remove("datum");
            }
            int left = RemoveKind(plan, i => Kind(i) == "datum");
            if (left > 0) applied.Add($"{left} datum symbol(s) left out - {Get("flow.datum_symbols").Basis}");
            (spec["dimensioning"] as JsonObject)?.Remove("datum_face_ids");
            // Written even when the plan had no datum rows, so the datum table stays off.
            company["datum_table"] = false;
        }
        if (!Gdt)
        {
            int left = RemoveKind(plan, i => Kind(i) == "frame");
            if (left > 0) applied.Add($"{left} GD&T frame(s) left out - {Get("flow.gdt_frames").Basis}");
            // Reported only when the tolerances object really had frames.
            if (spec["tolerances"] is JsonObject tols && tols.Remove("frames"))
                applied.Add("frame tolerances left out");
            // Without frames there are no basic dimensions either; the size tolerance reads ± linear.
            foreach (var size in plan.Where(i => Str(i?["tolerance"]?["type"]) == "basic").ToList())
                size.AsObject().Remove("tolerance");
            (spec["dimensioning"] as JsonObject ?? (spec["dimensioning"] = new JsonObject()))["tolerance_type"] = "plus_minus";
        }
        if (!Sections)
            applied.AddRange(Views(spec, "sections", "section", Get("flow.section_views").Basis));
        if (!Details)
            applied.AddRange(Views(spec, "details", "detail", Get("flow.detail_views").Basis));
        // Only section views turn off auto_sections; details alone leave it as it is.
        if (!Sections) company["auto_sections"] = false;       // the notes line and the sections agree

        // Off hole tables: the table rows become ordinate positions - the same part and the same dimensions.
        if (!HoleTables)
        {
            var tables = plan.Where(i => Kind(i) == "hole_table").ToList();
            // The datum block above already gave hole_table rows their origins, so the converted
            // rows keep them.
            foreach (var table in tables) { table["kind"] = "locate"; table.AsObject().Remove("sizes"); }
            if (tables.Count > 0) applied.Add($"{tables.Count} hole table(s) made ordinate positions - {Get("flow.hole_tables").Basis}");
        }

        // Off roughness: the company's drawings carry no surface finish symbols, so they are left out.
        if (!Roughness)
        {
            var left = RemoveKind(plan, i => Kind(i) == "roughness");
            if (left > 0) applied.Add($"{left} roughness symbol(s) left out - {Get("flow.surface_finish_symbols").Basis}");
        }

        // Off notes: the general notes are left out.  A template overrides the notes wording.
        if (!Notes)
        {
            // The notes are always set to an empty array, even when the spec had none.
            if (spec["notes"] is JsonArray left && left.Count > 0)
                applied.Add($"general notes left out ({left.Count} line(s)) - {Get("flow.general_notes").Basis}");
            spec["notes"] = new JsonArray();
        }
        else if (NotesTemplate.Length > 0)
        {
            // The company's own block, in its own order and with its own numbering: the part's lines
            // fill the placeholders, the template's other lines stay.
            var planned = (spec["notes"] as JsonArray)?.Select(n => Str(n) ?? "").Where(n => n.Trim().Length > 0).ToList() ?? new List<string>();
            var properties = (spec["properties"] as JsonObject)?.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "")
                ?? new Dictionary<string, string>();
            var (lines, open, rest) = MergeNotes(NotesTemplate, planned, properties);
            spec["notes"] = new JsonArray(lines.Select(l => (JsonNode)l).ToArray());
            // Plan lines longer than 60 characters are cut in the report.
            applied.Add($"general notes: the company's block ({NotesBasis}), {lines.Count} line(s)"
                + (open.Count > 0 ? "; still to fill: " + string.Join(", ", open) : "")
                + (rest.Count > 0 ? "; plan lines not in the company block left out: " + string.Join(" | ", rest.Select(d => d.Length > 60 ? d[..60] + "…" : d)) : ""));
            // A template that carries its own heading needs no second one.
            if (Regex.IsMatch(lines.FirstOrDefault() ?? "", @"^\s*(GENERAL\s+)?NOTES\b", RegexOptions.IgnoreCase))
                company["notes_heading"] = "";
        }

        // A learned 'no notes sheet': no separate notes sheet for the part.
        var notesSheet = Get("flow.notes_sheet");
        // Only a learned "no" is written; an unlearned off leaves the key unset.
        if (notesSheet is { Learned: true, On: false })
        {
            company["notes_sheet"] = false;
            applied.Add("no separate notes sheet - " + notesSheet.Basis);
        }

        // An empty company block is nothing to transmit: the model's defaults stand.
        if (company.Count == 0) spec.Remove("company");
        return applied;
    }

    /// <summary>Adds a callout in the company's format for every surveyed recess whose kind has a learned
    /// callout template: recesses with the same feature and text share ONE callout when the template carries
    /// a count placeholder, and the plan's size rows of the walls and the height entries of the floors the
    /// callouts cover are removed.  A template value that is not measured leaves the recess without a callout.</summary>
    public List<string> AddCallouts(JsonObject spec, JsonArray recesses)
    {
        var applied = new List<string>();
        var plan = spec["dimension_plan"] as JsonArray ?? new JsonArray();
        spec["dimension_plan"] = plan;
        // Floors that already have a callout are skipped, so running Apply again adds no
        // duplicates.
        var lettered = new HashSet<string>(plan.Where(i => Kind(i) == "callout").Select(i => Str(i?["entity"]) ?? ""));
        var made = new List<(string Text, string Entity, List<string> Walls, string Feature)>();
        var unfilled = new List<string>();
        foreach (JsonObject r in recesses.OfType<JsonObject>())
        {
            // A missing or non-numeric size reads as 0, so a pocket without depth_mm counts as 1
            // mm deep or less and takes the face_recess format when one exists.
            double N(string key) => r[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
            var floor = Str(r["floor"]);
            if (floor == null || lettered.Contains(floor)) continue;
            var depth = N("depth_mm");
            var kind = Str(r["kind"]) ?? "pocket";
            // A flat pocket 1 mm deep or less is a face recess when the company has a format for that.
            var feature = kind == "pocket" && depth <= 1
                ? Callouts.FirstOrDefault(c => c.Feature.Equals("face_recess", StringComparison.OrdinalIgnoreCase)) ?? Callouts.FirstOrDefault(c => c.Feature.Equals(kind, StringComparison.OrdinalIgnoreCase))
                : Callouts.FirstOrDefault(c => c.Feature.Equals(kind, StringComparison.OrdinalIgnoreCase));
            if (feature == null) continue;
            var values = new Dictionary<string, double> { ["depth"] = depth, ["width"] = N("width_mm"), ["length"] = N("length_mm") };
            // Depth, width and length are always supplied, even as 0; text is null only when the
            // template names some other value. The count placeholder survives for later.
            var text = Fill(feature.Template, values, out var missing);
            if (text == null) { unfilled.Add($"{kind} ({missing})"); continue; }
            var walls = new List<string> { floor };
            if (r["walls"] is JsonArray w) walls.AddRange(w.Select(x => Str(x)).Where(x => x != null));
            made.Add((text!, floor, walls, feature.Feature));
        }
        var counts = new List<string>();
        // The texts still carry the count placeholder here, so recesses of the same size group
        // together before the number goes in.
        foreach (var g in made.GroupBy(m => (m.Feature, m.Text)))
        {
            // A template with a count placeholder writes one callout for the whole group.
            var one = Regex.IsMatch(Callouts.First(c => c.Feature.Equals(g.Key.Feature, StringComparison.OrdinalIgnoreCase)).Template, @"\{\s*(n|count|qty)\s*\}", RegexOptions.IgnoreCase);
            // With a count template only the group's first floor gets the callout; the other
            // members still count as covered below.
            foreach (var m in one ? new[] { g.First() } : g.ToArray())
            {
                var text = one ? Count(m.Text, g.Count()) : m.Text;
                counts.Add(text);
                plan.Add(new JsonObject { ["kind"] = "callout", ["feature"] = g.Key.Feature.Replace('_', ' ') + " " + text, ["entity"] = m.Entity, ["text"] = text });
            }
        }
        // A feature named by a callout is not sized again by its plan rows.
        var covered = new HashSet<string>(made.SelectMany(m => m.Walls));
        var floors = new HashSet<string>(made.Select(m => m.Entity));
        var left = 0;
        // A size row goes only when every one of its entities belongs to a covered recess; a row
        // that also sizes anything else stays.
        foreach (var i in plan.Where(i => Kind(i) == "size"
                && i?["entities"] is JsonArray ents && ents.Count > 0
                && ents.All(e => Str(e) is string x && covered.Contains(x))).ToList()) { plan.Remove(i); left++; }
        foreach (var i in plan.Where(i => Kind(i) == "heights" && i?["entities"] is JsonArray).ToList())
        {
            var ent = (JsonArray)i["entities"];
            // Heights rows lose just the covered floors, and a row left with no entities is
            // removed.
            foreach (var e in ent.Where(e => Str(e) is string x && floors.Contains(x)).ToList()) { ent.Remove(e); left++; }
            if (ent.Count == 0) plan.Remove(i);
        }
        if (made.Count > 0)
            applied.Add($"{counts.Count} groove/pocket callout(s) for {made.Count} feature(s) in the company's format "
                + $"({string.Join(", ", counts.Distinct().Take(6))})"
                + (left > 0 ? $"; {left} plan size(s) of the same features left out" : ""));
        if (unfilled.Count > 0)
            applied.Add("callouts not made - the format names a value SydaVik does not measure: " + string.Join("; ", unfilled));
        return applied;
    }

    /// <summary>Adds one grey hatch per blind recess floor that has none yet.</summary>
    public static List<string> AddHatches(JsonObject spec, JsonArray recesses)
    {
        var plan = spec["dimension_plan"] as JsonArray ?? new JsonArray();
        spec["dimension_plan"] = plan;
        var hatched = new HashSet<string>(plan.Where(i => Kind(i) == "hatch").Select(i => Str(i?["entity"]) ?? ""));
        int added = 0;
        foreach (JsonObject r in recesses.OfType<JsonObject>())
        {
            var floor = Str(r["floor"]);
            // HashSet.Add returns false for a floor that already has a hatch, so each floor is
            // hatched once.
            if (floor != null && hatched.Add(floor))
            {
                plan.Add(new JsonObject { ["kind"] = "hatch", ["feature"] = (Str(r["kind"]) ?? "pocket") + " floor (blind cut)", ["entity"] = floor });
                added++;
            }
        }
        return added > 0
            ? new List<string> { $"{added} blind cut(s) hatched grey (groove, pocket and recess floors)" }
            : new List<string>();
    }

    /// <summary>Writes the company's through-hole or blind-hole callout onto every plan hole row that does not
    /// already name a thread, counterbore, countersink or spot face: diameter and depth come from the
    /// surveyed hole groups, and a hole is through when its suffix says so or, without a depth mark, when
    /// its depth reaches the part's size along the hole's axis.</summary>
    public List<string> FormatHoles(JsonObject spec, JsonObject survey)
    {
        var applied = new List<string>();
        // Exact match works because From stores callout features in lowercase.
        var callout = Callouts.FirstOrDefault(c => c.Feature == "through_hole");
        var blind = Callouts.FirstOrDefault(c => c.Feature == "blind_hole");
        if (callout == null && blind == null) return applied;
        var byEdge = new Dictionary<string, (double Diameter, double Depth, string Direction)>();
        var holes = survey?["holes"]?["groups"] as JsonArray ?? new JsonArray();
        foreach (JsonObject g in holes.OfType<JsonObject>())
        {
            var dia = Number(g["diameter_mm"]);
            var dir = Str(g["direction"]) ?? "";
            foreach (JsonObject m in (g["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (Str(m["edge"]) is string e) byEdge[e] = (dia, Number(m["depth_mm"]), dir);
        }

        // The part's size along a direction such as "+Z"; 0 when unknown.
        double DocDepth(string dir)
        {
            // Expects a sign and an axis such as "+Z" or "-X"; anything else gives axis -1 and
            // extent 0.
            var axis = dir.Length == 2 ? "XYZ".IndexOf(dir[1]) : -1;
            return axis >= 0 && survey?["size_mm"] is JsonArray size && size.Count == 3
                && size[axis] is JsonValue sv && sv.TryGetValue<double>(out var extent) ? extent : 0;
        }

        var made = new List<string>();
        var plan = spec["dimension_plan"] as JsonArray ?? new JsonArray();
        foreach (JsonObject i in plan.OfType<JsonObject>().Where(i => Str(i["kind"]) == "hole"))
        {
            var suffix = Str(i["suffix"]) ?? "";
            // Threads, counterbores, countersinks and spot faces keep the callout they already
            // have.
            if (Regex.IsMatch(suffix, @"\bM\d|UN[CF]|NPT|G\s?\d|⌴|⌵|C'?BORE|CSK|SPOT", RegexOptions.IgnoreCase)) continue;
            var members = new[] { Str(i["entity"]) }
                .Concat((i["entities"] as JsonArray ?? new JsonArray()).Select(x => Str(x))).Where(x => x != null).ToList();
            // The first row entity found among the surveyed edges supplies diameter, depth and
            // direction.
            var hole = members.Select(e => byEdge.TryGetValue(e!, out var h) ? h : ((double Diameter, double Depth, string Direction)?)null)
                              .FirstOrDefault(h => h.HasValue);
            if (hole is not { } hl || hl.Diameter <= 0) continue;
            // Without THRU or a depth mark, a hole is through when its depth is within 0.05 mm of
            // the part's extent: extent 20, depth 19.96 is through, 19.9 is blind. An unknown
            // extent (0) never makes a hole through this way.
            bool through = Regex.IsMatch(suffix, "THRU", RegexOptions.IgnoreCase) || (!Regex.IsMatch(suffix, @"[↧↓]|DEEP|DEPTH", RegexOptions.IgnoreCase) && DocDepth(hl.Direction) is > 0 and var td && hl.Depth >= td - 0.05);
            var chosen = through ? callout : blind;
            if (chosen == null) continue;
            // Rows without an integer count are treated as one hole.
            var count = i["count"] is JsonValue cv && cv.TryGetValue<int>(out var c) ? c : 1;
            // Any diameter placeholder of the template takes the hole's diameter.
            var format = Regex.Replace(chosen.Template, @"\{\s*(d|dia|diam|diameter|size)\s*\}", "{diameter}", RegexOptions.IgnoreCase);
            // A hole template naming width or length fills to null and the row is left unchanged.
            var text = Fill(format, new() { ["depth"] = hl.Depth, ["diameter"] = hl.Diameter }, out _);
            if (text == null) continue;
            text = Count(text, count);
            i["callout_text"] = text;
            made.Add(text);
        }
        if (made.Count > 0)
            applied.Add($"{made.Count} hole callout(s) in the company's format ({string.Join(", ", made.Distinct().Take(4))})");
        return applied;
    }

    /// <summary>Fills a template's numeric placeholders with the measured values; the out value is the first
    /// placeholder that is not measured (the template is then not usable and null is returned).  With a
    /// partial text, unknown placeholders are kept.</summary>
    public static string Fill(string template, Dictionary<string, double> values, out string unknown, string partial = null)
    {
        string missing = null;
        var filled = Regex.Replace(partial ?? template, @"\{\s*([A-Za-z_]+)\s*\}", m =>
        {
            var key = m.Groups[1].Value.ToLowerInvariant() switch
            {
                "depth" or "deep" or "dp" or "d" or "h" => "depth",
                "width" or "size" or "b" or "w" => "width",
                "length" or "len" or "a" or "l" => "length",
                "count" or "qty" or "n" => "n",
                var k => k,
            };
            if (values.TryGetValue(key, out var v)) return Num(v);
            // The count is never reported as missing; Count fills it once the number is known.
            if (partial != null || key == "n") return m.Value;        // the count fills in when the plan is written
            missing ??= m.Value;
            return m.Value;
        });
        unknown = missing ?? "";
        return missing == null ? filled : null;
    }

    /// <summary>Writes the callout's count: the count placeholder becomes the number, and for a count of one
    /// it is removed together with its "X" (or its bracketed group).</summary>
    public static string Count(string text, int n)
    {
        if (n <= 1)
        {
            text = Regex.Replace(text, @"\s*\([^()]*\{\s*(?:n|count|qty)\s*\}[^()]*\)", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\{\s*(?:n|count|qty)\s*\}\s*[xX×]\s*", "", RegexOptions.IgnoreCase);
        }
        // Count 4 turns "{n}X Ø6 THRU" into "4X Ø6 THRU"; a count of 0 or 1 turns it into "Ø6
        // THRU", and "R2 ({n} PL)" into "R2".
        return Regex.Replace(text, @"\{\s*(?:n|count|qty)\s*\}", n.ToString(System.Globalization.CultureInfo.InvariantCulture), RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// 12.5 prints as "12.5", 3.456 as "3.46" and 10.0 as "10", always with a dot.
    /// </summary>
    private static string Num(double v) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static double Number(JsonNode n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static IEnumerable<string> Views(JsonObject spec, string key, string word, string basis)
    {
        int left = 0;
        // Top-level and per-sheet view lists are both emptied, and the count covers both.
        if (spec[key] is JsonArray top) { left += top.Count; spec[key] = new JsonArray(); }
        if (spec["sheets"] is JsonArray sheets)
            foreach (JsonObject sheet in sheets.OfType<JsonObject>())
                if (sheet[key] is JsonArray a) { left += a.Count; sheet[key] = new JsonArray(); }
        int items = 0;
        foreach (JsonObject i in (spec["dimension_plan"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var view = Str(i["view"]);
            // Plan items placed on such a view lose their view and go to the plain views; "section
            // views" does not match "section" here, "Section A-A" does.
            if (view != null && Regex.IsMatch(view, @"^\s*" + word + @"\b", RegexOptions.IgnoreCase)) { i.Remove("view"); items++; }
        }
        if (left > 0 || items > 0) yield return $"{left} {word} view(s) left out{(items > 0 ? $", {items} item(s) go to the plain views" : "")} - {basis}";
    }

    private static int RemoveKind(JsonArray plan, Func<JsonNode, bool> which)
    {
        // Collected first, because removing from the array while enumerating it would throw.
        var hit = plan.Where(which).ToList();
        foreach (var i in hit) plan.Remove(i);
        return hit.Count;
    }

    private static string Kind(JsonNode i) => Str(i?["kind"]) ?? "";
    /// <summary>
    /// Numbers and other non-string values give null, so they never match a kind or entity.
    /// </summary>
    private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A note line without its leading number ("1. ").</summary>
    private static string Known(string s) => Regex.Replace(s, @"^\s*\d+\s*[.)-]\s*", "").Trim();

    /// <summary>Merges the company's approved general-notes template with what the part's drawings said:
    /// every template line is kept, in the template's layout and numbering, its placeholders are filled
    /// from the part's own plan lines or from a property named like the placeholder
    /// ("SOLIDWORKS_REVISION"); template lines the part never said are kept as the company's standard notes;
    /// plan lines the template does not carry come back as leftovers.</summary>
    public static (List<string> Merged, List<string> Open, List<string> Leftovers) MergeNotes(
        string template, List<string> planned, Dictionary<string, string> properties)
    {
        var used = new HashSet<int>();
        var merged = new List<string>();
        var open = new List<string>();
        // Blank template lines are dropped, so the merged notes have no empty lines.
        foreach (var raw in template.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0))
        {
            var line = raw.TrimEnd();
            var marker = Placeholder.Match(line);
            if (!marker.Success)
            {
                // A fixed line the plan also says (case-insensitive, numbering ignored) consumes that plan line.
                var exact = planned.FindIndex(p => string.Equals(Known(p), Known(line), StringComparison.OrdinalIgnoreCase));
                if (exact >= 0) used.Add(exact);
                merged.Add(line);
                continue;
            }
            // Only the first placeholder matters here. "3. MATERIAL: <MATERIAL>" gives the prefix
            // "MATERIAL", and a plan line "MATERIAL: 6061-T6" becomes "3. MATERIAL: 6061-T6".
            var prefix = Known(line[..marker.Index]).TrimEnd(':', ' ', '-');
            // Prefixes under 4 characters are too unspecific to pick a plan line, so those lines
            // go straight to the property fill.
            var hit = prefix.Length >= 4
                ? Enumerable.Range(0, planned.Count).Where(k => !used.Contains(k) && Known(planned[k])
                    .StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).First()
                : -1;
            if (hit >= 0)
            {
                used.Add(hit);
                // The template's own numbering stays ("1. REMOVE…"), the part's words follow it.
                var number = Regex.Match(line, @"^\s*\d+\s*[.)-]\s*").Value;
                // The whole line is taken from the plan; only the template's number is kept from
                // the template line.
                merged.Add(number + Known(planned[hit]));
                continue;
            }
            var filled = Placeholder.Replace(line, ph =>
            {
                // A property named like the placeholder fills it.
                var name = ph.Value.Trim(new[] { '<', '>', '{', '}', '[', ']' }).Trim().Replace(" ", "").Replace("_", "");
                var value = properties.FirstOrDefault(kv => kv.Key.Replace(" ", "").Replace("_", "")
                        .Equals(name, StringComparison.OrdinalIgnoreCase)
                    || (name.Length >= 4 && kv.Key.Contains(name, StringComparison.OrdinalIgnoreCase))).Value;
                if (!string.IsNullOrWhiteSpace(value)) return value;
                // An unfilled placeholder stays in the line as written and is reported once per
                // occurrence.
                open.Add(ph.Value);
                return ph.Value;
            });
            merged.Add(filled);
        }
        var rest = planned.Where((p, i) => !used.Contains(i)).ToList();
        return (merged, open, rest);
    }

    /// <summary>The learned conventions as instructions, or "" when nothing changes the general drawing.</summary>
    public string Brief()
    {
        if (!Changes) return "";
        var sb = new StringBuilder($"\nCOMPANY DRAWING CONVENTIONS (learned from {Drawings} of the company's {Scope}; the app enforces them):\n");
        // Only learned "off" switches are listed; an off that comes from a default is not
        // mentioned.
        var off = All.Values.Where(s => s.Learned && !s.On).ToList();
        if (off.Count > 0)
            sb.Append("- The company's drawings have NO ").Append(string.Join(", ", off.Select(s => s.Label)))
              .Append(". Do not add any, do not ask for them and do not report their absence. ")
              .Append(off.Any(s => s.Id == "flow.section_views") ? "A hidden feature is shown from the view on its side, never by a new section. " : "")
              .Append(off.Any(s => s.Id == "flow.datum_symbols") ? "Positions still start from the outer walls (the faces a datum would name). " : "").Append('\n');
        if (!Notes)
        {
            sb.Append("- No general notes block: everything the drawing says is on the views and in the title block.\n");
        }
        else if (NotesTemplate.Length > 0)
            sb.Append($"- General notes are the company's block ({NotesBasis}) - its wording, order and numbering:\n")
              .Append(Indent(NotesTemplate)).Append('\n');
        if (Callouts.Count > 0)
        {
            sb.Append("- Callouts are written in the company's format (fill the values from the model; one callout per feature, on a short leader). The app already placed the callouts of the grooves and pockets it found in the model - do not size those features again:\n");
            foreach (var c in Callouts) sb.Append($"  {c.Feature}: {c.Template}{(c.Example.Length > 0 ? "   e.g. «" + c.Example + "»" : "")}\n");
        }
        return sb.ToString();
    }

    private static string Indent(string text) => string.Join("\n", text.Replace("\r", "").Split('\n').Select(l => "    " + l));

    public object Summary() => new
    {
        drawings = Drawings, scope = Scope,
        switches = All.Values.Select(s => new { id = s.Id, label = s.Label, on = s.On, learned = s.Learned, basis = s.Basis }),
        skipped = SkippedStages.Distinct().ToList(),
        notes = NotesTemplate.Length > 0 ? new { basis = NotesBasis, text = NotesTemplate } : null,
        callouts = Callouts.Select(c => new { feature = c.Feature, template = c.Template, example = c.Example, basis = c.Basis }),
    };
}
