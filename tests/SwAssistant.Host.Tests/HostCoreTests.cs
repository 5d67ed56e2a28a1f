/*
 * Tests for the host's settings, project tools, calculation workbook, saved files and routing and
 * parsing rules. HostCoreTests points SWASSISTANT_SETTINGS_DIR at a new temporary folder for each
 * test and restores the old value on dispose. The xUnit "settings" collection stops those tests
 * from running in parallel with others in that collection. The helpers find a local tool by name,
 * pass it anonymous arguments serialized to a JsonElement and join the text parts of its output.
 * HostRuleTests needs no files or environment and checks pure rules with worked inputs.
 */
using System.Text.Json;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharp.Pdf.IO;
using SwAssistant.Host.Agent;
using SwAssistant.Host.Engineering;
using Xunit;

namespace SwAssistant.Host.Tests;

/// <summary>Settings, the project folder and the local tools, on a temporary settings folder.</summary>
[Collection("settings")]
public sealed class HostCoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("hostcore").FullName;
    /// <summary>
    /// Kept so Dispose can put back whatever value the process had, including null when it was
    /// unset.
    /// </summary>
    private readonly string? _before = Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR");

    /// <summary>
    /// Only the variable is set here; nothing creates the "settings" subfolder in this constructor.
    /// </summary>
    public HostCoreTests() => Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", Path.Combine(_dir, "settings"));

    public void Dispose()
    {
        // Restoring null removes the variable again when it was unset before the test.
        Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", _before);
        // Any error from deleting the folder is swallowed so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Only TextItem parts are joined, one per line; other parts such as a PdfItem are skipped.
    /// </summary>
    private static string Text(ToolOutput o) => string.Join("\n", o.Content.OfType<TextItem>().Select(t => t.Text));

    /// <summary>
    /// Single throws when no tool or more than one tool has the name, so a missing tool fails the
    /// test at once.
    /// </summary>
    private static Task<ToolOutput> Run(List<ILocalTool> tools, string name, object args) =>
        tools.Single(t => t.Name == name).ExecuteAsync(JsonSerializer.SerializeToElement(args), CancellationToken.None);

    [Fact]
    public void Load_adopts_task_routing_and_build_first_once_and_keeps_other_keys()
    {
        // The flags are stated too: a page of an earlier test may still load (and so adopt) in this folder.
        SettingsFile.Update(SettingsStore.FilePath, o => { o["autoCallLimit"] = 60; o["planApproval"] = "full"; o["cursorOnly"] = true; o["extra"] = "kept";
            o["taskRoutingAdopted"] = false; o["buildFirstAdopted"] = false; });
        // The file holds limit 60, approval "full" and cursorOnly true, yet Load returns routing
        // "task", approval "quick", cursorOnly false and limit 200, because both adoption flags
        // are false.
        var s = SettingsStore.Load();
        Assert.Equal(("task", "quick", false, 200), (s.RoutingMode, s.PlanApproval, s.CursorOnly, s.AutoCallLimit));
        var raw = SettingsFile.Read(SettingsStore.FilePath);
        // Both flags are written back as true and the unknown "extra" key survives, so adoption
        // happens only once per file.
        Assert.True(raw["taskRoutingAdopted"]!.GetValue<bool>() && raw["buildFirstAdopted"]!.GetValue<bool>());
        Assert.Equal("kept", raw["extra"]!.GetValue<string>());
        // Once adopted, the user's later choices stick.
        SettingsFile.Update(SettingsStore.FilePath, o => { o["routingMode"] = "manual"; o["planApproval"] = "full"; });
        // With the flags now true, "manual" and "full" from the file are returned as they are.
        Assert.Equal(("manual", "full"), (SettingsStore.Load().RoutingMode, SettingsStore.Load().PlanApproval));
    }

    [Fact]
    public void Work_autonomy_saves_quick_approval_scripts_and_ui_control()
    {
        // Saving at Work autonomy overrides the given PlanApproval and AllowUiControl: approval
        // becomes "quick", and scripts and UI control are both allowed.
        SettingsStore.Save(new AppSettings { Autonomy = SettingsStore.Work, PlanApproval = "full", AllowUiControl = false });
        var s = SettingsStore.Load();
        Assert.Equal(("quick", true, true), (s.PlanApproval, s.AutoApproveScripts, s.AllowUiControl));
    }

    [Theory]
    [InlineData("anthropic", "ANTHROPIC_API_KEY", "sk-a", "sk-a")]
    [InlineData("gemini", "GOOGLE_API_KEY", "g-key", "g-key")]
    [InlineData("openai", "OPENAI_API_KEY", "   ", null)]
    public void Api_key_falls_back_to_the_environment(string provider, string variable, string value, string? expected)
    {
        // GEMINI_API_KEY is cleared for the call so that it cannot supply the key in any case, and
        // both values are restored in finally.
        var before = (Environment.GetEnvironmentVariable(variable), Environment.GetEnvironmentVariable("GEMINI_API_KEY"));
        Environment.SetEnvironmentVariable("GEMINI_API_KEY", null);
        Environment.SetEnvironmentVariable(variable, value);
        // The settings folder is new and empty, so any key comes from the variable; a value of
        // only spaces gives null, not the blanks.
        try { Assert.Equal(expected, SettingsStore.GetApiKey(provider)); }
        finally { Environment.SetEnvironmentVariable(variable, before.Item1); Environment.SetEnvironmentVariable("GEMINI_API_KEY", before.Item2); }
        // An unknown provider name throws instead of returning null.
        Assert.Throws<ArgumentException>(() => SettingsStore.GetApiKey("mistral"));
    }

    [Fact]
    public async Task Local_tools_run_on_a_linked_folder()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "job")).FullName;
        // A blank three-page PDF, so that a page range can be sliced and counted.
        using (var pdf = new PdfDocument()) { for (var i = 0; i < 3; i++) pdf.AddPage(); pdf.Save(Path.Combine(root, "datasheet.pdf")); }
        var project = new ProjectContext();
        var tools = LocalToolCatalog.Create(project);
        Assert.Contains("\"files\":1", Text(await Run(tools, "link_project_folder", new { path = root })));
        // The known path is marked, the unknown one is reported back, and no file is left pending.
        Assert.Contains("\"marked\":1,\"unknownPaths\":[\"nope.pdf\"],\"stillPending\":0", Text(await Run(tools, "mark_files_covered", new { paths = new[] { "datasheet.pdf", "nope.pdf" } })));
        Assert.Contains("\"status\":\"covered\"", Text(await Run(tools, "list_project_files", new { })));

        await Run(tools, "write_prd", new { markdown = "# Product Requirements\n\n## Thermal\nold\n\n## Sealing\nIP67\n" });
        // Replacing an existing section drops its old body ("old") and keeps the heading.
        await Run(tools, "update_prd_section", new { heading = "Thermal", content = "max 60 C" });
        // A heading that does not exist is added after the last section, here after Sealing.
        await Run(tools, "update_prd_section", new { heading = "Mass", content = "< 2 kg" });
        // Carriage returns are removed so the checks hold with either line ending.
        var prd = File.ReadAllText(project.PrdPath!).Replace("\r", "");
        Assert.Contains("## Thermal\nmax 60 C\n", prd);
        Assert.DoesNotContain("old", prd);
        // The update keeps a copy of the previous file beside it with a ".bak" suffix.
        Assert.True(prd.IndexOf("## Sealing") < prd.IndexOf("## Mass") && File.Exists(project.PrdPath + ".bak"));

        // sigma = F/A = 1000/20 = 50 MPa, so the check sigma<=100 passes and the overall verdict
        // is PASS.
        var calc = await Run(tools, "write_calculation_sheet", new
        {
            sheet = "Bolt preload", code = "BOLT", purpose = "stress in the bolt",
            inputs = new object[] { new { symbol = "F", value = 1000, unit = "N" }, new { symbol = "A", value = 20, unit = "mm2" } },
            calcs = new object[] { new { symbol = "sigma", formula = "F/A", unit = "MPa" } },
            checks = new object[] { new { name = "stress", formula = "sigma<=100" } },
        });
        using (var doc = JsonDocument.Parse(Text(calc)))
        {
            Assert.Equal("PASS", doc.RootElement.GetProperty("overall").GetString());
            Assert.Equal(50.0, doc.RootElement.GetProperty("evaluated").GetProperty("sigma").GetDouble());
        }
        Assert.Contains("Bolt preload", Text(await Run(tools, "read_calculations", new { })));

        // A "2-3" range gives a text summary and one PdfItem that holds just those two pages as
        // base64.
        var read = await Run(tools, "read_project_file", new { path = "datasheet.pdf", pages = "2-3" });
        Assert.Contains("Pages 2-3 of 3", Text(read));
        using var slice = PdfReader.Open(new MemoryStream(Convert.FromBase64String(read.Content.OfType<PdfItem>().Single().Base64)), PdfDocumentOpenMode.Import);
        Assert.Equal(2, slice.PageCount);
        // A range that is not numeric comes back as an error output rather than an exception.
        Assert.True((await Run(tools, "read_project_file", new { path = "datasheet.pdf", pages = "two" })).IsError);
    }

    [Fact]
    public void Calculation_sheets_with_the_same_default_code_keep_their_own_inputs()
    {
        var path = Path.Combine(_dir, "calc.xlsx");
        // Both sheets go into one workbook and share the symbols F and A, so each must keep its
        // own inputs: 1000/20 = 50 and 2000/20 = 100.
        foreach (var (sheet, force) in new[] { ("Flange bolts", 1000), ("Flange bolts B", 2000) })
            CalcWorkbook.WriteSheet(path, JsonSerializer.SerializeToElement(new
            {
                sheet, inputs = new object[] { new { symbol = "F", value = force }, new { symbol = "A", value = 20 } },
                calcs = new object[] { new { symbol = "sigma", formula = "F/A" } },
            }));
        // The Read result is serialized back to JSON so its sheets and rows can be walked without
        // its types.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(CalcWorkbook.Read(path)));
        var rows = doc.RootElement.GetProperty("sheets").EnumerateArray().ToDictionary(s => s.GetProperty("name").GetString()!,
            s => s.GetProperty("rows").EnumerateArray().Select(r => r.GetString()!).ToList());
        // Each row starts with symbol, unit (empty here) and value, separated by " | ".
        Assert.Contains(rows["Flange bolts"], r => r.StartsWith("sigma |  | 50 |"));
        Assert.Contains(rows["Flange bolts B"], r => r.StartsWith("sigma |  | 100 |"));
        // Defined names ignore letter case, so E and e must still get a name each.
        var shaft = CalcWorkbook.WriteSheet(path, JsonSerializer.SerializeToElement(new
        {
            sheet = "Shaft", inputs = new object[] { new { symbol = "E", value = 200 }, new { symbol = "e", value = 3 } },
            calcs = new object[] { new { symbol = "M", formula = "E*e" } },
        }));
        // 200 × 3 = 600 only when E and e resolve to separate inputs; if they shared one value the
        // result would be 40000 or 9.
        Assert.Equal(600.0, shaft.Values["M"]);
    }

    [Fact]
    public void Saving_lessons_or_an_automation_keeps_an_unreadable_file()
    {
        // A cut-off JSON array that cannot be parsed.
        const string cut = "[{\"id\":\"a1\",\"rule\":\"Export PDF\"";
        var file = Path.Combine(SettingsStore.Dir, "automations.json");
        Directory.CreateDirectory(SettingsStore.Dir);
        File.WriteAllText(file, cut);
        File.WriteAllText(Lessons.FilePath, cut);
        // Saving into a file that cannot be read throws rather than overwriting it with a new
        // list.
        Assert.ThrowsAny<Exception>(() => Automations.Save(new Automation { Name = "Count faces", Code = "return 1;" }));
        Assert.ThrowsAny<Exception>(() => Lessons.Apply(new LessonRun("make a bracket", ["part"]), new(), "done", 1, 0));
        // Both files still hold exactly the cut-off text after the failed saves.
        Assert.Equal((cut, cut), (File.ReadAllText(file), File.ReadAllText(Lessons.FilePath)));
        Assert.Equal("42", Automations.Output("42", true).Result);
    }
}

