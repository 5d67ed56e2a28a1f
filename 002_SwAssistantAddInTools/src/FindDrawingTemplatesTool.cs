/*
 * Lists drawing templates and sheet formats found in the SOLIDWORKS file-location folders, the
 * default drawing template's folder and any extra folders the caller passes. The folders are
 * trimmed, deduplicated case-insensitively and kept only if they exist, then each one is searched
 * recursively. IsStock labels every file as stock or company, and the result puts company files
 * first and also counts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools
{
    // Company drawing templates & sheet formats: SOLIDWORKS reports its file locations, the default
    // templates, plus whatever extra folders a company uses (e.g. a templates folder in the PDM vault).
    // Files SOLIDWORKS installed itself are 'stock', the rest are the company's own.
    internal sealed class FindDrawingTemplatesTool : ReadTool
    {
        public override string Name { get { return "find_drawing_templates"; } }
        public override string Description
        {
            get { return "Find the drawing templates (.drwdot) and sheet formats (.slddrt) available on this machine - from the SOLIDWORKS file locations, the default drawing template and any extra folders (e.g. the company's PDM template folder) - and flag which are the company's own (not SOLIDWORKS stock). Before a new drawing: propose the matching company template/sheet format to the engineer and use it only after they confirm."; }
        }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None, ("extra_folders", (object)S.Arr(S.Str("Folder"), "More folders to search, e.g. a template folder in the vault or project."))); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // A failing or null preference read becomes an empty string, so a missing location
            // just contributes no folders.
            string Pref(swUserPreferenceStringValue_e p) { try { return ctx.App.GetUserPreferenceStringValue((int)p) ?? ""; } catch { return ""; } }
            // Location preferences can hold several folders separated by semicolons, which is why
            // they are split here.
            string[] locDocs = Pref(swUserPreferenceStringValue_e.swFileLocationsDocumentTemplates).Split(';');
            string[] locSheets = Pref(swUserPreferenceStringValue_e.swFileLocationsSheetFormat).Split(';');
            string defTpl = Pref(swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            var extra = a.StrList("extra_folders");
            // Empty entries are dropped before trimming, and duplicates are removed after it, so "
            // C:\T" and "c:\t" collapse to one folder.
            List<string> dirs = locDocs.Concat(locSheets).Concat(extra).Concat(new[] { string.IsNullOrWhiteSpace(defTpl) ? "" : System.IO.Path.GetDirectoryName(defTpl) ?? "" })
                .Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Where(System.IO.Directory.Exists).ToList();
            List<object> Scan(string pattern)
            {
                // Takes at most 300 files from each folder and at most 150 overall, with company
                // files before stock ones and then ordered by file name. An unreadable folder adds
                // nothing, and the modified date is the local last-write time.
                return dirs.SelectMany(d => { try { return (IEnumerable<string>)System.IO.Directory.EnumerateFiles(d, pattern, System.IO.SearchOption.AllDirectories).Take(300).ToList(); } catch { return Enumerable.Empty<string>(); } })
                    .Distinct(StringComparer.OrdinalIgnoreCase).Select(p => new { p, stock = IsStock(p) })
                    .OrderBy(x => x.stock).ThenBy(x => System.IO.Path.GetFileName(x.p)).Take(150)
                    .Select(x => (object)new Dictionary<string, object> { { "path", x.p }, { "name", System.IO.Path.GetFileNameWithoutExtension(x.p) }, { "company", !x.stock }, { "modified", System.IO.File.GetLastWriteTime(x.p).ToString("yyyy-MM-dd") } }).ToList();
            }
            List<object> templates = Scan("*.drwdot"), sheets = Scan("*.slddrt");
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "default_drawing_template", defTpl }, { "searched_folders", dirs },
                { "company_templates", templates.Count(t => (bool)((Dictionary<string, object>)t)["company"]) },
                { "company_sheet_formats", sheets.Count(t => (bool)((Dictionary<string, object>)t)["company"]) },
                { "templates", templates }, { "sheet_formats", sheets },
                { "next", "Match against the company conventions (title block fields, sheet sizes). Propose the template + sheet format as plan parameters (basis 'measured', with the path) and let the engineer confirm; once confirmed, record them in the company conventions (save_company_conventions, section Drawing standards) so the question is not asked again. If none are company-made, ask the engineer where they are." },
            });
        }
        internal static bool IsStock(string p)
        {
            // A path is stock when it contains a SOLIDWORKS Corp folder, or lies in templates or
            // lang under a ProgramData SOLIDWORKS folder ending in four digits; every other path
            // counts as the company's.
            return p.IndexOf(@"\SOLIDWORKS Corp\", StringComparison.OrdinalIgnoreCase) >= 0 || Regex.IsMatch(p, @"\\ProgramData\\SOLIDWORKS\\SOLIDWORKS \d{4}\\(templates|lang)\\", RegexOptions.IgnoreCase);
        }
    }
}
