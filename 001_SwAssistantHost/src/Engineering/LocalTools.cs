/*
 * Builds the set of local tool plugins that share one ProjectContext, and implements three of
 * them: linking a project folder, listing its files with intake status, and reading a single file.
 * The catalog helpers build the JSON-schema objects each tool returns as Schema, and S pulls
 * string arguments out of the incoming JsonElement. Linking calls Link and then Refresh, and
 * listing calls Refresh again, so each inventory reflects the folder as it is on disk at that
 * moment. Reading dispatches on the lowercased extension. PDFs and images come back as base64
 * content items. Every other type is converted to text and returned in 60,000-character pages that
 * the caller continues with offset.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

// ===========================================================
// Local tool plugins: tools that run on the engineer's own machine against
// the linked project folder and its documents. Each plugin declares its
// tool schema.
// ===========================================================

public static class LocalToolCatalog
{
    /// <summary>Create all local tool plugins bound to one project.</summary>
    public static List<ILocalTool> Create(ProjectContext project) => new()
    {
        new LinkProjectTool(project),
        new ListProjectFilesTool(project),
        new ReadProjectFileTool(project),
        new MarkCoveredTool(project),
        new ReadPrdTool(project),
        new WritePrdTool(project),
        new UpdatePrdSectionTool(project),
        new WriteCalcSheetTool(project),
        new ReadCalcsTool(project),
        new RequestConventionDrawingsTool(),
        new SearchKnowledgeTool(),
        new ReadKnowledgeTool(),
        new KnowledgeStatusTool(),
        new ReadDrawingReferenceTool(),
        new GetModelDigestTool(),
        new FindOnlineTool()
    };

    // ---------- schema / output helpers ----------
    internal static JsonObject Obj(string[] required, params (string Name, JsonObject Schema)[] props)
    {
        // Each property is stored under its name, so a repeated name keeps only the last schema
        // passed.
        var p = new JsonObject();
        foreach (var (name, schema) in props) p[name] = schema;
        var o = new JsonObject { ["type"] = "object", ["properties"] = p };
        // The required key is added only when names are given, so ListProjectFilesTool, which
        // passes an empty array, gets a schema with no required entry at all.
        if (required.Length > 0) o["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        return o;
    }
    internal static JsonObject Str(string d) => new() { ["type"] = "string", ["description"] = d };
    internal static JsonObject Int(string d) => new() { ["type"] = "integer", ["description"] = d };
    internal static JsonObject StrArr(string d) => new()
        { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = d };
    /// <summary>
    /// Returns null both when the key is absent and when it holds a non-string value such as 5.
    /// Callers therefore use ?? either to supply a default or to throw.
    /// </summary>
    internal static string? S(JsonElement a, string k) =>
        a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

internal sealed class LinkProjectTool : ILocalTool
{
    private readonly ProjectContext P;
    public LinkProjectTool(ProjectContext p) => P = p;
    public string Name => "link_project_folder";
    public string Description => "Link an engineering project folder (STEP models, schematics, drawings, datasheets, notes…). Creates '<folder>\\MightyCad\\' with PRD.md, Calculations.xlsx and an intake ledger (MightyCad's own notes only), and returns an inventory of every file with its intake status. The folder also becomes where new SOLIDWORKS files and exports are saved - directly in it, never in the MightyCad subfolder.";
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "path" },
        ("path", LocalToolCatalog.Str("Absolute folder path.")));
    public string Risk => "modify";

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // A missing path throws before Link is called, so the currently linked folder is left
        // unchanged.
        var path = LocalToolCatalog.S(a, "path") ?? throw new ArgumentException("path is required");
        P.Link(path);
        var entries = P.Refresh();
        // Files are grouped by lowercased extension, so "a.STEP" and "b.step" both count under
        // ".step". A file with no extension has the key "" and is reported as "(none)".
        return Task.FromResult(ToolOutput.Json(new
        {
            folder = P.Root,
            workfolder = P.WorkDir,
            prd = P.PrdPath,
            calculationsSheet = P.CalcPath,
            files = entries.Count,
            byType = entries.GroupBy(f => Path.GetExtension(f.RelPath).ToLowerInvariant())
                .ToDictionary(g => g.Key == "" ? "(none)" : g.Key, g => g.Count()),
            pendingIntake = entries.Count(f => f.Status == "pending"),
            nextStep = "Inventory first; read only task-relevant project inputs. Search indexed reference libraries with search_knowledge; do not read whole knowledge libraries on every task."
        }));
    }
}

internal sealed class ListProjectFilesTool : ILocalTool
{
    private readonly ProjectContext P;
    public ListProjectFilesTool(ProjectContext p) => P = p;
    public string Name => "list_project_files";
    public string Description => "Files in the linked project folder with size and intake status (pending/covered). Rescans, so new or changed files show as pending.";
    public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>(),
        ("status", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("all", "pending", "covered"), ["description"] = "Filter (default all)." }));
    public string Risk => "read";
    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // Only "all" bypasses the filter. Any other value is compared literally, so an
        // unrecognised status such as "foo" yields an empty list.
        var status = LocalToolCatalog.S(a, "status") ?? "all";
        var all = P.Refresh().Where(f => status == "all" || f.Status == status).ToList();
        // The pending count is taken after filtering, so with status="covered" it is always 0.
        return Task.FromResult(ToolOutput.Json(new
        {
            folder = P.Root,
            count = all.Count,
            pending = all.Count(f => f.Status == "pending"),
            files = all.Select(f => new { path = f.RelPath, sizeKb = Math.Round(f.Size / 1024.0, 1), status = f.Status, notes = f.Notes })
        }));
    }
}

internal sealed class ReadProjectFileTool : ILocalTool
{
    private readonly ProjectContext P;
    public ReadProjectFileTool(ProjectContext p) => P = p;
    public string Name => "read_project_file";
    public string Description => "Read a file from the linked project: PDFs (schematics, datasheets, drawings) are given to you as documents (use pages for long PDFs), images as images, spreadsheets/CSV/text/Word as text, STEP files as a header summary (import the geometry with open_document). Long text is paged with offset.";
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "path" },
        ("path", LocalToolCatalog.Str("Path relative to the project folder (as listed) or absolute inside it.")),
        ("pages", LocalToolCatalog.Str("PDF page range, e.g. '1-20' (max 90 pages per read).")),
        ("offset", LocalToolCatalog.Int("Text: character offset to continue from.")));
    public string Risk => "read";
    /// <summary>
    /// Page size for text output: each call returns at most this many characters starting at
    /// offset.
    /// </summary>
    private const int TextChunk = 60_000;

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var path = P.Resolve(LocalToolCatalog.S(a, "path") ?? throw new ArgumentException("path is required"));
        // A missing file is reported as an error output rather than an exception.
        if (!File.Exists(path)) return Task.FromResult(ToolOutput.Text("Not found: " + path, true));
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var name = Path.GetFileName(path);
        // A non-numeric offset falls back to 0. A number that does not fit an Int32, such as 1.5,
        // makes GetInt32 throw.
        var offset = a.TryGetProperty("offset", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;

        // PDFs and images return before the text paging below, so offset has no effect on them.
        if (ext == ".pdf") return Task.FromResult(Pdf(path, name, LocalToolCatalog.S(a, "pages")));
        if (ImageExt.Contains(ext)) return Task.FromResult(Image(path, name));

        string text;
        // The checks run in order and the first match wins. Anything not matched falls through to
        // a size-only description.
        if (TextExt.Contains(ext)) text = File.ReadAllText(path);
        else if (ext is ".xlsx" or ".xls" or ".xlsm") text = Spreadsheet(path);
        else if (ext == ".docx") text = Docx(path);
        else if (ext is ".step" or ".stp") text = StepSummary(path);
        else if (ext is ".sldprt" or ".sldasm" or ".slddrw" or ".igs" or ".x_t" or ".stl" or ".iges")
            text = $"{name}: CAD file ({new FileInfo(path).Length / 1024} kB). Open or import it in SOLIDWORKS with open_document(path='{path}') to inspect it.";
        else text = $"{name}: binary file of type '{ext}' ({new FileInfo(path).Length / 1024} kB) - cannot be read as text. Ask the engineer what it contains if relevant.";

        // Example with a 150,000-character text: offset 60,000 returns characters 60,000–119,999
        // and reports 30,000 more with next offset 120,000. Offset 120,000 then returns the
        // remainder with no continuation note. An offset past the end is capped by Math.Min and
        // yields an empty chunk.
        var chunk = text.Length > offset + TextChunk ? text.Substring(offset, TextChunk) : text[Math.Min(offset, text.Length)..];
        var more = text.Length > offset + TextChunk ? $"\n\n[... {text.Length - offset - TextChunk} more characters - call again with offset={offset + TextChunk}]" : "";
        return Task.FromResult(ToolOutput.Text($"=== {name} ===\n{chunk}{more}"));
    }

    internal static ToolOutput Pdf(string path, string name, string? pages)
    {
        // Import mode opens the document so that its pages can be copied into the new document
        // built below.
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        int total = doc.PageCount, first = 1, last = total;
        if (!string.IsNullOrWhiteSpace(pages))
        {
            // Accepts a single page such as "5" or a range such as "3-7", with optional spaces. A
            // single page sets last equal to first.
            var m = Regex.Match(pages, @"^\s*(\d+)\s*(?:-\s*(\d+))?\s*$");
            if (!m.Success) return ToolOutput.Text("pages must look like '1-20'.", true);
            first = int.Parse(m.Groups[1].Value); last = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : first;
        }
        first = Math.Clamp(first, 1, total);
        // Trace for "10-200" on a 150-page file: first stays 10, last becomes min(200, 99) = 99,
        // giving 90 pages. A reversed range such as "5-2" is clamped up to first, giving page 5
        // only.
        last = Math.Clamp(Math.Min(last, first + 89), first, total);
        byte[] bytes;
        // The original bytes are sent unchanged only for the full range of a file under 25,000,000
        // bytes. Because of the 90-page cap, that is only possible when total is 90 or less.
        // Otherwise the selected pages are copied into a new document and saved to memory.
        if (first == 1 && last == total && new FileInfo(path).Length < 25_000_000)
        {
            bytes = File.ReadAllBytes(path);
        }
        else
        {
            var sub = new PdfSharp.Pdf.PdfDocument();
            for (int i = first - 1; i < last; i++) sub.AddPage(doc.Pages[i]);
            using var ms = new MemoryStream();
            sub.Save(ms);
            bytes = ms.ToArray();
        }
        var note = first == 1 && last == total ? $" All {total} pages." : $" Pages {first}-{last} of {total}; retrieve other pages only when relevant.";
        return new ToolOutput(new List<ContentItem>
        {
            new TextItem($"=== {name} ==={note}"),
            new PdfItem(name, Convert.ToBase64String(bytes))
        }, false);
    }

    private static ToolOutput Image(string path, string name)
    {
        using var img = System.Drawing.Image.FromFile(path);
        // The longest side is scaled to at most 1,568 px, and smaller images are never enlarged.
        // For example, 3136x2000 gives a scale of 0.5 and an output of 1568x1000. Math.Max keeps
        // each side at least 1 px.
        double scale = Math.Min(1.0, 1568.0 / Math.Max(img.Width, img.Height));
        using var bmp = new System.Drawing.Bitmap(Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale)));
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        string mime = "image/png";
        // If the PNG exceeds 3,500,000 bytes, the stream is emptied and the same bitmap is
        // re-encoded as JPEG, and the MIME type is switched to match.
        if (ms.Length > 3_500_000) { ms.SetLength(0); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg); mime = "image/jpeg"; }
        return new ToolOutput(new List<ContentItem>
        {
            new TextItem($"=== {name} === ({img.Width}x{img.Height})"),
            new ImageItem(mime, Convert.ToBase64String(ms.ToArray()))
        }, false);
    }

    /// <summary>
    /// Renders every sheet as comma-joined rows. Each sheet is capped at 3,001 rows counted from
    /// its first row and at the first 60 cells of each row. Commas inside values become semicolons
    /// so the separators stay unambiguous. Rows whose cells are all empty are skipped.
    /// </summary>
    private static string Spreadsheet(string path)
    {
        using var fs = File.OpenRead(path);
        var wb = NPOI.SS.UserModel.WorkbookFactory.Create(fs);
        var fmt = new NPOI.SS.UserModel.DataFormatter();
        var eval = wb.GetCreationHelper().CreateFormulaEvaluator();
        var sb = new StringBuilder();
        for (int si = 0; si < wb.NumberOfSheets; si++)
        {
            var sheet = wb.GetSheetAt(si);
            sb.AppendLine($"--- sheet: {sheet.SheetName} ---");
            for (int r = sheet.FirstRowNum; r <= Math.Min(sheet.LastRowNum, sheet.FirstRowNum + 3000); r++)
            {
                var row = sheet.GetRow(r);
                if (row == null) continue;
                var cells = new List<string>();
                for (int c = 0; c < Math.Min(row.LastCellNum, 60); c++)
                {
                    var cell = row.GetCell(c);
                    string v = "";
                    // Formula evaluation or formatting can fail, for example on an unsupported
                    // function. In that case the cell's own ToString text is used instead.
                    try { v = cell == null ? "" : fmt.FormatCellValue(cell, eval); } catch { v = cell?.ToString() ?? ""; }
                    cells.Add(v.Replace(",", ";"));
                }
                // Trailing empty cells leave trailing commas, which TrimEnd removes.
                if (cells.Any(x => x.Length > 0)) sb.AppendLine(string.Join(",", cells).TrimEnd(','));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only the main body part word/document.xml is read. Paragraph ends become newlines, tab
    /// elements become tabs, all remaining tags are stripped, and XML entities are then decoded.
    /// </summary>
    private static string Docx(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var entry = zip.GetEntry("word/document.xml");
        if (entry == null) return "(no document body)";
        using var sr = new StreamReader(entry.Open());
        var xml = sr.ReadToEnd();
        xml = Regex.Replace(xml, @"</w:p>", "\n");
        xml = Regex.Replace(xml, @"<w:tab/>", "\t");
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(xml, @"<[^>]+>", ""));
    }

    /// <summary>
    /// Makes a single streaming pass over the file. It keeps the first FILE_NAME line, counts lines
    /// starting with "#" as entities, collects distinct product names in sorted order, and copies
    /// any FILE_DESCRIPTION and FILE_SCHEMA lines.
    /// </summary>
    private static string StepSummary(string path)
    {
        var sb = new StringBuilder();
        var products = new SortedSet<string>();
        int n = 0; string? header = null;
        foreach (var line in File.ReadLines(path))
        {
            if (header == null && line.StartsWith("FILE_NAME", StringComparison.OrdinalIgnoreCase)) header = line;
            if (line.StartsWith("#")) n++;
            var m = Regex.Match(line, @"PRODUCT\s*\(\s*'([^']*)'");
            // Collection stops at 300 names, and any later new name is dropped.
            if (m.Success && products.Count < 300) products.Add(m.Groups[1].Value);
            if (line.Contains("FILE_DESCRIPTION") || line.Contains("FILE_SCHEMA")) sb.AppendLine(line.Trim());
        }
        // The summary line is inserted at the front only after the scan, because the entity count
        // is known only then. With no FILE_NAME line, an empty line takes the header's place.
        sb.Insert(0, $"STEP file {Path.GetFileName(path)} ({new FileInfo(path).Length / 1024} kB, {n} entities)\n{header}\n");
        sb.AppendLine($"Products ({products.Count}): {string.Join(", ", products)}");
        sb.AppendLine("Import the geometry with open_document(path=...) to measure it (component heights, keep-outs, connector positions).");
        return sb.ToString();
    }

    /// <summary>
    /// Matched against the lowercased extension, so every entry in these lists must be lowercase.
    /// </summary>
    private static readonly string[] TextExt = new[] { ".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".log", ".ini", ".yaml", ".yml", ".net", ".cir", ".sp", ".bom", ".rpt", ".html", ".htm" };
    private static readonly string[] ImageExt = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
}
