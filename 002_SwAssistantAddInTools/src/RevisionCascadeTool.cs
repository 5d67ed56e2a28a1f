/*
 * Carries a new revision upward through the where-used graph. Starting from a revised model, or
 * from the models a revised drawing references, each pass of the depth loop finds the assemblies
 * that use the current models and the drawings of those assemblies. Process reads each drawing's
 * BOM revision cells for any name in the shared changed set. A drawing that shows such an item
 * gets its next revision: preview only reports it, while apply writes a revision row, updates the
 * Revision properties, saves, and can check the files in. A bumped drawing adds its assembly to
 * changed, so that drawings one level higher match it in their own BOMs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// A part/assembly revision came in: bump the revision of every drawing above
    /// it, level by level, through the drawing's own revision scheme.  The users of
    /// an item are found with the where-used index (and PDM where-used for vault
    /// files), the BOMs' revision columns say which of its revisions a drawing
    /// shows (BomRevisions).
    /// </summary>
    internal sealed class RevisionCascadeTool : SwTool
    {
        public override string Name { get { return "revision_cascade"; } }

        public override string Description
        {
            get
            {
                return
                    "After a part/assembly (or its drawing) got a new revision: find the drawings ABOVE it and bump their revision too, level by level to the top. For the revised item it finds the assemblies that use it (PDM where-used when the file is in a vault, otherwise the documents in the project folder / the file's folder / 'folders'), opens each such assembly's drawings and looks for a BOM table with a revision column that lists the item with a revision. Such a drawing gets the next revision in its own scheme (01->02, A->B) with a revision-table row, its assembly's Revision property follows, and the loop repeats for that assembly. mode=preview (default) changes nothing and returns the list; mode=apply checks the files out of PDM when needed, revises, saves (check_in=true also checks them in). Run preview first and show the engineer the list. Do not do this loop by hand with open_document.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("path", S.Str("The revised part, assembly or its drawing (default: the active document).")),
                    ("mode", S.Str("preview = list only; apply = revise the drawings.", "preview", "apply")),
                    ("folders", S.Arr(S.Str(""), "Extra folders to search for assemblies and drawings that use the item.")),
                    ("description", S.Str("Revision-table description for the bumped drawings (default: 'BOM: <item> rev <its revision>').")),
                    ("columns", new Dictionary<string, object>
                    {
                        { "type", "object" },
                        { "additionalProperties", new Dictionary<string, object> { { "type", "string" } } },
                        { "description", "Extra revision-table column values by title, e.g. {\"APPROVED\":\"MR\",\"ECO\":\"1234\"}." },
                    }),
                    ("skip_letters", S.Str("Letters the company's revision scheme never uses, e.g. 'IOQSXZ' (default: none).")),
                    ("check_in", S.Bool("apply: check the revised files in to PDM afterwards (default false - they stay checked out for review).")),
                    ("max_drawings", S.Int("Stop after this many drawings were opened (default 40)."))
                );
            }
        }
        public override bool RecordsUndo { get { return false; } }

        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Only mode=apply is Modify; a missing or any other mode stays Read.
            return a.Str("mode", "preview") == "apply" ? ToolRisk.Modify : ToolRisk.Read;
        }

        private static bool Is(string path, string ext)
        {
            // Path.GetExtension keeps the dot, and the comparison ignores case, so
            // "Bracket.SLDASM" matches ".sldasm".
            return string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase);
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var app = ctx.App;
            bool apply = a.Str("mode", "preview") == "apply";
            string path = a.Str("path", null);
            if (string.IsNullOrWhiteSpace(path)) path = ctx.Doc.GetPathName();
            else if (!Path.IsPathRooted(path)) path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
            // Unlike pdm_file, this tool also requires the file to exist on disk.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ToolException("Save the revised document first (or pass its path).");
            // the revised item, or the models a revised drawing references
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seeds = new List<string>();
            // For a revised drawing, the seeds are the parts and assemblies it references; the
            // drawing itself never becomes a seed.
            if (Is(path, ".slddrw"))
                seeds.AddRange(WhereUsedIndex.References(app, path).Where(p => Is(p, ".sldprt") || Is(p, ".sldasm")));
            else seeds.Add(path);
            if (seeds.Count == 0) throw new ToolException("The drawing references no model.");
            // changed holds bare file names, not paths, so BOM matching is by name:
            // C:\a\Bracket.SLDPRT is stored as "Bracket.SLDPRT".
            foreach (string s in seeds) changed.Add(Path.GetFileName(s));
            string pdmNote;
            PdmSession pdm = PdmSession.TryOpen(ctx, path, out pdmNote);
            // The project folder and the start file's folder are always searched, plus any folders
            // the caller passes.
            var folders = new List<string> { Files.ProjectFolder(ctx, false), Path.GetDirectoryName(path) };
            folders.AddRange(a.StrList("folders"));
            var index = WhereUsedIndex.Build(app, folders, 3000);

            // the documents that use a document: the folder index, plus PDM where-used
            IEnumerable<string> ParentsOf(string file)
            {
                // For vault files, PDM where-used adds parents to the folder index's parents, but
                // only those for which EnsureLocal returns true.
                var result = new HashSet<string>(index.Parents(file), StringComparer.OrdinalIgnoreCase);
                if (pdm != null && pdm.Contains(file))
                    try
                    {
                        foreach (string p in pdm.Parents(file))
                            if (pdm.EnsureLocal(p)) result.Add(p);
                    }
                    catch (Exception e)
                    {
                        Log.Error("PDM where-used failed", e);
                        // The local function writes the outer pdmNote, so a PDM failure from any
                        // call reaches the result. A later failure overwrites an earlier one.
                        pdmNote = "PDM where-used failed: " + e.Message;
                    }
                return result;
            }
            // Process opens and activates drawings, so the document active at the start is
            // remembered and reactivated at the end.
            var startDoc = app.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            var done = new List<object>();
            var assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The start path is marked as seen, so a revised drawing is never bumped again by its
            // own cascade.
            var drawingsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { path };
            int checkedDrawings = 0;
            int wouldBump = 0;
            // The limit is at least 1; max_drawings=0 or a negative value becomes 1.
            int max = Math.Max(1, a.Int("max_drawings", 40));
            bool stopped = false;
            var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cols = a.Obj("columns");
            if (cols != null)
                foreach (var kv in cols.Raw) extra[kv.Key] = Convert.ToString(kv.Value);
            // Each pass handles one level above the previous seeds. The walk ends after 25 levels,
            // when a level finds no new assembly, or when the drawing limit stops it.
            for (int depth = 1; depth <= 25 && seeds.Count > 0 && !stopped; depth++)
            {
                var next = new List<string>();
                foreach (string model in seeds)
                {
                  // Only assemblies are followed upward, in sorted order, so that preview and
                  // apply visit the drawings in the same order.
                  foreach (string asm in ParentsOf(model).Where(p => Is(p, ".sldasm")).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                  {
                    // An assembly reached through a second model, or through a cycle, is handled
                    // only once.
                    if (!assemblies.Add(asm)) continue;
                    // Every newly found assembly becomes a seed for the next level. It enters
                    // changed only if one of its drawings is bumped.
                    next.Add(asm);
                    foreach (string dwg in ParentsOf(asm).Where(p => Is(p, ".slddrw")).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!drawingsSeen.Add(dwg)) continue;
                        // The limit is tested after the drawing is marked seen, so with max 40 the
                        // 41st drawing sets stopped and all three loops break without processing
                        // it.
                        if (checkedDrawings >= max) { stopped = true; break; }
                        checkedDrawings++;
                        var report = Process(ctx, pdm, dwg, asm, changed, apply, a, extra, depth);
                        done.Add(report);
                        object action;
                        // In apply mode "bumped" counts, and in preview "would_bump" counts. A
                        // drawing reported as none, blocked or needs_attention adds nothing.
                        if (report.TryGetValue("action", out action) && ((string)action == "bumped" || (string)action == "would_bump"))
                        {
                            wouldBump++;
                            // Once its assembly's name is in changed, BOMs one level higher that
                            // list this assembly will match it.
                            changed.Add(Path.GetFileName(asm));
                        }
                    }
                    if (stopped) break;
                  }
                  if (stopped) break;
                }
                seeds = next;
            }
            // Reactivation is attempted on a best-effort basis; failures are ignored.
            if (startDoc != null) { try { Files.Activate(app, startDoc); } catch { } }
            var result = new Dictionary<string, object>();
            result["mode"] = apply ? "apply" : "preview";
            result["start"] = path;
            result["where_used"] = new Dictionary<string, object>
            {
                { "pdm_vault", pdm != null ? pdm.Name : null },
                { "folders_searched", index.Folders },
                { "documents_read", index.Files },
                { "truncated", index.Truncated },
            };
            result["assemblies_above"] = assemblies.Count;
            result["drawings_checked"] = checkedDrawings;
            // The count's key depends on the mode, so the same number reads as done in apply and
            // as planned in preview.
            result[apply ? "drawings_bumped" : "drawings_to_bump"] = wouldBump;
            result["drawings"] = done;
            if (pdmNote != null) result["pdm_note"] = pdmNote;
            if (stopped) result["stopped"] = string.Format("max_drawings ({0}) reached - run again with a higher limit.", max);
            // Only one hint is given, chosen in this order: nothing found, a preview with bumps
            // pending, then files left checked out after apply.
            if (assemblies.Count == 0)
                result["hint"] = "No assembly using this item was found in the folders searched. Pass 'folders' with where the assemblies live"
                    + (pdm == null ? " (no PDM vault is in use for this file)." : ".");
            else if (!apply && wouldBump > 0)
                result["hint"] = "Show this list to the engineer, then call again with mode=apply.";
            else if (apply && wouldBump > 0 && !a.Bool("check_in", false) && pdm != null)
                result["hint"] = "The revised files are still checked out for review.";
            return ToolResult.Data(result);
        }

        /// <summary>One drawing: read its BOM, and - when asked - bump its revision.</summary>
        static Dictionary<string, object> Process(ToolContext ctx, PdmSession pdm, string drawingPath,
            string assemblyPath, HashSet<string> changed, bool apply, Args a,
            Dictionary<string, string> extra, int level)
        {
            var app = ctx.App;
            var result = new Dictionary<string, object>
            {
                { "drawing", drawingPath },
                { "of", Path.GetFileName(assemblyPath) },
                { "level", level },
            };
            // Whether the drawing was already open is recorded so that the finally block closes
            // only drawings this call opened.
            bool wasOpen = app.GetOpenDocumentByName(drawingPath) is SolidWorks.Interop.sldworks.ModelDoc2;
            SolidWorks.Interop.sldworks.ModelDoc2 doc = null;
            try
            {
                doc = Files.Open(app, drawingPath, apply);
                // In apply mode, the drawing is activated before it is edited.
                if (apply) Files.Activate(app, doc);
                int bomTables, revCols;
                // Find also reports the number of BOM tables and revision columns, which are used
                // only to explain a "none" result.
                var found = BomRevisions.Find(doc, changed, out bomTables, out revCols).ToList();
                var hits = found.Where(h => h.Shown.Length > 0).ToList();
                if (hits.Count == 0)
                {
                    result["action"] = "none";
                    // The reasons are checked from the broadest to the narrowest: no table, no
                    // revision column, item not listed, then an empty revision cell.
                    result["reason"] = bomTables == 0 ? "no BOM table"
                        : revCols == 0 ? "the BOM has no revision column"
                        : found.Count == 0 ? "the BOM does not list a revised item"
                        : "the BOM's revision cell for the item is empty";
                    return result;
                }
                // One text is produced per model, from its first non-empty cell, for example
                // "Bracket rev B".
                result["bom_shows"] = hits.GroupBy(h => h.Model).Select(g => Path.GetFileNameWithoutExtension(g.Key)
                    + " rev " + g.First().Shown).ToList();
                var drw = (SolidWorks.Interop.sldworks.DrawingDoc)doc;
                string from = Revise.Current(drw);
                // Next returns null when it cannot derive a successor, which leads to
                // needs_attention instead of a guessed revision.
                string to = RevScheme.Next(from, a.Str("skip_letters", ""));
                result["from"] = from;
                if (to == null)
                {
                    result["action"] = "needs_attention";
                    result["reason"] = string.IsNullOrEmpty(from)
                        ? "the drawing has no revision (no revision table row and no Revision property)"
                        : "cannot tell what follows revision '" + from + "'";
                    return result;
                }
                result["to"] = to;
                if (!apply)
                {
                    result["action"] = "would_bump";
                    // For a vault drawing, the preview also includes its PDM status so the
                    // engineer can see who holds it.
                    if (pdm != null && pdm.Contains(drawingPath)) result["pdm"] = pdm.Status(drawingPath);
                    return result;
                }
                // revise
                var notes = new List<string>();
                // Write access is secured before any change, so a blocked drawing is left
                // untouched.
                string blocked = Access(drawingPath, doc);
                if (blocked != null) { result["action"] = "blocked"; result["reason"] = blocked; return result; }
                doc.ForceRebuild3(false);
                // The BOM is read again after the rebuild, so the description is built from the
                // cells as they stand now.
                var texts = BomRevisions.Find(doc, changed, out bomTables, out revCols)
                    .Where(h => h.Shown.Length > 0).ToList();
                var items = texts.GroupBy(h => h.Model).Select(g => Path.GetFileNameWithoutExtension(g.Key)
                    + " rev " + g.First().Shown).ToList();
                // A description argument replaces the generated one, for example "BOM: Bracket rev
                // B, Frame rev 03".
                string description = a.Str("description", null) ?? "BOM: " + string.Join(", ", items);
                var table = Revise.Table(drw);
                if (table != null)
                    result["columns_filled"] = Revise.AddRow(table, to, description, extra);
                var props = Revise.SetProperties(doc, from, to);
                // When there is neither a revision table nor a property that changed, there is
                // nothing on the drawing to write.
                if (table == null && props.Count == 0)
                {
                    result["action"] = "needs_attention";
                    result["reason"] = "the revision is a linked property - nothing to write here";
                    return result;
                }
                var saved = new List<string>();
                // A referenced model's Revision property moves only when it is not linked, not
                // empty and equal to the drawing's old revision. For example, with the drawing
                // going A to B, a model at A becomes B, and a model at C is left alone with a
                // note.
                foreach (var model in Revise.Models(app, doc))
                {
                    string modelPath = model.GetPathName();
                    var properties = Revise.Properties(model).Where(p => !p.Linked && p.Value.Length > 0).ToList();
                    if (properties.Count == 0)
                    {
                        notes.Add(Path.GetFileName(modelPath) + " has no Revision property - drawings above it will show no revision for it");
                        continue;
                    }
                    if (!properties.Any(p => string.Equals(p.Value, from, StringComparison.OrdinalIgnoreCase)))
                    {
                        notes.Add(Path.GetFileName(modelPath) + " is at revision " + properties[0].Value
                            + ", the drawing was at " + from + " - its property was left alone");
                        continue;
                    }
                    string b = Access(modelPath, model);
                    if (b != null) { notes.Add(Path.GetFileName(modelPath) + ": Revision property not updated (" + b + ")"); continue; }
                    // A model whose properties did not change is not saved.
                    if (Revise.SetProperties(model, from, to).Count == 0) continue;
                    int se = 0, w = 0;
                    // The save error code is cast to the SOLIDWORKS enum, so the note names the
                    // error.
                    if (model.Save3((int)SolidWorks.Interop.swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, ref se, ref w))
                        saved.Add(modelPath);
                    else notes.Add(Path.GetFileName(modelPath) + ": save failed ("
                        + (SolidWorks.Interop.swconst.swFileSaveError_e)se + ")");
                }
                // The drawing is rebuilt after its models are saved and before the drawing itself
                // is saved.
                doc.ForceRebuild3(false);
                int saveErr = 0, saveWarn = 0;
                // If the drawing's save fails, the drawing is reported as blocked; model files
                // saved above stay saved.
                if (!doc.Save3((int)SolidWorks.Interop.swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErr, ref saveWarn))
                {
                    result["action"] = "blocked";
                    result["reason"] = "save failed (" + (SolidWorks.Interop.swconst.swFileSaveError_e)saveErr + ")";
                    return result;
                }
                saved.Add(drawingPath);
                result["action"] = "bumped";
                result["description"] = description;
                result["saved"] = saved.Select(Path.GetFileName).ToList();
                if (pdm != null && a.Bool("check_in", false))
                {
                    foreach (string p in saved.Where(pdm.Contains))
                    {
                        // Each saved vault file is checked in with a comment such as "Revision B:
                        // BOM: Bracket rev B", and the outcome for each file becomes a note.
                        string checkErr = pdm.CheckIn(p, "Revision " + to + ": " + description);
                        notes.Add(checkErr == null ? Path.GetFileName(p) + " checked in" : Path.GetFileName(p) + ": " + checkErr);
                    }
                }
                else if (pdm != null && saved.Any(pdm.Contains))
                    notes.Add("left checked out");
                if (notes.Count > 0) result["notes"] = notes;
                return result;
            }
            catch (ToolException te)
            {
                // A ToolException, for example from Files.Open, marks only this drawing as
                // blocked, and the cascade continues with the next one.
                result["action"] = "blocked";
                result["reason"] = te.Message;
                return result;
            }
            catch (Exception e)
            {
                // Any other exception is logged as well, and is also reported as blocked for this
                // drawing only.
                Log.Error("revision_cascade: " + drawingPath, e);
                result["action"] = "blocked";
                result["reason"] = e.Message;
                return result;
            }
            finally
            {
                // A drawing that was open beforehand stays open. Errors while closing are ignored.
                if (doc != null && !wasOpen)
                {
                    try { app.CloseDoc(doc.GetTitle()); } catch { }
                }
            }

            // checked out for writing, or why that is not possible
            string Access(string path, SolidWorks.Interop.sldworks.ModelDoc2 d)
            {
                // Vault files are checked out, and other files must be writable on disk. The open
                // document is then switched out of read-only; the method returns null when the
                // file is writable and a reason when it is not.
                if (pdm != null && pdm.Contains(path))
                {
                    string err = pdm.CheckOut(path, false);
                    if (err != null) return err;
                }
                else if (!PdmSession.Writable(path)) return "the file is read-only";
                if (d.IsOpenedReadOnly())
                    try { d.SetReadOnlyState(false); } catch { }
                return d.IsOpenedReadOnly() ? "open read-only in SOLIDWORKS" : null;
            }
        }
    }
}
