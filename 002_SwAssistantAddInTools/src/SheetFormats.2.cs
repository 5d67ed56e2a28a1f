using System;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Sheet-format resolution: the user's configured format (Settings), else the
    /// standard ISO title block for the paper size. Sheets without an existing format get an
    /// explicit SetupSheet5.</summary>
    internal static class SheetFormats
    {
        /// <summary>
        /// Paper sizes in metres, larger edge first, so portrait and landscape sheets match alike.
        /// </summary>
        static readonly (string Key, double Big, double Small)[] Sizes = { ("a4", .297, .210), ("a3", .420, .297), ("a2", .594, .420), ("a1", .841, .594), ("a0", 1.189, .841) };

        public static string PaperKey(double w, double h)
        {
            var big = Math.Max(w, h); var small = Math.Min(w, h);
            // Tolerance is 6 mm per edge; a 0.300 x 0.212 sheet still matches a4, while unknown
            // sizes yield null.
            return Sizes.FirstOrDefault(s => Math.Abs(s.Big - big) < .006 && Math.Abs(s.Small - small) < .006).Key;
        }

        public static string Resolve(ToolContext ctx, double w, double h)
        {
            var configured = ctx.Settings.SheetFormat;
            // A configured file that no longer exists is ignored and the paper-size lookup runs
            // instead.
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
            var key = PaperKey(w, h);
            if (key == null) return null;
            var candidates = (ctx.App.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swFileLocationsSheetFormat) ?? "")
                .Split(';').Where(f => f.Length > 0).ToList();
            foreach (var root in new[] { @"C:\ProgramData\SolidWorks" })
                if (Directory.Exists(root)) candidates.AddRange(Directory.GetDirectories(root, "SOLIDWORKS *").OrderByDescending(x => x).Select(x => Path.Combine(x, "lang", "english", "sheetformat")));
            // "<key> - iso" is portrait for A4 and landscape for the larger sizes, so a sheet of the
            // other orientation takes "a4 - landscape" or "<key> - portrait". The first existing
            // file wins, e.g. "a3 - iso.slddrt" for a 420 x 297 sheet.
            var landscape = w >= h;
            var name = key == "a4" ? (landscape ? "a4 - landscape" : "a4 - iso") : (landscape ? key + " - iso" : key + " - portrait");
            foreach (var dir in candidates.Where(Directory.Exists)) { var f = Path.Combine(dir, name + ".slddrt"); if (File.Exists(f)) return f; }
            return null;
        }

        /// <summary>Sheets get an explicit format when they lack one.</summary>
        public static string Ensure(ToolContext ctx, DrawingDoc drw)
        {
            Sheet sheet = (Sheet)drw.GetCurrentSheet();
            // An existing, readable template is left alone and null tells the caller nothing was
            // changed.
            if (!string.IsNullOrEmpty(sheet.GetTemplateName()) && File.Exists(sheet.GetTemplateName())) return null;
            var p = U.Arr(sheet.GetProperties2());
            // Indices 5 and 6 of the sheet properties are passed as the width and height in
            // metres.
            var f = Resolve(ctx, p[5], p[6]) ?? throw new ToolException("No sheet format found - set the company sheet format (.slddrt) in SydaVik Settings.");
            // Paper size is set to user defined so the sheet keeps its current width and height
            // with the new format.
            if (!drw.SetupSheet5(sheet.GetName(), (int)p[0], (int)swDwgPaperSizes_e.swDwgPapersUserDefined, p[2], p[3], p[4] > 0, f, p[5], p[6], "", false))
                throw new ToolException("SOLIDWORKS rejected the sheet format " + f + ".");
            return f;
        }

        /// <summary>Dimensioning and annotation defaults.</summary>
        public static void ApplyStandard(ModelDoc2 doc)
        {
            var ext = doc.Extension;
            ext.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingDimensionBoldText, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, 2);
            ext.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingArrowStyle, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, 5);
            ext.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingDimensionDecimalFormat, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, 2);
        }
    }
}
