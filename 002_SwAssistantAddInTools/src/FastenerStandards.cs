using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// The table a hole gets its DIMENSIONS from. These are the common metric sizes: screws to
    /// ISO 4762, ISO 7380 and ISO 10642, nuts to ISO 4032 and washers to ISO 7089. Inch sizes
    /// are absent.
    /// </summary>
    internal static class FastenerStandards
    {
        internal sealed class Thread
        {
            public string Size; public double D, Pitch, TapDrill, Minor, ClearFine, ClearNormal, ClearCoarse;
        }

        private static Thread T(string size, double d, double p, double tap, double minor, double fine, double normal, double coarse) =>
            new Thread { Size = size, D = d, Pitch = p, TapDrill = tap, Minor = minor, ClearFine = fine, ClearNormal = normal, ClearCoarse = coarse };

        /// <summary>
        /// These rows are ascending by size, and FromHole relies on that order: OrderBy is stable,
        /// so on a tie the smaller thread wins. Size strings must match the dictionary keys below
        /// exactly.
        /// </summary>
        public static readonly Thread[] Threads =
        {
            // size, nominal diameter, pitch, tap drill, minor diameter, clearance fine / normal / coarse
            T("M1.6", 1.6, .35, 1.25, 1.221, 1.70, 1.80, 2.00),
            T("M2",   2.0, .40, 1.60, 1.567, 2.20, 2.40, 2.60),
            T("M2.5", 2.5, .45, 2.05, 2.013, 2.70, 2.90, 3.10),
            T("M3",   3.0, .50, 2.50, 2.459, 3.20, 3.40, 3.60),
            T("M4",   4.0, .70, 3.30, 3.242, 4.30, 4.50, 4.80),
            T("M5",   5.0, .80, 4.20, 4.134, 5.30, 5.50, 5.80),
            T("M6",   6.0,1.00, 5.00, 4.917, 6.40, 6.60, 7.00),
            T("M8",   8.0,1.25, 6.80, 6.647, 8.40, 9.00, 10.0),
            T("M10", 10.0,1.50, 8.50, 8.376,10.50,11.00, 12.0),
            T("M12", 12.0,1.75,10.20,10.106,13.00,13.50, 14.5)
        };

        /// <summary>
        /// A screw head: Dk is the head DIAMETER, K its height, S the key size and T the key depth.
        /// The length range is underneath the head.
        /// </summary>
        internal sealed class Head
        {
            public double Dk, K, S, T, MinLength, MaxLength;
        }

        private static Head H(double dk, double k, double s, double t, double min, double max) =>
            new Head { Dk = dk, K = k, S = s, T = t, MinLength = min, MaxLength = max };

        /// <summary>
        /// This table covers all ten sizes. ButtonHead and Countersunk start at M3, so
        /// HeadsOf(type)[size] throws KeyNotFoundException for M1.6 to M2.5 with those types.
        /// </summary>
        public static readonly Dictionary<string, Head> SocketHead = new Dictionary<string, Head>
        { // Dk, K, S (hex key), T (key depth), L range
            { "M1.6",  H(3.0 , 1.6 , 1.5 , 0.70, 2.5 , 16)  },
            { "M2",    H(3.8 , 2.0 , 1.5 , 1.00, 3    , 20) },
            { "M2.5",  H(4.5 , 2.5 , 2   , 1.10, 4    , 25) },
            { "M3",    H(5.5 , 3.0 , 2.5 , 1.30, 5    , 30) },
            { "M4",    H(7.0 , 4.0 , 3   , 2.00, 6    , 40) },
            { "M5",    H(8.5 , 5.0 , 4   , 2.50, 8    , 50) },
            { "M6",    H(10  , 6.0 , 5   , 3.00, 10   , 60) },
            { "M8",    H(13  , 8.0 , 6   , 4.00, 12   , 80) },
            { "M10",   H(16  ,10.0 , 8   , 5.00, 16   , 100) },
            { "M12",   H(18  ,12.0 ,10   , 6.00, 20   , 120) }
        };

        /// <summary>ISO 7380 button heads.</summary>
        public static readonly Dictionary<string, Head> ButtonHead = new Dictionary<string, Head>
        {
            { "M3",  H(5.7 , 1.65, 2 , 1.04, 6, 12) },
            { "M4",  H(7.6 , 2.20, 2.5, 1.30, 6, 20) },
            { "M5",  H(9.5 , 2.75, 3 , 1.56, 8, 30) },
            { "M6",  H(10.5, 3.30, 4 , 2.08, 10, 30) },
            { "M8",  H(14  , 4.40, 5 , 2.60, 10, 40) },
            { "M10", H(17.5, 5.50, 6 , 3.12, 16, 40) },
            { "M12", H(21  , 6.60, 8 , 4.16, 20, 50) }
        };

        /// <summary>
        /// ISO 10642, a head that sits in a countersink.
        /// </summary>
        public static readonly Dictionary<string, Head> Countersunk = new Dictionary<string, Head>
        {
            { "M3",  H(6.72 , 1.86 , 2 , 1.10, 8, 30) },
            { "M4",  H(8.96 , 2.48 , 2.5, 1.50, 8, 40) },
            { "M5",  H(11.2 , 3.10 , 3 , 1.90, 8, 50) },
            { "M6",  H(13.44, 3.72 , 4 , 2.20, 8, 60) },
            { "M8",  H(17.92, 4.96 , 5 , 3.00, 10, 80) },
            { "M10", H(22.4 , 6.20 , 6 , 3.60, 12,100) },
            { "M12", H(26.88, 7.44 , 8 , 4.30, 20,100) }
        };

        /// <summary>
        /// Any other value, null included, falls to socket heads, and Standard and Description
        /// follow the same rule.
        /// </summary>
        public static Dictionary<string, Head> HeadsOf(string type)
        {
            switch (type)
            {
                case "button_head": return ButtonHead;
                case "countersunk": return Countersunk;
                default: return SocketHead;
            }
        }

        /// <summary>
        /// Invariant culture keeps a period as the decimal separator on any locale. 6.6 gives
        /// "6.6", 10 gives "10" and 2.456 gives "2.46".
        /// </summary>
        public static string Mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        public static string Standard(string type)
        {
            switch (type)
            {
                case "button_head": return "ISO 7380";
                case "countersunk": return "ISO 10642";
                default: return "ISO 4762";
            }
        }

        public static string Description(string type)
        {
            switch (type)
            {
                case "button_head": return "Button head screw";
                case "countersunk": return "Countersunk head screw";
                default: return "Socket head cap screw";
            }
        }

        /// <summary>The standard lengths a screw is offered in.</summary>
        public static readonly double[] Lengths = { 2.5, 3, 4, 5, 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 80, 90, 100, 110, 120 };

        /// <summary>
        /// These are the keys that HeadsOf, Standard and Description switch on.
        /// </summary>
        public static readonly string[] Types = { "socket_head", "button_head", "countersunk" };

        /// <summary>A size like "M12", or "12X200" from a fastener's own name, to its row.</summary>
        public static Thread Find(string size)
        {
            if (string.IsNullOrWhiteSpace(size)) return null;
            // " m12x200 " becomes "M12X200", then "M12". The match is exact, so "M2.0" finds no
            // row and null is returned.
            var s = size.Trim().ToUpperInvariant();
            if (!s.StartsWith("M")) s = "M" + s;
            var x = s.IndexOf('X');
            if (x > 0) s = s.Substring(0, x);
            return Threads.FirstOrDefault(t => t.Size == s);
        }

        /// <summary>
        /// The thread a hole of this diameter belongs to. A tapped hole reads near the tap drill,
        /// the minor or the nominal diameter; a clearance hole falls within the fine to coarse
        /// clearance range. When both readings fit, preferTapped chooses between them, and the
        /// caller is told which reading it got.
        /// </summary>
        public static (Thread size, bool tapped)? FromHole(double diameter, bool preferTapped)
        {
            // A hole reads as tapped within 0.08 of the tap drill or minor diameter, or within
            // 0.03 of nominal. The nearest of the three ranks the rows.
            var bore = Threads.Where(t => Math.Abs(diameter - t.TapDrill) <= .08 || Math.Abs(diameter - t.Minor) <= .08 || Math.Abs(diameter - t.D) <= .03)
                              .OrderBy(t => Math.Min(Math.Abs(diameter - t.TapDrill), Math.Min(Math.Abs(diameter - t.Minor), Math.Abs(diameter - t.D))))
                              .FirstOrDefault();
            // Clearance runs from 0.05 under fine to 0.10 over coarse. It must also be more than
            // 0.03 over nominal, so a nominal-size bore is not read as clearance. The nearest
            // normal clearance wins.
            var through = Threads.Where(t => diameter >= t.ClearFine - .05 && diameter <= t.ClearCoarse + .10 && diameter > t.D + .03)
                              .OrderBy(t => Math.Abs(diameter - t.ClearNormal))
                              .FirstOrDefault();

            // For example, 6.6 is within 0.047 of the M8 minor diameter and also inside the M6
            // clearance range. So it returns (M8, true) or (M6, false), depending on preferTapped.
            if (bore != null && through != null) return preferTapped ? (bore, true) : (through, false);
            if (bore != null) return (bore, true);
            if (through != null) return (through, false);
            return null;
        }

        /// <summary>
        /// The shortest standard length that is AT LEAST the one we wanted. When the wanted length
        /// is longer than the head can be made, the longest real one is used and the fact is said
        /// in the note.
        /// </summary>
        public static double StandardLength(string type, string size, double wanted, out string note)
        {
            note = null;
            // This throws KeyNotFoundException for a size the head table lacks.
            var h = HeadsOf(type)[size];
            // The 1e-6 slack keeps table values from missing on rounding. Lengths is ascending, so
            // the first match is the shortest.
            var range = Lengths.Where(l => l >= h.MinLength - 1e-6 && l <= h.MaxLength + 1e-6).ToList();
            var up = range.FirstOrDefault(l => l >= wanted - 1e-6);
            // FirstOrDefault gives 0 when no length reaches wanted, and every length is positive,
            // so 0 means wanted is too long. A wanted length under the minimum returns the
            // minimum. For example, M3 socket runs from 5 to 30, so 23 gives 25.
            if (up > 0) return up;

            note = $"{Standard(type)} {size} goes up to {h.MaxLength:0.#} mm; {wanted:0.#} mm was wanted";
            // For example, an M3 socket head with 40 wanted returns 30 along with the note.
            return range.Last();
        }

        /// <summary>
        /// The longest standard length AT OR BELOW the limit, or 0 when none fits.
        /// </summary>
        public static double StandardLengthDown(string type, string size, double limit)
        {
            var h = HeadsOf(type)[size];
            // DefaultIfEmpty keeps Max from throwing when nothing fits. For example, with an M3
            // socket head a limit of 23 gives 22 and a limit of 4 gives 0.
            return Lengths.Where(l => l >= h.MinLength - 1e-6 && l <= h.MaxLength + 1e-6 && l <= limit + 1e-6).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// The nut and washer tables use the same size keys as Threads.
        /// </summary>
        internal sealed class Nut { public double S, M; }
        internal sealed class Washer { public double D1, D2, H; }

        /// <summary>ISO 4032 hex nuts for the same sizes (S A/F, M height).</summary>
        public static readonly Dictionary<string, Nut> HexNut = new Dictionary<string, Nut>
        {
            { "M1.6", new Nut { S = 3.2,  M = 1.30 } },
            { "M2",   new Nut { S = 4.0,  M = 1.60 } },
            { "M2.5", new Nut { S = 5.0,  M = 2.00 } },
            { "M3",   new Nut { S = 5.5,  M = 2.40 } },
            { "M4",   new Nut { S = 7.0,  M = 3.20 } },
            { "M5",   new Nut { S = 8.0,  M = 4.70 } },
            { "M6",   new Nut { S = 10,   M = 5.20 } },
            { "M8",   new Nut { S = 13,   M = 6.80 } },
            { "M10",  new Nut { S = 16,   M = 8.40 } },
            { "M12",  new Nut { S = 18,   M = 10.8 } }
        };

        /// <summary>ISO 7089 plain washers, normal series: bolt hole D1, O.D. D2, thickness H.</summary>
        public static readonly Dictionary<string, Washer> PlainWasher = new Dictionary<string, Washer>
        {
            { "M1.6", new Washer { D1 = 1.7,  D2 = 4,  H = 0.30 } },
            { "M2",   new Washer { D1 = 2.2,  D2 = 5,  H = 0.30 } },
            { "M2.5", new Washer { D1 = 2.7,  D2 = 6,  H = 0.50 } },
            { "M3",   new Washer { D1 = 3.2,  D2 = 7,  H = 0.50 } },
            { "M4",   new Washer { D1 = 4.3,  D2 = 9,  H = 0.80 } },
            { "M5",   new Washer { D1 = 5.3,  D2 = 10, H = 1.00 } },
            { "M6",   new Washer { D1 = 6.4,  D2 = 12, H = 1.60 } },
            { "M8",   new Washer { D1 = 8.4,  D2 = 16, H = 1.60 } },
            { "M10",  new Washer { D1 = 10.5, D2 = 20, H = 2.00 } },
            { "M12",  new Washer { D1 = 13,   D2 = 24, H = 2.50 } }
        };
    }
}
