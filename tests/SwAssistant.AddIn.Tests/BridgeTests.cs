/*
 * Exercises the add-in's pipe bridge, the add-in's connect and disconnect as the connector sees
 * them, the host process start and the worker's failure report. Each test instance sets
 * SWASSISTANT_PIPE to a fresh pipe name and SWASSISTANT_SETTINGS_DIR to an empty temporary folder,
 * and Dispose restores both, so tests sharing these variables sit in one xUnit collection and do
 * not run in parallel. Work that SOLIDWORKS would do on its main thread goes through Ui.Do, which
 * runs it on a single message-pumping STA thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;
using Xunit;

namespace SwAssistant.AddIn.Tests
{
    /// <summary>SOLIDWORKS' main thread: one STA thread for the test run, pumping window messages (under Mono
    /// a second one never runs what is sent to it), on an Xvfb screen when there is no display; the screen
    /// ends with this process.</summary>
    static class Ui
    {
        /// <summary>
        /// Stays null until the first Do call runs Start. After that it holds the Windows Forms
        /// context of the UI thread.
        /// </summary>
        static SynchronizationContext _ui;

        /// <summary>
        /// Send blocks the calling thread until f has run on the UI thread, so r is assigned before
        /// it is returned.
        /// </summary>
        public static T Do<T>(Func<T> f)
        {
            if (_ui == null) Start();
            T r = default(T);
            _ui.Send(_ => r = f(), null);
            return r;
        }

        static void Start()
        {
            // Saved so that DISPLAY can be put back once the UI thread holds its display.
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            // With no display, a shell starts Xvfb. -displayfd 1 makes Xvfb print the number it
            // picked, and the first output line becomes ":N". The shell then checks this process
            // id every second and kills Xvfb once the process is gone.
            if (String.IsNullOrEmpty(display))
                Environment.SetEnvironmentVariable("DISPLAY", ":" + Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp 2>/dev/null & x=$!; while kill -0 "
                    + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x\"") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadLine());
            var ready = new ManualResetEventSlim();
            // Creating a Control installs the Windows Forms synchronization context on this
            // thread, so Current is non-null when it is captured. ready is set before
            // Application.Run starts pumping messages.
            var thread = new Thread(() => { new Control().CreateControl(); _ui = SynchronizationContext.Current; ready.Set(); Application.Run(); }) { IsBackground = true };
            // The apartment state has to be set before Start, or it cannot be changed.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waiting here guarantees _ui is assigned before Do calls Send.
            ready.Wait();
            Environment.SetEnvironmentVariable("DISPLAY", display);
        }
    }

    /// <summary>The bridge pipe, the add-in's start, the connector's "already running", the worker's start and the host's.</summary>
    [Collection("settings dir")]
    public sealed class BridgeTests : IDisposable
    {
        /// <summary>
        /// A unique name keeps this test's server apart from any other bridge pipe.
        /// </summary>
        readonly string _pipe = "swassistant-test-" + Guid.NewGuid().ToString("N");
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "swa-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Read when the fields are initialized, before the constructor overwrites them, so Dispose
        /// can restore the outer values.
        /// </summary>
        readonly string[] _before = { Environment.GetEnvironmentVariable("SWASSISTANT_PIPE"), Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR") };

        public BridgeTests()
        {
            Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", _pipe);
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", _dir);   // no licence
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", _before[0]);
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", _before[1]);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Bridge_answers_hello_tools_a_refused_call_and_an_unknown_method_over_its_pipe()
        {
            // The bridge is built inside Ui.Do so it is created on the STA UI thread, while Start
            // and the pipe client run on the test thread.
            var bridge = Ui.Do(() => new BridgeServer(new ToolHost(new StandInApp(), ToolCatalog.All()), new MainThread()));
            bridge.Start();
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    // Requests go out as single lines flushed at once, and each reply is read back
                    // as exactly one line of JSON.
                    var w = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                    var r = new StreamReader(pipe);
                    Func<string, Dictionary<string, object>> ask = line => { w.WriteLine(line); return Json.ParseObject(r.ReadLine()); };
                    // Casting the "result" member fails if the reply carries "error" instead.
                    Func<string, Dictionary<string, object>> result = line => (Dictionary<string, object>)ask(line)["result"];

                    Assert.Equal("30.0.0", result("{\"id\":1,\"method\":\"hello\"}")["solidworks_revision"]);
                    var tools = ((System.Collections.IEnumerable)result("{\"id\":2,\"method\":\"list_tools\"}")["tools"]).Cast<Dictionary<string, object>>().ToList();
                    Assert.Contains(tools, t => (string)t["name"] == "get_status");
                    // The call is approved, yet with no licence in the empty settings folder the
                    // tool still comes back as an error result, not a protocol error.
                    var call = result("{\"id\":3,\"method\":\"call_tool\",\"params\":{\"name\":\"get_status\",\"arguments\":{},\"approval\":\"approved\"}}");
                    Assert.Equal(true, call["isError"]);
                    Assert.StartsWith("LICENSE: No active license.", (string)(((System.Collections.IEnumerable)call["content"]).Cast<Dictionary<string, object>>().First())["text"]);
                    // An unknown method gets a top-level "error" string echoing the request id,
                    // with no "result" member.
                    var unknown = ask("{\"id\":4,\"method\":\"list_tool\"}");
                    Assert.Equal((4, "Unknown method 'list_tool'."), (Convert.ToInt32(unknown["id"]), (string)unknown["error"]));
                }
            }
            finally { bridge.Dispose(); }
        }

        [Fact]
        public void AddIn_start_serves_the_bridge_that_the_connector_sees_until_it_disconnects()
        {
            // Binds the connector's private static check to a delegate through reflection, so it
            // is called exactly as the connector calls it.
            var served = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), Assembly.Load("SwAssistant.Connector")
                .GetType("SwAssistant.Connector.Program").GetMethod("BridgeAlreadyServed", BindingFlags.NonPublic | BindingFlags.Static));
            Assert.False(served());
            var addIn = new SwAssistantAddIn();
            // ConnectToSW runs on the UI thread with cookie 1. The bridge must be visible right
            // after it returns and gone after DisconnectFromSW.
            Assert.True(Ui.Do(() => addIn.ConnectToSW(new StandInApp(), 1)));
            Assert.True(served());
            Ui.Do(() => addIn.DisconnectFromSW());
            Assert.False(served());
        }

        [Fact]
        public void HostProcess_starts_the_built_host_whose_page_answers_until_it_is_disposed()
        {
            // BaseDirectory ends in bin/<configuration>/<framework>/, so ".." gives
            // bin/<configuration>. Its last segment, for example Debug, then selects the host
            // built with the same configuration.
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));   // tests/SwAssistant.AddIn.Tests/bin/<configuration>
            var dll = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "001_SwAssistantHost", "bin", Path.GetFileName(bin), "net10.0", "SwAssistant.Host.dll"));
            Assert.True(File.Exists(dll), dll + " is missing: dotnet build SwAssistant.sln builds it");
            // Binding port 0 makes the OS choose a free loopback port. The listener is stopped so
            // the host can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string[] was = { Environment.GetEnvironmentVariable("SWASSISTANT_HOST"), Environment.GetEnvironmentVariable("SWASSISTANT_PORT") };
            Environment.SetEnvironmentVariable("SWASSISTANT_HOST", dll);
            Environment.SetEnvironmentVariable("SWASSISTANT_PORT", port.ToString());
            try
            {
                var host = new HostProcess();
                try
                {
                    string page = null;
                    // Polls for up to 30 seconds, waiting 200 ms after each WebException while the
                    // host is still starting. Proxy is null so the loopback request goes directly
                    // to the host.
                    for (var until = DateTime.UtcNow.AddSeconds(30); page == null && DateTime.UtcNow < until; )
                        try { page = new WebClient { Proxy = null }.DownloadString(host.Url); } catch (WebException) { Thread.Sleep(200); }
                    Assert.Contains("<title>Assistant</title>", page);
                }
                finally { host.Dispose(); }
                // After Dispose the host must stop answering within 5 seconds.
                Assert.True(SpinWait.SpinUntil(() => !host.IsUp, 5000), "the host still answers after Dispose");
            }
            finally
            {
                Environment.SetEnvironmentVariable("SWASSISTANT_HOST", was[0]);
                Environment.SetEnvironmentVariable("SWASSISTANT_PORT", was[1]);
            }
        }

        [Fact]
        public void Worker_start_says_failed_when_SOLIDWORKS_cannot_be_had()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SwAssistant.Worker.exe");
            // Runs the worker under mono with this test's pipe and this process as its parent.
            // With no SOLIDWORKS to reach, it must print a "failed: " line and exit with code 1
            // within 10 seconds.
            using (var worker = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --pipe " + _pipe + " --parent " + Process.GetCurrentProcess().Id)
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.StartsWith("failed: ", worker.StandardOutput.ReadLine());
                Assert.True(worker.WaitForExit(10000));
                Assert.Equal(1, worker.ExitCode);
            }
        }
    }
}
