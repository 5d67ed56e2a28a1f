using System;
using System.Windows.Forms;

namespace SwAssistant.AddIn
{
    /// <summary>
    /// Marshals work onto SOLIDWORKS' UI thread. The SldWorks COM object is an STA object: every
    /// call must run on its owning thread, or SOLIDWORKS throws RPC_E_CALL_REJECTED. Pipe
    /// requests arrive on background threads, so each tool call is dispatched through a host
    /// control created on this (STA) thread.
    /// </summary>
    internal sealed class MainThread : IDisposable
    {
        private readonly Control _control;

        public MainThread()
        {
            // Must be constructed on the STA thread that will do all COM work.
            _control = new Control();
            _control.CreateControl();
            // Reading Handle forces the window to be created now, on this thread. That binds
            // InvokeRequired and Invoke to this thread; Invoke fails on a control without a
            // handle.
            IntPtr h = _control.Handle;
            GC.KeepAlive(h);
        }

        public T Invoke<T>(Func<T> func)
        {
            // Already on the owning thread, so run inline.
            if (!_control.InvokeRequired) return func();
            return (T)_control.Invoke(func);
        }

        public void Post(Action action)
        {
            _control.BeginInvoke((Delegate)action);
        }

        public void Dispose() { _control.Dispose(); }
    }
}
