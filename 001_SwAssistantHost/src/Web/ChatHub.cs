/*
 * Relays the local browser interface to an agent session and to a bridge that calls tools in the
 * CAD program. This part runs saved automations straight through the bridge's script tool, with no
 * AI, and streams the same event sequence a chat turn produces. It also answers the Tasks page: it
 * builds and validates new tasks from the page's JSON, stores their uploaded files, and creates,
 * loads, repeats, stops, deletes, unschedules, opens and shows tasks through TaskStore and a
 * lazily created TaskRunner. OnBackgroundMessageAsync returns false for any type it does not know,
 * so the caller can pass that message on to the normal relay. The fields at the end hold the hub's
 * shared state: open sockets, pending approvals, run cancellation, conversation details and update
 * status.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Background;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;

namespace SwAssistant.Host.Web;

/// <summary>Relay of the local interface: browser <-> agent session <-> SOLIDWORKS.</summary>
public sealed partial class ChatHub : IAgentUi
{
        /// <summary>
        /// Snapshot of the engineer's own automations, the library, the categories and the
        /// automations folder. It is broadcast after a saved automation runs, so every open page
        /// refreshes its list and run counts.
        /// </summary>
        private static object AutomationsEvent() => new
        {
                type = "automations",
                mine = Engineering.Automations.Mine().Select(AutomationView),
                library = Engineering.Automations.Library().Select(AutomationView),
                categories = Engineering.Automations.Categories,
                folder = AutomationsFolder,
        };

        /// <summary>
        /// Folder under the user's Documents; it is only sent to the page here, not created.
        /// </summary>
        private static string AutomationsFolder =>
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MightyCad Automations");

        /// <summary>
        /// Flattens an automation for the browser. Dates become strings, and lastRun stays null
        /// when the automation has never run.
        /// </summary>
        private static object AutomationView(Automation a) => new
        {
                id = a.Id,
                name = a.Name,
                description = a.Description,
                category = a.Category,
                inputs = a.Inputs,
                code = a.Code,
                source = a.Source,
                runs = a.Runs,
                lastRun = a.LastRun?.ToString("yyyy-MM-dd HH:mm"),
                lastOk = a.LastOk,
                updated = a.Updated.ToString("yyyy-MM-dd"),
        };

        private static Automation? FindAutomation(string id) => Engineering.Automations.Find(id);

        /// <summary>
        /// Returns a property's value only when it is a JSON string; a missing key or any other
        /// kind gives null. For example, {"id":5} read with key "id" gives null.
        /// </summary>
        private static string? Text(JsonElement m, string key) =>
                m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Runs one saved automation, without the AI.
        /// </summary>
        private async Task RunAutomationAsync(Automation a, Dictionary<string, string> values, CancellationToken ct)
        {
                // Builds the script source from the automation and the engineer's input values;
                // this exact code is both shown to the page and sent to the bridge.
                var code = Engineering.Automations.Script(a, values);

                // "run_" plus the first 10 hex digits of a dashless GUID, for example
                // "run_3f2a9c0b1d". The same id ties the tool_call event to its tool_result.
                var runId = "run_" + Guid.NewGuid().ToString("N")[..10];
                // The events follow a chat turn (phase, tool_call, tool_result, assistant), so the
                // page can draw the run like an AI reply; automation_ran and timing come after
                // them.
                Emit(new { type = "phase", phase = "automation_run", model = "no AI" });
                Emit(new { type = "tool_call", id = runId, name = "run_csharp_script", label = a.Name, input = new { purpose = a.Name, code } });

                // Times only the bridge call and the parsing of its result; the value is read
                // once, after the try block.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                bool ok;
                string text;
                try
                {
                        // The same tool a chat reply uses.
                        var call = await _bridge.CallToolAsync("run_csharp_script",
                                JsonSerializer.SerializeToElement(new { purpose = a.Name, code }), "approved", ct);
                        // Joins the text of every content item whose type is "text", one per line;
                        // items of any other type are dropped.
                        text = string.Join("\n", call.GetProperty("content").EnumerateArray()
                                .Where(c => c.GetProperty("type").GetString() == "text").Select(c => c.GetProperty("text").GetString()));
                        // Success is assumed unless the result carries isError set to JSON true; a
                        // missing isError counts as success.
                        ok = !call.TryGetProperty("isError", out var e) || e.ValueKind != JsonValueKind.True;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { text = ex.Message; ok = false; }
                // Seconds rounded to one decimal, for example 2.346 s becomes 2.3, used in both
                // automation_ran and timing.
                var took = Math.Round(clock.Elapsed.TotalSeconds, 1);

                Emit(new { type = "tool_result", id = runId, text, isError = !ok });

                // Output splits the raw tool text into a short reply and a list of detail lines
                // used in the message below.
                var (reply, lines) = Engineering.Automations.Output(text, ok);
                // On success: the reply or "Done.", then at most 12 lines as bullets. With 15
                // lines, 12 are shown and then "… and 3 more". On failure: the automation's name
                // and the reply.
                var message = ok
                        ? (reply.Length > 0 ? reply : "Done.")
                            + (lines.Count > 0 ? "\n\n" + string.Join("\n", lines.Take(12).Select(l => "- " + l))
                                + (lines.Count > 12 ? $"\n- … and {lines.Count - 12} more" : "") : "")
                        : $"**{a.Name}** did not finish: {reply}\n\nNothing else was changed by MightyCad. **Change it** asks MightyCad to fix the automation.";
                Emit(new { type = "assistant", text = message, final = true });

                // saved is false only for source "unsaved", and library is true for ids starting
                // "lib-". The page uses the code and values to offer running or changing it again.
                Emit(new
                {
                        type = "automation_ran",
                        id = a.Id,
                        name = a.Name,
                        ok,
                        seconds = took,
                        saved = a.Source != "unsaved",
                        library = a.Id.StartsWith("lib-", StringComparison.Ordinal),
                        code = a.Code,
                        values,
                });
                Emit(new { type = "timing", seconds = took });
                // Only saved automations that are not from the library get a run recorded and the
                // refreshed list broadcast. Unsaved and library automations leave the stored
                // counts alone.
                if (a.Source != "unsaved" && !a.Id.StartsWith("lib-", StringComparison.Ordinal)) { Engineering.Automations.Ran(a.Id, ok); await BroadcastAsync(AutomationsEvent()); }

                // Adds a note to the agent session with the outcome, so a later chat turn knows
                // what ran outside the AI and how it ended.
                _session.Note("(the engineer ran the automation \"" + a.Name + "\" from the Automations list, without AI)",
                        ok ? (reply.Length > 0 ? reply : "done") : "failed: " + reply);
        }

        // ----- Tasks ------------------------------

        private TaskRunner? _tasksRunner;

        /// <summary>
        /// Created on first use. Its callback starts each broadcast and discards the returned task
        /// without awaiting it, so the runner is never held up by slow sockets.
        /// </summary>
        private TaskRunner Tasks =>
                _tasksRunner ??= new TaskRunner(o => _ = BroadcastAsync(o), null);

        /// <summary>
        /// At most the first 100 tasks in TaskStore.All's order, each shaped by TaskRunner.View.
        /// </summary>
        private static object TasksEvent() => new
        {
                type = "tasks",
                tasks = TaskStore.All().Take(100).Select(TaskRunner.View),
        };

        /// <summary>
        /// Where a new task puts its work, when nothing better is asked for: the project
        /// folder, or a folder in Documents.
        /// </summary>
        private string TaskBase() =>
                ProjectFolder ?? System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MightyCad Tasks");

        /// <summary>
        /// Strips every character that is invalid in a file name, then trims spaces and trailing
        /// dots. For example, "Plate: A/B." becomes "Plate AB"; a name that ends up empty becomes
        /// "Task".
        /// </summary>
        private static string Safe(string name)
        {
                var s = string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars())).Trim().TrimEnd('.');
                return s.Length > 0 ? s : "Task";
        }

        /// <summary>
        /// Handles the Tasks page's messages. Returns false for anything else, so the
        /// normal relay still gets it.
        /// </summary>
        private async Task<bool> OnBackgroundMessageAsync(WebSocket? ws, string type, JsonElement m)
        {
                switch (type)
                {
                        // Answered only to the asking socket: the task list, then the runner's
                        // engine state.
                        case "tasks_get":
                                await SendAsync(ws, TasksEvent());
                                await SendAsync(ws, Tasks.EngineEvent());
                                return true;
                        case "task_new":
                        {
                                // The license is checked before anything is built. The refusal
                                // text comes from a second Check call.
                                if (!LicenseClient.Check().AppAllowed)
                                {
                                        await SendAsync(ws, new { type = "task_error", message = LicenseClient.Check().AppRefusal });
                                        return true;
                                }
                                // NewTask either returns a task or a refusal message; the refusal
                                // goes back to the sender only.
                                var (task, refusal) = NewTask(m);
                                if (refusal != null) { await SendAsync(ws, new { type = "task_error", message = refusal }); return true; }
                                // The task is handed to the runner before the list broadcast, so
                                // every page sees it. task_created then goes to the sender only,
                                // so its page can select the new id.
                                Tasks.Add(task!);
                                await BroadcastAsync(TasksEvent());
                                await SendAsync(ws, new { type = "task_created", id = task!.Id });
                                return true;
                        }
                        case "task_get":
                        {
                                // A missing id is looked up as an empty string and ends in "That
                                // task is gone."
                                var task = TaskStore.Load(Text(m, "id") ?? "");
                                if (task is null) { await SendAsync(ws, new { type = "task_error", message = "That task is gone." }); return true; }
                                // Both pictures are optional. Read errors are swallowed, so the
                                // detail is still sent with null for a picture that could not be
                                // read.
                                string? picture = null, input = null;
                                try
                                {
                                        // The task's stored picture is always sent labelled as
                                        // PNG.
                                        if (System.IO.File.Exists(TaskStore.PictureOf(task.Id)))
                                        {
                                                var bytes = await System.IO.File.ReadAllBytesAsync(TaskStore.PictureOf(task.Id));
                                                picture = "data:image/png;base64," + Convert.ToBase64String(bytes);
                                        }
                                }
                                catch { }

                                // The first picture among the task's attachments.
                                var inputFile = task.Attachments.FirstOrDefault(f =>
                                {
                                        // Extensions are compared in lowercase, so ".PNG" also
                                        // counts as a picture.
                                        var e = System.IO.Path.GetExtension(f).ToLowerInvariant();
                                        return e is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp";
                                });
                                try
                                {
                                        if (inputFile != null && System.IO.File.Exists(inputFile))
                                        {
                                                // The media type comes from the extension, with
                                                // "jpg" renamed to "jpeg"; ".jpg" gives "image/jpeg"
                                                // and ".png" gives "image/png".
                                                var media = System.IO.Path.GetExtension(inputFile).TrimStart('.').Replace("jpg", "jpeg");
                                                var bytes = await System.IO.File.ReadAllBytesAsync(inputFile);
                                                input = "data:image/" + media + ";base64," + Convert.ToBase64String(bytes);
                                        }
                                }
                                catch { }
                                // The detail carries at most 400 of the task's events.
                                await SendAsync(ws, new
                                {
                                        type = "task_detail",
                                        task = TaskRunner.View(task),
                                        events = TaskStore.Events(task.Id, 400),
                                        picture,
                                        input,
                                });
                                return true;
                        }
                        case "task_stop":
                                // No reply is sent; a missing or non-string id is simply ignored.
                                if (Text(m, "id") is { } stopId) Tasks.Stop(stopId);
                                return true;
                        case "task_delete":
                        {
                                var id = Text(m, "id") ?? "";
                                // A running task is never deleted; the engineer must stop it
                                // first.
                                if (Tasks.IsRunning(id)) { await SendAsync(ws, new { type = "task_error", message = "Stop the task first." }); return true; }
                                TaskStore.Delete(id);
                                await BroadcastAsync(TasksEvent());
                                return true;
                        }
                        case "task_again":
                        {
                                // Repeats a task as a new task with the same settings. Types and
                                // Values are copied into new collections, so changing the new task
                                // leaves the old one as it was.
                                var old = TaskStore.Load(Text(m, "id") ?? "");
                                if (old is null) return true;
                                var fresh = new BackgroundTask
                                {
                                        Kind = old.Kind, Title = old.Title, Request = old.Request,
                                        Folder = old.Folder, Subfolders = old.Subfolders, Types = old.Types.ToList(),
                                        AutomationId = old.AutomationId, AutomationName = old.AutomationName,
                                        Values = new(old.Values),
                                        SaveFiles = old.SaveFiles, Rebuild = old.Rebuild, Reference = old.Reference,
                                        Output = old.UsesAi && old.Kind is not ("drawings" or "step_native")
                                                ? Unique(System.IO.Path.GetDirectoryName(old.Output) ?? TaskBase(), old.Title) : old.Output,
                                };
                                // Attachments that still exist are copied into the new task's own
                                // input folder, overwriting any file there with the same name, and
                                // the copies become the new task's attachments.
                                if (old.Attachments.Count > 0)
                                {
                                        System.IO.Directory.CreateDirectory(TaskStore.InputDir(fresh.Id));
                                        foreach (var f in old.Attachments.Where(System.IO.File.Exists))
                                        {
                                                var dest = System.IO.Path.Combine(TaskStore.InputDir(fresh.Id), System.IO.Path.GetFileName(f));
                                                System.IO.File.Copy(f, dest, true);
                                                fresh.Attachments.Add(dest);
                                        }
                                }
                                Tasks.Add(fresh);
                                await BroadcastAsync(TasksEvent());
                                await SendAsync(ws, new { type = "task_created", id = fresh.Id });
                                return true;
                        }
                        case "task_run_now":
                                // Same license gate as task_new; nothing runs while the app is
                                // refused.
                                if (!LicenseClient.Check().AppAllowed)
                                {
                                        await SendAsync(ws, new { type = "task_error", message = LicenseClient.Check().AppRefusal });
                                        return true;
                                }
                                // RunNow returning false means the task is already queued or
                                // running, and only then does the sender get an error.
                                if (Text(m, "id") is { } runId && !Tasks.RunNow(runId))
                                {
                                        await SendAsync(ws, new { type = "task_error", message = "It is already waiting or running." });
                                }
                                return true;
                        case "task_schedule_off":
                        {
                                // Turns a task's schedule off. A missing or running task is left
                                // as it is.
                                var task = TaskStore.Load(Text(m, "id") ?? "");
                                if (task is null || Tasks.IsRunning(task.Id)) return true;
                                task.Schedule = null;
                                task.NextRun = null;
                                // A "scheduled" status falls back to the status of the first entry
                                // in Runs. If that entry is itself "scheduled", the status becomes
                                // "ready", and with no runs it becomes "stopped".
                                if (task.Status == "scheduled")
                                        task.Status = task.Runs.Count > 0
                                                ? (task.Runs[0].Status == "scheduled" ? "ready" : task.Runs[0].Status) : "stopped";
                                TaskStore.Save(task);
                                // Only this one task is broadcast, not the whole list.
                                await BroadcastAsync(new { type = "task", task = TaskRunner.View(task) });
                                return true;
                        }
                        case "task_open":
                        {
                                var task = TaskStore.Load(Text(m, "id") ?? "");
                                var path = Text(m, "path");
                                // Only a path listed in the task's Outputs, compared without
                                // regard to case, is opened; any other path is ignored without a
                                // reply.
                                if (task is null || path is null || !task.Outputs.Contains(path, StringComparer.OrdinalIgnoreCase))
                                        return true;
                                try
                                {
                                        // The open gets 120 seconds. A timeout or any bridge
                                        // failure lands in the catch and is reported as a lost
                                        // connection.
                                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                                        var call = await _bridge.CallToolAsync("open_document",
                                                JsonSerializer.SerializeToElement(new { path }), "approved", cts.Token);
                                        // A tool error is reported with the text of the result's
                                        // first content item.
                                        if (call.TryGetProperty("isError", out var e) && e.ValueKind == JsonValueKind.True)
                                                await SendAsync(ws, new
                                                {
                                                        type = "task_error",
                                                        message = "SOLIDWORKS could not open it: " + call.GetProperty("content")[0].GetProperty("text").GetString(),
                                                });
                                }
                                catch (Exception ex)
                                {
                                        await SendAsync(ws, new { type = "task_error", message = "Your SOLIDWORKS is not connected (" + ex.Message + ")." });
                                }
                                return true;
                        }
                        case "task_show":
                        {
                                var task = TaskStore.Load(Text(m, "id") ?? "");
                                if (task is null) return true;
                                var path = Text(m, "path");
                                // An existing output file is selected in Explorer. Otherwise the
                                // task's output folder is opened if it exists; if neither exists,
                                // nothing happens.
                                if (path is not null && task.Outputs.Contains(path, StringComparer.OrdinalIgnoreCase) && System.IO.File.Exists(path))
                                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                                else if (System.IO.Directory.Exists(task.Output))
                                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + task.Output + "\"") { UseShellExecute = true });
                                return true;
                        }
                        case "worker_stop":
                        {
                                // The engine stop runs on the thread pool and is not awaited, so
                                // handling the message returns at once.
                                Task.Run(() => Tasks.Engine.Stop());
                                return true;
                        }
                        default:
                                // Not a Tasks message: the caller passes it on to the normal
                                // relay.
                                return false;
                }
        }

        /// <summary>A folder for a task whose name another task already uses.</summary>
        private static string Unique(string parent, string title)
        {
                // The folder name is the safe title, then the current date, then the time as hours
                // and minutes without a colon. If that folder exists, " (2)", " (3)" and so on are
                // added until the name is free.
                var wanted = $"{Safe(title)} {DateTime.Now:yyyy-MM-dd HHmm}";
                var folder = System.IO.Path.Combine(parent, wanted);
                for (var n = 2; System.IO.Directory.Exists(folder); n++) folder = System.IO.Path.Combine(parent, $"{wanted} ({n})");
                return folder;
        }

        /// <summary>A task built from what the Tasks page sent, or why it could not be.</summary>
        private (BackgroundTask? Task, string? Refusal) NewTask(JsonElement m)
        {
                // A kind that is missing or not in BackgroundTask.Kinds is refused before anything
                // else is read.
                var kind = Text(m, "kind") ?? "";
                if (!BackgroundTask.Kinds.Contains(kind)) return (null, "Unknown kind of task.");
                // The title is trimmed and cut to 80 characters; an empty title becomes the kind's
                // display name. The three switches are set only by JSON true, so the string "true"
                // counts as false.
                var task = new BackgroundTask
                {
                        Kind = kind,
                        Title = (Text(m, "title") ?? "").Trim() is { Length: > 0 } t ? (t.Length > 80 ? t[..80] : t)
                                : BackgroundTask.KindName(kind),
                        Request = (Text(m, "request") ?? "").Trim(),
                        Rebuild = m.TryGetProperty("rebuild", out var rb) && rb.ValueKind == JsonValueKind.True,
                        SaveFiles = m.TryGetProperty("saveFiles", out var sv) && sv.ValueKind == JsonValueKind.True,
                        Subfolders = m.TryGetProperty("subfolders", out var sf) && sf.ValueKind == JsonValueKind.True,
                };
                // Only the four known file types are kept, each at most once; an unknown value is
                // dropped without an error.
                if (m.TryGetProperty("types", out var tys) && tys.ValueKind == JsonValueKind.Array)
                        task.Types = tys.EnumerateArray().Select(x => x.GetString() ?? "")
                                .Where(x => x is "sldprt" or "sldasm" or "slddrw" or "step").Distinct().ToList();

                // The folder has surrounding spaces and quotes removed, is made absolute and must
                // exist. A path that cannot be parsed is refused with the text as sent.
                if (Text(m, "folder") is { Length: > 0 } f)
                {
                        try { f = System.IO.Path.GetFullPath(f.Trim().Trim('"')); }
                        catch { return (null, "'" + f + "' is not a folder path."); }
                        if (!System.IO.Directory.Exists(f)) return (null, "Folder not found: " + f);
                        task.Folder = f;
                }
                // The folder kinds need a source folder, and the text kinds need a non-empty
                // request.
                if (kind is "drawings" or "step_native" or "automation" && task.Folder == null)
                        return (null, "Choose the folder with the files.");
                if (kind is "from_text" or "request" && task.Request.Length == 0)
                        return (null, "Describe what MightyCad should do.");

                if (kind == "automation")
                {
                        // The automation must exist when the task is made.
                        var a = Engineering.Automations.Find(Text(m, "automationId"));
                        if (a is null) return (null, "Choose the automation to run.");
                        // Only the automation's id and name are kept on the task.
                        task.AutomationId = a.Id;
                        task.AutomationName = a.Name;
                        // String values are kept as they are, booleans become "true" or "false",
                        // and numbers keep their JSON text, so 2.50 stays "2.50". Any other kind
                        // is stored as null.
                        if (m.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
                                foreach (var p in vals.EnumerateObject())
                                        task.Values[p.Name] = p.Value.ValueKind switch
                                        {
                                                JsonValueKind.String => p.Value.GetString()!,
                                                JsonValueKind.True => "true",
                                                JsonValueKind.False => "false",
                                                JsonValueKind.Number => p.Value.ToString(),
                                                _ => null!,
                                        };

                        // No schedule when "every" is missing or "now". An unknown period becomes
                        // "day", an empty or missing time becomes "19:00", and "day" is passed on
                        // as sent.
                        if (m.TryGetProperty("schedule", out var sched) && sched.ValueKind == JsonValueKind.Object)
                                if (Text(sched, "every") is { } every and not "now")
                                        task.Schedule = new TaskSchedule(every is "day" or "weekdays" or "week" ? every : "day",
                                                Text(sched, "at") is { Length: > 0 } at ? at : "19:00", Text(sched, "day"));
                }
                // An explicit output is made absolute but need not exist. Without one, folder
                // kinds write back into their source folder and the other kinds get a new unique
                // folder under TaskBase.
                if (Text(m, "output") is { Length: > 0 } out3)
                {
                        try { task.Output = System.IO.Path.GetFullPath(out3.Trim().Trim('"')); }
                        catch { return (null, "'" + out3 + "' is not a folder path."); }
                }
                else task.Output = kind is "drawings" or "step_native" or "automation" ? task.Folder! : Unique(TaskBase(), task.Title);

                // Reads at most 20 attachments. One without data or with bad base64 is skipped
                // without a word. The running total is checked before each write, so three 15 MB
                // files are refused at the third, when the total reaches 45 MB.
                if (m.TryGetProperty("attachments", out var atts) && atts.ValueKind == JsonValueKind.Array)
                {
                        long total = 0;
                        foreach (var a in atts.EnumerateArray().Take(20))
                        {
                                var name = Safe(Text(a, "name") ?? "attachment");
                                var data = Text(a, "data");
                                if (data is null) continue;
                                byte[] bytes;
                                try { bytes = Convert.FromBase64String(data); } catch { continue; }
                                total += bytes.Length;
                                if (total > 40_000_000) return (null, "The attached files are too large together (40 MB at most).");
                                // A name without an extension gets ".pdf" when the media type is
                                // application/pdf, and ".png" in every other case.
                                if (System.IO.Path.GetExtension(name).Length == 0)
                                        name += Text(a, "mediaType") == "application/pdf" ? ".pdf" : ".png";
                                System.IO.Directory.CreateDirectory(TaskStore.InputDir(task.Id));
                                var path = System.IO.Path.Combine(TaskStore.InputDir(task.Id), name);
                                System.IO.File.WriteAllBytes(path, bytes);
                                task.Attachments.Add(path);
                        }
                }
                // A task made from a drawing needs at least one attachment.
                if (kind == "from_drawing" && task.Attachments.Count == 0)
                        return (null, "Attach the drawing (PDF or picture).");

                // Drawings: an optional reference drawing, by path or sent up with the task.
                if (kind == "drawings" && ReferenceOf(m, task) is { } refError)
                        return (null, refError);
                // Every check has passed; the caller adds the task to the runner.
                return (task, null);
        }

        /// <summary>
        /// Accepts a SolidWorks drawing chosen on this computer OR sent up with the task.
        /// Anything that is not an .SLDDRW is refused.
        /// </summary>
        private static string? ReferenceOf(JsonElement m, BackgroundTask t)
        {
                // A path on this computer wins over an uploaded file. It must end in .slddrw and
                // exist; the test is on the name, not on what the file contains.
                if (Text(m, "reference") is { Length: > 0 } raw)
                {
                        try { raw = System.IO.Path.GetFullPath(raw.Trim().Trim('"')); }
                        catch { return "'" + raw + "' is not a file path."; }
                        if (!raw.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase))
                                return "The reference must be a SOLIDWORKS drawing (.SLDDRW).";
                        if (!System.IO.File.Exists(raw)) return "Reference drawing not found: " + raw;
                        t.Reference = raw;
                        return null;
                }

                // No path and no referenceFile object means no reference, which is not an error.
                if (!m.TryGetProperty("referenceFile", out var rf) || rf.ValueKind != JsonValueKind.Object)
                        return null;
                // The name is made safe and its extension is checked before the data is decoded.
                var name = Safe(Text(rf, "name") ?? "reference.SLDDRW");
                if (!name.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase))
                        return "The reference must be a SOLIDWORKS drawing (.SLDDRW).";
                byte[] bytes;
                try { bytes = Convert.FromBase64String(Text(rf, "data") ?? ""); }
                catch { return "The reference drawing could not be read."; }
                // The decoded drawing must be 1 to 60,000,000 bytes.
                if (bytes.Length == 0 || bytes.Length > 60_000_000)
                        return "The reference drawing is empty or larger than 60 MB.";
                // Written into the task's input folder, replacing any file there with the same
                // name.
                System.IO.Directory.CreateDirectory(TaskStore.InputDir(t.Id));
                var path = System.IO.Path.Combine(TaskStore.InputDir(t.Id), name);
                System.IO.File.WriteAllBytes(path, bytes);
                t.Reference = path;
                return null;
        }

        /// <summary>
        /// Open browser WebSockets, each under its own Guid key.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();
        /// <summary>
        /// Pending approvals by key; each completes with a yes or no.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _approvals = new();
        private readonly List<string> _transcript = [];
        private readonly ConcurrentDictionary<string, object> _pendingApprovalEvents = new();
        /// <summary>
        /// Lock object for the hub's shared non-concurrent state.
        /// </summary>
        private readonly object _gate = new();

        private readonly BridgeClient _bridge;
        /// <summary>
        /// Not readonly: the session can be replaced after construction.
        /// </summary>
        private AgentSession _session;

        /// <summary>
        /// Separate cancellation sources for three kinds of run; each is nullable.
        /// </summary>
        private CancellationTokenSource? _run;
        private CancellationTokenSource? _sideRun;
        private CancellationTokenSource? _convRun;

        /// <summary>
        /// Title, creation time and saved flag of the open conversation.
        /// </summary>
        private string _convTitle = "";
        private DateTime _convCreated = DateTime.Now;
        private bool _convSaved;

        private readonly ConventionsBuilder _conventions = new();

        private int _paramsBusy;
        private int _statusReplies;
        private string? _lastRevision;
        private JsonElement? _lastDocument;
        /// <summary>
        /// Number of recent projects kept.
        /// </summary>
        private const int RecentProjectsKept = 8;

        /// <summary>
        /// Creates a session with an empty ProjectContext. If the setting asks for it, the hub
        /// reopens the most recent conversation and ignores any failure. It then calls
        /// RefreshLicenseLoop and UpdateLoop.
        /// </summary>
        public ChatHub(BridgeClient bridge)
        {
                _bridge = bridge;
                _session = new AgentSession(bridge, new ProjectContext());

                // Turned on in the settings: the last conversation is opened again.
                if (SettingsStore.Load().ContinueLastConversation)
                {
                        // List(1) asks for at most one conversation; none means the hub starts
                        // empty.
                        var last = ConversationStore.List(1).FirstOrDefault();
                        if (last is not null) { try { OpenConversation(last.Id); } catch { } }
                }
                RefreshLicenseLoop();
                UpdateLoop();
        }

        // ---- Updates ------------------------------------------------------

        private static Update.Updater.Offer? _offer;
        /// <summary>
        /// The update state is static, so all hub instances in the process share it.
        /// </summary>
        private static double _updateProgress;
        private static string? _updateMessage, _updatePackage;
        private static bool _installWhenReady;
        private static CancellationTokenSource? _scheduled;
        private static DateTime _scheduledAt;
        private static string? _notNow;
        /// <summary>
        /// The notice delay, in seconds.
        /// </summary>
        private const int NoticeSeconds = 30;
}
