using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Agent;

// The AI command-line programs installed on this machine (Claude Code and Codex): whether
// they are there, signed in and allowed by the user, and which of them are standing down
// for a while after a request they could not complete.
public static class CliModels
{
    // The programs standing down, with the reason and when they stood down.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Why, DateTime At)> _broken = new();

    // How long a program stands down after a request it could not complete.
    public static TimeSpan Pause = TimeSpan.FromMinutes(10);

    // What a program last stood down on, kept until the next recheck.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _last = new();

    // A program's sign-in, asked rather than assumed and kept for a while.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (bool In, string Detail, DateTime At)> _status = new();

    // The user's setting, read from the settings store at most every few seconds.
    private static (bool On, DateTime At) _setting = (true, DateTime.MinValue);

    // Turns the programs off regardless of the user's setting.
    public static bool Off;

    // A stand-in program for tests: when set, it is used for both providers and counts as signed in.
    public static string TestExe;

    // The reason of the first program standing down now, or null when none is.
    public static string Broken =>
        _broken.Keys.Select(BrokenFor).FirstOrDefault(w => w != null);

    public static string BrokenFor(string provider)
    {
        if (!_broken.TryGetValue(provider, out var b)) return null;
        // Within the pause the reason stands. After it, the entry is dropped lazily here, on the
        // first read past the pause.
        if (DateTime.UtcNow - b.At < Pause) return b.Why;
        _broken.TryRemove(provider, out _);
        _status.TryRemove(provider, out _); // and asked again: the sign-in may have lapsed while it slept
        return null;
    }

    // The reason the program last stood down, or null.
    public static string LastStandDown(string provider) =>
        _last.TryGetValue(provider, out var w) ? w : null;

    /// <summary>
    /// _last outlives the pause and is cleared only by Recheck.
    /// </summary>
    public static void StandDown(string provider, string why) { _broken[provider] = (why, DateTime.UtcNow); _last[provider] = why; }

    // The provider's program, or null for a provider that has none.
    public static string Exe(string provider) => provider switch
    {
        "anthropic" => ClaudeExe(),
        "openai" => CodexExe(),
        _ => null,
    };

    public static string Name(string provider) => provider == "openai" ? "Codex" : "Claude Code";

    // Where the program is: the path named in the environment, else the usual install
    // folders, else the PATH.
    public static string ClaudeExe() => TestExe ?? First(
        Environment.GetEnvironmentVariable("SYDAVIK_CLAUDE_CLI"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "node_modules", "@anthropic-ai", "claude-code", "bin", "claude.exe"),
        OnPath("claude.exe"));

    public static string CodexExe() => TestExe ?? First(
        Environment.GetEnvironmentVariable("SYDAVIK_CODEX_CLI"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OpenAI", "Codex", "bin", "codex.exe"),
        OnPath("codex.exe"));

    /// <summary>
    /// A missing PATH yields no match; empty entries are skipped and each folder is trimmed.
    /// </summary>
    private static string OnPath(string file) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d.Trim(), file)).FirstOrDefault(File.Exists);

    // The first of the paths that names an existing file.
    private static string First(params string[] paths) =>
        paths.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && File.Exists(c));

    // Whether the program is signed in, asked of it; a program not even there is no. The
    // answer takes a round trip each time, so it is kept for ten minutes.
    public static bool SignedIn(string provider, out string detail)
    {
        if (TestExe != null) { detail = "test"; return true; } // a test stand-in has nothing to ask
        // Every outcome is cached, including "not installed" and "did not answer". A program
        // installed or signed in meanwhile is seen only after ten minutes, a stand-down expiring,
        // or Recheck.
        if (_status.TryGetValue(provider, out var k) && DateTime.UtcNow - k.At < TimeSpan.FromMinutes(10))
        {
            detail = k.Detail;
            return k.In;
        }
        var exe = Exe(provider);
        var ok = false;
        detail = "not installed";
        if (exe != null)
        {
            try
            {
                var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true,
                    RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
                foreach (var a in provider == "openai" ? new[] { "login", "status" } : new[] { "auth", "status" }) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                // Closing stdin gives a program that prompts for input end-of-file instead of
                // leaving it waiting.
                p.StandardInput.Close();
                // Both streams are drained before waiting, so a child that fills a pipe cannot
                // block and run into the timeout.
                var outT = p.StandardOutput.ReadToEndAsync();
                var errT = p.StandardError.ReadToEndAsync();
                // After 20 seconds the whole process tree is killed and the answer is no.
                if (!p.WaitForExit(20000)) { try { p.Kill(true); } catch { } detail = "did not answer"; }
                else if (provider == "openai")
                {
                    var text = (outT.Result + "\n" + errT.Result).Trim();
                    // Codex answers in text: any "Logged in" in either stream, in any case,
                    // counts. Only the first line is shown.
                    ok = text.Contains("Logged in", StringComparison.OrdinalIgnoreCase);
                    detail = ok ? "signed in (" + text.Split('\n')[0].Trim() + ")" : "not signed in";
                }
                else
                {
                    // Claude Code answers in JSON on stdout. Output that is not JSON lands in the
                    // catch, and a missing loggedIn counts as no.
                    var j = JsonNode.Parse(outT.Result);
                    ok = j?["loggedIn"]?.GetValue<bool>() ?? false;
                    detail = ok ? "signed in (" + (j?["subscriptionType"]?.ToString() ?? j?["authMethod"]?.ToString() ?? "account") + ")" : "not signed in";
                }
            }
            catch (Exception e) { detail = "could not be asked: " + e.Message; }
        }
        _status[provider] = (ok, detail, DateTime.UtcNow);
        return ok;
    }

    // The user may switch the programs off at any time, so the setting is looked at again
    // every few seconds, not once at startup; a setting that cannot be read counts as on.
    private static bool SwitchedOn()
    {
        // A failed read also counts as on for five seconds, so a broken store is not read on every
        // call.
        if (DateTime.UtcNow - _setting.At > TimeSpan.FromSeconds(5))
            try { _setting = (SettingsStore.Load().UseCli, DateTime.UtcNow); } catch { _setting = (true, DateTime.UtcNow); }
        return _setting.On;
    }

    // Whether the provider's program is used: only Anthropic and OpenAI have one, and it must
    // not be turned off, standing down, switched off by the user, missing or signed out.
    public static bool Enabled(string provider) =>
        provider is ("anthropic" or "openai") && !Off && BrokenFor(provider) == null && SwitchedOn() && Exe(provider) != null && SignedIn(provider, out _);

    // For the setup screen: each program's install, sign-in, stand-down reason and whether it is used.
    public static object Describe()
    {
        object One(string provider)
        {
            var exe = Exe(provider);
            var signed = false;
            var detail = "not installed";
            // Sign-in is asked even for a program not in use, through the same ten-minute cache.
            if (exe != null) signed = SignedIn(provider, out detail);
            return new { installed = exe != null, signedIn = signed, detail, broken = BrokenFor(provider), used = Enabled(provider) };
        }
        return new { claude = One("anthropic"), codex = One("openai") };
    }

    // Cleared when the user signs in: the machine's sign-in has changed, so the programs are
    // asked again rather than waiting out the pause.
    public static void Recheck()
    {
        // Clearing the cached answers makes the next call start each program again.
        _status.Clear();
        _broken.Clear();
        _last.Clear();
    }
}

// A machine program could not be used for a request; Kind says why.
public sealed class CliUnavailableException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}
