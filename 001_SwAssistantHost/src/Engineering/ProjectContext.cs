/*
 * Tracks a linked project folder, and which of its files have been taken in. A ledger of size and
 * last-write snapshots is kept in a work subfolder. Link must come first: it sets Root, creates
 * the work folder and a starter PRD, and loads the ledger. Refresh compares every file against
 * that ledger, MarkCovered records new snapshots and saves the ledger, and Resolve keeps every
 * path inside Root. One lock guards Root and the ledger.
 */
using System.Text.Json;

namespace SwAssistant.Host.Engineering;

/// <summary>The linked project folder: its files with their intake status, and the assistant's own
/// notes in '&lt;folder&gt;\MightyCad\' (PRD.md, Calculations.xlsx, intake.json).</summary>
public sealed class ProjectContext
{
    public sealed record FileEntry(string RelPath, long Size, string Status, string? Notes);

    /// <summary>
    /// A file counts as covered only while its size and UTC write time still equal these recorded
    /// values.
    /// </summary>
    private sealed record Covered(long Size, DateTime Modified, string? Notes);

    private readonly object _gate = new();
    private Dictionary<string, Covered> _ledger = new(StringComparer.OrdinalIgnoreCase);

    public string? Root { get; private set; }
    /// <summary>A background task's project: no model sheets, no folder sweeps.</summary>
    public bool Background { get; init; }
    public string? WorkDir => Root is null ? null : Path.Combine(Root, "MightyCad");
    public string? PrdPath => WorkDir is null ? null : Path.Combine(WorkDir, "PRD.md");
    public string? CalcPath => WorkDir is null ? null : Path.Combine(WorkDir, "Calculations.xlsx");
    /// <summary>
    /// Valid only after Link. Before that, WorkDir is null.
    /// </summary>
    private string LedgerPath => Path.Combine(WorkDir!, "intake.json");

    public void Link(string folder)
    {
        var full = Path.GetFullPath(folder);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Folder not found: " + full);
        lock (_gate)
        {
            Root = full;
            Directory.CreateDirectory(WorkDir!);
            if (!File.Exists(PrdPath)) File.WriteAllText(PrdPath!, "# Product Requirements\n");
            // The loaded dictionary is copied into one that ignores case, so ledger keys match
            // paths whatever their case.
            _ledger = File.Exists(LedgerPath)
                ? new(JsonSerializer.Deserialize<Dictionary<string, Covered>>(File.ReadAllText(LedgerPath))!, StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Rescans the folder (without the MightyCad subfolder): a file is covered only while it
    /// is unchanged since it was marked.</summary>
    public List<FileEntry> Refresh()
    {
        var root = Root ?? throw new InvalidOperationException("No project folder is linked - call link_project_folder first.");
        lock (_gate)
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => !f.StartsWith(WorkDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .Select(f => (Rel: Path.GetRelativePath(root, f), Info: new FileInfo(f)))
                .OrderBy(f => f.Rel, StringComparer.OrdinalIgnoreCase)
                .Select(f => _ledger.TryGetValue(f.Rel, out var c) && c.Size == f.Info.Length && c.Modified == f.Info.LastWriteTimeUtc
                    ? new FileEntry(f.Rel, f.Info.Length, "covered", c.Notes)
                    : new FileEntry(f.Rel, f.Info.Length, "pending", null))
                .ToList();
    }

    public (int Marked, List<string> Missing) MarkCovered(IEnumerable<string> paths, string? notes)
    {
        var missing = new List<string>();
        var marked = 0;
        lock (_gate)
        {
            foreach (var path in paths)
            {
                string full;
                // A path outside the project, or one that cannot be resolved, is reported as
                // missing instead of stopping the whole batch.
                try { full = Resolve(path); } catch { missing.Add(path); continue; }
                if (!File.Exists(full)) { missing.Add(path); continue; }
                var info = new FileInfo(full);
                // Keys are relative to Root, matching the keys Refresh looks up.
                _ledger[Path.GetRelativePath(Root!, full)] = new Covered(info.Length, info.LastWriteTimeUtc, notes);
                marked++;
            }
            // The ledger is written once, after the loop, even when nothing was marked.
            File.WriteAllText(LedgerPath, JsonSerializer.Serialize(_ledger));
        }
        return (marked, missing);
    }

    /// <summary>A path relative to the project, or absolute inside it; anything outside is refused.</summary>
    public string Resolve(string path)
    {
        var root = Root ?? throw new InvalidOperationException("No project folder is linked - call link_project_folder first.");
        // Rooted paths are taken as they are, and relative ones are joined to Root. GetFullPath
        // then removes "..", so "..\x.txt" ends up outside the project and is refused.
        var full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path));
        // Root itself is allowed. The prefix check adds a separator, so for root "C:\Proj" a path
        // under "C:\Proj2" does not pass.
        if (full != root && !full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The path is outside the linked project folder: " + path);
        return full;
    }
}
