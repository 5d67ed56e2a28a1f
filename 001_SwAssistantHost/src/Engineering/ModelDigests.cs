using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Engineering;

/// Model digests are the architectural foundation of engineering: each opened model gets a small
/// RAVE-written digest (features, dimensions with names and values, equations, properties, mass,
/// components, mates) kept beside the model and current automatically. This service loads the digests for the
/// models a request concerns into the context, so the engineer can answer most design questions without asking
/// the scout for dimension dumps or opening models one by one. Scout dumps survive only as a fallback for models
/// no digest covers yet.
///
/// Digests never go stale silently: a digest of an open model is refreshed by MightyCad before the request is
/// answered (the engine sweep), and every rendering says how current it is.
public static class ModelDigests
{
    /// How much of the prompt digests may use. Beyond it, unnamed models get one summary line each.
    public const int ContentBudget = 120_000;

    /// How many digest pictures may ride along as images.
    public const int MaxImages = 4;

    public sealed record Entry(string Document, string Path, string Summary, bool Swept = true);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> ByName = new(StringComparer.OrdinalIgnoreCase);

    /// Record digests produced by an engine sweep so they are this turn's authority (by document name), and
    /// keep their plain-English project notes with them.
    public static void Update(JsonElement sweep)
    {
        if (!sweep.TryGetProperty("digests", out var digests) || digests.ValueKind != JsonValueKind.Array) return;
        lock (Gate)
        {
            foreach (var item in digests.EnumerateArray())
            {
                var path = item.TryGetProperty("digest", out var p) ? p.GetString() : null;
                var document = item.TryGetProperty("document", out var d) ? d.GetString() : null;
                // A sweep item whose digest file is missing is skipped, leaving any earlier entry
                // for that document in place.
                if (path is null || document is null || !File.Exists(path)) continue;
                // The summary falls back to the one already held for this document, then to the
                // digest file, so a sweep that omits it keeps the previous text.
                var summary = item.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString()
                    : ByName.GetValueOrDefault(Key(document))?.Summary ?? ReadSummary(path);
                // Entries are keyed by the name without extension, so a part and an assembly
                // sharing a stem replace each other.
                ByName[Key(document)] = new Entry(document, path, summary ?? "");
            }
        }
    }

