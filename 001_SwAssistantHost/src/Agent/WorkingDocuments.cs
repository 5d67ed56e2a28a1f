using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

/// <summary>A document the CAD tools work on. <c>Title</c> is what the tools accept; the path is what tells two documents with one name apart.</summary>
public sealed record WorkingDoc(string Title, string? Path, string? Type)
{
    /// <summary>The title without a part, assembly or drawing extension, so titles with and without one compare alike.</summary>
    public string Name => System.IO.Path.GetExtension(Title).ToUpperInvariant() is ".SLDPRT" or ".SLDASM" or ".SLDDRW" ? System.IO.Path.GetFileNameWithoutExtension(Title) : Title;

    /// <summary>
    /// "Bracket.SLDPRT" and "bracket" count as the same document, and a null title never matches.
    /// Only the three CAD extensions are stripped, so "Bracket.step" stays distinct from "Bracket".
    /// </summary>
    public bool SameAs(string? title) => title is not null && (string.Equals(Title, title, StringComparison.OrdinalIgnoreCase) || string.Equals(Name, new WorkingDoc(title, null, null).Name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The document a turn is working on, and how every tool call is pinned to it.</summary>
public static class WorkingDocuments
{
    /// <summary>
    /// These tools decide which document is open themselves, so they are never pinned.
    /// </summary>
    private static readonly HashSet<string> ChooseDocument = new(StringComparer.Ordinal) { "new_document", "open_document" };

    /// <summary>The argument names under which the working document is added to a tool's input.</summary>
    public const string TitleKey = "_mc_document", PathKey = "_mc_path";

    /// <summary>The tool's own input with the working document added, unless the model already named one or the tool changes which document is open.</summary>
    public static JsonElement Pin(string tool, JsonElement input, WorkingDoc? working, out bool pinned)
    {
        pinned = false;
        if (working is null || ChooseDocument.Contains(tool))
        {
            return input;
        }
        // A tool whose input is not an object cannot be pinned without changing what it was asked to do.
        if (input.ValueKind is not (JsonValueKind.Object or JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return input;
        }
        // Undefined or null input has no properties, so it counts as naming nothing.
        bool Named(string key) => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Trim().Length > 0;
        {
            // A document the model named itself wins. close_document may name its target by title
            // instead.
            if (Named("document") || (tool == "close_document" && Named("title")))
            {
                return input;
            }
            // Parse the input, add the title and path, and serialise it again.
            var body = input.ValueKind is JsonValueKind.Object ? JsonNode.Parse(input.GetRawText())!.AsObject() : new JsonObject();
            body[TitleKey] = working.Title;
            if (working.Path is { Length: > 0 } path)
            {
                body[PathKey] = path;
            }
            // Tells Follow that this call ran against the working document, so the active document
            // it reports may replace it.
            pinned = true;
            return JsonSerializer.SerializeToElement(body);
        }
    }

    /// <summary>The working document after a call: the active document reported by a call that opened, created or closed a document, by a pinned call, or by any call while there was none. A request left for the user's approval changes nothing.</summary>
    public static WorkingDoc? Follow(string tool, JsonElement result, bool pinned, WorkingDoc? working)
    {
        if (result.ValueKind != JsonValueKind.Object)
        {
            return working;
        }
        if (result.TryGetProperty("needsApproval", out var awaiting) && awaiting.ValueKind == JsonValueKind.True)
        {
            return working;
        }
        // An unpinned call leaves an existing working document in place, unless it opens, creates
        // or closes a document.
        if (!pinned && working is not null && !ChooseDocument.Contains(tool) && tool != "close_document")
        {
            return working;
        }
        if (!result.TryGetProperty("active_document", out var document) || document.ValueKind != JsonValueKind.Object)
        {
            return working;
        }
        string? Text(string k) => document.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0 ? v.GetString() : null;
        // Without a non-empty title the old working document stays. Path and type become null when
        // absent or empty.
        return Text("title") is { } title ? new WorkingDoc(title, Text("path"), Text("type")) : working;
    }
}
