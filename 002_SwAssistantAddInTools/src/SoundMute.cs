using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Silences SOLIDWORKS sound feedback for the duration of commands sent by the assistant,
    /// and restores it afterwards. Inside the SOLIDWORKS process the process audio session is
    /// muted as well (ProcessAudio.SetMute). The muting runs on SolidWorks' thread (directly
    /// or via onMain), the restore is posted there too.
    ///
    /// Engagement is instant, release is deferred: while a command is in flight the mute stays
    /// engaged; only when everything has been quiet for a short grace period is the sound
    /// restored. A crash with sound off leaves a marker file; on the next startup
    /// RecoverAfterCrash restores what it records ("events" / "session").
    /// </summary>
    public sealed class SoundMute
    {
        /// <summary>
        /// This is the raw preference id for the sound toggle; the same id is used for reading,
        /// muting and restoring.
        /// </summary>
        private const int Sounds = 515;
        // Process audio is muted only inside the SOLIDWORKS process.
        public static bool MuteProcessAudio { get; set; } =
            string.Equals(Process.GetCurrentProcess().ProcessName, "SLDWORKS", StringComparison.OrdinalIgnoreCase);
        // Quiet period after the last command before the sounds come back.
        private static readonly TimeSpan RestoreAfter = TimeSpan.FromSeconds(4);

        // Engagement is instant (the first Begin of a burst); restoring is deferred: the
        // timer only fires after a quiet grace period with no Begin/End pair in flight,
        // and only then, on SolidWorks' thread, does the sound come back.
        private readonly object _gate = new object();
        private readonly Timer _timer;
        private int _active;
        private bool _engaged;
        private bool _events, _session; // which mutes are engaged, decided by the thread doing the muting
        private ISldWorks _app;
        private Action<Action> _post;

        public SoundMute()
        {
            // The timer is created disarmed; only End arms it, and the restore it triggers is
            // posted to SolidWorks' thread.
            _timer = new Timer(_ => _post?.Invoke(RestoreIfIdle));
        }

        private static string Marker { get { return Path.Combine(AssistantSettings.Dir, "sounds-muted.flag"); } }

        public static void RecoverAfterCrash(ISldWorks app)
        {
            try
            {
                if (!File.Exists(Marker)) return;
                var what = File.ReadAllText(Marker);
                // A marker with neither word still turns sound events on, because in that case it
                // cannot tell which mutes were engaged.
                if (what.Contains("events") || !what.Contains("session")) app.SetUserPreferenceToggle(Sounds, true);
                if (what.Contains("session") && MuteProcessAudio) ProcessAudio.SetMute(false);
                File.Delete(Marker);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Starts (or refreshes) the grace period. The first Begin of a burst engages the
        /// mute — on the current thread if the caller is already on SolidWorks', otherwise
        /// through onMain. Later Begins only bump the active count and cancel a
        /// pending restore: the mute stays engaged throughout the burst.
        /// </summary>
        public void Begin(ISldWorks app, bool onMainThread, Func<Func<object>, object> onMain, Action<Action> post)
        {
            if (app == null) return;
            lock (_gate)
            {
                _app = app;
                _post = post;
                _active++;
                // Any pending restore is cancelled, so a command that starts inside the grace
                // period keeps the sound off.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                // _active was already bumped above, so every Begin still needs a matching End even
                // when it engages nothing.
                if (_engaged) return; // still engaged from an earlier command
                _engaged = true;
            }
            try
            {
                Func<object> mute = () =>
                {
                    // Mute only what is on now; the marker is written first, so a crash
                    // leaves a record of what to restore.
                    bool events = app.GetUserPreferenceToggle(Sounds);
                    // Only a session that is currently unmuted is recorded, so a session the user
                    // muted is never unmuted on restore.
                    bool session = MuteProcessAudio && ProcessAudio.GetMute() == false;
                    if (events | session) try
                    {
                        Directory.CreateDirectory(AssistantSettings.Dir);
                        // Example: when both are on, the marker holds "events session".
                        File.WriteAllText(Marker, (events ? "events " : "") + (session ? "session" : ""));
                    }
                    catch { /* best effort */ }
                    if (events) app.SetUserPreferenceToggle(Sounds, false);
                    if (session) ProcessAudio.SetMute(true);
                    return new[] { events, session };
                };
                // onMainThread: the caller is already on SolidWorks' thread.
                var engaged = (bool[])(onMainThread ? mute() : onMain(mute));
                // If muting throws, _engaged stays true with both flags false, so the later
                // restore changes nothing.
                lock (_gate) { _events = engaged[0]; _session = engaged[1]; } // restored on SolidWorks' thread later
            }
            catch (Exception ex) { Log.Error("muting SOLIDWORKS sounds failed", ex); }
        }

        /// <summary>
        /// Decrements the active count and, once everything is quiet again, schedules the
        /// restore after the grace period. A new Begin before the timer fires cancels it.
        /// </summary>
        public void End()
        {
            lock (_gate)
            {
                // Clamped at zero, so an extra End cannot drive the count negative and block later
                // restores.
                _active = Math.Max(0, _active - 1);
                if (_active == 0 && _engaged) _timer.Change(RestoreAfter, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Timer callback: restores on SolidWorks' thread, unless a command slipped in.</summary>
        private void RestoreIfIdle()
        {
            bool events, session;
            lock (_gate)
            {
                // The flags are taken and cleared under the lock, so a restore runs at most once
                // per engagement.
                if (_active > 0 || !_engaged) return; // a command is in flight again: stay muted
                _engaged = false;
                events = _events; session = _session;
                _events = _session = false;
            }
            Restore(_app, events, session);
        }

        public void Dispose()
        {
            // The timer is disposed first, so no restore callback can run after Dispose restores
            // the sounds directly.
            _timer.Dispose();
            bool events, session;
            lock (_gate)
            {
                events = _events; session = _session;
                _engaged = _events = _session = false;
            }
            Restore(_app, events, session);
        }

        private static void Restore(ISldWorks app, bool events, bool session)
        {
            try
            {
                if (events && app != null) app.SetUserPreferenceToggle(Sounds, true);
                if (session) ProcessAudio.SetMute(false);
                if (File.Exists(Marker)) File.Delete(Marker);
            }
            catch (Exception ex) { Log.Error("restoring SOLIDWORKS sounds failed", ex); }
        }
    }
}
