/*
 * Replaces drawing-symbol characters in text with bracketed tags through one lookup table, copying
 * the string only once a mapped character appears; otherwise the input comes back unchanged.
 */
using System.Collections.Generic;

namespace SwAssistant.AddIn.Tools
{
    internal static class SwSymbols
    {
        // Hole, modifier and geometric-tolerance glyphs mapped to short tags.
        // Glyphs not listed here stay as raw text.
        static readonly Dictionary<char, string> Codes = new Dictionary<char, string>
        {
            { '↧', "<HOLE-DEPTH>" }, { '↓', "<HOLE-DEPTH>" },
            { '⌴', "<HOLE-SPOT>" }, { '⌵', "<HOLE-SINK>" },
            { '⌀', "<MOD-DIAM>" }, { 'Ø', "<MOD-DIAM>" }, { 'ø', "<MOD-DIAM>" },
            { '℄', "<MOD-CL>" }, { 'Ⓜ', "<MOD-MMC>" }, { 'Ⓛ', "<MOD-LMC>" },
            { 'Ⓟ', "<MOD-PTZ>" }, { 'Ⓕ', "<MOD-FREES>" }, { 'Ⓢ', "<MOD-FMC>" },
            { 'Ⓔ', "<ITOL-E>" },
            { '⌖', "<IGTOL-POSI>" }, { '⏥', "<IGTOL-FLAT>" }, { '⏤', "<IGTOL-STRAIGHT>" },
            { '○', "<IGTOL-CIRC>" }, { '⌭', "<IGTOL-CYL>" }, { '⌒', "<IGTOL-LPROF>" },
            { '⌓', "<IGTOL-SPROF>" }, { '∥', "<IGTOL-PARA>" }, { '⊥', "<IGTOL-PERP>" },
            { '∠', "<IGTOL-ANGULAR>" }, { '◎', "<IGTOL-CONC>" }, { '⌯', "<IGTOL-SYMMETRY>" },
            { '↗', "<IGTOL-SRUN>" }, { '⌰', "<IGTOL-TRUN>" },
        };

        /// <summary>Symbol glyphs become short <CODE> tags in add-in reply text.</summary>
        public static string Encode(string text)
        {
            // Null yields an empty string, so callers never get null back; an empty string is
            // returned as is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            System.Text.StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                string code;
                if (Codes.TryGetValue(text[i], out code))
                {
                    // The builder is made lazily at the first mapped character and seeded with the
                    // i characters before it, so "Ø10" becomes "<MOD-DIAM>10".
                    if (sb == null) sb = new System.Text.StringBuilder(text, 0, i, text.Length + 16);
                    sb.Append(code);
                }
                else if (sb != null) sb.Append(text[i]);
            }
            // With no mapped character, the original instance is returned without any copy.
            return sb != null ? sb.ToString() : text;
        }
    }
}
