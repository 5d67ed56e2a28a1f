/*
 * Places the annotations of a drawing's views by showing each view to a vision model and applying
 * the positions it returns. A first bridge call lists the views and their annotation counts. Each
 * view with annotations is then fetched again as JSON plus an image, sent to the model with a
 * placement prompt, and the parsed positions are passed back to the bridge. Cursor and API
 * placement counts are tallied, and a summary is written to the run trace and returned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using Anthropic.Models.Messages;
using Anthropic.Core;
using SwAssistant.Host.Engineering;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// Returns "" when the feature is off, the bridge fails or nothing needs placing; a failure in
    /// one view goes into the notes and the loop moves on, and only cancellation propagates.
    /// </summary>
    private async Task<string> PlaceByEyeAsync(IAgentUi ui, CancellationToken ct)
    {
        if (!PlaceByEyeEnabled || !SolidWorksToolsAvailable) return "";
        JsonElement ed;
        // An empty argument object asks the bridge for the list of views rather than a single
        // view.
        try { ed = await CallBridgeAsync("drawing_placement_view", JsonSerializer.SerializeToElement(new { }), "return", ct); }
        catch (OperationCanceledException) { throw; }
        catch { return ""; }
        var withAnnotations = new List<string>();
        try
        {
            string note = FromBridge(ed).Content.OfType<TextItem>().FirstOrDefault()?.Text ?? "{}";
            foreach (var v in ((JsonNode.Parse(note)?["views"]) as JsonArray) ?? new JsonArray())
            {
                // Keeps a view only if its annotation count is above zero and its name is
                // non-empty, so a view with "annotations": 0 or no name is dropped.
                if (v?["annotations"]?.GetValue<int>() is > 0 && v?["view"]?.ToString() is { Length: > 0 })
                    withAnnotations.Add(v["view"]!.ToString());
            }
        }
        catch { return ""; }
        if (withAnnotations.Count == 0) return "";

        // Tries the fixed id first and then the executor model from settings, keeping the first
        // non-empty one whose provider is usable.
        string? id = new[] { "claude-sonnet-5-5", _settings?.ExecutorModel ?? "" }
            .FirstOrDefault(id => id.Length > 0 && Usable(Models.ProviderOf(id)));
        if (id == null) return "";
        var model = Models.Get(id);
        int byCursor = 0, byApi = 0, views = 0;
        var notes = new List<string>();
        foreach (var view in withAnnotations)
        {
            ct.ThrowIfCancellationRequested();
            ui.Emit(new {
                type = "activity", text = $"Placing the annotations of {view} by eye" });
            try
            {
                var shot = await CallBridgeAsync("drawing_placement_view",
                    JsonSerializer.SerializeToElement(new { view }), "return", ct);
                var png = JsonNode.Parse(FromBridge(shot).Content.OfType<TextItem>().First().Text);
                var image = FromBridge(shot).Content.OfType<ImageItem>().FirstOrDefault();
                var anns = (png!["annotations"] as JsonArray) ?? new JsonArray();
                if (image == null || anns.Count == 0) continue;
                // Maps each annotation number to its name; a duplicate number throws, and that
                // view ends up in the notes.
                var name = anns.ToDictionary(x => x!["n"]!.GetValue<int>(),
                    x => x!["name"]!.ToString());
                var reply = await _client.CreateAsync(new MessageCreateParams
                {
                    Model = model.Id,
                    MaxTokens = 8000,
                    Messages =
                    [
                        new MessageParam
                        {
                            Role = Role.User,
                            Content = Attach([new UserImage(image.MediaType, image.Base64)],
                                PlacementPrompt(view, anns.ToJsonString()))
                        }
                    ]
                }, ct, effort: "low");
                Meter("executor", model.Id, reply.Usage, _current,
                    null, ProviderClient.ViaSubscription(reply));
                string text = string.Concat(reply.Content.Select(b =>
                    b.TryPickText(out var t) ? t.Text : ""));
                // Positions whose number is not in the map are ignored.
                var plan = ParsePlacements(text).Where(x => name.ContainsKey(x.Key))
                    .Select(x => new { name = name[x.Key], x = x.Value.x, y = x.Value.y })
                    .ToList();
                if (plan.Count == 0) { notes.Add($"{view}: no positions in the answer"); continue; }
                var placed = await CallBridgeAsync("drawing_place_annotations",
                    JsonSerializer.SerializeToElement(new { view, placements = plan }), "approved", ct);
                var back = JsonNode.Parse(FromBridge(placed).Content.OfType<TextItem>().First().Text);
                // Missing count fields add zero.
                byCursor += back?["placed_by_cursor"]?.GetValue<int>() ?? 0;
                byApi += back?["placed_by_api"]?.GetValue<int>() ?? 0;
                if (back?["failed"] is JsonArray f && f.Count > 0) notes.Add($"{view}: {f.Count} not placed");
                // Counts only views whose placement call completed, even if some annotations
                // failed.
                views++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { notes.Add($"{view}: {ex.Message}"); }
        }
        string summary = $"annotations placed by eye in {views} view(s): {byCursor} dragged by the cursor, {byApi} through the API"
            + (notes.Count > 0 ? $" ({string.Join("; ", notes.Take(4))})" : "");
        RunTrace.Append(ConversationId, "app", "-", 0, "(placement by eye)", false, 0, summary);
        return summary;
    }
}
