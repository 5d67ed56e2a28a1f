using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Enumerates visible controls of a window (dialog/property manager): buttons, checkboxes, combos, links.
    /// Two passes, on purpose: a Win32 child-window enumeration first, then the UIA tree (names/boxes/state) under a
    /// time budget, which catches controls the Win32 pass doesn't see. Never throws — enumeration errors must not block
    /// the dialog tools.</summary>
    public static class UiControls
    {
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hwnd, int index);
        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        static readonly Dictionary<ControlType, string> Kinds = new Dictionary<ControlType, string> {
            { ControlType.Button, "button" }, { ControlType.CheckBox, "checkbox" }, { ControlType.RadioButton, "option" },
            { ControlType.Edit, "field" }, { ControlType.ComboBox, "combo" }, { ControlType.TabItem, "tab" },
            { ControlType.ListItem, "list item" }, { ControlType.MenuItem, "menu" }, { ControlType.Hyperlink, "link" },
            { ControlType.Spinner, "spinner" }, { ControlType.Slider, "slider" }, { ControlType.SplitButton, "button" },
            { ControlType.TreeItem, "tree item" }
        };

        /// <summary>
        /// Id is filled in only when the final list is built; Center is the point to click in
        /// screen coordinates.
        /// </summary>
        public sealed class Control { public string Id, Name, Type; public Rectangle Bounds; public Point Center { get { return new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2); } } }

        /// <summary>Visible controls of a window (dialog/property manager) with screen-coordinate boxes.
        /// Two sources: Win32 controls (buttons, checkboxes, options, combos, links) and the UIA tree (names/boxes/state).
        /// Bounded by a time budget. Never throws.</summary>
        public static List<Control> List(IntPtr hwnd, int limit = 140, int budgetMs = 1500)
        {
            var found = new List<Control>(); var seen = new HashSet<string>();
            void Add(string name, string type, Rectangle r)
            {
                name = (name ?? "").Replace("&", "").Trim();
                // Unlabelled, overlong or smaller than 4 px controls are dropped.
                if (name.Length == 0 || name.Length > 80 || r.Width < 4 || r.Height < 4) return;
                // Locked because the UIA thread adds concurrently. The duplicate key rounds
                // position to a 4 px grid, so the same control found by both passes a pixel or two
                // apart is kept once.
                lock (found) { if (found.Count >= limit || !seen.Add(type + "|" + name + "|" + r.X / 4 + "," + r.Y / 4)) return; found.Add(new Control { Name = name, Type = type, Bounds = r }); }
            }
            // The Win32 pass runs first (radio buttons are plain BUTTON controls); the UIA tree runs under its budget
            // afterwards, since UIA can hang for seconds in a live dialog.
            bool EnumChild(IntPtr child, IntPtr lParam)
            {
                if (!IsWindowVisible(child) || !IsWindowEnabled(child)) return true;
                var cls = new StringBuilder(64); GetClassName(child, cls, cls.Capacity);
                var txt = new StringBuilder(160); GetWindowText(child, txt, txt.Capacity);
                if (!GetWindowRect(child, out RECT r)) return true;
                var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                string c = cls.ToString();
                if (c.Equals("Button", StringComparison.OrdinalIgnoreCase))
                {
                    // GWL_STYLE; the low four bits are the button style, which tells checkboxes,
                    // radio buttons and group boxes apart from push buttons.
                    int bs = GetWindowLong(child, -16) & 0xF;
                    string type = (bs == 2 || bs == 3 || bs == 5 || bs == 6) ? "checkbox" : (bs == 4 || bs == 9) ? "option" : bs == 7 ? "group" : "button";
                    Add(txt.ToString(), type, rect);
                }
                else if (c.StartsWith("ComboBox", StringComparison.OrdinalIgnoreCase)) Add(txt.ToString(), "combo", rect);
                else if (c.Equals("SysLink", StringComparison.OrdinalIgnoreCase)) Add(txt.ToString(), "link", rect);
                return true;
            }
            // Group boxes are only used to tell styles apart and are removed so they are never
            // offered as clickable.
            try { EnumChildWindows(hwnd, EnumChild, IntPtr.Zero); lock (found) found.RemoveAll(c => c.Type == "group"); }
            catch (Exception e) { Log.Error("control enumeration", e); }
            var deadline = DateTime.UtcNow.AddMilliseconds(budgetMs);
            ManualResetEventSlim done = new ManualResetEventSlim(); // per list
            // UIA runs on its own MTA background thread so a hang can be abandoned after the wait
            // below; the budget is checked both per parent and per sibling.
            var thread = new Thread(() =>
            {
                try
                {
                    var props = new CacheRequest();
                    props.Add(AutomationElement.NameProperty); props.Add(AutomationElement.ControlTypeProperty);
                    props.Add(AutomationElement.BoundingRectangleProperty); props.Add(AutomationElement.IsEnabledProperty);
                    props.Add(AutomationElement.IsOffscreenProperty);
                    var walker = TreeWalker.ControlViewWalker;
                    var queue = new Queue<AutomationElement>(); queue.Enqueue(AutomationElement.FromHandle(hwnd));
                    while (queue.Count > 0 && DateTime.UtcNow < deadline)
                    {
                        var parent = queue.Dequeue();
                        var child = walker.GetFirstChild(parent, props);
                        while (child != null && DateTime.UtcNow < deadline)
                        {
                            if (child.Cached.IsOffscreen) { child = walker.GetNextSibling(child, props); continue; }
                            var b = child.Cached.BoundingRectangle;
                            if (child.Cached.IsEnabled && !b.IsEmpty && Kinds.TryGetValue(child.Cached.ControlType, out string k))
                                Add(child.Cached.Name, k, new Rectangle((int)b.X, (int)b.Y, (int)b.Width, (int)b.Height));
                            // Children are queued even when their parent is not listed, so
                            // controls inside panes and groups are reached breadth-first.
                            queue.Enqueue(child);
                            lock (found) { if (found.Count >= limit) return; }
                            child = walker.GetNextSibling(child, props);
                        }
                    }
                }
                catch (Exception e) { Log.Error("UI Automation", e); }
                finally { done.Set(); }
            }) { IsBackground = true, Name = "SydaVik UI Automation" };
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
            // Waits at most budget plus 300 ms; an overrunning thread keeps running in the
            // background and may still add items, which is why the snapshot is taken under the
            // lock.
            done.Wait(budgetMs + 300);
            // Ids are c1, c2, … in discovery order: Win32 controls first, then UIA.
            lock (found) { var list = found.ToList(); for (int i = 0; i < list.Count; i++) list[i].Id = "c" + (i + 1); return list; }
        }
    }

