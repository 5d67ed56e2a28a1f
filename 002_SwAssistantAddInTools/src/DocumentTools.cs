/*
 * Helper routines and five SOLIDWORKS tools that create, open, save, export and close documents
 * for the assistant. Files maps document types to extensions, resolves the project folder (asking
 * the user once and storing the answer), cleans file names and opens native or neutral files. Each
 * tool class supplies a name, description and argument schema. Its Execute reads Args, acts on
 * ctx.App or ctx.Doc, and returns a dictionary through ToolResult.Data, with failures raised as
 * ToolException. The save and close tools also override AssessRisk, which resolves the same target
 * or document as Execute to rate the call Modify or Destructive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Shared helpers used by the tools below for extensions, folders, names and opening or
    /// activating documents.
    /// </summary>
    internal static class Files
    {
        /// <summary>Neutral formats opened through LoadFile4 (import), never OpenDoc6.</summary>
        public static readonly string[] NeutralFormats =
        {
            ".step", ".stp", ".igs", ".iges", ".x_t", ".x_b", ".sat", ".stl", ".3mf", ".dxf", ".dwg",
        };

        /// <summary>Working folders inside the project folder; a setting pointing at one means its parent.</summary>
        private static readonly string[] WorkFolders = { "SydaVik", "RAVE", "AI Assistant" };

        /// <summary>
        /// Maps the live document's type to its native extension in upper case. Any type other than
        /// part, assembly or drawing throws.
        /// </summary>
        public static string Extension(ModelDoc2 doc)
        {
            switch ((swDocumentTypes_e)doc.GetType())
            {
                case swDocumentTypes_e.swDocPART: return ".SLDPRT";
                case swDocumentTypes_e.swDocASSEMBLY: return ".SLDASM";
                case swDocumentTypes_e.swDocDRAWING: return ".SLDDRW";
                default: throw new ToolException("Unknown document type.");
            }
        }

        /// <summary>
        /// The extension is upper-cased first, so "bracket.sldprt" still yields swDocPART. A path
        /// with no extension or a neutral format throws, which is why Open checks NeutralFormats
        /// before calling this.
        /// </summary>
        public static int TypeFromPath(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".SLDPRT": return (int)swDocumentTypes_e.swDocPART;
                case ".SLDASM": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".SLDDRW": return (int)swDocumentTypes_e.swDocDRAWING;
                default: throw new ToolException("Not a SOLIDWORKS document: " + path);
            }
        }

        /// <summary>
        /// Resolves the folder in a fixed order: snap a work folder to its parent, use the setting
        /// if it exists, return null when ask is false, otherwise prompt and persist the choice.
        /// </summary>
        public static string ProjectFolder(ToolContext ctx, bool ask)
        {
            // The setting points at the working folder itself: snap any known work folder the
            // user may have saved from their own browser dialog back to its parent.
            var folder = ctx.Settings.ProjectFolder;
            // Example: a setting of "C:\Jobs\Pump\RAVE\" is trimmed to "C:\Jobs\Pump\RAVE". Its
            // last segment matches RAVE, so "C:\Jobs\Pump" is used if it exists. If the parent is
            // missing, the work folder itself is kept.
            if (!string.IsNullOrWhiteSpace(folder)
                && System.Linq.Enumerable.Any(
                    WorkFolders,
                    w => string.Equals(Path.GetFileName(folder.TrimEnd('\\', '/')), w, StringComparison.OrdinalIgnoreCase)))
            {
                var parent = Path.GetDirectoryName(folder.TrimEnd('\\', '/'));
                if (parent != null && Directory.Exists(parent)) folder = parent;
            }
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) return folder;
            // Non-prompting callers (risk assessment, open_document with a relative path) rely on
            // getting null here instead of a dialog.
            if (!ask) return null;
            folder = ctx.PickFolder("Choose the folder where SydaVik saves your SOLIDWORKS files");
            if (string.IsNullOrWhiteSpace(folder))
                throw new ToolException("No save folder was chosen. Ask the user where files should be saved.");
            // The choice is written under "projectFolder" and also put into the in-memory
            // settings, so later calls in this session find it without asking again.
            AssistantSettings.SetValue("projectFolder", folder);
            ctx.Settings.ProjectFolder = folder;
            return folder;
        }

        /// <summary>
        /// Trims the name and replaces each character the file system rejects with an underscore,
        /// e.g. " A/B:C " becomes "A_B_C". Only a name that is blank after trimming throws; a name
        /// made only of invalid characters becomes underscores.
        /// </summary>
        public static string SafeName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
            if (string.IsNullOrWhiteSpace(cleaned)) throw new ToolException("Empty file name.");
            return cleaned;
        }

        /// <summary>
        /// An already-open document is returned as is, so the visible flag has no effect then. It
        /// is also ignored for neutral imports.
        /// </summary>
        public static ModelDoc2 Open(ISldWorks app, string path, bool visible)
        {
            if (!File.Exists(path)) throw new ToolException("File not found: " + path);
            var existing = app.GetOpenDocumentByName(path) as ModelDoc2;
            if (existing != null) return existing;
            // The extension is lower-cased so ".STEP" and ".step" both take the import path.
            if (NeutralFormats.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                int impWarnings = 0;
                // The import warning code is only used in the failure message.
                var imported = app.LoadFile4(path, "r", null, ref impWarnings) as ModelDoc2;
                if (imported == null)
                    throw new ToolException($"SOLIDWORKS could not import {Path.GetFileName(path)} (error {impWarnings}).");
                return imported;
            }
            int type = TypeFromPath(path);
            // Hiding documents of this type keeps the opened file out of view. The finally block
            // restores visibility even when OpenDoc6 fails or the null check throws.
            if (!visible) app.DocumentVisible(false, type);
            try
            {
                int errors = 0, warnings2 = 0;
                var doc = app.OpenDoc6(path, type, (int)(swOpenDocOptions_e.swOpenDocOptions_Silent), "", ref errors, ref warnings2) as ModelDoc2;
                if (doc == null) throw new ToolException($"SOLIDWORKS could not open {path} (error {(swFileLoadError_e)errors}).");
                return doc;
            }
            finally { if (!visible) app.DocumentVisible(true, type); }
        }

        /// <summary>
        /// Activates by title without rebuilding. The error code from ActivateDoc3 is not checked.
        /// </summary>
        public static void Activate(ISldWorks app, ModelDoc2 doc)
        {
            int errors = 0;
            app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
        }
    }

    /// <summary>
    /// Creates an unsaved part or assembly from the template set in the user's SOLIDWORKS
    /// preferences.
    /// </summary>
    internal sealed class NewDocumentTool : SwTool
    {
        public override string Name { get { return "new_document"; } }

        public override string Description
        {
            get { return "Create a new, empty part or assembly from the user's default template and make it active."; }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "type" },
                    ("type", S.Str("Document type.", "part", "assembly")));
            }
        }

        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            bool assembly = a.ReqStr("type") == "assembly";
            // Any type value other than "assembly" is treated as a part.
            var option = assembly ? swUserPreferenceStringValue_e.swDefaultTemplateAssembly : swUserPreferenceStringValue_e.swDefaultTemplatePart;
            var template = ctx.App.GetUserPreferenceStringValue((int)option);
            // Fails early with a hint when the preference is empty or points at a missing file,
            // rather than passing a bad path to NewDocument.
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new ToolException("No default template is configured in SOLIDWORKS (Tools > Options > Default Templates).");
            var doc = ctx.App.NewDocument(template, 0, 0, 0) as ModelDoc2
                      ?? throw new ToolException("SOLIDWORKS could not create the document.");
            // Makes the new document the active one, as the description promises.
            Files.Activate(ctx.App, doc);
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "title", doc.GetTitle() }, { "type", U.DocTypeName(doc.GetType()) },
                { "document_length_unit", Tree.LengthUnit(doc) }, { "note", "Unsaved. Use save_document to save it with a descriptive name." },
            });
        }
    }

    /// <summary>
    /// Either activates an open document by title or opens or imports a file from a path.
    /// </summary>
    internal sealed class OpenDocumentTool : SwTool
    {
        public override string Name { get { return "open_document"; } }

        public override string Description
        {
            get
            {
                return "Open a part/assembly/drawing file (or import STEP/IGES/Parasolid/STL/DXF as a new document) and make it active, or activate an already-open document by title.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("path", S.Str("Full file path, or a file name inside the project folder.")),
                    ("title", S.Str("Title of an already-open document to activate.")));
            }
        }

        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc;
            // When both title and path are given, title wins and path is ignored.
            if (a.Has("title"))
            {
                doc = OpenByTitle(ctx.App, a.Str("title"));
            }
            else
            {
                var path = a.ReqStr("path");
                // A relative name is joined to the project folder without prompting. If there is
                // none, Path.Combine("", name) returns the name unchanged.
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
                doc = Files.Open(ctx.App, path, visible: true);
            }
            Files.Activate(ctx.App, doc);
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "active", doc.GetTitle() }, { "path", doc.GetPathName() },
            });
        }

        /// <summary>
        /// Searches the open documents in three passes, taking the first hit of the earliest pass.
        /// Pass one is the exact title, pass two the title without extension, and pass three "title
        /// - sheet" for drawing sheets.
        /// </summary>
        internal static ModelDoc2 OpenByTitle(ISldWorks app, string title)
        {
            var docs = (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().ToList();
            // Example: for a drawing titled "Plate.SLDDRW" with sheet "Sheet1", "Plate.SLDDRW"
            // matches pass one, "Plate" pass two, and "Plate - Sheet1" pass three.
            var match = docs.FirstOrDefault(d => Eq(d.GetTitle(), title))
                        ?? docs.FirstOrDefault(d => Eq(Path.GetFileNameWithoutExtension(d.GetTitle()), title))
                        ?? docs.FirstOrDefault(d =>
                        {
                            var dwg = d as DrawingDoc;
                            return dwg != null && (dwg.GetSheetNames() as string[] ?? new string[0])
                                .Any(sh => Eq(d.GetTitle() + " - " + sh, title) || Eq(Path.GetFileNameWithoutExtension(d.GetTitle()) + " - " + sh, title));
                        });
            // The error lists every open title so the caller can retry with a valid one.
            if (match == null)
                throw new ToolException("No open document titled '" + title + "'. Open: " +
                    string.Join(", ", docs.Select(d => "'" + d.GetTitle() + "'")) + ".");
            return match;
        }

        /// <summary>
        /// Compares trimmed strings ignoring case. Two nulls compare equal.
        /// </summary>
        internal static bool Eq(string x, string y) { return string.Equals(x?.Trim(), y?.Trim(), StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Saves the active document in place, or with Save As when file_name is given, and refuses to
    /// replace another file unless overwrite is set.
    /// </summary>
    internal sealed class SaveDocumentTool : SwTool
    {
        public override string Name { get { return "save_document"; } }

        public override string Description
        {
            get
            {
                return "Save the active document. For a new document pass file_name (no extension) following the naming pattern from " +
                       "get_status; it is saved directly in the project folder (never in a subfolder) (the user is asked to choose one " +
                       "the first time). Already-saved documents are saved in place unless file_name is given (Save As). " +
                       "Parts must be saved before they can be inserted into an assembly.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("file_name", S.Str("File name without extension, e.g. 'Bracket_L-Shape_100x50_Al6061'.")),
                    ("overwrite", S.Bool("Allow replacing an existing file (requires user approval).")));
            }
        }

        public override bool RecordsUndo { get { return false; } }

        /// <summary>
        /// Computes the destination path. With ask false it may return null when no project folder
        /// is known yet.
        /// </summary>
        private static string Target(ToolContext ctx, Args a, bool ask)
        {
            var doc = ctx.Doc;
            // Without file_name the document's own path is reused, so an unsaved document cannot
            // be saved this way.
            if (!a.Has("file_name"))
            {
                var current = doc.GetPathName();
                if (string.IsNullOrEmpty(current))
                    throw new ToolException("This document has never been saved - provide file_name.");
                return current;
            }
            // A drawing goes next to its first model when that location is writable
            // (read-only folders such as a network R&D share are skipped)
            string folder = null;
            // For a drawing, the folder of its first referenced model is preferred, but only if it
            // exists and a test file can be created there.
            var dwg = doc as DrawingDoc;
            if (dwg != null)
            {
                var modelPath = DrawingRef.Models(dwg).FirstOrDefault();
                if (modelPath != null)
                {
                    var modelFolder = Path.GetDirectoryName(modelPath);
                    if (modelFolder != null && Directory.Exists(modelFolder) && Writable(modelFolder))
                        folder = modelFolder;
                }
            }
            // Falls back to the project folder, prompting only when ask is true.
            folder = folder ?? Files.ProjectFolder(ctx, ask);
            if (folder == null) return null;
            // Example: file_name "Bracket L" for a part with folder "C:\P" gives "C:\P\Bracket
            // L.SLDPRT".
            return Path.Combine(folder, Files.SafeName(a.Str("file_name")) + Files.Extension(doc));
        }

        /// <summary>
        /// Probes by creating a uniquely named temp file that is deleted on close. Any exception,
        /// such as access denied, counts as not writable.
        /// </summary>
        private static bool Writable(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, "~mc" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same Target logic as Execute but never prompts. An unknown folder rates as
        /// Modify, and replacing a different existing file rates as Destructive.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            var target = Target(ctx, a, ask: false);
            if (target == null) return ToolRisk.Modify;
            bool isCurrent = string.Equals(target, ctx.Doc.GetPathName(), StringComparison.OrdinalIgnoreCase);
            bool clobbers = File.Exists(target) && !isCurrent;
            return clobbers ? ToolRisk.Destructive : ToolRisk.Modify;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var target = Target(ctx, a, ask: true);
            // Path equality ignores case, so resaving to the current file is treated as an
            // in-place save and not as overwriting.
            bool isCurrent = string.Equals(target, doc.GetPathName(), StringComparison.OrdinalIgnoreCase);
            // Replacing another existing file requires overwrite=true; otherwise the call stops
            // before anything is written.
            if (File.Exists(target) && !isCurrent && !a.Bool("overwrite", false))
                throw new ToolException($"'{target}' already exists. Choose another file_name or pass overwrite=true.");
            // Creates the target folder if needed; this does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            int errors = 0, warnings = 0;
            // In-place saves use Save3. Any other target uses SaveAs, which moves the document to
            // the new path.
            bool ok = isCurrent
                ? doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings)
                : doc.Extension.SaveAs(target, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
            if (!ok) throw new ToolException($"Save failed ({(swFileSaveError_e)errors}).");
            var data = new Dictionary<string, object> { { "saved", target } };
            // Nonzero warning flags are reported as their enum names next to the saved path.
            if (warnings != 0) data["warnings"] = ((swFileSaveWarning_e)warnings).ToString();
            // A check-in result is added only when TryCheckIn returns something.
            var pdm = Pdm.TryCheckIn(ctx, target);
            if (pdm != null) data["pdm"] = pdm;
            return ToolResult.Data(data);
        }
    }

    /// <summary>
    /// Writes a copy of the active document in another format to the project folder, leaving the
    /// document itself unchanged.
    /// </summary>
    internal sealed class ExportDocumentTool : SwTool
    {
        public override string Name { get { return "export_document"; } }

        public override string Description
        {
            get { return "Export a copy of the active document to STEP, IGES, STL, Parasolid (x_t), or PDF/DXF (drawings) in the project folder."; }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "format" },
                    ("format", S.Str("Export format.", "step", "iges", "stl", "x_t", "pdf", "dxf", "3mf")),
                    ("file_name", S.Str("File name without extension (default: document name).")));
            }
        }

        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var format = a.ReqStr("format");
            // "step" maps to ".step"; other formats are used as the extension directly, e.g. "x_t"
            // gives ".x_t".
            var ext = format == "step" ? ".step" : "." + format;
            // Without file_name, the document title minus its extension becomes the base name.
            var baseName = a.Has("file_name") ? Files.SafeName(a.Str("file_name")) : Path.GetFileNameWithoutExtension(doc.GetTitle());
            var target = Path.Combine(Files.ProjectFolder(ctx, ask: true), baseName + ext);
            int errors = 0, warnings = 0;
            object exportData = null;
            string[] sheets = null;
            // Only a drawing exported to PDF gets explicit export data. Other documents and
            // formats use the default SaveAs behaviour.
            if (ext == ".pdf")
            {
                var dwg = doc as DrawingDoc;
                if (dwg != null)
                {
                    // Export every sheet of the drawing into the PDF.
                    try
                    {
                        // If any step here throws, exportData is reset to null and the export
                        // still runs with defaults. The sheet names may already have been read and
                        // are still reported.
                        sheets = dwg.GetSheetNames() as string[];
                        var data = (ExportPdfData)ctx.App.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
                        data.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets, sheets);
                        data.ViewPdfAfterSaving = false;
                        exportData = data;
                    }
                    catch { exportData = null; }
                }
            }
            // The Copy option keeps the open document's path and title unchanged after export.
            if (!doc.Extension.SaveAs(target, 0, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy), exportData, ref errors, ref warnings))
                throw new ToolException($"Export failed ({(swFileSaveError_e)errors}).");
            var data2 = new Dictionary<string, object> { { "exported", target } };
            // The sheet count appears only when the drawing's sheet names were read.
            if (sheets != null) data2["sheets"] = sheets.Length;
            return ToolResult.Data(data2);
        }
    }

    /// <summary>
    /// Closes an open document by title, or the active document when no title is given.
    /// </summary>
    internal sealed class CloseDocumentTool : SwTool
    {
        public override string Name { get { return "close_document"; } }

        public override string Description
        {
            get { return "Close an open document. Closing with unsaved changes discards them and needs user approval."; }
        }

        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, ("title", S.Str("Document title (default: active document)."))); }
        }

        public override bool RecordsUndo { get { return false; } }

        /// <summary>
        /// Shared by AssessRisk and Execute so both act on the same document.
        /// </summary>
        private static ModelDoc2 Find(ToolContext ctx, Args a)
        {
            return a.Has("title") ? OpenDocumentTool.OpenByTitle(ctx.App, a.Str("title")) : ctx.Doc;
        }

        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // GetSaveFlag is true when there are unsaved changes, which closing would lose, so
            // that case rates as Destructive.
            return Find(ctx, a).GetSaveFlag() ? ToolRisk.Destructive : ToolRisk.Modify;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Find(ctx, a);
            var title = doc.GetTitle();
            // Closes by title without saving first.
            ctx.App.CloseDoc(title);
            return ToolResult.Data(new Dictionary<string, object> { { "closed", title } });
        }
    }
}
