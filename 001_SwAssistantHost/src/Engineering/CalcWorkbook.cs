/*
 * Adds or replaces one engineering calculation sheet in an .xlsx workbook, built from a JSON
 * description, and reads workbooks back as plain text rows. WriteSheet opens or creates the file
 * and lays out inputs, calculations, checks, references and charts. Each input and calc value cell
 * becomes a workbook-wide defined name, and Translate rewrites formulas so that symbols point at
 * those names. After rebuilding the Summary sheet, it evaluates all formulas, collects calc values
 * and check outcomes into a Result, and saves over the same path. Read walks every sheet through
 * the same CellValue logic.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Excel builder/reader for engineering calculation sheets.
/// Symbols become defined names; calc formulas reference live cells (not hardcoded
/// values) so the *Excel file itself* is reviewable: change an input, every
/// downstream value and chart recalculates, and checks flip PASS/FAIL.
/// </summary>
public static class CalcWorkbook
{
    /// <summary>
    /// Matches an identifier that is not preceded by a letter, digit, underscore, dot or quote, and
    /// is not followed by a "(" after optional identifier characters and spaces. In "SQRT(F/A)"
    /// only F and A match. The extra character class in the lookahead stops backtracking to a
    /// shorter match such as "SQR".
    /// </summary>
    private static readonly Regex Token =
        new(@"(?<![A-Za-z0-9_.""])([A-Za-z_][A-Za-z0-9_]*)(?![A-Za-z0-9_]*\s*\()", RegexOptions.Compiled);
    /// <summary>
    /// Boolean literals are returned unchanged by Translate in any letter case, even if a symbol of
    /// the same name exists.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
        { "TRUE", "FALSE" };

    /// <summary>
    /// Returned by WriteSheet to the caller. Values is keyed by calc symbol, and Checks holds
    /// anonymous objects whose result property WriteSheet reads back by reflection.
    /// </summary>
    public sealed class Result
    {
        public string Sheet { get; set; } = "";
        public Dictionary<string, object?> Values { get; } = new();
        public List<object> Checks { get; } = new();      // {name, requirement, result}
        public List<string> Warnings { get; } = new();
        public string Overall { get; set; } = "";         // PASS | FAIL | no checks
    }

    // -------------------------------------------------------------- write
    public static Result WriteSheet(string path, JsonElement a)
    {
        // The sheet name is cut to 31 characters, the Excel limit for sheet names.
        string sheet = Str(a, "sheet") ?? throw new ArgumentException("sheet is required");
        if (sheet.Length > 31) sheet = sheet[..31];
        // With no explicit code, the first eight letters or digits of the sheet name are used. For
        // example "Bolt check" gives "Boltchec", then "BOLTCHEC". A sheet name starting with a
        // digit therefore fails the check below.
        string code = Str(a, "code") ?? new string(sheet.Where(char.IsLetterOrDigit).Take(8).ToArray());
        code = code.ToUpperInvariant();
        if (!Regex.IsMatch(code, @"^[A-Z][A-Z0-9]{0,11}$"))
            throw new ArgumentException("code must be letters/digits starting with a letter (max 12).");

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        XSSFWorkbook wb;
        // An existing file is loaded so that its other sheets survive. The read stream is disposed
        // before the file is overwritten at the end.
        if (File.Exists(path))
        {
            using var fs = File.OpenRead(path);
            wb = new XSSFWorkbook(fs);
        }
        else wb = new XSSFWorkbook();

        // Writing a sheet whose name already exists replaces it completely.
        int existing = wb.GetSheetIndex(sheet);
        if (existing >= 0) wb.RemoveSheetAt(existing);
        // A default code whose names point at another sheet gets a number (BOLTCHEC2, BOLTCHEC3,
        // ...), so this sheet leaves that sheet's names alone.
        var root = code;
        // Only a defaulted code is renumbered. An explicit code is used as given.
        for (int n = 2; Str(a, "code") == null && Enumerable.Range(0, wb.NumberOfNames).Select(wb.GetNameAt).Any(x =>
                 x.NameName.StartsWith(code + "_", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.SheetName, sheet, StringComparison.OrdinalIgnoreCase)); n++)
            code = root + n;
        // Every name with the chosen prefix is deleted, including ones that point at other sheets
        // when the code was explicit. The loop runs backwards so that removals don't shift indices
        // still to be visited.
        for (int i = wb.NumberOfNames - 1; i >= 0; i--)
            if (wb.GetNameAt(i).NameName.StartsWith(code + "_", StringComparison.OrdinalIgnoreCase))
                wb.RemoveName(i);

        var ws = (XSSFSheet)wb.CreateSheet(sheet);
        var st = new Styles(wb);
        var result = new Result { Sheet = sheet };
        // Maps each symbol to its defined name. The ordinal comparer keeps E and e as separate
        // keys, which Name then tells apart.
        var symbols = new Dictionary<string, string>(StringComparer.Ordinal);
        // Defined names ignore letter case, so a symbol that differs from an earlier one only in
        // case (E and e) gets a numbered name (CODE_e.2).
        string Name(string sym) => code + "_" + sym + (symbols.Keys.Count(k => k != sym && k.Equals(sym, StringComparison.OrdinalIgnoreCase)) is var n and > 0 ? "." + (n + 1) : "");
        // Row cursor shared by every section below. Each section ends with one blank row.
        int r = 0;

        // Creating the cell replaces any cell already at that position.
        void Cell(int row, int col, string text, ICellStyle? style = null)
        {
            var row2 = ws.GetRow(row) ?? ws.CreateRow(row);
            var cell = row2.CreateCell(col);
            cell.SetCellValue(text);
            if (style != null) cell.CellStyle = style;
        }
        void Header(int row, params string[] titles)
        { for (int i = 0; i < titles.Length; i++) Cell(row, i, titles[i], st.ColHeader); }

        // The purpose text must stay on the second row (index 1), because UpdateSummary reads it
        // from there.
        Cell(r, 0, sheet, st.Title); r++;
        Cell(r, 0, Str(a, "purpose") ?? "", st.Wrap); r++;
        if (Str(a, "method") is { } m) { Cell(r, 0, "Method / standard: " + m, st.Wrap); r++; }
        foreach (var asm in Arr(a, "assumptions")) { Cell(r, 0, "Assumption: " + asm.GetString(), st.Wrap); r++; }
        r++;

        // Inputs --------------------------------------------------------
        Cell(r, 0, "INPUTS", st.Header); r++;
        Header(r++, "Symbol", "Description", "Value", "Unit", "Source");
        foreach (var inp in Arr(a, "inputs"))
        {
            string sym = Sym(inp);
            Cell(r, 0, sym, st.Bold);
            Cell(r, 1, Str(inp, "name") ?? "");
            // A missing value throws. Numbers are stored as numeric cells so formulas can compute
            // with them. Any other JSON kind is written as its text.
            var valEl = inp.GetProperty("value");
            // The row already exists because Cell created it for the symbol.
            var cell = ws.GetRow(r).CreateCell(2);
            if (valEl.ValueKind == JsonValueKind.Number) cell.SetCellValue(valEl.GetDouble());
            else cell.SetCellValue(valEl.ToString());
            cell.CellStyle = st.Input;
            Cell(r, 3, Str(inp, "unit") ?? "");
            Cell(r, 4, Str(inp, "source") ?? "", st.Small);
            // Registered before later calcs are translated, so they can refer to it. The name
            // points at the value in column C (index 2).
            symbols[sym] = Name(sym);
            DefineName(wb, symbols[sym], sheet, r, 2);
            r++;
        }
        r++;

        // Calculations ---------------------------------------------------
        Cell(r, 0, "CALCULATIONS", st.Header); r++;
        Header(r++, "Symbol", "Description", "Value", "Unit", "Formula", "Note");
        var calcRows = new List<(string Sym, int Row)>();
        foreach (var c in Arr(a, "calcs"))
        {
            string sym = Sym(c);
            // Registered before its own formula is translated. Only symbols registered so far are
            // rewritten, so a symbol defined later stays as bare text.
            symbols[sym] = Name(sym);
            string f = Str(c, "formula") ?? throw new ArgumentException($"calc '{sym}' needs a formula");
            Cell(r, 0, sym, st.Bold);
            Cell(r, 1, Str(c, "name") ?? "");
            var vcell = ws.GetRow(r).CreateCell(2);
            // A formula that NPOI cannot parse is recorded as a warning. Placeholder text is
            // written instead, so the row still appears.
            try { vcell.SetCellFormula(Translate(f, symbols, null)); }
            catch (Exception e)
            {
                result.Warnings.Add($"{sym}: formula '{f}' rejected by Excel parser ({e.Message})");
                vcell.SetCellValue("#FORMULA?");
            }
            vcell.CellStyle = st.Result;
            Cell(r, 3, Str(c, "unit") ?? "");
            // Column E holds the untranslated formula as plain text with a single leading "=", so
            // Excel shows it but does not evaluate it.
            Cell(r, 4, "=" + f.TrimStart('='), st.Small);
            Cell(r, 5, Str(c, "note") ?? "", st.Small);
            DefineName(wb, symbols[sym], sheet, r, 2);
            calcRows.Add((sym, r));
            r++;
        }
        r++;

        // Checks ---------------------------------------------------------
        Cell(r, 0, "CHECKS", st.Header); r++;
        Header(r++, "Check", "Requirement", "Result", "", "Expression");
        // Each entry is (check name, row, requirement), used after evaluation to build
        // Result.Checks.
        var checkRows = new List<(string, int, string)>();
        foreach (var ck in Arr(a, "checks"))
        {
            string name = Str(ck, "name") ?? "check";
            string f = Str(ck, "formula") ?? throw new ArgumentException($"check '{name}' needs a formula");
            Cell(r, 0, name, st.Bold);
            Cell(r, 1, Str(ck, "requirement") ?? "", st.Wrap);
            var rcell = ws.GetRow(r).CreateCell(2);
            // The boolean expression is wrapped so the cell shows PASS or FAIL. For example,
            // "sigma<=f_y" becomes IF(CODE_sigma<=CODE_f_y,"PASS","FAIL").
            try { rcell.SetCellFormula("IF(" + Translate(f, symbols, null) + ",\"PASS\",\"FAIL\")"); }
            catch (Exception e)
            {
                result.Warnings.Add($"check '{name}': '{f}' rejected ({e.Message})");
                rcell.SetCellValue("#FORMULA?");
            }
            Cell(r, 4, f, st.Small);
            checkRows.Add((name, r, Str(ck, "requirement") ?? ""));
            r++;
        }
        r++;

        // References -----------------------------------------------------
        var refs = Arr(a, "references").Select(x => x.GetString()).ToList();
        if (refs.Count > 0)
        {
            Cell(r, 0, "REFERENCES", st.Header); r++;
            foreach (var refline in refs) { Cell(r, 0, refline ?? "", st.Small); r++; }
            r++;
        }

        // Charts ---------------------------------------------------------
        int dataCol = 7;                 // data block at H…
        int anchorRow = 1;
        foreach (var ch in Arr(a, "charts"))
        {
            var chartData = ChartData(ws, st, symbols, ch, dataCol, result);
            var xRange = chartData.XRange;
            var seriesRanges = chartData.SeriesRanges;
            var drawing = (XSSFDrawing)ws.CreateDrawingPatriarch();
            // The chart starts two columns after its data block and spans 9 columns and 18 rows.
            // With two series, data occupies H–J (7–9), so the chart covers columns 11 to 20.
            var anchor = drawing.CreateAnchor(0, 0, 0, 0, dataCol + chartData.Names.Count + 2, anchorRow,
                                              dataCol + chartData.Names.Count + 11, anchorRow + 18);
            var chart = (XSSFChart)drawing.CreateChart(anchor);
            string yLab = Str(ch, "y_label") ?? "y";
            string xLab = Str(ch, "x_label") ?? "x";
            chart.SetTitle(Str(ch, "title") ?? $"{yLab} vs {xLab}");
            var legend = chart.GetOrCreateLegend();
            legend.Position = NPOI.SS.UserModel.Charts.LegendPosition.Bottom;

            // A scatter chart in which every series shares the same x cell range.
            var data = chart.ChartDataFactory.CreateScatterChartData<double, double>();
            var bottomAxis = chart.ChartAxisFactory.CreateValueAxis(NPOI.SS.UserModel.Charts.AxisPosition.Bottom);
            var leftAxis = chart.ChartAxisFactory.CreateValueAxis(NPOI.SS.UserModel.Charts.AxisPosition.Left);
            leftAxis.Crosses = NPOI.SS.UserModel.Charts.AxisCrosses.AutoZero;
            var xSrc = NPOI.SS.UserModel.Charts.DataSources.FromNumericCellRange(ws, xRange);
            for (int i = 0; i < chartData.Names.Count; i++)
            {
                var ySrc = NPOI.SS.UserModel.Charts.DataSources.FromNumericCellRange(ws, seriesRanges[i]);
                var s = data.AddSeries(xSrc, ySrc);
                s.SetTitle(chartData.Names[i]);
            }
            chart.Plot(data, bottomAxis, leftAxis);
            // The next chart sits at least 20 rows lower, and its data block moves right by the
            // series count plus 13. Two series move dataCol from 7 to 22.
            anchorRow += Math.Max(20, chartData.DataRows + 3);
            dataCol += chartData.Names.Count + 13;
        }

        // Widths are in 1/256 of a character: 3584 is 14 characters, 10240 is 40, 8704 is 34 and
        // 7680 is 30.
        for (int i = 0; i < 6; i++)
            ws.SetColumnWidth(i, i == 1 ? 10240 : i == 5 ? 7680 : i == 4 ? 8704 : 3584);

        // Summary is rebuilt before evaluation, so its status formulas are evaluated and saved
        // along with everything else.
        UpdateSummary(wb);

        // Evaluate and report actual values ------------------------------
        try { XSSFFormulaEvaluator.EvaluateAllFormulaCells(wb); }
        catch (Exception e) { result.Warnings.Add($"workbook evaluation incomplete ({e.Message})"); }
        // Each cell is evaluated again through CellValue, so values are still reported when the
        // bulk evaluation above stopped partway.
        var eval = wb.GetCreationHelper().CreateFormulaEvaluator();
        foreach (var (sym, rrow) in calcRows)
        {
            var vcell = ws.GetRow(rrow).GetCell(2);
            result.Values[sym] = CellValue(vcell, eval);
        }
        foreach (var (name, rrow, req) in checkRows)
        {
            var vcell = ws.GetRow(rrow).GetCell(2);
            result.Checks.Add(new { name, requirement = req, result = CellValue(vcell, eval) });
        }
        // Any check whose result is not exactly "PASS" (FAIL, error text or null) makes the
        // overall result FAIL.
        result.Overall = result.Checks.Count == 0 ? "no checks"
            : result.Checks.All(c => (string?)c.GetType().GetProperty("result")!.GetValue(c) == "PASS") ? "PASS" : "FAIL";

        // File.Create truncates any existing file. The workbook is written in full, including
        // sheets loaded at the start.
        using (var fs = File.Create(path)) wb.Write(fs, false);
        return result;
    }

    /// <summary>
    /// Writes one chart's data block at column col and returns the series names, the x range, one y
    /// range per series, and the rows used (data plus title and header).
    /// </summary>
    private static (List<string> Names, CellRangeAddress XRange, List<CellRangeAddress> SeriesRanges, int DataRows)
        ChartData(XSSFSheet sh, Styles st, Dictionary<string, string> symbols, JsonElement chart, int col, Result result)
    {
        var xValues = new List<double>();
        var names = new List<string>();

        // An explicit x_values array takes precedence. Otherwise an x object with from, to and
        // optional points produces evenly spaced values.
        if (chart.TryGetProperty("x_values", out var xv) && xv.ValueKind == JsonValueKind.Array)
            xValues = xv.EnumerateArray().Select(e => e.GetDouble()).ToList();
        else if (chart.TryGetProperty("x", out var xr))
        {
            double from = xr.GetProperty("from").GetDouble(), to = xr.GetProperty("to").GetDouble();
            int n = xr.TryGetProperty("points", out var p) ? p.GetInt32() : 21;
            n = Math.Clamp(n, 2, 400);
            // The point count is clamped to between 2 and 400, so n-1 is never zero. For example,
            // from 0 to 10 with the default 21 points gives a step of 0.5.
            for (int i = 0; i < n; i++) xValues.Add(from + (to - from) * i / (n - 1));
        }
        if (xValues.Count == 0) throw new ArgumentException("chart needs x {from,to,points} or x_values");

        // Title goes on row 0, the header on row 1 and data from row 2. The data block therefore
        // always starts at the top, whatever anchorRow is.
        int r0 = 1;
        Cell(sh, r0 - 1 < 0 ? 0 : r0 - 1, col, Str(chart, "title") ?? "Chart data", st.Header);
        Cell(sh, r0, col, Str(chart, "x_label") ?? "x", st.Bold);
        for (int i = 0; i < xValues.Count; i++)
        {
            var row = sh.GetRow(r0 + 1 + i) ?? sh.CreateRow(r0 + 1 + i);
            row.CreateCell(col).SetCellValue(xValues[i]);
        }
        var seriesRanges = new List<CellRangeAddress>();
        int c = col + 1;
        foreach (var s in chart.GetProperty("series").EnumerateArray())
        {
            string name = Str(s, "name") ?? $"series {names.Count + 1}";
            names.Add(name);
            Cell(sh, r0, c, name, st.Bold);

            // Either explicit y values, or a per-x formula (symbol 'x')
            var yvals = s.TryGetProperty("values", out var vv) && vv.ValueKind == JsonValueKind.Array
                ? vv.EnumerateArray().Select(e => e.GetDouble()).ToList() : null;
            string? f = Str(s, "formula");
            for (int i = 0; i < xValues.Count; i++)
            {
                var row = sh.GetRow(r0 + 1 + i) ?? sh.CreateRow(r0 + 1 + i);
                var cell = row.CreateCell(c);
                // Explicit values win over a formula. When the list is shorter than x, the
                // remaining cells are created but left empty.
                if (yvals != null)
                {
                    if (i < yvals.Count) cell.SetCellValue(yvals[i]);
                }
                else if (f != null)
                {
                    // An absolute reference to this row's x cell. With col 7 and i = 0 it is
                    // "$H$3", which Translate substitutes for the bare symbol x.
                    var xref = new CellReference(r0 + 1 + i, col, true, true).FormatAsString();
                    // Only a failure on the first point is recorded, so a bad series formula
                    // yields one warning rather than one per point.
                    try { cell.SetCellFormula(Translate(f, symbols, xref)); }
                    catch (Exception e) { if (i == 0) result.Warnings.Add($"chart series '{name}': '{f}' rejected ({e.Message})"); }
                }
            }
            // Covers exactly the data rows, r0+1 to r0+count, in this series' column.
            seriesRanges.Add(new CellRangeAddress(r0 + 1, r0 + xValues.Count, c, c));
            c++;
        }
        var xRange = new CellRangeAddress(r0 + 1, r0 + xValues.Count, col, col);
        // DataRows includes the title and header rows. WriteSheet uses it to space the next chart
        // down.
        return (names, xRange, seriesRanges, xValues.Count + 2);
    }

    /// <summary>
    /// Recreates Summary from scratch and moves it to the front as the active sheet. It lists every
    /// other sheet with its purpose and a live status formula.
    /// </summary>
    private static void UpdateSummary(XSSFWorkbook wb)
    {
        int existing = wb.GetSheetIndex("Summary");
        if (existing >= 0) wb.RemoveSheetAt(existing);
        var ws = wb.CreateSheet("Summary");
        wb.SetSheetOrder("Summary", 0);
        var st = new Styles(wb);
        int r = 0;
        void Cell(int row, int col, string text, ICellStyle? style = null)
        {
            var row2 = ws.GetRow(row) ?? ws.CreateRow(row);
            var cell = row2.CreateCell(col);
            cell.SetCellValue(text);
            if (style != null) cell.CellStyle = style;
        }
        Cell(r, 0, "Engineering calculations - summary", st.Title); r++;
        Cell(r, 0, $"Generated {DateTime.Now:yyyy-MM-dd HH:mm}. Each sheet shows inputs (blue = editable), " +
                   "live formulas, checks and charts.", st.Small); r += 2;
        Header(ws, r, st, "Calculation", "Purpose", "Status"); r++;
        for (int i = 0; i < wb.NumberOfSheets; i++)
        {
            var s = wb.GetSheetAt(i);
            if (s.SheetName == "Summary") continue;
            Cell(r, 0, s.SheetName, st.Bold);
            // The purpose comes from the first cell of each sheet's second row, where WriteSheet
            // puts it.
            Cell(r, 1, s.GetRow(1)?.GetCell(0)?.StringCellValue ?? "", st.Wrap);
            var stat = ws.GetRow(r).CreateCell(2);
            // Apostrophes in the sheet name are doubled inside the quoted reference, as Excel
            // formula syntax requires.
            string refd = "'" + s.SheetName.Replace("'", "''") + "'";
            // FAIL takes priority over PASS. Any PASS or FAIL text in C1:C400 of the sheet counts,
            // and "-" is shown when neither appears.
            stat.SetCellFormula($"IF(COUNTIF({refd}!C1:C400,\"FAIL\")>0,\"FAIL\",IF(COUNTIF({refd}!C1:C400,\"PASS\")>0,\"PASS\",\"-\"))");
            r++;
        }
        ws.SetColumnWidth(0, 2048 * 4); ws.SetColumnWidth(1, 7 * 2560); ws.SetColumnWidth(2, 2560);
        wb.SetActiveSheet(0);
    }

    // Rewrite bare symbols to defined names (Code_sym); 'x' -> the series' x cell
    private static string Translate(string formula, Dictionary<string, string> symbols, string? xRef)
    {
        // Any leading "=" is dropped, so callers may pass formulas with or without it.
        formula = formula.Trim().TrimStart('=');
        // Splitting on a capturing group keeps quoted literals at odd indices. IF(a>b,"hi","lo")
        // splits into IF(a>b, then "hi", then a comma, then "lo", then ). Only even indices are
        // rewritten.
        var parts = Regex.Split(formula, "(\"[^\"]*\")");
        for (int i = 0; i < parts.Length; i += 2)       // leave string literals untouched
        {
            parts[i] = Token.Replace(parts[i], m =>
            {
                string id = m.Groups[1].Value;
                if (Reserved.Contains(id)) return id;
                // In chart formulas x always means the row's x cell, even if a symbol named x
                // exists. Elsewhere x goes through the symbol lookup like any other name.
                if (xRef != null && id == "x") return xRef;
                // The lookup is case-sensitive. Unknown identifiers, such as cell references or
                // names not yet defined, are left as written.
                if (symbols.TryGetValue(id, out var defined)) return defined;
                return id;
            });
        }
        return string.Concat(parts);
    }

    /// <summary>
    /// Creates a workbook-scoped name that refers to one absolute cell, such as 'Bolt check'!$C$7.
    /// </summary>
    private static void DefineName(XSSFWorkbook wb, string nameName, string sheet, int row, int col)
    {
        var name = wb.CreateName();
        name.NameName = nameName;
        name.RefersToFormula = "'" + sheet.Replace("'", "''") + "'!" +
                               new CellReference(row, col, true, true).FormatAsString();
    }

    private static string Sym(JsonElement e)
    {
        string s = Str(e, "symbol") ?? throw new ArgumentException("every input/calc needs a symbol");
        // Symbols must start with a letter or underscore and may have at most 41 characters.
        if (!Regex.IsMatch(s, @"^[A-Za-z_][A-Za-z0-9_]{0,40}$"))
            throw new ArgumentException($"symbol '{s}' must be letters/digits/underscore (e.g. d_cs, T_max).");
        return s;
    }

    /// <summary>
    /// Formula cells are evaluated, and numeric results are rounded to six decimals. Errors become
    /// "#ERROR" plus the Excel error code, and non-formula cells return their raw value. Any
    /// exception during this is turned into an "#EVAL" message instead of propagating.
    /// </summary>
    private static object? CellValue(ICell? cell, IFormulaEvaluator eval)
    {
        if (cell == null) return null;
        try
        {
            var ev = cell.CellType == CellType.Formula ? eval.Evaluate(cell) : null;
            if (ev != null)
                return ev.CellType switch
                {
                    CellType.Numeric => Math.Round(ev.NumberValue, 6),
                    CellType.String => ev.StringValue,
                    CellType.Boolean => ev.BooleanValue,
                    CellType.Error => "#ERROR " + FormulaError.ForInt(ev.ErrorValue).String,
                    _ => null
                };
            return cell.CellType switch
            {
                CellType.Numeric => cell.NumericCellValue,
                CellType.String => cell.StringCellValue,
                CellType.Boolean => cell.BooleanCellValue,
                _ => null
            };
        }
        catch (Exception e) { return "#EVAL " + e.Message; }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so a numeric "code" or
    /// "sheet" counts as absent.
    /// </summary>
    private static string? Str(JsonElement e, string p)
    {
        if (!e.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// A missing or non-array property yields an empty sequence, so optional sections are simply
    /// skipped.
    /// </summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e, string p)
    {
        if (!e.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.Array)
            return Enumerable.Empty<JsonElement>();
        return v.EnumerateArray();
    }

    private static void Cell(ISheet sh, int r, int c, string text, ICellStyle? style)
    {
        var row = sh.GetRow(r) ?? sh.CreateRow(r);
        var cell = row.CreateCell(c);
        cell.SetCellValue(text);
        if (style != null) cell.CellStyle = style;
    }

    private static void Header(ISheet sh, int r, Styles st, params string[] titles)
    { for (int i = 0; i < titles.Length; i++) Cell(sh, r, i, titles[i], st.ColHeader); }

    // -------------------------------------------------------------- read
    public static object Read(string path)
    {
        // A missing file is reported as ok = false rather than throwing.
        if (!File.Exists(path)) return new { ok = false };
        using var fs = File.OpenRead(path);
        var wb = new XSSFWorkbook(fs);
        var eval = wb.GetCreationHelper().CreateFormulaEvaluator();
        var sheets = new List<object>();
        for (int s = 0; s < wb.NumberOfSheets; s++)
        {
            var sh = wb.GetSheetAt(s);
            var rows = new List<string>();
            // Reads at most rows 0 to 200 and columns A–F of each sheet, which covers the layout
            // columns but not chart data.
            for (int r = 0; r <= Math.Min(sh.LastRowNum, 200); r++)
            {
                var row = sh.GetRow(r);
                if (row == null) continue;
                var vals = Enumerable.Range(0, 6).Select(c =>
                {
                    var cell = row.GetCell(c);
                    return cell == null ? "" : Convert.ToString(CellValue(cell, eval), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                }).ToList();
                // Blank rows are skipped. Cells are joined with " | ", and trailing separators
                // left by empty right-hand cells are trimmed.
                if (vals.Any(x => x.Length > 0))
                    rows.Add(string.Join(" | ", vals).TrimEnd(' ', '|'));
            }
            sheets.Add(new { name = sh.SheetName, rows });
        }
        return new { ok = true, path, sheets };
    }

    /// <summary>
    /// Each construction adds eight new fonts and cell styles to the workbook, once per WriteSheet
    /// call and once per UpdateSummary call.
    /// </summary>
    private sealed class Styles
    {
        public ICellStyle Title;
        public ICellStyle Header;
        public ICellStyle ColHeader;
        public ICellStyle Bold;
        public ICellStyle Input;
        public ICellStyle Result;
        public ICellStyle Small;
        public ICellStyle Wrap;

        public Styles(IWorkbook wb)
        {
            IFont Font(bool bold, short size = 11, short? color = null)
            {
                var f = wb.CreateFont();
                f.IsBold = bold;
                f.FontHeightInPoints = size;
                if (color.HasValue) f.Color = color.Value;
                return f;
            }
            ICellStyle Style(IFont f, short? fill = null, bool wrap = false)
            {
                var s = wb.CreateCellStyle();
                s.SetFont(f);
                if (fill.HasValue)
                {
                    s.FillForegroundColor = fill.Value;
                    s.FillPattern = FillPattern.SolidForeground;
                }
                s.WrapText = wrap;
                return s;
            }

            Title = Style(Font(true, 14));
            Header = Style(Font(true, 11, IndexedColors.DarkBlue.Index));
            ColHeader = Style(Font(true), IndexedColors.Grey25Percent.Index);
            Bold = Style(Font(true));
            // Input cells get blue text on a light blue fill, which the Summary note describes as
            // "blue = editable".
            Input = Style(Font(false, 11, IndexedColors.Blue.Index), IndexedColors.LightCornflowerBlue.Index);
            Result = Style(Font(true), IndexedColors.LightYellow.Index);
            Small = Style(Font(false, 9, IndexedColors.Grey50Percent.Index));
            Wrap = Style(Font(false));
        }
    }
}
