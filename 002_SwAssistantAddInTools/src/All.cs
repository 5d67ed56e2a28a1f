/*
 * Provides three tools that work on the active SOLIDWORKS drawing. DrawingSetupTool reads the
 * current sheet properties and overrides them from the arguments: paper, sheet format, projection
 * and scale. It applies them with SetupSheet5, then re-reads the sheet and forces scale and
 * projection with SetProperties2 if they did not take. It then rebuilds, runs Layout.AutoLayout
 * and reports what the sheet actually ended up with. The list and delete tools both gather
 * annotations with Layout.Annotations and flag them with Layout.Flags, so they report and match
 * the same flag names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sw = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // --------------------------- drawing_setup --------------------------- //

    internal sealed class DrawingSetupTool : SwTool
    {
        public override string Name { get { return "drawing_setup"; } }
        public override string Description
        {
            get
            {
                return "Set up the active drawing sheet: company sheet format (.slddrt with border and " +
                       "title block - take it from the company conventions), paper size, sheet scale " +
                       "('2:1', or 'auto' = largest standard scale at which the views fill about 60% of " +
                       "the sheet), projection, and which view's model feeds the title-block properties, " +
                       "then lays the views out. Run right after create_drawing, before placing dimensions. " +
                       "If a later layout reports that views no longer fit (after adding sections/details), " +
                       "run it again with the next smaller standard scale.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.Prop("sheet_format", S.Str("Sheet format file (.slddrt). Omit to keep the current one (a sheet without " +
                                                 "one gets the company format from Settings or the standard ISO one). Never " +
                                                 "removed: a manufacturing drawing needs its border and title block.")),
                    S.Prop("paper", S.Str("Paper size.", Papers.Keys.ToArray())),
                    S.Prop("scale", S.Str("Sheet scale, e.g. '1:1', '2:1', '1:5', or 'auto'.")),
                    S.Prop("projection", S.Str("first (ISO) or third (ASME) angle.", "first", "third")),
                    S.Prop("properties_from_view", S.Str("View whose model supplies $PRPSHEET title-block values " +
                                                         "(default: first view).")));
            }
        }

        // width-height extents of a view's model, largest two axes (the model box over-fits with depth)
        internal static double[] ModelExtents(Sw.View v)
        {
            // GetPartBox or GetBox should yield six numbers. The code pairs index i with i+3 and
            // takes the absolute difference, then sorts descending so [0] is the largest extent.
            // For example, a box of (0,0,0, 0.1,0.02,0.05) gives {0.1, 0.05, 0.02}. It returns
            // null when the view references neither a part nor an assembly, or when the box has
            // fewer than six entries.
            double[] box = null;
            var part = v.ReferencedDocument as Sw.PartDoc;
            if (part != null) box = U.Arr(part.GetPartBox(true));
            else
            {
                var asm = v.ReferencedDocument as Sw.AssemblyDoc;
                if (asm != null) box = U.Arr(asm.GetBox(0));
            }
            if (box == null || box.Length < 6) return null;
            return new[] { Math.Abs(box[3] - box[0]), Math.Abs(box[4] - box[1]), Math.Abs(box[5] - box[2]) }
                   .OrderByDescending(x => x).ToArray();
        }

        /// <summary>
        /// Item1 and Item2 become the paper type and template size passed to SetupSheet5. Item3 and
        /// Item4 are width and height in metres, so the wmm/hmm variables in Execute also hold
        /// metres. A4_portrait is A4 with the two dimensions swapped.
        /// </summary>
        static readonly Dictionary<string, Tuple<int, int, double, double>> Papers =
            new Dictionary<string, Tuple<int, int, double, double>>
            {
                // width(m), height(m)
                ["A4"] = Tuple.Create(6, 6, 0.297, 0.210), ["A4_portrait"] = Tuple.Create(7, 7, 0.210, 0.297),
                ["A3"] = Tuple.Create(8, 8, 0.420, 0.297),
                ["A2"] = Tuple.Create(9, 9, 0.594, 0.420), ["A1"] = Tuple.Create(10, 10, 0.841, 0.594),
                ["A0"] = Tuple.Create(11, 11, 1.189, 0.841),
                ["A"] = Tuple.Create(0, 0, 0.2794, 0.2159), ["B"] = Tuple.Create(2, 2, 0.4318, 0.2794),
                ["C"] = Tuple.Create(3, 3, 0.5588, 0.4318), ["D"] = Tuple.Create(4, 4, 0.8636, 0.5588),
            };

        /// <summary>
        /// The entries run from largest to smallest magnification, so the first one that fits is
        /// the largest usable scale. The last one (1:50) is the fallback when none fit.
        /// </summary>
        static readonly double[][] StandardScales = new[]      // [scale, divisor]
        {
            new[] { 20.0, 1 }, new[] { 10.0, 1 }, new[] { 5.0, 1 }, new[] { 4.0, 1 }, new[] { 3.0, 1 },
            new[] { 2.0, 1 }, new[] { 1.0, 1 }, new[] { 1.0, 2 }, new[] { 1.0, 5 }, new[] { 1.0, 10 },
            new[] { 1.0, 20 }, new[] { 1.0, 50 },
        };

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Every value starts from the sheet's current properties, so any argument left out
            // keeps the sheet as it is.
            var d = Dwg.Active(ctx);
            var sm = (Sw.ModelDoc2)d;
            var sheet = (Sw.Sheet)d.GetCurrentSheet();
            var props = U.Arr(sheet.GetProperties2());
            int pType = (int)props[0], pSize = (int)props[1];
            double sNum = props[2], sDen = props[3], wmm = props[5], hmm = props[6];
            bool firstAngle = props[4] > 0;
            string format = sheet.GetTemplateName();

            // A paper size replaces type, size code, width and height together, so they cannot
            // disagree.
            if (a.Has("paper"))
            {
                Tuple<int, int, double, double> p;
                if (!Papers.TryGetValue(a.Str("paper"), out p)) throw new ToolException("Unknown paper size.");
                pType = p.Item1; pSize = p.Item2; wmm = p.Item3; hmm = p.Item4;
            }
            var fmt = a.Str("sheet_format");
            // The literal "none" is rejected outright instead of being treated as a file path.
            if (fmt == "none")
                throw new ToolException("A drawing for manufacturing needs its border and title block - " +
                                        "sheet_format cannot be removed. Give the company .slddrt or omit it.");
            // Size code 12 is set in each branch that ends up with a real format file. It is left
            // unchanged only when no format is resolved and format becomes empty.
            if (!String.IsNullOrEmpty(fmt))
            {
                if (!System.IO.File.Exists(fmt)) throw new ToolException("Sheet format not found: " + fmt);
                pSize = 12; format = fmt;
            }
            else if (!String.IsNullOrEmpty(format) && System.IO.File.Exists(format))
                pSize = 12;                            // keep its size if it has a real format
            else
            {
                // a sheet without a real border/title block: company format, else standard ISO
                var use = SheetFormats.Resolve(ctx, wmm, hmm);
                if (use != null) { format = use; pSize = 12; }
                else format = "";
            }
            // Any projection value other than "third" selects first angle.
            if (a.Has("projection")) firstAngle = a.Str("projection") != "third";

            string sc = a.Str("scale");
            if (sc == "auto")
            {
                var v0 = Dwg.Views(d).FirstOrDefault(v => v.ReferencedDocument != null);
                var box = v0 == null ? null : DrawingSetupTool.ModelExtents(v0);
                if (box != null)
                {
                    // The sheet dimensions are compared with the sum of two model extents plus
                    // depth. With extents {0.1, 0.05, 0.02} on A3, bw=0.12, bh=0.07,
                    // usableW=0.2604 and usableH=0.147. Scale 3:1 fails width (0.36), while 2:1
                    // passes (0.24 and 0.14), so 2:1 is chosen. Without a view that references a
                    // model, or without a box, the current scale is kept.
                    double bw = box[0] + box[2], bh = box[1] + box[2];      // iso view: two faces show
                    double usableW = wmm * 0.62, usableH = (hmm - 0.060) * 0.62;  // 62% of the free area
                    var best = StandardScales.FirstOrDefault(s2 => bw * s2[0] / s2[1] <= usableW &&
                                                                   bh * s2[0] / s2[1] <= usableH)
                               ?? StandardScales.Last();
                    sNum = best[0]; sDen = best[1];
                }
            }
            else if (!String.IsNullOrEmpty(sc))
            {
                // ParseScale returns numerator and denominator in that order.
                var s = Layout.ParseScale(sc); sNum = s[0]; sDen = s[1];
            }
            // Falls back to the first view's name, or to an empty string when the drawing has no
            // views.
            string props2 = a.Str("properties_from_view") ?? Dwg.Views(d).FirstOrDefault()?.GetName2() ?? "";
            if (!d.SetupSheet5(sheet.GetName(), pType, pSize, sNum, sDen, firstAngle,
                               format ?? "", wmm, hmm, props2, false))
                throw new ToolException("SOLIDWORKS rejected the sheet setup (check the sheet format path and paper size).");
            // SetupSheet5 can leave projection/scale of an existing sheet untouched - make sure
            var chk = U.Arr(sheet.GetProperties2());
            // The ratios are compared rather than numerator and denominator, so 4:2 counts as
            // equal to 2:1. SetProperties2 is called only on a mismatch, and it reuses the type,
            // size and dimensions that SetupSheet5 left in place.
            if ((chk[4] > 0) != firstAngle || Math.Abs(chk[2] / chk[3] - sNum / sDen) > 1e-9)
                sheet.SetProperties2((int)chk[0], (int)chk[1], sNum, sDen, firstAngle, chk[5], chk[6], true);
            // The rebuild sits between the sheet change and AutoLayout, which positions views on
            // the updated sheet.
            sm.ForceRebuild3(false);

            Dictionary<string, object> layout = null;
            // Only a ToolException from layout is swallowed, leaving "layout" null in the result.
            // Any other exception escapes the tool.
            try { layout = Layout.AutoLayout(d); sm.ForceRebuild3(false); }
            catch (ToolException) { }

            // Reported values are read back from the sheet, so they show what SOLIDWORKS applied
            // rather than what was requested. The scale is formatted from the two doubles, for
            // example "2:1".
            var s2b = U.Arr(sheet.GetProperties2());
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["sheet_format"] = sheet.GetTemplateName(),
                ["scale"] = String.Format("{0}:{1}", s2b[2], s2b[3]),
                ["projection"] = s2b[4] > 0 ? "first angle" : "third angle",
                ["sheet_size_mm"] = new[] { U.Mm(s2b[5]), U.Mm(s2b[6]) },
                ["properties_from_view"] = props2,
                ["layout"] = layout,
                ["views"] = Dwg.Views(d).Select(v => (object)new { name = v.GetName2(), rect = Layout.Mm(Layout.Outline(v)) }).ToList(),
                ["next"] = "drawing_check, then position views with drawing_view if they overlap or leave the sheet.",
            });
        }
    }

    // --------------------- drawing_list_annotations ----------------------- //

    internal sealed class DrawingListAnnotationsTool : ReadTool
    {
        public override string Name { get { return "drawing_list_annotations"; } }
        public override string Description
        {
            get
            {
                return "Every annotation on the active drawing sheet (dimensions, notes, GD&T, datums, " +
                       "symbols) with its name (use it with drawing_delete_annotations), view, value/text, " +
                       "approximate box in sheet mm, and problem flags: imported_model_dimension, duplicate, " +
                       "duplicate_value, suspicious_value, off_sheet, overlaps, dangling.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.Prop("view", S.Str("Only this view ('(sheet)' for sheet-level notes).")),
                    S.Prop("only_flagged", S.Bool("Only annotations with problems (default false).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var d = Dwg.Active(ctx);
            var anns = Layout.Annotations(d);
            var flags = Layout.Flags(d, anns);
            string view = a.Str("view");
            // A null view matches every annotation, and the view match ignores case. flags is
            // keyed by the annotation object, and only annotations with at least one flag pass
            // when only_flagged is true.
            var rows = anns.Where(x => view == null || String.Equals(x.View, view, StringComparison.OrdinalIgnoreCase))
                           .Where(x => !a.Bool("only_flagged", false) || flags[x].Count > 0)
                           .Select(x => (object)Layout.Row(x, flags[x])).ToList();
            return ToolResult.Data(new Dictionary<string, object> { ["count"] = rows.Count, ["annotations"] = rows });
        }
    }

    // -------------------- drawing_delete_annotations ---------------------- //

    internal sealed class DrawingDeleteAnnotationsTool : SwTool
    {
        public override string Name { get { return "drawing_delete_annotations"; } }
        public override string Description
        {
            get
            {
                return "Delete annotations from the active drawing by name (from drawing_list_annotations) " +
                       "and/or by filter. Deleting an imported model dimension only removes it from the " +
                       "drawing - the model is not changed. Use to clear clutter before placing the key " +
                       "dimensions deliberately.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.Prop("names", S.Arr(S.Str("Annotation name"), "Exact names from drawing_list_annotations.")),
                    S.Prop("filter", S.Str("Delete every annotation matching this flag.",
                                           "imported_dimensions", "all_dimensions", "duplicates",
                                           "suspicious", "off_sheet", "dangling")),
                    S.Prop("view", S.Str("Restrict the filter to one view.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var d = Dwg.Active(ctx);
            var sm = (Sw.ModelDoc2)d;
            var anns = Layout.Annotations(d);
            var flags = Layout.Flags(d, anns);
            // Names are compared case-insensitively, both for selection and for the not_found
            // report.
            var names = new HashSet<string>(a.StrList("names"), StringComparer.OrdinalIgnoreCase);
            string filter = a.Str("filter"), view = a.Str("view");
            if (names.Count == 0 && filter == null) throw new ToolException("Give names and/or a filter.");
            // A name match is accepted before the view and filter checks, so named annotations are
            // deleted from any view. An unknown filter throws only when some annotation reaches
            // the switch. With no annotations, or with all of them matched by name, it passes
            // silently.
            var victims = anns.Where(x =>
            {
                if (names.Contains(x.Name)) return true;
                if (filter == null) return false;
                if (view != null && !String.Equals(x.View, view, StringComparison.OrdinalIgnoreCase)) return false;
                var f = flags[x];
                switch (filter)
                {
                    // An imported dimension is a dimension whose Reference flag is false.
                    case "imported_dimensions": return x.Kind == "dimension" && !x.Reference;
                    case "all_dimensions": return x.Kind == "dimension";
                    // The prefix match covers both the duplicate and duplicate_value flags.
                    case "duplicates": return f.Any(s => s.StartsWith("duplicate"));
                    case "suspicious": return f.Any(s => s.StartsWith("suspicious_value"));
                    case "off_sheet": return f.Contains("off_sheet");
                    case "dangling": return f.Contains("dangling");
                    default: throw new ToolException("Unknown filter.");
                }
            }).ToList();
            // Unknown names are reported back instead of causing an error.
            var missing = names.Where(n => !anns.Any(x => String.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();

            sm.ClearSelection2(true);
            var deleted = new List<string>();
            foreach (var x in victims)
            {
                // Each annotation is selected alone, with append false, so DeleteSelection2
                // removes only that item and its children. When selection or deletion fails, the
                // item is simply left out of deleted.
                sm.ClearSelection2(true);
                if (x.A.Select3(false, null) && sm.Extension.DeleteSelection2((int)SolidWorks.Interop.swconst.swDeleteSelectionOptions_e.swDelete_Children))
                    deleted.Add(x.Name + " (" + x.View + ": " + x.Text + ")");
            }
            sm.ClearSelection2(true);
            sm.GraphicsRedraw2();
            // failed is the count of matched annotations that could not be selected or deleted.
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["deleted"] = deleted.Count,
                ["items"] = deleted,
                ["not_found"] = missing,
                ["failed"] = victims.Count - deleted.Count,
            });
        }
    }
}