public sealed class HostRuleTests
{
    [Fact]
    public void QuickBuildParser_reads_a_streamed_recipe()
    {
        // The parser is fed in chunks; the first chunk ends inside a JSON key, so nothing is
        // returned yet.
        var p = new QuickBuildParser();
        Assert.Empty(p.Feed("STEP: Base plate\n- OP: {\"tool\":\"create_part\",\"argu"));
        // The OP line is finished by this chunk, so exactly one operation comes out; of the two
        // NOTE lines only the first is kept.
        var ops = p.Feed("ments\":{\"name\":\"Plate\"}}\nASSUME: steel\nCALC: m = 2 kg\nEXPECT: {\"document\":\"Plate\"}\nNOTE: first\nNOTE: second\n");
        Assert.Equal("create_part", Assert.Single(ops).GetProperty("tool").GetString());
        // "OP: {broken" goes to Bad, the bare JSON line is taken as a second operation, and "DONE:
        // built" has no newline, so it is only read by Flush.
        Assert.Empty(p.Feed("OP: {broken\n{\"tool\":\"extrude\"}\nNEEDS_PLAN: too big\nDONE: built"));
        Assert.Empty(p.Flush());
        Assert.Equal((2, 1, "first", null, "built"), (p.Operations.Count, p.Bad.Count, p.Note, p.NeedsPlan, p.Done));
        Assert.Equal(("Base plate", 0), p.Steps.Single());
        Assert.Equal((1, "steel", "m = 2 kg"), (p.Expectations.Count, p.Assumptions.Single(), p.Calculations.Single()));
    }

