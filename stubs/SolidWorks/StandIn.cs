// Stand-in for SOLIDWORKS: the application object with no document open, its main window (Frame) and task panes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop
{
    [ComVisible(true)]
    [ProgId("SldWorks.Application")]
    public sealed class StandInApp : SldWorks
    {
        readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        readonly StandInFrame _frame;

        public StandInApp()
        {
            Window = new Form { Text = "SOLIDWORKS (stand-in)", ClientSize = new Size(1200, 800) };
            PaneHost = new Panel { Dock = DockStyle.Right, Width = 440 };
            Window.Controls.Add(new Label { Text = "No document is open.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Window.Controls.Add(PaneHost);
            _frame = new StandInFrame(Window);
        }

        public Form Window { get; }
        public Panel PaneHost { get; }
        public object AddinCallback { get; private set; }
        public int AddinCookie { get; private set; }

        public object ActiveDoc => null;
        public object GetDocuments() => new object[0];
        public object GetOpenDocumentByName(string a) => null;
        /// <summary>
        /// Opens nothing and leaves both error codes as they were passed in, whereas SOLIDWORKS
        /// loads the file or reports why it could not.
        /// </summary>
        public ModelDoc2 OpenDoc6(string a, int b, int c, string d, ref int e, ref int f) => null;
        public object LoadFile4(string a, string b, object c, ref int d) => null;
        public object NewDocument(string a, int b, int c, int d) => null;
        public object CloseDoc(string a) => null;
        public void ActivateDoc3(string a, bool b, int c, ref int d) { }
        public void DocumentVisible(bool a, int b) { }
        public object GetDocumentDependencies2(string a, bool b, bool c, bool d) => null;
        public object GetConfigurationNames(string a) => null;
        public bool ReplaceReferencedDocument(string a, string b, string c) => false;
        public object GetExportFileData(int a) => null;
        public MathUtility GetMathUtility() => null;
        public int IsSame(object a, object b) => ReferenceEquals(a, b) ? (int)swObjectEquality.swObjectSame : -1;
        public void RunCommand(int a, string b) { }
        public string RevisionNumber() => "30.0.0";
        public string GetExecutablePath() => AppDomain.CurrentDomain.BaseDirectory;
        public string GetUserPreferenceStringValue(int a) => "";
        public bool GetUserPreferenceToggle(int a) => _toggles.TryGetValue(a, out var on) && on;
        public void SetUserPreferenceToggle(int a, bool b) => _toggles[a] = b;
        public bool CommandInProgress { get; set; }
        public object GetAddInObject(string a) => null;
        public int LoadAddIn(string a) => -1;
        public void SetAddinCallbackInfo2(int a, object b, int c) { AddinCallback = b; AddinCookie = c; }
        public Frame Frame() => _frame;
        /// <summary>
        /// The title, icon and tooltip arguments are ignored, and every pane is put into the same
        /// PaneHost panel rather than getting its own tab.
        /// </summary>
        public TaskpaneView CreateTaskpaneView2(string a, string b) => new StandInTaskpane(PaneHost);
        public TaskpaneView CreateTaskpaneView3(string[] a, string b) => new StandInTaskpane(PaneHost);
    }

    public sealed class StandInFrame : Frame
    {
        readonly Form _window;
        public StandInFrame(Form window) { _window = window; }
        public long GetHWndx64() => _window.Handle.ToInt64();
        public int GetHWnd() => _window.Handle.ToInt32();
        public void SetStatusBarText(string a) { }
    }

    /// <summary>Shows the control whose window handle the add-in hands over, docked in the host panel.</summary>
    public sealed class StandInTaskpane : TaskpaneView
    {
        readonly Control _host;
        Control _shown;
        public StandInTaskpane(Control host) { _host = host; }
        public void DisplayWindowFromHandlex64(long a)
        {
            // This finds only a WinForms control created in this process, unlike SOLIDWORKS, which
            // can host the window behind any valid handle.
            _shown = Control.FromHandle(new IntPtr(a));
            _shown.Dock = DockStyle.Fill;
            _host.Controls.Add(_shown);
        }
        public void DeleteView() { if (_shown != null) _host.Controls.Remove(_shown); _shown = null; }
    }
}
