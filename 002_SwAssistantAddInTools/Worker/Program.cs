using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;

namespace SwAssistant.Worker
{
    /// <summary>
    /// The background worker the host's WorkerEngine starts: <c>SwAssistant.Worker.exe --pipe NAME --parent PID</c>.
    /// It starts its own SOLIDWORKS as a COM client, serves the tools on the pipe NAME, prints
    /// "ready" (or "failed: why") and ends when its parent ends or the host sets its stop event.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string pipe = args[Array.IndexOf(args, "--pipe") + 1];
            Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", pipe);
            var parent = Process.GetProcessById(int.Parse(args[Array.IndexOf(args, "--parent") + 1]));
            ISldWorks sw;
            try { sw = (ISldWorks)Activator.CreateInstance(Type.GetTypeFromProgID("SldWorks.Application", true)); }
            catch (Exception e) { Console.WriteLine("failed: " + e.Message); return 1; }

            var main = new MainThread();
            var tools = new ToolHost(sw, ToolCatalog.All()) { OnMain = f => main.Invoke(f), PostToMain = a => main.Post(a) };
            // The host's WorkerEngine sets this to stop it; under Mono the event is this process's own, and the host waits and kills.
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\MightyCad.Worker.Stop." + pipe))
            using (var bridge = new BridgeServer(tools, main))
            {
                bridge.Start();
                Console.WriteLine("ready");
                // Polled: under Mono WaitForExit returns at once for a process this one did not start.
                new Thread(() => { while (!parent.HasExited && !stop.WaitOne(1000)) { } main.Post(Application.ExitThread); }) { IsBackground = true }.Start();
                Application.Run();
            }
            return 0;
        }
    }
}
