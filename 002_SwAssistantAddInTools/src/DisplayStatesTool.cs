/*
 * Handles the display_states tool for parts and assemblies: it lists, adds, activates, renames and
 * deletes display states of a configuration, and in assemblies it changes hiding, transparency and
 * display mode of named components in one state. Execute resolves the document and configuration
 * once, reads that configuration's state names, and sends each action to its own branch or to
 * SetComponents. Throughout, the code treats the first name a configuration returns as its active
 * display state. Actions that change something report a fresh read of the states, not the list
 * taken before the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Display states of the active assembly (or part): how components look without changing the
    /// design - hidden, transparent, a display mode (the "Cover transparent" state a drawing view or a review
    /// uses).</summary>
    internal sealed class DisplayStatesTool : SwTool
    {
        public override string Name { get { return "display_states"; } }

        public override string Description
        {
            get
            {
                return
                    "Display states of the active assembly (or part): how components look without changing the design - hidden, " +
                    "transparent, a display mode - e.g. a 'Cover transparent' state for a drawing view or a review. Actions: " +
                    "'list' (per configuration; the first is the active one), 'add', 'activate', 'rename', 'delete', " +
                    "'set_components' (assembly: hide/show, transparency and display mode of components in one display state, " +
                    "the active one by default, without activating it).";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    "action", S.Str("What to do.", "list", "add", "activate", "rename", "delete", "set_components"),
                    "name", S.Str("Display state name (add / activate / rename / delete; set_components: the state to change, default the active one)."),
                    "new_name", S.Str("rename: the new name."),
                    "configuration", S.Str("The configuration whose display states these are (default the active one)."),
                    "activate", S.Bool("add: make the new state active (default false - the current one stays)."),
                    "components", S.Arr(S.Str(""), "set_components: component instance names, e.g. ['Cover-1']."),
                    "hidden", S.Bool("set_components: hide (true) or show (false)."),
                    "transparent", S.Bool("set_components: transparent (true) or opaque (false)."),
                    "display_mode", S.Str("set_components: display mode.", Modes.Keys.ToArray<string>()));
            }
        }

        /// <summary>
        /// A missing action is rated Read here, because it falls back to "list". Only "delete"
        /// counts as Destructive, and every other value, unknown ones included, counts as Modify.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx, Args args)
        {
            string action = args.Str("action", "list");
            if (action == "list") return ToolRisk.Read;
            if (action == "delete") return ToolRisk.Destructive;
            return ToolRisk.Modify;
        }

        /// <summary>
        /// The keys are the only display_mode names accepted, and the schema offers them as its
        /// choices. The numbers are handed unchanged to set_DisplayMode.
        /// </summary>
        private static readonly Dictionary<string, int> Modes = new Dictionary<string, int>
        {
            {"wireframe", 0},
            {"hidden_lines_visible", 1},
            {"hidden_lines_removed", 2},
            {"shaded", 3},
            {"shaded_with_edges", 7},
            {"default", 8},
        };

        /// <summary>
        /// A null result from GetDisplayStates becomes an empty list, and null or empty names are
        /// dropped, so callers can take FirstOrDefault without a null check.
        /// </summary>
        private static List<string> States(Configuration cfg)
        {
            return (cfg.GetDisplayStates() as object[] ?? new object[0])
                .Select(Convert.ToString).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            // Drawings are rejected before any configuration lookup, since the rest of the method
            // needs a part or assembly configuration.
            if (doc is DrawingDoc) throw new ToolException("Display states belong to parts and assemblies; a drawing view picks one with drawing_view.");
            Configuration cfg = a.Has("configuration") ? Configs.Get(doc, a.Str("configuration"))
                                                        : (Configuration)doc.ConfigurationManager.ActiveConfiguration;
            string action = a.ReqStr("action");
            List<string> states = States(cfg);
            // Matches a name without regard to case and returns the spelling stored in the model.
            // For example, "cover" finds "Cover". A miss throws and lists the states that do
            // exist.
            Func<string, string> Exact = q => states.FirstOrDefault(s => string.Equals(s, q, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolException("Display state '" + q + "' not found in '" + cfg.Name + "'. Display states: "
                                           + string.Join(", ", states) + ".");
            // Reads the states again on each call, because `states` still holds the names from
            // before the action ran.
            Func<Dictionary<string, object>> Now = () =>
            {
                List<string> now = States(cfg);
                return new Dictionary<string, object> {
                    { "configuration", cfg.Name }, { "active", now.FirstOrDefault() }, { "display_states", now },
                };
            };
            if (action == "list")
            {
                List<object> rows = new List<object>();
                // Unlike the other actions, list covers every configuration of the document and
                // ignores the configuration argument. Names that give no configuration are
                // skipped.
                foreach (string n in Configs.Names(doc))
                {
                    Configuration c = doc.GetConfigurationByName(n) as Configuration;
                    if (c == null) continue;
                    List<string> l = States(c);
                    rows.Add(new Dictionary<string, object> { { "configuration", n }, { "active", l.FirstOrDefault() }, { "display_states", l } });
                }
                bool linked = false;
                // If reading the link flag throws, the exception is swallowed and the report shows
                // false.
                try { linked = doc.ConfigurationManager.LinkDisplayStatesToConfigurations; } catch { }
                return ToolResult.Data(new Dictionary<string, object> {
                    { "active_configuration", Configs.Active(doc) }, { "linked_to_configurations", linked }, { "configurations", rows },
                });
            }
            if (action == "add")
            {
                string name = a.ReqStr("name");
                // The duplicate check ignores case, so "cover" is refused when "Cover" exists.
                if (states.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))) throw new ToolException("'" + name + "' already exists in '" + cfg.Name + "'.");
                string original = states.FirstOrDefault();
                if (!cfg.CreateDisplayState(name)) throw new ToolException("SOLIDWORKS could not add the display state '" + name + "'.");
                // If creating the state changed which state comes first, the old active one is
                // applied again unless activate was asked for. For example, with ["Default"] and
                // add "Review", if the list then begins with "Review", "Default" is reapplied.
                // With no earlier state there is nothing to restore.
                if (!a.Bool("activate") && original != null && States(cfg).FirstOrDefault() != original) cfg.ApplyDisplayState(original);
                Dictionary<string, object> added = Now();
                added["added"] = name;
                added["next"] = "Change how components look in it with set_components (name: '" + name + "').";
                return ToolResult.Data(added);
            }
            if (action == "activate")
            {
                string name = Exact(a.ReqStr("name"));
                // The display state belongs to cfg, so that configuration is shown first when
                // another one is active. Otherwise the state would be applied to a configuration
                // that is not on screen.
                if (!string.Equals(Configs.Active(doc), cfg.Name, StringComparison.OrdinalIgnoreCase)) doc.ShowConfiguration2(cfg.Name);
                if (!cfg.ApplyDisplayState(name)) throw new ToolException("SOLIDWORKS could not activate '" + name + "'.");
                doc.GraphicsRedraw2();
                return ToolResult.Data(Now());
            }
            if (action == "rename")
            {
                string from = Exact(a.ReqStr("name"));
                string to = a.ReqStr("new_name");
                if (!cfg.RenameDisplayState(from, to)) throw new ToolException("SOLIDWORKS could not rename '" + from + "' to '" + to + "'.");
                Dictionary<string, object> renamed = Now();
                renamed["renamed"] = from; renamed["to"] = to;
                return ToolResult.Data(renamed);
            }
            if (action == "delete")
            {
                string name = Exact(a.ReqStr("name"));
                // These checks come after Exact, so an unknown name fails first. The last
                // remaining state and the active state are both refused before SOLIDWORKS is
                // called.
                if (states.Count <= 1) throw new ToolException("A configuration keeps at least one display state.");
                if (string.Equals(states.FirstOrDefault(), name, StringComparison.OrdinalIgnoreCase))
                    throw new ToolException("'" + name + "' is the active display state. Activate another one first.");
                if (!cfg.DeleteDisplayState(name)) throw new ToolException("SOLIDWORKS could not delete '" + name + "'.");
                Dictionary<string, object> deleted = Now();
                deleted["deleted"] = name;
                return ToolResult.Data(deleted);
            }
            if (action == "set_components")
                return SetComponents(ctx, doc, cfg, a, a.Has("name") ? Exact(a.Str("name")) : states.FirstOrDefault());
            throw new ToolException("Unknown action '" + action + "'.");
        }

        private ToolResult SetComponents(ToolContext ctx, ModelDoc2 doc, Configuration cfg, Args a, string state)
        {
            if (!(doc is AssemblyDoc)) throw new ToolException("set_components is for an assembly. In a part, colour faces or bodies with set_appearance.");
            if (state == null) throw new ToolException("No display state found.");
            List<string> names = a.StrList("components");
            if (names.Count == 0) throw new ToolException("Give 'components': ['Cover-1', ...].");
            if (!a.Has("hidden") && !a.Has("transparent") && !a.Has("display_mode")) throw new ToolException("Give hidden, transparent and/or display_mode.");
            // All names are resolved before anything changes, so a single unknown component stops
            // the call with the model untouched.
            List<Component2> comps = names.Select(n => Configs.ComponentOrNull(doc, n)
                ?? throw new ToolException("Component '" + n + "' not found. Use list_components.")).ToList();
            // The state options take an array of names, and this one-element array limits every
            // change to the chosen state without activating it.
            string[] one = new[] { state };
            List<object> changed = new List<object>();
            List<string> problems = new List<string>();
            foreach (Component2 c in comps)
            {
                Dictionary<string, object> row = new Dictionary<string, object> { { "component", c.Name2 } };
                if (a.Has("hidden"))
                {
                    bool hide = a.Bool("hidden", true);
                    // A false return is recorded in problems rather than thrown, so the remaining
                    // components are still processed. The row then has no "hidden" key.
                    if (c.SetVisibilityInAsmDisplayStates(hide ? (int)swComponentVisibilityState_e.swComponentHidden : (int)swComponentVisibilityState_e.swComponentVisible,
                                                          (int)swDisplayStateOpts_e.swSpecifyDisplayState, one))
                        row["hidden"] = hide;
                    else problems.Add(c.Name2 + ": visibility not changed");
                }
                if (a.Has("transparent") || a.Has("display_mode"))
                {
                    // A new settings object is built for each component and aimed at that one
                    // component in the chosen state, for the transparency and display-mode setters
                    // below.
                    DisplayStateSetting opts = (DisplayStateSetting)doc.Extension.GetDisplayStateSetting((int)swDisplayStateOpts_e.swSpecifyDisplayState);
                    opts.Option = (int)swDisplayStateOpts_e.swSpecifyDisplayState;
                    opts.Names = one;
                    opts.Entities = new Component2[] { c };
                    if (a.Has("transparent"))
                    {
                        // Exceptions from the setter are collected per component. "transparent"
                        // goes into the row only when the call returns normally.
                        try { doc.Extension.set_Transparency(opts, new[] { a.Bool("transparent", true) ? 0 : 1 }); row["transparent"] = a.Bool("transparent", true); }
                        catch (Exception ex) { problems.Add(c.Name2 + ": transparency not changed (" + ex.Message + ")"); }
                    }
                    if (a.Has("display_mode"))
                    {
                        int mode;
                        // An unknown mode name throws here. Any hidden or transparency change
                        // already made to this component, or to earlier ones, is not undone.
                        if (!Modes.TryGetValue(a.Str("display_mode"), out mode))
                            throw new ToolException("display_mode is one of " + string.Join(", ", Modes.Keys) + ".");
                        try { doc.Extension.set_DisplayMode(opts, new[] { mode }); row["display_mode"] = a.Str("display_mode"); }
                        catch (Exception ex) { problems.Add(c.Name2 + ": display mode not changed (" + ex.Message + ")"); }
                    }
                }
                // A row is added for each component even when every change failed. In that case it
                // holds only the component name, and the reasons are in problems.
                changed.Add(row);
            }
            doc.GraphicsRedraw2();
            // The active state is read again to show whether the edited state is the one on
            // screen, since set_components can change a state that is not active.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "configuration", cfg.Name }, { "display_state", state }, { "changed", changed },
                { "active_display_state", States(cfg).FirstOrDefault() },
            };
            // problems is added only when some change failed, so callers can check for the key.
            if (problems.Count > 0) data["problems"] = problems;
            return ToolResult.Data(data);
        }
    }
}
