using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Gives the drawing's dimensions and GD&T frames what the spec says it needs.
    //
    // Three kinds of instruction, all optional:
    //   sizes  : set a plus-minus on each dimension that reads the nominal, e.g.
    //            "Ø 12 +0.02 / 0".
    //   frames : set a frame's value and datums by its characteristic
    //            (position, profile, runout...). Only when there is exactly one
    //            frame of that characteristic on the drawing and one spec value
    //            for it - otherwise it is left as placed and reported.
    //   others : what to do with every other dimension that already carries a
    //            tolerance - keep it, or clear it so it falls under the general
    //            tolerance note.
    internal static class SpecTolerances
    {
        // The SolidWorks characteristic names, most specific first - "total
        // runout" must not be seen as "runout".
        private static readonly (string Kind, string[] Needles)[] Kinds =
        {
            ("total_runout",        new[] { "TRUNOUT", "TOTALRUNOUT", "TOTRUNOUT", "-TRUN" }),
            ("circular_runout",     new[] { "CRUNOUT", "CIRCRUNOUT", "RUNOUT", "-SRUN" }),
            ("position",            new[] { "POSITION", "-POSI" }),
            ("flatness",            new[] { "FLAT" }),
            ("straightness",        new[] { "STRAIGHT" }),
            ("cylindricity",        new[] { "CYL" }),
            ("circularity",         new[] { "CIRC", "ROUND" }),
            ("surface_profile",     new[] { "SPROF", "SURFPROF", "SURFACEPROF" }),
            ("line_profile",        new[] { "LPROF", "LINEPROF" }),
            ("angularity",          new[] { "ANGUL" }),
            ("perpendicularity",    new[] { "PERP" }),
            ("parallelism",         new[] { "PARALLEL", "-PARA" }),
            ("concentricity",       new[] { "CONC" }),
            ("symmetry",            new[] { "SYMM" }),
        };
        public static readonly string[] Characteristics =
            Kinds.Select(k => k.Kind).ToArray();

        // Names of library symbols (for a Gtol.GetFrameSymbols3 value that comes
        // back as "<I?GTOL-NAME>" rather than a named common characteristic).
        // A frame that holds one of these is a real control, not a leftover blank.
        private static readonly HashSet<string> LibraryNames = new HashSet<string>(
            new[] {
                "ANGULAR", "BETW", "BETW2", "FROMTO", "CIRC", "CONC", "CYL", "FLAT",
                "LPROF", "PARA", "PERP", "POSI", "SPROF", "SRUN", "SORUN", "STRAIGHT",
                "SYMMETRY", "TRUN", "TORUN"},
            StringComparer.OrdinalIgnoreCase);

        // The characteristic a frame holds, read from its symbols.
        public static string Characteristic(Gtol gtol)
        {
            var symbols = Symbols(gtol);
            var upper = symbols.Select(s => s.ToUpperInvariant()).ToList();
            // The first symbol that contains any needle is taken, then mapped by the first kind in
            // Kinds order that it contains. So order decides: "TRUNOUT" also contains "RUNOUT",
            // and "CIRCRUNOUT" also contains "CIRC", but the runout kinds are listed first. A
            // frame with no matching symbol gets null, which never equals a spec characteristic.
            var hit = upper.FirstOrDefault(s => Kinds.Any(k => k.Needles.Any(s.Contains)));
            if (hit == null) return null;
            return Kinds.First(k => k.Needles.Any(hit.Contains)).Kind;
        }

        // True when the frame carries nothing but blank symbols.
        public static bool BlankSymbol(Gtol gtol)
        {
            // Empty and "0" entries are dropped as empty slots. An unknown enum number also
            // arrives here as "" and is dropped.
            var symbols = Symbols(gtol).Where(s => s.Length > 0 && s != "0").ToList();
            if (symbols.Count == 0) return true;

            // Only the first symbol that is a library name or a swGcs name decides the answer, and
            // later symbols are not looked at. Symbols of neither form are passed over, and if
            // none decides, the frame counts as having content.
            foreach (var s in symbols)
            {
                // A library symbol name is real content no matter what comes
                // with it.
                var lib = Regex.Match(s, @"<I?GTOL-([A-Z0-9]+)>", RegexOptions.IgnoreCase);
                // An unknown library name is treated as blank.
                if (lib.Success) return !LibraryNames.Contains(lib.Groups[1].Value);
                // A named common that is really set to "none" is nothing -
                // e.g. [swGcsNONE][GTOL-TRUN] is not a finished control.
                if (s.StartsWith("swGcs", StringComparison.OrdinalIgnoreCase))
                    return s.Equals("swGcsNONE", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private static List<string> Symbols(Gtol gtol)
        {
            var list = new List<string>();
            // The API's return shape differs by wrapper/version: a Variant
            // array (object[]), a plain int[], or a short[]. Numbers are read
            // as their swGtolGeomCharSymbol_e names.
            foreach (Func<object> call in new Func<object>[]
            {
                () => gtol.GetFrameSymbols3(1),
                () => gtol.GetFrameSymbols(1),
            })
            {
                try
                {
                    var raw = call();
                    if (raw is object[] objs)
                        list.AddRange(objs.Select(x => x is int i ? Enum.GetName(typeof(swGtolGeomCharSymbol_e), i) ?? "" : Convert.ToString(x, CultureInfo.InvariantCulture) ?? ""));
                    else if (raw is int[] ints)
                        list.AddRange(ints.Select(i => Enum.GetName(typeof(swGtolGeomCharSymbol_e), i) ?? ""));
                    else if (raw is short[] shorts)
                        list.AddRange(shorts.Select(i => Enum.GetName(typeof(swGtolGeomCharSymbol_e), (int)i) ?? ""));
                }
                catch { /* try the next spelling */ }
            }
            return list;
        }

        // Sets a plus-minus on a dimension: +plus_mm tolerance max, minus_mm min.
        // Equal values give a symmetric tolerance, otherwise a bilateral one.
        public static string SetPlusMinus(Dimension dim, double plusMm, double minusMm)
        {
            bool balanced = Math.Abs(plusMm - minusMm) < 1e-9;
            dim.Tolerance.Type = balanced
                ? (int)swTolType_e.swTolSYMMETRIC
                : (int)swTolType_e.swTolBILAT;
            // The minus value is negated into the minimum, e.g. plus 0.02, minus 0.01 gives min
            // -0.01 mm and max +0.02 mm, passed in metres.
            var mMin = -U.M(minusMm);   // SetValues2 takes (min, max) in metres
            var mMax = U.M(plusMm);
            // If SetValues2 reports failure, the older SetValues call is tried with the same
            // values.
            if (!dim.Tolerance.SetValues2(mMin, mMax, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null))
                dim.Tolerance.SetValues(mMin, mMax);
            // The minus-zero case is written as "/0", e.g. "+0.02/0".
            return balanced ? $"±{plusMm:0.###}" : $"+{plusMm:0.###}/{(minusMm == 0 ? "0" : "-" + minusMm.ToString("0.###", CultureInfo.InvariantCulture))}";
        }

        private static bool Toleranced(Dimension dim)
        {
            try
            {
                var t = (swTolType_e)dim.Tolerance.Type;
                // Basic and general types count as untoleranced, so the "others" pass never clears
                // them.
                return t != swTolType_e.swTolNONE && t != swTolType_e.swTolBASIC
                    && t != swTolType_e.swTolGeneral;
            }
            catch { return false; }
        }

        public static (List<string> Set, List<string> Review, List<string> Kept) Apply(
            DrawingDoc drw, Args spec, bool generalNote,
            List<(double plus, double minus)> keep = null,
            List<(string characteristic, double tolerance)> keepFrames = null)
        {
            var done = new List<string>();
            var todo = new List<string>();
            var kept = new List<string>();
            var ann = Layout.Annotations(drw, false).Where(x => !x.Hidden).ToList();
            var dims = ann.Where(x => x.Kind == "dimension" && x.Dim != null && x.ValueMm.HasValue).ToList();
            // Holds dimensions that received a spec size, so the "others" pass does not clear them
            // again.
            var used = new HashSet<Layout.Ann>();

            // ---- sizes ------------------------------------------------------
            foreach (var s in spec.Objects("sizes"))
            {
                double nominal = s.ReqNum("nominal_mm");
                string kind    = s.Str("kind", "diameter");
                // The match window is 0.005 mm: nominal 12 matches 12.004 but not 12.006. Diameter
                // and radius specs accept both diameter and radial dimensions. Any other kind
                // excludes diameter, radial and angular ones.
                var match = dims.Where(d => Math.Abs(d.ValueMm.Value - nominal) < 5e-3
                                          && !IsBasic(d.Dim)
                                          && (kind == "diameter" || kind == "radius"
                                              ? (d.DimType == "diameter" || d.DimType == "radial")
                                              : (d.DimType != "diameter" && d.DimType != "radial" && d.DimType != "angular")))
                                .ToList();
                if (match.Count == 0)
                {
                    todo.Add($"size {(kind == "diameter" ? "Ø" : (kind == "radius" ? "R" : ""))}{nominal:0.###}: no such dimension on the drawing");
                    continue;
                }
                // A count of zero or less is treated as one.
                int countExpected = Math.Max(1, s.Int("count", 1));
                if (match.Count > countExpected)
                {
                    // Several drawn dimensions read as the same size - try to
                    // narrow by the view that was named, else leave it for a
                    // human rather than put the plus-minus on every one of them.
                    string viewHint = s.Str("view", null);
                    // The view hint matches case-insensitively, either exactly or as a substring
                    // of the view name. Narrowing is used only when it leaves between one and
                    // count dimensions.
                    var narrowed = viewHint == null ? new List<Layout.Ann>() : match.Where(d => string.Equals(d.View, viewHint, StringComparison.OrdinalIgnoreCase)
                        || ((d.View ?? "").IndexOf(viewHint, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                    if (narrowed.Count >= 1 && narrowed.Count <= countExpected) { match = narrowed; }
                    else
                    {
                        todo.Add($"size {(kind == "diameter" ? "Ø" : (kind == "radius" ? "R" : ""))}{nominal:0.###}: {match.Count} dimensions read it ({string.Join(", ", match.Take(6).Select(h => h.Name + "@" + h.View))}) - tolerance it on its own dimension (drawing_edit_dimensions); the others stay under the general tolerance");
                        continue;
                    }
                }
                foreach (var d in match)
                {
                    try
                    {
                        var txt = SetPlusMinus(d.Dim, s.Num("plus_mm"), s.Num("minus_mm"));
                        // Display precision matched to the decimals of the
                        // plus-minus values.
                        try
                        {
                            // The displayed precision follows the longer decimal part, e.g. +0.02
                            // / -0.005 gives 3. Whole-number values leave the precision unchanged.
                            int tolDp = Math.Max(Dec(s.Num("plus_mm")), Dec(s.Num("minus_mm")));
                            var after = d.A.GetSpecificAnnotation() as DisplayDimension;
                            if (after != null && tolDp > 0) after.SetPrecision3(tolDp, tolDp, tolDp, tolDp);
                        }
                        catch { /* display precision stays as it was */ }
                        // An extra symbol - "(GOOD)", "(REAM!)" - written into
                        // the prefix text, unless the dimension already shows it.
                        var suffix = s.Str("suffix", null);
                        if (!string.IsNullOrWhiteSpace(suffix))
                        {
                            var dd = d.A.GetSpecificAnnotation() as DisplayDimension;
                            if (dd != null)
                            {
                                string measured = dd.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix) ?? "";
                                string have = string.Join(" ", new[] {
                                        swDimensionTextParts_e.swDimensionTextAll,
                                        swDimensionTextParts_e.swDimensionTextPrefix,
                                        swDimensionTextParts_e.swDimensionTextSuffix,
                                        swDimensionTextParts_e.swDimensionTextCalloutAbove,
                                        swDimensionTextParts_e.swDimensionTextCalloutBelow
                                    }.Select(p => { try { return dd.GetText((int)p) ?? ""; } catch { return ""; } }));
                                string norm = DrawingDimensionPlanTool.HoleSymbols(suffix.Trim());
                                string del(string x) => Regex.Replace(DrawingDimensionPlanTool.HoleSymbols(x ?? ""), @"\s+", "").ToUpperInvariant();
                                // All text parts are compared with whitespace removed and case
                                // folded, so a suffix already shown anywhere on the dimension is
                                // not added twice. The symbol goes in front of the existing
                                // prefix.
                                if (del(have).IndexOf(del(norm), StringComparison.Ordinal) < 0)
                                    dd.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix,
                                        " " + norm + measured);
                            }
                        }
                        // Only reached when setting the tolerance succeeded, so a failed dimension
                        // can still be cleared below.
                        used.Add(d);
                        done.Add(d.Name + "@" + d.View);
                        kept.Add($"{d.Name} ({d.View}) {nominal:0.###} {txt}" + (string.IsNullOrWhiteSpace(suffix) ? "" : " " + suffix.Trim()));
                    }
                    catch (Exception e) { todo.Add(d.Name + ": tolerance not set (" + e.Message + ")"); }
                }
            }

            // ---- frames -----------------------------------------------------
            var frames = ann.Where(x => x.Kind == "gtol").ToList();
            // Annotations that do not resolve to a Gtol are dropped here.
            var liveFrames = frames
                .Select(x => (ann: x, gtol: x.A.GetSpecificAnnotation() as Gtol))
                .Where(x => x.gtol != null)
                .Select(x => (x.ann, x.gtol, Char: Characteristic(x.gtol)))
                .ToList();

            foreach (var f in spec.Objects("frames"))
            {
                string want = f.ReqStr("characteristic");
                string val  = f.ReqNum("tolerance_mm").ToString("0.###", CultureInfo.InvariantCulture);
                var ofKind = liveFrames.Where(x => x.Char == want).ToList();
                if (ofKind.Count == 0)
                {
                    todo.Add($"{want} frame: not on the drawing");
                    continue;
                }
                // This counts spec entries as well as drawn frames, so two spec values for one
                // characteristic are reported even when the drawing has a single frame.
                if (ofKind.Count > 1 || spec.Objects("frames").Count(o => o.Str("characteristic", null) == want) > 1)
                {
                    todo.Add($"{want} frames: {ofKind.Count} on the drawing for {spec.Objects("frames").Count(o => o.Str("characteristic", null) == want)} spec value(s) - left as placed (ambiguous)");
                    continue;
                }
                var datums = f.StrList("datums");
                foreach (var hit in ofKind)
                {
                    try
                    {
                        var before = (hit.gtol.GetFrameValues(1) as object[])?.Select(o => o?.ToString() ?? "").ToArray() ?? Array.Empty<string>();
                        // A frame whose current value equals a keepFrames entry for this
                        // characteristic, and differs from the spec value, is left as drawn
                        // without a report.
                        if (keepFrames != null && before.Length > 0 && double.TryParse(before[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var nowTol)
                            && keepFrames.Any(k => k.characteristic == want && Math.Abs(k.tolerance - nowTol) < 1e-6)
                            && Math.Abs(f.ReqNum("tolerance_mm") - nowTol) > 1e-6) continue;
                        // The first value is read as the current tolerance, the second is carried
                        // over unchanged, and the rest are read as datums.
                        string D(int i) => i < before.Length ? before[i] : "";
                        // When the spec lists datums, they replace all three and unlisted ones
                        // become empty. Without spec datums the frame's own datums stay.
                        string Datum(int i) => datums.Count > 0 ? (i < datums.Count ? datums[i] : "") : D(2 + i);
                        hit.gtol.SetFrameValues2(1, val, D(1), Datum(0), Datum(1), Datum(2));
                        kept.Add($"{hit.ann.Name} ({hit.ann.View}) {want} {val}{string.Concat(new[] { Datum(0), Datum(1), Datum(2) }.Where(x => x.Length > 0).Select(x => " | " + x))}");
                    }
                    catch (Exception e) { todo.Add($"{hit.ann.Name}: frame value not set ({e.Message})"); }
                }
            }

            // ---- the standing dimensions ------------------------------------
            if (spec.Str("others", generalNote ? "plain" : "keep") == "plain")
            {
                var stayed = new List<string>();
                foreach (var d in dims.Where(d => !used.Contains(d) && Toleranced(d.Dim)))
                {
                    try
                    {
                        if (keep != null && keep.Count > 0)
                        {
                            var t = d.Dim.Tolerance;
                            // Magnitudes are compared in mm, so the sign is ignored, e.g. a
                            // minimum of -0.0001 m reads as 0.1 mm.
                            double hi = Math.Abs(t.GetMaxValue()) * 1000, lo = Math.Abs(t.GetMinValue()) * 1000;
                            if (keep.Any(k => Math.Abs(k.plus - hi) < 1e-4 && Math.Abs(k.minus - lo) < 1e-4))
                            { done.Add(d.Name + "@" + d.View); continue; }
                        }
                        // With no own tolerance, the dimension falls under the general tolerance
                        // note.
                        d.Dim.Tolerance.Type = (int)swTolType_e.swTolNONE;
                        stayed.Add($"{d.Name} ({d.View}) {d.ValueMm:0.###}");
                    }
                    catch { /* left alone */ }
                }
                if (stayed.Count > 0)
                    kept.Add("general tolerance (no own tolerance): " + string.Join(", ", stayed));
            }

            ((ModelDoc2)(object)drw).EditRebuild3();
            return (kept, todo, done);

            // Number of decimal places a value needs, up to four.
            int Dec(double x)
            {
                // The format caps the count at four, e.g. 0.12345 prints as "0.1235" and gives 4.
                string text = Math.Abs(x).ToString("0.####", CultureInfo.InvariantCulture);
                int dot = text.IndexOf('.');
                return dot >= 0 ? text.Length - dot - 1 : 0;
            }
        }

        private static bool IsBasic(Dimension d)
        {
            try { return d.Tolerance.Type == (int)swTolType_e.swTolBASIC; } catch { return false; }
        }
    }
}
