using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace SwAssistant.Host.Update;

/// <summary>The in-app updater: check the published feed, download the committed package, verify its sha256, hand the swap to
/// the script that matches how the desktop is installed, and visibly exit (so the DLL is not held while it is replaced).</summary>
public static class Updater
{
    /// <summary>Where the client looks - the public downloads folder, the same place install.bat is hosted. Overridable, eg to a
    /// localhost server while testing. A static HTTP host keyed on a version query: no accounts, no keys, no cost.</summary>
    public const string DefaultFeed = "https://updates.example/downloads/latest.json";
    public const string ConnectorExe = "SydaVik for SOLIDWORKS.exe";
    static string Feed
    {
        get { var v = Environment.GetEnvironmentVariable("SYDAVIK_UPDATE_FEED"); return string.IsNullOrEmpty(v) ? DefaultFeed : v; }
    }

    /// <summary>The apply scripts reinstall by overwriting, so this is the HOST build directory (beside the running exe), always.
    /// It must not follow the optional connector: a no-admin install is created when an update installs the connector into own
    /// folder, and an installer connector update would then copy into that wrong folder and clear it.</summary>
    public static (string kind, string folder)? Installed(string hostDir = null)
    {
        // The trailing backslash is trimmed because GetDirectoryName of "C:\App\Host\" returns
        // "C:\App\Host" itself, not its parent.
        var hd = Path.GetFullPath(hostDir ?? AppContext.BaseDirectory).TrimEnd('\\');
        var parent = Path.GetDirectoryName(hd);
        // A host folder directly under a drive root has no app folder to overwrite, so it counts
        // as not installed.
        if (parent == null || Path.GetPathRoot(parent)?.TrimEnd('\\') == parent.TrimEnd('\\')) return null;
        // Checked BEFORE the installer: beside this host may be both connectors, and the no-admin files are what is installed.
        if (File.Exists(Path.Combine(parent, ConnectorExe)) && File.Exists(Path.Combine(hd, "SwAssistant.Host.exe"))) return ("no-admin", parent);
        // Only the build that says "installer" in its marker may self-update from downloads: an ordinary per-user install from
        // install.bat is beside a host too, and an elevated in-place reinstall there is exactly the writable-folder problem the
        // no-admin edition exists to avoid. That machine is told that instead of being elevated.
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\') + "\\";
        // pf ends in a backslash, so a folder such as "C:\Program FilesX" does not pass as being
        // under Program Files.
        if (File.Exists(Path.Combine(parent, "SwAssistant.AddIn.dll")) && parent.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) return ("installer", parent);
        return null;   // nothing installed in place: developer build or a repository copy - download it instead
    }

    /// <summary>Strictly newer than the running version, so a re-published latest cannot loop or downgrade.</summary>
    public static bool Newer(string offered, string current)
        => Version.TryParse(offered, out var a) && Version.TryParse(current, out var b) && a > b;

    public sealed record Offer(string Version, string Released, string Edition, string Url,
                               string File, long Bytes, string Sha256, List<string> WhatsNew);

    // One shared client - a new HttpClient per check leaks sockets; the feed is polled every hour.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    /// <summary>The offer for THIS edition from the feed JSON, or null if it is not newer or not there. Synchronous so the failure
    /// paths are testable without a network; the download URL must be absolute https (or a localhost test feed).</summary>
    public static Offer Parse(string json, string edition, string current)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Yields "" for a missing or non-string property, never null.
        string S(JsonElement e, string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        // The version is checked before any edition. A missing or unparsable version becomes "",
        // which fails Newer and returns null.
        if (!Newer(version, current) || !root.TryGetProperty("editions", out var eds) || eds.ValueKind != JsonValueKind.Array) return null;
        foreach (var e in eds.EnumerateArray())
        {
            // The first entry whose name equals the edition (case-sensitive) wins. Any later
            // duplicates are never read.
            if ((e.TryGetProperty("edition", out var n) ? n.GetString() : null) != edition) continue;
            // An empty or rejected url returns null outright rather than moving on to a later
            // entry.
            var url = S(e, "url");
            // A hosted checksum keeps a compromised mirror from substituting the zip, so the link must be https.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)) return null;
            // The notes are top-level and shared by every edition. Blank lines are dropped and at
            // most 8 are kept.
            var notes = root.TryGetProperty("whats_new", out var wn) && wn.ValueKind == JsonValueKind.Array
                ? wn.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Take(8).ToList() : new List<string>();
            // GetFileName strips any directories from the feed's file name, so the package always
            // lands directly in Folder. A missing bytes value gives 0, which skips the size check.
            return new Offer(version, root.TryGetProperty("released", out var r) ? r.GetString() ?? "" : "", edition, url,
                             Path.GetFileName(S(e, "file")),
                             e.TryGetProperty("bytes", out var b) && b.TryGetInt64(out var bytes) ? bytes : 0,
                             S(e, "sha256").ToLowerInvariant(), notes);
        }
        return null;
    }

