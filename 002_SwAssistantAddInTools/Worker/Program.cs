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
    /// "ready" (or "failed: why") and ends when its parent ends.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Environment.SetEnvironmentVariable("SWASSISTANT_PIPE", args[Array.IndexOf(args, "--pipe") + 1]);
            var parent = Process.GetProcessById(int.Parse(args[Array.IndexOf(args, "--parent") + 1]));
            ISldWorks sw;
            try { sw = (ISldWorks)Activator.CreateInstance(Type.GetTypeFromProgID("SldWorks.Application", true)); }
            catch (Exception e) { Console.WriteLine("failed: " + e.Message); return 1; }

            var main = new MainThread();
            var tools = new ToolHost(sw, ToolCatalog.All()) { OnMain = f => main.Invoke(f), PostToMain = a => main.Post(a) };
            using (var bridge = new BridgeServer(tools, main))
            {
                bridge.Start();
                Console.WriteLine("ready");
                // Polled: under Mono WaitForExit returns at once for a process this one did not start.
                new Thread(() => { while (!parent.HasExited) Thread.Sleep(1000); main.Post(Application.ExitThread); }) { IsBackground = true }.Start();
                Application.Run();
            }
            return 0;
        }
    }
}
