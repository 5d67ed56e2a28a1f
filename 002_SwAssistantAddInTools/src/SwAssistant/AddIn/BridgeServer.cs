/*
 * Serves tool requests from the desktop app over a named pipe, one JSON request per line and one
 * JSON reply per line. Start launches an accept thread that keeps a pipe instance waiting and
 * gives each connection its own reader thread. Open pipes are tracked in _open, so Dispose can
 * cancel the token and close them all. Each line goes to Handle, which parses it, routes on the
 * method name, and runs work that touches the SolidWorks application through MainThread.Invoke.
 * call_tool skips that marshalling only for tools the host reports as off-main-thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using SwAssistant.AddIn.Tools;

namespace SwAssistant.AddIn
{
    /// <summary>
    /// Named-pipe (NDJSON) server the desktop app connects to. Requests:
    ///   {"id":"1","method":"list_tools"}
    ///   {"id":"2","method":"call_tool","params":{"name":"open_file","arguments":{...}}}
    /// Responses:
    ///   {"id":"1","result":{...}}   |   {"id":"2","error":"..."}
    /// One reader thread per connected client. Tool dispatch is marshalled onto the STA thread.
    /// </summary>
    internal sealed class BridgeServer : IDisposable
    {
        /// <summary>
        /// Sent back in the hello reply so the client can check protocol compatibility.
        /// </summary>
        public const string ProtocolVersion = "1";

        public static string PipeName
        {
            get
            {
                string over = Environment.GetEnvironmentVariable("SWASSISTANT_PIPE");
                // Including the user name gives each Windows user on a machine a separate pipe; a
                // non-empty SWASSISTANT_PIPE overrides the name.
                return String.IsNullOrEmpty(over) ? "SwAssistant.Bridge." + Environment.UserName : over;
            }
        }

        private readonly ToolHost _host;
        private readonly MainThread _main;
        /// <summary>
        /// A single token stops the accept loop and, between lines, every client loop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Touched from the accept thread, each client thread and Dispose, so every access locks on
        /// the list itself.
        /// </summary>
        private readonly List<NamedPipeServerStream> _open = new List<NamedPipeServerStream>();

        public BridgeServer(ToolHost host, MainThread main)
        {
            _host = host;
            _main = main;
        }

        public void Start()
        {
            // A background thread, so it never keeps the host process alive on its own.
            var t = new Thread(AcceptLoop) { IsBackground = true, Name = "SwAssistant.Bridge" };
            t.Start();
        }

        private NamedPipeServerStream CreatePipe()
        {
            // Local-only, current-user-only pipe.
            PipeSecurity security = null;
            // The only access rule is for the current user's SID. Mono has no pipe ACLs (it throws
            // NotImplementedException); there the pipe is a socket file in the user's own temp folder.
            try { security = new PipeSecurity(); security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow)); }
            catch (NotImplementedException) { security = null; }
            // MaxAllowedServerInstances lets several clients stay connected at once, since each
            // loop creates a fresh instance. Asynchronous is required for BeginWaitForConnection,
            // and each buffer is 1 << 16 = 65536 bytes.
            return new NamedPipeServerStream(
                PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                inBufferSize: 1 << 16, outBufferSize: 1 << 16, pipeSecurity: security);
        }

        private void AcceptLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    IAsyncResult ar = pipe.BeginWaitForConnection(null, null);
                    // Waits on either a connection or cancellation, so Dispose can end the loop
                    // even when no client ever connects.
                    WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, _cts.Token.WaitHandle });
                    if (_cts.IsCancellationRequested) { pipe.Dispose(); break; }
                    pipe.EndWaitForConnection(ar);

                    lock (_open) _open.Add(pipe);
                    // A per-iteration local makes the lambda capture this connection's pipe rather
                    // than a later one.
                    var client = pipe;
                    var t = new Thread(() => Serve(client)) { IsBackground = true, Name = "SwAssistant.Bridge.Client" };
                    t.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("Bridge accept failed", ex);
                    if (pipe != null) pipe.Dispose();
                    // The half-second pause keeps a persistent failure, such as the pipe name
                    // being unavailable, from spinning the CPU.
                    Thread.Sleep(500);
                }
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            try
            {
                using (pipe)
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false))
                {
                    AutoFlush = true,
                    NewLine = "\n"
                })
                {
                    string line;
                    // ReadLine returns null when the client closes its end, which ends the loop;
                    // cancellation is only checked between lines.
                    while (!_cts.IsCancellationRequested && (line = reader.ReadLine()) != null)
                    {
                        // Blank lines get no reply, so replies stay one per real request and in
                        // request order.
                        if (String.IsNullOrWhiteSpace(line)) continue;
                        // AutoFlush sends each reply as soon as it is written instead of holding
                        // it in the writer's buffer.
                        writer.WriteLine(Json.Serialize(Handle(line)));
                    }
                }
            }
            catch (IOException) { /* client disconnected */ }
            catch (Exception ex) { Log.Error("Bridge client failed", ex); }
            finally { lock (_open) _open.Remove(pipe); }
        }

        private Dictionary<string, object> Handle(string line)
        {
            // Declared outside the try so that error replies can echo the id; it stays null when
            // the line fails to parse before the id is read.
            object id = null;
            try
            {
                var req = new Args(Json.ParseObject(line));
                object idv;
                // The id is echoed exactly as sent, whether a string or a number.
                id = req.Raw.TryGetValue("id", out idv) ? idv : null;
                string method = req.ReqStr("method");

                object result;
                switch (method)
                {
                    case "hello":
                        // Everything here reads the SolidWorks application object, so the whole
                        // reply is built on the main thread.
                        result = _main.Invoke(() => new Dictionary<string, object>
                        {
                            { "protocol", ProtocolVersion },
                            { "addin_version", typeof(BridgeServer).Assembly.GetName().Version.ToString() },
                            { "solidworks_revision", _host.App.RevisionNumber() },
                            { "solidworks_year", SwCapabilities.InstalledYear(_host.App) },
                            { "active_document", WorkingDocument.Summary(_host.App) }
                        });
                        break;

                    case "yield":
                        // Runs directly on the client thread without going through the main
                        // thread.
                        WorkBudget.Yield();
                        result = new Dictionary<string, object> { { "yielded", true } };
                        break;

                    case "pick_folder":
                        {
                            // A missing params object falls back to empty arguments, so the
                            // default prompt text is used.
                            var p = req.Obj("params") ?? new Args(null);
                            string prompt = p.Str("prompt", "Choose a folder");
                            result = _main.Invoke(() => new Dictionary<string, object>
                            {
                                { "path", _host.PickFolder(prompt) }
                            });
                            break;
                        }

                    case "list_tools":
                        result = _main.Invoke(() => new Dictionary<string, object>
                        {
                            { "tools", _host.Describe() }
                        });
                        break;

                    case "call_tool":
                    {
                        var p = req.Obj("params") ?? new Args(null);
                        // Default to prompt: an absent field must not silently grant execution rights.
                        string approval = p.Str("approval", "prompt");
                        // Only the exact strings "approved" and "return" pick those modes;
                        // anything else, including a misspelling, maps to PromptInSw.
                        ApprovalMode mode = approval == "approved" ? ApprovalMode.Approved
                            : approval == "return" ? ApprovalMode.Return
                            : ApprovalMode.PromptInSw;
                        string name = p.ReqStr("name");
                        // A missing arguments object gives the tool an empty dictionary rather
                        // than null.
                        var args = (p.Obj("arguments") ?? new Args(null)).Raw;
                        // Tools the host reports as off-main-thread run on this client thread; all
                        // others block this thread until the main thread has finished the call.
                        result = _host.IsOffMainThread(name)
                            ? _host.Call(name, args, mode)
                            : _main.Invoke(() => _host.Call(name, args, mode));
                        break;
                    }

                    default:
                        throw new ToolException("Unknown method '" + method + "'.");
                }

                return new Dictionary<string, object> { { "id", id }, { "result", result } };
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the client; the error reply echoes the same
                // id as a success would.
                return new Dictionary<string, object> { { "id", id }, { "error", ex.Message } };
            }
        }

        public void Dispose()
        {
            // Cancelling first stops new accepts; disposing the open pipes then unblocks client
            // threads waiting in ReadLine.
            _cts.Cancel();
            lock (_open)
                { foreach (var p in _open) { try { p.Dispose(); } catch { } } _open.Clear(); }
        }
    }
}
