/*
 * Adds assembly content to the active drawing, dispatching on the required action argument to one
 * of four branches. These are an exploded view of the assembly, a bill of materials anchored to a
 * view, auto-balloons on views, or a general table filled from headers and rows. The sheet size is
 * read before dispatch, and At turns an optional position_mm into sheet coordinates or falls back
 * to a per-action default derived from that size. DefaultTemplate supplies the BOM template path
 * by searching known folders, and unknown actions throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Assembly-specific drawing content: an exploded view, a bill of
    /// materials, and auto-balloons.</summary>
    internal sealed class DrawingAssemblyTool : SwTool
    {
        public override string Name { get { return "drawing_assembly"; } }

        public override string Description
        {
            get
            {
                return
                  "Assembly drawing content on the active drawing. "
                + "'exploded_view': insert a view of the assembly showing an exploded view made "
                + "in the assembly (assembly_explode). "
                + "'bom': bill of materials table anchored to a view (company BOM template if there is one). "
                + "'balloons': auto-balloon components in views, numbered to the BOM. "
                + "'table': a general table with your headers/rows - ICD interface tables (interface, feature, value, tolerance, mating part), harness wire lists / pin-outs / connector tables, torque tables. "
                + "Choose content by the drawing's CONFIRMED purpose (general assembly, ICD / installation / outline, harness / cable, weldment, service/explode) - ask the engineer first.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                  ("action", S.Str("What to add.", "exploded_view", "bom", "balloons", "table")),
                  ("view", S.Str("Drawing view name (bom anchor; balloons default all model views).")),
                  ("views", S.Arr(S.Str("View name"), "Views to balloon.")),
                  ("orientation", S.Str("exploded_view: model view orientation (default *Isometric).")),
                  ("explode", S.Str("exploded_view: exploded view name in the assembly (default the configuration's first).")),
                  ("scale", S.Str("exploded_view: scale such as '1:2' (default sheet scale).")),
                  ("position_mm", S.Arr(S.Num(""), "Sheet position [x,y] in mm (view center, or the table's top-left/anchor corner).")),
                  ("bom_type", S.Str("bom: top-level only, parts only, or indented.", "top_level", "parts_only", "indented")),
                  ("template", S.Str("bom/table: template file (.sldbomtbt / .sldtbt); default the company's or SOLIDWORKS standard.")),
                  ("headers", S.Arr(S.Str("Column title"), "table: column titles.")),
                  ("rows", S.Arr(S.Arr(S.Str("Cell"), "Row cells"), "table: rows of cells.")),
                  ("title", S.Str("table: title row text, e.g. 'INTERFACE CONTROL TABLE' or 'WIRE LIST'.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 d = (ModelDoc2)drw;
            double[] sheet = Layout.SheetSize(drw);
            string action = a.ReqStr("action");

            switch (action)
            {
                case "exploded_view":
                    {
                        // The assembly comes from the first existing view that references an
                        // AssemblyDoc; its active configuration is the one whose exploded views
                        // are listed.
                        AssemblyDoc assembly = Dwg.Views(drw)
                          .Select(v => v.ReferencedDocument)
                          .OfType<AssemblyDoc>()
                          .FirstOrDefault();
                        if (assembly == null)
                            throw new ToolException("The drawing has no assembly view - create the assembly drawing first.");
                        ModelDoc2 model = (ModelDoc2)assembly;
                        string config = model.ConfigurationManager.ActiveConfiguration.Name;
                        // A null or non-array result becomes an empty list, which throws just
                        // below.
                        string[] availableExplodes = (assembly.GetExplodedViewNames2(config) as object[] ?? new object[0])
                          .Select(Convert.ToString).ToArray();
                        if (availableExplodes.Length == 0)
                            throw new ToolException("Configuration '" + config + "' has no exploded view. Build it in the assembly with assembly_explode first.");

                        // Default centre is 72% across and 62% up the sheet: on a 0.420 by 0.297
                        // sheet that gives (0.3024, 0.18414).
                        double[] position = At(a, sheet[0] * 0.72, sheet[1] * 0.62);
                        // A new view is created from the assembly file rather than reusing the
                        // view found above; orientation defaults to *Isometric.
                        View view = drw.CreateDrawViewFromModelView3(
                          model.GetPathName(), a.Str("orientation", "*Isometric"), position[0], position[1], 0)
                          ?? throw new ToolException("SOLIDWORKS could not create the view.");

                        if (a.Has("scale"))
                        {
                            // '1:2' splits into 1 and 2 and sets ScaleRatio to [1, 2]; anything
                            // that is not two numbers is ignored and the view keeps its scale.
                            string[] r = a.Str("scale").Split(':');
                            double n, dd;
                            if (r.Length == 2 && double.TryParse(r[0], out n) && double.TryParse(r[1], out dd))
                                view.ScaleRatio = new[] { n, dd };
                        }
                        string explode = a.Str("explode", availableExplodes[0]);
                        // exploded is reported true only when ShowExploded reports a change and
                        // the view then reports itself exploded.
                        bool changed = view.ShowExploded(true);
                        d.EditRebuild3();
                        return ToolResult.Data(new Dictionary<string, object>
                        {
                            { "view", view.GetName2() }, { "exploded", changed && view.IsExploded() },
                            { "explode", explode }, { "available", availableExplodes },
                            { "hint", "Balloon this view (drawing_assembly action=balloons) and check it with capture_views." }
                        });
                    }

                case "bom":
                    {
                        // With no view name the anchor is the first view showing an assembly; if
                        // there is none this throws.
                        View anchor = a.Has("view")
                          ? Dwg.Find(drw, a.Str("view"))
                          : (Dwg.Views(drw).FirstOrDefault(v => v.ReferencedDocument is AssemblyDoc)
                             ?? throw new ToolException("No assembly view to anchor the BOM."));
                        string template = a.Str("template", DefaultTemplate(ctx, "bom-standard.sldbomtbt"));
                        // Any bom_type other than parts_only or indented, including a misspelling,
                        // gives top-level only.
                        swBomType_e type = a.Str("bom_type", "top_level") == "parts_only" ? swBomType_e.swBomType_PartsOnly
                          : a.Str("bom_type", "top_level") == "indented" ? swBomType_e.swBomType_Indented
                          : swBomType_e.swBomType_TopLevelOnly;
                        // Default corner is 10 mm in from the sheet's top-right, paired with the
                        // TopRight anchor; a given position_mm switches to TopLeft so the point
                        // marks the table's top-left corner.
                        double[] position = At(a, sheet[0] - 0.010, sheet[1] - 0.010);
                        swBOMConfigurationAnchorType_e anchorType = a.Has("position_mm")
                          ? swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft
                          : swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight;
                        // The BOM lists the anchor view's model in the configuration the view shows.
                        string config = anchor.ReferencedConfiguration;
                        // The first argument is true only without position_mm, so the default case
                        // places the table by anchor point.
                        BomTableAnnotation bom = anchor.InsertBomTable4(
                          !a.Has("position_mm"), position[0], position[1], (int)anchorType, (int)type,
                          config, template, false, 1, false)
                          ?? throw new ToolException("SOLIDWORKS could not insert the BOM (template '" + template + "').");
                        TableAnnotation table = (TableAnnotation)bom;
                        return ToolResult.Data(new Dictionary<string, object>
                        {
                            { "rows", table.RowCount },
                            { "columns", Enumerable.Range(0, table.ColumnCount).Select(c => table.GetColumnTitle(c)).ToArray() },
                            { "template", template }, { "type", type.ToString() },
                            { "hint", "Check PART NUMBER / DESCRIPTION come from the parts' custom properties (set_custom_properties) and match company conventions." }
                        });
                    }

                case "balloons":
                    {
                        List<string> which = a.StrList("views");
                        // Named views are looked up one by one; with none named, every view of an
                        // assembly is ballooned.
                        List<View> views = which.Count > 0
                          ? which.Select(n => Dwg.Find(drw, n)).ToList()
                          : Dwg.Views(drw).Where(v => v.ReferencedDocument is AssemblyDoc).ToList();
                        if (views.Count == 0)
                            throw new ToolException("No assembly views to balloon.");

                        List<object> ballooned = new List<object>();
                        foreach (View v in views)
                        {
                            // AutoBalloon5 works on the selected drawing view, so each view is
                            // selected alone before its call.
                            d.ClearSelection2(true);
                            d.Extension.SelectByID2(v.GetName2(), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                            AutoBalloonOptions o = drw.CreateAutoBalloonOptions();
                            // Square layout with circular two-character balloons showing the item
                            // number; IgnoreMultiple skips repeated instances of the same
                            // component.
                            o.Layout = (int)swBalloonLayoutType_e.swDetailingBalloonLayout_Square;
                            o.IgnoreMultiple = true;
                            o.Style = (int)swBalloonStyle_e.swBS_Circular;
                            o.Size = (int)swBalloonFit_e.swBF_2Chars;
                            o.UpperTextContent = (int)swBalloonTextContent_e.swBalloonTextItemNumber;
                            object[] made = drw.AutoBalloon5(o) as object[];
                            // A null result counts as zero balloons for that view.
                            ballooned.Add(new { view = v.GetName2(), balloons = made != null ? made.Length : 0 });
                        }
                        // Leaves nothing selected after the last view.
                        d.ClearSelection2(true);
                        return ToolResult.Data(new Dictionary<string, object>
                        {
                            { "balloons", ballooned },
                            { "hint", "Every BOM item must be ballooned once on the drawing; drawing_arrange then capture_views to check leaders do not cross." }
                        });
                    }

                case "table":
                    {
                        List<string> headers = a.StrList("headers");
                        // Each enumerable row becomes a list of strings; a single non-enumerable
                        // value becomes a one-cell row.
                        List<List<string>> rows = a.List("rows")
                          .Select(row => (row as System.Collections.IEnumerable)?.Cast<object>().Select(Convert.ToString).ToList()
                                         ?? new List<string> { Convert.ToString(row) }).ToList();
                        if (headers.Count == 0) throw new ToolException("Provide headers.");
                        string title = a.Str("title", "");
                        // Data rows plus one header row plus an optional title row: three data
                        // rows with a title give 3 + 1 + 1 = 5.
                        int totalRows = rows.Count + 1 + (title.Length > 0 ? 1 : 0);
                        // Default top-left corner is 20 mm in from the sheet's left and top edges.
                        double[] at = At(a, 0.020, sheet[1] - 0.020);
                        string template = a.Str("template", "");
                        // A template path that does not exist on disk is replaced by an empty
                        // string.
                        TableAnnotation t = drw.InsertTableAnnotation2(false, at[0], at[1],
                          (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft,
                          File.Exists(template) ? template : "", totalRows, headers.Count)
                          ?? throw new ToolException("SOLIDWORKS could not insert the table.");
                        // Tops up rows if the inserted table has fewer than requested, adding each
                        // before the last row; stops when InsertRow fails or after 200 tries.
                        for (int i = 0; t.RowCount < totalRows && i < 200; i++)
                            if (!t.InsertRow((int)swTableItemInsertPosition_e.swTableItemInsertPosition_Before, t.RowCount - 1)) break;
                        // Same top-up for columns, appending after the last one, capped at 50
                        // tries.
                        for (int i = 0; t.ColumnCount < headers.Count && i < 50; i++)
                            t.InsertColumn2((int)swTableItemInsertPosition_e.swTableItemInsertPosition_After, t.ColumnCount - 1, "", 0);
                        int first = 0;
                        if (title.Length > 0)
                        {
                            // The title occupies row 0, merged across every header column, which
                            // moves the header row down to row 1.
                            t.MergeCells(0, 0, 0, headers.Count - 1);
                            t[0, 0] = title;
                            first = 1;
                        }
                        for (int c = 0; c < headers.Count; c++) t[first, c] = headers[c];
                        for (int r = 0; r < rows.Count; r++)
                            for (int c = 0; c < headers.Count && c < rows[r].Count; c++) t[first + 1 + r, c] = rows[r][c];
                        return ToolResult.Data(new Dictionary<string, object>
                        {
                            { "rows", t.RowCount }, { "columns", t.ColumnCount }, { "name", t.GetAnnotation().GetName() }
                        });
                    }

                default:
                    throw new ToolException("Unknown action.");
            }
        }

        /// <summary>The requested sheet position in metres, or the given default.</summary>
        private static double[] At(Args a, double x, double y)
        {
            // Only the first two elements of position_mm are used, each through U.M; without it
            // the caller's defaults, already in metres, are returned.
            double[] p = a.Vec("position_mm", null);
            return p == null ? new[] { x, y } : new[] { U.M(p[0]), U.M(p[1]) };
        }

        private static string DefaultTemplate(ToolContext ctx, string file)
        {
            // The search order is the project folder, then each semicolon-separated BOM template
            // location from the SOLIDWORKS file-location settings, then lang/english under the
            // executable's folder.
            List<string> search = new List<string>();
            search.Add(ctx.Settings?.ProjectFolder);
            search.AddRange((ctx.App.GetUserPreferenceStringValue(
              (int)swUserPreferenceStringValue_e.swFileLocationsBOMTemplates) ?? "").Split(';'));
            search.Add(Path.Combine(Path.GetDirectoryName(ctx.App.GetExecutablePath()) ?? "", "lang", "english"));
            // Blank or missing folders are skipped; each root is searched recursively and the
            // first match wins.
            foreach (string root in search.Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x)))
            {
                string hit = Directory.EnumerateFiles(root, file, SearchOption.AllDirectories).FirstOrDefault();
                if (hit != null) return hit;
            }
            // Without a hit the bare file name is returned and passed to InsertBomTable4 as it is.
            return file;
        }
    }
}
