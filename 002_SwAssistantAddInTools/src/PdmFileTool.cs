/*
 * Runs one PDM action (status, check_out, check_in or where_used) on one file and returns the
 * outcome as a result dictionary. Execute first settles the path, then opens a PdmSession, which
 * is null when no vault applies and may leave a note saying why. where_used is answered even
 * without a vault, from the folder where-used index merged with PDM parents. The other actions
 * stop with in_vault=false when there is no session. A successful check_out or check_in, and a
 * plain status, end by copying the vault's status fields into the result.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Single-file SOLIDWORKS PDM operations: status, check out, check in, where_used.
    /// The file defaults to the active document.
    /// </summary>
    internal sealed class PdmFileTool : SwTool
    {
        public override string Name { get { return "pdm_file"; } }

        public override string Description
        {
            get
            {
                return
                    "SOLIDWORKS PDM for one file (default: the active document): status (in the vault? checked out, by whom, version, workflow state), check_out before editing a vault file (an open read-only document becomes editable), check_in with a comment, where_used (the assemblies and drawings that reference it). Returns in_vault=false when the file is not in a vault or no PDM client is installed.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    ("action", S.Str("What to do.", "status", "check_out", "check_in", "where_used")),
                    ("path", S.Str("File path (default: the active document).")),
                    ("comment", S.Str("check_in: the version comment."))
                );
            }
        }
        public override bool RecordsUndo { get { return false; } }
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Only check_out and check_in count as Modify; status, where_used, an unknown action
            // or a missing action (null here) are all Read.
            return a.Str("action", null) == "check_out" || a.Str("action", null) == "check_in"
                ? ToolRisk.Modify : ToolRisk.Read;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string path = a.Str("path", null);
            // With no path given, the active document's path is used; an unsaved document yields
            // an empty path, which the check two lines down rejects.
            if (string.IsNullOrWhiteSpace(path)) path = ctx.Doc.GetPathName();
            else if (!Path.IsPathRooted(path))
                path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
            if (string.IsNullOrEmpty(path)) throw new ToolException("The document has never been saved.");
            // The action is read only after the path checks, so an unsaved document reports that
            // problem first.
            string action = a.ReqStr("action");
            string note;
            var pdm = PdmSession.TryOpen(ctx, path, out note);
            var result = new Dictionary<string, object>();
            result["file"] = path;
            if (action == "where_used")
            {
                // "used in" = assemblies that contain it and drawings that show it
                var folders = new[] { Files.ProjectFolder(ctx, false), Path.GetDirectoryName(path) };
                var index = WhereUsedIndex.Build(ctx.App, folders, 3000);
                // The set is case-insensitive, so a parent found by both the folder index and PDM
                // under different casing is listed once.
                var parents = new HashSet<string>(index.Parents(path), StringComparer.OrdinalIgnoreCase);
                if (pdm != null)
                    try
                    {
                        // PDM parents are added to the folder results. If PDM fails, the note
                        // records it and the folder results are still returned.
                        foreach (string p in pdm.Parents(path)) parents.Add(p);
                    }
                    catch (Exception e) { note = "PDM where-used failed: " + e.Message; }
                // The parents are sorted case-insensitively, which keeps the list order stable
                // from call to call.
                result["used_in"] = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(parents, p => p, StringComparer.OrdinalIgnoreCase));
                result["searched"] = pdm != null ? "PDM vault " + pdm.Name : (object)index.Folders;
                if (note != null) result["pdm_note"] = note;
                return ToolResult.Data(result);
            }
            if (pdm == null)
            {
                result["in_vault"] = false;
                // Even outside a vault, the result reports whether the file can be written
                // locally.
                result["writable_here"] = PdmSession.Writable(path);
                result["note"] = note ?? "No PDM vault for this file (no PDM client on this PC, or the file is outside a vault view).";
                return ToolResult.Data(result);
            }
            // This is null when the file is not open in SOLIDWORKS; the check-out and check-in
            // steps below treat the two cases differently.
            var doc = ctx.App.GetOpenDocumentByName(path) as SolidWorks.Interop.sldworks.ModelDoc2;
            if (action == "check_out")
            {
                // CheckOut returns null on success and an error text otherwise. Its second
                // argument is true only when the file is not open.
                string err = pdm.CheckOut(path, doc == null);
                if (err != null) throw new ToolException("Could not check out " + Path.GetFileName(path) + ": " + err + ".");
                // After check-out, an open document that was loaded read-only is switched to
                // editable. A failure there is ignored, and the next line reports the real state.
                if (doc != null && doc.IsOpenedReadOnly())
                    try { doc.SetReadOnlyState(false); } catch { }
                if (doc != null) result["editable_in_solidworks"] = !doc.IsOpenedReadOnly();
            }
            else if (action == "check_in")
            {
                // Check-in is refused while the open document has unsaved changes, because the
                // vault would otherwise receive the file without them.
                if (doc != null && doc.GetSaveFlag())
                    throw new ToolException("The document has unsaved changes - save_document first.");
                string err = pdm.CheckIn(path, a.Str("comment", "Saved by SydaVik"));
                if (err != null) throw new ToolException("Could not check in " + Path.GetFileName(path) + ": " + err + ".");
            }
            // Status pairs from the vault are merged into the result alongside "file".
            foreach (var kv in pdm.Status(path)) result[kv.Key] = kv.Value;
            return ToolResult.Data(result);
        }
    }
}
