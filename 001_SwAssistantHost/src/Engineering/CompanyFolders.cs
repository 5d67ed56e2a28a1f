/*
 * Keeps a settings-stored list of reference folders and serves searches and reads over their
 * contents. Save writes the list; All reads it back on every call. Files walks one folder into a
 * cached list of paths, and Find filters and ranks those lists by query words. Resolve admits only
 * paths that sit under a listed root. Both tools go through these helpers: FindCompanyFilesTool
 * calls Find, and ReadCompanyFileTool calls Resolve before reading.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Engineering;

/// <summary>A folder of existing released parts, drawings and standards the company keeps.</summary>
public sealed record CompanyFolder(string Path, string Name);

/// <summary>The Settings list of reference folders - the engineer's own released parts, drawings and
/// standards, read-only at work so the assistant reuses them instead of rebuilding from scratch.</summary>
public static class CompanyFolders
{
    const int MaxFiles = 60_000;
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Cache of walks keyed by folder path, compared case-insensitively, holding when the walk ran,
    /// its files and whether it stopped early. Files fills it, Save prunes it and Event reads its
    /// counts.
    /// </summary>
    static readonly ConcurrentDictionary<string, (DateTime At, List<string> Files, bool Partial)> Index = new(StringComparer.OrdinalIgnoreCase);

    public static List<CompanyFolder> All()
    {
        try
        {
            // Settings are re-read on every call, and any read or parse failure gives an empty
            // list. Entries without a path are dropped, and an empty name falls back to NameOf, so
            // a path of C:\Std\ with no name is shown as Std.
            var raw = SettingsFile.Read(SettingsStore.FilePath)["companyFolders"] as JsonArray;
            if (raw is null) return new List<CompanyFolder>();
            return raw.OfType<JsonObject>()
                .Select(o => new CompanyFolder(o["path"]?.GetValue<string>() ?? "", o["name"]?.GetValue<string>() ?? ""))
                .Where(f => f.Path.Length > 0)
                .Select(f => f with { Name = f.Name.Length > 0 ? f.Name : NameOf(f.Path) })
                .ToList();
        }
        catch { return new List<CompanyFolder>(); }
    }

    /// <summary>A friendly name for a folder path - its last part.</summary>
    public static string NameOf(string path)
    {
        // Trailing separators are trimmed first, otherwise GetFileName would return an empty leaf.
        // If the leaf is still empty, the whole path is used as the name.
        var leaf = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
        return leaf is { Length: > 0 } ? leaf : path;
    }

    /// <summary>Save the list - duplicates dropped, at most 20 folders; cached walks of removed folders are forgotten.</summary>
    public static void Save(IEnumerable<CompanyFolder> folders)
    {
        // The first entry for each path wins, compared case-insensitively, and the 20-folder cap
        // applies after duplicates are removed.
        var clean = folders.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(20).ToList();
        SettingsFile.Update(SettingsStore.FilePath, o =>
        {
            o["companyFolders"] = new JsonArray(clean.Select(f => (JsonNode?)new JsonObject
            {
                ["path"] = f.Path, ["name"] = f.Name,
            }).ToArray());
        });
        // Walks of folders that are no longer listed are dropped, so Event stops reporting file
        // counts for them.
        foreach (var key in Index.Keys.Where(k => !clean.Any(f => string.Equals(f.Path, k, StringComparison.OrdinalIgnoreCase))))
            Index.TryRemove(key, out _);
    }

    /// <summary>Every searchable file in a folder, walked with a 60k-file cap and an 8 s budget and kept
    /// for ten minutes - the flag is set when the walk was cut short.</summary>
    public static (List<string> Files, bool Partial) Files(CompanyFolder f)
    {
        // A fresh hit returns the cached list object itself, not a copy, so callers share it.
        if (Index.TryGetValue(f.Path, out var hit) && DateTime.UtcNow - hit.At < Fresh) return (hit.Files, hit.Partial);
        var files = new List<string>();
        var partial = false;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // A stack, so the walk goes depth-first.
        var queue = new Stack<string>();
        // A missing folder yields an empty, non-partial result, and that result is cached too.
        if (Directory.Exists(f.Path)) queue.Push(f.Path);
        while (queue.Count > 0)
        {
            // The limits are checked only before each directory, so one large directory can push
            // the count past MaxFiles.
            if (watch.Elapsed > Budget || files.Count >= MaxFiles) { partial = true; break; }
            var dir = queue.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                    if (!Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal)) files.Add(file);
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if ((File.GetAttributes(sub) & (FileAttributes.Hidden | FileAttributes.System)) == 0) queue.Push(sub);
            }
            catch { /* folder no longer readable */ }
        }
        // A cut-short walk is cached as well, so searches in the next ten minutes see the same
        // partial list and flag.
        Index[f.Path] = (DateTime.UtcNow, files, partial);
        return (files, partial);
    }

    /// <summary>Extensions per kind - shared by the assistant's search tool and the library "All files" mode.</summary>
    public static readonly Dictionary<string, string[]> Kinds = new()
    {
        ["cad"] = new[] { ".sldprt", ".sldasm", ".slddrw", ".step", ".stp", ".igs", ".iges", ".x_t", ".stl" },
        ["docs"] = new[] { ".pdf", ".xlsx", ".xls", ".docx", ".txt", ".md", ".csv" },
        ["images"] = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" },
    };

    /// <summary>Search the folders for files whose name or relative path contains every word - most matching
    /// names first, shorter names first, capped at 40.</summary>
    public static object Find(string query, string? kind, int max = 40)
    {
        // An empty query gives no words, and then every file passes the match below with a score
        // of zero.
        var words = query.ToLowerInvariant().Split(new[] { ' ', '_', '-', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // An unknown kind gives a null filter, so all extensions pass.
        HashSet<string>? wanted = kind is not null && Kinds.TryGetValue(kind, out var exts) ? exts.ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
        var hits = new List<(string Path, string Folder, int Score)>();
        var partialFolders = new List<string>();
        foreach (var folder in All())
        {
            var (files, partial) = Files(folder);
            if (partial) partialFolders.Add(folder.Name);
            foreach (var file in files)
            {
                if (wanted is not null && !wanted.Contains(Path.GetExtension(file))) continue;
                // Matching uses the path below the folder root, so words in the root itself match
                // nothing. For root D:\Parts and file D:\Parts\Brackets\b-12.sldprt, rel is
                // \brackets\b-12.sldprt. The query bracket 12 matches it, and it scores 1 because
                // only 12 appears in the file name.
                var rel = (file.Length > folder.Path.Length ? file[folder.Path.Length..] : file).ToLowerInvariant();
                if (!words.All(rel.Contains)) continue;
                var name = Path.GetFileName(file).ToLowerInvariant();
                hits.Add((file, folder.Name, words.Count(name.Contains)));
            }
        }
        // Score counts the query words found in the file name itself. found reports every hit,
        // while files lists only the top max.
        var ranked = hits.OrderByDescending(h => h.Score).ThenBy(h => h.Path.Length).Take(max).ToList();
        return new
        {
            query, found = hits.Count,
            files = ranked.Select(h => new { path = h.Path, folder = h.Folder, kb = Kb(h.Path), modified = Modified(h.Path) }),
            note = partialFolders.Count > 0 ? "Only part of " + string.Join(", ", partialFolders) + " was searched (a large or slow folder) - use more specific words." : null,
        };
    }

    /// <summary>
    /// Size in whole kilobytes, rounded down, or 0 when the file cannot be read.
    /// </summary>
    static long Kb(string p) { try { return new FileInfo(p).Length / 1024; } catch { return 0; } }

    /// <summary>When the file was last edited - lets the engineer spot a stale version and pick the newest.</summary>
    static string? Modified(string p)
    {
        // Local date of the last write, or null when it cannot be read.
        try { var t = File.GetLastWriteTime(p); return t.ToString("yyyy-MM-dd"); } catch { return null; }
    }

    /// <summary>An absolute path normalised, or null when it is not inside one of the chosen folders - every
    /// company-folder read goes through this, so the model can never lift arbitrary personal files.</summary>
    public static string? Resolve(string path)
    {
        string full;
        // Surrounding spaces and quotes are removed. A path that GetFullPath rejects gives null.
        try { full = Path.GetFullPath(path.Trim().Trim('"')); } catch { return null; }
        // A separator is added to each root before the prefix test, so with root D:\Parts the path
        // D:\Parts2\x is refused. The root folder itself also fails, because it lacks the trailing
        // separator.
        return All().Any(f => full.StartsWith(Path.GetFullPath(f.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ? full : null;
    }

    /// <summary>The standing line - the folder roots only, never a catalogue.</summary>
    public static string? PromptLine()
    {
        var all = All();
        // Null when no folders are set, so no line is added.
        return all.Count == 0
            ? null
            : "COMPANY FOLDERS (read-only reference - search with find_company_files, read with read_company_file; reuse what the company already has, never save into them): " + string.Join("; ", all.Select(f => f.Name + " (" + f.Path + ")"));
    }

    /// <summary>The state event - folder rows with cached totals (null until first search/read walk).</summary>
    public static object Event() => new
    {
        type = "company_folders",
        folders = All().Select(f => new
        {
            path = f.Path,
            name = f.Name,
            exists = Directory.Exists(f.Path),
            files = Index.TryGetValue(f.Path, out var hit) ? (int?)hit.Files.Count : null,
        }),
    };
}

/// <summary>Find existing working files whose names contain the query words - read-only, inside the chosen folders.</summary>
internal sealed class FindCompanyFilesTool : ILocalTool
{
    public string Name => "find_company_files";
    public string Description => "Search the company's reference folders (released parts and drawings, standard parts, standards, catalogues) by words in file and folder names - an existing part to reuse, a standard, a supplier datasheet. Read-only; returns paths to read with read_company_file or open with open_document.";
    /// <summary>
    /// The schema allows the value any, which ExecuteAsync turns into no filter.
    /// </summary>
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "query" },
        ("query", LocalToolCatalog.Str("Words of the file or folder name, e.g. 'M6 standoff', 'bracket rev C', 'ISO 2768'.")),
        ("kind", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("cad", "docs", "images", "any"),
            ["description"] = "Only CAD files, documents or images (default any)." }));
    public string Risk => "read";
    public Task<ToolOutput> ExecuteAsync(System.Text.Json.JsonElement input, CancellationToken ct)
    {
        var kind = LocalToolCatalog.S(input, "kind");
        // A missing query becomes an empty string, which matches every file in the folders.
        return Task.FromResult(ToolOutput.Json(CompanyFolders.Find(LocalToolCatalog.S(input, "query") ?? "", kind is null or "any" ? null : kind)));
    }
}

/// <summary>Read a company-folder file for real - PDFs as documents, images as images, text straight in.</summary>
internal sealed class ReadCompanyFileTool : ILocalTool
{
    public string Name => "read_company_file";
    public string Description => "Read a file from the company folders (found with find_company_files): PDFs as documents, images as images, spreadsheets/Word/text as text, STEP files as a summary. CAD files: open them with open_document(path) to measure them - never save over them.";
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "path" },
        ("path", LocalToolCatalog.Str("The full path, as find_company_files returned it.")),
        ("pages", LocalToolCatalog.Str("PDF page range, e.g. '1-20' (max 90 pages per read).")),
        ("offset", LocalToolCatalog.Int("Text: character offset to continue from.")));
    public string Risk => "read";
    public Task<ToolOutput> ExecuteAsync(System.Text.Json.JsonElement input, CancellationToken ct)
    {
        // The path must pass Resolve before any reading. Otherwise an error result is returned and
        // nothing is read.
        var path = CompanyFolders.Resolve(LocalToolCatalog.S(input, "path") ?? "");
        if (path is null) return Task.FromResult(ToolOutput.Text("That file is not in the company folders (Knowledge > Company folders).", isError: true));
        // An offset that is missing or not a number counts as 0.
        var offset = input.TryGetProperty("offset", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Number ? o.GetInt32() : 0;
        // The actual reading, with the page range and offset, is handed to
        // ReadProjectFileTool.ReadFile.
        return Task.FromResult(ReadProjectFileTool.ReadFile(path, LocalToolCatalog.S(input, "pages"), offset));
    }
}
