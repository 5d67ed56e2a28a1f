/*
 * Records that the listed project files have been covered by the PRD, storing the optional notes
 * in ProjectContext. It then refreshes the file list and returns the number marked, the paths it
 * did not recognise, the pending count and up to 50 pending paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Engineering;

/// <summary>mark_files_covered - after a batch's content has been written into the PRD.</summary>
internal sealed class MarkCoveredTool : ILocalTool
{
  private ProjectContext _p;
  public MarkCoveredTool(ProjectContext p) => _p = p;
  public string Name => "mark_files_covered";
  public string Description => "Mark project files as covered AFTER their relevant content was written into PRD.md. Returns how many files are still pending.";
  public JsonObject Schema => LocalToolCatalog.Obj(new[] { "paths" },
      ("paths", LocalToolCatalog.StrArr("Relative paths as listed.")),
      ("notes", LocalToolCatalog.Str("One-line summary of what these files contributed.")));
  public string Risk => "read";
  public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
  {
    var paths = a.GetProperty("paths").EnumerateArray().Select(x => x.GetString()!).ToList();
    // n is how many paths were marked; missing holds the ones the context did not recognise,
    // returned as unknownPaths.
    var (n, missing) = _p.MarkCovered(paths, LocalToolCatalog.S(a, "notes"));

    // Refresh runs after marking, so the pending count already includes this call's changes.
    var entries = _p.Refresh();
    var pending = entries.Where(f => f.Status == "pending").Select(f => f.RelPath).ToList();
    return Task.FromResult(ToolOutput.Json(new
    {
      marked = n,
      unknownPaths = missing,
      stillPending = pending.Count,
      pendingSample = pending.Take(50)
    }));
  }
}
