/*
 * Implements agent tools over the project's requirements and calculation files. Each class
 * supplies a name, a model-facing description, a JSON argument schema, a risk label and an
 * ExecuteAsync that returns a ToolOutput. The PRD tools read the Markdown file at
 * ProjectContext.PrdPath, replace it whole, or splice in one '## ' section, so write_prd and
 * update_prd_section rewrite the same file. The calculation tools hand the work to CalcWorkbook to
 * read or write Calculations.xlsx, and request_convention_drawings only returns instruction text.
 * Between calls these classes keep no state beyond the files and the ProjectContext they were
 * built with.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwAssistant.Host.Engineering;

/// <summary>read_prd / write_prd - the project's single requirements document.</summary>
internal sealed class ReadPrdTool : ILocalTool
{
  /// <summary>
  /// The context is read on every call rather than copied at construction, so paths are taken from
  /// it when the tool runs.
  /// </summary>
  private ProjectContext _p;
  public ReadPrdTool(ProjectContext p) => _p = p;
  public string Name => "read_prd";
  public string Description => "Read the project's PRD.md (the assistant's working requirements document).";
  public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>());
  public string Risk => "read";
  /// <summary>
  /// A missing file is not an error: the model gets a plain-text hint instead, and no file is
  /// created.
  /// </summary>
  public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct) =>
      Task.FromResult(ToolOutput.Text(File.Exists(_p.PrdPath)
          ? File.ReadAllText(_p.PrdPath) : "PRD.md does not exist yet - link a project folder first."));
}

internal sealed class WritePrdTool : ILocalTool
{
  private ProjectContext _p;
  public WritePrdTool(ProjectContext p) => _p = p;
  public string Name => "write_prd";
  public string Description => "Replace the whole PRD.md (use for restructuring). Prefer update_prd_section for incremental work. A backup of the previous version is kept.";
  public JsonObject Schema => LocalToolCatalog.Obj(new[] { "markdown" },
      ("markdown", LocalToolCatalog.Str("Full PRD content.")));
  public string Risk => "modify";
  public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
  {
    // The backup is overwritten each time, so only the version just before this write survives;
    // the first write makes no backup.
    if (File.Exists(_p.PrdPath)) File.Copy(_p.PrdPath, _p.PrdPath + ".bak", true);
    // An absent 'markdown' argument writes an empty PRD rather than failing.
    File.WriteAllText(_p.PrdPath, LocalToolCatalog.S(a, "markdown") ?? "", Encoding.UTF8);
    return Task.FromResult(ToolOutput.Json(new { saved = _p.PrdPath }));
  }
}

/// <summary>update_prd_section - creates or replaces one ## section in PRD.md.</summary>
internal sealed class UpdatePrdSectionTool : ILocalTool
{
  private ProjectContext _p;
  public UpdatePrdSectionTool(ProjectContext p) => _p = p;
  public string Name => "update_prd_section";
  public string Description => "Create or replace one '## ' section of PRD.md (matched by heading text, e.g. '7. Thermal (heat sources, TIMs, cooling path)' or just 'Thermal'). Use '### ' sub-headings for each requirement title followed by its description, source file and status (confirmed / assumed / open).";
  public JsonObject Schema => LocalToolCatalog.Obj(new[] { "heading", "content" },
      ("heading", LocalToolCatalog.Str("Section heading (without ##).")),
      ("content", LocalToolCatalog.Str("Markdown body of the section.")));
  public string Risk => "modify";
  public Task<ToolOutput> ExecuteAsync(JsonElement args, CancellationToken ct)
  {
    // Normalises the heading so '## 7. Thermal ' and '7. Thermal' both become '7. Thermal' before
    // matching.
    string heading = (LocalToolCatalog.S(args, "heading") ?? "").Trim().TrimStart('#').Trim();
    string body = (LocalToolCatalog.S(args, "content") ?? "").Trim();
    // With no PRD yet, work starts from a single title line and the section is then appended below
    // it.
    var lines = File.Exists(_p.PrdPath)
        ? File.ReadAllLines(_p.PrdPath).ToList() : new List<string> { "# Product Requirements" };
    // Find the existing section (exact then fuzzy contains).
    int start = lines.FindIndex(l => l.StartsWith("## ")
        && l[3..].Trim().Equals(heading, StringComparison.OrdinalIgnoreCase));
    // The fallback takes the first '## ' heading whose text contains the argument, so 'Thermal'
    // finds '## 7. Thermal (heat sources, TIMs, cooling path)'. An empty heading matches the first
    // '## ' line this way. '### ' lines never match, because their third character is '#', not a
    // space.
    if (start < 0) start = lines.FindIndex(l => l.StartsWith("## ")
        && l[3..].Contains(heading, StringComparison.OrdinalIgnoreCase));
    // A matched heading line is kept exactly as it stands, so numbering such as '7. ' survives
    // when the caller gives only the short name.
    var sect = new List<string> { start >= 0 ? lines[start] : "## " + heading };
    // Splitting on '\n' and trimming '\r' turns CRLF and LF bodies into the same clean lines.
    sect.AddRange(body.Split('\n').Select(l => l.TrimEnd('\r')));
    // The trailing blank line keeps the section apart from whatever heading follows it.
    sect.Add("");
    // A new section goes at the end of the file, preceded by a blank line.
    if (start < 0) lines.AddRange(new[] { "" }.Concat(sect));
    else
    {
      // The section runs to the next '## ' heading or to the end of the file, so its '### '
      // sub-headings are replaced along with it.
      int end = lines.FindIndex(start + 1, l => l.StartsWith("## "));
      if (end < 0) end = lines.Count;
      lines.RemoveRange(start, end - start);
      lines.InsertRange(start, sect);
    }
    File.WriteAllLines(_p.PrdPath, lines, Encoding.UTF8);
    // Reports the heading line actually written, which may be the longer existing one.
    return Task.FromResult(ToolOutput.Json(new { saved = _p.PrdPath, section = sect[0] }));
  }
}

/// <summary>read_calculations - the current state of Calculations.xlsx for context.</summary>
internal sealed class ReadCalcsTool : ILocalTool
{
  private ProjectContext _p;
  public ReadCalcsTool(ProjectContext p) => _p = p;
  public string Name => "read_calculations";
  public string Description => "Read back the project's Calculations.xlsx: every sheet's inputs, evaluated results and PASS/FAIL checks.";
  public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>());
  public string Risk => "read";
  /// <summary>
  /// Always reads _p.CalcPath, even when write_calculation_sheet fell back to another folder.
  /// </summary>
  public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct) =>
      Task.FromResult(ToolOutput.Json(CalcWorkbook.Read(_p.CalcPath)));
}

/// <summary>request_convention_drawings - opens the panel's drawing-sample sheet so the engineer
/// can link the released PDFs the agent should learn company conventions from.</summary>
internal sealed class RequestConventionDrawingsTool : ILocalTool
{
  public string Name => "request_convention_drawings";
  public string Description => "Company conventions are missing (or the engineer asked to re-learn them): opens the 'Company conventions' sheet in the panel where the engineer adds 10-20 released company drawings as PDF files; they are read one by one and merged into the conventions report. After calling this, tell the engineer in one or two sentences why the drawings are needed and what makes a good sample (different part types, assemblies, recent revisions), then STOP - continue the drawing/data-card work only after get_company_conventions returns a report.";
  public JsonObject Schema => LocalToolCatalog.Obj(Array.Empty<string>(),
      ("reason", LocalToolCatalog.Str("Short reason shown to the engineer, e.g. 'needed before creating the bracket drawing'.")));
  public string Risk => "read";
  /// <summary>
  /// The arguments, including the optional 'reason', are not read here; the call only returns fixed
  /// guidance text for the model.
  /// </summary>
  public Task<ToolOutput> ExecuteAsync(JsonElement args, CancellationToken ct) =>
      Task.FromResult(ToolOutput.Text("The 'Company conventions' sheet is now open for the engineer. Ask them to add 10-20 released drawings (PDF) - a mix of parts, assemblies and recent revisions - and press 'Learn conventions'. Stop here and wait; the result is saved to the conventions report automatically."));
}

/// <summary>write_calculation_sheet - live Excel formulas + checks + designer charts, with inline
/// evaluation verification.</summary>
internal sealed class WriteCalcSheetTool : ILocalTool
{
  private ProjectContext _p;
  public WriteCalcSheetTool(ProjectContext p) => _p = p;
  public string Name => "write_calculation_sheet";
  public string Description => "Create or replace one sheet in the project's Calculations.xlsx: named inputs (with units and sources), LIVE Excel formulas written with the sheet's symbols, PASS/FAIL checks, and charts that plot the governing relationship over a range to prove the design margin (e.g. compression vs. tolerance stack, junction temperature vs. power, stress vs. load, creepage vs. voltage). Other sheets' values can be referenced as CODE_symbol. Returns the evaluated values and check results.";
  public JsonObject Schema
  {
    get
    {
      // Local factories return a fresh node on every call, because a System.Text.Json node can
      // belong to only one parent.
      JsonObject num() => new() { ["type"] = "number" };
      // An input value may be a number or a string.
      JsonObject any() => new() { ["type"] = new JsonArray("number", "string") };
      // Only sheet, code, purpose, inputs and calcs are required; method, assumptions, checks,
      // charts and references are optional.
      return LocalToolCatalog.Obj(new[] { "sheet", "code", "purpose", "inputs", "calcs" },
          ("sheet", LocalToolCatalog.Str("Sheet name (≤31 chars), e.g. 'O-ring face seal'.")),
          ("code", LocalToolCatalog.Str("Short unique code for names, e.g. 'ORING', 'TIM1', 'CREEP'.")),
          ("purpose", LocalToolCatalog.Str("What is being verified and why.")),
          ("method", LocalToolCatalog.Str("Method / standard / clause (e.g. 'Parker O-ring handbook ORD 5700', 'IEC 60664-1:2020 Table F.5').")),
          ("assumptions", LocalToolCatalog.StrArr("Assumptions.")),
          ("inputs", new JsonObject
          {
            ["type"] = "array",
            ["description"] = "Inputs.",
            ["items"] = Obj(new[] { "symbol", "value" },
                ("symbol", LocalToolCatalog.Str("e.g. d_cs")),
                ("name", LocalToolCatalog.Str("Description")),
                ("value", any()),
                ("unit", LocalToolCatalog.Str("Unit")),
                ("source", LocalToolCatalog.Str("Datasheet/drawing/standard/assumption")))
          }),
          ("calcs", new JsonObject
          {
            ["type"] = "array",
            ["description"] = "Calculated values in order; formulas may use earlier symbols and Excel functions.",
            ["items"] = Obj(new[] { "symbol", "formula" },
                ("symbol", LocalToolCatalog.Str("Result symbol")),
                ("name", LocalToolCatalog.Str("Description")),
                ("formula", LocalToolCatalog.Str("Excel formula in symbols, e.g. '(d_cs - h_gland)/d_cs*100'")),
                ("unit", LocalToolCatalog.Str("Unit")),
                ("note", LocalToolCatalog.Str("Note")))
          }),
          ("checks", new JsonObject
          {
            ["type"] = "array",
            ["description"] = "Acceptance checks.",
            ["items"] = Obj(new[] { "name", "formula" },
                ("name", LocalToolCatalog.Str("Check")),
                ("formula", LocalToolCatalog.Str("Boolean formula, e.g. 'AND(squeeze>=15, squeeze<=30)'")),
                ("requirement", LocalToolCatalog.Str("Requirement text")))
          }),
          ("charts", new JsonObject
          {
            ["type"] = "array",
            ["description"] = "Charts proving the design; series formulas use x plus symbols.",
            ["items"] = Obj(new[] { "title", "series" },
                ("title", LocalToolCatalog.Str("Title")),
                ("x_label", LocalToolCatalog.Str("X axis")),
                ("y_label", LocalToolCatalog.Str("Y axis")),
                ("x", Obj(new[] { "from", "to" },
                  ("from", num()), ("to", num()),
                  ("points", new JsonObject { ["type"] = "integer" }))),
                ("x_values", new JsonObject { ["type"] = "array", ["items"] = num() }),
                ("series", new JsonObject
                {
                  ["type"] = "array",
                  ["items"] = Obj(new[] { "name" },
                    ("name", LocalToolCatalog.Str("Series")),
                    ("formula", LocalToolCatalog.Str("Formula in x and symbols")),
                    ("values", new JsonObject { ["type"] = "array", ["items"] = num() }))
                }))
          }),
          ("references", LocalToolCatalog.StrArr("References.")));
    }
  }
  public string Risk => "modify";
  public Task<ToolOutput> ExecuteAsync(JsonElement a, CancellationToken ct)
  {
    // With a linked project root the project's CalcPath is used. Otherwise the file goes in the
    // saved ProjectFolder, or in My Documents when that setting is null or empty.
    string path;
    if (_p.Root != null) path = _p.CalcPath;
    else
    {
      string? folder = SettingsStore.Load().ProjectFolder;
      path = Path.Combine(string.IsNullOrEmpty(folder)
              ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
              : folder, "Calculations.xlsx");
    }
    try
    {
      // The raw argument element is passed through unchanged; CalcWorkbook does all parsing and
      // evaluation.
      var r = CalcWorkbook.WriteSheet(path, a);
      return Task.FromResult(ToolOutput.Json(new
      {
        saved = path,
        sheet = r.Sheet,
        overall = r.Overall,
        evaluated = r.Values,
        checks = r.Checks,
        warnings = r.Warnings
      }));
    }
    catch (IOException e) when (e.Message.Contains("being used"))
    {
      // Only IOExceptions whose message contains 'being used' end up here; any other exception
      // propagates to the caller. The reply includes the original message text.
      return Task.FromResult(ToolOutput.Text(
          "Calculations.xlsx is open in Excel - ask the user to close it, then retry. (" + e.Message + ")", true));
    }
  }

  /// <summary>
  /// Forwards to LocalToolCatalog.Obj so the schema above can call it without qualification.
  /// </summary>
  internal static JsonObject Obj(string[] req, params (string, JsonObject)[] props)
      => LocalToolCatalog.Obj(req, props);
}
