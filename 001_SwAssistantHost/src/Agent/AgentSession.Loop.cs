using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>When this run changed SolidWorks, saves every open document it made or
    /// changed that still has unsaved changes, so the user does not have to save the
    /// file themselves. Afterwards the user is returned to the document that was active.</summary>
    private async Task SaveRunChangeAsync(IAgentUi ui, CancellationToken ct)
    {
        if (!SolidWorksToolsAvailable) return;
        HashSet<string> made;
        // Copied under the lock so the loop below works on a snapshot; titles compare
        // case-insensitively because document titles differ only in case across calls.
        lock (_ownFiles) made = _madeFiles.Concat(_changedDocs).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (made.Count == 0) return;

        // The run can end on a different document to the one it changed - a build
        // report shown, say - so look up what is active rather than following along.
        JsonNode? active = await PostToolAsync("get_active_doc", new { }, ct);
        string? activeTitle = active?["title"]?.GetValue<string>();
        // Without a known active document there is nowhere to return the user to, so nothing is
        // saved.
        if (activeTitle is null) return;

        var open = (await PostToolAsync("get_model_context", new { open_documents_limit = int.MaxValue }, ct))
            ?["open_documents"] as JsonArray ?? [];
        // The active title is appended because the open-documents list may omit it; assemblies
        // sort first so they are saved before the other documents.
        var titles = open.Select(d => d?["title"]?.GetValue<string>() ?? "")
            .Append(activeTitle).Where(t => Qualifies(t, made))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
        var saved = new List<string>();
        foreach (string title in titles)
        {
            // The part has to be activated to be saved; save_document acts on the
            // active document.
            if (!string.Equals(title, activeTitle, StringComparison.OrdinalIgnoreCase)
                && await PostToolAsync("open_document", new { title }, ct) is null) continue;
            // Re-read after activation: unsaved_changes is checked per document, and an
            // already-saved one is skipped rather than saved again.
            JsonNode? doc = await PostToolAsync("get_active_doc", new { }, ct);
            if (doc?["unsaved_changes"]?.GetValue<bool>() != true) continue;
            if (await PostToolAsync("save_document", new { }, ct) is not null) saved.Add(title);
        }

        // Leave the user where they were.
        if (titles.Any(t => !string.Equals(t, activeTitle, StringComparison.OrdinalIgnoreCase)))
            await PostToolAsync("open_document", new { title = activeTitle }, ct);

        // Nothing is reported when every save call failed or nothing had unsaved changes.
        if (saved.Count > 0)
        {
            ui.Emit(new { type = "activity", text = $"Saved {string.Join(", ", saved)}" });
            RunTrace.Append(ConversationId, "app", "-", 0, "(saved)", false, 0, string.Join(", ", saved));
            lock (_buildLog) _buildLog.Add($"- save (app) → saved {string.Join(", ", saved)}");
        }
    }
}
