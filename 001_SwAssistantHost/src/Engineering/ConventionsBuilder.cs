/*
 * Collects a batch of company drawings and turns them into scored convention data plus a Markdown
 * report. AddUpload and AddPath fill a shared item list under a lock; templates, sheet formats,
 * note blocks and exported conventions files go straight to the database or settings instead of
 * the list. BuildAsync reads each queued PDF with a reader model, up to three at a time, forcing a
 * single tool call that returns structured findings. ToRecord turns those findings into a drawing
 * record, which is added and saved one drawing at a time behind a semaphore. A writer model then
 * turns the scored database into the report, and State() snapshots progress for every emit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic.Core;
using Anthropic.Models.Messages;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SwAssistant.Host.Agent;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Upload up to 100 company drawings as PDF -> extract every convention-relevant parameter per drawing ->
/// store as scored rows in the conventions database. The score (weighted share across the company's drawings) is
/// the company's standard for that parameter; engineer-confirmed values are trusted as-is.
/// </summary>
public sealed class ConventionsBuilder
{
    /// <summary>
    /// One batch entry. BuildAsync moves Status from queued through reading to done or failed;
    /// "known" entries are never read.
    /// </summary>
    public sealed class Item
    {
        public required string Name { get; init; }
        public required string Path { get; init; }
        public long Size { get; init; }
        /// <summary>
        /// Eight hex characters from a new GUID; Remove uses it, and State exposes it to identify
        /// entries.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// The first 16 hex characters of the file's SHA-256. It de-duplicates the list, matches
        /// drawings already in the database, and names the stored PDF copy.
        /// </summary>
        public string Sha { get; init; } = "";
        public string Status { get; set; } = "queued";   // queued | reading | known | done | failed
        public string? Error { get; set; }
        public string? Summary { get; set; }
    }

    /// <summary>
    /// Enforced only while the database has no drawings; later builds may add any number.
    /// </summary>
    public const int MinDrawings = 10;
    public const int MaxDrawings = 100;
    /// <summary>
    /// LoadPdf sends only this many leading pages to the model and stores only these in the kept
    /// copy.
    /// </summary>
    public const int MaxPagesPerDrawing = 4;
    /// <summary>
    /// 30,000,000 bytes, checked only for PDFs, not for templates or note files.
    /// </summary>
    private const long MaxBytes = 30_000_000;

    private readonly List<Item> _items = [];
    /// <summary>
    /// One intake folder per builder instance, stamped to the second; uploaded bytes are written
    /// here before they are queued.
    /// </summary>
    private readonly string _intakeDir = Path.Combine(Path.GetTempPath(), "SwAssistant", "conventions-intake", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
    /// <summary>
    /// Returns a copy taken under the lock so callers can enumerate while builds run. The Item
    /// objects are shared, so status changes still show through.
    /// </summary>
    public IReadOnlyList<Item> Items { get { lock (_items) return [.. _items]; } }
    public bool Building { get; private set; }
    public string? LastReport { get; private set; }

    /// <summary>
    /// Builds the anonymous UI payload. A failure to load or summarise the database is swallowed
    /// and leaves db null, and reportPath is null until the report file exists.
    /// </summary>
    public object State()
    {
        object? database = null;
        try { database = ConventionsDb.Load().Summary(); } catch { }
        return new
        {
            type = "conv_state", building = Building, min = MinDrawings, max = MaxDrawings,
            items = Items.Select(i => new { i.Id, i.Name, kb = Math.Round(i.Size / 1024.0), i.Status, i.Error, i.Summary }),
            report = LastReport, reportPath = File.Exists(ConventionsStore.ReportPath) ? ConventionsStore.ReportPath : null,
            db = database,
        };
    }

    /// <summary>
    /// The six-hex random prefix keeps two uploads with the same file name from overwriting each
    /// other. The display name stays the original file name, and the return value is AddPath's
    /// message (null on success).
    /// </summary>
    public string AddUpload(string name, byte[] bytes)
    {
        Directory.CreateDirectory(_intakeDir);
        var path = Path.Combine(_intakeDir, Guid.NewGuid().ToString("N")[..6] + "_" + Path.GetFileName(name));
        File.WriteAllBytes(path, bytes);
        return AddPath(path, Path.GetFileName(name));
    }

    /// <summary>
    /// Returns null on success or a user-facing message. Order matters: the .ravconv.json check
    /// runs before the extension checks, because that file's extension is .json and the PDF check
    /// would otherwise reject it.
    /// </summary>
    public string? AddPath(string path, string? displayName = null)
    {
        if (Directory.Exists(path))
        {
            // A folder scan picks up only .pdf, .drwdot and .slddrt files; .txt, .md and
            // .ravconv.json are accepted only when named directly. Files are sorted so the queue
            // order is stable.
            var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
                .Where(f => new[] { ".pdf", ".drwdot", ".slddrt" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f).ToList();
            if (files.Count == 0) return $"No PDF drawings or templates in {path}.";
            var adds = files.Select(f => AddPath(f)).Where(e => e != null).ToList();
            // Only the first five messages are shown. For example, 8 rejected files give five
            // lines followed by "(+3 more)"; all accepted gives null.
            return adds.Count == 0 ? null : string.Join("\n", adds.Take(5)) + (adds.Count > 5 ? $"\n(+{adds.Count - 5} more)" : "");
        }
        if (!File.Exists(path)) return $"Not found: {path}";
        var name = displayName ?? Path.GetFileName(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (name.EndsWith(".ravconv.json", StringComparison.OrdinalIgnoreCase)) return Import(path);
        if (ext is ".drwdot" or ".slddrt" or ".txt" or ".md") return AddSource(path, name, ext);
        if (ext != ".pdf") return $"{name}: add PDF drawings, the company template (.drwdot), sheet format (.slddrt), a note block (.txt/.md) or an exported conventions file (.ravconv.json).";
        var fi = new FileInfo(path);
        // fi.Name is used here rather than the display name, so an upload reports its prefixed
        // intake file name.
        if (fi.Length > MaxBytes) return $"{fi.Name}: larger than 30 MB - export a smaller PDF.";
        // Known drawing (same PDF already learned) -> no need to read it again - UNLESS it predates the
        // intent analysis (no flow.* observation): then read it again so the report learns the notes.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 16);
        // A match counts as known only if all three conditions hold; any other earlier drawing
        // with the same hash is queued and read again.
        var known = ConventionsDb.Load().Drawings.FirstOrDefault(d => d.Sha == sha
            && d.Observations.Any(o => o.Id.StartsWith("flow.", StringComparison.Ordinal))   // read with the note analysis
            && d.Stored.Length > 0                   // the PDF itself was kept (updates need no re-upload)
            && File.Exists(Path.Combine(ConventionsDb.DrawingsFolder, d.Stored)));
        lock (_items)
        {
            // Duplicates are rejected by hash whatever their status, including done or failed
            // entries still in the list.
            if (_items.Any(i => i.Sha == sha)) return $"{name}: already in the list.";
            // Known entries do not count toward the cap, but done and failed entries do until
            // Remove or Clear drops them.
            if (_items.Count(i => i.Status != "known") >= MaxDrawings) return $"{name}: {MaxDrawings} drawings per batch - learn these first, then add more.";
            // Known entries go in with status "known", which BuildAsync's filter skips, so they
            // cost no model call.
            _items.Add(new Item { Name = name, Path = path, Size = fi.Length, Sha = sha,
                Status = known is null ? "queued" : "known", Summary = known is null ? null : "already learned - not read again" });
        }
        return null;
    }

    /// Save a dropped drawing template / sheet format / note block as the company's primary source.
    private static string AddSource(string path, string name, string ext)
    {
        var folder = Path.Combine(ConventionsDb.Folder, "sources");
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, name);
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(path, dest, true);
        var db = ConventionsDb.Load();
        var settings = SettingsStore.Load();
        switch (ext)
        {
            case ".drwdot": db.Sources.Template = dest; settings.DrawingTemplate = dest; break;
            case ".slddrt": db.Sources.SheetFormat = dest; settings.SheetFormat = dest; break;
            default:
                var body = File.ReadAllText(path);
                db.Sources.NoteBlocks.RemoveAll(n => n.Name == name);
                db.Sources.NoteBlocks.Add(new ConventionsDb.NoteBlock { Name = name, Text = body.Length > 8000 ? body[..8000] : body });
                break;
        }
        db.Save();
        // Settings are rewritten only when a template or sheet format changed them; note blocks
        // touch the database alone.
        if (ext is ".drwdot" or ".slddrt") SettingsStore.Save(settings);
        return $"{name}: saved as the company " + (ext == ".drwdot" ? "drawing template" : ext == ".slddrt" ? "sheet format" : "note block") + " (primary source; used for new drawings).";
    }

    /// <summary>
    /// Merges an exported conventions file into the database and saves it; the message relies on
    /// db.Import returning the number of drawings added.
    /// </summary>
    private static string Import(string path)
    {
        var db = ConventionsDb.Load();
        var n = db.Import(ConventionsDb.ReadFile(path));
        db.Save();
        return $"Imported: {n} drawing(s) added, scores recomputed ({db.Drawings.Count} drawings, {db.Parameters.Count} parameters).";
    }

    /// <summary>
    /// The !Building test sits inside the predicate, so nothing is removed while a build runs.
    /// </summary>
    public void Remove(string id)
    {
        lock (_items) _items.RemoveAll(i => i.Id == id && !Building);
    }

    /// <summary>
    /// Ignored during a build. It also forgets the last report, but neither the database nor the
    /// intake files are touched.
    /// </summary>
    public void Clear()
    {
        if (Building) return;
        lock (_items) _items.Clear();
        LastReport = null;
    }

    // ---- build ---------------------------------------------------------------------------------

    public async Task<string> BuildAsync(ProviderClient client, AppSettings s, Action<object> emit,
        Action<string, string, Usage> usage, CancellationToken ct)
    {
        // Earlier drawings in the database relax the minimum. With an empty database and 7 queued
        // items the second check throws "you added 7". With drawings already stored and nothing
        // queued, the build skips reading and only rewrites the report.
        if (Building) throw new InvalidOperationException("Already learning conventions.");
        var db = ConventionsDb.Load();
        // "reading" is included so an entry left in that state is picked up again; "known" and
        // "done" entries are skipped.
        var todo = Items.Where(i => i.Status is "queued" or "failed" or "reading").ToList();
        if (todo.Count == 0 && db.Drawings.Count == 0)
            throw new InvalidOperationException($"Add company drawings (PDF) first - at least {MinDrawings} for a first report.");
        if (db.Drawings.Count == 0 && todo.Count < MinDrawings)
            throw new InvalidOperationException($"A first report needs at least {MinDrawings} drawings (you added {todo.Count}) - one drawing's habits are not a convention.");
        Building = true;
        emit(State());
        try
        {
            // An empty reader or writer setting falls back to the executor or lead model. Both are
            // checked with the client before any drawing is read.
            var reader = Models.Get(string.IsNullOrWhiteSpace(s.ConventionsReaderModel) ? s.ExecutorModel : s.ConventionsReaderModel);
            var writer = Models.Get(string.IsNullOrWhiteSpace(s.ConventionsSynthesisModel) ? s.LeadModel : s.ConventionsSynthesisModel);
            client.RequireModels(reader.Id, writer.Id);
            // The database object is shared by all tasks, so Add and Save run one drawing at a
            // time through this semaphore.
            var dbLock = new SemaphoreSlim(1);
            // At most three model extractions run at once; the rest wait on the gate and honour
            // cancellation while waiting.
            using var gate = new SemaphoreSlim(3);
            await Task.WhenAll(todo.Select(async item =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    // The previous error is cleared because a failed item can be retried by a
                    // later build.
                    item.Status = "reading"; item.Error = null; emit(State());
                    var f = await ExtractAsync(client, reader, item, usage, ct);
                    // Record building and the stored PDF copy happen before the database lock is
                    // taken, so the lock covers only the write. Keep returns "" when the copy
                    // cannot be written.
                    var rec = ToRecord(item, f);
                    rec.Stored = Keep(item);
                    await dbLock.WaitAsync(ct);
                    try
                    {
                        // db.Add reports how many parameters and values were new, and these go
                        // into the item summary. Saving after each drawing keeps finished drawings
                        // even if a later one fails or the build is cancelled.
                        var (p, v) = db.Add(rec);
                        db.Save();
                        item.Summary = Summ(rec) + $" · {rec.Observations.Count} parameters seen, {p} new, {v} new values";
                    }
                    finally { dbLock.Release(); }
                    item.Status = "done";
                }
                catch (OperationCanceledException) { item.Status = "queued"; throw; }
                catch (Exception e) { item.Status = "failed"; item.Error = e.Message; }
                finally { gate.Release(); emit(State()); }
            }));
            // Reached only when every drawing failed and nothing was stored before.
            if (db.Drawings.Count == 0) throw new InvalidOperationException("None of the drawings could be read.");

        emit(new { type = "conv_phase", message = $"Writing the conventions report from {db.Parameters.Count} scored parameters ({db.Drawings.Count} drawings)…" });
        // Failed drawings are named in the report prompt so the writer knows what is missing.
        var failed = Items.Where(i => i.Status == "failed").ToList();
        var report = await SynthesizeAsync(client, writer, s.LeadEffort, db, failed, usage, ct);
        db.ReportMarkdown = report;
        db.Save();
        // The report is saved into the database before it becomes LastReport.
        return LastReport = db.ReportMarkdown;
        }
        finally { Building = false; emit(State()); }
    }

    // ---- one drawing -> findings ----------------------------------------------------------------

    private static readonly JsonObject FindingsSchema = new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["drawing_number"] = S("As printed in the title block."),
            ["title"] = S("Part/assembly name as printed."),
            ["revision_as_shown"] = S("Current revision exactly as printed."),
            ["drawing_date"] = S("Date of the latest revision or approval as printed, converted to YYYY-MM-DD if possible; empty if not shown."),
            ["preliminary"] = new JsonObject { ["type"] = "boolean", ["description"] = "True if marked preliminary/prototype/not released." },
            ["kind"] = new JsonObject
            {
                ["type"] = "string", ["enum"] = new JsonArray("part", "assembly", "weldment", "sheet_metal_part", "casting_drawing",
                    "molding_drawing", "machining_drawing", "label", "pcb", "cable_harness", "installation", "other"),
                ["description"] = "What this drawing documents, concluded from the drawing itself."
            },
            ["processes"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "EVERY manufacturing process this drawing shows, each with its evidence. A part is often "
                    + "produced by several (die cast or molded, THEN CNC machined; sheet metal then welded). Never force one "
                    + "process; if there is no evidence, use 'other' with 'no evidence'.",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["process"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(ConventionParameters.Processes.Select(p => (JsonNode)p).ToArray()) },
                        ["evidence"] = S("What on the drawing shows it (cited standard, notes, draft/parting line, "
                            + "machined-surface marking, bend notes...).")
                    },
                    ["required"] = new JsonArray("process", "evidence")
                }
            },
            ["parameters"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "The value this drawing shows for each catalogue parameter you can observe (skip what is "
                    + "not on the drawing). Short canonical values (e.g. 'ISO 2768-mK', 'first angle', 'A3', '2 decimals'); verbatim evidence.",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["id"] = S("Catalogue parameter id."), ["value"] = S("The convention value shown."),
                        ["evidence"] = S("Verbatim text / where on the sheet.")
                    },
                    ["required"] = new JsonArray("id", "value")
                }
            },
            ["extra_parameters"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "Conventions this drawing follows that are NOT in the catalogue (new id as group.name, snake_case, "
                    + "using the catalogue's groups where they fit).",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["id"] = S("New parameter id."), ["description"] = S("What the parameter is."),
                        ["value"] = S("Value shown."), ["evidence"] = S("Verbatim evidence.")
                    },
                    ["required"] = new JsonArray("id", "description", "value")
                }
            },
            ["flow"] = FlowSchema(),
            ["notes_template"] = S("The general notes block exactly as printed (every line, its numbering and "
                + "heading), with each part-specific value replaced by a <PLACEHOLDER> in capitals (e.g. "
                + "'MATERIAL: <MATERIAL>', 'FINISH: <FINISH>'). Empty when the drawing has no notes block."),
            ["callouts"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "Every KIND of feature callout on the drawing (one entry per kind, not per callout): its format "
                    + "with the numbers replaced by {placeholders}, and one example copied verbatim. Include house formats that are "
                    + "not standard notation (e.g. a groove written '↧ 1.5 W2.5' = depth 1.5, width 2.5 -> '↧ {depth} W{width}').",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["feature"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(
                            "through_hole", "blind_hole", "threaded_hole", "counterbore", "groove", "pocket",
                            "face_recess", "chamfer", "radius", "slot", "other") },
                        ["template"] = S("The format with {placeholders}, e.g. '↧ {depth} W{width}'."),
                        ["example"] = S("One callout copied verbatim from the drawing.")
                    },
                    ["required"] = new JsonArray("feature", "template", "example")
                }
            },
            ["unclear"] = S("What you could not read or are unsure about.")
        },
        ["required"] = new JsonArray("drawing_number", "kind", "processes", "flow", "parameters")
    };

    /// <summary>
    /// The flow and callout groups are left out because the model answers them in the flow block
    /// and the callouts array. Each remaining parameter is one "id - description" line appended to
    /// the reading prompt.
    /// </summary>
    private static readonly string Catalogue = string.Join("\n", ConventionParameters.All
        .Where(p => p.Group is not "flow" and not "callout")    // answered by their own blocks
        .Select(p => $"{p.Id} - {p.Description}"));

    /// The intent block: what these pages contain at all, decided while the drawing is being read.
    private static JsonObject FlowSchema()
    {
        var props = new JsonObject();
        void B(string key, string what) => props[key] = new JsonObject { ["type"] = "boolean", ["description"] = what };
        B("gdt_frames", "Any feature control frame (GD&T: position, flatness, profile...) anywhere on these pages.");
        B("datum_symbols", "Any datum feature symbol (boxed letter on a triangle) on these pages.");
        B("section_views", "Any section view (SECTION A-A, hatched cut).");
        B("detail_views", "Any detail (enlarged) view (DETAIL B).");
        B("hole_tables", "Any hole table or position/coordinate table.");
        B("general_notes", "A block of general notes (numbered or headed NOTES), not counting the title block's own fields.");
        B("surface_finish_symbols", "Any surface texture (roughness) symbol on the views.");
        B("notes_sheet", "A sheet that carries only the general notes (and maybe an isometric) - no dimensioned views.");
        B("blind_cut_hatch", "Blind cuts (pockets, grooves, recesses that do not go through) drawn hatched or shaded in the view that looks at them.");
        return new JsonObject
        {
            ["type"] = "object", ["description"] = "What these pages contain at all - answer every question true or false from what you see "
                + "(false when it is not there).",
            ["properties"] = props, ["required"] = new JsonArray(props.Select(kv => (JsonNode)kv.Key).ToArray())
        };
    }
    /// <summary>
    /// A string property with a description; it keeps the findings schema readable.
    /// </summary>
    private static JsonObject S(string d) => new() { ["type"] = "string", ["description"] = d };

    /// <summary>
    /// Sends the drawing's first pages plus instructions and the catalogue, offering one tool whose
    /// input schema is FindingsSchema converted to JSON elements. It returns that tool call's
    /// input. If the reply has no such call, the assistant's text and a nudge are appended and the
    /// request is sent once more. A second miss throws.
    /// </summary>
    private static async Task<JsonElement> ExtractAsync(ProviderClient client, ModelInfo model, Item item,
        Action<string, string, Usage> usage, CancellationToken ct)
    {
        var (pdf64, pages, total) = LoadPdf(item.Path);
        var props = new Dictionary<string, JsonElement>();
        foreach (var p in FindingsSchema["properties"]!.AsObject())
            props[p.Key] = JsonSerializer.SerializeToElement(p.Value!);
        var tool = new Tool
        {
            Name = "record_drawing_findings",
            Description = "Record what this company drawing shows about the company's drafting conventions.",
            InputSchema = new InputSchema
            {
                Properties = props,
                Required = [.. FindingsSchema["required"]!.AsArray().Select(x => x!.GetValue<string>())],
            },
        };
        var messages = new List<MessageParam>
        {
            new()
            {
                Role = Role.User,
                Content = new List<ContentBlockParam>
                {
                    new DocumentBlockParam { Source = new Base64PdfSource { Data = pdf64 } },
                    new TextBlockParam { Text =
                        $"This is a released engineering drawing from the company ({item.Name}; pages {pages} of {total}).\r\n"
                        + "Read the title block, revision block, notes, views and annotations closely - zoom into small text.\r\n"
                        + "1. Conclude from the drawing itself what it documents (kind) and EVERY manufacturing process it shows, with evidence.\r\n"
                        + "   Parts are often made by several processes - e.g. die cast or injection molded, then CNC machined - and one drawing may\r\n"
                        + "   carry notes for both (ISO 8062 for the casting and ISO 2768 for the machining). Do not assume a single process and do\r\n"
                        + "   not assume anything that is not on the drawing.\r\n"
                        + "2. Report HOW this company does things (formats, patterns, wording), not the part's design: the value this drawing\r\n"
                        + "   shows for each catalogue parameter you can observe, and conventions beyond the catalogue as extra_parameters.\r\n"
                        + "   Copy printed text verbatim as evidence. Skip parameters the drawing does not show.\r\n"
                        + "3. Answer `flow` on every drawing - what these pages contain at all (GD&T frames, datum symbols, sections, details,\r\n"
                        + "   tables, a notes block, roughness symbols, a notes-only sheet): true or false, false when it is absent. Copy the\r\n"
                        + "   general notes block as `notes_template` with part-specific values as <PLACEHOLDERS>, and list each kind of feature\r\n"
                        + "   callout in `callouts` (format with the numbers as named placeholders in braces, plus one verbatim example) - the company's own formats too.\r\n"
                        + "Then call record_drawing_findings once.\r\n\r\n"
                        + "CATALOGUE (id - what it is):\r\n" + Catalogue }
                }
            }
        };
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var reply = new MessageCreateParams
            {
                Model = model.Id, MaxTokens = 16_000,
                Tools = [tool], Messages = messages,
            };
            Message msg;
            // The effort is fixed at "medium" for reading drawings, whatever the lead effort
            // setting says.
            try { msg = await client.CreateAsync(reply, ct, "medium", messages); }
            catch (BilledResponseException ex) { usage("conventions", model.Id, ex.Usage); throw; }
            usage("conventions", model.Id, msg.Usage);
            foreach (var block in msg.Content)
                if (block.TryPickToolUse(out var use) && use.Name == tool.Name)
                    return JsonSerializer.SerializeToElement(use.Input);
            // The model answered in prose instead of the tool - push it once to call record_drawing_findings.
            var text = string.Concat(msg.Content.Select(b => b.TryPickText(out var t) ? t.Text : ""));
            // The placeholder keeps the replayed assistant turn non-empty when the reply held no
            // text.
            messages.Add(new MessageParam { Role = Role.Assistant, Content = new List<ContentBlockParam> { new TextBlockParam { Text = text.Length > 0 ? text : "(no tool call)" } } });
            messages.Add(new MessageParam { Role = Role.User, Content = new List<ContentBlockParam> { new TextBlockParam { Text = "Now call record_drawing_findings." } } });
        }
        throw new InvalidOperationException("The model did not return findings for this drawing.");
    }

    /// <summary>The model's findings -> one scored row (no database work - safe off the lock).</summary>
    internal static ConventionsDb.DrawingRecord ToRecord(Item item, JsonElement f)
    {
        var rec = new ConventionsDb.DrawingRecord
        {
            Name = item.Name, Sha = item.Sha, AddedAt = DateTime.Now,
            DrawingNumber = Str(f, "drawing_number"), Title = Str(f, "title"), Revision = Str(f, "revision_as_shown"),
            DrawingDate = Str(f, "drawing_date"),
            Preliminary = f.TryGetProperty("preliminary", out var prl) && prl.ValueKind == JsonValueKind.True,
            Kind = Str(f, "kind")
        };
        if (f.TryGetProperty("processes", out var procs) && procs.ValueKind == JsonValueKind.Array)
            foreach (var p in procs.EnumerateArray())
            {
                var name = Str(p, "process");
                // Duplicate process names are dropped. "other" is dropped when its evidence
                // contains "no evidence". ProcessEvidence is built as "name: evidence; name:
                // evidence" in reply order.
                if (name.Length > 0 && !rec.Processes.Contains(name))
                    // 'other' with 'no evidence' is the model saying it saw nothing - stays unlabelled
                    if (name != "other" || !Str(p, "evidence").Contains("no evidence", StringComparison.OrdinalIgnoreCase))
                    {
                        rec.Processes.Add(name);
                        rec.ProcessEvidence += (rec.ProcessEvidence.Length > 0 ? "; " : "") + name + ": " + Str(p, "evidence");
                    }
            }
        // The intent block: confident booleans, so the report learns them as plain parameters.
        if (f.TryGetProperty("flow", out var flow) && flow.ValueKind == JsonValueKind.Object)
            foreach (var k in flow.EnumerateObject())
                if (k.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    rec.Observations.Add(new ConventionsDb.Observation { Id = "flow." + k.Name,
                        Value = k.Value.ValueKind == JsonValueKind.True ? "yes" : "no", Evidence = "read from the drawing" });
        // The general notes block, verbatim with <PLACEHOLDERS>.
        var template = Str(f, "notes_template").Trim();
        // Trimmed first, so a whitespace-only notes block adds no observation.
        if (template is { Length: > 0 })
            rec.Observations.Add(new ConventionsDb.Observation { Id = "flow.notes_template", Value = template, Evidence = "" });
        // The drawing's own callout formats ({placeholder} templates), per feature kind.
        if (f.TryGetProperty("callouts", out var callouts) && callouts.ValueKind == JsonValueKind.Array)
            foreach (var c in callouts.EnumerateArray())
            {
                var feature = Str(c, "feature");
                if (feature.Length == 0) continue;
                var tpl = Str(c, "template").Trim();
                if (tpl.Length > 0 && rec.Observations.All(o => o.Id != "callout." + feature))
                    rec.Observations.Add(new ConventionsDb.Observation
                        { Id = "callout." + feature, Value = tpl, Evidence = Str(c, "example") });
            }
        // Catalogue and extra parameters are merged. Ids starting with flow. or callout. (in any
        // case) are dropped so free-form entries cannot duplicate the blocks above. Only extras
        // carry a description.
        foreach (var key in new[] { "parameters", "extra_parameters" })
            if (f.TryGetProperty(key, out var pars) && pars.ValueKind == JsonValueKind.Array)
                foreach (var o in pars.EnumerateArray().Where(o => !Str(o, "id").StartsWith("flow.", StringComparison.OrdinalIgnoreCase)
                                                                  && !Str(o, "id").StartsWith("callout.", StringComparison.OrdinalIgnoreCase)))
                    rec.Observations.Add(new ConventionsDb.Observation
                    {
                        Id = Str(o, "id"), Value = Str(o, "value"), Evidence = Str(o, "evidence"),
                        Description = key == "extra_parameters" ? Str(o, "description") : null
                    });
        return rec;
    }

    /// The PDF as read (its first pages), kept for later reference; empty when it could not be stored.
    private static string Keep(Item item)
    {
        try
        {
            Directory.CreateDirectory(ConventionsDb.DrawingsFolder);
            var name = (item.Sha.Length > 0 ? item.Sha : Guid.NewGuid().ToString("N")[..16]) + ".pdf";
            var (pdf64, _, _) = LoadPdf(item.Path);
            File.WriteAllBytes(Path.Combine(ConventionsDb.DrawingsFolder, name), Convert.FromBase64String(pdf64));
            return name;
        }
        catch { return ""; }
    }

    /// The PDF (capped at 4 pages) as base64, plus a "1-N" page label for prompts.
    internal static (string pdf64, string pages, int total) LoadPdf(string path)
    {
        using var src = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var n = src.PageCount;
        if (n <= MaxPagesPerDrawing) return (Convert.ToBase64String(File.ReadAllBytes(path)), $"1-{n}", n);
        var head = new PdfDocument();
        for (var i = 0; i < MaxPagesPerDrawing; i++) head.AddPage(src.Pages[i]);
        using var ms = new MemoryStream();
        head.Save(ms);
        return (Convert.ToBase64String(ms.ToArray()), $"1-{MaxPagesPerDrawing}", n);
    }

    /// <summary>
    /// Joins the non-empty parts with " · ": number, title, "rev " plus revision, kind and
    /// processes joined by "+". An empty revision drops the "rev" part entirely.
    /// </summary>
    private static string Summ(ConventionsDb.DrawingRecord r) => string.Join(" · ",
        new[] { r.DrawingNumber, r.Title, r.Revision.Length > 0 ? "rev " + r.Revision : "", r.Kind,
                r.Processes.Count > 0 ? string.Join("+", r.Processes) : "" }.Where(x => x.Length > 0));

    /// A string property of the element, or "" when it is missing or not a string.
    internal static string Str(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    // ---- report ---------------------------------------------------------------------------------

    private static async Task<string> SynthesizeAsync(ProviderClient client, ModelInfo model, string effort,
        ConventionsDb db, List<Item> failed, Action<string, string, Usage> usage, CancellationToken ct)
    {
        var prompt = $"Below are the company's drafting conventions as SCORED PARAMETERS, aggregated from {db.Drawings.Count} released drawings of ONE company\r\n"
            + $"(each drawing weighted: newer drawings count more, preliminary ones less; a value's share is its weighted share).{(failed.Count > 0 ? $" {failed.Count} more could not be read: {string.Join(", ", failed.Select(f => f.Name))}." : "")}\r\n"
            + "Write the company's drafting and documentation CONVENTIONS as a Markdown report that an AI drafter follows for every new or revised drawing.\r\n\r\n"
            + "Rules:\r\n"
            + "- State each convention as a rule with its evidence in brackets: share and count, e.g. \"[86%, 14 drawings]\", and one verbatim example.\r\n"
            + "- Values confirmed by the engineer are rules as given (\"[confirmed]\").\r\n"
            + "- Process-dependent conventions (general tolerances, roughness, note blocks, material callouts...) are written PER PROCESS, from the\r\n"
            + "  \"by process\" splits. Parts are often made by several processes - e.g. die cast or molded, then CNC machined - and then carry the\r\n"
            + "  conventions of each (e.g. ISO 8062-3 for the raw casting AND ISO 2768 for the machined features). Say how the combination is\r\n"
            + "  handled on the drawing, as the evidence shows it. Never reduce the company to a single process.\r\n"
            + "- CONFLICTS with no clear majority go under \"Open questions\" with the options seen - do not guess.\r\n"
            + "- Title-block fields: list every field in order with its format and example, and the SOLIDWORKS custom property it most likely maps to\r\n"
            + "  (\"inferred - confirm\", unless a company template/sheet format is listed as a primary source).\r\n"
            + "- Sections in this order:\r\n"
            + "  1. Summary (5-10 key rules)\r\n"
            + "  2. Drawing kinds and processes seen (and how multi-process parts are drawn)\r\n"
            + "  3. Numbering & file names\r\n"
            + "  4. Title block fields (table: field | format / pattern | example | likely custom property | evidence)\r\n"
            + "  5. Revision scheme\r\n"
            + "  6. Drawing standards (standard, projection, units & decimals, general tolerance PER PROCESS, sheet sizes & scales, views & labels)\r\n"
            + "  7. Dimensioning & GD&T style\r\n"
            + "  8. Material, finish & surface texture callouts (per process)\r\n"
            + "  9. General notes (the standard note blocks per process, verbatim templates with placeholders)\r\n"
            + "  10. Assemblies: BOM / parts list and balloons\r\n"
            + "  11. Company marks & language\r\n"
            + "  12. Open questions (numbered, each with the options seen)\r\n"
            + "- Be concise and precise. No generic drafting advice - only what the scores show. The full scored table is kept separately.\r\n\r\n"
            + db.SynthesisInput();
        var messages = new List<MessageParam>
        {
            new() { Role = Role.User, Content = new List<ContentBlockParam> { new TextBlockParam { Text = prompt } } },
        };
        // Adaptive thinking models get the configured effort; other models are called without thinking settings.
        var reply = model.AdaptiveThinking
            ? new MessageCreateParams
            {
                Model = model.Id, MaxTokens = 32_000, Messages = messages,
                Thinking = new ThinkingConfigAdaptive { Display = Display.Summarized },
                OutputConfig = new OutputConfig { Effort = AgentSession.ParseEffortPublic(effort) },
            }
            : new MessageCreateParams { Model = model.Id, MaxTokens = 32_000, Messages = messages };
        Message msg;
        try { msg = await client.CreateAsync(reply, ct, effort, messages); }
        catch (BilledResponseException ex) { usage("conventions", model.Id, ex.Usage); throw; }
        usage("conventions", model.Id, msg.Usage);
        var raw = string.Concat(msg.Content.Select(b => b.TryPickText(out var t) ? t.Text : "")).Trim();
        // The 200-character floor rejects replies that are empty or nearly so before anything is
        // stored.
        if (raw.Length < 200) throw new InvalidOperationException("The conventions report came back empty - try again.");
        // Saturation returns a tuple per parameter; keys whose second item is true are listed in
        // the footer.
        var saturated = db.Saturation().Where(kv => kv.Value.Item2).Select(kv => kv.Key).ToList();
        return raw + "\n\n---\n_Learned " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by " + Environment.UserName
             + " from " + db.Drawings.Count + " drawing(s), " + db.Parameters.Count + " scored parameters "
             + "(" + db.Parameters.Values.Count(p => p.Extra) + " learned beyond the catalogue), "
             + db.Confirmed.Count + " confirmed. "
             + (saturated.Count > 0
                ? "Saturated (more drawings add little): " + string.Join(", ", saturated) + ". "
                : "")
             + "Full scored table: company-conventions.parameters.md._\n";
    }
}
