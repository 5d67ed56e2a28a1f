using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SwAssistant.Host.Background;
using SwAssistant.Host.Licensing;
using SwAssistant.Host.Update;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>One settings folder for the whole test run (SettingsStore reads SWASSISTANT_SETTINGS_DIR).</summary>
public static class TestDir
{
    public static string Settings => Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR")!;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Settings))
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "swassistant-tests-" + Environment.ProcessId));
        Directory.CreateDirectory(Settings);
    }
}

[Collection("settings")]
public class LicenseTests
{
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void Missing_and_forged_tokens_are_refused()
    {
        var file = Path.Combine(TestDir.Settings, "settings.json");
        File.WriteAllText(file, "{}");
        var none = LicenseClient.Check();
        Assert.False(none.AppAllowed);
        Assert.Contains("No active license", none.AppRefusal);

        // Well-formed claims for this machine, signed with a key that is not the licence server's.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            product = "swassistant", machine = LicenseClient.MachineId(), exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        }));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = B64(payload) + "." + B64(other.SignData(payload, HashAlgorithmName.SHA256));
        File.WriteAllText(file, JsonSerializer.Serialize(new { licenseToken = forged }));
        try
        {
            var state = LicenseClient.Check();
            Assert.False(state.Valid);
            Assert.Equal("License signature is invalid.", state.Reason);
            Assert.Null(LicenseClient.Verify(forged));
            Assert.False(Entitlement.Current.Metered);
        }
        finally { File.WriteAllText(file, "{}"); }
    }
}

[Collection("settings")]
public class TaskStoreTests
{
    [Fact]
    public void Tasks_are_kept_listed_newest_first_and_deleted()
    {
        var older = new BackgroundTask { Kind = "request", Title = "older", Created = DateTime.Now.AddHours(-1) };
        var newer = new BackgroundTask { Kind = "automation", Title = "newer", Schedule = new TaskSchedule("day", "07:30", null) };
        TaskStore.Save(older);
        TaskStore.Save(newer);
        TaskStore.AppendEvent(newer.Id, "{\"type\":\"x\"}");

        var loaded = TaskStore.Load(newer.Id)!;
        Assert.Equal("07:30", loaded.Schedule!.At);
        Assert.False(loaded.UsesAi);
        var ids = TaskStore.All().Select(t => t.Id).ToList();
        Assert.True(ids.IndexOf(newer.Id) < ids.IndexOf(older.Id));
        Assert.Single(TaskStore.Events(newer.Id));
        Assert.Null(TaskStore.Load("../x"));

        TaskStore.Delete(newer.Id);
        TaskStore.Delete(older.Id);
        Assert.Null(TaskStore.Load(newer.Id));
        Assert.Empty(TaskStore.Events(newer.Id));
    }

    // 2026-12-11 is a Friday.
    [Theory]
    [InlineData("day", "19:00", null, "2026-12-11 18:00", "2026-12-11 19:00")]
    [InlineData("day", "19:00", null, "2026-12-11 19:00", "2026-12-12 19:00")]
    [InlineData("weekdays", "08:00", null, "2026-12-11 09:00", "2026-12-14 08:00")]
    [InlineData("week", "10:00", "wed", "2026-12-11 09:00", "2026-12-16 10:00")]
    [InlineData("day", "bad", null, "2026-12-11 20:00", "2026-12-12 19:00")]
    public void Schedules_give_the_next_due_time(string every, string at, string? day, string from, string next) =>
        Assert.Equal(DateTime.Parse(next), new TaskSchedule(every, at, day).Next(DateTime.Parse(from)));
}

public class UpdaterTests
{
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2.9", "1.2.9", false)]
    [InlineData("1.2", "1.3", false)]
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
        Assert.Equal("ab", o.Sha256);
        Assert.Equal(new[] { "A", "B" }, o.WhatsNew);
    }
}
