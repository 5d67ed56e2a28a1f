/*
 * Builds the agent's list of local engineering tools and defines the result types they return,
 * plus the tools that link a project folder, list its files and read them. LocalToolCatalog.Create
 * assembles the core tools around one shared ProjectContext and adds two company-file tools only
 * when CompanyFolders.All() returns something. Its small helpers build JSON-Schema objects for
 * tool inputs and pull string arguments out of the JsonElement each tool receives. Each
 * ExecuteAsync reads its arguments, calls the shared ProjectContext and returns a ToolOutput
 * already wrapped in a completed Task. ReadProjectFileTool dispatches on file extension: PDFs and
 * images come back as base64 content items, while spreadsheets, Word, STEP and plain text become
 * text paged in 60,000-character chunks.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NPOI.XSSF.UserModel;

namespace SwAssistant.Host.Engineering;

/// <summary>Result of a local tool: content items plus an error flag.</summary>
public sealed record ToolOutput(List<ContentItem> Content, bool IsError)
{
    /// <summary>
    /// Wraps one string in a single-item content list; the error flag is false unless the caller
    /// sets it.
    /// </summary>
    public static ToolOutput Text(string t, bool isError = false) => new(new() { new TextItem(t) }, isError);
    /// <summary>
    /// Serializes any object without indentation and returns it as one non-error text item.
    /// </summary>
    public static ToolOutput Json(object o) => Text(JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = false }));
}

/// <summary>One piece of a tool result: text, an image or a PDF document (base64).</summary>
public abstract record ContentItem;
public sealed record TextItem(string Text) : ContentItem;
public sealed record ImageItem(string MediaType, string Base64) : ContentItem;
public sealed record PdfItem(string Title, string Base64) : ContentItem;

/// <summary>Assembles the engineering tools available to the agent.</summary>
public static class LocalToolCatalog
{
    /// <summary>
    /// Every project tool gets the same ProjectContext instance, so state one tool sets through it
    /// is seen by the others.
    /// </summary>
    public static List<ILocalTool> Create(ProjectContext project)
    {
        var tools = Core(project);
        // The two company-file tools are appended only when at least one company folder is
        // returned.
        if (CompanyFolders.All().Count > 0)
            tools.AddRange(new ILocalTool[] { new FindCompanyFilesTool(), new ReadCompanyFileTool() });
        return tools;
    }

    /// <summary>
    /// Core builds a fresh list on each call, so the AddRange in Create never changes a list held
    /// elsewhere.
    /// </summary>
    static List<ILocalTool> Core(ProjectContext project) => new()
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
        new ReadEngineeringNoteTool(),
        new SearchEngineeringNotesTool(),
        new GetModelDigestTool(),
        new FindOnlineTool(),
    };

    // ---------- tiny JSON-Schema builders ----------

    internal static JsonObject Obj(string[] required, params (string n, JsonObject schema)[] props)
    {
        var p = new JsonObject();
        foreach (var (n, s) in props) p[n] = s;
        var o = new JsonObject { ["type"] = "object", ["properties"] = p };
        // The "required" key is left out entirely when no names are given. For example,
        // Obj(new[]{"path"}, ("path", Str(...))) yields type object, a properties map holding
        // path, and required ["path"].
        if (required.Length > 0) o["required"] = new JsonArray(required.Select(r => (JsonNode?)r).ToArray());
        return o;
    }

    internal static JsonObject Str(string d) => new() { ["type"] = "string", ["description"] = d };
    internal static JsonObject Int(string d) => new() { ["type"] = "integer", ["description"] = d };
    internal static JsonObject StrArr(string d) => new() { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = d };

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON string, so a number sent for
    /// a string argument is treated as absent.
    /// </summary>
    internal static string? S(JsonElement a, string k) => a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

// ---------------------------------------------------------------------------
// 1) PROJECT FOLDER INTAKE - the engineer points MightyCad at a project folder; MightyCad inventories it
//    (new SOLIDWORKS files and exports are saved in the folder itself; its own notes are kept in a
//    '\MightyCad\' subfolder), and reads the schematics / datasheets / drawings relevant to the task.
// ---------------------------------------------------------------------------

internal sealed class LinkProjectTool(ProjectContext p) : ILocalTool
{
    public string Name => "link_project_folder";
    public string Description => "Link an engineering project folder (STEP models, schematics, drawings, datasheets, notes…). Creates '<folder>\\MightyCad\\' with PRD.md, Calculations.xlsx and an intake ledger (MightyCad's own notes only), and returns an inventory of every file with its intake status. The folder also becomes where new SOLIDWORKS files and exports are saved - directly in it, never in the MightyCad subfolder.";
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "path" }, ("path", LocalToolCatalog.Str("Absolute folder path.")));
    public string Risk => "modify";

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // A missing path throws ArgumentException. Link runs before Refresh, so the returned
        // inventory reflects the state after linking.
        p.Link(LocalToolCatalog.S(a, "path") ?? throw new ArgumentException("path is required"));
        var files = p.Refresh();
        // by_type groups files by lowercased extension, so A.STEP and b.step both count under
        // ".step", and files without an extension are counted under "(none)".
        return Task.FromResult(ToolOutput.Json(new
        {
            project = p.Root,
            work_folder = p.WorkDir,
            prd = p.PrdPath,
            calculations = p.CalcPath,
            files = files.Count,
            by_type = files.GroupBy(f => Path.GetExtension(f.RelPath).ToLowerInvariant()).ToDictionary(g => g.Key == "" ? "(none)" : g.Key, g => g.Count()),
            pending = files.Count(f => f.Status == "pending"),
            next = "Inventory first; read only task-relevant project inputs. Search indexed reference libraries with search_knowledge; do not read whole knowledge libraries on every task."
        }));
    }
}

internal sealed class ListProjectFilesTool(ProjectContext p) : ILocalTool
{
    public string Name => "list_project_files";
    public string Description => "Files in the linked project folder with size and intake status (pending/covered). Rescans, so new or changed files show as pending.";
    public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>(),
        ("status", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("all", "pending", "covered"), ["description"] = "Filter (default all)." }));
    public string Risk => "read";

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // Any value other than "all" is compared directly with each file's Status, so an unknown
        // filter yields an empty list.
        var status = LocalToolCatalog.S(a, "status") ?? "all";
        var files = p.Refresh().Where(f => status == "all" || f.Status == status).ToList();
        // Counts are taken after filtering, so with status=covered the pending count is 0. kb is
        // rounded to one decimal, e.g. 1536 bytes gives 1.5.
        return Task.FromResult(ToolOutput.Json(new
        {
            project = p.Root,
            total = files.Count,
            pending = files.Count(f => f.Status == "pending"),
            files = files.Select(f => new { path = f.RelPath, kb = Math.Round(f.Size / 1024.0, 1), status = f.Status, notes = f.Notes })
        }));
    }
}

internal sealed class ReadProjectFileTool(ProjectContext p) : ILocalTool
{
    public string Name => "read_project_file";
    public string Description => "Read a file from the linked project: PDFs (schematics, datasheets, drawings) are given to you as documents (use pages for long PDFs), images as images, spreadsheets/CSV/text/Word as text, STEP files as a header summary (import the geometry with open_document). Long text is paged with offset.";
    public JsonObject Schema => LocalToolCatalog.Obj(new[] { "path" },
        ("path", LocalToolCatalog.Str("Path relative to the project folder (as listed) or absolute inside it.")),
        ("pages", LocalToolCatalog.Str("PDF page range, e.g. '1-20' (max 90 pages per read).")),
        ("offset", LocalToolCatalog.Int("Text: character offset to continue from.")));
    public string Risk => "read";
    /// <summary>
    /// Maximum number of characters returned per text read; longer text is continued with offset.
    /// </summary>
    const int TextChunk = 60_000;

    public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var path = p.Resolve(LocalToolCatalog.S(a, "path") ?? throw new ArgumentException("path is required"));
        var pages = LocalToolCatalog.S(a, "pages");
        // offset is read only when it is a JSON number, and otherwise stays 0; GetInt32 throws if
        // the number does not fit an Int32.
        var offset = a.TryGetProperty("offset", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;
        return Task.FromResult(ReadFile(path, pages, offset));
    }

    internal static ToolOutput ReadFile(string path, string? pages, int offset)
    {
        // A missing file comes back as an error result rather than an exception.
        if (!File.Exists(path)) return ToolOutput.Text("Not found: " + path, true);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var name = Path.GetFileName(path);

        // PDFs and images return before the paging below, so offset has no effect on them.
        if (ext == ".pdf") return Pdf(path, name, pages);
        if (ImageExt.Contains(ext)) return Image(path, name);

        string text;
        // ext was lowercased, so ".TXT" also matches the plain-text list.
        if (TextExt.Contains(ext)) text = File.ReadAllText(path);
        else if (ext is ".xlsx" or ".xls" or ".xlsm") text = Spreadsheet(path);
        else if (ext == ".docx") text = Docx(path);
        else if (ext is ".step" or ".stp") text = StepSummary(path);
        else if (ext is ".sldprt" or ".sldasm" or ".slddrw" or ".igs" or ".x_t" or ".stl" or ".iges")
            text = $"{name}: CAD file ({new FileInfo(path).Length / 1024} kB). Open or import it in SOLIDWORKS with open_document(path='{path}') to inspect it.";
        else text = $"{name}: binary file of type '{ext}' ({new FileInfo(path).Length / 1024} kB) - cannot be read as text. Ask the engineer what it contains if relevant.";

        // Trace: for 150,000 characters at offset 60,000, 150,000 > 120,000, so characters 60,000
        // to 119,999 are returned. At offset 120,000 the rest is returned with no continuation
        // note. An offset past the end gives an empty chunk via Math.Min.
        var chunk = text.Length > offset + TextChunk ? text.Substring(offset, TextChunk) : text.Substring(Math.Min(offset, text.Length));
        // The note gives the remaining count and the next offset, e.g. 30,000 more and
        // offset=120,000 in the trace above.
        var more = text.Length > offset + TextChunk ? $"\n\n[... {text.Length - offset - TextChunk} more characters - call again with offset={offset + TextChunk}]" : "";
        return ToolOutput.Text($"=== {name} ===\n{chunk}{more}");
    }

    internal static ToolOutput Pdf(string path, string name, string? pages)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        int total = doc.PageCount, from = 1, to = total;
        if (!string.IsNullOrWhiteSpace(pages))
        {
            // Accepts a single page such as "5" or a range such as "3-7", with optional
            // whitespace.
            var m = System.Text.RegularExpressions.Regex.Match(pages, @"^\s*(\d+)\s*(?:-\s*(\d+))?\s*$");
            if (!m.Success) return ToolOutput.Text("pages must look like '1-20'.", true);
            // A single number means just that page.
            from = int.Parse(m.Groups[1].Value); to = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : from;
        }
        // At most 90 pages are sent. Trace: "80-200" on a 150-page file gives from 80, to
        // min(200,169)=169, clamped to 150. A reversed range like "10-3" is clamped up to from,
        // giving only page 10.
        from = Math.Clamp(from, 1, total); to = Math.Clamp(Math.Min(to, from + 89), from, total);
        byte[] bytes;
        // The file is sent byte-for-byte only when the full range is requested and it is under
        // 25,000,000 bytes; otherwise the chosen pages are copied into a new document, which
        // Import open mode allows.
        if (from == 1 && to == total && new FileInfo(path).Length < 25_000_000) bytes = File.ReadAllBytes(path);
        else
        {
            using var slice = new PdfSharp.Pdf.PdfDocument();
            // Requested pages are 1-based while doc.Pages is 0-based.
            for (int i = from - 1; i < to; i++) slice.AddPage(doc.Pages[i]);
            using var ms = new MemoryStream();
            slice.Save(ms);
            bytes = ms.ToArray();
        }
        var note = from == 1 && to == total ? $" All {total} pages." : $" Pages {from}-{to} of {total}; retrieve other pages only when relevant.";
        // The text header comes before the PDF item so the title and page note precede the
        // document.
        return new ToolOutput(new() { new TextItem("=== " + name + " ===" + note), new PdfItem(name, Convert.ToBase64String(bytes)) }, false);
    }

    static ToolOutput Image(string path, string name)
    {
        using var img = System.Drawing.Image.FromFile(path);
        // Scales so the longer side is at most 1568 px and never enlarges. Trace: 3136x2000 gives
        // s=0.5 and 1568x1000. Math.Max(1, …) keeps a very thin side from reaching 0.
        double s = Math.Min(1.0, 1568.0 / Math.Max(img.Width, img.Height));
        using var small = new System.Drawing.Bitmap(Math.Max(1, (int)(img.Width * s)), Math.Max(1, (int)(img.Height * s)));
        using (var g = System.Drawing.Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, small.Width, small.Height); }
        using var ms = new MemoryStream();
        small.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        var mime = "image/png";
        // A PNG over 3,500,000 bytes is re-encoded as JPEG into the emptied stream. The header
        // still reports the original dimensions.
        if (ms.Length > 3_500_000) { ms.SetLength(0); small.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg); mime = "image/jpeg"; }
        return new ToolOutput(new() { new TextItem($"=== {name} === ({img.Width}x{img.Height})"), new ImageItem(mime, Convert.ToBase64String(ms.ToArray())) }, false);
    }

    static string Spreadsheet(string path)
    {
        using var fs = File.OpenRead(path);
        // WorkbookFactory opens both .xls and .xlsx. The evaluator lets formula cells show
        // computed values instead of formula text.
        var wb = NPOI.SS.UserModel.WorkbookFactory.Create(fs);
        var fmt = new NPOI.SS.UserModel.DataFormatter();
        var ev = wb.GetCreationHelper().CreateFormulaEvaluator();
        var sb = new StringBuilder();
        for (int s = 0; s < wb.NumberOfSheets; s++)
        {
            var sh = wb.GetSheetAt(s);
            sb.AppendLine($"--- sheet: {sh.SheetName} ---");
            // Reads at most 3,001 rows per sheet counting from the first row, and at most 60
            // columns per row.
            for (int r = sh.FirstRowNum; r <= Math.Min(sh.LastRowNum, sh.FirstRowNum + 3000); r++)
            {
                var row = sh.GetRow(r);
                if (row == null) continue;
                var cells = new List<string>();
                for (int c = 0; c < Math.Min((int)row.LastCellNum, 60); c++)
                {
                    var cell = row.GetCell(c);
                    string text;
                    // If formatting or evaluation fails, the cell's plain ToString is used so one
                    // bad cell does not abort the sheet.
                    try { text = cell == null ? "" : fmt.FormatCellValue(cell, ev); }
                    catch { text = cell?.ToString() ?? ""; }
                    // Commas inside cells become semicolons so the comma-joined row keeps its
                    // column boundaries.
                    cells.Add(text.Replace(",", ";"));
                }
                // Rows with no text are skipped, and trailing empty cells are trimmed, e.g.
                // "a,b,," becomes "a,b".
                if (cells.Any(x => x.Length > 0)) sb.AppendLine(string.Join(",", cells).TrimEnd(','));
            }
        }
        return sb.ToString();
    }

    static string Docx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // A .docx is a zip archive; only the main body part is read, so headers, footers and notes
        // are not included.
        var doc = zip.GetEntry("word/document.xml");
        if (doc == null) return "(no document body)";
        using var rd = new StreamReader(doc.Open());
        var xml = rd.ReadToEnd();
        // Paragraph ends become newlines and tabs become tab characters before all remaining tags
        // are stripped, then entities such as &amp; are decoded.
        xml = Regex.Replace(xml, @"</w:p>", "\n");
        xml = Regex.Replace(xml, @"<w:tab/>", "\t");
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(xml, @"<[^>]+>", ""));
    }

    static string StepSummary(string path)
    {
        var sb = new StringBuilder();
        var products = new SortedSet<string>();
        int entities = 0;
        string? header = null;
        // Single streaming pass over the lines, so large STEP files are never loaded whole.
        foreach (var line in File.ReadLines(path))
        {
            if (header == null && line.StartsWith("FILE_NAME", StringComparison.OrdinalIgnoreCase)) header = line;
            // Entities are counted as lines starting with '#', so an entity spread over several
            // lines counts once.
            if (line.StartsWith("#")) entities++;
            var m = Regex.Match(line, @"PRODUCT\s*\(\s*'([^']*)'");
            // Product names are de-duplicated and sorted, and no more are added once 300 distinct
            // names are held.
            if (m.Success && products.Count < 300) products.Add(m.Groups[1].Value);
            if (line.Contains("FILE_DESCRIPTION") || line.Contains("FILE_SCHEMA")) sb.AppendLine(line.Trim());
        }
        // The summary line is inserted at the front after the loop because the entity count is
        // known only then; if no FILE_NAME line was found, the header line is blank.
        sb.Insert(0, $"STEP file {Path.GetFileName(path)} ({new FileInfo(path).Length / 1024} kB, {entities} entities)\n{header}\n");
        sb.AppendLine($"Products ({products.Count}): {string.Join(", ", products)}");
        sb.AppendLine("Import the geometry with open_document(path=...) to measure it (component heights, keep-outs, connector positions).");
        return sb.ToString();
    }

    /// <summary>
    /// Extensions returned verbatim as text, subject to paging.
    /// </summary>
    static readonly string[] TextExt = { ".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".log", ".ini", ".yaml", ".yml", ".net", ".cir", ".sp", ".bom", ".rpt", ".html", ".htm" };
    static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
}
