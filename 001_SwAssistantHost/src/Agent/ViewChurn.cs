using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Watches a run's drawing_view calls: counts views created and deleted, and warns once when
/// views are being deleted and recreated instead of edited.
/// </summary>
public sealed class ViewChurn
{
    private int _created, _deleted;
    private bool _warned;
    public int Created => _created; public int Deleted => _deleted;

    public string Record(string tool, JsonElement input, bool error)
    {
        // Failed calls, other tools and calls with no action count toward nothing.
        if (error || tool != "drawing_view" || input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("action", out var a)) return null;
        var act = a.GetString() ?? "";
        if (Creating.Contains(act)) _created++;
        else if (act == "delete") _deleted++;
        // Warns on the first call that brings both counts to two, e.g. 2 created and 2 deleted.
        // After that it returns null while counting goes on.
        if (_warned || _deleted < 2 || _created < 2) return null;
        _warned = true;
        return $"You have created {_created} views and deleted {_deleted} in this run. Stop deleting and recreating: edit the views that exist " +
               "(drawing_view move / scale / rotate / display / align / crop / edit_section / edit_detail). Keep base and projected views as parents; delete only a view that adds nothing and has no dependents.";
    }

    /// <summary>
    /// Matched case-sensitively; other actions, such as move or scale, count as neither.
    /// </summary>
    static readonly HashSet<string> Creating = new() { "section", "detail", "projected", "auxiliary", "model", "broken_out" };
}
