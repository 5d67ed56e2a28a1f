/*
 * Tests the task store and the update-feed logic against a throwaway settings folder. A module
 * initializer sets SWASSISTANT_SETTINGS_DIR to a per-process temp folder before any test runs,
 * unless it is already set. The task test saves, lists, reads events for and deletes tasks. The
 * updater tests check version comparison and which feed entries become an offer.
 */
using SwAssistant.Host.Background;
using SwAssistant.Host.Update;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>One settings folder for the whole test run (SettingsStore reads SWASSISTANT_SETTINGS_DIR).</summary>
public static class TestDir
{
    public static string Settings => Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR")!;

    /// <summary>
    /// Runs once when the assembly loads, before any test reaches TaskStore, so every store call
    /// sees the same folder. The process id keeps concurrent runs apart.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Settings))
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "swassistant-tests-" + Environment.ProcessId));
        Directory.CreateDirectory(Settings);
    }
}

/// <summary>
/// xUnit runs tests in one collection one after another, so they never share the settings folder at
/// the same time.
/// </summary>
[Collection("settings")]
public class TaskStoreTests
{
    [Fact]
    public void Tasks_are_kept_listed_newest_first_and_deleted()
    {
        // Backdated by an hour so the newest-first order asserted below does not depend on timing.
        var older = new BackgroundTask { Kind = "request", Title = "older", Created = DateTime.Now.AddHours(-1) };
        var newer = new BackgroundTask { Kind = "automation", Title = "newer", Schedule = new TaskSchedule("day", "07:30", null) };
        TaskStore.Save(older);
        TaskStore.Save(newer);
        TaskStore.AppendEvent(newer.Id, "{\"type\":\"x\"}");

        var loaded = TaskStore.Load(newer.Id)!;
        Assert.Equal("07:30", loaded.Schedule!.At);
        var ids = TaskStore.All().Select(t => t.Id).ToList();
        Assert.True(ids.IndexOf(newer.Id) < ids.IndexOf(older.Id));
        Assert.Single(TaskStore.Events(newer.Id));
        // settings.json, one folder up from the tasks.
        File.WriteAllText(Path.Combine(TestDir.Settings, "settings.json"), "{}");
        // The file now exists, so a null result shows the store rejects the climbing id rather
        // than finding nothing.
        Assert.Null(TaskStore.Load("../settings"));

        TaskStore.Delete(newer.Id);
        TaskStore.Delete(older.Id);
        Assert.Null(TaskStore.Load(newer.Id));
        // Deleting a task also removes its event log.
        Assert.Empty(TaskStore.Events(newer.Id));
    }
}

public class UpdaterTests
{
    /// <summary>
    /// "1.2.10" beats "1.2.9", so parts compare as numbers, not text. Equal or unparsable versions
    /// are not newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2.9", "1.2.9", false)]
    [InlineData("banana", "1.0", false)]
    public void Newer_is_strictly_newer(string offered, string current, bool newer) =>
        Assert.Equal(newer, Updater.Newer(offered, current));

    const string Feed = """{"version":"2.0.0","released":"2026-12-01","whats_new":["A","","B"],"editions":[{"edition":"no-admin","url":"URL","file":"../SydaVik-2.0.0.zip","bytes":12,"sha256":"AB"}]}""";

    [Theory]
    [InlineData("https://x.example/p.zip", "no-admin", "1.0.0", true)]
    [InlineData("http://x.example/p.zip", "no-admin", "1.0.0", false)]
    [InlineData("https://x.example/p.zip", "installer", "1.0.0", false)]
    [InlineData("https://x.example/p.zip", "no-admin", "2.0.0", false)]
    public void Parse_offers_only_a_newer_https_package_for_this_edition(string url, string edition, string current, bool offered)
    {
        var o = Updater.Parse(Feed.Replace("URL", url), edition, current);
        Assert.Equal(offered, o != null);
        if (o == null) return;
        Assert.Equal("SydaVik-2.0.0.zip", o.File);
        // The hash comes back lowercased, the file name loses its "../" prefix, and blank
        // whats_new entries are dropped.
        Assert.Equal("ab", o.Sha256);
        Assert.Equal(new[] { "A", "B" }, o.WhatsNew);
    }
}
