/*
 * Learns a company's drafting conventions from its drawings and writes them up as a Markdown
 * report. AddPath and AddUpload queue PDFs in a locked item list. Each entry is keyed by a short
 * SHA-256 prefix and marked known when the conventions database already holds it. Templates, sheet
 * formats, note blocks and exported conventions files skip the queue and go straight into the
 * database. BuildAsync reads queued, failed and reading entries three at a time, sending the first
 * pages to a reader model through a forced tool call, and turns the tool input into a record with
 * ToRecord. Each record is added to the shared database under a semaphore and saved at once; then
 * a writer model turns the scored parameters into the report, which is stored in the database and
 * in LastReport.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic.Models.Messages;
using PdfSharp.Pdf.IO;
using SwAssistant.Host.Agent;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Staged conventions learning: the user adds PDF drawings one at a time or in large batches
/// (own folder / drag). Each drawing is read against the parameter catalogue in one small tool
/// call, and its findings are scored per parameter in the conventions database. The synthesis
/// writer then writes the report from those scored parameters, so it reflects what the
/// company's drawings actually contain, not one drawing's habits.
/// </summary>
public sealed class ConventionsBuilder
{
    /// <summary>First report needs at least this many new/failed drawings queued (later batches need no minimum).</summary>
    public const int MinDrawings = 10;
    /// <summary>
    /// Caps a batch: AddPath refuses further files once this many entries in the list are not
    /// marked known.
    /// </summary>
    public const int MaxDrawings = 100;
    /// <summary>Pages read per drawing: the drawing's own title block lives there; spec sheets later in a pack stay out of the tally.</summary>
    public const int MaxPagesPerDrawing = 4;
    /// <summary>
    /// 30,000,000 bytes. A PDF above this is refused by AddPath before its bytes are read or
    /// hashed.
    /// </summary>
    private const long MaxBytes = 30_000_000;

    /// <summary>
    /// Built once in the static constructor. ExtractAsync turns its properties into the tool's
    /// input schema and its required array into the tool's required list, so the schema and the
    /// tool cannot drift apart.
    /// </summary>
    private static readonly JsonObject FindingsSchema;
    /// <summary>
    /// One line per catalogue parameter as "id - description", joined with newlines. It is appended
    /// to every reading prompt so the model reports against these ids.
    /// </summary>
    private static readonly string Catalogue;

    /// <summary>
    /// Runs once before the first use of the class, so the process enum reflects
    /// ConventionParameters.Processes as it stands at that moment.
    /// </summary>
    static ConventionsBuilder()
    {
        // Only drawing_number, kind, processes and parameters are required. Optional fields the
        // model leaves out are read as empty strings or false by ToRecord, so the record never
        // carries nulls for them.
        var findingsSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["drawing_number"] = S("As printed in the title block."),
                ["title"] = S("Part/assembly name as printed."),
                ["revision_as_shown"] = S("Current revision exactly as printed."),
                ["drawing_date"] = S("Date of the latest revision or approval as printed, converted to YYYY-MM-DD if possible; empty if not shown."),
                ["preliminary"] = new JsonObject { ["type"] = "boolean", ["description"] = "True if marked preliminary/prototype/not released." },
                ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(
                    "part", "assembly", "weldment", "sheet_metal_part", "casting_drawing", "molding_drawing",
                    "machining_drawing", "label", "pcb", "cable_harness", "installation", "other"),
                    ["description"] = "What this drawing documents, concluded from the drawing itself." },
                ["processes"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "EVERY manufacturing process this drawing shows, each with its evidence. A part is often produced by several " +
                                      "(die cast or molded, THEN CNC machined; sheet metal then welded). Never force one process; if there is no " +
                                      "evidence, use 'other' with 'no evidence'.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["process"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(ConventionParameters.Processes.Select(p => (System.Text.Json.Nodes.JsonNode)p).ToArray()) },
                            ["evidence"] = S("What on the drawing shows it (cited standard, notes, draft/parting line, machined-surface marking, bend notes...).")
                        },
                        ["required"] = new JsonArray("process", "evidence")
                    }
                },
                ["parameters"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "The value this drawing shows for each catalogue parameter you can observe (skip what is not on the drawing). Short canonical " +
                                      "values (e.g. 'ISO 2768-mK', 'first angle', 'A3', '2 decimals'); verbatim evidence.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["id"] = S("Catalogue parameter id."),
                            ["value"] = S("The convention value shown."),
                            ["evidence"] = S("Verbatim text / where on the sheet.")
                        },
                        ["required"] = new JsonArray("id", "value")
                    }
                },
                ["extra_parameters"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Conventions this drawing follows that are NOT in the catalogue (new id as group.name, snake_case, using the " +
                                      "catalogue's groups where they fit).",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["id"] = S("New parameter id."),
                            ["description"] = S("What the parameter is."),
                            ["value"] = S("Value shown."),
                            ["evidence"] = S("Verbatim evidence.")
                        },
                        ["required"] = new JsonArray("id", "description", "value")
                    }
                },
                ["unclear"] = S("What you could not read or are unsure about.")
            },
            ["required"] = new JsonArray("drawing_number", "kind", "processes", "parameters")
        };
        // Assigned from the local only after the whole object tree is built.
        FindingsSchema = findingsSchema;
        Catalogue = string.Join("\n", ConventionParameters.All.Select(p => p.Id + " - " + p.Description));
    }

    /// <summary>
    /// One entry in the intake list. BuildAsync moves its Status from queued to reading, then to
    /// done or failed, and back to queued on cancellation. Entries marked known are never read.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// The first 8 hex characters of a new GUID. Remove uses it to pick the entry.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];
        public required string Name { get; init; }
        public required string Path { get; init; }
        public long Size { get; init; }
        /// <summary>
        /// The first 16 hex characters of the SHA-256 of the file bytes. It detects duplicates in
        /// the list and matches drawings already stored in the database.
        /// </summary>
        public string Sha { get; init; } = "";
        /// <summary>queued | known (already learned earlier) | reading | done | failed</summary>
        public string Status { get; set; } = "queued";
        /// <summary>
        /// Set to the exception message when reading fails. BuildAsync clears it when a new read of
        /// the entry starts.
        /// </summary>
        public string? Error { get; set; }
        /// <summary>
        /// For known entries this is a fixed note. After a successful read it is the record summary
        /// plus the counts returned by the database.
        /// </summary>
        public string? Summary { get; set; }
    }

    /// <summary>
    /// Guarded by lock(_items). Items hands out a copy of the list, but the entries are the same
    /// objects, so status changes made in BuildAsync show up in the next snapshot.
    /// </summary>
    private readonly List<Item> _items = new();
    /// <summary>
    /// A folder per builder instance, named after the local time of construction. Only uploaded
    /// bytes are written here; files added by path stay where they are.
    /// </summary>
    private readonly string _intakeDir = Path.Combine(Path.GetTempPath(), "SwAssistant", "conventions-intake", DateTime.Now.ToString("yyyyMMdd-HHmmss"));

    /// <summary>
    /// True from just after BuildAsync's precondition checks until its finally block. While it is
    /// set, Clear and Remove do nothing.
    /// </summary>
    public bool Building { get; private set; }
    public string? LastReport { get; private set; }

    /// <summary>
    /// Copies under the lock so callers can enumerate without holding it while AddPath or Remove
    /// change the list.
    /// </summary>
    public IReadOnlyList<Item> Items { get { lock (_items) return _items.ToList(); } }

    /// <summary>
    /// Builds the object the UI receives as "conv_state". A failure while loading the database
    /// summary is swallowed, so state is still sent with learned set to null. Sizes go out as
    /// rounded kilobytes: 1,536 bytes gives 1.5, which rounds to 2.
    /// </summary>
    public object State()
    {
        object? db = null;
        try { db = ConventionsDb.Load().Summary(); } catch { }
        return new
        {
            type = "conv_state",
            building = Building,
            min = MinDrawings,
            max = MaxDrawings,
            items = Items.Select(i => new { i.Id, i.Name, kb = Math.Round(i.Size / 1024.0), i.Status, i.Error, i.Summary }),
            report = LastReport,
            reportPath = File.Exists(ConventionsStore.ReportPath) ? ConventionsStore.ReportPath : null,
            learned = db
        };
    }

    /// <summary>
    /// Prefixes the stored file with 6 random hex characters, so two uploads with the same name do
    /// not overwrite each other. The original file name is kept as the display name.
    /// </summary>
    public string? AddUpload(string name, byte[] bytes)
    {
        Directory.CreateDirectory(_intakeDir);
        string p = Path.Combine(_intakeDir, Guid.NewGuid().ToString("N")[..6] + "_" + Path.GetFileName(name));
        File.WriteAllBytes(p, bytes);
        return AddPath(p, Path.GetFileName(name));
    }

    /// <summary>Adds a file, or every PDF, template and sheet format under a folder; null = ok, otherwise a message the UI shows.</summary>
    public string? AddPath(string path, string? displayName = null)
    {
        // For a folder, each matching file in every subfolder is added by a recursive call, in
        // path order. Only .pdf, .drwdot and .slddrt files are picked up here, so .txt and .md
        // note blocks must be added one by one. With 8 messages the result shows the first 5 and
        // then "(+3 more)".
        if (Directory.Exists(path))
        {
            var pdfs = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
                .Where(f => new[] { ".pdf", ".drwdot", ".slddrt" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f).ToList();
            if (pdfs.Count == 0) return $"No PDF drawings or templates in {path}.";
            var msgs = pdfs.Select(f => AddPath(f)).Where(e => e != null).ToList();
            return msgs.Count == 0 ? null : string.Join("\n", msgs.Take(5)) + (msgs.Count > 5 ? $"\n(+{msgs.Count - 5} more)" : "");
        }
        if (!File.Exists(path)) return "Not found: " + path;
        string name = displayName ?? Path.GetFileName(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Tested on the display name before the extension checks, because the extension of these
        // files is .json and would otherwise be refused.
        if (name.EndsWith(".lanradex.json", StringComparison.OrdinalIgnoreCase)) return Import(path);
        if (ext is ".drwdot" or ".slddrt" or ".txt" or ".md") return AddSource(path, name, ext);
        if (ext != ".pdf") return name + ": add PDF drawings, the company template (.drwdot), sheet format (.slddrt), a note block (.txt/.md) or an exported conventions file (.lanradex.json).";
        var fi = new FileInfo(path);
        if (fi.Length > MaxBytes) return fi.Name + ": larger than 30 MB - export a smaller PDF.";
        byte[] bytes = File.ReadAllBytes(path);
        // The hash covers the whole file, so the same drawing under another name is still caught
        // as a duplicate.
        string sha = Convert.ToHexString(SHA256.HashData(bytes))[..16];
        // The database is loaded outside the lock. A match means the drawing was learned in an
        // earlier run, so its entry is listed as known and is not sent to the model again.
        var known = ConventionsDb.Load().Drawings.FirstOrDefault(d => d.Sha == sha);
        lock (_items)
        {
            // Both the duplicate check and the cap run under the same lock as the insert, so two
            // concurrent adds of the same file cannot both get in.
            if (_items.Any(i => i.Sha == sha)) return name + ": already in the list.";
            // Known entries do not count toward the cap. Once 100 other entries exist, every
            // further file is refused, whether or not it is known.
            if (_items.Count(i => i.Status != "known") >= MaxDrawings) return $"{name}: {MaxDrawings} drawings per batch - learn these first, then add more.";
            _items.Add(new() { Name = name, Path = path, Size = fi.Length, Sha = sha,
                Status = known != null ? "known" : "queued", Summary = known != null ? "already learned - not read again" : null });
        }
        return null;
    }

    /// <summary>The company's OWN sources: its drawing template, sheet format and note blocks.
    /// They define the title block fields, borders and approved wording exactly, so the learner
    /// reads them as primary sources instead of guessing the look from drawings.</summary>
    private static string AddSource(string path, string name, string ext)
    {
        // Copies the file into a sources folder next to the database, replacing any file with the
        // same name. The copy is skipped when the file already lives there, comparing full paths
        // case-insensitively.
        string dir = Path.Combine(ConventionsDb.Folder, "sources");
        Directory.CreateDirectory(dir);
        string dest = Path.Combine(dir, name);
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(path, dest, overwrite: true);
        var db = ConventionsDb.Load();
        var settings = SettingsStore.Load();
        switch (ext)
        {
            // Template and sheet format are written to both the database and the application
            // settings, so new drawings pick them up as well.
            case ".drwdot": db.Sources.Template = dest; settings.DrawingTemplate = dest; break;
            case ".slddrt": db.Sources.SheetFormat = dest; settings.SheetFormat = dest; break;
            default:
                // Note blocks are kept to their first 8000 characters; a block with the same name is replaced.
                string text = File.ReadAllText(path);
                if (text.Length > 8000) text = text[..8000];
                db.Sources.NoteBlocks.RemoveAll(n => n.Name == name);
                db.Sources.NoteBlocks.Add(new() { Name = name, Text = text });
                break;
        }
        db.Save();
        // Settings are saved only for the two kinds that changed them; note blocks live in the
        // database alone.
        if (ext is ".drwdot" or ".slddrt") SettingsStore.Save(settings);
        return name + ": saved as the company " + (ext == ".drwdot" ? "drawing template" : ext == ".slddrt" ? "sheet format" : "note block")
             + " (primary source; used for new drawings).";
    }

    /// <summary>
    /// Merges an exported conventions file into the database. db.Import returns how many drawings
    /// were new, and the message reports that figure with the resulting totals.
    /// </summary>
    private static string Import(string path)
    {
        var db = ConventionsDb.Load();
        int added = db.Import(ConventionsDb.ReadFile(path));
        db.Save();
        return $"Imported: {added} drawing(s) added, scores recomputed ({db.Drawings.Count} drawings, {db.Parameters.Count} parameters).";
    }

    /// <summary>
    /// The Building test sits inside the predicate, so during a build nothing matches and the list
    /// stays unchanged.
    /// </summary>
    public void Remove(string id) { lock (_items) _items.RemoveAll(i => i.Id == id && !Building); }

    /// <summary>
    /// Empties only the intake list and the shown report. Learned drawings and the saved report in
    /// the database are kept.
    /// </summary>
    public void Clear()
    {
        if (Building) return;
        lock (_items) _items.Clear();
        LastReport = null;
    }

    /// <summary>
    /// Reads every pending drawing into the database, then writes a report from everything the
    /// database holds. A run can therefore re-synthesize from earlier drawings with nothing new
    /// queued. Progress is pushed through emit, and token usage is reported for every billed call.
    /// </summary>
    public async Task<string> BuildAsync(ProviderClient client, AppSettings s, Action<object> emit, Action<string, string, Usage> usage, CancellationToken ct)
    {
        if (Building) throw new InvalidOperationException("Already learning conventions.");
        var db = ConventionsDb.Load();
        // Items is a snapshot, so drawings added after this point wait for the next run. Entries
        // still marked reading are included and retried.
        var todo = Items.Where(i => i.Status is "queued" or "failed" or "reading").ToList();
        if (todo.Count == 0 && db.Drawings.Count == 0)
            throw new InvalidOperationException($"Add company drawings (PDF) first - at least {MinDrawings} for a first report.");
        // The minimum applies only to an empty database. For example, with no learned drawings and
        // 7 queued, this throws; once any drawing is learned, any count, even zero, goes ahead.
        if (db.Drawings.Count == 0 && todo.Count < MinDrawings)
            throw new InvalidOperationException($"A first report needs at least {MinDrawings} drawings (you added {todo.Count}) - one drawing's habits are not a convention.");
        // Set only after the checks, so a refused build leaves the flag false.
        Building = true;
        emit(State());
        try
        {
            // An empty reader setting falls back to ExecutorModel, and an empty writer setting
            // falls back to LeadModel.
            var reader = Models.Get(string.IsNullOrWhiteSpace(s.ConventionsReaderModel) ? s.ExecutorModel : s.ConventionsReaderModel);
            var writer = Models.Get(string.IsNullOrWhiteSpace(s.ConventionsSynthesisModel) ? s.LeadModel : s.ConventionsSynthesisModel);
            // Both models are checked before any drawing is read.
            client.RequireModels(reader.Id, writer.Id);
            // All reads share one ConventionsDb instance. This semaphore serializes Add and Save
            // across the concurrent reads.
            var dbLock = new SemaphoreSlim(1);
            using var gate = new SemaphoreSlim(3);   // 3 drawings read at a time
            // Any exception other than cancellation is caught per item, so one unreadable drawing
            // does not stop the batch. A cancellation propagates and ends WhenAll with that
            // exception.
            await Task.WhenAll(todo.Select(async item =>
            {
                // Waits before the try, so a cancellation during the wait neither releases the
                // gate nor changes the status, and the entry stays queued.
                await gate.WaitAsync(ct);
                try
                {
                    item.Status = "reading"; item.Error = null; emit(State());
                    var findings = await ExtractAsync(client, reader, item, usage, ct);
                    var record = ToRecord(item, findings);
                    await dbLock.WaitAsync(ct);
                    try
                    {
                        // Returns how many parameters and how many values this drawing added that
                        // were new to the database.
                        var (fields, newValues) = db.Add(record);
                        db.Save();   // per drawing: hours of reading survive a crash or a closed window
                        item.Summary = Summ(record) + $" · {record.Observations.Count} parameters seen, {fields} new, {newValues} new values";
                    }
                    finally { dbLock.Release(); }
                    // Set after the database lock is released. A failure during Add or Save leaves
                    // the entry marked failed instead.
                    item.Status = "done";
                }
                catch (OperationCanceledException) { item.Status = "queued"; throw; }
                catch (Exception ex) { item.Status = "failed"; item.Error = ex.Message; }
                finally { gate.Release(); emit(State()); }
            }));
            // Counts drawings from earlier runs too, so this throws only when the database is
            // still empty after the reads.
            if (db.Drawings.Count == 0) throw new InvalidOperationException("None of the drawings could be read.");
            emit(new { type = "conv_phase", text = $"Writing the conventions report from {db.Parameters.Count} scored parameters ({db.Drawings.Count} drawings)…" });
            // Failed entries are passed in so the report can name the drawings it could not read.
            db.ReportMarkdown = await SynthesizeAsync(client, writer, s.LeadEffort, db, Items.Where(i => i.Status == "failed").ToList(), usage, ct);
            db.Save();
            LastReport = db.ReportMarkdown;
            return db.ReportMarkdown;
        }
        finally { Building = false; emit(State()); }
    }

    /// <summary>
    /// Shorthand for a string property with a description in the findings schema.
    /// </summary>
    private static JsonObject S(string d) => new() { ["type"] = "string", ["description"] = d };

    /// <summary>Reads one drawing against the catalogue; tool input comes back as a
    /// Dictionary, so it is re-serialized to a JsonElement for the deterministic merge in
    /// ConventionsDb.</summary>
    private static async Task<JsonElement> ExtractAsync(ProviderClient client, ModelInfo model, Item item, Action<string, string, Usage> usage, CancellationToken ct)
    {
        // Only the first MaxPagesPerDrawing pages are sent. The page range and the total are
        // quoted in the prompt so the model knows it sees part of a pack.
        var (b64, pages, total) = LoadPdf(item.Path);
        // Rebuilt on each call by serializing every schema node to a JsonElement, the form the
        // tool's input schema takes.
        var props = new Dictionary<string, JsonElement>();
        foreach (var kv in FindingsSchema["properties"]!.AsObject())
            props[kv.Key] = JsonSerializer.SerializeToElement((JsonNode?)kv.Value!);
        var tool = new Tool
        {
            Name = "record_drawing_findings",
            Description = "Record what this company drawing shows about the company's drafting conventions.",
            InputSchema = new() { Properties = props, Required = FindingsSchema["required"]!.AsArray().Select(x => x!.GetValue<string>()).ToList() }
        };
        // One user turn holding the PDF and the instructions. On a retry, the model's reply and a
        // reminder are appended to this list.
        var messages = new List<MessageParam>
        {
            new()
            {
                Role = Role.User,
                Content = new MessageParamContent(new List<ContentBlockParam>
                {
                    new DocumentBlockParam { Source = new Base64PdfSource { Data = b64 } },
                    new TextBlockParam { Text = $"This is a released engineering drawing from the company ({item.Name}; pages {pages} of {total}).\n" +
                        "Read the title block, revision block, notes, views and annotations closely - zoom into small text.\n" +
                        "1. Conclude from the drawing itself what it documents (kind) and EVERY manufacturing process it shows, with evidence.\n" +
                        "   Parts are often made by several processes - e.g. die cast or injection molded, then CNC machined - and one drawing may\n" +
                        "   carry notes for both (ISO 8062 for the casting and ISO 2768 for the machining). Do not assume a single process and do\n" +
                        "   not assume anything that is not on the drawing.\n" +
                        "2. Report HOW this company does things (formats, patterns, wording), not the part's design: the value this drawing\n" +
                        "   shows for each catalogue parameter you can observe, and conventions beyond the catalogue as extra_parameters.\n" +
                        "   Copy printed text verbatim as evidence. Skip parameters the drawing does not show.\n" +
                        "Then call record_drawing_findings once.\n\nCATALOGUE (id - what it is):\n" + Catalogue }
                })
            }
        };
        // At most two requests. If attempt 0 returns no matching tool call, its text and a
        // reminder are appended and attempt 1 runs; if that also fails, this throws after
        // appending again.
        for (int attempt = 0;; attempt++)
        {
            var request = new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = 16000,
                Tools = [tool],
                Messages = messages
            };
            Message reply;
            // A billed call that still fails reports its usage before rethrowing, so the cost is
            // counted.
            try { reply = await client.CreateAsync(request, ct, "medium", messages); }
            catch (BilledResponseException b) { usage("conventions", model.Id, b.Usage); throw; }
            usage("conventions", model.Id, reply.Usage);
            // The first tool_use block with the tool's name is taken; any other blocks are
            // ignored.
            foreach (var block in reply.Content)
                if (block.TryPickToolUse(out var tu) && tu.Name == tool.Name)
                    return JsonSerializer.SerializeToElement(tu.Input);
            string text = string.Concat(reply.Content.Select(b => b.TryPickText(out var t) ? t.Text : ""));
            // The model may answer in text instead of the tool; nudge once, then give up on the drawing.
            messages.Add(new MessageParam { Role = Role.Assistant, Content = new MessageParamContent(new List<ContentBlockParam> { new TextBlockParam { Text = text.Length > 0 ? text : "(no tool call)" } }) });
            messages.Add(new MessageParam { Role = Role.User, Content = new MessageParamContent(new List<ContentBlockParam> { new TextBlockParam { Text = "Now call record_drawing_findings." } }) });
            if (attempt >= 1) throw new InvalidOperationException("The model did not return findings for this drawing.");
        }
    }

    /// <summary>Findings → record (deterministic: distinct processes, 'other' without evidence dropped).</summary>
    internal static ConventionsDb.DrawingRecord ToRecord(Item item, JsonElement f)
    {
        // Returns "" when the key is missing or its value is not a string, so absent optional
        // fields never become null.
        string G(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var r = new ConventionsDb.DrawingRecord
        {
            Name = item.Name, Sha = item.Sha, AddedAt = DateTime.Now,
            DrawingNumber = G(f, "drawing_number"), Title = G(f, "title"), Revision = G(f, "revision_as_shown"),
            DrawingDate = G(f, "drawing_date"), Preliminary = f.TryGetProperty("preliminary", out var pre) && pre.ValueKind == JsonValueKind.True,
            Kind = G(f, "kind")
        };
        // Keeps each process once, in first-seen order. A repeated process is skipped along with
        // its evidence. An "other" entry is kept only when its evidence does not contain "no
        // evidence": "other" with "No evidence" is dropped, while "other" with a cited note is
        // kept.
        if (f.TryGetProperty("processes", out var procs) && procs.ValueKind == JsonValueKind.Array)
            foreach (var pr in procs.EnumerateArray())
            {
                string process = G(pr, "process");
                if (process.Length > 0 && !r.Processes.Contains(process))
                // 'other' marked as 'no evidence' is not recorded as a process.
                if (process is not "other" || !G(pr, "evidence").Contains("no evidence", StringComparison.OrdinalIgnoreCase))
                {
                    r.Processes.Add(process);
                    r.ProcessEvidence += (r.ProcessEvidence.Length > 0 ? "; " : "") + process + ": " + G(pr, "evidence");
                }
            }
        // Catalogue and extra observations go into one list. Only the extras carry a description,
        // which the database can use to tell learned parameters from catalogue ones.
        foreach (string arr in new[] { "parameters", "extra_parameters" })
            if (f.TryGetProperty(arr, out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var o in list.EnumerateArray())
                    r.Observations.Add(new() { Id = G(o, "id"), Value = G(o, "value"), Evidence = G(o, "evidence"),
                        Description = arr == "extra_parameters" ? G(o, "description") : null });
        return r;
    }

    /// <summary>First pages only: the drawing's own page(s) live in the title block, and spec
    /// sheets bundled later in a pack must not be counted for this drawing (the values they
    /// carry are the supplier's conventions, not the company drawing's).</summary>
    private static (string b64, string pages, int total) LoadPdf(string path)
    {
        // Import mode is opened so pages can be copied into another document.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        int total = doc.PageCount;
        // A drawing with 4 pages or fewer is sent as its original bytes. A 9-page pack is cut to a
        // new 4-page document and described as pages "1-4" of 9.
        if (total <= MaxPagesPerDrawing)
            return (Convert.ToBase64String(File.ReadAllBytes(path)), $"1-{total}", total);
        var trimmed = new PdfSharp.Pdf.PdfDocument();
        for (int i = 0; i < MaxPagesPerDrawing; i++) trimmed.AddPage(doc.Pages[i]);
        using var ms = new MemoryStream();
        trimmed.Save(ms);
        return (Convert.ToBase64String(ms.ToArray()), $"1-{MaxPagesPerDrawing}", total);
    }

    /// <summary>
    /// Joins the non-empty parts with " · ", prefixing the revision with "rev " and joining
    /// processes with "+". A drawing with number A-100, revision B and no title gives "A-100 · rev
    /// B" followed by its kind and processes.
    /// </summary>
    private static string Summ(ConventionsDb.DrawingRecord r) =>
        string.Join(" · ", new[] { r.DrawingNumber, r.Title, r.Revision.Length > 0 ? "rev " + r.Revision : "", r.Kind,
            r.Processes.Count > 0 ? string.Join("+", r.Processes) : "" }.Where(x => x.Length > 0));

    /// <summary>
    /// Sends the database's synthesis input with fixed section and evidence rules to the writer
    /// model. It returns the text reply with a generated footer appended.
    /// </summary>
    private static async Task<string> SynthesizeAsync(ProviderClient client, ModelInfo model, string effort, ConventionsDb db, List<Item> failed, Action<string, string, Usage> usage, CancellationToken ct)
    {
        var messages = new List<MessageParam>
        {
            new()
            {
                Role = Role.User,
                Content = new MessageParamContent(new List<ContentBlockParam>
                {
                    new TextBlockParam { Text =
                    $"Below are the company's drafting conventions as SCORED PARAMETERS, aggregated from {db.Drawings.Count} released drawings of ONE company\n" +
                    $"(each drawing weighted: newer drawings count more, preliminary ones less; a value's share is its weighted share)." +
                    (failed.Count > 0 ? $" {failed.Count} more could not be read: {string.Join(", ", failed.Select(f => f.Name))}." : "") + "\n" +
                    "Write the company's drafting and documentation CONVENTIONS as a Markdown report that an AI drafter follows for every new or revised drawing.\n\n" +
                    "Rules:\n" +
                    "- State each convention as a rule with its evidence in brackets: share and count, e.g. \"[86%, 14 drawings]\", and one verbatim example.\n" +
                    "- Values confirmed by the engineer are rules as given (\"[confirmed]\").\n" +
                    "- Process-dependent conventions (general tolerances, roughness, note blocks, material callouts...) are written PER PROCESS, from the\n" +
                    "  \"by process\" splits. Parts are often made by several processes - e.g. die cast or molded, then CNC machined - and then carry the\n" +
                    "  conventions of each (e.g. ISO 8062-3 for the raw casting AND ISO 2768 for the machined features). Say how the combination is\n" +
                    "  handled on the drawing, as the evidence shows it. Never reduce the company to a single process.\n" +
                    "- CONFLICTS with no clear majority go under \"Open questions\" with the options seen - do not guess.\n" +
                    "- Title-block fields: list every field in order with its format and example, and the SOLIDWORKS custom property it most likely maps to\n" +
                    "  (\"inferred - confirm\", unless a company template/sheet format is listed as a primary source).\n" +
                    "- Sections in this order:\n" +
                    "  1. Summary (5-10 key rules)\n" +
                    "  2. Drawing kinds and processes seen (and how multi-process parts are drawn)\n" +
                    "  3. Numbering & file names\n" +
                    "  4. Title block fields (table: field | format / pattern | example | likely custom property | evidence)\n" +
                    "  5. Revision scheme\n" +
                    "  6. Drawing standards (standard, projection, units & decimals, general tolerance PER PROCESS, sheet sizes & scales, views & labels)\n" +
                    "  7. Dimensioning & GD&T style\n" +
                    "  8. Material, finish & surface texture callouts (per process)\n" +
                    "  9. General notes (the standard note blocks per process, verbatim templates with placeholders)\n" +
                    "  10. Assemblies: BOM / parts list and balloons\n" +
                    "  11. Company marks & language\n" +
                    "  12. Open questions (numbered, each with the options seen)\n" +
                    "- Be concise and precise. No generic drafting advice - only what the scores show. The full scored table is kept separately.\n\n" + db.SynthesisInput() }
                })
            }
        };
        // Models with adaptive thinking also get summarized thinking and the configured effort;
        // all other models get a plain request with the same token limit.
        var request = model.AdaptiveThinking
            ? new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = 32000,
                Messages = messages,
                Thinking = new ThinkingConfigAdaptive { Display = Anthropic.Models.Messages.Display.Summarized },
                OutputConfig = new OutputConfig { Effort = AgentSession.ParseEffortPublic(effort) }
            }
            : new MessageCreateParams
            {
                Model = model.Id,
                MaxTokens = 32000,
                Messages = messages
            };
        Message r;
        try { r = await client.CreateAsync(request, ct, effort, messages); }
        catch (BilledResponseException b) { usage("conventions", model.Id, b.Usage); throw; }
        usage("conventions", model.Id, r.Usage);
        string markdown = string.Concat(r.Content.Select(b => b.TryPickText(out var t) ? t.Text : "")).Trim();
        // A reply shorter than 200 characters after trimming counts as empty. BuildAsync then
        // fails before saving, so the previous report stays in the database.
        if (markdown.Length < 200) throw new InvalidOperationException("The conventions report came back empty - try again.");
        // Parameters whose saturation flag (Item2) is true are named in the footer as ones where
        // more drawings add little.
        var sat = db.Saturation();
        var coreNames = sat.Where(kv => kv.Value.Item2).Select(kv => kv.Key).ToList();
        // The footer records the time, the user name, the drawing and parameter counts, how many
        // parameters were learned beyond the catalogue, and how many values were confirmed.
        return markdown + $"\n\n---\n_Learned {DateTime.Now:yyyy-MM-dd HH:mm} by {Environment.UserName} from {db.Drawings.Count} drawing(s), {db.Parameters.Count} scored parameters " +
            $"({db.Parameters.Values.Count(p => p.Extra)} learned beyond the catalogue), {db.Confirmed.Count} confirmed. " +
            (coreNames.Count > 0 ? "Saturated (more drawings add little): " + string.Join(", ", coreNames) + ". " : "") +
            "Full scored table: company-conventions.parameters.md._\n";
    }
}
