/*
 * Exposes one tool that reads and changes the configurations of the active SOLIDWORKS part or
 * assembly, dispatching on the required 'action' argument to small handlers. AssessRisk rates the
 * reading actions apart from the ones that change or delete, and Execute rejects drawings before
 * any handler runs. Add and FromTable share AddOne to create configurations, and FromTable's
 * optional cleanup reuses Delete, so both paths keep the same refusals. In set_values and
 * from_table, values are written through Configs.Apply and then read back with Configs.Table, so
 * the caller sees what actually landed rather than what was asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using AsmDoc = SolidWorks.Interop.sldworks.AssemblyDoc;
using DrawDoc = SolidWorks.Interop.sldworks.DrawingDoc;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Configurations (variants). This tool makes the variants themselves and writes their
    /// values - directly, from rows given as a design table without Excel, or by reading back
    /// the document's own SOLIDWORKS design table.
    /// </summary>
    internal sealed class ConfigurationsTool : SwTool
    {
        public override string Name => "configurations";

        /// <summary>
        /// Text given to callers of the tool. The key formats it lists are the same column names
        /// used for the 'values' and 'rows' entries in the schema below.
        /// </summary>
        public override string Description =>
            "Configurations (variants) of the active part or assembly. Actions: 'list'; 'add' (a copy of the active one, or derived from 'parent'); "
          + "'activate'; 'rename'; 'delete' (not the active one); 'set_values' (values in chosen configurations - 'configs' = ['50mm','75mm'] / 'all' / 'this'); "
          + "'get_values' (a table of values across configurations; without 'keys' it lists what differs); 'from_table' (a design table without Excel: rows of "
          + "{name, description, values} - missing configurations are added, existing ones updated; run it again to change the table); 'component_config' "
          + "(assembly: which configuration of a component each assembly configuration uses, and its suppression); 'design_table' (read the document's SOLIDWORKS "
          + "design table, if any). Value keys are design-table columns: 'D1@Sketch1' (dimension, mm or deg), '$STATE@Fillet1' (S/U), '$PRP@Part Number' "
          + "(configuration property, what the BOM reads), '$DESCRIPTION', and in an assembly '$CONFIGURATION@Bracket-1' and '$STATE@Bracket-1' (S/R). "
          + "Use get_dimensions for dimension names.";

        /// <summary>
        /// Only 'action' is required at schema level. Every handler checks its own arguments with
        /// ReqStr or explicit tests. 'value' and 'configs' accept more than one JSON type, so they
        /// are written as raw dictionaries instead of S helpers.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("What to do.", "list", "add", "activate", "rename", "delete", "set_values", "get_values", "from_table", "component_config", "design_table")),
            ("name", S.Str("Configuration name (add / activate / rename / delete).")),
            ("new_name", S.Str("rename: the new name.")),
            ("description", S.Str("add: the configuration's description (BOM text).")),
            ("parent", S.Str("add: make it a derived configuration of this one.")),
            ("activate", S.Bool("add: activate the new configuration (default true; from_table never activates).")),
            ("values", S.Arr(S.Obj(new[] { "key", "value" },
                ("key", S.Str("'D1@Sketch1', '$STATE@Fillet1', '$PRP@Part Number', '$DESCRIPTION', '$CONFIGURATION@Comp-1', '$STATE@Comp-1'.")),
                ("value", new Dictionary<string, object>
                    { ["description"] = "Number (mm/deg) for dimensions, 'S'/'U' for states, text for properties.",
                      ["type"] = new[] { "number", "string" } }),
                ("configs", new Dictionary<string, object>
                    { ["description"] = "Configurations it applies to: a list of names, 'all' or 'this' (default: the 'configs' of the call, else the active one).",
                      ["type"] = new[] { "array", "string" },
                      ["items"] = new Dictionary<string, object> { ["type"] = "string" } })),
                "set_values: the values to write.")),
            ("configs", new Dictionary<string, object>
                { ["description"] = "Default target configurations: a list, 'all' or 'this' (set_values, get_values, component_config).",
                  ["type"] = new[] { "array", "string" },
                  ["items"] = new Dictionary<string, object> { ["type"] = "string" } }),
            ("keys", S.Arr(S.Str(""), "get_values: the columns to read (default: what differs between the configurations).")),
            ("rows", S.Arr(S.Obj(new[] { "name" },
                ("name", S.Str("Configuration name.")), ("description", S.Str("Its description.")),
                ("parent", S.Str("Derive it from this configuration when it is new.")),
                ("values", new Dictionary<string, object> { ["type"] = "object", ["description"] = "Column -> value, e.g. {'D1@Boss-Extrude1': 75, '$STATE@Fillet1': 'U', '$PRP@Part Number': 'BR-075'}." })),
                "from_table: one row per configuration.")),
            ("delete_others", S.Bool("from_table: delete configurations that are not in the table (never the active one; default false).")),
            ("component", S.Str("component_config: component instance, e.g. 'Bracket-1'.")),
            ("use_configuration", S.Str("component_config: the component's configuration to use.")),
            ("suppressed", S.Bool("component_config: suppress (true) or resolve (false) the component.")));

        public override ToolRisk AssessRisk(ToolContext ctx, Args args)
        {
            // A missing action defaults to "list" and is rated Read here, while Execute demands
            // the action with ReqStr and fails on such a call.
            string a = args.Str("action", "list");
            if (a == "list" || a == "get_values" || a == "design_table") return ToolRisk.Read;
            // delete_others raises the rating only for from_table, because no other action reads
            // it.
            if (a == "delete" || (a == "from_table" && args.Bool("delete_others", false)))
                return ToolRisk.Destructive;
            return ToolRisk.Modify;
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Checked before anything else, because a drawing has no configurations of its own to
            // change.
            if (doc is DrawDoc)
                throw new ToolException("Configurations belong to parts and assemblies. Open the model (or pick the configuration a drawing view shows with drawing_view).");
            // Assigned before the switch so that every Configs call made by the handlers below
            // works with this context's application.
            Configs.App = ctx.App;
            string action = a.ReqStr("action");

            switch (action)
            {
                case "list":
                    return ToolResult.Data(List(doc));

                case "add":
                    return Add(doc, a);

                case "activate":
                {
                    string name = Configs.Exact(doc, a.ReqStr("name"));
                    // ShowConfiguration2 returns false when SOLIDWORKS refuses the switch. On
                    // success the newly active name is reported through Rebuild.Report.
                    if (!doc.ShowConfiguration2(name))
                        throw new ToolException($"SOLIDWORKS could not activate '{name}'.");
                    return ToolResult.Data(Rebuild.Report(doc,
                        new Dictionary<string, object> { ["active"] = Configs.Active(doc) }));
                }

                case "rename":
                {
                    var cfg = Configs.Get(doc, a.ReqStr("name"));
                    string to = a.ReqStr("new_name");
                    // The clash test ignores case and includes the configuration being renamed, so
                    // renaming 'A' to 'a', or to 'A' itself, is refused.
                    if (Configs.Names(doc).Any(n => string.Equals(n, to, StringComparison.OrdinalIgnoreCase)))
                        throw new ToolException($"A configuration '{to}' already exists.");
                    // The old name is kept before the assignment, and cfg.Name is read back
                    // afterwards, so the result shows the name SOLIDWORKS actually stored.
                    string was = cfg.Name;
                    cfg.Name = to;
                    return ToolResult.Data(new Dictionary<string, object>
                        { ["renamed"] = was, ["to"] = cfg.Name, ["configurations"] = Configs.Names(doc) });
                }

                case "delete":
                {
                    string name = Configs.Exact(doc, a.ReqStr("name"));
                    // Delete holds the refusals: the last configuration, the active one, and
                    // anything SOLIDWORKS itself will not delete.
                    Delete(doc, name);
                    return ToolResult.Data(new Dictionary<string, object>
                        { ["deleted"] = name, ["configurations"] = Configs.Names(doc), ["active"] = Configs.Active(doc) });
                }

                case "set_values":
                    return SetValues(doc, a);

                case "get_values":
                {
                    // Without 'configs', every configuration is compared, not the default target
                    // set that Configs.Targets would give.
                    var targets = a.Has("configs") ? Configs.Targets(doc, a, "configs") : Configs.Names(doc);
                    var cols = a.StrList("keys");
                    // An empty 'keys' list switches to automatic columns chosen by DifferingKeys.
                    // The note below then explains those columns, or explains that none were
                    // found.
                    bool automatic = cols.Count == 0;
                    if (automatic) cols = Configs.DifferingKeys(doc, targets);
                    var table = Configs.Table(doc, cols, targets);
                    table["active"] = Configs.Active(doc);
                    if (automatic)
                        table["note"] = cols.Count == 0
                            ? "No dimension, feature state or component differs between these configurations."
                            : "Columns are what differs between the configurations; pass 'keys' for others.";
                    // The flag is added only when a design table exists, so callers know values
                    // may also be driven from there.
                    if (Configs.HasDesignTable(doc)) table["design_table"] = true;
                    return ToolResult.Data(table);
                }

                case "from_table":
                    return FromTable(doc, a);

                case "component_config":
                {
                    // All three checks run before anything is changed: an assembly, an existing
                    // component, and at least one of the two settings.
                    if (!(doc is AsmDoc)) throw new ToolException("component_config is for an assembly.");
                    string comp = a.ReqStr("component");
                    if (Configs.ComponentOrNull(doc, comp) == null)
                        throw new ToolException($"Component '{comp}' not found. Use list_components.");
                    if (!a.Has("use_configuration") && !a.Has("suppressed"))
                        throw new ToolException("Give use_configuration and/or suppressed.");
                    var targets = Configs.Targets(doc, a, "configs");
                    Configs.SetComponent(doc, comp,
                        a.Str("use_configuration", null),
                        a.Has("suppressed") ? (bool?)a.Bool("suppressed", false) : null, targets);
                    // The result is read back with the same design-table column names that
                    // set_values accepts for a component.
                    var keys = new List<string> { $"$CONFIGURATION@{comp}", $"$STATE@{comp}" };
                    return ToolResult.Data(Rebuild.Report(doc, Configs.Table(doc, keys, targets)));
                }

                case "design_table":
                    return ToolResult.Data(ReadDesignTable(doc));

                default:
                    throw new ToolException($"Unknown action '{action}'.");
            }
        }

        // ---------------------------------------------------------------- list

        /// <summary>Every configuration with what SOLIDWORKS says about it.</summary>
        private static Dictionary<string, object> List(ModelDoc2 doc)
        {
            var configs = new List<object>();
            foreach (string name in Configs.Names(doc))
            {
                // When the lookup does not yield a Configuration, the entry carries only the name.
                var cfg = doc.GetConfigurationByName(name) as Configuration;
                var entry = new Dictionary<string, object> { ["name"] = name };
                if (cfg != null)
                {
                    // Each optional fact sits in its own try, so one failing call drops only that
                    // field and not the whole entry.
                    try { if (cfg.IsDerived()) entry["parent"] = cfg.GetParent()?.Name; }
                    catch { /* no parent */ }
                    // A description equal to the name is left out, because it adds nothing.
                    if (!string.IsNullOrEmpty(cfg.Description) && cfg.Description != name)
                        entry["description"] = cfg.Description;
                    try
                    {
                        int n = cfg.CustomPropertyManager?.Count ?? 0;
                        if (n > 0) entry["properties"] = n;
                    }
                    catch { /* old documents cannot say */ }
                    try
                    {
                        // A null result from GetDisplayStates becomes an empty array, so no
                        // display_states key is added.
                        var states = (cfg.GetDisplayStates() as object[] ?? new object[0])
                            .Select(Convert.ToString).ToList();
                        if (states.Count > 0) entry["display_states"] = states;
                    }
                    catch { /* an unusual object has none */ }
                    try
                    {
                        // A type of 0 is left out. Any other type is given as its enum name
                        // without the 'swConfiguration_' prefix.
                        if (cfg.Type != 0)
                            entry["type"] = ((swConfigurationType_e)cfg.Type).ToString().Replace("swConfiguration_", "");
                    }
                    catch { /* no type */ }
                }
                configs.Add(entry);
            }
            var result = new Dictionary<string, object>
                { ["active"] = Configs.Active(doc), ["count"] = configs.Count, ["configurations"] = configs };
            // Only signals that a design table exists; its cells are read by ReadDesignTable.
            if (Configs.HasDesignTable(doc)) result["design_table"] = "present - read it with action 'design_table'";
            return result;
        }

        // ------------------------------------------------------------- add

        /// <summary>
        /// Add one configuration - the shared core of 'add' and of 'from_table', which adds
        /// every row it does not have yet. The parent, when given, must name an existing
        /// configuration.
        /// </summary>
        private static Configuration AddOne(ModelDoc2 doc, string name, string description,
            string parent, bool activate)
        {
            // The name clash is checked here, ignoring case, before SOLIDWORKS is asked, so the
            // error names the real cause.
            if (Configs.Names(doc).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                throw new ToolException($"A configuration '{name}' already exists.");
            // An empty parent string makes a plain configuration. A given parent is resolved
            // through Configs.Exact before it is passed on.
            string parentName = string.IsNullOrEmpty(parent) ? "" : Configs.Exact(doc, parent);
            // 128: do not activate the new configuration.
            int senses = activate ? 0 : 128;
            // A null return means SOLIDWORKS refused; it is turned into a ToolException instead of
            // returning null to callers.
            return doc.ConfigurationManager.AddConfiguration2(
                       name, "", "", senses, parentName, description ?? "", false)
                ?? throw new ToolException($"SOLIDWORKS could not add the configuration '{name}' (a name it refuses, or a parent that cannot be derived from).");
        }

        private static ToolResult Add(ModelDoc2 doc, Args a)
        {
            // Captured before the add, so 'copied_from' names the configuration that was active
            // when the new one was made, even when activation then moves elsewhere.
            string was = Configs.Active(doc);
            var cfg = AddOne(doc, a.ReqStr("name"), a.Str("description", null), a.Str("parent", null), a.Bool("activate", true));
            var res = new Dictionary<string, object>
            {
                ["added"] = cfg.Name, ["copied_from"] = was,
                ["active"] = Configs.Active(doc), ["configurations"] = Configs.Names(doc),
            };
            // Echoes the parent exactly as the request spelled it.
            if (!string.IsNullOrEmpty(a.Str("parent", null))) res["derived_from"] = a.Str("parent", null);
            res["next"] = $"Give it its values with set_values (configs: ['{cfg.Name}']).";
            return ToolResult.Data(Rebuild.Report(doc, res));
        }

        // ------------------------------------------------- delete / set_values

        /// <summary>Delete a configuration, refusing what must not be.</summary>
        private static void Delete(ModelDoc2 doc, string name)
        {
            // The count check comes first, so a document with a single configuration gets this
            // message rather than the active-configuration one.
            if (Configs.Names(doc).Count <= 1)
                throw new ToolException("A document keeps at least one configuration.");
            // The active test ignores case, matching the name comparisons used elsewhere in this
            // tool.
            if (string.Equals(Configs.Active(doc), name, StringComparison.OrdinalIgnoreCase))
                throw new ToolException($"'{name}' is the active configuration. Activate another one first.");
            if (!doc.DeleteConfiguration2(name))
                throw new ToolException($"SOLIDWORKS could not delete '{name}' (it may have derived configurations, or a drawing or assembly may use it).");
        }

        private static ToolResult SetValues(ModelDoc2 doc, Args a)
        {
            // Each entry carries its own key and value, and optionally its own 'configs'.
            var values = a.Objects("values");
            if (values.Count == 0) throw new ToolException("Give 'values': [{key, value, configs}].");
            var changed = new List<object>();
            var keys = new List<string>();
            var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values)
            {
                string key = v.ReqStr("key");
                // An entry's own 'configs' overrides the call-level 'configs', which in turn falls
                // back to the Configs.Targets default.
                var targets = v.Has("configs") ? Configs.Targets(doc, v, "configs")
                                               : Configs.Targets(doc, a, "configs");
                // The value is read from Raw because it may be a number or a string. An explicit
                // null is refused the same way as a missing value.
                if (!v.Raw.TryGetValue("value", out object val) || val == null)
                    throw new ToolException($"'{key}' has no value.");
                // A ToolException here ends the call, and the entries before it have already been
                // written.
                string what = Configs.Apply(doc, key, val, targets);
                changed.Add(new Dictionary<string, object> { ["set"] = what, ["in"] = targets });
                if (!keys.Contains(key)) keys.Add(key);
                // Collected while ignoring case, so the read-back below finds the configurations
                // however the targets were spelled.
                foreach (string t in targets) touched.Add(t);
            }
            var result = new Dictionary<string, object> { ["changed"] = changed };
            // Report is called before the read-back table is added, so the table holds values
            // taken after it.
            result = Rebuild.Report(doc, result);
            // Read back across the touched configurations: proof the values are right.
            result["table"] = Configs.Table(doc, keys,
                Configs.Names(doc).Where(touched.Contains).ToList());
            result["active"] = Configs.Active(doc);
            // Values written here may disagree with a design table in the document, so the caller
            // is warned.
            if (Configs.HasDesignTable(doc))
                result["warning"] = Configs.DesignTableWarning;
            return ToolResult.Data(result);
        }

        // ------------------------------------------------------------- from_table

        /// <summary>
        /// A design table without Excel: rows of {name, description, values}. Missing
        /// configurations are added (derived from the row's 'parent' when given, never
        /// activated), existing ones updated; every value is written with the same routine as
        /// set_values. Problems per cell are collected instead of stopping the whole table.
        /// </summary>
        private static ToolResult FromTable(ModelDoc2 doc, Args a)
        {
            var rows = a.Objects("rows");
            if (rows.Count == 0) throw new ToolException("Give 'rows': [{name, description, values: {column: value}}].");
            var added = new List<string>();
            var updated = new List<string>();
            var problems = new List<object>();
            var columns = new List<string>();
            foreach (var row in rows)
            {
                string name = row.ReqStr("name");
                // Matching ignores case, and 'existing' holds the document's own spelling, so a
                // row 'bracket' updates 'Bracket' instead of adding a second one.
                string existing = Configs.Names(doc).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // Passing false keeps the active configuration unchanged while the table is
                    // processed.
                    AddOne(doc, name, row.Str("description", null), row.Str("parent", null), false);
                    added.Add(name);
                    // The name is re-resolved after adding, so later Get and Apply calls use the
                    // stored spelling.
                    existing = Configs.Exact(doc, name);
                }
                else updated.Add(existing);
                var targets = new List<string> { existing };
                // Rows that give a description overwrite it even on existing configurations. Rows
                // without one leave the current description alone.
                if (row.Has("description"))
                    Configs.Get(doc, existing).Description = row.Str("description", null);
                var values = row.Obj("values");
                // A row without 'values' only creates its configuration or updates its
                // description.
                if (values == null) continue;
                foreach (var kv in values.Raw)
                {
                    // Columns are gathered in first-seen order across all rows, and they become
                    // the read-back table's columns.
                    if (!columns.Contains(kv.Key)) columns.Add(kv.Key);
                    // Cell errors are recorded and the loop goes on. Only an AddOne failure, which
                    // is not caught, stops the whole table.
                    try { Configs.Apply(doc, kv.Key, kv.Value, targets); }
                    catch (ToolException ex)
                    { problems.Add(new Dictionary<string, object> { ["configuration"] = existing, ["column"] = kv.Key, ["problem"] = ex.Message }); }
                }
            }
            // Configurations that are not in the table can stay or go; by default they stay
            // (a mistake in the table should not be able to remove shop configurations).
            var deleted = new List<string>();
            if (a.Bool("delete_others", false))
            {
                // The set is built from every row name, ignoring case, so configurations named in
                // the table are never deleted even if their cells failed.
                var keep = new HashSet<string>(rows.Select(r => r.ReqStr("name")), StringComparer.OrdinalIgnoreCase);
                foreach (string n in Configs.Names(doc).Where(n => !keep.Contains(n)).ToList())
                {
                    // Delete's refusals, such as the active or last configuration, become problems
                    // instead of aborting the remaining deletions.
                    try { Delete(doc, n); deleted.Add(n); }
                    catch (ToolException ex) { problems.Add(new Dictionary<string, object> { ["configuration"] = n, ["problem"] = "not deleted: " + ex.Message }); }
                }
            }
            var result = new Dictionary<string, object> { ["added"] = added, ["updated"] = updated };
            if (deleted.Count > 0) result["deleted"] = deleted;
            if (problems.Count > 0) result["problems"] = problems;
            // Report runs before the table is read, so the table reflects the values after it.
            result = Rebuild.Report(doc, result);
            var names = Configs.Names(doc);
            // Rows come back in table order with the document's spelling. Names that no longer
            // resolve are left out rather than passed to Table as null.
            result["table"] = Configs.Table(doc, columns,
                rows.Select(r => names.FirstOrDefault(n => string.Equals(n, r.Str("name", null), StringComparison.OrdinalIgnoreCase)))
                    .Where(n => n != null).ToList());
            result["active"] = Configs.Active(doc);
            result["note"] = "Each configuration was rebuilt only when it is the active one; activate one to see it, or use drawing views per configuration.";
            if (Configs.HasDesignTable(doc)) result["warning"] = Configs.DesignTableWarning;
            return ToolResult.Data(result);
        }

        // ------------------------------------------------------------- read back

        /// <summary>
        /// The document's own design table, read back cell by cell. Columns are the table's
        /// header texts; each row with a name in its first column is returned with its values.
        /// </summary>
        private static Dictionary<string, object> ReadDesignTable(ModelDoc2 doc)
        {
            DesignTable dt = null;
            // Any exception while fetching the table is treated the same as having no design
            // table.
            try { if (Configs.HasDesignTable(doc)) dt = doc.GetDesignTable() as DesignTable; }
            catch { /* not readable, same as no design table */ }
            var result = new Dictionary<string, object> { ["configurations"] = Configs.Names(doc) };
            if (dt == null)
            {
                result["design_table"] = "none";
                result["hint"] = "Variants can be made without one: configurations action 'from_table'.";
                return result;
            }
            result["design_table"] = "present";
            bool attached = false;
            try
            {
                // Cells are read only between Attach and Detach. 'attached' records success so
                // that the finally block detaches only what was attached.
                attached = dt.Attach();
                if (!attached) { result["cells"] = "not readable here (SOLIDWORKS needs Excel to open the table)"; return result; }
                // Header and data columns are counted from 1, while column 0 holds each row's
                // configuration name.
                int rows = dt.GetRowCount(), cols = dt.GetColumnCount();
                var header = new List<string>();
                for (int c = 1; c <= cols; c++) header.Add(dt.GetHeaderText(c));
                var list = new List<object>();
                for (int r = 1; r <= rows; r++)
                {
                    string name = dt.GetEntryText(r, 0);   // column 0: the row name (configuration)
                    // Rows with an empty name cell, such as blank or comment rows, are skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    var values = new Dictionary<string, object>();
                    // A null header becomes 'col' plus its number, for example 'col3'. When two
                    // headers have the same text, the later column's value replaces the earlier
                    // one in the dictionary.
                    for (int c = 1; c <= cols; c++) values[header[c - 1] ?? "col" + c] = dt.GetEntryText(r, c);
                    list.Add(new Dictionary<string, object> { ["name"] = name, ["values"] = values });
                }
                result["columns"] = header;
                result["rows"] = list;
            }
            catch (Exception ex) { result["cells"] = "not readable here: " + ex.Message; }
            finally
            {
                // Detach errors are swallowed, so they cannot replace the result or the error
                // reported above.
                if (attached) { try { dt.Detach(); } catch { } }
            }
            return result;
        }
    }
}
