using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// A development-only split stopwatch, gated by the SYDAVIK_TIMING
    /// environment variable (set "1"). Records and logs nothing when off.
    /// </summary>
    internal sealed class StepClock
    {
        /// <summary>
        /// Read once per process, so setting the variable after startup changes nothing.
        /// </summary>
        private static readonly bool On =
            Environment.GetEnvironmentVariable("SYDAVIK_TIMING") == "1";
        private readonly string _what;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly List<string> _parts = new List<string>();

        /// <summary>True when SYDAVIK_TIMING=1.</summary>
        public static bool Enabled => On;

        public StepClock(string what) { _what = what; }

        /// <summary>The recorded splits, e.g. "read 12, parse 218".</summary>
        public string Summary => string.Join(", ", _parts);

        public void Mark(string part)
        {
            if (!On) return;
            _parts.Add($"{part} {_watch.ElapsedMilliseconds}");
            // Restarting makes each split the time since the previous mark or construction, not a
            // running total.
            _watch.Restart();
        }

        public void Done()
        {
            // Nothing is logged when no split was recorded.
            if (!On || _parts.Count == 0) return;
            Log.Info($"timing {_what} (ms): {string.Join(", ", _parts)}");
        }
    }
}
