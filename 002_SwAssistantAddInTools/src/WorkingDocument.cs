using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// The document a tool run works on.
    /// </summary>
    internal sealed class WorkingRef
    {
        public string Title;
        public string Path;
        public ModelDoc2 Doc;
        public bool Failed;
    }

    /// <summary>
    /// Keeps tools operating on the document they were started on, even when another document became active meanwhile.
    /// </summary>
    internal static class WorkingDocument
    {
        /// <summary>
        /// Reserved argument keys carrying the working document. Take removes them before the
        /// arguments are used.
        /// </summary>
        public const string TitleKey = "_mc_document";
        public const string PathKey = "_mc_path";

        /// <summary>
        /// The tools that pick their own document.
        /// </summary>
        static readonly HashSet<string> Choosing = new HashSet<string>(StringComparer.Ordinal)
        {
            "new_document",
            "open_document",
            "save_document",
            "close_document",
            "create_drawing",
            "drawing_build",
            "drawing_duplicate",
            "drawing_baseline",
            "dimxpert_functional_scheme",
            "revision_cascade",
            "pdm_file",
            "run_csharp_script",
            "ui_action",
        };

        /// <summary>
        /// Returns true when the tool picks its own document.
        /// </summary>
        public static bool Chooses(string tool)
        {
            return Choosing.Contains(tool);
        }

        /// <summary>
        /// Records the active document as the working document.
        /// </summary>
        public static void Adopt(WorkingRef working, ISldWorks app)
        {
            // With no active document, working is left unchanged.
            var doc = (app?.ActiveDoc) as ModelDoc2;
            if (doc == null) return;
            working.Doc = doc;
            working.Title = doc.GetTitle();
            // An unsaved document has an empty path. It is stored as null so that matching falls
            // back to the title.
            working.Path = string.IsNullOrEmpty(doc.GetPathName()) ? null : doc.GetPathName();
        }

        /// <summary>
        /// Removes the working document arguments from the tool input.
        /// </summary>
        public static (string Title, string Path) Take(Dictionary<string, object> arguments)
        {
            if (arguments == null) return (null, null);
            string title = null;
            string path = null;
            // Each key is removed even when its value is not a string. A blank or non-string value
            // comes back as null.
            if (arguments.TryGetValue(TitleKey, out var raw)) { title = raw as string; arguments.Remove(TitleKey); }
            if (arguments.TryGetValue(PathKey, out raw)) { path = raw as string; arguments.Remove(PathKey); }
            return (string.IsNullOrWhiteSpace(title) ? null : title, string.IsNullOrWhiteSpace(path) ? null : path);
        }

        /// <summary>
        /// The name without the SolidWorks extension.
        /// </summary>
        public static string Name(string title, bool drawing = false)
        {
            var value = (title ?? "").Trim();
            if (drawing)
            {
                // The active drawing sheet is called "Sheet1 - drawing.SLDDRW"; the document is the drawing.
                var at = value.LastIndexOf(" - ", StringComparison.Ordinal);
                if (at > 0) value = value.Substring(0, at);
            }
            // Any case of the three extensions is removed. For example, "Bracket.sldprt" gives
            // "Bracket", while "notes.txt" stays as is.
            var extension = Path.GetExtension(value).ToUpperInvariant();
            return extension == ".SLDPRT" || extension == ".SLDASM" || extension == ".SLDDRW" ? value.Substring(0, value.Length - extension.Length) : value;
        }

        /// <summary>
        /// True when the document is the one given by path or title.
        /// </summary>
        public static bool Is(ModelDoc2 doc, string title, string path)
        {
            if (doc == null) return false;
            var activePath = doc.GetPathName();
            // When both sides have a path, only the paths decide, with no title fallback.
            if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(activePath)) return string.Equals(activePath, path, StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(title)) return false;
            var drawing = doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING;
            // Accepts the exact title, the titles without extension or sheet suffix, or the saved
            // file name without extension.
            return string.Equals(doc.GetTitle(), title, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Name(doc.GetTitle(), drawing), Name(title, drawing), StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(activePath) && string.Equals(System.IO.Path.GetFileNameWithoutExtension(activePath), Name(title, drawing), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Makes the working document the active one again and returns it, with a note when it had to be brought forward.
        /// </summary>
        public static (ModelDoc2 Doc, string Note) Bring(ISldWorks app, string title, string path)
        {
            // With nothing to look for, this returns (null, null) rather than the active document.
            if (app == null || (title == null && path == null)) return (null, null);
            var current = app.ActiveDoc as ModelDoc2;
            if (Is(current, title, path)) return (current, null);
            var wanted = title ?? System.IO.Path.GetFileName(path);
            // Visible matches are preferred. A Visible getter that throws counts as hidden.
            var target = (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().ToList().Where(d => Is(d, title, path)).OrderByDescending(d => { try { return d.Visible; } catch { return false; } }).FirstOrDefault();
            if (target == null)
            {
                // Reopened from disk only when a saved path still exists. An unsaved document
                // cannot come back.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new ToolException("'" + wanted + "' - the document MightyCad is working on - is no longer open in SOLIDWORKS" + (string.IsNullOrEmpty(path) ? " (it was never saved, so it cannot be opened again)" : " and '" + path + "' was not found") + ". Tell the engineer; open_document or new_document continues in another document.");
                target = Files.Open(app, path, true);
            }
            var errors = 0;
            // Activated without a rebuild. The outcome is then checked against the active document
            // rather than taken from the call.
            app.ActivateDoc3(target.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            var active = app.ActiveDoc as ModelDoc2;
            if (!Is(active, title, path))
                throw new ToolException("SOLIDWORKS did not bring '" + wanted + "' - the document MightyCad is working on - back to the front ('" + (active?.GetTitle() ?? "nothing") + "' is active). Nothing was done in the wrong document; try again or ask the engineer to switch to '" + wanted + "'.");
            Log.Info("working document: brought '" + target.GetTitle() + "' back to the front ('" + (current?.GetTitle() ?? "nothing") + "' was active)");
            return (active, "brought '" + Name(target.GetTitle(), target.GetType() == (int)swDocumentTypes_e.swDocDRAWING) + "' back to the front" + (current != null ? " - '" + current.GetTitle() + "' was active" : ""));
        }

        /// <summary>
        /// A summary of the active document; null when there is none.
        /// </summary>
        public static Dictionary<string, object> Summary(ISldWorks app)
        {
            // Any API failure returns null, the same as having no active document.
            try
            {
                var active = app?.ActiveDoc as ModelDoc2;
                if (active == null) return null;
                var path = active.GetPathName();
                return new Dictionary<string, object>
                {
                    ["title"] = active.GetTitle(),
                    ["path"] = path,
                    ["type"] = U.DocTypeName(active.GetType()),
                    ["configuration"] = active.ConfigurationManager?.ActiveConfiguration?.Name,
                    ["unit"] = Tree.LengthUnit(active),
                    ["saved"] = !string.IsNullOrEmpty(path),
                    ["dirty"] = active.GetSaveFlag(),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// How a tool response names the document it works on.
        /// </summary>
        public static Dictionary<string, object> Describe(ModelDoc2 d)
        {
            // Returns null both for a null document and for any failure while reading it.
            try
            {
                if (d == null) return null;
                return new Dictionary<string, object>
                {
                    ["title"] = d.GetTitle(),
                    ["path"] = d.GetPathName(),
                    ["type"] = U.DocTypeName(d.GetType()),
                };
            }
            catch { return null; }
        }
    }
}
