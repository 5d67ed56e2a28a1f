/*
 * Starts a side window that connects SOLIDWORKS to the assistant, unless a handshake on the bridge
 * pipe shows an assistant is already serving it. ConnectorForm keeps the pane and dialogs on the
 * window thread and runs SOLIDWORKS work on a separate STA tool thread, reached through
 * _main.Post. A timer posts a watch pass every three seconds, and the _watching flag keeps these
 * passes from overlapping. Each pass checks the attached SOLIDWORKS, detaches if it has died, or
 * attaches to a running one and starts a BridgeServer for it. Tool-thread code reaches the window
 * through OnWindow, which does not wait, and AskOnWindow, which blocks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;
using SolidWorks.Interop.sldworks;
using Microsoft.Win32;

namespace SwAssistant.Connector;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The probe comes first, so a second instance only shows a message and registers nothing.
        if (BridgeAlreadyServed())
        {
            MessageBox.Show(
                "SydaVik is already running (inside SOLIDWORKS as an add-in, or in another SydaVik window).",
                "SydaVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The filter is registered on this thread before the form runs, and the finally revokes it
        // even if Run throws.
        MessageFilter.Register();
        try { Application.Run(new ConnectorForm()); }
        finally { MessageFilter.Revoke(); }
    }

    // A successful handshake proves an assistant is serving the bridge pipe right now — never start a
    // second one.
    private static bool BridgeAlreadyServed()
    {
        try
        {
            using var probe = new NamedPipeClientStream(".", BridgeServer.PipeName, PipeDirection.InOut);
            // This waits at most 300 ms, and any exception (a timeout or no pipe) counts as not
            // served.
            probe.Connect(300);
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// The bring-your-own-SOLIDWORKS window. It owns a normal window for SOLIDWORKS, can start SOLIDWORKS
/// itself, attaches to it over COM once it runs, and serves the running application to the assistant
/// over the bridge pipe.
/// Invariants: the window and the assistant pane live on the STA main thread for the whole session;
/// the SOLIDWORKS API calls happen on a dedicated STA tool thread; both are coordinated by marshalling.
/// The window never rehosts the pane when SOLIDWORKS restarts.
/// </summary>
internal sealed partial class ConnectorForm : Form
{
    private MainThread _main;
    private Thread _toolThread;
    /// <summary>
    /// This flag is 0 or 1 and is swapped with Interlocked, so at most one watch pass is queued or
    /// running.
    /// </summary>
    private int _watching;
    private BridgeServer _bridge;
    private HostProcess _host;
    private AssistantPane _pane;

    private readonly Label _status = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly Button _startSw = new() { Text = "Start SOLIDWORKS", AutoSize = true, Visible = false };
    private readonly CheckBox _onTop = new() { Text = "On top", AutoSize = true, Checked = true };
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 3000 };

    public ConnectorForm()
    {
        Text = "SydaVik for SOLIDWORKS";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        var work = Screen.PrimaryScreen!.WorkingArea; // tall strip on the right, like a task pane
        // For example, a working area 1920 wide puts the left edge at 1480, with a width of 440
        // and the full height.
        Bounds = new Rectangle(work.Right - 440, work.Top, 440, work.Height);
        MinimumSize = new System.Drawing.Size(320, 400);

        var bar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 3, BackColor = SystemColors.Control };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.Controls.Add(_status, 0, 0);
        bar.Controls.Add(_startSw, 1, 0);
        bar.Controls.Add(_onTop, 2, 0);
        Controls.Add(bar);

        _onTop.CheckedChanged += (_, _) => TopMost = _onTop.Checked;
        _startSw.Click += (_, _) => StartSolidWorks();
        _watch.Tick += (_, _) => Watch();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The tool thread must exist first, because Watch returns early while _main is null.
        StartToolThread();
        _host = new HostProcess();
        _pane = new AssistantPane(_host) { Dock = DockStyle.Fill };
        Controls.Add(_pane);   // pane panels live on this (STA) thread from now on
        _pane.BringToFront();
        _pane.Initialize();
        Watch();
        _watch.Start();
    }

    /// <summary>SOLIDWORKS COM calls belong on their own STA thread with its own message loop.</summary>
    private void StartToolThread()
    {
        // StartToolThread blocks on this event until _main is assigned, so callers never see it
        // null.
        var ready = new ManualResetEventSlim();
        _toolThread = new Thread(() =>
        {
            MessageFilter.Register();
            try
            {
                // _main is created on the tool thread before its message loop starts, so work
                // posted through it runs here.
                _main = new MainThread();
                ready.Set();
                Application.Run();
            }
            finally { MessageFilter.Revoke(); }
        }) { IsBackground = true, Name = "SydaVik tools" };
        // COM calls to SOLIDWORKS need an STA apartment, and it must be set before Start.
        _toolThread.SetApartmentState(ApartmentState.STA);
        _toolThread.Start();
        ready.Wait();
    }

    private void OnWindow(Action action)
    {
        // Before the handle exists or after disposal, the action is dropped, and BeginInvoke does
        // not block the tool thread.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { /* closing */ }
    }

    private T AskOnWindow<T>(Func<T> ask)
    {
        // If the window is gone, this returns default, so a confirmation reads as No and a folder
        // pick as cancelled.
        if (IsDisposed || !IsHandleCreated) return default!;
        return InvokeRequired ? (T)Invoke(ask) : ask();
    }

    private void Watch()
    {
        // Exchange returns the old value, so a 1 means a pass is already pending and this tick is
        // skipped.
        if (_main == null || Interlocked.Exchange(ref _watching, 1) == 1) return;
        _main.Post(() =>
        {
            try { WatchOnToolThread(); }
            catch (Exception ex) { Log.Error("Connector watch failed", ex); }
            finally { Interlocked.Exchange(ref _watching, 0); }
        });
    }

    // Runs on the tool thread: (re)attach to a running SOLIDWORKS and start the pipe for it.
    private void WatchOnToolThread()
    {
        if (_tools != null)
        {
            // This is a cheap liveness call, and any exception detaches and falls through to a
            // fresh attach in the same pass.
            try { _ = _tools.App.RevisionNumber(); }
            catch (Exception) { Detach(); }
        }
        if (_tools != null) return;

        ISldWorks sw = null;
        // GetActiveObject looks up the ProgID in the running object table and throws COMException
        // when no instance is registered.
        try { sw = (ISldWorks)Marshal.GetActiveObject("SldWorks.Application"); }
        catch (COMException) { /* none running */ }
        catch (NotImplementedException) { /* no COM under Mono: the same waiting state */ }
        if (sw == null) { OnWindow(() => SetStatus("Waiting for SOLIDWORKS…", false)); return; }

        try
        {
            _tools = new ToolHost(sw, ToolCatalog.All())
            {
                ConfirmInSw = message => AskOnWindow(() => Confirm(message)),
                PickFolder = prompt => AskOnWindow(() => PickFolder(prompt)),
            };
            _bridge = new BridgeServer(_tools, _main);
            _bridge.Start();
            // If reading the revision throws, the catch below disposes the bridge that was just
            // started.
            var revision = sw.RevisionNumber();
            OnWindow(() => SetStatus($"Connected to SOLIDWORKS {revision}", true));
            Log.Info($"Connector attached to SOLIDWORKS {revision}");
        }
        catch (Exception ex)
        {
            Log.Error("Connector attach failed", ex);
            Detach();
            // The message is copied out so the posted lambda does not hold the exception.
            var why = ex.Message;
            OnWindow(() => SetStatus($"Could not connect to SOLIDWORKS: {why}", false));
        }
    }

    private void Detach()
    {
        // Clearing both fields makes the next watch pass attach again from scratch.
        try { _bridge?.Dispose(); } catch { /* best effort */ }
        _bridge = null;
        _tools = null;
    }

    private void SetStatus(string text, bool connected)
    {
        _status.Text = (connected ? "● " : "○ ") + text;
        _status.ForeColor = connected ? Color.SeaGreen : Color.DimGray;
        // Each call repeats the registry lookup, and the button shows only while disconnected with
        // an executable found.
        _startSw.Visible = !connected && FindSolidWorksExe() != null;
    }

    private bool Confirm(string message)
        => MessageBox.Show(this, message, "SydaVik", MessageBoxButtons.YesNo,
               MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    private string PickFolder(string prompt)
    {
        using var dialog = new FolderBrowserDialog { Description = prompt, ShowNewFolderButton = true };
        // A cancelled dialog gives null.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private static string FindSolidWorksExe()
    {
        using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks"))
        {
            if (root == null) return null;
            // Names are sorted descending as strings, so "SOLIDWORKS 2024" is tried before
            // "SOLIDWORKS 2023", and the first existing executable wins.
            foreach (var version in root.GetSubKeyNames().Where(n => n.StartsWith("SOLIDWORKS 20"))
                                        .OrderByDescending(n => n))
            {
                using var setup = root.OpenSubKey($@"{version}\Setup");
                var folder = setup?.GetValue("SolidWorks Folder") as string;
                var exe = folder == null ? null : Path.Combine(folder, "SLDWORKS.exe");
                if (exe != null && File.Exists(exe)) return exe;
            }
        }
        // This path is used only when no registry entry leads to an existing file.
        var fallback = @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\SLDWORKS.exe";
        return File.Exists(fallback) ? fallback : null;
    }

    private void StartSolidWorks()
    {
        var exe = FindSolidWorksExe();
        if (exe == null) return;
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        // Only the status changes here, and the timer attaches once the new instance registers
        // itself.
        SetStatus("Starting SOLIDWORKS…", false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _watch.Stop();
        Detach();
        _host?.Dispose();
        // ExitThread ends the tool thread's Application.Run, whose finally then revokes its
        // filter.
        try { _main?.Post(Application.ExitThread); } catch { /* tool thread gone */ }
        base.OnFormClosed(e);
    }
}
