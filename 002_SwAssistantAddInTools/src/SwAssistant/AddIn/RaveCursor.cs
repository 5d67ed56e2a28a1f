/*
 * Draws a ring with a short label on a borderless, topmost, click-through window and moves it
 * across the screen in straight-line steps. The window is created lazily by Ring, under a lock, on
 * its own background STA thread with its own message loop. GlideTo and Hide reach it only through
 * Invoke, so they can be called from any thread. Glide failures are logged, and hide failures are
 * dropped.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// The assistant's own cursor: a ring with what it is doing, gliding over the screen to where it is
    /// about to act, so the engineer sees it coming. It never takes a click (the real pointer does the work).
    /// </summary>
    internal static class RaveCursor
    {
        static readonly object Gate = new object();
        static RingForm _ring;

        /// <summary>Glides the ring to the screen point in about <paramref name="ms"/> milliseconds.</summary>
        public static void GlideTo(Point at, string purpose, int ms)
        {
            try
            {
                var f = Ring();
                // Location is the form's top-left corner and the ring fills its left 2R square, so
                // subtracting R centres the ring on the target point.
                var to = new Point(at.X - RingForm.R, at.Y - RingForm.R);
                var from = (Point)f.Invoke(new Func<Point>(() =>
                {
                    f.Text = purpose ?? "";
                    // On first use the form appears right at the target, so the glide that follows
                    // covers no distance.
                    if (!f.Visible) { f.Location = to; f.Show(); }
                    return f.Location;
                }));
                // About one step per 15 ms. For example, ms = 300 gives 20 steps of 15 ms, and ms
                // = 50 gives 3 steps of 16 ms (48 ms in all). Any ms below 15 still gives one
                // step.
                int steps = Math.Max(1, ms / 15);
                for (int i = 1; i <= steps; i++)
                {
                    // Integer interpolation from the start point; at i = steps it lands exactly on
                    // the target.
                    var p = new Point(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps);
                    f.Invoke(new Action(() => f.Location = p));
                    Thread.Sleep(ms / steps);
                }
            }
            catch (Exception ex) { Log.Error("cursor glide failed", ex); }
        }

        public static void Hide()
        {
            // Before the first GlideTo there is no window, so this does nothing.
            try { var f = _ring; if (f != null) f.Invoke(new Action(f.Hide)); } catch { }
        }

        static RingForm Ring()
        {
            lock (Gate)
            {
                if (_ring != null) return _ring;
                var ready = new ManualResetEventSlim();
                // Reading Handle creates the window on this thread, which then owns it and pumps
                // its messages. The caller waits on ready so _ring is set before Ring returns.
                // IsBackground lets the process exit without this loop ending.
                var t = new Thread(() => { var f = new RingForm(); var h = f.Handle; _ring = f; ready.Set(); Application.Run(); })
                { IsBackground = true, Name = "MightyCad cursor" };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.Wait();
                return _ring;
            }
        }

        sealed class RingForm : Form
        {
            public const int R = 18;
            public RingForm()
            {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
                StartPosition = FormStartPosition.Manual; Size = new Size(320, 2 * R + 2);
                // The background colour is also the transparency key, so only the ring and the
                // text are drawn visibly.
                BackColor = TransparencyKey = Color.FromArgb(1, 2, 3);
            }
            /// <summary>
            /// Showing the form does not take focus from the window the engineer is using.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                // Click-through tool window: WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW.
                get { var cp = base.CreateParams; cp.ExStyle |= 0x20 | 0x80; return cp; }
            }
            /// <summary>
            /// GlideTo changes Text on each call, so the label is repainted.
            /// </summary>
            protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(11, 111, 214), 3f)) g.DrawEllipse(pen, 2, 2, 2 * R - 4, 2 * R - 4);
                if (Text.Length > 0)
                    TextRenderer.DrawText(g, Text, Font, new Point(2 * R + 4, R - Font.Height / 2), Color.FromArgb(11, 111, 214));
            }
        }
    }
}
