using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Picks A-series sheet formats so their names agree with the sheet's size and orientation.
    /// </summary>
    internal static class SheetFormats
    {
        /// <summary>
        /// Sizes are in metres, with the long side first; PaperKey sorts its input to match.
        /// </summary>
        private static readonly (string Key, double W, double H)[] Sizes =
        {
            ("a4", 0.297, 0.210), ("a3", 0.420, 0.297), ("a2", 0.594, 0.420),
            ("a1", 0.841, 0.594), ("a0", 1.189, 0.841)
        };

        /// <summary>a4, a3... for A-series sheets; null otherwise.</summary>
        public static string PaperKey(double w, double h)
        {
            var big = Math.Max(w, h);
            var small = Math.Min(w, h);
            // Allows 6 mm either way, in either orientation. For example, 0.210 x 0.297 and 0.299
            // x 0.211 both give "a4". With no match, the default tuple's Key is null.
            return Sizes.FirstOrDefault(s => Math.Abs(s.W - big) < 0.006 && Math.Abs(s.H - small) < 0.006).Key;
        }

        /// <summary>SOLIDWORKS resolves a sheet format by NAME: an A4 sheet drawn in
        /// landscape keeps the "- portrait" format it was issued with and squashes the
        /// whole title block into the top corner. The name is not independent of the
        /// geometry, so candidates must follow it.</summary>
        public static string[] Candidates(string key, double w, double h)
        {
            // A square sheet counts as landscape.
            var landscape = w >= h;
            // A4's landscape format is the odd one out: it is named "A4 landscape" for
            // the SHEET's orientation, while the others choose "iso"/"landscape"/
            // "portrait" by the format's own proportions.
            if (key == "a4")
                return landscape ? new[] { "a4 - landscape" } : new[] { "a4 - iso", "a4 - portrait" };
            // "landscape" is never offered for a portrait sheet.
            return landscape ? new[] { key + " - iso", key + " - landscape" }
                             : new[] { key + " - portrait" };
        }

        /// <summary>True when a sheet carries a format whose orientation contradicts the
        /// sheet's own geometry. Such a title block does not fit: it is drawn across
        /// the sheet head-on and the views inherit its origin. The sheet itself says
        /// which orientation belongs.</summary>
        public static bool WrongOrientation(string format, double w, double h)
        {
            if (string.IsNullOrEmpty(format)) return false;
            var key = PaperKey(w, h);
            var name = Path.GetFileNameWithoutExtension(format).ToLowerInvariant();
            // Formats not named "<key> - ..." are never flagged, so custom formats stay untouched.
            if (key == null || !name.StartsWith(key + " - ")) return false;
            // For example, a 0.297 x 0.210 sheet with "A4 - Portrait.slddrt" becomes "a4 -
            // portrait". The only candidate is "a4 - landscape", so this returns true.
            return new[] { " - iso", " - landscape", " - portrait" }.Any(s => name == key + s)
                && !Candidates(key, w, h).Contains(name);
        }

        /// <summary>The .slddrt for this sheet - of matching orientation - or null.</summary>
        public static string Resolve(ToolContext ctx, double w, double h)
        {
            var set = ctx.Settings.SheetFormat;
            // A configured format that exists is used for every sheet, whatever its size or
            // orientation.
            if (!string.IsNullOrWhiteSpace(set) && File.Exists(set)) return set;

            var key = PaperKey(w, h);
            if (key == null) return null;
            // Semicolon-separated list. Empty entries are dropped.
            var dirs = (ctx.App.GetUserPreferenceStringValue(7) ?? "")
                .Split(';').Where(f => f.Length > 0).ToList();
            foreach (var root in new[] { @"C:\ProgramData\SolidWorks" })
                if (Directory.Exists(root))
                    dirs.AddRange(Directory.GetDirectories(root, "SOLIDWORKS *").OrderByDescending(x => x).Select(x => Path.Combine(x, "lang", "english", "sheetformat")));
            // Candidate order outranks directory order: each name is searched in every directory
            // before the next name is tried.
            foreach (var name in Candidates(key, w, h))
                foreach (var d in dirs.Where(Directory.Exists))
                {
                    var f = Path.Combine(d, name + ".slddrt");
                    if (File.Exists(f)) return f;
                }
            return null;
        }

        /// <summary>Gives a template-less sheet a format so annotations are permitted.
        /// Returns the format applied, or null if the sheet already had one.</summary>
        public static string Ensure(ToolContext ctx, DrawingDoc drw)
        {
            var sh = (Sheet)drw.GetCurrentSheet();
            var current = sh.GetTemplateName();
            // A template name pointing at a missing file counts as no format and gets replaced.
            if (!string.IsNullOrEmpty(current) && File.Exists(current)) return null;

            var p = U.Arr(sh.GetProperties2());
            // p[5] and p[6] are the width and height given to Resolve and SetupSheet5, so the
            // sheet keeps its current size under the user-defined paper size.
            var format = Resolve(ctx, p[5], p[6]) ?? throw new ToolException(
                "No sheet format found - set the company sheet format (.slddrt) in SydaVik Settings.");
            if (!drw.SetupSheet5(sh.GetName(), (int)p[0], (int)swDwgPaperSizes_e.swDwgPapersUserDefined, p[2], p[3], p[4] != 0, format, p[5], p[6], "", false))
                throw new ToolException("SOLIDWORKS rejected the sheet format " + format + ".");
            return format;
        }

        /// <summary>Sets what a standardised drawing demands, ignoring what the
        /// machine's user preferences dictate.</summary>
        public static void ApplyStandard(ModelDoc2 doc)
        {
            var x = doc.Extension;
            x.SetUserPreferenceInteger(13, 0, 2);
            x.SetUserPreferenceInteger(263, 0, 5);
            x.SetUserPreferenceInteger(49, 0, 2);
            // Only the last two settings tolerate exceptions; a failure in the first three
            // propagates.
            try { x.SetUserPreferenceInteger(582, 0, 4); } catch { }
            foreach (var sw in new[] { swUserPreferenceOption_e.swDetailingDiameterDimension, swUserPreferenceOption_e.swDetailingRadiusDimension, swUserPreferenceOption_e.swDetailingHoleDimension })
                try { x.SetUserPreferenceInteger(372, (int)sw, 2); } catch { }
        }
    }
}
