/*
 * Turns tool arguments into SOLIDWORKS colour and line-format codes, and turns codes back into
 * names. Ref accepts a colour name or an [r,g,b] triple and packs it into one integer, and FromRef
 * unpacks such an integer. Style and Width look names up in fixed tables, and StyleName and
 * WidthName do the reverse lookup for reporting. Names, Schema and the StyleNames and WidthNames
 * properties expose the accepted choices. Unknown or malformed input raises ToolException listing
 * the valid choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // ---- Named colours and line formats ----------

    internal static class Rgb
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Red" and "RED" both match; grey and gray are
        /// aliases with the same triple.
        /// </summary>
        public static readonly Dictionary<string, int[]> Names = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", new[] { 200, 20, 20 } }, { "orange", new[] { 255, 120, 0 } },
            { "yellow", new[] { 255, 213, 0 } }, { "green", new[] { 0, 155, 72 } },
            { "blue", new[] { 0, 70, 173 } }, { "white", new[] { 255, 255, 255 } },
            { "black", new[] { 0, 0, 0 } }, { "grey", new[] { 128, 128, 128 } },
            { "gray", new[] { 128, 128, 128 } }, { "silver", new[] { 192, 192, 192 } },
            { "purple", new[] { 128, 0, 128 } }, { "brown", new[] { 120, 72, 30 } },
            { "cyan", new[] { 0, 180, 200 } }, { "pink", new[] { 255, 105, 180 } },
            { "magenta", new[] { 255, 0, 255 } }
        };
        /// <summary>
        /// Argument schema for a colour: either a string name or a list of numbers, matching the
        /// two forms Ref accepts.
        /// </summary>
        public static readonly object Schema = new Dictionary<string, object>
        {
            { "description", "A colour name (red, orange, yellow, green, blue, white, black, grey, cyan, magenta, ...) or [r,g,b] with 0-255 each." },
            { "anyOf", new object[] { new Dictionary<string, object> { { "type", "string" } }, S.Arr(S.Num(""), "r, g, b") } }
        };

        // COLORREF value: red in the low byte.
        public static int? Ref(Args a, string key = "color")
        {
            // A missing key yields null, so callers can leave the colour unchanged; a key that is
            // present but invalid throws instead.
            if (!a.Has(key)) return null;
            int[] rgb;
            var name = a.Raw[key] as string;
            if (name != null)
            {
                int[] found;
                // Surrounding whitespace is trimmed before the lookup, so " blue " matches.
                if (!Names.TryGetValue(name.Trim(), out found))
                    throw new ToolException("Unknown colour '" + name + "'. Use one of: " + string.Join(", ", Names.Keys.Distinct()) + ", or [r,g,b].");
                rgb = found;
            }
            else
            {
                var vec = a.Vec(key, null) ?? throw new ToolException(key + " is a name or [r,g,b].");
                // Components are range-checked before rounding, so 254.6 passes and becomes 255
                // while 255.2 is rejected.
                if (vec.Length != 3 || vec.Any(c => c < 0 || c > 255))
                    throw new ToolException(key + " [r,g,b] needs three numbers from 0 to 255.");
                rgb = vec.Select(c => (int)Math.Round(c)).ToArray();
            }
            // Worked example: orange (255,120,0) gives 255 | 120<<8 | 0<<16 = 255 + 30720 = 30975.
            return rgb[0] | (rgb[1] << 8) | (rgb[2] << 16);
        }

        /// <summary>
        /// Inverse of Ref: 30975 gives 30975 &amp; 0xFF = 255, (30975 &gt;&gt; 8) &amp; 0xFF = 120
        /// and (30975 &gt;&gt; 16) &amp; 0xFF = 0, so the result is [255,120,0].
        /// </summary>
        public static int[] FromRef(int c) { return new[] { c & 0xFF, (c >> 8) & 0xFF, (c >> 16) & 0xFF }; }

        // Line style and thickness names.
        private static readonly Dictionary<string, int> Styles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "continuous", 0 }, { "hidden", 1 },
            { "phantom", 2 },
            { "chain", 3 }, { "center", 4 },
            { "stitch", 5 }, { "chain_thick", 6 },
            { "default", 7 }
        };
        private static readonly Dictionary<string, int> Widths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "thin", 0 }, { "normal", 1 },
            { "thick", 2 }, { "thick2", 3 },
            { "thick3", 4 }, { "thick4", 5 },
            { "thick5", 6 }, { "thick6", 7 },
            { "layer", 9 }
        };
        public static string[] StyleNames { get { return Styles.Keys.ToArray(); } }
        public static string[] WidthNames { get { return Widths.Keys.ToArray(); } }

        /// <summary>
        /// Follows the same null-on-missing rule as Ref; the name is matched case-insensitively,
        /// and the error lists every accepted name.
        /// </summary>
        public static int? Style(Args a, string key = "style")
        {
            if (!a.Has(key)) return null;
            int v;
            if (!Styles.TryGetValue(a.Str(key, null), out v)) throw new ToolException("Unknown line style '" + a.Str(key, null) + "': " + string.Join(", ", Styles.Keys) + ".");
            return v;
        }

        public static int? Width(Args a, string key = "width")
        {
            if (!a.Has(key)) return null;
            int v;
            if (!Widths.TryGetValue(a.Str(key, null), out v)) throw new ToolException("Unknown line width '" + a.Str(key, null) + "': " + string.Join(", ", Widths.Keys) + ".");
            return v;
        }

        /// <summary>
        /// Reverse lookup for display; each table value is unique, so the match is exact, and an
        /// unlisted code falls back to its digits (WidthName(8) returns "8", WidthName(9) returns
        /// "layer").
        /// </summary>
        public static string StyleName(int s) { var kv = Styles.FirstOrDefault(p => p.Value == s); return kv.Key ?? s.ToString(); }
        public static string WidthName(int w) { var kv = Widths.FirstOrDefault(p => p.Value == w); return kv.Key ?? w.ToString(); }
    }
}
