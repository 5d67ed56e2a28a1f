/*
 * Handles the automation messages that arrive over the chat WebSocket: saving, deleting,
 * exporting, importing, choosing a folder, running and listing automations.
 * TryAutomationMessageAsync dispatches on the message type and returns true for each of these
 * types, false for any other. Changes to the stored set are broadcast to every client through
 * AutomationsEvent, while confirmations and errors go only to the socket that sent the message. A
 * run goes ahead only when no other run is in progress and the licence allows the app; the request
 * is then echoed to the chat and passed to RunAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;
using SwAssistant.Host.Web;

namespace SwAssistant.Host.Web
{
    public sealed partial class ChatHub : Agent.IAgentUi
    {
        /// <summary>
        /// Returns true whenever the type is one handled here, even when the request fails and only
        /// an error is sent back.
        /// </summary>
        private async Task<bool> TryAutomationMessageAsync(JsonElement m, string type, WebSocket ws)
        {
            switch (type)
            {
                case "automation_save":
                    {
                        var existing = FindAutomation(Text(m, "id"));
                        Automation fileBacked;
                        if (existing != null)
                        {
                            // A library automation whose Id starts with "lib-" is copied into a
                            // new object that has no Id set and keeps the library source, so the
                            // edits below land on the copy and not on the library item. Any other
                            // existing automation is edited in place.
                            fileBacked = existing.Source == "library" && existing.Id.StartsWith("lib-", StringComparison.Ordinal)
                            ? new Automation { Name = existing.Name, Description = existing.Description, Category = existing.Category, Inputs = existing.Inputs, Code = existing.Code, Source = "library" }
                            : existing;
                        }
                        else
                        {
                            var code = Text(m, "code") ?? "";
                            // A script made only of whitespace counts as empty. The message is
                            // still reported as handled.
                            if (code.Trim().Length == 0) { await SendAsync(ws, new { type = "error", message = "There is no script to save." }); return true; }
                            fileBacked = new Automation { Code = code, Source = "chat" };
                        }
                        var name = Text(m, "name");
                        // An empty name or category is ignored, but an empty description is
                        // applied and clears the text; only a missing description leaves it
                        // unchanged.
                        if (!string.IsNullOrEmpty(name)) fileBacked.Name = name;
                        var description = Text(m, "description");
                        if (description != null) fileBacked.Description = description;
                        var category = Text(m, "category");
                        if (!string.IsNullOrEmpty(category)) fileBacked.Category = category;
                        // The object returned by Save is used from here on, so the reply carries
                        // the Id it was stored under.
                        fileBacked = Automations.Save(fileBacked);
                        await BroadcastAsync(AutomationsEvent());
                        await SendAsync(ws, new { type = "automation_stored", id = fileBacked.Id, name = fileBacked.Name });
                        return true;
                    }
                case "automation_delete":
                    // The list is broadcast only when Delete reports success; a missing or unknown
                    // id gets no reply at all.
                    if (Text(m, "id") is string delId && Automations.Delete(delId))
                        await BroadcastAsync(AutomationsEvent());
                    return true;
                case "automation_export":
                    {
                        var au = FindAutomation(Text(m, "id"));
                        if (au != null)
                        {
                            try
                            {
                                Directory.CreateDirectory(AutomationsFolder);
                                // Invalid file-name characters are removed from the name, so
                                // "Bolt: M6/M8" becomes "Bolt M6M8.mcauto". An existing file with
                                // that name is overwritten.
                                string path = Path.Combine(AutomationsFolder,
                                    string.Concat(au.Name.Split(Path.GetInvalidFileNameChars())).Trim() + ".mcauto");
                                await File.WriteAllTextAsync(path, Automations.ToFile(au));
                                await SendAsync(ws, new { type = "automation_exported", id = au.Id, path });
                            }
                            catch (Exception ex) { await SendAsync(ws, new { type = "error", message = "Could not export the automation: " + ex.Message }); }
                        }
                        return true;
                    }
                case "automation_import":
                    {
                        // Missing text is parsed as an empty string, and a null result is treated
                        // as a file that is not an automation.
                        var parsed = Automations.FromFile(Text(m, "text") ?? "");
                        if (parsed == null) await SendAsync(ws, new { type = "error", message = "That file is not a SydaVik automation (.mcauto)." });
                        else
                        {
                            parsed = Automations.Save(parsed);
                            await BroadcastAsync(AutomationsEvent());
                            await SendAsync(ws, new { type = "automation_stored", id = parsed.Id, name = parsed.Name, imported = true });
                        }
                        return true;
                    }
                case "automation_pick_folder":
                    {
                        string? key = Text(m, "key");
                        try
                        {
                            // The folder dialog runs on the other side of the bridge. The client's
                            // key is echoed in the reply so it can tell which input the path
                            // belongs to.
                            var reply = await _bridge.RequestAsync("pick_folder", new { prompt = "Choose the folder for this automation" });
                            string? dir = reply.GetProperty("path").GetString();
                            // A null or empty path, for example from a cancelled dialog, sends
                            // nothing back.
                            if (dir != null && dir.Length > 0) await SendAsync(ws, new { type = "automation_folder", key, path = dir });
                        }
                        catch (Exception ex)
                        {
                            await SendAsync(ws, new { type = "automation_folder", key, error = "The folder dialog needs SOLIDWORKS with SydaVik connected (" + ex.Message + "). Type the folder path instead." });
                        }
                        return true;
                    }
                case "automation_run":
                    // Only one run at a time; this request is refused rather than queued.
                    if (_run != null) await SendAsync(ws, new { type = "error", message = "Still working on the previous request - run it when that has finished." });
                    else if (!LicenseClient.Check().AppAllowed)
                    {
                        // A guard on the server, not just on the button: a stale top bar or a crafted message must
                        // not be able to run an automation after the licence has lapsed.
                        await SendAsync(ws, LicenseEvent());
                        // The licence check is made again to get the refusal text.
                        await SendAsync(ws, new { type = "error", message = LicenseClient.Check().AppRefusal });
                    }
                    else
                    {
                        // If the id matches no stored automation, a script sent in the message
                        // runs as an unsaved automation with an empty Id and a default name.
                        var a = FindAutomation(Text(m, "id"));
                        if (a == null)
                        {
                            string? code = Text(m, "code");
                            if (code != null && code.Length > 0)
                                a = new Automation
                                {
                                    Id = "",
                                    Name = Text(m, "name")?.Length > 0 ? Text(m, "name")! : "Script from this chat",
                                    Code = code,
                                    Source = "unsaved"
                                };
                        }
                        if (a == null)
                        {
                            await SendAsync(ws, new { type = "error", message = "That automation was not found - it may have been deleted." });
                            break;
                        }
                        var values = new Dictionary<string, string>();
                        // Input values are turned into strings. Numbers use round-trip format with
                        // the invariant culture, so 2.5 becomes "2.5" whatever the machine's
                        // locale. Nulls, arrays and objects map to null.
                        if (m.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
                            foreach (var kv in vals.EnumerateObject())
                                values[kv.Name] = kv.Value.ValueKind switch
                                {
                                    JsonValueKind.String => kv.Value.GetString(),
                                    JsonValueKind.True => "true",
                                    JsonValueKind.False => "false",
                                    JsonValueKind.Number => kv.Value.GetDouble().ToString("R", CultureInfo.InvariantCulture),
                                    _ => null,
                                };
                        // Builds the summary shown in the chat: each input's submitted value, or
                        // its default when none was sent. Bool inputs get no unit.
                        var show = a.Inputs.Select(i => new
                        {
                            label = i.Label,
                            value = FormatInputValue(i, (values.TryGetValue(i.Name, out var pv) ? pv : null) ?? i.Default),
                            unit = i.Type == "bool" ? null : i.Unit
                        }).ToList();
                        // The run shows up in the chat as a user message that carries the
                        // automation and its input summary.
                        Emit(new { type = "user", text = "Run " + a.Name, images = Array.Empty<string>(), documents = 0, run = new { id = a.Id, name = a.Name, values = show } });
                        // Called without await, so the handler returns while the automation keeps
                        // running.
                        RunAsync(ct => RunAutomationAsync(a, values, ct));
                        break;
                    }
                    break;
                // The list goes only to the client that asked for it.
                case "automations_get":
                    await SendAsync(ws, AutomationsEvent());
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