#if LEFT_OUT_OF_BUILD // another version of RevScheme; the built one is RevScheme.cs
    /// <summary>Realizes the firm's revision convention on the open document.</summary>
    public static class RevScheme
    {
        public static bool IsRevisionName(string name)
        {
            // Accepts "rev", "rev.", "revision" or "revision." in any case, ignoring surrounding
            // spaces.
            return System.Text.RegularExpressions.Regex.IsMatch((name ?? "").Trim(), @"^rev(ision)?\.?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>Excel-style increment preserving case and zero padding ("Z"→"AA", "az"→"ba"). When the current value
        /// is all dashes (nothing written yet) the result is the first letter 'A'. skipLetters excludes look-alike
        /// letters (e.g. I and O). Null when there is no scheme.</summary>
        public static string Next(string current, string skipLetters = "")
        {
            string v = (current ?? "").Trim();
            if (v.Length == 0) return null;
            if (v.All(c => c == '-')) return "A";  // nothing written yet: the first letter
            // Trailing digits take precedence: "A09" becomes "A10" and "007" becomes "008",
            // keeping the original width; "99" becomes "100".
            int i = v.Length; while (i > 0 && v[i - 1] >= '0' && v[i - 1] <= '9') i--;
            // A run too long for a long cannot be parsed and gives null.
            if (i < v.Length) { string digits = v.Substring(i); long n; if (!long.TryParse(digits, out n)) return null; return v.Substring(0, i) + (n + 1).ToString().PadLeft(digits.Length, '0'); }
            while (i > 0 && ((v[i - 1] >= 'A' && v[i - 1] <= 'Z') || (v[i - 1] >= 'a' && v[i - 1] <= 'z'))) i--;
            // A value that ends neither in digits nor letters (e.g. "A-") has no scheme and gives
            // null.
            if (i == v.Length) return null;
            // Case follows the last letter only; the whole letter run is emitted in that case.
            bool lower = char.IsLower(v[v.Length - 1]);
            var letters = v.Substring(i).ToUpperInvariant().ToCharArray().ToList();
            string skip = (skipLetters ?? "").ToUpperInvariant();
            // Each pass is one increment; letters in the skip list force another pass, e.g. with
            // skip "IO" "H" becomes "J". The guard caps this at 100 increments.
            for (int guard = 0; guard < 100; guard++)
            {
                int k = letters.Count - 1;
                while (k >= 0 && letters[k] == 'Z') letters[k--] = 'A';
                // Carry past the front adds a letter: "ZZ" becomes "AAA".
                if (k < 0) letters.Insert(0, 'A'); else letters[k]++;
                if (!letters.Any(x => skip.IndexOf(x) >= 0)) break;
            }
            string next = new string(letters.ToArray());
            return v.Substring(0, i) + (lower ? next.ToLowerInvariant() : next);
        }
    }
#endif
}
