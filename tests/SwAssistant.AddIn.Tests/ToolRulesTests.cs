/*
 * Tests add-in tools that work without a running SOLIDWORKS: IDF board reading and its checks,
 * key-combo parsing, sketch polylines through proxy fakes, fastener tables, template discovery,
 * the conventions store, the work budget and model-context paging. File-based tests write into
 * fresh temporary folders. The settings-dir collection keeps the test that redirects the settings
 * variable from overlapping other classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;
using Xunit;

namespace SwAssistant.AddIn.Tests
{
    [Collection("settings dir")]
    public class ToolRulesTests
    {
        /// <summary>
        /// A 50 x 30 mm outline at a thickness of 1.57, with two NPTH holes and three placements.
        /// R1 is placed twice, once on the top and once on the bottom.
        /// </summary>
        const string Emn = ".HEADER\nBOARD_FILE 3.0 \"Test ECAD\" 2024/01/01.12:00:00 1\nctrl MM\n.END_HEADER\n" +
            ".BOARD_OUTLINE ECAD\n1.57\n0 0 0 0\n0 50 0 0\n0 50 30 0\n0 0 30 0\n0 0 0 0\n.END_BOARD_OUTLINE\n" +
            ".DRILLED_HOLES\n3.2 5 5 NPTH BOARD MTG ECAD\n3.2 45 25 NPTH BOARD MTG ECAD\n.END_DRILLED_HOLES\n" +
            ".PLACEMENT\nR0603 10K R1\n10 10 0 0 TOP PLACED\nR0603 10K R1\n20 10 0 90 BOTTOM PLACED\nQFN32 MCU U1\n30 15 0 0 TOP PLACED\n.END_PLACEMENT\n";
        /// <summary>
        /// The library defines only R0603, so QFN32 has no library entry.
        /// </summary>
        const string Emp = ".ELECTRICAL\nR0603 10K MM 0.5\n0 -0.8 -0.4 0\n0 0.8 -0.4 0\n0 0.8 0.4 0\n0 -0.8 0.4 0\n0 -0.8 -0.4 0\n.END_ELECTRICAL\n";

        static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "swa-" + Guid.NewGuid().ToString("N"))).FullName; }

        static string Text(ToolResult r) { return (string)r.Content[0]["text"]; }
        static Dictionary<string, object> Data(ToolResult r) { return Json.ParseObject(Text(r)); }
        /// <summary>
        /// Builds Args from up to two pairs; a null key leaves that pair out.
        /// </summary>
        static Args A(string key = null, string value = null, string key2 = null, string value2 = null)
        {
            var d = new Dictionary<string, object>();
            if (key != null) d[key] = value;
            if (key2 != null) d[key2] = value2;
            return new Args(d);
        }

        [Fact]
        public void PcbInspectReadsIdfBoardAndItsIssues()
        {
            string dir = TempDir(), board = Path.Combine(dir, "ctrl.emn");
            File.WriteAllText(board, Emn);
            File.WriteAllText(Path.Combine(dir, "ctrl.emp"), Emp);
            // A null context is enough because the tool reads files only. No library path is
            // passed; the .emp sits beside the board under the same base name.
            var d = Data(new PcbInspectTool().Execute(null, A("board_file", board)));
            Assert.Equal("50 x 30", d["board_size_mm"]);
            Assert.Equal(2, d["drilled_holes"]);
            // The duplicated R1 still counts twice, giving 3 components: 2 on top and 1 on the
            // bottom.
            Assert.Equal(new object[] { 3, 2, 1 }, new[] { d["components"], d["components_top"], d["components_bottom"] });
            var codes = ((System.Collections.IEnumerable)d["issues"]).Cast<Dictionary<string, object>>().Select(i => (string)i["code"]).ToList();
            Assert.Contains("thickness_nonstandard", codes);
            Assert.Contains("library_entry_missing", codes);
            Assert.Contains("refdes_duplicate", codes);
            var questions = ((System.Collections.IEnumerable)d["questions"]).Cast<Dictionary<string, object>>().ToList();
            // The questions come in a fixed order, thickness before the missing library.
            Assert.Equal(new[] { "thickness_mm", "missing_library" }, questions.Select(q => (string)q["id"]));
            // The proposed answer rounds 1.57 to the standard 1.6 and quotes the file's own value.
            Assert.StartsWith("1.6 mm (standard; the file says 1.57)", (string)questions[0]["proposed_answer"]);
        }

        [Theory]
        [InlineData("\"A B\" 10K  R1", new[] { "A B", "10K", "R1" })]
        [InlineData("  x \"open", new[] { "x", "open" })]
        public void IdfFieldsKeepQuotedNames(string line, string[] fields)
        {
            // Runs of spaces separate fields, quoted text stays one field, and an unclosed quote
            // takes the rest of the line.
            Assert.Equal(fields, IdfBoard.Fields(line));
        }

        [Fact]
        public void PcbInspectRefusesMissingBoard()
        {
            var e = Assert.Throws<ToolException>(() => new PcbInspectTool().Execute(null, A("board_file", "/nonexistent/x.emn")));
            Assert.StartsWith("Board file not found", e.Message);
        }

        [Fact]
        public void HeightMapReadsRoundPartFootprint()
        {
            string dir = TempDir(), board = Path.Combine(dir, "round.emn");
            File.WriteAllText(board, ".HEADER\nBOARD_FILE 3.0 \"Test ECAD\" 2024/01/01.12:00:00 1\nround MM\n.END_HEADER\n" +
                ".BOARD_OUTLINE ECAD\n1.6\n0 0 0 0\n0 50 0 0\n0 50 30 0\n0 0 30 0\n0 0 0 0\n.END_BOARD_OUTLINE\n" +
                ".PLACEMENT\nCAP_D4 100U C1\n30 15 0 0 TOP PLACED\n.END_PLACEMENT\n");
            // The footprint is a circle: a point at 2,0 swept 360 degrees about 0,0, giving radius
            // 2 mm and therefore a 4 mm extent in x and in y.
            File.WriteAllText(Path.Combine(dir, "round.emp"), ".ELECTRICAL\nCAP_D4 100U MM 5.4\n0 0 0 0\n0 2 0 360\n.END_ELECTRICAL\n");
            var outline = ELBELIA.Idf.Read(board).Parts.Single().Outline;
            // The arc is turned into points, at least three of them.
            Assert.True(outline.Count >= 3);
            Assert.Equal(4.0, outline.Max(p => p[0]) - outline.Min(p => p[0]), 3);
            Assert.Equal(4.0, outline.Max(p => p[1]) - outline.Min(p => p[1]), 3);
        }

        [Theory]
        [InlineData("lwin+r", "Windows-key")]
        [InlineData("lmenu+f4", "Alt+F4")]
        public void KeyComboRefusesWindowsKeyAndAltF4(string combo, string refused)
        {
            // Left Windows-key and left Alt+F4 combinations are refused with a message that names
            // the key.
            var e = Assert.Throws<ToolException>(() => ScreenControl.ParseCombo(combo));
            Assert.StartsWith(refused, e.Message);
        }

        // Answers every call with a default, or with another fake for an interface result.
        sealed class Fake : System.Runtime.Remoting.Proxies.RealProxy
        {
            Fake(Type t) : base(t) { }
            public static T Of<T>() { return (T)new Fake(typeof(T)).GetTransparentProxy(); }
            public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg)
            {
                var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)msg;
                var t = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                // Interface results become further fakes, so chained calls never meet null. Value
                // types get their default, while void and class results get null.
                object r = t.IsInterface ? new Fake(t).GetTransparentProxy() : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
                return new System.Runtime.Remoting.Messaging.ReturnMessage(r, null, 0, call.LogicalCallContext, call);
            }
        }

        [Theory]
        [InlineData("[[0,0],[10,0],[10,5],[0,0]]", false, 3)]
        [InlineData("[[0,0],[10,0]]", true, 1)]
        public void PolylineKeepsItsOpenEndAndDrawsTwoPointsOnce(string points, bool closed, int lines)
        {
            // Fakes stand in for the application and document, so only the builder's own counting
            // is tested.
            var b = new SketchBuilder(Fake.Of<SolidWorks.Interop.sldworks.ISldWorks>(), Fake.Of<SolidWorks.Interop.sldworks.ModelDoc2>(), false);
            b.Add(new Args(Json.ParseObject("{\"type\":\"polyline\",\"points\":" + points + ",\"closed\":" + (closed ? "true" : "false") + "}")));
            // A four-point polyline whose last point equals its first draws 3 lines. A closed
            // two-point polyline draws its segment once, not back and forth.
            Assert.Equal(lines, b.Created);
        }

        [Theory]
        [InlineData(" m12x200 ", "M12")]
        [InlineData("5", "M5")]
        [InlineData("M2.0", null)]
        public void FastenerSizeLookup(string size, string expected)
        {
            // Find trims, ignores case, drops a length suffix such as "x200" and adds M to a bare
            // number. "M2.0" finds nothing.
            Assert.Equal(expected, FastenerStandards.Find(size)?.Size);
        }

        [Theory]
        [InlineData(6.6, true, "M8", true)]
        [InlineData(6.6, false, "M6", false)]
        [InlineData(3.4, true, "M3", false)]
        [InlineData(20.0, true, null, false)]
        public void FastenerThreadFromHole(double diameter, bool preferTapped, string size, bool tapped)
        {
            // With a preference for tapping, a 6.6 mm hole gives a tapped M8; without it, an M6
            // clearance fit. A 3.4 mm hole gives M3 clearance even when tapping is preferred, and
            // 20 mm gives null.
            var r = FastenerStandards.FromHole(diameter, preferTapped);
            Assert.Equal(size, r?.size.Size);
            if (r != null) Assert.Equal(tapped, r.Value.tapped);
        }

        [Theory]
        [InlineData(23, 25, false)]
        [InlineData(40, 30, true)]
        public void FastenerStandardLengthRoundsUp(double wanted, double length, bool noted)
        {
            // The wanted length is rounded up to a standard M3 socket-head length: 23 becomes 25.
            // A request of 40 returns 30 together with a note.
            Assert.Equal(length, FastenerStandards.StandardLength("socket_head", "M3", wanted, out var note));
            Assert.Equal(noted, note != null);
        }

        [Theory]
        [InlineData(23, 22)]
        [InlineData(4, 0)]
        public void FastenerStandardLengthDown(double limit, double length)
        {
            // Returns the longest standard length not above the limit: 23 gives 22, and 4 gives 0
            // because nothing fits.
            Assert.Equal(length, FastenerStandards.StandardLengthDown("socket_head", "M3", limit));
        }

        [Fact]
        public void FindDrawingTemplatesListsExtraFoldersWhenNoDefaultTemplateIsSet()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "Company A3.drwdot"), "");
            var ctx = new ToolContext(Ui.Do(() => new StandInApp()), new EntityRegistry());
            var d = Data(new FindDrawingTemplatesTool().Execute(ctx, new Args(new Dictionary<string, object> { { "extra_folders", new object[] { dir } } })));
            Assert.Equal(1, Convert.ToInt32(d["company_templates"]));
        }

        [Fact]
        public void CompanyConventionsSaveKeepsBackupAndReadBack()
        {
            var was = Environment.GetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR");
            // The fresh folder starts with no conventions file; the finally block restores only
            // the variable.
            Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", TempDir());
            try
            {
                SwTool save = new SaveConventionsTool(), get = new GetConventionsTool();
                Assert.StartsWith("No conventions report yet", Text(get.Execute(null, A())));
                save.Execute(null, A("markdown", "# Old"));
                var d = Data(save.Execute(null, A("markdown", "# Conventions\nRev A first  ", "reason", "engineer asked")));
                // The second save copies the previous text to a backup file and returns its path.
                Assert.StartsWith("# Old\n", File.ReadAllText((string)d["backup"]));
                var text = Text(get.Execute(null, A()));
                // The saved text loses its trailing spaces, and a footer records the update and
                // the reason given.
                Assert.Contains("# Conventions\nRev A first\n\n---\n_Last updated", text);
                Assert.EndsWith(": engineer asked_\n", text);
                File.WriteAllText(Knowledge.ParametersFile, "pre\n## tolerance\nA\n## notes\nB");
                // Parameter groups are split at "## " headings. "tol" matches "tolerance", and the
                // text before the first heading comes back with that group.
                Assert.Equal("pre\n## tolerance\nA", Text(get.Execute(null, A("parameters", "tol"))));
                // An unknown group answers with the group names in file order.
                Assert.Equal("No parameter group 'x'. Groups: tolerance, notes", Text(get.Execute(null, A("parameters", "x"))));
            }
            finally { Environment.SetEnvironmentVariable("SWASSISTANT_SETTINGS_DIR", was); }
        }

        [Fact]
        public void WorkBudgetExpiresOnYieldAndClears()
        {
            WorkBudget.Start(60000);
            Assert.True(WorkBudget.Active);
            Assert.False(WorkBudget.Expired);
            // Yield marks the budget expired even though most of the 60 s remain.
            WorkBudget.Yield();
            Assert.True(WorkBudget.Expired);
            // Clear resets both Active and Expired.
            WorkBudget.Clear();
            Assert.False(WorkBudget.Active);
            Assert.False(WorkBudget.Expired);
        }

        [Fact]
        public void ModelContextPageOfInterfacesSaysWhereToGoOn()
        {
            var full = new Dictionary<string, object> { ["assembly_interfaces"] = Enumerable.Range(0, 250).Select(i => (object)i).ToList(),
                ["issues"] = new List<string> { "Top.SLDASM: more component instances; continue with offset 250" }, ["status"] = "partial" };
            // The model has 250 interfaces and an issue pointing past them. Slicing to 80 keeps
            // the first 80 and rewrites the issue to continue within the list at offset 80.
            var page = ModelContextTool.Slice(full, 80, "collected");
            Assert.Equal(80, ((List<object>)page["assembly_interfaces"]).Count);
            Assert.Equal(new[] { "assembly_interfaces: more component instances; continue with offset 80" }, (List<string>)page["issues"]);
        }
    }
}