    /// Pick up digests on disk the engine does not know about - closed models get digests too (the document
    /// name comes from the digest's model file, or else from the digest's own file name). Scans the folders
    /// plus their first-level subfolders for .json digests.
    public static int ScanFolders(IEnumerable<string> folders)
    {
        var added = 0;
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IEnumerable<string> candidates;
            try
            {
                // At most 50 subfolders and 400 files per folder are considered, which bounds scan
                // time on large trees; unreadable subfolders contribute nothing.
                candidates = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateDirectories(folder).Take(50).SelectMany(sub =>
                    {
                        try { return Directory.EnumerateFiles(sub, "*.json"); }
                        catch { return Array.Empty<string>(); }
                    })).Take(400).ToList();
            }
            catch { continue; }
            foreach (var path in candidates)
            {
                try
                {
                    var info = new FileInfo(path);
                    // Files over 3,000,000 bytes are skipped before reading.
                    if (info.Length > 3_000_000) continue;
                    var text = File.ReadAllText(path);
                    // The marker string is a cheap test before parsing; ordinary JSON files beside
                    // the models are passed over without being parsed.
                    if (!text.Contains("\"rave_model_digest\"", StringComparison.Ordinal)) continue;
                    var json = JsonNode.Parse(text);
                    // Naming from the model file keeps its extension, e.g. "Bracket.SLDPRT", while
                    // the file-name fallback has none; both reduce to the same key.
                    var document = json?["file"]?.GetValue<string>() is { } model
                        ? Path.GetFileName(model)
                        : Path.GetFileNameWithoutExtension(path);
                    lock (Gate)
                    {
                        // A live engine sweep is newer than a disk file; never overwrite it.
                        if (ByName.TryGetValue(Key(document), out var existing) && existing.Swept) continue;
                        ByName[Key(document)] = new Entry(document, path, json?["summary"]?.GetValue<string>() ?? "", Swept: false);
                    }
                    // Counts entries written, including ones replacing an earlier disk entry, so
                    // it is not a count of new documents.
                    added++;
                }
                catch { }
            }
        }
        return added;
    }

    public sealed record Loaded(string Text, List<(string Document, string ImagePath)> Images, int Models, int Chars)
    {
        public static readonly Loaded None = new("", new(), 0, 0);
    }

    /// The newest rendering's bookkeeping, for the turn's diagnostics.
    public static (int Models, int Chars) LastLoaded { get; private set; }

    /// Load the digests relevant to a request: the active model and named models in full detail with their
    /// pictures, the rest as summary lines - within budget.
    public static Loaded Load(string request, string? activeDocument, int budget = ContentBudget, bool onlyNamed = false)
    {
        // Selection: the active model, then models mentioned by name, then the rest.
        List<Entry> ordered = All();
        // An unreadable timestamp sorts the entry last among equal ranks.
        static DateTime Written(Entry e) { try { return File.GetLastWriteTimeUtc(e.Path); } catch { return DateTime.MinValue; } }
        if (ordered.Count == 0) return Loaded.None;

        bool IsActive(Entry e) =>
            activeDocument != null && string.Equals(Key(e.Document), Key(activeDocument), StringComparison.OrdinalIgnoreCase);

        int Rank(Entry e)
        {
            var stem = Key(e.Document);
            if (IsActive(e)) return 0;
            // Stems shorter than three characters are never matched by name, since they would turn
            // up inside unrelated words of the request.
            if (request != null && stem.Length >= 3 && request.Contains(stem, StringComparison.OrdinalIgnoreCase)) return 1;
            // A digest the disk knows about but no sweep refreshed means its model is closed or transient - a
            // trap model keeps answering long after its file is gone - so it only rides along when named.
            return e.Swept ? 2 : 3;
        }

        var sb = new StringBuilder();
        var loaded = new List<(Entry Entry, string Rendered, JsonObject Json)>();
        var more = new List<string>();
        int used = 0;
        // Rank order decides who gets the budget first: active 0, named 1, swept 2, disk-only 3;
        // newest digest first within a rank.
        foreach (var e in ordered.OrderBy(Rank).ThenByDescending(Written))
        {
            JsonObject? json;
            // Unparseable or non-object digests are dropped entirely, with no summary line either.
            try { json = JsonNode.Parse(File.ReadAllText(e.Path)) as JsonObject; } catch { json = null; }
            if (json is null) continue;
            var rendered = ModelSheet.Render(json, e.Document, Stale(e, json));
            // A sheet that would cross the budget drops to a summary line, but later, smaller
            // sheets may still fit, so the loop continues rather than stops. With onlyNamed,
            // anything ranked below 1 is listed even when space remains.
            if (used + rendered.Length > budget || (onlyNamed && Rank(e) > 1))
            {
                more.Add("- " + e.Document + ": " + e.Summary);
                continue;
            }
            used += rendered.Length;
            loaded.Add((e, rendered, json));
        }

        // The active model first, then by name; pictures ride along as real images, under a cap.
        var sorted = loaded.OrderBy(t => IsActive(t.Entry) ? 0 : 1).ThenBy(t => t.Entry.Document, StringComparer.OrdinalIgnoreCase).ToList();
        // Only the first four sheets that have an existing picture file contribute one; later
        // sheets go without.
        var images = sorted
            .Select(t => (t.Entry, t.Json))
            .Select(t => (t.Entry.Document, Image: Image(t.Entry, t.Json)))
            .Where(t => t.Image is not null).Take(MaxImages).Select(t => (t.Document, t.Image!)).ToList();

        sb.Append($"\nMODEL SHEETS - {sorted.Count} model(s), loaded automatically from the <name>.json digests beside the models")
          .Append(images.Count > 0 ? "; pictures of " + string.Join(", ", images.Select(i => i.Document)) + " are attached" : "")
          .Append(". These ARE the features, dimensions (full names and values), equations, geometry, holes, flat faces, mass, material, properties, components and mates: use them directly - do not open these models or ask the scout for anything they contain. Inspect SOLIDWORKS only for what they lack (face/edge/entity ids, measurements, interference) or for a model marked possibly out of date.\n");
        foreach (var (_, rendered, _) in sorted) sb.Append(rendered);
        if (more.Count > 0)
            sb.Append(onlyNamed
                ? "OTHER MODELS (not in the plan) - read with get_model_digest(name) only if a step needs them:\n"
                : "NOT LOADED (size budget) - read with get_model_digest(name) when needed:\n")
              .Append(string.Join("\n", more)).Append('\n');
        // The recorded Chars counts sheet text only, not the header or summary lines.
        LastLoaded = (sorted.Count, used);

        return new Loaded(sb.ToString(), images, sorted.Count, used);
    }

    /// Text-only convenience, used for prompt budgeting (events, transcripts). Images are attached separately.
    public static string Contents(string request, string? activeDocument, int budget = ContentBudget)
        => Load(request, activeDocument, budget).Text;

    private static string? Image(Entry entry, JsonObject json)
    {
        var relative = json["image"]?.GetValue<string>();
        if (string.IsNullOrEmpty(relative)) return null;
        // A relative picture path is resolved against the digest's folder, not the working
        // directory.
        var path = Path.IsPathRooted(relative) ? relative : Path.Combine(Path.GetDirectoryName(entry.Path) ?? "", relative);
        return File.Exists(path) ? path : null;
    }

    private static string Stale(Entry entry, JsonObject json)
    {
        // The picture counts as earlier only when "image_stamp" differs from "source_stamp" as
        // text; two missing stamps compare equal and add no note.
        var image = json["image"] != null && json["image_stamp"]?.ToString() != json["source_stamp"]?.ToString()
            ? "; picture from an earlier version" : "";
        // Swept entries are reported current without comparing any file times.
        if (entry.Swept) return $"(current{image})";
        try
        {
            var model = json["file"]?.GetValue<string>();
            // The five-second allowance keeps a model and the digest saved beside it in the same
            // write from reading as out of date.
            if (model is not null && File.Exists(model) && File.GetLastWriteTimeUtc(model) > File.GetLastWriteTimeUtc(entry.Path).AddSeconds(5))
                return "(POSSIBLY OUT OF DATE - the model was saved after this digest; verify values you rely on)";
        }
        catch { }
        return $"(closed model - digest from its last MightyCad update{image})";
    }

    private static string Key(string document) => Path.GetFileNameWithoutExtension(document);

    private static string ReadSummary(string path)
    {
        try { return JsonNode.Parse(File.ReadAllText(path))?["summary"]?.GetValue<string>() ?? ""; } catch { return ""; }
    }

    public static List<Entry> All()
    {
        // Returns a copy so callers can enumerate outside the lock.
        lock (Gate) return ByName.Values.OrderBy(e => e.Document).ToList();
    }

    public static void Reset()
    {
        lock (Gate) ByName.Clear();
    }

    /// The digests context block for engineer prompts. Empty while no models have been digested yet.
    public static string Context()
    {
        var all = All();
        return all.Count == 0 ? "" :
            "\nMODEL DIGESTS (current - written from the open models just now; full features, dimensions, equations, properties, mass, components and mates via get_model_digest(name) - instant: use them instead of opening models or asking the scout for these):\n" +
            string.Join("\n", all.Select(e => "- " + e.Document + ": " + e.Summary)) + "\n";
    }

    /// Find a digest by document name (tolerant: with or without .SLDPRT) or by digest path.
    public static Entry? Find(string name)
    {
        lock (Gate)
        {
            // Lookup by stem makes "PCB" and "PCB.SLDPRT" hit the same entry.
            if (ByName.TryGetValue(Key(name), out var e)) return e;
            var byPath = ByName.Values.FirstOrDefault(x => string.Equals(x.Path, name, StringComparison.OrdinalIgnoreCase));
            if (byPath is not null) return byPath;
        }
        // A name not held in memory is tried as a path: a model path maps to the .json beside it,
        // e.g. "C:\m\PCB.SLDPRT" to "C:\m\PCB.json".
        var path = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? name : Path.ChangeExtension(name, ".json");
        // An entry built here has Swept true by the record default and is not stored.
        return File.Exists(path) && IsDigest(path) ? new Entry(Path.GetFileName(name), path, ReadSummary(path)) : null;
    }

    private static bool IsDigest(string path)
    {
        try { return File.ReadAllText(path).Contains("\"rave_model_digest\"", StringComparison.Ordinal); } catch { return false; }
    }
}

