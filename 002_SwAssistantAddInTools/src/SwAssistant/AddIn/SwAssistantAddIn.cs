using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SwAssistant.AddIn.Tools;

namespace SwAssistant.AddIn
{
    /// <summary>
    /// SolidWorks add-in entry point. It registers the add-in and starts the tool host, the
    /// bridge server and the host process. It also docks the assistant task pane.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C1E8B7A-5F2D-4E0B-9A61-3D2C8B9E4F10")]
    [ProgId("SwAssistant.AddIn")]
    public sealed class SwAssistantAddIn : ISwAddin
    {
        /// <summary>
        /// Also used as the task pane title and the caption of every confirmation dialog.
        /// </summary>
        const string Title = "MightyCad";
        /// <summary>
        /// Shown in the SOLIDWORKS Add-ins dialog.
        /// </summary>
        const string Description = "Claude-powered assistant that reads and edits your SOLIDWORKS models.";

        ISldWorks _app;
        MainThread _main;
        ToolHost _tools;
        BridgeServer _bridge;
        HostProcess _host;
        TaskpaneView _pane;
        AssistantPane _paneControl;

        static SwAssistantAddIn()
        {
            // Add-in managed DLLs load next to this assembly, but never assume the .NET Framework
            // probes the COM server's own directory - resolve there explicitly.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new System.Reflection.AssemblyName(e.Name).Name;
                var dir = System.IO.Path.GetDirectoryName(typeof(SwAssistantAddIn).Assembly.Location);
                var path = System.IO.Path.Combine(dir, name + ".dll");
                // Returning null lets normal resolution failure proceed for assemblies not shipped
                // next to this one.
                return System.IO.File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
            };
        }

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                _app = (ISldWorks)ThisSW;
                // Registers this instance as the callback target under SolidWorks' cookie; it must
                // run before anything that relies on add-in callbacks.
                _app.SetAddinCallbackInfo2(0, this, Cookie);
                Log.Info("Connecting to SOLIDWORKS " + _app.RevisionNumber());

                // Recover the system volume if an earlier mute crashed before its restore ran.
                SoundMute.RecoverAfterCrash(_app);

                _main = new MainThread();
                _tools = new ToolHost(_app, ToolCatalog.All())
                {
                    ConfirmInSw = ConfirmInSw,
                    PickFolder = PickFolder,
                    OnMain = f => _main.Invoke(f),
                    PostToMain = a => _main.Post(a),
                };
                _bridge = new BridgeServer(_tools, _main);
                _bridge.Start();

                _host = new HostProcess();

                _pane = CreatePane();
                _paneControl = new AssistantPane(_host);
                _paneControl.CreateControl();                 // force the handle now, on this thread
                _pane.DisplayWindowFromHandlex64(_paneControl.Handle.ToInt64());
                _paneControl.Initialize();                    // now that it has a HWND

                return true;
            }
            catch (Exception e)
            {
                Log.Error("ConnectToSW failed", e);
                // Returning false reports the load as failed to SolidWorks; partially created
                // objects are left for DisconnectFromSW, whose null checks tolerate them.
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                // The bridge was built on _tools and _main, so it goes first, before anything it
                // dispatches to is torn down.
                _bridge?.Dispose();
                _tools?.Sounds.Dispose();                    // never leave SolidWorks muted
                _host?.Dispose();
                _pane?.DeleteView();
                _paneControl?.Dispose();
                // Disposed last, after every step above that might still marshal work onto the
                // main thread.
                _main?.Dispose();
                // DeleteView runs first; only then is the last managed reference to the pane's COM
                // object released.
                if (_pane != null) Marshal.ReleaseComObject(_pane);
            }
            catch (Exception e) { Log.Error("DisconnectFromSW failed", e); }
            // Cleared outside the try so the references are dropped even when a disposal step
            // threw.
            _pane = null;
            _app = null;
            // Forcing collection after the explicit releases lets any remaining runtime-callable
            // wrappers finalize before SolidWorks unloads the add-in, instead of at some later,
            // unpredictable point.
            GC.Collect();
            // Wait so those finalizers have actually run before returning true.
            GC.WaitForPendingFinalizers();
            return true;
        }

        // ---- UI helpers used by tools -----------------------------------------

        /// <summary>
        /// SolidWorks's main window, as the WinForms <see cref="System.Windows.Forms.IWin32Window"/>
        /// that every modal call in this file is parented to. Returns null if the frame
        /// cannot be reached.
        /// </summary>
        System.Windows.Forms.IWin32Window Owner()
        {
            // Any failure reaching the frame yields null, and the dialogs then open without an
            // owner rather than throwing.
            try { return new Win32Owner(new IntPtr(((Frame)_app.Frame()).GetHWndx64())); }
            catch { return null; }
        }

        sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            public Win32Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }

        bool ConfirmInSw(string message)
        {
            // defaultButton = No so an accidental Enter cannot approve.
            var r = System.Windows.Forms.MessageBox.Show(Owner(), message, Title,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2);
            return r == System.Windows.Forms.DialogResult.Yes;
        }

        string PickFolder(string prompt)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = prompt,
                ShowNewFolderButton = true
            })
            {
                // Returns null when the user cancels, so callers must handle a missing folder.
                return dlg.ShowDialog(Owner()) == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        // ---- registration ------------------------------------------------------

        static string AddInKey(Type t) => $@"SOFTWARE\SolidWorks\Addins\{{{t.GUID}}}";
        /// <summary>
        /// The startup key lives under CurrentUser, so auto-load is per user, while the add-in
        /// entry itself is machine-wide.
        /// </summary>
        static string StartupKey(Type t) => $@"Software\SolidWorks\AddInsStartup\{{{t.GUID}}}";

        /// <summary>
        /// Creates the task pane, preferring <c>CreateTaskpaneView3</c> with the list of icon
        /// sizes. If that call fails it falls back to <c>CreateTaskpaneView2</c> with a single
        /// icon. Log.Error records the failed call.
        /// </summary>
        TaskpaneView CreatePane()
        {
            try
            {
                return _app.CreateTaskpaneView3(AssistantPane.IconPaths(), Title);
            }
            catch (Exception e)
            {
                Log.Error("CreateTaskpaneView3 failed - using the single-size icon", e);
                return _app.CreateTaskpaneView2(AssistantPane.IconPath(), Title);
            }
        }

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(AddInKey(t)))
            {
                // Default value 0 on the machine-wide entry; auto-load is controlled by the
                // per-user startup key.
                key.SetValue(null, 0);
                key.SetValue("Description", Description);
                key.SetValue("Title", Title);
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupKey(t)))
            {
                // A DWord default value of 1 under AddInsStartup makes the add-in load when
                // SolidWorks starts.
                key.SetValue(null, 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            // DeleteSubKey with false tolerates a missing key, and the swallowed exceptions let
            // the second deletion run even if this one fails.
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(AddInKey(t), false); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(StartupKey(t), false); } catch { }
        }
    }
}
