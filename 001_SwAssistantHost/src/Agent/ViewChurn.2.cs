using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Drawing work goes wrong in one shape after another: the model forgets it already made a view
/// and makes it again, so it ends up with several versions of one view and nothing it can finish
/// with. One run made six section-and-detail operations and deleted half of them without a single
/// dimension ending up placed (SAFETY_LOG 2026-05-13).
///
/// This names the problem once, when the pair is there: two views created and two deleted.
/// Editing a result is cheap and keeps the parents; creating some more is exactly the loop it is
/// meant to break.
/// </summary>
public sealed class ViewChurn
{
    static readonly HashSet<string> Creating = ["section", "detail", "projected", "auxiliary", "model", "broken_out"];
    int _created, _deleted;
    bool _warned;

    public int Created => _created;
    public int Deleted => _deleted;

    /// <summary>Counts a drawing_view call that creates or deletes a view, and returns a one-time
    /// warning once at least two views were created and two deleted; otherwise null.</summary>
    public string? Record(string tool, JsonElement input, bool error)
    {
        // Failed calls are not counted, so a delete that errored never adds to the churn.
        if (error || tool != "drawing_view" || input.ValueKind != JsonValueKind.Object) return null;
        if (!input.TryGetProperty("action", out var a)) return null;

        // An action that is not a string makes GetString throw, and an unlisted action counts
        // toward neither tally.
        var act = a.GetString() ?? "";
        if (Creating.Contains(act)) _created++;
        else if (act == "delete") _deleted++;

        // The warning is given once per instance, so a new ViewChurn is needed for each run. For
        // example, created 3 and deleted 2 warns once, and later calls return null.
        if (_warned || _deleted < 2 || _created < 2) return null;
        _warned = true;
        return $"You have created {_created} views and deleted {_deleted} in this run. Stop deleting and recreating: "
             + "edit the views that exist (drawing_view move / scale / rotate / display / align / crop / edit_section / edit_detail). "
             + "Keep base and projected views as parents; delete only a view that adds nothing and has no dependents.";
    }
}