internal sealed class GetModelDigestTool : ILocalTool
{
    public string Name => "get_model_digest";
    public string Description => "Instantly read a part's or assembly's model digest (<name>.json beside the model, kept current by MightyCad): features, dimensions with full names and values, equations, bodies/bounding box, mass, material, custom properties, configurations; for assemblies the components (file, configuration, position) and mates. Use it before opening a model or asking the scout. Optional section limits the answer.";
    public JsonObject Schema => LocalToolCatalog.Obj(
        new[] { "name" },
        ("name", LocalToolCatalog.Str("Model name or title (e.g. 'PCB' or 'Enclosure_Assembly.SLDASM') or the model/digest path.")),
        ("section", LocalToolCatalog.Str("Only one section: features, dimensions, equations, geometry, mass_properties, custom_properties, material, components, mates, model.")));
    public string Risk => "read";

    public Task<ToolOutput> ExecuteAsync(System.Text.Json.JsonElement a, CancellationToken ct)
    {
        var name = LocalToolCatalog.S(a, "name") ?? "";
        var entry = ModelDigests.Find(name);
        if (entry is null)
        {
            var known = string.Join(", ", ModelDigests.All().Select(e => e.Document));
            return Task.FromResult(ToolOutput.Text($"No model digest for '{name}'. Known: {(known.Length > 0 ? known : "none yet")}.", true));
        }
        var text = File.ReadAllText(entry.Path);
        if (LocalToolCatalog.S(a, "section") is { Length: > 0 } section)
        {
            // A section lookup on a digest whose root is not an object throws here.
            var part = JsonNode.Parse(text)?[section];
            text = part is null ? $"The digest of {entry.Document} has no section '{section}'." : part.ToJsonString();
        }
        else if (JsonNode.Parse(text) is System.Text.Json.Nodes.JsonObject obj)
            text = ModelSheet.Render(obj, entry.Document, "(digest)");
        // Output is cut at 60,000 characters, with a hint to ask for one section.
        if (text.Length > 60_000) text = text[..60_000] + "\n… (truncated - ask for one section, e.g. section='dimensions')";
        return Task.FromResult(ToolOutput.Text(text, false));
    }
}
