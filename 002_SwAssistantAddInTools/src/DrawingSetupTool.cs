/*
 * Configures the current sheet of the active drawing in one SetupSheet5 call and then lays the
 * views out. Execute starts from the sheet's present properties and overrides paper, sheet format,
 * projection and scale only where arguments are given. Before anything is written, it checks the
 * paper against the other sheets and the format file against the paper's orientation. After the
 * call it reads the properties back and rewrites scale and projection if they did not stick. It
 * then rebuilds, runs Layout.AutoLayout, and reports the final sheet state. TooLarge builds the
 * warning added when an explicit scale leaves the views not fitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingSetupTool : SwTool
    {
        /// <summary>
        /// Scales are [numerator, denominator] pairs. 'auto' takes the first entry that fits, and
        /// TooLarge takes the first with a smaller ratio, so both depend on the order of
        /// Layout.IsoScales.
        /// </summary>
        private static double[][] StandardScales { get { return Layout.IsoScales; } }
        public override string Name { get { return "drawing_setup"; } }
        public override string Description
        {
            get
            {
                return "Set up the active drawing sheet: company sheet format (.slddrt with border and title "
                     + "block - take it from the company conventions), paper size, sheet scale ('2:1', or 'auto' = "
                     + "largest standard scale at which the views fill about 60% of the sheet), projection, "
                     + "and which view's model feeds the title-block properties, then lays the views out. "
                     + "Run right after create_drawing, before placing dimensions. If a later layout reports that "
                     + "views no longer fit (after adding sections/details), run it again with the next smaller "
                     + "standard scale.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    "sheet_format", S.Str("Sheet format file (.slddrt). Omit to keep the current one (a sheet without one gets the company format from Settings or the standard ISO one). Never removed: a manufacturing drawing needs its border and title block."),
                    "paper", S.Str("Paper size.", Papers.Keys.ToArray()),
                    "scale", S.Str("Sheet scale, e.g. '1:1', '2:1', '1:5', or 'auto'."),
                    "projection", S.Str("first (ISO) or third (ASME) angle.", "first", "third"),
                    "properties_from_view", S.Str("View whose model supplies $PRPSHEET title-block values (default: first view)."));
            }
        }

        // Paper key -> (size index, format index, width m, height m).
        private static readonly Dictionary<string, Tuple<int, int, double, double>> Papers =
            new Dictionary<string, Tuple<int, int, double, double>>
            {
                { "A4", Tuple.Create(6, 6, 0.297, 0.210) }, { "A4_portrait", Tuple.Create(7, 7, 0.210, 0.297) },
                { "A3", Tuple.Create(8, 8, 0.420, 0.297) }, { "A2", Tuple.Create(9, 9, 0.594, 0.420) },
                { "A1", Tuple.Create(10, 10, 0.841, 0.594) }, { "A0", Tuple.Create(11, 11, 1.189, 0.841) },
                { "A", Tuple.Create(0, 0, 0.2794, 0.2159) }, { "B", Tuple.Create(2, 2, 0.4318, 0.2794) },
                { "C", Tuple.Create(3, 3, 0.5588, 0.4318) }, { "D", Tuple.Create(4, 4, 0.8636, 0.5588) },
            };

        // Model-box extents (m) of a view's referenced part/assembly, largest first.
        private static double[] ModelExtents(View v)
        {
            // Parts use GetPartBox(true) and assemblies GetBox(0). Any other referenced document,
            // or a box with fewer than six values, gives null, and auto scale then keeps the
            // current scale. The box is read as two corners, so each extent is the absolute
            // difference of matching coordinates, sorted largest first. Example: a 50 x 200 x 100
            // mm part gives [0.2, 0.1, 0.05].
            PartDoc p = v.ReferencedDocument as PartDoc;
            double[] box = null;
            if (p != null) box = U.Arr(p.GetPartBox(true));
            else
            {
                AssemblyDoc a = v.ReferencedDocument as AssemblyDoc;
                if (a != null) box = U.Arr(a.GetBox(0));
            }
            if (box == null || box.Length < 6) return null;
            return new[] { Math.Abs(box[3] - box[0]), Math.Abs(box[4] - box[1]), Math.Abs(box[5] - box[2]) }.OrderByDescending(x => x).ToArray();
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc dwg = Dwg.Active(ctx);
            ModelDoc2 dm = (ModelDoc2)dwg;
            Sheet sheet = (Sheet)dwg.GetCurrentSheet();
            // GetProperties2 is read by index: 0 is paper size, 1 format size, 2 and 3 the scale
            // numerator and denominator, 4 first angle when non-zero, and 5 and 6 width and height
            // in metres. These are the defaults for every setting the caller omits.
            double[] cur = U.Arr(sheet.GetProperties2());
            int paperSize = (int)cur[0], formatSize = (int)cur[1];
            double scaleNum = cur[2], scaleDen = cur[3], w = cur[5], h = cur[6];
            bool firstAngle = cur[4] != 0;
            string format = sheet.GetTemplateName();
            // Keeps the format the sheet had on entry, used below to decide whether SetupSheet5
            // replaces it.
            string replaced = format ?? "";

            if (a.Has("paper"))
            {
                Tuple<int, int, double, double> pp;
                if (!Papers.TryGetValue(a.Str("paper"), out pp)) throw new ToolException("Unknown paper size.");
                // One paper size for the whole drawing.
                string[] sheetNames = dwg.GetSheetNames() as string[] ?? new string[0];
                // The check runs only on a multi-sheet drawing, and only when the requested paper
                // differs from this sheet by more than 1 mm in either direction.
                if (sheetNames.Length > 1 && (Math.Abs(pp.Item3 - w) > 0.001 || Math.Abs(pp.Item4 - h) > 0.001))
                {
                    List<string> other = new List<string>();
                    string here = sheet.GetName();
                    foreach (string n in sheetNames.Where(n => n != here))
                    {
                        // Other sheets are compared by size rounded to whole mm. A sheet that
                        // fails to read is skipped.
                        try { Sheet os = dwg[n]; if (os != null) { double[] op = U.Arr(os.GetProperties2()); if (op != null) other.Add(string.Format("{0}x{1}", Math.Round(op[5] * 1000), Math.Round(op[6] * 1000))); } } catch { }
                    }
                    // The change is rejected only when no readable other sheet already has the
                    // requested size. If none could be read, the change goes through.
                    if (other.Count > 0 && other.All(o => o != string.Format("{0}x{1}", Math.Round(pp.Item3 * 1000), Math.Round(pp.Item4 * 1000))))
                        throw new ToolException("The other sheets are " + string.Join(", ", other.Distinct()) + " mm: one paper size for the whole drawing. "
                              + "To make room, add a sheet (drawing_view action=add_sheet, then the views or sections there) or use a smaller ISO scale on this sheet.");
                }
                paperSize = pp.Item1; formatSize = pp.Item2; w = pp.Item3; h = pp.Item4;
            }

            string fmt = a.Str("sheet_format");
            // 'none' is refused outright, while an empty string is treated like an omitted
            // argument.
            if (fmt == "none") throw new ToolException("A drawing for manufacturing needs its border and title block - sheet_format cannot be removed. Give the company .slddrt or omit it.");
            if (!string.IsNullOrEmpty(fmt))
            {
                if (!File.Exists(fmt)) throw new ToolException("Sheet format not found: " + fmt);
                formatSize = 12; format = fmt;
            }
            else
            {
                // The sheet's own format when one is set and is the right orientation; otherwise Settings / discovered.
                string resolved = SheetFormats.WrongOrientation(format, w, h) ? SheetFormats.Resolve(ctx, w, h) : null;
                if (resolved != null) { format = resolved; formatSize = 12; }
                else if (!string.IsNullOrEmpty(format) && File.Exists(format))
                    formatSize = 12;
                else
                {
                    resolved = SheetFormats.Resolve(ctx, w, h);
                    if (resolved != null) { format = resolved; formatSize = 12; }
                    else format = "";
                }
            }
            // An explicit file is checked for orientation only after the paper is settled. The
            // exception comes before SetupSheet5, so a mismatch leaves the sheet unchanged.
            if (!string.IsNullOrEmpty(fmt) && SheetFormats.WrongOrientation(fmt, w, h))
                throw new ToolException(string.Format("{0} is made for the other orientation of this paper ({1:0} x {2:0} mm): ", Path.GetFileName(fmt), U.Mm(w), U.Mm(h)) +
                      "use " + Path.GetFileName(SheetFormats.Resolve(ctx, w, h) ?? "the matching format") + " or omit sheet_format.");
            // True only when the entry format file exists, a new format is set, and the two paths
            // differ apart from case and surrounding spaces. It is passed to SetupSheet5 and
            // reported as replaced_format.
            bool replacedFormat = File.Exists(replaced) && !string.IsNullOrEmpty(format)
                                  && !string.Equals(replaced.Trim(), format.Trim(), StringComparison.OrdinalIgnoreCase);

            // Any projection value other than 'third' selects first angle.
            if (a.Has("projection")) firstAngle = a.Str("projection") != "third";

            string scale = a.Str("scale");
            if (scale == "auto")
            {
                // Auto scale sizes the views from the model of the first view that references a
                // document. Without such a view, or without a model box, the current scale stays.
                View first = Dwg.Views(dwg).FirstOrDefault(v => v.ReferencedDocument != null);
                double[] ext = first == null ? null : ModelExtents(first);
                if (ext != null)
                {
                    // The layout width is the largest plus the smallest extent, and the height is
                    // the middle plus the smallest. Both must fit within 62% of the paper, with
                    // 0.06 m taken off the height first. Example: extents [0.2, 0.1, 0.05] on A3
                    // (0.420 x 0.297) give 0.25 x 0.15 against 0.2604 x 0.1469, so 1:1 fails on
                    // height while 1:2 (0.125 x 0.075) fits. When no entry fits, the last one is
                    // used.
                    double bw = ext[0] + ext[2], bh = ext[1] + ext[2];
                    double usableW = w * 0.62, usableH = (h - 0.06) * 0.62;
                    double[] chosen = StandardScales.FirstOrDefault(sc => bw * sc[0] / sc[1] <= usableW && bh * sc[0] / sc[1] <= usableH)
                                      ?? StandardScales[StandardScales.Length - 1];
                    scaleNum = chosen[0]; scaleDen = chosen[1];
                }
            }
            else if (!string.IsNullOrEmpty(scale))
            {
                double[] s = Layout.ParseScale(scale);
                scaleNum = s[0]; scaleDen = s[1];
            }

            // Defaults to the first view's name, or to an empty string on a sheet without views.
            string propView = a.Str("properties_from_view") ?? Dwg.Views(dwg).FirstOrDefault()?.GetName2() ?? "";
            if (!dwg.SetupSheet5(sheet.GetName(), paperSize, formatSize,
                                 scaleNum, scaleDen, firstAngle, format ?? "", w, h, propView, replacedFormat))
                throw new ToolException("SOLIDWORKS rejected the sheet setup (check the sheet format path and paper size).");
            // SetupSheet5 sometimes drops the scale or projection; do not trust it.
            double[] check = U.Arr(sheet.GetProperties2());
            // Projection is compared as a flag and scale as a ratio, so 2:4 read back for 1:2
            // counts as kept. Paper, format and size are rewritten from what the sheet now
            // reports.
            if ((check[4] != 0) != firstAngle || Math.Abs(check[2] / check[3] - scaleNum / scaleDen) > 1e-9)
                sheet.SetProperties2((int)check[0], (int)check[1], scaleNum, scaleDen, firstAngle, check[5], check[6], true);
            dm.ForceRebuild3(false);

            Dictionary<string, object> layout = null;
            // A ToolException from the layout is swallowed and leaves layout null. Other
            // exceptions propagate after the sheet has already been set up.
            try { layout = Layout.AutoLayout(dwg); dm.ForceRebuild3(false); }
            catch (ToolException) { }

            // The report is read from the sheet after layout, not taken from the requested values.
            double[] final = U.Arr(sheet.GetProperties2());
            var data = new Dictionary<string, object>
            {
                { "sheet_format", sheet.GetTemplateName() },
                { "scale", string.Format("{0}:{1}", final[2], final[3]) },
                { "projection", final[4] != 0 ? "first angle" : "third angle" },
                { "sheet_size_mm", new[] { U.Mm(final[5]), U.Mm(final[6]) } },
                { "properties_from_view", propView },
                { "layout", layout },
                { "views", Dwg.Views(dwg).Select(v => (object)new { name = v.GetName2(), outline_mm = Layout.Mm(Layout.Outline(v)) }).ToList() },
                { "next", "drawing_check, then position views with drawing_view if they overlap or leave the sheet." },
            };
            if (replacedFormat) data["replaced_format"] = Path.GetFileName(replaced);
            // The warning is added only when the layout returned fits = false for a scale the
            // caller named explicitly. Auto scale and an unchanged scale get no warning.
            if (layout != null && layout.ContainsKey("fits") && object.Equals(layout["fits"], false) &&
                !string.IsNullOrEmpty(scale) && scale != "auto")
                data["warning"] = TooLarge(Layout.Text(new[] { final[2], final[3] }), final[5], final[6]);
            return ToolResult.Data(data);
        }

        // Warning for a scale at which the views do not fit: suggests the next smaller ISO scale or the next larger paper.
        internal static string TooLarge(string scale, double w, double h)
        {
            // smaller is the first standard scale whose ratio is strictly below the current one;
            // the 1e-9 margin keeps the current scale itself out.
            double[] current = Layout.ParseScale(scale);
            double[] smaller = StandardScales.FirstOrDefault(sc => sc[0] / sc[1] < current[0] / current[1] - 1e-9);
            string paper = SheetFormats.PaperKey(w, h);
            string[] order = { "a4", "a3", "a2", "a1", "a0" };
            // A next paper is offered only when PaperKey returns a4, a3, a2 or a1 in that
            // lower-case form. A0, other sizes, or an unknown size get no paper suggestion, and an
            // unknown size is named 'SHEET'. Example: '2:1' on A3 suggests keeping 2:1 on paper
            // A2.
            int i = paper == null ? -1 : Array.IndexOf(order, paper);
            string next = i >= 0 && i < order.Length - 1 ? order[i + 1].ToUpperInvariant() : null;
            return "At " + scale + " the views do not fit this " + (paper ?? "sheet").ToUpperInvariant() + " sheet clear of the title block. "
                 + "Use " + (smaller != null ? Layout.Text(smaller) + " (the next smaller ISO 5455 scale)" : "a smaller scale")
                 + (next != null ? ", or keep " + scale + " on paper " + next : "")
                 + ". Do not set " + scale + " on this paper again: the views end up over the title block.";
        }
    }
}