    [Theory]
    [InlineData("Create a new bracket 100x50", null, "new_part", false)]
    [InlineData("What is the mass of this part?", "part", "lookup", false)]
    [InlineData("Make the bore larger", "drawing", "drawing", false)]
    [InlineData("Calculate the bolt stress for the new assembly", null, "new_assembly", true)]
    [InlineData("change the fillet radius", "part", "edit", false)]
    public void Routing_rules_judge_kind_and_calculations(string request, string? active, string kind, bool calculations)
    {
        // Each case is decided by rules alone, with size "medium"; the active document type
        // ("part", "drawing" or null) takes part in the choice of kind.
        var d = TaskRouter.ByRules(request, active);
        Assert.Equal((kind, "medium", calculations, "rules"), (d.Kind, d.Size, d.Calculations, d.By));
    }

    [Fact]
    public void A_failed_lookup_climbs_to_the_strong_model() =>
        Assert.True(new RouteDecision("lookup", "medium", false, "", "").Harder()!.Calculations);

    [Theory]
    [InlineData("```json\n{\"kind\":\"edit\",\"size\":\"small\",\"calculations\":\"true\",\"reason\":\"one hole\"}\n```", "edit")]
    [InlineData("{\"kind\":\"Edit\",\"size\":\"small\"}", null)]
    [InlineData("no verdict", null)]
    public void Router_reply_is_read_strictly(string reply, string? kind)
    {
        // A fenced JSON reply is accepted, with the string "true" read as calculations; "Edit" in
        // a different case or plain text gives null.
        var d = TaskRouter.Parse(reply, "router");
        Assert.Equal(kind, d?.Kind);
        if (d != null) Assert.True(d.Calculations);
    }

