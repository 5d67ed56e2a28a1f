using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Notes for assembly drawings: general notes, material/finish/'UNLESS OTHERWISE SPECIFIED…' blocks, or a callout with a leader to an edge/face.</summary>
    internal sealed class DrawingNoteTool : SwTool
    {
        public override string Name { get { return "drawing_add_note"; } }
        public override string Description
        {
            get { return "Add a note: on the drawing sheet (general notes, material/finish, 'UNLESS OTHERWISE SPECIFIED…', assembly instructions), or - with view and entity_id - a callout with a LEADER pointing at an edge or face in a view (colour, area or side callouts such as 'OUTER SIDE')."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "text", "position_mm" }, new (string, object)[] {
                    ("text", S.Str("Note text; use \\n for new lines.")),
                    ("position_mm", S.Arr(S.Num(), "Position [x,y] of the text on the sheet (mm).")),
                    ("view", S.Str("Leader callout: the view the note belongs to.")),
                    ("entity_id", S.Str("Leader callout: the edge/face/vertex the leader points at (find_entities with document=<model>).")),
                    ("height_mm", S.Num("Text height (default: document standard).")),
                    ("append_to", S.Str("Name of an existing sheet note (the general notes block) to add these lines to, numbered on from its last line - one notes list, not a second block.")),
                });
            }
        }
        /// <summary>
        /// Matches a leading "1. " or "2) " style number; whitespace must follow, so a line like
        /// "10.5 mm" does not count as numbered.
        /// </summary>
        private static readonly Regex NumberedLine = new Regex(@"^(\d+)[.)]\s");

        /// <summary>The sheet's general-notes block, by name or inferred from its content.</summary>
        private static Layout.Ann NotesBlock(DrawingDoc drw, string name)
        {
            // Only visible notes placed on the sheet itself are candidates; notes inside views are
            // never extended.
            var notes = Layout.Annotations(drw).Where(x => x.View == "(sheet)" && x.Kind == "note" && !x.Hidden).ToList();
            // A name given by the caller must match, ignoring case; a wrong name throws instead of
            // silently creating a second block.
            if (name != null) return notes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ToolException("No sheet note named '" + name + "' on this sheet (drawing_list_annotations lists them).");
            // With no name, the longest sheet note with at least three numbered lines is taken;
            // null when none qualifies, which leads to inserting a new note.
            return notes.Where(x => (x.Text ?? "").Split('\n').Count(l => NumberedLine.IsMatch(l.Trim())) >= 3).OrderByDescending(x => (x.Text ?? "").Length).FirstOrDefault();
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Selection is cleared first so the new note does not attach to whatever the user had
            // selected.
            var drw = Dwg.Active(ctx); var doc = (ModelDoc2)drw; doc.ClearSelection2(true);
            var leader = a.Has("entity_id");
            // Literal "\n" sequences from the caller become real line breaks before symbol
            // encoding.
            var text = SwSymbols.Encode(DrawingDimensionPlanTool.CountStyle(a.ReqStr("text").Replace("\\n", "\n")));
            // Appending is tried only for notes without a leader, when append_to is given or the
            // text starts with a number. A block starting with DRAFT is left alone, and with no
            // usable block the code falls through to a new note.
            if (!leader && (a.Has("append_to") || NumberedLine.IsMatch(text.TrimStart()))) { var block = NotesBlock(drw, a.Str("append_to")); if (block != null && !(block.Text ?? "").TrimStart().StartsWith("DRAFT", StringComparison.OrdinalIgnoreCase) && block.A.GetSpecificAnnotation() is Note n0)
            {
                // CR and trailing whitespace are stripped so new lines follow the last line
                // without a blank gap.
                var lines = (n0.GetText() ?? "").Replace("\r", "").TrimEnd().Split('\n').ToList();
                // Continues from the highest existing number, or 0 if none: a block numbered 1-4
                // given two lines yields "5." and "6.", with numbered_to 6.
                var next = lines.Select(l => NumberedLine.Match(l.Trim())).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
                var added = 0;
                // Blank input lines are dropped and use up no number.
                foreach (var raw in text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    // Any number the caller wrote is removed and replaced by the running number.
                    lines.Add(next + 1 + "." + " " + NumberedLine.Replace(raw, "").Trim()); next++; added++;
                }
                n0.SetText(string.Join("\n", lines)); doc.GraphicsRedraw2();
                return ToolResult.Data(new Dictionary<string, object> { { "note", block.Name }, { "appended", added }, { "numbered_to", next } });
            } }
            // With entity_id, the entity is selected in the view so the inserted note gets it as
            // its leader target.
            if (leader) Dwg.SelectInView(ctx, drw, Dwg.Find(drw, a.ReqStr("view")), new[] { a.Str("entity_id") }, false, true);
            else ((ModelDoc2)drw).Extension.SelectByID2("", "SHEET", 0, 0, 0, false, 0, null, 0);
            var note = doc.InsertNote(text) as Note ?? throw new ToolException("Could not insert the note.");
            // Height is changed only when requested; otherwise the document standard applies.
            if (a.Has("height_mm")) note.SetHeight(U.M(a.Num("height_mm", 3.5)));
            var pos = Dwg.Pos(a, "position_mm"); var ann = (Annotation)note.GetAnnotation();
            // Leader setup failures are ignored here; the result reports whether a leader actually
            // exists.
            if (leader) { try { ann.SetLeader3((int)swLeaderStyle_e.swSTRAIGHT, 0, true, false, false, false); } catch { } }
            ann.SetPosition2(pos[0], pos[1], 0);
            doc.ClearSelection2(true);
            // The leader flag is read back from the annotation, not assumed from the request.
            var r = new Dictionary<string, object> { { "note", (string)ann.GetName() } }; if (leader) { bool has = false; try { has = (bool)ann.GetLeader(); } catch { } r["leader"] = has; }
            return ToolResult.Data(r);
        }
    }

    /// <summary>Revision table management and revision symbols following the company conventions
    /// (revision table at the top right, triangle revision symbols).</summary>
    internal sealed class DrawingReviseTool : SwTool
    {
        public override string Name { get { return "drawing_revise"; } }
        public override string Description
        {
            get { return "Revise the active drawing following the company conventions: adds a revision row (creating a revision table if missing), fills its description/date/approver columns, and places a revision symbol (triangle 'delta') next to each changed item. Call after the model/annotations were updated."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "revision", "description", "changes" }, new (string, object)[] {
                    ("revision", S.Str("New revision label, e.g. 'B' or '02'.")),
                    ("description", S.Str("Change description for the revision table.")),
                    ("changes", S.Arr(S.Obj(new[] { "position_mm" }, new (string, object)[] {
                        ("position_mm", S.Arr(S.Num(), "Where to place the revision triangle [x,y] (sheet mm), next to the changed dimension/feature.")),
                        ("what", S.Str("Short note of what changed here."))
                    }), "Locations of changes.")),
                    ("columns", new Dictionary<string, object> { { "type", "object" }, { "additionalProperties", new Dictionary<string, object> { { "type", "string" } } },
                        { "description", "Extra column values by column title, e.g. {\"DATE\":\"2026-09-26\",\"APPROVED\":\"MR\",\"ECO\":\"1234\"}." } }),
                    ("table_position_mm", S.Arr(S.Num(), "Where to put a new revision table (default top-right).")),
                    ("sync_properties", S.Bool("Also move the Revision property of the drawing and of its model from the previous revision to the new one (default true).")),
                    ("symbol_shape", S.Str("Revision symbol shape (default triangle, per company conventions).", new[] { "triangle", "circle", "hexagon", "square" }))
                });
            }
        }
        private static swBalloonStyle_e Shape(string s)
        {
            // Null or unrecognised shapes fall back to the triangle.
            switch (s ?? "") { case "circle": return swBalloonStyle_e.swBS_Circular; case "hexagon": return swBalloonStyle_e.swBS_Hexagon; case "square": return swBalloonStyle_e.swBS_Square; default: return swBalloonStyle_e.swBS_Triangle; }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var drw = Dwg.Active(ctx); var doc = (ModelDoc2)drw; var sheet = (Sheet)drw.GetCurrentSheet();
            var table = sheet.RevisionTable as RevisionTableAnnotation; var created = false;
            if (table == null)
            {
                var d = U.Arr(sheet.GetProperties2());
                // Sheet properties 5 and 6 are used as width and height in metres; the length
                // check guards index 6, and 0.42 x 0.297 m is used when unavailable.
                var w = d != null && d.Length > 6 ? d[5] : 0.42;
                var h = d != null && d.Length > 6 ? d[6] : 0.297;
                var p = a.Vec("table_position_mm");
                // By default the table's top-right anchor sits 10 mm in from the sheet corner,
                // e.g. (0.41, 0.287) m on a 0.42 x 0.297 m sheet.
                table = sheet.InsertRevisionTable2(true, p != null ? U.M(p[0]) : w - U.M(10), p != null ? U.M(p[1]) : h - U.M(10), (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight, "", (int)swRevisionTableSymbolShape_e.swRevisionTable_TriangleSymbol, true) as RevisionTableAnnotation
                    ?? throw new ToolException("Could not insert a revision table.");
                created = true;
            }
            var tbl = (TableAnnotation)table;
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Column titles are matched ignoring case; every value is converted to a string.
            var colArgs = a.Obj("columns"); if (colArgs != null) foreach (var kv in colArgs.Raw) columns[kv.Key] = Convert.ToString(kv.Value);
            var rev = a.ReqStr("revision");
            // Captured before the new row is added; this is the value the Revision properties are
            // moved from.
            var previous = Revise.Current(drw);
            var filled = Revise.AddRow(table, rev, a.ReqStr("description"), columns);
            var updated = new List<string>();
            // No previous revision means no property sync, e.g. on the first revision.
            if (!string.IsNullOrEmpty(previous) && a.Bool("sync_properties", true))
            {
                updated.AddRange(Revise.SetProperties(doc, previous, rev).Select(p => doc.GetTitle() + ": " + p));
                // Models opened read-only are skipped rather than failing the whole revision.
                foreach (var model in Revise.Models(ctx.App, doc).Where(m => !m.IsOpenedReadOnly())) updated.AddRange(Revise.SetProperties(model, previous, rev).Select(p => model.GetTitle() + ": " + p));
            }

            int symbols = 0;
            foreach (var ch in a.Objects("changes"))
            {
                var pos = Dwg.Pos(ch, "position_mm");
                // Each symbol is inserted with nothing selected.
                doc.ClearSelection2(true);
                var note = drw.InsertRevisionSymbol(pos[0], pos[1]);
                // Failed insertions are skipped and not counted; every symbol gets the same shape.
                if (note != null) { note.SetBalloon((int)Shape(a.Str("symbol_shape", "triangle")), 0); symbols++; }
            }
            doc.ForceRebuild3(false);
            return ToolResult.Data(new Dictionary<string, object> { { "revision", rev }, { "revision_table_created", created }, { "columns_filled", filled },
                { "revision_symbols", symbols }, { "columns", Enumerable.Range(0, tbl.ColumnCount).Select(c => tbl.GetColumnTitle(c)).ToArray() }, { "previous_revision", previous }, { "revision_properties_updated", updated },
                { "hint", "Save the drawing and its model. If this item is used in assemblies, run revision_cascade (preview, then apply) so the drawings above it whose BOM shows its revision are revised too." } });
        }
    }

