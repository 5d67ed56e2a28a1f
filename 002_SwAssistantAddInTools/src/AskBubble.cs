/*
 * Puts a borderless, always-on-top chat bubble on screen at a given point and blocks the caller
 * until the user replies, closes it, or the wait runs out. Ask starts a dedicated STA thread that
 * builds a BubbleForm and runs its message loop, then waits on an event that the form's completion
 * callback sets. Inside the form, the arrow's nose is the anchor. PlaceAtTip positions the window
 * around it, and the mouse handlers and DragTo move it. Finish packs the text, the nose position
 * and any pasted image into an Answer, hands it back and ends the bubble thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// "Ask here": a chat bubble anchored to where you pointed in SOLIDWORKS. Its ARROW is
    /// grabbable - drag it to the right spot and what is under it is looked up.
    /// </summary>
    public static class AskBubble
    {
        /// <summary>
        /// Result of one Ask call. Answered is true only when neither Dismissed nor TimedOut is.
        /// Moved is set when the nose ended at least DragThreshold pixels (horizontal plus
        /// vertical) from where it started.
        /// </summary>
        public sealed class Answer
        {
            public bool Answered, Dismissed, TimedOut, Moved;
            public string Text = "";
            public Point Tip;              // screen point the arrow ended at
            /// <summary>
            /// Filled only for answered bubbles that had an image pasted, as PNG scaled so its
            /// longer side is at most 1600 px.
            /// </summary>
            public byte[] ImagePng;
        }

        /// <summary>
        /// The bubble being shown, or null once Ask has returned; the form is created on the bubble
        /// thread, so calls into it from other threads have to go through Invoke or BeginInvoke.
        /// </summary>
        public static BubbleForm Current { get; private set; }

        static readonly Color Blue = Color.FromArgb(11, 111, 214);
        /// <summary>
        /// Painted as the form background and used as its TransparencyKey, so every pixel left in
        /// this colour is see-through and only the panel and the arrow show.
        /// </summary>
        static readonly Color Key = Color.FromArgb(1, 2, 3);   // transparent key colour
        /// <summary>
        /// Measured two ways: DragTo uses straight-line distance from the press (squared, so a move
        /// of 6, 8 reaches it exactly), while Submit and Finish use horizontal plus vertical
        /// distance from the start point.
        /// </summary>
        internal const int DragThreshold = 10;                 // px of travel = "a real drag"

        /// <summary>
        /// Shows the bubble on its own UI thread and waits until it is answered,
        /// dismissed or timed out.
        /// </summary>
        public static Answer Ask(Point tip, string question, IList<string> options, int timeoutSeconds)
        {
            // Starts as a bare result carrying the original point; it is replaced only when the
            // form's callback runs, so if the form never reports back this object is what gets
            // returned.
            Answer ans = new Answer { Tip = tip };
            ManualResetEventSlim done = new ManualResetEventSlim();
            BubbleForm form = null;

            Thread ui = new Thread(() =>
            {
                // The callback runs on the bubble thread; it swaps in the finished Answer and
                // releases the wait below. A null options list becomes empty, so no quick-reply
                // row is built.
                form = new BubbleForm(tip, question, options ?? new List<string>(), a => { ans = a; done.Set(); });
                Current = form;
                form.Show();
                Application.Run(form);          // returns when we ExitThread()
            })
            {
                // A background thread does not keep the process alive if the bubble is left open.
                IsBackground = true,
                Name = "MightyCad bubble",
            };
            // Windows Forms and the clipboard used for Ctrl+V screenshots need a single-threaded
            // apartment, and it must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            // Waits at least 5 seconds whatever timeoutSeconds says, so 0 or a negative value
            // still gives the user a moment: 3 waits 5 s, 240 waits 240 s.
            if (!done.Wait(TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds))))
            {
                // The form belongs to the bubble thread, so Finish is queued there rather than
                // called here; if the handle is not ready or the form is already gone the
                // exception is swallowed. Finish's own guard makes this a no-op when the user
                // answered in the meantime.
                try { form?.BeginInvoke(new Action(() => form.Finish("", timedOut: true))); } catch { }
                // Gives the queued Finish up to 2 s to run and swap in its Answer.
                done.Wait(2000);
                // Covers each outcome: if the timed-out Finish ran, its Answer already has
                // TimedOut set; if the user got in first, Answered or Dismissed keeps it false; if
                // nothing ran, the initial Answer has neither flag and is marked timed out.
                ans.TimedOut = !ans.Answered && !ans.Dismissed;
            }
            // Cleared as soon as an answer is in hand, even if the window is still closing.
            Current = null;
            return ans;
        }

        // ---------------------------------------------------------------- the bubble

        /// <summary>
        /// No rounded Region on the window HERE: the arrow lives outside the panel and a
        /// window region would clip it. The panel draws its own rounded corners, which
        /// equals the Region approach, minus the clipping.
        /// </summary>
        public sealed class BubbleForm : Form
        {
            const float PanelRadius = 12;

            readonly Action<Answer> _done;
            readonly Point _start;          // where the ARROW starts (the place being asked about)
            readonly TextBox _reply;
            readonly Label _attached;
            readonly Panel _panel;

            Image _image;                   // a pasted screenshot
            Point _tip;                     // screen point the arrow's NOSE is at (w/ overrides)
            /// <summary>
            /// Set by the first Finish; later calls, such as a timeout racing a click, return at
            /// once so the callback fires only once.
            /// </summary>
            bool _finished;
            bool _flipX, _flipY;            // window clamped to the screen: which way the arrow points

            // drag state
            bool _pressed, _dragging;
            Point _pressScreen;             // cursor where the drag started
            Point _tipAtPress;              // the arrow position at that moment

            public Point Tip { get { return _tip; } }

            /// <summary>
            /// Lays out the panel top to bottom with a running y offset: header and close button,
            /// the question, up to four quick-reply chips, the rounded reply box, then the hint
            /// label beside the Send button. The panel's height is whatever y reaches, and the
            /// window then places itself so the nose sits on tip.
            /// </summary>
            public BubbleForm(Point tip, string question, IList<string> options, Action<Answer> done)
            {
                _done = done;
                _start = tip;
                _tip = tip;

                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                BackColor = Key;                // unpainted corners drop out as see-through
                TransparencyKey = Key;
                DoubleBuffered = true;
                KeyPreview = true;

                Font = new Font("Segoe UI", 9f);

                _panel = new Panel
                {
                    BackColor = Color.FromArgb(32, 33, 36),
                    Padding = new Padding(8),
                    AutoSize = false,
                };

                Label head = new Label
                {
                    Text = "MC",
                    ForeColor = Blue,
                    Font = new Font(Font, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(8, 6),
                };
                Button close = new Button
                {
                    Text = "×",
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.Gainsboro,
                    Size = new Size(22, 22),
                    Location = new Point(270, 3),
                    TabStop = false,
                };
                close.FlatAppearance.BorderSize = 0;
                // Closing with the × reports a dismissal, not an empty answer.
                close.Click += (s, e) => Finish("", dismissed: true);

                Label who = new Label
                {
                    Text = question,
                    ForeColor = Color.White,
                    AutoSize = true,
                    MaximumSize = new Size(284, 0),          // wraps, never a scrollbar
                    Location = new Point(8, 26),
                };

                _panel.Controls.Add(head);
                _panel.Controls.Add(close);
                _panel.Controls.Add(who);

                // 26 is the question label's top; its wrapped height plus an 8 px gap gives where
                // the next row starts.
                int y = 26 + who.PreferredHeight + 8;

                if (options.Count > 0)
                {
                    FlowLayoutPanel chips = new FlowLayoutPanel
                    {
                        Location = new Point(6, y),
                        Size = new Size(288, 28),
                        AutoSize = true,
                        MaximumSize = new Size(288, 0),
                        WrapContents = true,
                    };
                    // Only the first four options get a chip; the rest are dropped. Each chip
                    // submits its own text, so it goes through the same checks as typed text.
                    foreach (string option in options.Take(4))
                    {
                        RoundButton b = new RoundButton
                        {
                            Text = option,
                            AutoSize = true,
                            ForeColor = Color.White,
                            BackColor = Color.FromArgb(52, 54, 58),
                            Margin = new Padding(2),
                            Border = Blue,
                            Padding = new Padding(6, 0, 6, 0),
                        };
                        b.Click += (s, e) => Submit(option);
                        chips.Controls.Add(b);
                    }
                    _panel.Controls.Add(chips);
                    // Uses the flow panel's height after wrapping, so two rows of chips push
                    // everything below further down.
                    y += chips.PreferredSize.Height + 6;
                }

                // the ROUND reply box
                Panel holder = new Panel
                {
                    Location = new Point(8, y),
                    Size = new Size(284, 40),
                    BackColor = Color.FromArgb(48, 49, 52),
                    Padding = new Padding(7, 5, 7, 5),
                };
                // Clips the holder to a rounded rectangle of radius 8, computed from its initial
                // 284 x 40 size.
                holder.Region = new Region(Shapes.Rounded(new RectangleF(0, 0, holder.Width, holder.Height), 8));
                _reply = new TextBox
                {
                    Multiline = true,
                    Dock = DockStyle.Fill,
                    BackColor = holder.BackColor,
                    ForeColor = Color.White,
                    BorderStyle = BorderStyle.None,
                    AcceptsReturn = false,
                };
                _reply.KeyDown += ReplyKeyDown;
                holder.Controls.Add(_reply);
                _panel.Controls.Add(holder);
                // 40 px of reply box plus a 4 px gap.
                y += 44;

                _attached = new Label
                {
                    Text = "Type an answer, paste a screenshot (Ctrl+V), or drag my arrow to the right spot.",
                    ForeColor = Color.Silver,
                    AutoSize = true,
                    MaximumSize = new Size(210, 0),
                    Location = new Point(8, y),
                    Font = new Font(Font.FontFamily, 7.5f),
                };
                RoundButton send = new RoundButton
                {
                    Text = "Send",
                    ForeColor = Color.White,
                    BackColor = Blue,
                    Size = new Size(64, 24),
                    Location = new Point(228, y),
                };
                send.Click += (s, e) => Submit(_reply.Text);
                _panel.Controls.Add(_attached);
                _panel.Controls.Add(send);
                // The bottom row is at least 28 px tall so the 24 px Send button fits; a hint that
                // wraps to more lines makes it taller, and 6 px of bottom padding follow.
                y += Math.Max(28, _attached.PreferredHeight + 4) + 6;

                _panel.Size = new Size(300, y);
                // Clips the panel to rounded corners; the Paint handler then outlines the same
                // radius, inset half a pixel so the anti-aliased line stays inside the clip.
                _panel.Region = new Region(Shapes.Rounded(new RectangleF(0, 0, 300, y), PanelRadius));
                _panel.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath p = Shapes.Rounded(new RectangleF(0.5f, 0.5f, _panel.Width - 1.5f, _panel.Height - 1.5f), PanelRadius))
                    using (Pen b = new Pen(Color.FromArgb(74, 76, 82), 1.2f))
                        e.Graphics.DrawPath(b, p);
                };
                Controls.Add(_panel);
                // The extra 26 px of width is the arrow strip beside the panel.
                Size = new Size(326, y + 30);   // room above the panel for the flipped arrow

                // Runs only after Size is final, because the flip test and ArrowTip depend on
                // Width and Height.
                PlaceAtTip();
            }

            /// <summary>
            /// The bubble appears without taking keyboard focus from the window the user was
            /// working in.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    // WS_EX_TOOLWINDOW keeps the bubble off the taskbar and out of Alt+Tab;
                    // WS_EX_TOPMOST keeps it above other windows from creation.
                    cp.ExStyle |= 0x00000008 /*WS_EX_TOPMOST*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
                    return cp;
                }
            }

            /// <summary>The arrow's NOSE is at _tip; the window and panel fan away from it.
            /// Near the screen edge the whole bubble flips to the other side of the tip.</summary>
            void PlaceAtTip()
            {
                // Tests against the work area of the screen that holds the nose: if the window
                // would run past the right edge it goes left of the tip, past the bottom and it
                // goes above. With a 1920-wide work area, a nose at x 1800 and width 326 gives
                // 2126 > 1920, so _flipX is set, the nose sits at window x 323 and the window's
                // left edge is 1477.
                Rectangle wa = Screen.FromPoint(_tip).WorkingArea;
                _flipX = _tip.X + Width > wa.Right;
                _flipY = _tip.Y + Height > wa.Bottom;

                // The panel sits on the side away from the nose, leaving the 26 x 30 arrow strip
                // free at the nose's corner.
                _panel.Location = new Point(_flipX ? 0 : 26, _flipY ? 0 : 30);
                // Shifts the window so the nose's window position lands exactly on the screen
                // point _tip.
                Location = new Point(_tip.X - ArrowTip.X, _tip.Y - ArrowTip.Y);
                Invalidate();
            }

            /// <summary>The arrow's nose inside the window's own coordinates.</summary>
            Point ArrowTip { get { return new Point(_flipX ? Width - 3 : 2, _flipY ? Height - 3 : 2); } }

            /// <summary>The part of the window the arrow occupies (window coordinates).</summary>
            Rectangle ArrowHit
            {
                // Same 26 x 30 strip that PlaceAtTip leaves free beside the panel.
                get { return new Rectangle(_flipX ? Width - 26 : 0, _flipY ? Height - 30 : 0, 26, 30); }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The arrow shape extends down and right from its nose at 0, 0; negating x or y
                // mirrors it with the flips so it always points back at _tip.
                float sx = _flipX ? -1 : 1, sy = _flipY ? -1 : 1;
                Point nose = ArrowTip;

                PointF[] arrow = new[]
                {
                    new PointF(0, 0), new PointF(0, 22), new PointF(6, 16),
                    new PointF(11, 26), new PointF(15, 24), new PointF(10, 14), new PointF(18, 14),
                }.Select(p => new PointF(nose.X + p.X * sx, nose.Y + p.Y * sy)).ToArray();

                // Orange once a drag has passed the threshold, blue otherwise.
                using (SolidBrush b = new SolidBrush(_dragging ? Color.FromArgb(255, 140, 0) : Blue))
                    g.FillPolygon(b, arrow);
                using (Pen p = new Pen(Color.White, 1.6f))
                    g.DrawPolygon(p, arrow);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Only a left press inside the arrow strip starts a possible drag. The press is
                // kept in screen coordinates because the window itself moves during the drag.
                // Capture keeps mouse moves coming when the cursor leaves the window.
                if (e.Button == MouseButtons.Left && ArrowHit.Contains(e.Location))
                {
                    _pressed = true;
                    _pressScreen = Cursor.Position;
                    _tipAtPress = _tip;
                    Capture = true;
                }
                base.OnMouseDown(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Shows the move cursor over the arrow and throughout a drag.
                Cursor = ArrowHit.Contains(e.Location) || _dragging ? Cursors.SizeAll : Cursors.Default;

                // Until the threshold is crossed, DragTo moves nothing.
                if (_pressed) DragTo(Cursor.Position);
                base.OnMouseMove(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (_pressed)
                {
                    // A final DragTo applies the release position before EndDrag clears the press.
                    DragTo(Cursor.Position);
                    EndDrag();
                    Capture = false;
                }
                base.OnMouseUp(e);
            }

            /// <summary>Move the arrow's nose to a screen point (testable without a real mouse).</summary>
            public void DragTo(Point screen)
            {
                // Without a real press the nose itself becomes the press point, so once far enough
                // away the given screen point becomes the nose's new position outright.
                if (!_pressed)
                {
                    // synthetic path: start a press at the current nose
                    _pressed = true;
                    _pressScreen = _tip;
                    _tipAtPress = _tip;
                }

                int dx = screen.X - _pressScreen.X, dy = screen.Y - _pressScreen.Y;
                // Below the threshold the press is still a click: a move of 5, 5 gives 50 < 100
                // and is ignored, while 6, 8 gives 100 and starts the drag. Once dragging, every
                // move applies, even back near the start.
                if (!_dragging && dx * dx + dy * dy < DragThreshold * DragThreshold)
                    return;

                _dragging = true;
                // The nose moves by exactly the distance the cursor has travelled since the press,
                // so the arrow does not jump to the cursor's own spot.
                _tip = new Point(_tipAtPress.X + dx, _tipAtPress.Y + dy);
                // Re-runs the flip test, so the bubble can swap sides mid-drag near a screen edge.
                PlaceAtTip();
            }

            /// <summary>Let go: the place is wherever the nose ended up; say so.</summary>
            public void EndDrag()
            {
                _pressed = false;
                // A press that never crossed the threshold leaves the hint text and arrow colour
                // as they were.
                if (!_dragging) return;

                _dragging = false;
                // Replaces the hint or the screenshot notice; the attached image itself is kept.
                _attached.Text = "Moved - I will look at what is under the arrow now. Add a note or press Send.";
                Invalidate();
            }

            void ReplyKeyDown(object sender, KeyEventArgs e)
            {
                // Enter sends; Shift+Enter is left to the text box.
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    Submit(_reply.Text);
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    Finish("", dismissed: true);
                }
                else if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage())
                {
                    // Ctrl+V is taken over only when the clipboard holds an image; a text paste
                    // reaches the text box as usual.
                    e.SuppressKeyPress = true;
                    Attach(Clipboard.GetImage());
                }
            }

            public void Attach(Image image)
            {
                _image = image;
                // Passing null clears the attachment and blanks the label.
                _attached.Text = image == null ? "" : $"Screenshot attached ({image.Width} x {image.Height}).";
            }

            public void Submit(string text)
            {
                // Null and whitespace-only text count as empty.
                text = (text ?? "").Trim();
                // Moving the arrow IS an answer on its own, even with no words.
                bool moved = Math.Abs(_tip.X - _start.X) + Math.Abs(_tip.Y - _start.Y) >= DragThreshold;
                // With no words, no move and no screenshot there is nothing to send, so the bubble
                // stays open and the reply box gets focus.
                if (text.Length == 0 && !moved && _image == null) { _reply.Focus(); return; }
                Finish(text);
            }

            public void Finish(string text = "", bool dismissed = false, bool timedOut = false)
            {
                if (_finished) return;
                _finished = true;

                byte[] png = null;
                // A screenshot is encoded only for a real answer; on dismissal or timeout it is
                // dropped.
                if (_image != null && !dismissed && !timedOut)
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Scales so the longer side is at most 1600 px and never enlarges: 3200 x
                        // 1800 gives 0.5 and 1600 x 900, while 800 x 600 keeps scale 1. Max(1, …)
                        // stops a very thin image from rounding a side down to zero.
                        double scale = Math.Min(1.0, 1600.0 / Math.Max(_image.Width, _image.Height));
                        using (Bitmap b = new Bitmap(_image, new Size(Math.Max(1, (int)(_image.Width * scale)),
                                                                       Math.Max(1, (int)(_image.Height * scale)))))
                            b.Save(ms, ImageFormat.Png);
                        png = ms.ToArray();
                    }

                // Moved uses the same distance rule as Submit and is reported on dismissal and
                // timeout too.
                Answer answer = new Answer
                {
                    Text = text,
                    Answered = !dismissed && !timedOut,
                    Dismissed = dismissed,
                    TimedOut = timedOut,
                    Tip = _tip,
                    ImagePng = png,
                    Moved = Math.Abs(_tip.X - _start.X) + Math.Abs(_tip.Y - _start.Y) >= DragThreshold,
                };

                // The result is handed over before the window closes.
                _done(answer);
                Close();
                Application.ExitThread();   // ends Application.Run -> the bubble thread -> Ask() returns
            }

            /// <summary>
            /// Flat button that paints itself: a filled rounded rectangle, an optional outline, and
            /// centred text.
            /// </summary>
            sealed class RoundButton : Button
            {
                bool _hot;
                public Color Border = Color.Empty;

                public RoundButton()
                {
                    FlatStyle = FlatStyle.Flat;
                    FlatAppearance.BorderSize = 0;
                    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                             ControlStyles.OptimizedDoubleBuffer, true);
                }

                protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
                protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Clears with the parent's colour so the corners outside the rounded path
                    // blend into the panel; the fixed dark colour is used while there is no
                    // parent.
                    g.Clear(Parent != null ? Parent.BackColor : Color.FromArgb(32, 33, 36));

                    using (GraphicsPath p = Shapes.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
                    {
                        // Hovering lightens the fill by 25%.
                        using (SolidBrush b = new SolidBrush(_hot ? ControlPaint.Light(BackColor, 0.25f) : BackColor))
                            g.FillPath(b, p);
                        // Color.Empty, the default, means no outline.
                        if (Border != Color.Empty)
                            using (Pen b = new Pen(Border, 1.2f))
                                g.DrawPath(b, p);
                    }

                    TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
