/*
 * Drives SOLIDWORKS through screenshots and synthetic mouse and keyboard input, refusing each
 * action with a ToolException when a check fails. Begin stores the frame handle and its process
 * id, which every later check uses. Shot captures the frame plus any SOLIDWORKS popup in front,
 * shrinks the image, and stores the image-to-screen mapping and the found controls under Gate.
 * ToScreen (image pixels) and ControlPoint (control id or name) turn those back into screen
 * points, and both refuse a capture older than three minutes or a frame that has moved since.
 * UiScreenshotTool exposes the capture as the ui_screenshot tool, calling Begin before Shot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // Fallback only: screenshot the screen and drive the real mouse and keyboard. The API tools
    // should be used whenever they can do the step. Enabled only by an engineer setting
    // (Settings.AllowUiControl). Hard limits: acts only while SOLIDWORKS is the active window,
    // a step budget per time window, and no Windows-key, Alt+F4, Ctrl+Alt+Delete, or clicks
    // on the window frame. The screenshot also lists the on-screen controls it finds as click
    // targets, so ui_action clicks can be id- or name-based. Coordinates are pixels of the last
    // screenshot image, origin at its top-left.
    internal static class ScreenControl
    {
        /// <summary>
        /// Actions allowed per BudgetWindow. TakeStep counts them and StepsLeft reports what
        /// remains.
        /// </summary>
        public const int StepBudget = 120;
        /// <summary>
        /// The window is fixed, not rolling: it starts at the first TakeStep after the previous
        /// window has run out.
        /// </summary>
        static readonly TimeSpan BudgetWindow = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Guards the capture mapping, the step counter and _controls, since ui_screenshot runs off
        /// the main thread.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// _shotRect is the captured screen area (frame joined with a popup, clipped to the
        /// screen). _shotMainRect is the frame alone at capture time, compared later to detect a
        /// move or resize.
        /// </summary>
        static Rectangle _shotRect, _shotMainRect;
        /// <summary>
        /// Image pixels per screen pixel, at most 1, so dividing an image coordinate by it gives
        /// screen pixels.
        /// </summary>
        static double _shotScale = 1;
        static int _shotW, _shotH;
        /// <summary>
        /// MinValue makes every freshness check fail until the first Shot.
        /// </summary>
        static DateTime _shotAt = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the first TakeStep open a new budget window.
        /// </summary>
        static DateTime _budgetStart = DateTime.MinValue;
        /// <summary>
        /// Last-input tick recorded just after our own input, so WaitForEngineerIdle does not
        /// mistake that input for the engineer's.
        /// </summary>
        static uint _ourInputTick;
        static int _steps;
        static IntPtr _main;   // SolidWorks frame (PropManagers and popups are separate top-level windows)
        /// <summary>
        /// Process of the frame; OwnWindow counts every window of this process, including separate
        /// top-level dialogs, as SOLIDWORKS.
        /// </summary>
        static uint _swPid;

        // controls from the last capture, ids c1..cN (read and replaced under Gate)
        static List<UiControls.Control> _controls = new List<UiControls.Control>();

        /// <summary>
        /// Matches an exact id first, then an exact name, then a name containing the key, which
        /// must be unique. Only the list reference is taken under the lock; Shot swaps in a new
        /// list rather than editing this one.
        /// </summary>
        public static Point ControlPoint(string idOrName, out string resolved)
        {
            List<UiControls.Control> controls;
            lock (Gate)
            {
                if (DateTime.UtcNow - _shotAt > TimeSpan.FromMinutes(3))
                    throw new ToolException("Take a ui_screenshot first (controls refer to the latest one, at most 3 minutes old).");
                if (RectOf(MainWindow()) != _shotMainRect)
                    throw new ToolException("The SOLIDWORKS window moved or resized since the screenshot - take a new ui_screenshot.");
                controls = _controls;
            }
            // A null key becomes empty, and an empty key is contained in every name, so it
            // resolves only when exactly one control was listed.
            var key = (idOrName ?? "").Trim();
            var c = controls.FirstOrDefault(x => x.Id.Equals(key, StringComparison.OrdinalIgnoreCase))
                 ?? controls.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (c == null)
            {
                var multi = controls.Where(x => x.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (multi.Count == 1) c = multi[0];
                else throw new ToolException(multi.Count > 1
                    ? $"'{key}' matches {multi.Count} controls: {string.Join(", ", multi.Take(8).Select(x => x.Id + " " + x.Name + " (" + x.Type + ")"))}. Use the id."
                    : $"No control '{key}' in the last screenshot. Its controls are listed under 'controls' (take a new ui_screenshot if the window changed).");
            }
            resolved = c.Name + " (" + c.Type + ")";
            // Center is already in screen pixels, so no ToScreen step is needed.
            return c.Center;
        }

        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// Returns screen coordinates, not screenshot pixels.
        /// </summary>
        public static Point Pointer() { POINT p; GetCursorPos(out p); return new Point(p.X, p.Y); }

        /// <summary>
        /// Runs on every ui_screenshot, so the setting is checked and the handle refreshed each
        /// time. The frame handle is read through ctx.OnMain because it comes from a SOLIDWORKS API
        /// call.
        /// </summary>
        public static void Begin(ToolContext ctx)
        {
            if (!ctx.Settings.AllowUiControl)
                throw new ToolException("Cursor control is off. The engineer can enable it in Settings > 'Let SydaVik use the mouse and keyboard in SOLIDWORKS'. Use the API tools instead.");
            long h = (long)ctx.OnMain(() => ((Frame)ctx.App.Frame()).GetHWndx64());
            if (h == 0) throw new ToolException("The SOLIDWORKS window was not found.");
            _main = new IntPtr(h);
            GetWindowThreadProcessId(_main, out _swPid);
        }

        static IntPtr MainWindow() { return _main; }

        static bool OwnWindow(IntPtr hwnd)
        {
            // A zero handle (no foreground window) never counts as SOLIDWORKS.
            if (hwnd == IntPtr.Zero) return false;
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            return pid == _swPid;
        }

        /// <summary>Brings SOLIDWORKS forward when one of the add-in's own windows is in front and,
        /// while SOLIDWORKS is in the foreground, returns the foreground window. Throws while the
        /// engineer is in any other window - cursor control acts only while SOLIDWORKS is in front.</summary>
        public static IntPtr RequireSwInFront()
        {
            IntPtr fg = GetForegroundWindow();
            // Only when the add-in's own window is in front is SOLIDWORKS activated here; any
            // other program leads to the refusal below.
            if (!OwnWindow(fg) && SydaVikWindow(fg))
                fg = BringForward();  // the add-in is driving: bring SOLIDWORKS to the front
            if (!OwnWindow(fg))
                throw new ToolException("SOLIDWORKS is not the active window - '" + Title(fg) + "' is in front, so the engineer is working in another program. Cursor control acts only while SOLIDWORKS is in front; ask the engineer to bring it forward.");
            // Checked on the frame even when a popup is in front, since popups can stay foreground
            // while the frame is minimized.
            if (IsIconic(MainWindow())) throw new ToolException("SOLIDWORKS is minimized.");
            return fg;
        }

        /// <summary>RequireSwInFront, giving SOLIDWORKS up to <paramref name="wait"/> to come to the front
        /// before the refusal stands.</summary>
        public static IntPtr RequireSwInFront(TimeSpan wait)
        {
            // Retries every 250 ms. Once the deadline passes the filter is false and the last
            // ToolException escapes; a 1 s wait gives about four or five attempts.
            var until = DateTime.UtcNow + wait;
            while (true)
                try { return RequireSwInFront(); }
                catch (ToolException) when (DateTime.UtcNow < until) { Thread.Sleep(250); }
        }

        /// <summary>True for the add-in's own windows (this process or its helper processes):
        /// anything else in front means the engineer is elsewhere.</summary>
        internal static bool SydaVikWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            // The SOLIDWORKS process and pid 0 are never the add-in, even though the current
            // process check below could match.
            if (pid == 0 || pid == _swPid) return false;
            try
            {
                using (var me = Process.GetCurrentProcess())
                    if ((int)pid == me.Id) return true;
                // A process that has exited or cannot be opened throws here and counts as not the
                // add-in.
                using (var p = Process.GetProcessById((int)pid))
                    return IsSydaVikProcess(p.ProcessName);
            }
            catch { return false; }
        }

        internal static bool IsSydaVikProcess(string name)
        {
            // Case-insensitive prefix match on the process name; null is false.
            return name != null
                && (name.StartsWith("SydaVik", StringComparison.OrdinalIgnoreCase)
                 || name.StartsWith("SwAssistant", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Restores a minimized frame and activates its last active popup, then polls up to 20
        /// times at 100 ms (about 2 s). Once a SOLIDWORKS window is foreground it waits 300 ms
        /// more. It returns whatever is then in front, and RequireSwInFront checks that again.
        /// </summary>
        static IntPtr BringForward()
        {
            IntPtr h = MainWindow();
            if (IsIconic(h)) ShowWindow(h, 9);
            IntPtr p = GetLastActivePopup(h);      // SetForegroundWindow is refused for a
            SetForegroundWindow(p == IntPtr.Zero ? h : p);  // hidden top-level owner
            for (int i = 0; i < 20; i++)
            {
                if (OwnWindow(GetForegroundWindow())) { Thread.Sleep(300); break; }
                Thread.Sleep(100);
            }
            return GetForegroundWindow();
        }

        static Rectangle RectOf(IntPtr hwnd)
        {
            RECT r;
            // A failed lookup yields Rectangle.Empty.
            return GetWindowRect(hwnd, out r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;
        }

        public static string Title(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            // Titles longer than 255 characters are cut off.
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>Screenshot of the union of SOLIDWORKS' windows (frame + open dialogs/PropertyManager,
        /// which are separate top-level windows). Stores the mapping used by ToScreen.</summary>
        public static ToolResult Shot(int maxSide, Dictionary<string, object> info)
        {
            IntPtr fg = RequireSwInFront();
            IntPtr main = MainWindow();
            Rectangle mr = RectOf(main);
            Rectangle r = mr;
            // The union is a bounding box, so a popup away from the frame pulls the desktop
            // between them into the image.
            if (fg != main) r = Rectangle.Union(r, RectOf(fg));  // popups (dialog, PropertyManager)
            // Clipping to the virtual screen keeps CopyFromScreen on real pixels; less than 50 px
            // on either side is refused.
            r.Intersect(SystemInformation.VirtualScreen);
            if (r.Width < 50 || r.Height < 50) throw new ToolException("The SOLIDWORKS window is off screen.");

            int min = 400, max = 1920;
            // maxSide is clamped to 400..1920, divided by the longest side and capped at 1, so
            // images are never enlarged. Example: a 2560x1440 area with maxSide 1400 gives scale
            // 0.547 and a 1400x788 image; a 1200x800 area stays at scale 1.
            double scale = Math.Min(1.0, Math.Max(min, Math.Min(maxSide, max)) / (double)Math.Max(r.Width, r.Height));
            int w = (int)Math.Round(r.Width * scale), h = (int)Math.Round(r.Height * scale);
            byte[] png;
            using (var full = new Bitmap(r.Width, r.Height))
            {
                // Captured at full size first, then redrawn smaller with bicubic filtering.
                using (Graphics g = Graphics.FromImage(full)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                using (var small = new Bitmap(w, h))
                using (var ms = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(full, 0, 0, w, h);
                    }
                    small.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
            }

            lock (Gate)
            {
                _shotRect = r; _shotMainRect = mr; _shotScale = scale; _shotW = w; _shotH = h; _shotAt = DateTime.UtcNow;
            }
            info["screenshot"] = new Dictionary<string, object> { { "width", w }, { "height", h }, { "coordinates", "pixels of this image, origin top-left" } };

            // Keeps only controls whose centre lies in the captured area, and drops the caption
            // buttons by name so they cannot be targeted.
            var controls = UiControls.List(fg, 140, 1500).Where(c => r.Contains(c.Center)
                && !(c.Type == "button" && (c.Name == "Minimize" || c.Name == "Maximize" || c.Name == "Restore" || c.Name == "Close"))).ToList();
            // Ids are reassigned on every capture in list order, so an id from an older screenshot
            // can name a different control.
            for (int i = 0; i < controls.Count; i++) controls[i].Id = "c" + (i + 1);
            lock (Gate) _controls = controls;
            if (controls.Count > 0)
                info["controls"] = controls.Select(c => (object)new Dictionary<string, object>
                {
                    { "id", c.Id }, { "type", c.Type }, { "name", c.Name },
                    { "at", new[] { (int)Math.Round((c.Center.X - r.X) * scale), (int)Math.Round((c.Center.Y - r.Y) * scale) } }
                }).ToList();
            info["active_window"] = Title(fg);
            // Taking a screenshot does not call TakeStep, so it uses no budget.
            info["actions_left"] = StepsLeft();

            return ToolResult.Data(info).AddPng(png);
        }

        public static int StepsLeft()
        {
            lock (Gate)
            {
                // An expired window reports the full budget without resetting it; only TakeStep
                // resets.
                return DateTime.UtcNow - _budgetStart > BudgetWindow ? StepBudget : Math.Max(0, StepBudget - _steps);
            }
        }

        public static void TakeStep()
        {
            lock (Gate)
            {
                // Starts a new window at this step once the old one is more than BudgetWindow old.
                if (DateTime.UtcNow - _budgetStart > BudgetWindow) { _budgetStart = DateTime.UtcNow; _steps = 0; }
                if (_steps >= StepBudget)
                    throw new ToolException($"Cursor-control budget used ({StepBudget} actions in {BudgetWindow.TotalMinutes:0} minutes). Stop and tell the engineer what is left to do by hand, or use the API tools.");
                _steps++;
            }
        }

        /// <summary>
        /// Inverts the scaling of Shot. Example: area at (100, 50), scale 0.5, xy [300, 200] gives
        /// screen (700, 450). The bounds check uses image pixels, before conversion.
        /// </summary>
        public static Point ToScreen(double[] xy, string arg)
        {
            if (xy == null || xy.Length != 2) throw new ToolException("'" + arg + "' must be [x, y] in pixels of the last ui_screenshot.");
            lock (Gate)
            {
                if (DateTime.UtcNow - _shotAt > TimeSpan.FromMinutes(3))
                    throw new ToolException("Take a ui_screenshot first (coordinates refer to the latest one, at most 3 minutes old).");
                if (xy[0] < 0 || xy[1] < 0 || xy[0] >= _shotW || xy[1] >= _shotH)
                    throw new ToolException($"'{arg}' [{xy[0]}, {xy[1]}] is outside the screenshot ({_shotW} x {_shotH}).");
                if (RectOf(MainWindow()) != _shotMainRect)
                    throw new ToolException("The SOLIDWORKS window moved or resized since the screenshot - take a new ui_screenshot.");
                return new Point(_shotRect.X + (int)Math.Round(xy[0] / _shotScale), _shotRect.Y + (int)Math.Round(xy[1] / _shotScale));
            }
        }

        /// <summary>Fails unless the point is on SOLIDWORKS itself (never the operating-system frame:
        /// close/minimize/maximize buttons, title bar with its system menu, or the resize border).</summary>
        public static void RequireSwAt(Point p, string arg)
        {
            // Three layers: the window under the point must belong to SOLIDWORKS, the point must
            // avoid the frame's top corners, and the root window's own hit test must not report a
            // frame part.
            IntPtr w = WindowFromPoint(new POINT { X = p.X, Y = p.Y });
            if (!OwnWindow(w))
                throw new ToolException("'" + arg + "' is not on a SOLIDWORKS window (another program or SydaVik's own chat pane is there). Cursor control only clicks inside SOLIDWORKS.");
            Rectangle main = RectOf(MainWindow());
            // Corner zones scale with the frame. Example: a 1920x1080 frame at (0, 0) has a top
            // band 64.8 px high, a left zone up to x 230.4 and a right zone from x 1728, so (1800,
            // 30) is refused.
            if (main.Contains(p) && p.Y < main.Top + Math.Max(40, main.Height * 0.06)
                && (p.X < main.Left + Math.Max(120, main.Width * 0.12) || p.X > main.Right - Math.Max(160, main.Width * 0.10)))
                throw new ToolException("'" + arg + "' is on the SOLIDWORKS title bar corner (system menu / minimize / maximize / close). Not allowed - use ui_action command, the menus by keyboard, or escape.");
            IntPtr root = GetAncestor(w, 2 /*GA_ROOT*/);
            // Packs screen Y into the high 16 bits and X into the low 16 bits of lParam.
            IntPtr lp = new IntPtr((p.Y << 16) | (p.X & 0xFFFF));
            IntPtr hit;
            // If the message fails or takes more than 500 ms, the hit test is skipped and only the
            // checks above apply.
            if (SendMessageTimeout(root, 0x0084 /*WM_NCHITTEST*/, IntPtr.Zero, lp, 2 /*ABORTIFHUNG*/, 500, out hit) != IntPtr.Zero)
            {
                long h = hit.ToInt64();
                // Refuses the hit-test ranges the message below names as frame parts; any other
                // result passes.
                if ((h >= 2 && h <= 3) || (h >= 8 && h <= 9) || (h >= 20 && h <= 21))
                    throw new ToolException("'" + arg + "' is on the window frame (title bar / system menu / minimize / maximize / close). Not allowed - use escape or the dialog's own Cancel/OK buttons.");
            }
        }

        /// <summary>
        /// Returns once there has been no input for 800 ms, or when the latest input is the one
        /// MarkOurInput recorded. It polls every 150 ms for up to 8 s, then refuses.
        /// </summary>
        public static void WaitForEngineerIdle()
        {
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (true)
            {
                var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                GetLastInputInfo(ref li);
                // Unsigned subtraction of the two tick counts gives milliseconds since the last
                // input.
                uint idle = (uint)(Environment.TickCount - (int)li.dwTime);
                if (idle >= 800 || li.dwTime == _ourInputTick) return;
                if (DateTime.UtcNow > deadline) throw new ToolException("Paused: the engineer is using the mouse or keyboard. Try again in a moment, or ask the engineer.");
                Thread.Sleep(150);
            }
        }

        public static void MarkOurInput()
        {
            // The short pause lets the input just sent update the last-input time before it is
            // recorded.
            Thread.Sleep(20);
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            GetLastInputInfo(ref li);
            _ourInputTick = li.dwTime;
        }

        /// <summary>
        /// Takes screen coordinates as given; callers convert with ToScreen or ControlPoint first.
        /// </summary>
        public static void MoveTo(Point p) { SetCursorPos(p.X, p.Y); }

        public static void Button(string button, bool down)
        {
            // Any button name other than "right" or "middle" is treated as the left button.
            uint flag = button == "right" ? (down ? 8u : 16u) : button == "middle" ? (down ? 32u : 64u) : (down ? 2u : 4u);
            Send(new INPUT { type = 0, U = new InputUnion { mi = new MOUSEINPUT { dwFlags = flag } } });
        }

        public static void Wheel(int notches)
        {
            // Each notch is multiplied by 120; a negative count keeps its bits through the uint
            // cast and scrolls the other way.
            Send(new INPUT { type = 0, U = new InputUnion { mi = new MOUSEINPUT { dwFlags = 0x0800, mouseData = (uint)(notches * 120) } } });
        }

        public static void TypeText(string text)
        {
            // Each character is sent as a Unicode key-down/up pair with a 5 ms pause; '\n' becomes
            // Enter, and other characters, '\r' included, go through as Unicode.
            foreach (char c in text)
            {
                if (c == '\n') { Key(0x0D, true); Key(0x0D, false); continue; }
                Send(
                    new INPUT { type = 1, U = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE } } },
                    new INPUT { type = 1, U = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP } } });
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Case-insensitive short names; any other name falls through to parsing the Keys enum.
        /// </summary>
        static readonly Dictionary<string, Keys> Aliases = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            { "ctrl", Keys.ControlKey }, { "control", Keys.ControlKey }, { "shift", Keys.ShiftKey }, { "alt", Keys.Menu },
            { "esc", Keys.Escape }, { "del", Keys.Delete }, { "backspace", Keys.Back }, { "return", Keys.Return },
            { "space", Keys.Space }, { "pgup", Keys.Prior }, { "pgdn", Keys.Next }, { "pagedown", Keys.Next }, { "ins", Keys.Insert },
        };

        public static List<Keys> ParseCombo(string combo)
        {
            var keys = new List<Keys>();
            // Splits on '+', trims and drops empty parts. Example: "ctrl+shift+s" gives
            // ControlKey, ShiftKey, S, and "f5" gives F5 through Enum.TryParse.
            foreach (var part in combo.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (part.Equals("win", StringComparison.OrdinalIgnoreCase) || part.StartsWith("windows", StringComparison.OrdinalIgnoreCase))
                    throw new ToolException("Windows-key combinations are not allowed (they act outside SOLIDWORKS).");
                // A single letter or digit maps to its uppercase character code, which is also its
                // Keys value.
                if (part.Length == 1 && char.IsLetterOrDigit(part[0])) { keys.Add((Keys)char.ToUpperInvariant(part[0])); continue; }
                Keys k;
                // All-digit parts skip Enum.TryParse, because a number string would parse as
                // whatever enum value it equals.
                if (Aliases.TryGetValue(part, out k) || (!part.All(char.IsDigit) && Enum.TryParse(part, true, out k))) keys.Add(k);
                else throw new ToolException("Unknown key '" + part + "'. Use names like enter, escape, tab, delete, f5, up, ctrl+z, shift+tab.");
            }
            if (keys.Count == 0) throw new ToolException("No key given.");
            // Checked again after parsing because enum names such as "lwin" bypass the word check
            // above.
            if (keys.Contains(Keys.LWin) || keys.Contains(Keys.RWin)) throw new ToolException("Windows-key combinations are not allowed (they act outside SOLIDWORKS).");
            if ((keys.Contains(Keys.Menu) || keys.Contains(Keys.LMenu) || keys.Contains(Keys.RMenu)) && keys.Contains(Keys.F4)) throw new ToolException("Alt+F4 is not allowed (it closes SOLIDWORKS or a dialog without saving choices).");
            if (keys.Contains(Keys.ControlKey) && keys.Contains(Keys.Menu) && keys.Contains(Keys.Delete)) throw new ToolException("Ctrl+Alt+Delete is not allowed.");
            return keys;
        }

        /// <summary>
        /// Presses in order and releases in reverse, so modifiers stay held around the final key.
        /// </summary>
        public static void PressCombo(List<Keys> keys)
        {
            foreach (var k in keys) Key((ushort)k, true);
            foreach (var k in keys.AsEnumerable().Reverse()) Key((ushort)k, false);
        }

        /// <summary>
        /// Keys sent with the extended-key flag.
        /// </summary>
        static readonly Keys[] Extended = { Keys.Delete, Keys.Insert, Keys.Home, Keys.End, Keys.Prior, Keys.Next, Keys.Up, Keys.Down, Keys.Left, Keys.Right };

        static void Key(ushort vk, bool down)
        {
            Send(new INPUT { type = 1, U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = (uint)((down ? 0 : KEYEVENTF_KEYUP) | (Extended.Contains((Keys)vk) ? KEYEVENTF_EXTENDEDKEY : 0)) } } });
        }

        static void Send(params INPUT[] inputs)
        {
            // Any count short of the number of events given is a failure. Marshal.SizeOf(INPUT)
            // must match the native structure size for SendInput to accept the array.
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))) != inputs.Length)
                throw new ToolException("Windows blocked the input (a higher-privilege window, e.g. an administrator prompt, is in front).");
        }

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr hWnd);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;

        struct POINT { public int X, Y; }
        struct RECT { public int Left, Top, Right, Bottom; }
        struct LASTINPUTINFO { public uint cbSize, dwTime; }
        [StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public InputUnion U; }
        /// <summary>
        /// Mouse and keyboard data overlay at offset 0, so INPUT has one size whichever member is
        /// filled.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    }

    /// <summary>
    /// Runs off the main thread with Read risk. Each call re-runs Begin, so the setting and frame
    /// handle are checked fresh, and max_side defaults to 1400.
    /// </summary>
    internal sealed class UiScreenshotTool : SwTool
    {
        public override string Name { get { return "ui_screenshot"; } }
        public override string Description { get { return "CURSOR CONTROL (fallback only). Screenshot of the SOLIDWORKS window as the engineer sees it (including an open dialog or PropertyManager). Its pixel coordinates are what ui_action uses. Use only when the API tools cannot do the step; prefer capture_views to check geometry."; } }
        public override ToolRisk Risk { get { return ToolRisk.Read; } }
        public override bool OffMainThread { get { return true; } }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, ("max_side", (object)S.Int("Longest image side in pixels (default 1400; larger = sharper, more tokens)."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ScreenControl.Begin(ctx);
            return ScreenControl.Shot(a.Int("max_side", 1400), new Dictionary<string, object>());
        }
    }
}
