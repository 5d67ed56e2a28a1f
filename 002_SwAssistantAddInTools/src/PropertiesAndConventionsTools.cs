/*
 * Provides tools that read and write SolidWorks custom properties and that read and save a
 * Markdown company conventions report. Both property tools resolve their target through
 * DocByTitleOrActive and read properties back through Props.Read, which flattens a
 * CustomPropertyManager into a dictionary. The conventions tools share the paths in Knowledge.
 * Reading searches the user folder, then the assembly folder, then common application data, while
 * saving writes only the user-folder file. The two writing tools report RecordsUndo as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    static class Props
    {
        /// <summary>Returns custom properties of a document; config "" = document-level (file-level) properties.</summary>
        public static Dictionary<string, object> Read(ModelDoc2 doc, string config)
        {
            // A null config is treated as "", so it reads file-level properties.
            var man = doc.Extension.CustomPropertyManager[config ?? ""];
            var dict = new Dictionary<string, object>();
            // A missing manager, such as for an unknown configuration name, yields an empty
            // dictionary rather than an error.
            if (man == null) return dict;
            // GetNames is cast to an object array, and a null result falls back to an empty array,
            // so a document with no properties gives no entries.
            foreach (string name in (man.GetNames() as object[] ?? new object[0]).OfType<string>())
            {
                man.Get6(name, false, out string val, out string resolved, out bool wasResolved, out bool linked);
                // A plain value maps straight to its text; for example, "Steel" stays "Steel". An
                // expression whose raw text differs from its evaluated text becomes a nested
                // {expression, value} pair, so callers can see both.
                dict[name] = val == resolved ? (object)resolved
                           : new Dictionary<string, object> { ["expression"] = val, ["value"] = resolved };
            }
            return dict;
        }

        public static ModelDoc2 DocByTitleOrActive(ToolContext ctx, Args a)
        {
            // The candidates are tried in order against each open document: the full title, the
            // title without its extension, then the full path, all case-insensitive. The first
            // document that matches wins, and no match throws.
            if (a.Has("document"))
                return (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d =>
                    string.Equals(d.GetTitle(), a.Str("document"), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(d.GetTitle()), a.Str("document"), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(d.GetPathName(), a.Str("document"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ToolException("No open document '" + a.Str("document") + "'.");
            // Without a "document" argument, the context's document is returned as is.
            return ctx.Doc;
        }
    }

    sealed class GetPropertiesTool : ReadTool
    {
        public override string Name { get { return "get_custom_properties"; } }
        public override string Description
        {
            get
            {
                return "Custom properties (the data behind title blocks and PDM data cards) of a document: file-level and, for parts/assemblies, the active configuration's. Expressions such as $PRP:\"SW-Mass\" are shown with their evaluated value.";
            }
        }
        /// <summary>
        /// S.None marks no required arguments, so the tool reads the active document by default.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None, ("document", S.Str("Title or path of an open document (default: active)."))); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Props.DocByTitleOrActive(ctx, a);
            var result = new Dictionary<string, object> { ["document"] = doc.GetTitle(), ["file"] = Props.Read(doc, "") };
            // Drawings get only the "file" entry. Parts and assemblies also get a "configuration
            // <name>" entry for the active configuration.
            if ((swDocumentTypes_e)doc.GetType() != swDocumentTypes_e.swDocDRAWING)
            {
                // The null-conditional skips the configuration entry when there is no active
                // configuration.
                string cfg = doc.ConfigurationManager.ActiveConfiguration?.Name;
                if (cfg != null) result["configuration " + cfg] = Props.Read(doc, cfg);
            }
            return ToolResult.Data(result);
        }
    }

    /// <summary>Title-block/PDM-card writer: named custom properties at file or configuration level.</summary>
    sealed class SetPropertiesTool : SwTool
    {
        public override string Name { get { return "set_custom_properties"; } }
        public override string Description
        {
            get
            {
                return "Set custom properties / data-card fields on a document following the company conventions file (names, formats, which level: file or configuration). Values may be expressions like '\"SW-Mass@Part1.SLDPRT\"'. Empty string deletes a property.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                // Only "properties" is required. Its values are constrained to strings, keyed by
                // property name.
                return S.Obj(new[] { "properties" },
                    ("document", S.Str("Title or path of an open document (default: active).")),
                    ("configuration", S.Str("Configuration name for configuration-specific properties (default: file level).")),
                    ("properties", new Dictionary<string, object> { ["type"] = "object", ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "string" }, ["description"] = "Property name → value." }));
            }
        }
        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Props.DocByTitleOrActive(ctx, a);
            // An omitted configuration selects "", the file-level manager.
            var man = doc.Extension.CustomPropertyManager[a.Str("configuration", "")];
            if (man == null) throw new ToolException("Configuration not found.");
            var changed = new List<string>();
            foreach (var kv in (a.Obj("properties") ?? throw new ToolException("properties is required")).Raw)
            {
                // A null value converts to "", so it is handled as a deletion like an empty
                // string.
                string value = Convert.ToString(kv.Value) ?? "";
                // The return value of Delete2 is not checked, so a name is reported as deleted
                // even if no such property existed.
                if (value.Length == 0) { man.Delete2(kv.Key); changed.Add(kv.Key + " (deleted)"); continue; }
                // Each value is stored as text with the replace option, so an existing property of
                // the same name is overwritten.
                int rc = man.Add3(kv.Key, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                // A nonzero code stops the loop with an error. Properties set earlier in the loop
                // stay changed on the document.
                if (rc != 0) throw new ToolException(string.Format("Could not set '{0}' (code {1}).", kv.Key, rc));
                changed.Add(kv.Key);
            }
            // The rebuild runs before the read-back below, so the "now" snapshot is taken after
            // the document is rebuilt.
            doc.ForceRebuild3(false);
            return ToolResult.Data(new Dictionary<string, object> {
                ["document"] = doc.GetTitle(), ["changed"] = changed,
                ["now"] = Props.Read(doc, a.Str("configuration", "")),
                ["note"] = "Save the document (and check in to PDM if used) to persist.",
            });
        }
    }

    /// <summary>Company conventions report (how this company fills data cards, names, revises, drawing standards).</summary>
    static class Knowledge
    {
        public static string Dir { get { return Path.Combine(AssistantSettings.Dir, "conventions"); } }
        public static string ConventionsFile
        {
            get
            {
                // The user copy in the settings folder takes precedence over the others.
                string user = Path.Combine(Dir, "company-conventions.md");
                if (File.Exists(user)) return user;
                // The bundled copy sits in a Knowledge folder beside the loaded assembly.
                string bundled = Path.Combine(Path.GetDirectoryName(typeof(Knowledge).Assembly.Location) ?? "", "Knowledge", "company-conventions.md");
                if (File.Exists(bundled)) return bundled;
                string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SwAssistant", "Knowledge", "company-conventions.md");
                if (File.Exists(common)) return common;
                // When no copy exists, the user path is returned, so the missing-report message
                // names the file that saving creates.
                return user;
            }
        }
        /// <summary>Scored conventions table, built when the company drawings are analysed.</summary>
        public static string ParametersFile { get { return Path.Combine(Dir, "company-conventions.parameters.md"); } }
    }

    /// <summary>Reads the conventions report; with parameters=&lt;group&gt; returns the scored parameter table.</summary>
    sealed class GetConventionsTool : ReadTool
    {
        public override string Name { get { return "get_company_conventions"; } }
        public override string Description
        {
            get
            {
                return "Read the saved company conventions report (how this company fills data cards/custom properties, numbering and naming, revision scheme, drawing templates/standards), learned from sample company drawings. ALWAYS read it before data-card, property, drawing or revision work. No report yet = call request_convention_drawings so the engineer can provide released PDF drawings (10+; more improves the scores). With a report, parameters=<group> returns the scored parameter table.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None, ("parameters", S.Str("Instead of the report: the scored parameter table, filtered by group (e.g. 'tolerance', 'title_block', 'dimensioning', 'notes', 'process'); 'all' for everything.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string group = a.Str("parameters");
            if (group != null)
            {
                string pf = Knowledge.ParametersFile;
                // A missing parameters table returns a text message rather than an error.
                if (!File.Exists(pf)) return ToolResult.Text("No scored parameters yet - they are built when the engineer adds company drawings.");
                string all = File.ReadAllText(pf);
                // Only the exact lowercase "all" returns the whole file; any other spelling is
                // treated as a group name.
                if (group == "all") return ToolResult.Text(all);
                // Splitting on "\n## " leaves the preamble in parts[0` and each level-two section,
                // minus its "## " marker, in the rest.
                string[] parts = all.Split(new[] { "\n## " }, StringSplitOptions.None);
                // The group matches section headings by case-insensitive prefix; for example,
                // "tol" selects a "tolerance" section.
                var hits = parts.Skip(1).Where(x => x.StartsWith(group, StringComparison.OrdinalIgnoreCase)).ToList();
                // With no hits, the first line of each section is listed as the available groups.
                // Otherwise the preamble is returned followed by the matching sections, with their
                // "## " markers restored.
                return ToolResult.Text(hits.Count == 0 ? "No parameter group '" + group + "'. Groups: " + string.Join(", ", parts.Skip(1).Select(x => x.Split('\n')[0])) : parts[0] + string.Concat(hits.Select(x => "\n## " + x)));
            }
            string f = Knowledge.ConventionsFile;
            if (!File.Exists(f)) return ToolResult.Text("No conventions report yet (" + f + "). Call request_convention_drawings: the engineer adds 10+ released company drawings (PDF) and the conventions are scored from them.");
            // The report is prefixed with a heading naming its path and last write time.
            return ToolResult.Text(string.Format("# {0} (updated {1:yyyy-MM-dd HH:mm})\n\n", f, File.GetLastWriteTime(f)) + File.ReadAllText(f));
        }
    }

    /// <summary>Writes the conventions report (outside undo tracking, with one backup).</summary>
    sealed class SaveConventionsTool : SwTool
    {
        public override string Name { get { return "save_company_conventions"; } }
        public override string Description
        {
            get
            {
                return "Edit the company conventions report (Markdown) in the install folder - only when the user EXPLICITLY asks to change how things are done (the report itself is built from sample drawings). Keep sections: Numbering & file names, Part/Assembly/Drawing properties (name, level, format, examples, source), Revision scheme, Drawing standards (templates, sheet formats, projection, tolerancing standard, general notes), PDM workflow, Open questions.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "markdown" }, ("markdown", S.Str("Full report content.")),
                    ("reason", S.Str("Why it is being written/updated (recorded in the change log).")));
            }
        }
        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // This always writes the user-folder copy, even when reading resolved to the bundled
            // or common copy.
            string f = Path.Combine(Knowledge.Dir, "company-conventions.md");
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Overwriting the same .bak each time keeps a single generation of backup.
            if (File.Exists(f)) File.Copy(f, f + ".bak", true);      // one backup
            // Trailing whitespace is trimmed before a footer with the local time, the Windows user
            // name and the reason is appended. The reason defaults to "sweep".
            string content = a.ReqStr("markdown").TrimEnd() + string.Format("\n\n---\n_Last updated {0:yyyy-MM-dd HH:mm} by {1}: {2}_\n", DateTime.Now, Environment.UserName, a.Str("reason", "sweep"));
            File.WriteAllText(f, content, System.Text.Encoding.UTF8);
            // "backup" is null on the first save, when there was no earlier file to copy.
            return ToolResult.Data(new Dictionary<string, object> { ["saved"] = f, ["backup"] = File.Exists(f + ".bak") ? f + ".bak" : null });
        }
    }
}
