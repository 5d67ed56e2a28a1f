using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SwAssistant.Connector")]
[assembly: InternalsVisibleTo("SwAssistant.Worker")]

namespace SwAssistant.AddIn
{
    /// <summary>
    /// Starts the assistant host (SwAssistant.Host) beside the add-in, or the program named by
    /// SWASSISTANT_HOST (an .exe, or a .dll run with dotnet), unless a host already answers on the
    /// page's port (SWASSISTANT_PORT, default 5173). Ends the host it started on Dispose.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        readonly Process _process;

        public static int Port => int.TryParse(Environment.GetEnvironmentVariable("SWASSISTANT_PORT"), out var p) ? p : 5173;

        /// <summary>The address of the host's page.</summary>
        public string Url => $"http://127.0.0.1:{Port}/";

        public HostProcess()
        {
            if (IsUp) return;
            string path = Environment.GetEnvironmentVariable("SWASSISTANT_HOST");
            if (String.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(HostProcess).Assembly.Location), "SwAssistant.Host.exe");
            if (!File.Exists(path)) return;
            var psi = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("dotnet", "\"" + path + "\"") : new ProcessStartInfo(path);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            _process = Process.Start(psi);
        }

        /// <summary>True while something accepts connections on the page's port.</summary>
        public bool IsUp
        {
            get
            {
                try { using (var c = new TcpClient()) return c.ConnectAsync("127.0.0.1", Port).Wait(300) && c.Connected; }
                catch { return false; }
            }
        }

        public void Dispose()
        {
            try { if (_process != null && !_process.HasExited) _process.Kill(); } catch { }
            _process?.Dispose();
        }
    }
}
