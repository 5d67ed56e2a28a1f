/*
 * Provides the document tools that create, open, save, export and close SOLIDWORKS documents,
 * along with shared file helpers in Files. Each tool class supplies a name, a description and an
 * argument schema. Its Execute method reads the arguments, works on the application or the active
 * document through the tool context, and returns a result dictionary. Open, save and export
 * resolve file names against the project folder from Files.ProjectFolder, which may prompt the
 * user once and store the choice in settings. Save and close also rate their risk before running,
 * treating a write over another existing file or the loss of unsaved changes as destructive.
 */
namespace SwAssistant.AddIn.Tools
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;

    /// <summary>
    /// Static helpers shared by the tools below: mapping between document types and file
    /// extensions, locating the save folder, cleaning file names, and opening or activating
    /// documents.
    /// </summary>
    internal static class Files
    {
        /// <summary>
        /// Maps the document's type code to its upper-case native extension. Save As uses this to
        /// build the target path, so a document of any other type throws there.
        /// </summary>
        public static string Extension(ModelDoc2 doc)
        {
            switch (doc.GetType())
            {
                case (int)swDocumentTypes_e.swDocPART: return ".SLDPRT";
                case (int)swDocumentTypes_e.swDocASSEMBLY: return ".SLDASM";
                case (int)swDocumentTypes_e.swDocDRAWING: return ".SLDDRW";
                default: throw new ToolException("Unknown document type.");
            }
        }

        /// <summary>
        /// Inverse of Extension, compared without regard to case, so 'bracket.sldprt' gives the
        /// part type. A path with no extension yields an empty string and throws.
        /// </summary>
        public static int TypeFromPath(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".SLDPRT":
                    return (int)swDocumentTypes_e.swDocPART;
                case ".SLDASM":
                    return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".SLDDRW":
                    return (int)swDocumentTypes_e.swDocDRAWING;
                default:
                    throw new ToolException("Not a SOLIDWORKS document: " + path);
            }
        }

        /// <summary>Folder where new documents are saved. Documents are saved directly
        /// in it, never in a subfolder, and the choice is remembered in the settings.</summary>
        public static string ProjectFolder(ToolContext ctx, bool ask)
        {
            string configured = ctx.Settings.ProjectFolder;
            // A leftover subfolder from before it was removed belongs in the parent.
            if (!string.IsNullOrWhiteSpace(configured) && WorkFolders.Any(w =>
                string.Equals(Path.GetFileName(configured.TrimEnd('\\', '/')), w, StringComparison.OrdinalIgnoreCase)))
            {
                // Trailing separators are trimmed first, so a configured value of 'D:\Work\X\'
                // still yields 'X' as its last name and 'D:\Work' as its parent. If that parent no
                // longer exists, the configured value is kept unchanged.
                string parent = Path.GetDirectoryName(configured.TrimEnd('\\', '/'));
                if (parent != null && Directory.Exists(parent)) configured = parent;
            }

            // A configured folder that has since been deleted counts as unset, so the user is
            // asked again when ask is true.
            if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
                return configured;
            // Callers that must not show a dialog get null here and have to handle it themselves,
            // as risk assessment and open_document do.
            if (!ask) return null;

            string folder = ctx.PickFolder("Choose the folder where MightyCad saves your SOLIDWORKS files");
            if (string.IsNullOrWhiteSpace(folder))
                throw new ToolException("No save folder was chosen. Ask the user where files should be saved.");

            // The choice is written both to persisted settings and to the in-memory settings
            // object, so later calls in this session return it without prompting.
            AssistantSettings.SetValue("projectFolder", folder);
            ctx.Settings.ProjectFolder = folder;
            return folder;
        }

        /// <summary>
        /// Trims surrounding whitespace and replaces each character not allowed in file names with
        /// an underscore, so 'A/B:C' becomes 'A_B_C'. A name made only of invalid characters turns
        /// into underscores and passes; only an all-whitespace name is rejected.
        /// </summary>
        public static string SafeName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string clean = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            if (string.IsNullOrWhiteSpace(clean))
                throw new ToolException("Empty file name.");
            return clean;
        }

        /// <summary>Neutral-format files are imported as new documents; SOLIDWORKS
        /// part/assembly/drawing files are opened natively. Returns the document,
        /// already loaded, hidden option honoured.</summary>
        public static ModelDoc2 Open(ISldWorks app, string path, bool visible)
        {
            if (!File.Exists(path))
                throw new ToolException("File not found: " + path);

            // A document that is already open is returned as it is, without reloading it or
            // changing its visibility.
            if (app.GetOpenDocumentByName(path) is ModelDoc2 existing)
                return existing;

            // Neutral formats are matched on the lower-cased extension and go through LoadFile4,
            // which creates a new document from the import. Its error code is reported as a raw
            // number.
            if (NeutralFormats.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                int err = 0;
                var doc = app.LoadFile4(path, "r", null, ref err) as ModelDoc2;
                if (doc == null) throw new ToolException($"SOLIDWORKS could not import {Path.GetFileName(path)} (error {err}).");
                return doc;
            }

            // OpenDoc6 needs the document type, and TypeFromPath throws for any extension other
            // than the three native ones.
            int type = TypeFromPath(path);
            // Hiding new documents of this type before opening keeps the opened window invisible.
            // The finally block restores visibility even when opening throws, so later documents
            // of this type are not left hidden.
            if (!visible) app.DocumentVisible(false, type);
            try
            {
                int errors = 0, warnings = 0;
                var doc = app.OpenDoc6(path, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings) as ModelDoc2;
                if (doc == null) throw new ToolException($"SOLIDWORKS could not open {path} (error {(swFileLoadError_e)errors}).");
                return doc;
            }
            finally
            {
                if (!visible) app.DocumentVisible(true, type);
            }
        }

        /// <summary>
        /// Activates by title and skips the rebuild; the error code is not checked, so a failed
        /// activation goes unreported.
        /// </summary>
        public static void Activate(ISldWorks app, ModelDoc2 doc)
        {
            int err = 0;
            app.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
        }

        // Older names still accepted when locating the save folder.
        private static readonly string[] WorkFolders = { "MightyCad", "RAVE", "AI Assistant" };
        /// <summary>
        /// Compared against the lower-cased extension in Open, so '.STEP' matches as well.
        /// </summary>
        public static readonly string[] NeutralFormats = { ".step", ".stp", ".igs", ".iges", ".x_t", ".x_b", ".sat", ".stl", ".3mf", ".dxf", ".dwg" };
    }

    internal sealed class NewDocumentTool : SwTool
    {
        public override string Name => "new_document";
        public override string Description => "Create a new, empty part or assembly from the user's default template and make it active.";
        public override Dictionary<string, object> Schema => S.Obj(new[] { "type" },
            ("type", S.Str("Document type.", "part", "assembly")));
        public override bool RecordsUndo => false;

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Any type other than 'assembly' falls back to the part template.
            var which = a.ReqStr("type") == "assembly"
                ? (int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly
                : (int)swUserPreferenceStringValue_e.swDefaultTemplatePart;
            string template = ctx.App.GetUserPreferenceStringValue(which);
            // The template path comes from the user's SOLIDWORKS preferences and must point to an
            // existing file.
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new ToolException("No default template is configured in SOLIDWORKS (Tools > Options > Default Templates).");

            // The new document has no path yet, so save_document needs a file_name for it.
            var doc = ctx.App.NewDocument(template, 0, 0, 0) as ModelDoc2
                      ?? throw new ToolException("SOLIDWORKS could not create the document.");
            Files.Activate(ctx.App, doc);

            return ToolResult.Data(new Dictionary<string, object>
            {
                ["title"] = doc.GetTitle(),
                ["type"] = U.DocTypeName(doc.GetType()),
                ["document_length_unit"] = Tree.LengthUnit(doc),
                ["note"] = "Unsaved. Use save_document to save it with a descriptive name.",
            });
        }
    }

    internal sealed class OpenDocumentTool : SwTool
    {
        public override string Name => "open_document";
        public override string Description => "Open a part/assembly/drawing file (or import STEP/IGES/Parasolid/STL/DXF as a new document) and make it active, or activate an already-open document by title.";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("path", S.Str("Full file path, or a file name inside the project folder.")),
            ("title", S.Str("Title of an already-open document to activate.")));
        public override bool RecordsUndo => false;

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc;
            // A title argument takes precedence over path. Matching ignores case and also accepts
            // the title without its extension, so 'Bracket' finds 'Bracket.SLDPRT'. A null
            // document list is treated as empty.
            if (a.Has("title"))
            {
                doc = (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>()
                    .FirstOrDefault(d => string.Equals(d.GetTitle(), a.Str("title"), StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Path.GetFileNameWithoutExtension(d.GetTitle()), a.Str("title"), StringComparison.OrdinalIgnoreCase))
                      ?? throw new ToolException($"No open document titled '{a.Str("title")}'.");
            }
            else
            {
                string path = a.ReqStr("path");
                // Relative names are combined with the project folder without prompting. If no
                // folder is set, the empty fallback leaves the path as given, relative to the
                // process working directory.
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
                doc = Files.Open(ctx.App, path, true);
            }
            Files.Activate(ctx.App, doc);
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["active"] = doc.GetTitle(),
                ["path"] = doc.GetPathName(),
            });
        }
    }

    internal sealed class SaveDocumentTool : SwTool
    {
        public override string Name => "save_document";
        public override string Description => "Save the active document. For a new document pass file_name (no extension) following the naming pattern from get_status; it is saved directly in the project folder (never in a subfolder) (the user is asked to choose one the first time). Already-saved documents are saved in place unless file_name is given (Save As). Parts must be saved before they can be inserted into an assembly.";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("file_name", S.Str("File name without extension, e.g. 'Bracket_L-Shape_100x50_Al6061'.")),
            ("overwrite", S.Bool("Allow replacing an existing file (requires user approval).")));
        public override bool RecordsUndo => false;

        /// <summary>
        /// Resolves the save path. Without file_name it returns the document's current path, which
        /// is a plain Save. With file_name it returns the folder plus the cleaned name plus the
        /// native extension, which is a Save As; for example, 'Plate 10' on a part gives
        /// '&lt;folder&gt;\Plate 10.SLDPRT'. It returns null only when ask is false and no folder
        /// is configured.
        /// </summary>
        private static string Target(ToolContext ctx, Args a, bool ask)
        {
            ModelDoc2 doc = ctx.Doc;
            if (!a.Has("file_name"))
            {
                string current = doc.GetPathName();
                if (string.IsNullOrEmpty(current))
                    throw new ToolException("This document has never been saved - provide file_name.");
                return current;
            }
            var folder = Files.ProjectFolder(ctx, ask);
            if (folder == null) return null;
            return Path.Combine(folder, Files.SafeName(a.Str("file_name")) + Files.Extension(doc));
        }

        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Assessed without prompting. When no folder is configured yet, the target is unknown
            // and the save is rated Modify.
            string target = Target(ctx, a, false);
            if (target == null) return ToolRisk.Modify;
            bool sameFile = string.Equals(target, ctx.Doc.GetPathName(), StringComparison.OrdinalIgnoreCase);
            // Only writing over a different existing file is destructive; saving in place or to a
            // new path is Modify.
            return (!File.Exists(target) || sameFile) ? ToolRisk.Modify : ToolRisk.Destructive;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            string target = Target(ctx, a, true);
            // A case-insensitive match with the current path decides between saving in place and
            // Save As.
            bool sameFile = string.Equals(target, doc.GetPathName(), StringComparison.OrdinalIgnoreCase);

            // An existing different file is replaced only when overwrite is true.
            if (File.Exists(target) && !sameFile && !a.Bool("overwrite", false))
                throw new ToolException($"'{target}' already exists. Choose another file_name or pass overwrite=true.");

            // Creates the project folder if it is missing; this does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            int err = 0, warn = 0;
            // An in-place save uses Save3. Otherwise SaveAs writes the current file format to the
            // new path without the Copy option that export uses.
            bool ok = sameFile
                ? doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn)
                : doc.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                       (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref err, ref warn);
            if (!ok) throw new ToolException($"Save failed ({(swFileSaveError_e)err}).");

            var result = new Dictionary<string, object> { ["saved"] = target };
            // Warning flags are reported by their enum names but do not fail the save.
            if (warn != 0) result["warnings"] = ((swFileSaveWarning_e)warn).ToString();
            // A PDM entry is added to the result only when TryCheckIn returns a message.
            string pdm = Pdm.TryCheckIn(ctx, target);
            if (pdm != null) result["pdm"] = pdm;
            return ToolResult.Data(result);
        }
    }

    internal sealed class ExportDocumentTool : SwTool
    {
        public override string Name => "export_document";
        public override string Description => "Export a copy of the active document to STEP, IGES, STL, Parasolid (x_t), or PDF/DXF (drawings) in the project folder.";
        public override Dictionary<string, object> Schema => S.Obj(new[] { "format" },
            ("format", S.Str("Export format.", "step", "iges", "stl", "x_t", "pdf", "dxf", "3mf")),
            ("file_name", S.Str("File name without extension (default: document name).")));
        public override bool RecordsUndo => false;

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            // The format string becomes the extension, so 'x_t' gives '.x_t', and SaveAs picks the
            // output type from that extension.
            string ext = a.ReqStr("format") == "step" ? ".step" : "." + a.ReqStr("format");
            // The default name is the document title without its extension.
            string name = a.Has("file_name") ? Files.SafeName(a.Str("file_name")) : Path.GetFileNameWithoutExtension(doc.GetTitle());
            // Export may prompt for the project folder the first time.
            string target = Path.Combine(Files.ProjectFolder(ctx, true), name + ext);

            int err = 0, warn = 0;
            // The Copy option writes the exported file without changing which file the open
            // document refers to.
            if (!doc.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent | (int)swSaveAsOptions_e.swSaveAsOptions_Copy, null, ref err, ref warn))
                throw new ToolException($"Export failed ({(swFileSaveError_e)err}).");

            return ToolResult.Data(new Dictionary<string, object> { ["exported"] = target });
        }
    }

    internal sealed class CloseDocumentTool : SwTool
    {
        public override string Name => "close_document";
        public override string Description => "Close an open document. Closing with unsaved changes discards them and needs user approval.";
        public override Dictionary<string, object> Schema => S.Obj(S.None,
            ("title", S.Str("Document title (default: active document).")));
        public override bool RecordsUndo => false;

        /// <summary>
        /// The title must match exactly, ignoring case; unlike open_document, the name without its
        /// extension is not accepted. With no title, the active document is used.
        /// </summary>
        private static ModelDoc2 Find(ToolContext ctx, Args a)
        {
            if (a.Has("title"))
                return (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>()
                           .FirstOrDefault(d => string.Equals(d.GetTitle(), a.Str("title"), StringComparison.OrdinalIgnoreCase))
                       ?? throw new ToolException($"No open document titled '{a.Str("title")}'.");
            return ctx.Doc;
        }

        /// <summary>
        /// GetSaveFlag is true when the document has unsaved changes. Closing then discards them,
        /// so the action is rated destructive.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args a) => Find(ctx, a).GetSaveFlag() ? ToolRisk.Destructive : ToolRisk.Modify;

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Find(ctx, a);
            string title = doc.GetTitle();
            // The title is read before CloseDoc so it can be returned. CloseDoc closes by title
            // and does not save.
            ctx.App.CloseDoc(title);
            return ToolResult.Data(new Dictionary<string, object> { ["closed"] = title });
        }
    }
}
