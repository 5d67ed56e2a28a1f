/*
 * Drives the hub's jobs over its WebSocket, one test per page feature, using the Page helper. Each
 * test opens a fresh host, sends typed JSON messages and asserts on the first reply frame of the
 * expected type. Shared state lives outside the host: settings.json under TestDir.Settings,
 * environment variables, AppContext data and the conversation, task and conventions stores. Each
 * test sets what it needs before Open and puts it back in a finally block, so the tests can run in
 * any order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Background;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Licensing;
using Xunit;
using static SwAssistant.Host.Tests.Page;

namespace SwAssistant.Host.Tests;

/// <summary>The page's jobs, each over the hub's socket.</summary>
[Collection("settings")]
public class HubTests
{
    /// <summary>
    /// Tests write this file before Open so that the host starts with known settings; "{}" resets
    /// it to defaults afterwards.
    /// </summary>
    static readonly string Settings = Path.Combine(TestDir.Settings, "settings.json");

    /// <summary>
    /// URL-safe base64 without padding: '+' and '/' become '-' and '_', and trailing '=' is
    /// dropped.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task Send_with_a_forged_licence_is_refused()
    {
        // Well-formed claims for this machine, signed with a key that is not the licence server's.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            product = "swassistant", machine = LicenseClient.MachineId(), exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        }));
        // A fresh P-256 key gives a signature that is well formed but made with a different key,
        // so only the signature check can reject the token.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The page refreshes a stored token with the licence server: here a closed port on this machine.
        File.WriteAllText(Settings, JsonSerializer.Serialize(new { licenseToken = B64(payload) + "." + B64(other.SignData(payload, HashAlgorithmName.SHA256)), licenseServer = "http://127.0.0.1:1" }));
        try
        {
            await using var page = await Open();
            // The token's claims match this machine and expire in 30 days, so this error shows the
            // signature check alone refusing the send.
            Assert.Equal("License signature is invalid.", Text(await page.Ask(new { type = "send", text = "make a bracket" }, "error")));
        }
        finally { File.WriteAllText(Settings, "{}"); }
    }

    [Fact]
    public async Task A_saved_automation_is_listed()
    {
        await using var page = await Open();
        // The save answers with the new automation's id, which is then used to pick this entry out
        // of the "mine" list.
        var id = Text(await page.Ask(new { type = "automation_save", code = "Print(1);", name = "Count faces", category = "checks" }, "automation_stored"), "id");
        var saved = (await page.Ask(new { type = "automations_get" }, "automations")).GetProperty("mine").EnumerateArray().Single(a => Text(a, "id") == id);
        // The category was saved as "checks" and is listed as "Checks", so the host stores or
        // shows it with a capital letter.
        Assert.Equal(("Count faces", "Checks"), (Text(saved, "name"), Text(saved, "category")));
    }

    [Fact]
    public async Task Saved_settings_and_the_effort_switch_show_in_get_settings_and_an_unknown_flow_is_refused()
    {
        // planApproval starts as "never", so the later save can show whether an invalid value
        // replaces it.
        File.WriteAllText(Settings, """{"taskRoutingAdopted":true,"buildFirstAdopted":true,"planApproval":"never"}""");
        await using var page = await Open();
        // The save carries an invalid planApproval ("bogus") together with a valid autoCallLimit
        // of 77.
        await page.Ask(new { type = "save_settings", settings = new { planApproval = "bogus", autoCallLimit = 77 } }, "settings");
        await page.Ask(new { type = "set_effort", level = "high" }, "switches");
        var shown = (await page.Ask(new { type = "get_settings" }, "settings")).GetProperty("settings");
        // Expected result: 77 is kept, "bogus" is dropped in favour of the stored "never", and the
        // effort switch shows as "high".
        Assert.Equal((77, "never", "high"), (shown.GetProperty("autoCallLimit").GetInt32(), Text(shown, "planApproval"), Text(shown, "effortLevel")));
        File.WriteAllText(Settings, "{}");
    }

    [Fact]
    public async Task Discovered_models_carry_the_price_list_s_prices_and_a_failing_list_is_reported()
    {
        // One answer serves as the provider's model list and both price lists; the benchmark lists are on a closed port.
        using var server = Serve("""{"data":[{"id":"claude-test-9","display_name":"Claude Test 9"}],"has_more":false,"claude-test-9":{"litellm_provider":"anthropic","mode":"chat","input_cost_per_token":0.000002,"output_cost_per_token":0.00001}}""", out var url);
        // The other providers' keys are set to null, so the discovered list can hold only the one
        // model served here.
        var values = new Dictionary<string, string?>
        {
            ["ANTHROPIC_BASE_URL"] = url, ["ANTHROPIC_API_KEY"] = "test-key", ["OPENAI_API_KEY"] = null, ["GEMINI_API_KEY"] = null, ["GOOGLE_API_KEY"] = null,
            ["SWASSISTANT_LITELLM_URL"] = url, ["SWASSISTANT_OPENROUTER_URL"] = url, ["SWASSISTANT_EPOCH_URL"] = "http://127.0.0.1:1/", ["SWASSISTANT_LMARENA_URL"] = "http://127.0.0.1:1/",
        };
        // Current values are captured first so that the finally block can restore the process
        // environment exactly, including unset variables.
        var before = values.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var (k, v) in values) Environment.SetEnvironmentVariable(k, v);
        File.WriteAllText(Settings, "{}");
        try
        {
            await using var page = await Open();
            var found = await page.Ask(new { type = "discover_models" }, "discovered_models");
            var model = found.GetProperty("models").EnumerateArray().Single();
            // The per-token prices are shown per million tokens: 0.000002 × 1,000,000 = 2 for
            // input and 0.00001 × 1,000,000 = 10 for output.
            Assert.Equal(("claude-test-9", 2m, 10m), (Text(model, "id"), model.GetProperty("input").GetDecimal(), model.GetProperty("output").GetDecimal()));
            // The benchmark lists point at closed port 1, so discovery still returns models while
            // reporting that source under errors.
            Assert.Contains(found.GetProperty("errors").EnumerateArray(), e => e.GetString()!.StartsWith("benchmarks (Epoch AI):"));
        }
        finally { foreach (var (k, v) in before) Environment.SetEnvironmentVariable(k, v); }
    }

    [Fact]
    public async Task Automation_exported_then_imported_is_stored_as_imported_and_other_text_refused()
    {
        // The export goes to the Documents folder, which is the home folder here: a temporary one.
        var home = Environment.GetEnvironmentVariable("HOME");
        // A new temporary home folder keeps the exported file out of the real Documents folder.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("home").FullName);
        try
        {
            await using var page = await Open();
            var id = Text(await page.Ask(new { type = "automation_save", code = "Print(2);", name = "Hole count", category = "checks" }, "automation_stored"), "id");
            var path = Text(await page.Ask(new { type = "automation_export", id }, "automation_exported"), "path");
            // The exported file's text is fed straight back in, so the round trip covers both the
            // export format and the import parser.
            var imported = Text(await page.Ask(new { type = "automation_import", text = File.ReadAllText(path) }, "automation_stored"), "id");
            var stored = (await page.Ask(new { type = "automations_get" }, "automations")).GetProperty("mine").EnumerateArray().Single(a => Text(a, "id") == imported);
            // An imported automation keeps the exported name and code and is marked with source
            // "import".
            Assert.Equal(("Hole count", "import", "Print(2);"), (Text(stored, "name"), Text(stored, "source"), Text(stored, "code")));
            // Bare code without the export wrapper is refused as an import.
            Assert.Equal("That file is not a SydaVik automation (.mcauto).", Text(await page.Ask(new { type = "automation_import", text = "Print(2);" }, "error")));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public async Task Without_the_add_in_status_says_not_connected_and_parameters_say_not_running()
    {
        var pipe = Environment.GetEnvironmentVariable("SWASSISTANT_PIPE");
        // A unique pipe name that nothing serves makes the add-in bridge unreachable.
        Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", "swassistant-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using var page = await Open();
            Assert.False((await page.Ask(new { type = "status" }, "status")).GetProperty("connected").GetBoolean());
            Assert.Equal("The parameters could not be read: SOLIDWORKS is not running or the SydaVik add-in is not loaded.",
                Text(await page.Ask(new { type = "params_get" }, "params"), "error"));
        }
        finally { Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", pipe); }
    }

    [Fact]
    public async Task Vision_approval_with_nothing_waiting_is_answered_and_a_discard_ignored()
    {
        await using var page = await Open();
        // Approving an id that is not waiting gives an error frame, followed by a busy frame.
        Assert.StartsWith("That vision is no longer waiting", Text(await page.Ask(new { type = "vision_approve", id = "v-gone" }, "error")));
        // The busy frame that follows the error is consumed here, so the count below starts after
        // the approval's frames.
        await page.Next("busy");
        var seen = page.Types.Count;
        // The discard is answered only with busy frames; the assertions below check that none of
        // them is an error and that busy ends false.
        await page.Ask(new { type = "vision_discard", id = "v-gone" }, "busy");
        Assert.False((await page.Next("busy")).GetProperty("busy").GetBoolean());
        Assert.DoesNotContain("error", page.Types.Skip(seen));
        // The approval's echo started a saved conversation; the conversation test counts them.
        foreach (var c in ConversationStore.List(50)) ConversationStore.Delete(c.Id);
    }

    [Fact]
    public async Task Conversations_are_listed_opened_and_deleted_but_not_the_open_one()
    {
        // Two stored conversations, each with one user line whose text is its own id, so opening
        // one can be checked by that text.
        foreach (var id in new[] { "conv-a", "conv-b" })
        {
            ConversationStore.Save(new ConversationState { Id = id, Title = id, Updated = DateTime.Now });
            ConversationStore.Append(id, ["{\"type\":\"user\",\"text\":\"" + id + "\"}"]);
        }
        static IEnumerable<string> Ids(JsonElement chats) => chats.GetProperty("items").EnumerateArray().Select(c => Text(c, "id"));
        await using var page = await Open();
        Assert.Contains("conv-b", Ids(await page.Ask(new { type = "chat_list" }, "chats")));
        // Opening conv-a replays its stored lines, so the first user frame carries "conv-a".
        Assert.Equal("conv-a", Text(await page.Ask(new { type = "chat_open", id = "conv-a" }, "user"), "text"));
        // conv-a is now the open conversation, so deleting it is refused.
        Assert.StartsWith("Start a new chat", Text(await page.Ask(new { type = "chat_delete", id = "conv-a" }, "error")));
        // Deleting conv-b succeeds and the returned list is exactly conv-a, which relies on no
        // other saved conversations being left behind.
        Assert.Equal(["conv-a"], Ids(await page.Ask(new { type = "chat_delete", id = "conv-b" }, "chats")));
    }

    [Fact]
    public async Task Design_defaults_are_saved_and_a_blank_save_restores_the_built_in_sheet()
    {
        await using var page = await Open();
        // The built-in sheet is read first so that the blank save can be compared with it.
        var builtIn = Text(await page.Ask(new { type = "design_defaults_get" }, "design_defaults"), "text");
        var saved = await page.Ask(new { type = "design_defaults_save", text = "Walls 3 mm" }, "design_defaults");
        Assert.Equal(("Walls 3 mm", true), (Text(saved, "text"), saved.GetProperty("custom").GetBoolean()));
        // A whitespace-only save counts as blank, so the built-in text comes back.
        Assert.Equal(builtIn, Text(await page.Ask(new { type = "design_defaults_save", text = " " }, "design_defaults"), "text"));
    }

    [Fact]
    public async Task Project_folder_is_made_or_chosen_and_a_dots_name_refused()
    {
        var root = Directory.CreateTempSubdirectory("projects").FullName;
        await using var page = await Open();
        // ".." as a folder name would point at the parent directory, and it is refused.
        Assert.StartsWith("Give the new folder a name", Text(await page.Ask(new { type = "project_new", name = "..", parent = root }, "project_error")));
        Assert.Equal("Bracket", Text(await page.Ask(new { type = "project_new", name = "Bracket", parent = root }, "project"), "name"));
        Assert.Equal(root, Text(await page.Ask(new { type = "project_set", path = root }, "project"), "path"));
    }

    [Fact]
    public async Task Company_folders_are_saved_and_walked_and_a_missing_one_refused()
    {
        var dir = Directory.CreateTempSubdirectory("standards").FullName;
        File.WriteAllText(Path.Combine(dir, "M6 standoff.step"), "");
        await using var page = await Open();
        // A path that does not exist is refused with its own error frame type, before anything is
        // saved.
        Assert.StartsWith("Folder not found", Text(await page.Ask(new { type = "company_folders_save", folders = new[] { new { path = dir + "-gone" } } }, "company_folders_error"), "text"));
        await page.Ask(new { type = "company_folders_save", folders = new[] { new { path = dir } } }, "company_folders");
        await page.Ask(new { type = "company_folders_get" }, "company_folders");
        // The get answers twice: first with the saved list, then with a walked list that counts
        // the files in each folder (one here).
        var walked = (await page.Next("company_folders")).GetProperty("folders")[0];
        Assert.Equal((Path.GetFileName(dir), 1), (Text(walked, "name"), walked.GetProperty("files").GetInt32()));
    }

    [Fact]
    public async Task Convention_drawings_are_added_and_removed_a_repeat_refused_and_the_report_read()
    {
        var dir = Directory.CreateTempSubdirectory("drawings").FullName;
        // A file with a PDF header is enough for the drawing to be queued.
        File.WriteAllText(Path.Combine(dir, "bracket.pdf"), "%PDF-1.4");
        Directory.CreateDirectory(ConventionsStore.Dir);
        // The report is written straight into the store's folder so that conv_get has something to
        // return.
        File.WriteAllText(ConventionsStore.ReportPath, "# Company conventions");
        await using var page = await Open();
        var item = (await page.Ask(new { type = "conv_add_path", path = dir }, "conv_state")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("bracket.pdf", "queued"), (Text(item, "name"), Text(item, "status")));
        // Adding the same folder again is refused by file name.
        Assert.Equal("bracket.pdf: already in the list.", Text(await page.Ask(new { type = "conv_add_path", path = dir }, "conv_error")));
        Assert.Equal("# Company conventions", Text(await page.Ask(new { type = "conv_get" }, "conv_current"), "markdown"));
        Assert.Empty((await page.Ask(new { type = "conv_remove", id = Text(item, "id") }, "conv_state")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Activation_goes_to_the_licence_server_set_and_its_refusal_is_shown()
    {
        // Every request to this server gets a refusal, so activation always fails with its error
        // text.
        using var server = Serve("""{"ok":false,"error":"Unknown license key."}""", out var url);
        try
        {
            await using var page = await Open();
            // The host answers the new server address with a license frame.
            await page.Ask(new { type = "set_license_server", server = url }, "license");
            Assert.Equal("Unknown license key.", Text(await page.Ask(new { type = "activate", email = "a@b.example", key = "WRONG" }, "license_error")));
            // After the error, a license frame follows that still shows the licence as not valid.
            Assert.False((await page.Next("license")).GetProperty("valid").GetBoolean());
        }
        finally { File.WriteAllText(Settings, "{}"); }
    }

    [Fact]
    public async Task Update_check_of_an_installed_copy_offers_the_feed_s_newer_version_and_keeps_only_a_download_that_matches()
    {
        // An installed copy: the host folder, with the connector beside it in the app folder.
        var host = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("app").FullName, "host")).FullName;
        File.WriteAllText(Path.Combine(host, "SwAssistant.Host.exe"), "");
        File.WriteAllText(Path.Combine(host, "..", "SydaVik for SOLIDWORKS.exe"), "");
        using var package = Serve("package", out var packageUrl);
        // The feed offers version 99.0.0, which is newer than any real build, with one download
        // whose checksum is given by the caller.
        string Feed(string sha256) => $$"""{"version":"99.0.0","editions":[{"edition":"no-admin","url":"{{packageUrl}}p.zip","sha256":"{{sha256}}"}]}""";
        // A checksum of 64 zeros does not match the served bytes, so this feed's download must
        // fail.
        using var wrongFeed = Serve(Feed(new string('0', 64)), out var wrongUrl);
        // This feed carries the real SHA-256 of "package" as lowercase hex, the same bytes the
        // package server returns.
        using var feed = Serve(Feed(Convert.ToHexString(SHA256.HashData("package"u8)).ToLowerInvariant()), out var url);
        File.WriteAllText(Settings, """{"autoUpdate":false}""");
        // The feed, the updates folder and the base directory are saved for the finally block;
        // AppContext data is process-wide.
        var (feedBefore, dirBefore, baseDir) = (Environment.GetEnvironmentVariable("SYDAVIK_UPDATE_FEED"), Environment.GetEnvironmentVariable("SYDAVIK_UPDATES_DIR"), AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY"));
        Environment.SetEnvironmentVariable("SYDAVIK_UPDATE_FEED", wrongUrl);
        Environment.SetEnvironmentVariable("SYDAVIK_UPDATES_DIR", Directory.CreateTempSubdirectory("updates").FullName);
        try
        {
            await using var page = await Open();
            // The base directory is switched only after Open, so the host starts normally but the
            // update check sees the installed layout.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", host);
            var update = await page.Ask(new { type = "update_check" }, "update");
            Assert.Equal(("available", "99.0.0"), (Text(update, "state"), Text(update, "version")));
            // A download reports "downloading" frames until it settles, so the loop reads on until
            // the state changes.
            async Task<string> Download()
            {
                var u = await page.Ask(new { type = "update_download" }, "update");
                while (Text(u, "state") == "downloading") u = await page.Next("update");
                return Text(u, "state");
            }
            // The checksum mismatch leaves the state "failed".
            Assert.Equal("failed", await Download());
            Environment.SetEnvironmentVariable("SYDAVIK_UPDATE_FEED", url);
            // A new check reads the matching feed again before the download is retried.
            await page.Ask(new { type = "update_check" }, "update");
            Assert.Equal("ready", await Download());
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDir);
            Environment.SetEnvironmentVariable("SYDAVIK_UPDATE_FEED", feedBefore);
            Environment.SetEnvironmentVariable("SYDAVIK_UPDATES_DIR", dirBefore);
            File.WriteAllText(Settings, "{}");
        }
    }

    [Fact]
    public async Task Task_new_is_refused_without_a_licence_and_a_stored_task_is_shown_and_unscheduled()
    {
        File.WriteAllText(Settings, "{}");
        // A task with a daily schedule is stored before Open, so the host lists it at start.
        var task = new BackgroundTask { Kind = "request", Title = "Nightly check", Status = "scheduled", Schedule = new TaskSchedule("day", "19:00", null) };
        TaskStore.Save(task);
        await using var page = await Open();
        // Empty settings mean no licence, so creating a task is refused; reading and unscheduling
        // existing ones still work.
        Assert.StartsWith("No active license", Text(await page.Ask(new { type = "task_new", kind = "request", request = "a bracket" }, "task_error")));
        Assert.Equal("Nightly check", Text((await page.Ask(new { type = "task_get", id = task.Id }, "task_detail")).GetProperty("task"), "title"));
        var off = (await page.Ask(new { type = "task_schedule_off", id = task.Id }, "task")).GetProperty("task");
        // Turning off the schedule stops the task and sets its schedule to null.
        Assert.Equal(("stopped", JsonValueKind.Null), (Text(off, "status"), off.GetProperty("schedule").ValueKind));
        // The stored task is deleted so later tests start without it.
        TaskStore.Delete(task.Id);
    }
}
