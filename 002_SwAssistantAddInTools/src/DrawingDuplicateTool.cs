/*
 * Makes a new drawing for another part or assembly by copying a saved reference .SLDDRW byte for
 * byte, re-pointing its views at the new model, opening the result and adjusting it. Execute runs
 * in one fixed order: it resolves and reads the reference, checks the target, copies the file and
 * swaps the referenced document before the copy is opened. It then repairs view configurations,
 * rewrites notes and properties that name the old part, replaces dangling centre marks and shifts
 * annotations to follow resized views. Finally it saves the copy, re-reads it and compares it with
 * the reference. The snapshot of the reference taken at the start is what every later step
 * compares against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // A re-drawing of an existing part leans on the source drawing: same sheets, sheet
    // format, notes, views and dimensioning, re-pointed at the other part.
    #region duplicate

    internal sealed class DrawingDuplicateTool : SwTool
    {
        public override string Name { get { return "drawing_duplicate"; } }
        public override string Description { get { return
            "Make the SAME drawing as a reference drawing for another part/assembly (no AI): copies the reference .SLDDRW, points its views at model_path and opens it - same sheets, sheet format and title block, notes, views, scales and dimension scheme as the reference. Saved next to the model under the model's name. Returns what still differs from the reference (dangling dimensions the other geometry does not carry, views off the sheet, notes that name the reference part): fix ONLY those, in place. Use this - never create_drawing/drawing_build - whenever the engineer asks for a drawing 'like', 'similar to' or 'the same as' an existing one."; } }
        public override bool RecordsUndo { get { return false; } }   // a new file

        /// <summary>
        /// Only model_path is required; every other argument has a default that the methods below
        /// apply when it is absent.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(new[] { "model_path" },
            ("reference", S.Str("The reference drawing: title or path of an open drawing, or the path of a saved .SLDDRW (default: the active drawing).")),
            ("model_path", S.Str("The part/assembly the new drawing is for: full path, or the title of an open document.")),
            ("replace_model", S.Str("Only when the reference shows several models: the one to replace (file name or path).")),
            ("file_name", S.Str("New drawing's file name without extension (default: the model's file name).")),
            ("folder", S.Str("Folder for the new drawing (default: the model's folder).")),
            ("overwrite", S.Bool("Replace an existing drawing file of that name (default false; needs approval).")),
            ("refit_annotations", S.Bool("Keep dimensions and notes at the same distance from the view when the part's size differs (default true)."))); } }

        // The model the new drawing is about: an open document or a saved file.
        private static string ModelPath(ToolContext ctx, string key)
        {
            // An existing file path is tried first, so a saved file wins over an open document
            // with the same title; the path is made absolute so later case-insensitive comparisons
            // with view model paths line up.
            if (System.IO.File.Exists(key)) return System.IO.Path.GetFullPath(key);
            var d = DrawingRef.FindOpen(ctx.App, key);
            // An open document is accepted only if it is not a drawing and has been saved, because
            // the copy's views must be pointed at a file path.
            if (d != null && d.GetType() != (int)swDocumentTypes_e.swDocDRAWING && !string.IsNullOrEmpty(d.GetPathName())) return d.GetPathName();
            throw new ToolException("Model '" + key + "' not found: give the full path of a saved part/assembly or the title of an open one.");
        }
        private static string Target(ToolContext ctx, Args a, string model)
        {
            // Example: model C:\p\Arm.SLDPRT with no folder or file_name gives C:\p\Arm.SLDDRW;
            // file_name goes through Files.SafeName, folder is used as given.
            var folder = a.Str("folder", null) ?? System.IO.Path.GetDirectoryName(model);
            var name = Files.SafeName(a.Str("file_name", null) ?? System.IO.Path.GetFileNameWithoutExtension(model));
            return System.IO.Path.Combine(folder, name + ".SLDDRW");
        }
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Destructive only when overwrite is set and the target file already exists; any
            // failure while resolving the model or target falls back to Modify rather than
            // throwing.
            try { return a.Bool("overwrite", false) && System.IO.File.Exists(Target(ctx, a, ModelPath(ctx, a.ReqStr("model_path")))) ? ToolRisk.Destructive : ToolRisk.Create; }
            catch { return ToolRisk.Modify; }   // unknown target: show it before opening
        }

        // Where a point in the old outline moves to, for keeping the relative distance
        // from the outline when the part's extent changes.
        private static double MapAxis(double p, double o0, double o1, double n0, double n1)
        {
            // Points outside the old extent keep their absolute distance from the nearest edge;
            // points inside are scaled proportionally. Example with old 10..30 and new 10..50: p=5
            // gives 5, p=35 gives 55, p=20 gives 10+10/20*40=30.
            if (p <= o0) return n0 - (o0 - p);         // beyond the left/bottom edge
            if (p >= o1) return n1 + (p - o1);
            // A degenerate old extent would divide by zero, so the midpoint of the new extent is
            // used.
            if (o1 - o0 < 1e-9) return (n0 + n1) / 2;  // a zero-thickness edge
            return n0 + (p - o0) / (o1 - o0) * (n1 - n0);
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // S here is the SOLIDWORKS application object, not the schema helper used in Schema.
            var S = ctx.App;
            var steps = new List<string>();
            var findings = new List<DrawingRef.Diff>();
            // Findings added here are always errors, so each one makes same_as_reference false.
            void Add(string code, string what) { findings.Add(new DrawingRef.Diff { Severity = "error", Code = code, What = what }); }

            // ---- the reference --------------------------------------------------
            bool wasOpen;
            // wasOpen is set by DrawingRef.Drawing and decides at the end whether the reference
            // document is closed.
            var refDrw = DrawingRef.Drawing(ctx, a.Str("reference", null), out wasOpen);
            var refDoc = (ModelDoc2)refDrw;
            var refFile = refDoc.GetPathName();
            // The file on disk is what gets copied, so an unsaved reference cannot be used.
            if (string.IsNullOrEmpty(refFile) || !System.IO.File.Exists(refFile))
                throw new ToolException("The reference drawing has never been saved - save it first; its file is what gets copied.");
            // Read before anything else touches the reference, so the step list can say that the
            // copy holds only the last saved state.
            bool refDirty = refDoc.GetSaveFlag();
            // The reference snapshot, taken with the reference active, is the baseline for
            // choosing the old model, refitting annotations and the final Compare.
            var source = DrawingRef.WithActive(ctx, refDoc, () => DrawingRef.Read(refDrw));

            var model = ModelPath(ctx, a.ReqStr("model_path"));
            if (source.Models.Count == 0) throw new ToolException("The reference drawing has no model views - nothing to point at the other part.");
            // Pointing the copy at the model it already shows would produce a second identical
            // drawing, so this is refused.
            if (source.Models.Contains(model, StringComparer.OrdinalIgnoreCase))
                throw new ToolException("'" + System.IO.Path.GetFileName(model) + "' is the part the reference drawing already shows. Give the OTHER part's path in model_path.");
            string old;
            if (a.Has("replace_model"))
            {
                // replace_model matches a shown model by full path, by file name, or by file name
                // without extension, all ignoring case; for example "bracket" matches
                // C:\x\Bracket.SLDPRT.
                var rm = source.Models.FirstOrDefault(m => string.Equals(m, a.Str("replace_model", null), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileName(m), System.IO.Path.GetFileName(a.Str("replace_model", null)), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(m), a.Str("replace_model", null), StringComparison.OrdinalIgnoreCase));
                if (rm == null) throw new ToolException("The reference does not show '" + a.Str("replace_model", null) + "'. It shows: " + string.Join("; ", source.Models.Select(System.IO.Path.GetFileName)) + ".");
                old = rm;
            }
            else if (source.Models.Count == 1) old = source.Models[0];
            else throw new ToolException("The reference shows several models (" + string.Join("; ", source.Models.Select(System.IO.Path.GetFileName)) + ") - say which one the new part replaces in replace_model.");
            // A part's views cannot show an assembly or the reverse, so the extensions of the old
            // and new model must agree.
            if (!string.Equals(System.IO.Path.GetExtension(old), System.IO.Path.GetExtension(model), StringComparison.OrdinalIgnoreCase))
                throw new ToolException("The reference shows a " + System.IO.Path.GetExtension(old).ToUpperInvariant() + " and '" + System.IO.Path.GetFileName(model) + "' is a " + System.IO.Path.GetExtension(model).ToUpperInvariant() + " - a drawing can only be pointed at the same kind of document.");

            var target = Target(ctx, a, model);
            // The target checks run before any file is written: the target must not be the
            // reference itself, must not be open, may exist only with overwrite, and its folder
            // must exist.
            if (string.Equals(target, refFile, StringComparison.OrdinalIgnoreCase)) throw new ToolException("The new drawing would overwrite the reference - give another file_name or folder.");
            if (DrawingRef.OpenDocs(S).Any(d => string.Equals(d.GetPathName(), target, StringComparison.OrdinalIgnoreCase)))
                throw new ToolException("'" + System.IO.Path.GetFileName(target) + "' is open in SOLIDWORKS - it already exists. Repair that drawing in place (open_document title), or close it and pass overwrite=true to replace it.");
            if (System.IO.File.Exists(target) && !a.Bool("overwrite", false))
                throw new ToolException("'" + target + "' already exists. Open and repair it in place (open_document path), or pass overwrite=true to replace it with a fresh copy of the reference.");
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(target))) throw new ToolException("Folder not found: " + System.IO.Path.GetDirectoryName(target));

            // ---- the copy -------------------------------------------------------
            // The RAW .SLDDRW is copied - a byte copy of its last saved state.
            try { System.IO.File.Copy(refFile, target, true); System.IO.File.SetAttributes(target, System.IO.FileAttributes.Normal); }
            catch (Exception ex) { throw new ToolException("Could not copy the reference to " + target + ": " + ex.Message + " Give another folder."); }
            // The copy is overwritten unconditionally and its attributes reset to Normal, so a
            // read-only reference still yields a writable copy.
            steps.Add("copied " + System.IO.Path.GetFileName(refFile) + " to " + target);
            if (refDirty) steps.Add("note: the reference has unsaved changes - the copy is of its last saved state");

            // Re-point every view: try the names the copy may know the old model by (the
            // path the views name, the dependency list's entries for it, its file name)
            // until ReplaceReferencedDocument accepts one. Whether the views really follow
            // is checked on the copy afterwards.
            bool re = false;
            // Candidate names for the old model, tried in order: the path the views report, the
            // dependency entries, then the bare file name.
            var oldKeys = new List<string> { old };
            // Only the odd-indexed entries of the dependency array are taken; if the call fails,
            // the list keeps just the view path and file name.
            try { oldKeys.AddRange(((S.GetDocumentDependencies2(refFile, false, false, false) as string[]) ?? new string[0]).Where((s, i) => i % 2 == 1)); } catch { }
            oldKeys.Add(System.IO.Path.GetFileName(old));
            // Only candidates whose file name equals the old model's are tried, with duplicates
            // removed; the loop stops at the first name ReplaceReferencedDocument accepts.
            foreach (var key in oldKeys.Where(k => string.Equals(System.IO.Path.GetFileName(k), System.IO.Path.GetFileName(old), StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            { try { re = S.ReplaceReferencedDocument(target, key, model); } catch { } if (re) break; }
            // On refusal the copy is deleted so no half-made drawing is left behind; a failed
            // delete is ignored and the error is still thrown.
            if (!re) { try { System.IO.File.Delete(target); } catch { } throw new ToolException("SOLIDWORKS could not point the copy at " + System.IO.Path.GetFileName(model) + " (ReplaceReferencedDocument refused). Nothing was created."); }
            steps.Add("views now show " + System.IO.Path.GetFileName(model) + " instead of " + System.IO.Path.GetFileName(old));

            // The new part is opened before the drawing, so the views find it. It is
            // left open.
            Files.Open(S, model, false);
            // The drawing is opened only after the new model, so its re-pointed views resolve
            // against the already open part.
            var newDrw = Files.Open(S, target, true);
            var ndoc = (DrawingDoc)newDrw;
            Files.Activate(S, newDrw);

            // The views point at a CONFIGURATION of the reference part by name; on a
            // variant part that name does not exist in the new part and the view dies
            // ("This view no longer references a valid model or view specification").
            // Re-point those - and only those that die - at the active configuration.
            var newPart = S.GetOpenDocumentByName(model) as ModelDoc2;
            // If the new part is not found open, both the name list and the active name are empty,
            // and the loop below changes nothing.
            var newCfgs = (newPart?.GetConfigurationNames() as string[] ?? new string[0]).ToList();
            var newActive = newPart?.ConfigurationManager?.ActiveConfiguration?.Name;
            foreach (var v in Dwg.AllViews(ndoc))
            {
                try
                {
                    // Views of other models in a multi-model reference are left alone.
                    if (!string.Equals(v.GetReferencedModelName(), model, StringComparison.OrdinalIgnoreCase)) continue;
                    var want = v.ReferencedConfiguration;
                    // A view is re-pointed only when its configuration name is missing from the
                    // new part; matching names are kept even if they differ from the active one.
                    if (newCfgs.Count > 0 && newActive != null && !newCfgs.Contains(want, StringComparer.OrdinalIgnoreCase))
                    {   // the referenced configuration does not exist in the new part - re-point at the active one
                        v.ReferencedConfiguration = newActive;
                        steps.Add("view " + v.GetName2() + ": configuration '" + want + "' does not exist in the new part - now '" + newActive + "'");
                    }
                }
                catch { }
            }
            // Rebuilt so views with changed configurations show the new geometry before outlines
            // are measured below.
            newDrw.ForceRebuild3(false);

            // ---- keep the distance of the notes and dimensions to the views ------
            // When the part's size differs, a note that was 3 mm under a view places where
            // it no longer is - so map its offset from the view outline.
            var renames = new List<(string From, string To)>();          // the old part's file name and id: replace these inside notes/properties
            // Renames hold the old-to-new file name and, when DrawingRef.IdOf yields ids for both,
            // the old-to-new id; equal pairs are skipped so Rename leaves text untouched.
            var oldFile = System.IO.Path.GetFileNameWithoutExtension(old);
            var newFile = System.IO.Path.GetFileNameWithoutExtension(model);
            if (!string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase)) renames.Add((oldFile, newFile));
            var oldIds = DrawingRef.IdOf(old); var newIds = DrawingRef.IdOf(model);
            if (oldIds != null && newIds != null && !string.Equals(oldIds, newIds, StringComparison.OrdinalIgnoreCase)) renames.Add((oldIds, newIds));

            var rewritten = new List<string>();
            var sheets = ndoc.GetSheetNames() as string[] ?? new string[0];
            // Remembered so the finally block can return to the sheet that was current, since the
            // loop activates each sheet in turn.
            string originalSheet = ((Sheet)ndoc.GetCurrentSheet())?.GetName();
            int moved = 0;
            try
            {
                for (int si = 0; si < sheets.Length; si++)
                {
                    // ActivateSheet is only called when there is more than one sheet; a single
                    // sheet is already current.
                    if (sheets.Length > 1) ndoc.ActivateSheet(sheets[si]);
                    // The annotation list is read per sheet and edited in place: deleted centre
                    // marks are removed from it so the refit step no longer sees them.
                    var anns = Layout.Annotations(ndoc, true);

                    // 1) Note text naming the reference part: a property-linked note
                    //    follows the model, plain text has to be rewritten.
                    if (renames.Count > 0)
                        foreach (var n in anns.Where(x => x.Kind == "note"))
                            try
                            {
                                var tn = (Note)n.A.GetSpecificAnnotation();
                                // Notes whose linked text contains a $PRP property reference are
                                // skipped, since they resolve from the model.
                                string linked = tn.PropertyLinkedText ?? ""; if (linked.IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) >= 0) continue;  // property-linked: the title block already follows it
                                string cur = tn.GetText() ?? ""; string nxt = Rename(cur);
                                if (nxt == cur) continue;
                                tn.SetText(nxt);
                                // The reported old text is cut to 60 characters plus an ellipsis
                                // to keep the result short.
                                rewritten.Add("note " + n.Name + " (" + (sheets[si]) + "): '" + (cur.Length > 60 ? cur.Substring(0, 60) + "…" : cur) + "' now names " + (newIds ?? newFile));
                            }
                            catch { }

                    // 2) Dangling centre marks / centerlines inside a view: they sat on the
                    //    reference part's holes and mean nothing on the new part. Remove
                    //    them; where centre marks went, put new ones on this part's holes
                    //    and slots.
                    foreach (var grp in anns.Where(x => x.Dangling && (x.Kind == "centermarksym" || x.Kind == "centerline") && x.View != "(sheet)").GroupBy(x => x.View).ToList())
                    {
                        int removed = 0;
                        foreach (var x in grp)
                        {
                            newDrw.ClearSelection2(true);
                            // Each annotation is selected alone and deleted with its children; it
                            // leaves the list only when both the select and the delete succeed.
                            try { if (x.A.Select3(false, null) && newDrw.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children)) { removed++; anns.Remove(x); } }
                            catch { }
                        }
                        newDrw.ClearSelection2(true);
                        // If nothing was removed in a view, no new centre marks are added, so
                        // views that had no dangling marks keep theirs.
                        if (removed == 0) continue;
                        bool rebuilt = false;
                        try
                        {
                            // New centre marks are added only when a removed item was a centre
                            // mark; removed centerlines alone get no replacement.
                            if (grp.Any(x => x.Kind == "centermarksym"))
                            { Dwg.Find(ndoc, grp.Key).AutoInsertCenterMarks2((int)(swAutoInsertCenterMarkTypes_e.swAutoInsertCenterMarkTypes_Hole | swAutoInsertCenterMarkTypes_e.swAutoInsertCenterMarkTypes_Slot), 0, true, true, true, 0.0025, 0.0005, true, false, 0); rebuilt = true; }
                        }
                        catch { }
                        steps.Add("view " + grp.Key + ": " + removed + " centre mark(s)/centerline(s) of the reference part's holes removed" + (rebuilt ? "; centre marks put on this part's holes and slots" : ""));
                    }

                    // 3) dimensions and notes by the outline both drawings share.
                    if (!a.Bool("refit_annotations", true) || si >= source.Sheets.Count) continue;
                    foreach (View v in Dwg.Views(ndoc))
                    {
                        // Reference views are matched by name, so a view renamed since the
                        // snapshot is not refitted.
                        var rv = source.Sheets[si].Views.FirstOrDefault(r => r.Name == v.GetName2());
                        var now = Layout.Outline(v);
                        if (rv?.Outline == null || now == null) continue;
                        var o = rv.Outline;
                        // Outlines are in metres; a view whose four edges all moved less than
                        // 0.001 (1 mm) is treated as unchanged.
                        if (Enumerable.Range(0, 4).All(k => Math.Abs(o[k] - now[k]) < 0.001)) continue;    // the view did not move or resize
                        foreach (var x in anns.Where(x => x.View == v.GetName2() && (x.Kind == "dimension" || x.Kind == "note") && !x.Dangling))
                        {
                            try
                            {
                                // The target is computed from the annotation's position in the
                                // reference snapshot, not its current position, so the mapping
                                // starts from the reference layout.
                                var ra = rv.Anns.FirstOrDefault(r => r.Name == x.Name);
                                var at = ra?.At; if (at == null) continue;
                                // X maps between outline indices 0 and 2, Y between 1 and 3, each
                                // through MapAxis.
                                double tx = MapAxis(at[0], o[0], o[2], now[0], now[2]), ty = MapAxis(at[1], o[1], o[3], now[1], now[3]);
                                // Shifts under 0.0005 m on both axes are not applied and not
                                // counted.
                                if (Math.Abs(tx - at[0]) < 0.0005 && Math.Abs(ty - at[1]) < 0.0005) continue;
                                if (x.A.SetPosition2(tx, ty, 0)) moved++;
                            }
                            catch { }
                        }
                    }
                }
            }
            finally { if (sheets.Length > 1 && originalSheet != null) ndoc.ActivateSheet(originalSheet); }
            // moved counts only calls to SetPosition2 that returned true.
            if (moved > 0) steps.Add("moved " + moved + " dimension(s)/note(s) to keep their distance from the resized views");

            // ---- the drawing properties the reference carries -------------------
            if (renames.Count > 0)
                try
                {
                    // The empty name selects the drawing-level custom properties, not those of a
                    // configuration.
                    var mgr = newDrw.Extension.CustomPropertyManager[""];
                    foreach (var nm in (mgr.GetNames() as object[] ?? new object[0]).OfType<string>())
                    {
                        // The raw value is read, so property-linked expressions are seen as
                        // written and skipped instead of being replaced by their evaluated text.
                        mgr.Get6(nm, false, out string raw, out string _, out bool _, out bool _);
                        if (string.IsNullOrEmpty(raw) || raw.IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        string nxt = Rename(raw);
                        if (nxt == raw) continue;
                        mgr.Set2(nm, nxt); rewritten.Add("drawing property " + nm + ": '" + raw + "' -> '" + nxt + "'");
                    }
                }
                catch { }

            // Rebuilt and redrawn so the save and the re-read below see the edited notes, marks
            // and positions.
            newDrw.ForceRebuild3(false);
            newDrw.GraphicsRedraw2();

            // ---- save and check -------------------------------------------------
            int errs = 0, warn = 0;
            // A failed save is recorded as an error finding instead of throwing; the drawing stays
            // open and the result is still returned.
            bool saved = newDrw.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errs, ref warn);
            if (!saved) Add("not_saved", "The new drawing is open but could not be saved to " + target + " (" + (swFileSaveError_e)errs + ").");
            // The saved copy is re-read and checked that a view now shows the new model, in
            // addition to the general comparison with the reference.
            var now2 = DrawingRef.Read(ndoc);
            if (!now2.Models.Contains(model, StringComparer.OrdinalIgnoreCase))
                Add("model_not_replaced", "No view shows " + System.IO.Path.GetFileName(model) + " - the reference inside the copy was not replaced.");
            var diffs = DrawingRef.Compare(source, now2);
            // Info-level differences go to notes in the result; every other severity goes to
            // to_fix, but only errors count against same_as_reference.
            findings.AddRange(diffs.Where(x => x.Severity != "info"));
            var rev = Dwg.RevisionTable(ndoc);     // the reference's revision history came with the sheets: say what is still logged - nothing was deleted or added
            // One less than the table's row count is reported; with no table, or a single row,
            // nothing is reported as carried over.
            int revOld = rev != null ? ((TableAnnotation)rev).RowCount - 1 : 0;
            // The reference is closed when DrawingRef.Drawing set wasOpen; any failure while
            // closing is ignored.
            if (wasOpen) { try { S.CloseDoc(refDoc.GetTitle()); } catch { } }
            // Errors combine the findings added in this method with non-info Compare differences
            // of severity error.
            int errors = findings.Count(f => f.Severity == "error");

            return ToolResult.Data(new Dictionary<string, object>
            {
                ["drawing"] = newDrw.GetTitle(), ["saved"] = saved ? target : null,
                ["reference"] = refFile, ["model"] = model,
                ["same_as_reference"] = errors == 0,
                ["steps"] = steps, ["rewritten"] = rewritten,
                ["revision_rows_carried_over"] = revOld > 0 ? (object)revOld : null,
                ["sheets"] = now2.Sheets.Select(s => (object)new Dictionary<string, object>
                {
                    // Scale is written as numerator:denominator with up to three decimals, for
                    // example 1:2.5.
                    ["name"] = s.Name, ["sheet_format"] = System.IO.Path.GetFileName(s.Format), ["scale"] = string.Format("{0:0.###}:{1:0.###}", s.ScaleNum, s.ScaleDen),
                    ["views"] = s.Views.Select(v => (object)new Dictionary<string, object> { ["name"] = v.Name, ["type"] = v.Type, ["outline_mm"] = v.Outline?.Select(x => Math.Round(x * 1000, 1)).ToArray(),
                        ["dimensions"] = v.Anns.Count(x => x.Kind.StartsWith("dimension") && !x.Hidden), ["notes"] = v.Anns.Count(x => x.Kind == "note" && !x.Hidden) }).ToList()
                }).ToList(),
                ["to_fix"] = DrawingRef.Wire(findings), ["notes"] = DrawingRef.Wire(diffs.Where(x => x.Severity == "info")),
                ["next"] = errors == 0 ? "The drawing is the reference's own, for the new part. Nothing to fix: do not add views, sections, dimensions or DRAFT markings the reference does not have."
                    : "Fix ONLY the items in to_fix, in this drawing: a dangling dimension is attached again with the same kind of dimension (drawing_add_dimension / drawing_dimension_chain on the matching edges, then delete the dangling one with drawing_delete_annotations filter=dangling); a view off the sheet is moved or rescaled (drawing_view). Add nothing the reference does not have. Then drawing_compare and save_document." });

            // The reference part's file name and id, replaced by the new part's in note and property text.
            string Rename(string text)
            {
                // Each rename is applied in list order as a literal, case-insensitive replace:
                // From is regex-escaped, and $ in To is doubled so it is not read as a group
                // reference. For example "BRK-01 rev" with (BRK-01, BRK-02) becomes "BRK-02 rev".
                string result = text;
                foreach (var r in renames)
                    result = System.Text.RegularExpressions.Regex.Replace(result, System.Text.RegularExpressions.Regex.Escape(r.From),
                        r.To.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return result;
            }
        }
    }
    #endregion

}
