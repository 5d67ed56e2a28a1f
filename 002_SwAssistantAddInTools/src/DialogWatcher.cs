using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// CircuitWorks opens a handful of its own windows and never moves until someone clicks one.  Headless they hang the whole
    /// batch.  A watcher looks for them while ProcessECADFiles runs — matching on the visible text, not on captions — and presses
    /// the same button someone would; it changes no project data, it only answers the questions the interface asks.
    /// </summary>
    internal sealed class DialogWatcher : IDisposable
    {
        public static readonly (string Contains, string Press)[] Rules = {
            ("first time you have started CircuitWorks", "No"),
            ("Starting with SOLIDWORKS 2018", "OK"),
            ("zero height component", "Build"),
            ("list the differences", "No"),
            ("CircuitWorks Lite", "No"),
            ("already exists", "Yes"),
        };

        public readonly List<string> Seen = new List<string>();
        private readonly Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Only windows of this process are looked at, so other programs' dialogs are never
        /// pressed.
        /// </summary>
        private readonly int _pid = Process.GetCurrentProcess().Id;

        public DialogWatcher()
        {
            // It is a background thread, so a watcher that is never disposed does not keep the
            // process alive.
            _thread = new Thread(Loop) { IsBackground = true, Name = "SydaVik CircuitWorks dialogs" };
            _thread.Start();
        }

        private void Loop()
        {
            // when each window was first seen: a dialog no rule answers is only pressed after it has stood for a while
            var firstSeen = new Dictionary<IntPtr, DateTime>();
            while (!_stop)
            {
                try
                {
                    EnumWindows((h, l) =>
                    {
                        GetWindowThreadProcessId(h, out int pid);
                        if (pid != _pid || !IsWindowVisible(h)) return true;
                        string cls = Class(h);
                        // only Win32 dialogs and Windows Forms windows of this process are looked at
                        bool win32 = cls == "#32770", winForms = cls.StartsWith("WindowsForms10.Window", StringComparison.Ordinal);
                        if (!win32 && !winForms) return true;

                        var texts = new List<string>(); var buttons = new List<(IntPtr h, string t)>();
                        EnumChildWindows(h, (k, m) =>
                        {
                            string t = Text(k);
                            if (t.Length == 0 || !IsWindowVisible(k)) return true;
                            // Button labels are kept out of the matched text, so a rule's phrase
                            // is sought in the question and never in its answers.
                            if (Class(k).IndexOf("BUTTON", StringComparison.OrdinalIgnoreCase) >= 0) buttons.Add((k, t));
                            else texts.Add(t);
                            return true;
                        }, IntPtr.Zero);
                        // a Windows Forms window with many buttons is not a question box
                        if (!win32 && buttons.Count > 6) return true;

                        string all = Text(h) + ": " + string.Join(" ", texts);
                        if (!firstSeen.ContainsKey(h)) firstSeen[h] = DateTime.UtcNow;
                        // Rules are tried in order and the first phrase found wins,
                        // case-insensitively.
                        var rule = Rules.FirstOrDefault((r) => all.IndexOf(r.Contains, StringComparison.OrdinalIgnoreCase) >= 0);
                        IntPtr press = rule.Press != null
                            ? buttons.FirstOrDefault((b) => string.Equals(b.t.Replace("&", ""), rule.Press, StringComparison.OrdinalIgnoreCase)).h
                            : IntPtr.Zero;
                        // a Win32 dialog no rule answers, with a single button, is pressed once it has stood for two seconds
                        if (press == IntPtr.Zero && win32 && buttons.Count == 1 && DateTime.UtcNow - firstSeen[h] > TimeSpan.FromSeconds(2))
                            press = buttons[0].h;
                        if (press != IntPtr.Zero)
                        {
                            lock (Seen) Seen.Add(all.Replace("\r", " ").Replace("\n", " ").Trim() + " -> " + buttons.First((b) => b.h == press).t.Replace("&", ""));
                            // Posted rather than sent, so the watcher does not wait for the click
                            // to be handled. A window still visible on the next pass is pressed
                            // again.
                            PostMessage(press, 0x00F5, IntPtr.Zero, IntPtr.Zero); // BM_CLICK
                            // Forgetting the window restarts its two-second wait if it stays open.
                            firstSeen.Remove(h);
                        }
                        return true;
                    }, IntPtr.Zero);
                }
                catch { }
                // A failed pass is ignored, and the scan retries after the pause.
                Thread.Sleep(400);
            }
        }

        public void Dispose()
        {
            _stop = true;
            // The wait is at most two seconds; the loop only sees the flag after its current pass
            // and sleep.
            try { _thread.Join(2000); } catch { }
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32")] private static extern bool EnumWindows(EnumProc p, IntPtr l);
        [DllImport("user32")] private static extern bool EnumChildWindows(IntPtr h, EnumProc p, IntPtr l);
        [DllImport("user32")] private static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32")] private static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        /// <summary>
        /// Text beyond 2048 characters is cut, so a rule phrase past that point is not seen.
        /// </summary>
        private static string Text(IntPtr h) { var s = new StringBuilder(2048); GetWindowText(h, s, 2048); return s.ToString(); }
        private static string Class(IntPtr h) { var s = new StringBuilder(256); GetClassName(h, s, 256); return s.ToString(); }
    }
}