    public static async Task<Offer> CheckAsync(string edition, string current, CancellationToken ct = default)
    {
        // Linked so the caller's cancellation still applies. The 20 s cap matters because the
        // shared client allows 20 minutes for downloads.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(20));   // never hang an update check on a dead network
        // No-cache query so a publish is seen immediately; the response itself goes stale at the CDN for five minutes.
        var json = await Http.GetStringAsync(Feed + (Feed.Contains('?') ? "&" : "?") + "v=" + current, limit.Token);
        return Parse(json, edition, current);
    }

    public static string Folder
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("SYDAVIK_UPDATES_DIR");
            return !string.IsNullOrEmpty(v) ? v : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwAssistant", "updates");
        }
    }

    /// <summary>Download and hash-verify; resumable through an existing matching file. Progress is 0..1, ~2 Hz, on the caller.</summary>
    public static async Task<string> DownloadAsync(Offer o, Action<double> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Folder);
        // The fallback name, for example "SydaVik-1.5.0.zip", matches the cleanup pattern below.
        // A name from the feed that does not is never cleaned up.
        var file = Path.Combine(Folder, o.File.Length > 0 ? o.File : $"SydaVik-{o.Version}.zip");
        // A file is reused only if its hash matches. With an empty Sha256 it never does, so it is
        // downloaded again.
        if (File.Exists(file) && await HashAsync(file, ct) == o.Sha256) { progress(1); return file; }   // resume

        // The transfer goes to ".part" so a cut-off download never carries the final name that the
        // reuse check looks for.
        var part = file + ".part";
        // ResponseHeadersRead + a 64 KB read loop: 19 MB without buffering it in RAM, with a real progress bar.
        using (var res = await Http.GetAsync(o.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            // Content-Length comes first, then the manifest size. When both are 0, progress stays
            // silent until it jumps to 1 at the end.
            var total = res.Content.Headers.ContentLength ?? o.Bytes;
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using (var dst = File.Create(part))
            {
                var buf = new byte[1 << 16]; long got = 0; var last = DateTime.MinValue;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Updates come at most once per 400 ms. MinValue makes the first chunk report
                    // at once. The cap of 0.99 keeps 1 for after verification.
                    if (total > 0 && (DateTime.UtcNow - last).TotalMilliseconds > 400) { last = DateTime.UtcNow; progress(Math.Min(0.99, (double)got / total)); }
                }
            }
        }
        // The manifest size is checked BEFORE the hash, so a truncated transfer (proxy cutting it off) is named as such
        // instead of surfacing as a checksum mismatch.
        if (o.Bytes > 0 && new FileInfo(part).Length != o.Bytes) { File.Delete(part); throw new InvalidDataException("The download is incomplete - try again."); }
        // Both sides are lowercase hex, so the comparison is ordinal.
        if (o.Sha256.Length > 0 && await HashAsync(part, ct) != o.Sha256)
        {
            File.Delete(part);   // a corrupt or swapped payload never survives - retry downloads it fresh
            throw new InvalidDataException("The download does not match the published checksum - it was deleted. Try again.");
        }
        // The final name appears only after the size and hash checks. Overwrite replaces a
        // same-named file that failed the hash check above.
        File.Move(part, file, overwrite: true);
        progress(1);
        // Only the verified package is worth keeping - retry resumes through it, and the folder must not accumulate one 19 MB
        // file per upgrade forever.
        foreach (var old in Directory.EnumerateFiles(Folder, "SydaVik-*.zip").Where(f => !string.Equals(f, file, StringComparison.OrdinalIgnoreCase)))
            try { File.Delete(old); } catch { }
        return file;
    }

    static async Task<string> HashAsync(string file, CancellationToken ct)
    {
        await using var s = File.OpenRead(file);
        // Lowercased to match Parse, which lowercases the published sha256.
        return Convert.ToHexString(await SHA256.HashDataAsync(s, ct)).ToLowerInvariant();
    }

    /// <summary>Copy the embedded script out and return its path. The scripts ship inside this assembly so the installed copy and
    /// the feed always carry the same script - one artifact to keep correct.</summary>
    public static string WriteScript(string edition)
    {
        Directory.CreateDirectory(Folder);
        // Every edition other than "installer" gets the no-admin script.
        var name = edition == "installer" ? "update-installer.ps1" : "update-noadmin.ps1";
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Update/" + name)
                      ?? throw new InvalidOperationException("The update script is missing from this build.");
        var path = Path.Combine(Folder, name);
        using (var f = File.Create(path)) s.CopyTo(f);   // always refresh - an old copy must not survive an upgrade on disk
        return path;
    }

    public static string LogFile => Path.Combine(Folder, "update.log");

    // One automatic attempt per downloaded version, persisted: if the swap fails (locked folder, refused prompt) the agent
    // must not quit and hand over on every launch - PowerShell popping up in a loop is the worst reported behaviour of an
    // updater. The Update button still lets a person retry.
    static string AttemptFile => Path.Combine(Folder, "auto-attempt.txt");
    /// <summary>
    /// Only the last attempted version is stored, so a newer version gets its own automatic
    /// attempt. An unreadable file counts as not attempted.
    /// </summary>
    public static bool AutoAttempted(string version)
    { try { return File.Exists(AttemptFile) && File.ReadAllText(AttemptFile).Trim() == version; } catch { return false; } }
    public static void MarkAutoAttempt(string version)
    { try { Directory.CreateDirectory(Folder); File.WriteAllText(AttemptFile, version); } catch { } }

    /// <summary>The auto-update decision, pure so it is testable: what (if anything) the background loop should do next.
    /// "none" when auto-update is off or once this version has been attempted; the per-user build installs only when idle and
    /// otherwise downloads (no files change, so a run continues on the old code); the installer build only downloads here.</summary>
    public static string AutoStep(bool autoOn, string edition, bool busy, bool attempted)
    {
        // An earlier attempt stops even a download, whether or not a run is busy.
        if (!autoOn || attempted) return "none";
        if (edition != "no-admin" || busy) return "download";
        return "install";
    }

    /// <summary>Spawn the swap script and let the caller exit. Detached on purpose: it must outlive us while the files it
    /// replaces are released, and PowerShell re-opens the console of the exiting PARENT unless both ends hide a window.</summary>
    public static void Start(string edition, string appDir, string package, string version)
    {
        var script = WriteScript(edition);
        // The trailing backslash is trimmed because "C:\App\" followed by the closing quote would
        // read as an escaped quote and merge the arguments.
        var args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\" -Zip \"{package}\" -AppDir \"{appDir.TrimEnd('\\')}\" -Version \"{version}\" -Log \"{LogFile}\"";
        // The runas verb below only works with UseShellExecute set to true.
        var psi = new ProcessStartInfo("powershell.exe", args)
        { UseShellExecute = true, WorkingDirectory = Folder, WindowStyle = ProcessWindowStyle.Hidden };
        if (edition == "installer") psi.Verb = "runas";   // the script self-elevates too, but prompting here is clearer when launched from a non-elevated exe
        // 1223 is the Win32 error for a declined elevation prompt. Any other launch error
        // propagates unchanged.
        try { Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        { throw new InvalidOperationException("The administrator prompt was declined - nothing was changed. Press Update now again to install."); }
    }
}