#if LEFT_OUT_OF_BUILD // other versions of PartInterfacesTool and Rebuild; the built ones are PartInterfacesTool.cs and Rebuild.cs
    /// <summary>How parts fit against each other, for dimensioning, GD&amp;T and process planning: every mate of a component, what faces it references on the part, and remote mates.</summary>
    internal sealed class PartInterfacesTool : ReadTool
    {
        public override string Name { get { return "get_part_interfaces"; } }
        public override string Description
        {
            get { return "For a component in the active assembly: every mate it takes part in, the partner component, and the part's mated face/edge with geometry and a face id registered on the PART (usable in drawing tools). Use it to derive datums (primary = main seating face, etc.), position tolerances for fastener/pin holes, perpendicularity/flatness of seating faces, and fits for concentric mates."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "component" }, new (string, object)[] {
                    ("assembly", S.Str("Exact title/path of an open background assembly. No activation needed.")),
                    ("component", S.Str("Component instance name, e.g. 'Bracket-1'.")) });
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // The assembly is matched by title or full path, ignoring case; no match gives null
            // and the throw below.
            var asmDoc = a.Has("assembly") ? (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d => d is AssemblyDoc && (string.Equals(d.GetTitle(), a.Str("assembly"), StringComparison.OrdinalIgnoreCase) || string.Equals(d.GetPathName(), a.Str("assembly"), StringComparison.OrdinalIgnoreCase)))
                : ctx.Doc;
            var comp = Asm.Find(asmDoc as AssemblyDoc ?? throw new ToolException("Open the parent assembly and provide its exact title/path."), a.ReqStr("component"));
            return ToolResult.Data(Collect(ctx, asmDoc, comp));
        }

        internal static Dictionary<string, object> Collect(ToolContext ctx, ModelDoc2 asmDoc, Component2 comp)
        {
            // GetModelDoc2 gives null for lightweight or suppressed components.
            var part = comp.GetModelDoc2() as ModelDoc2 ?? throw new ToolException("Component is lightweight or suppressed; resolve it first.");
            // Part face ids are only reliable when the loaded part shows the configuration this
            // component references.
            var associated = string.Equals(part.ConfigurationManager.ActiveConfiguration?.Name, comp.ReferencedConfiguration, StringComparison.OrdinalIgnoreCase);
            var mates = new List<object>();
            foreach (Mate2 mate in (comp.GetMates() as object[] ?? new object[0]).OfType<Mate2>())
            {
                var f = mate as Feature; int mine = -1;
                // Records the index of this component's entity; if it appears more than once, the
                // last index wins.
                for (int i = 0; i < mate.GetMateEntityCount(); i++) if (mate.MateEntity(i)?.ReferenceComponent?.Name2 == comp.Name2) mine = i;
                // Mates where none of the entities belongs to this component are skipped.
                if (mine < 0) continue;
                // Entities without a component, such as assembly planes, are listed as
                // "(assembly)".
                var partners = Enumerable.Range(0, mate.GetMateEntityCount()).Where(i => i != mine).Select(i => mate.MateEntity(i)?.ReferenceComponent?.Name2 ?? "(assembly)").ToArray();
                var row = new Dictionary<string, object> { { "mate", f?.Name ?? "mate" }, { "type", ((swMateType_e)mate.Type).ToString().Replace("swMate", "").ToLowerInvariant() },
                    { "partners", partners }, { "suppressed", f != null ? (object)f.IsSuppressed() : "unknown" } };
                var entity = mate.MateEntity(mine).Reference;
                // Faces are matched only when configurations agree; feature references such as
                // planes are reported by name.
                if (associated && entity is Face2 fa)
                {
                    if (MatchFace(ctx, part, comp, fa) is Dictionary<string, object> pf) row["part_face"] = pf;
                }
                else if (entity is Feature ff) row["part_reference"] = ff.Name;
                mates.Add(row);
            }
            return new Dictionary<string, object> {
                { "assembly", ModelContextTool.Identity(asmDoc) }, { "assembly_configuration", asmDoc.ConfigurationManager.ActiveConfiguration?.Name }, { "component", comp.Name2 },
                { "component_configuration", comp.ReferencedConfiguration }, { "configuration_matches_loaded_part", associated },
                { "transform", U.Arr(comp.Transform2?.ArrayData) }, { "part", part.GetTitle() }, { "mates", mates },
                { "hint", associated ? "Confirm contact/locator functions with the engineer; mates do not specify fit, loads, datum precedence or tolerance magnitudes." : "Configuration mismatch: face associations omitted. Inspect the referenced configuration before using these mates for a drawing." }
            };
        }
        /// <summary>Find the part face that corresponds to a face selected in the assembly, registered on the part.</summary>
        private static Dictionary<string, object> MatchFace(ToolContext ctx, ModelDoc2 part, Component2 comp, Face2 asmFace)
        {
            var pd = part as PartDoc; if (pd == null) return null;
            foreach (Body2 body in (pd.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
                foreach (Face2 f in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                {
                    // Cheap area filter before the costly correspondence test: tolerance is 1e-5
                    // of the area, at least 1e-10 m², so a 0.01 m² face allows 1e-7 m².
                    if (Math.Abs(f.GetArea() - asmFace.GetArea()) > Math.Max(1e-10, asmFace.GetArea() * 1e-5)) continue;
                    // The part face is mapped into the assembly and compared by identity, so faces
                    // with equal area are told apart.
                    var back = comp.IGetCorrespondingEntity((Entity)f);
                    if (back != null && ctx.App.IsSame(back, asmFace) == 1) return ctx.Entities.DescribeFace(part, f);
                }
            return null;
        }
    }

    internal static class Rebuild
    {
        public static List<object> Run(ModelDoc2 doc) { doc.ForceRebuild3(false); return Errors(doc); }

        /// <summary>Rebuild errors only (no geometry walk).</summary>
        public static List<object> Errors(ModelDoc2 doc)
        {
            // Fast path when nothing is wrong; if the count call fails, the full feature walk runs
            // anyway.
            try { if (doc.Extension.GetWhatsWrongCount() == 0) return new List<object>(); } catch { }
            var errors = new List<object>();
            foreach (Feature f in Tree.All(doc))
            {
                bool warningOnly;
                // Warnings count too; warning_only tells them apart from errors.
                var code = f.GetErrorCode2(out warningOnly);
                if (code != 0) errors.Add(new Dictionary<string, object> { { "feature", f.Name }, { "error", ((swFeatureError_e)code).ToString().Replace("swFeatureError", "") }, { "warning_only", warningOnly } });
            }
            return errors;
        }

        public static Dictionary<string, object> Report(ModelDoc2 doc, Dictionary<string, object> d = null)
        {
            d = d ?? new Dictionary<string, object>();
            var errors = Run(doc);
            d["rebuild_errors"] = errors;
            if (errors.Count > 0) d["hint"] = "The rebuild reported problems. Inspect them and fix or undo.";
            return d;
        }
    }
#endif
}
