using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SwAssistant.AddIn
{
    /// <summary>
    /// The assistant's pane in the SOLIDWORKS task pane and in the connector window: shows whether
    /// the host is up and opens the host's page in the system browser.
    /// </summary>
    public sealed class AssistantPane : UserControl
    {
        static readonly int[] IconSizes = { 20, 32, 40, 64, 96, 128 };

        readonly HostProcess _host;
        readonly Label _state = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };
        readonly LinkLabel _open = new LinkLabel { Dock = DockStyle.Top, Height = 30 };
        readonly Timer _refresh = new Timer { Interval = 2000 };

        public AssistantPane(HostProcess host)
        {
            _host = host;
            _open.Text = "Open the assistant: " + host.Url;
            Controls.Add(_open);
            Controls.Add(_state);
            _open.LinkClicked += (s, e) => Open();
            _refresh.Tick += (s, e) => ShowState();
        }

        /// <summary>Called once the control has its window handle.</summary>
        public void Initialize()
        {
            ShowState();
            _refresh.Start();
        }

        void ShowState()
            => _state.Text = _host.IsUp ? "● The assistant host is running." : "○ The assistant host is not answering yet.";

        void Open()
        {
            try { Process.Start(new ProcessStartInfo(_host.Url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Could not open the browser (" + ex.Message + "). Open " + _host.Url + " by hand.", "Assistant"); }
        }

        /// <summary>Blank placeholder task pane icons shipped beside the add-in, one per size.</summary>
        public static string[] IconPaths() => IconSizes.Select(IconFile).ToArray();

        public static string IconPath() => IconFile(IconSizes[0]);

        static string IconFile(int size)
            => Path.Combine(Path.GetDirectoryName(typeof(AssistantPane).Assembly.Location), "Icons", $"pane{size}.png");

        protected override void Dispose(bool disposing)
        {
            if (disposing) _refresh.Dispose();
            base.Dispose(disposing);
        }
    }
}