    [Theory]
    [InlineData("Bolt. | F = 1 kN | shear on one plane | tau = F/A | 50 MPa | M8 8.8 | no washer", "**Calculation 2: Bolt**\n- **Inputs:** F = 1 kN\n- **Reasoning:** shear on one plane\n- **Calculation:** tau = F/A\n- **Result:** 50 MPa\n- **Used in the design:** M8 8.8 | no washer")]
    [InlineData("Wall | t = 3 | t >= 2.5 | ok | keep 3 mm", "**Calculation 2: Wall**\n- **Inputs:** t = 3\n- **Calculation:** t >= 2.5\n- **Result:** ok\n- **Used in the design:** keep 3 mm")]
    [InlineData(" mass about 2 kg ", "**Calculation 2:** mass about 2 kg")]
    public void CalculationLine_turns_bar_separated_fields_into_a_block(string line, string expected) =>
        Assert.Equal(expected, AgentSession.CalculationLine(line, 2));

    [Fact]
    public void Usage_cost_leaves_out_subscription_calls_and_is_unknown_with_an_unpriced_model()
    {
        var m = new UsageMeter();
        // A subscription call still counts in Cost but adds nothing to PaidCost.
        m.Add("lead", "claude-haiku-4-5", 1_000_000, 100_000, 0, 0, subscription: true);
        Assert.Equal((true, 0m), (m.Cost > 0, m.PaidCost));
        // One call on a model without a price makes the whole Cost unknown (null).
        m.Add("scout", "openai:gpt-6-luna", 10, 10, 0, 0);
        Assert.Null(m.Cost);
    }
}
