/*
 * Lists, adds or replaces, removes or clears the design rules stored with a part or assembly.
 * Execute loads the full rule list, changes it in memory and writes the whole list back, so every
 * edit rewrites the complete set. For set, each incoming rule has its kind checked and its
 * required fields validated by Validate. It is then matched against existing rules to decide
 * between replacing and appending, given an id from NextId when new, and stamped with the date.
 * Any action other than set, remove or clear falls through to the listing at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Read and edit the standing design rules (stored in the document, see
    /// DesignRules). The rule schema is documented by this tool's Description.
    /// </summary>
    internal sealed class DesignRulesTool : SwTool
    {
        public override string Name { get { return "design_rules"; } }
        public override string Description
        {
            get
            {
                return "The part's or assembly's STANDING design rules - requirements that must stay true through every " +
                       "later change (SydaVik checks them after each change and reports a broken one). Stored in the " +
                       "document itself (custom property SYDAVIK_RULES), so they travel with the file. " +
                       "action: 'list' | 'set' (add or replace - a rule of the same kind and component is replaced) | " +
                       "'remove' (by id) | 'clear'. Kinds: min_wall_mm (value), min_draft_deg (value, pull [x,y,z], two_sided), " +
                       "no_undercuts (pull, two_sided; one-sided = reachable from +pull only, e.g. 3-axis milling from the top), " +
                       "min_inner_radius_mm (value; tool_axis to check only corners parallel to a milling axis; include_sharp default true), " +
                       "min_outer_radius_mm, max_mass_g, min_hole_edge_distance_mm (value mm, or times_diameter), " +
                       "min_clearance_mm (assembly: components [names] or pairs [[a,b]]; default every pair not mated together), " +
                       "no_interference (assembly, optional components), max_overall_mm (values [x,y,z], any_orientation), " +
                       "material (material - a name or part of it), manual (text: a rule only judgement can check - kept and shown). " +
                       "In an assembly a part rule takes component (instance name) - else it applies to every part; pull directions are in the part's own coordinates. Lengths mm, angles degrees.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    ("action", S.Str("What to do.", "list", "set", "remove", "clear")),
                    ("rules", S.Arr(S.Obj(new[] { "kind" },
                        ("kind", S.Str("Rule kind.", DesignRules.Kinds)),
                        ("value", S.Num("The limit (mm, degrees or grams by kind).")),
                        ("values", S.Vec3("max_overall_mm: [x,y,z] limits.")),
                        ("pull", S.Vec3("Draft/undercut pull direction (default [0,1,0], up in SOLIDWORKS).")),
                        ("two_sided", S.Bool("Draft/undercut: the mould opens both ways along the pull (default true).")),
                        ("tool_axis", S.Vec3("min_inner_radius_mm: check only corners parallel to this milling axis.")),
                        ("include_sharp", S.Bool("min_inner_radius_mm: sharp concave edges count as radius 0 (default true).")),
                        ("times_diameter", S.Num("min_hole_edge_distance_mm: the limit as a multiple of the hole diameter (axis to edge).")),
                        ("component", S.Str("Assembly: the component instance the rule is for.")),
                        ("components", S.Arr(S.Str("Component instance"), "Clearance / interference: the components concerned.")),
                        ("pairs", S.Arr(S.Arr(S.Str("Component"), "Two components"), "Clearance: explicit component pairs.")),
                        ("any_orientation", S.Bool("max_overall_mm: compare sorted sizes (the part may be turned).")),
                        ("material", S.Str("material: the required material (name or part of it).")),
                        ("text", S.Str("manual: the rule in words; for other kinds, why the rule exists.")),
                        ("id", S.Str("Replace the rule with this id."))), "set: the rules to add or replace.")),
                    ("ids", S.Arr(S.Str("Rule id"), "remove: rule ids (R1, R2...).")),
                    ("document", S.Str("Title of an open part/assembly (default: active).")));
            }
        }
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Anything but "list" is rated Modify, including unknown actions that in fact only
            // list.
            return a.Str("action") == "list" ? ToolRisk.Read : ToolRisk.Modify;
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 m = Props.DocByTitleOrActive(ctx, a);
            // Drawings are refused outright here, whereas the checking tool follows a drawing to
            // its model.
            if (m is DrawingDoc)
                throw new ToolException("Design rules belong to the part or assembly, not the drawing: pass document (the model's title).");
            var rules = DesignRules.Read(m);
            var act = a.ReqStr("action");

            if (act == "set")
            {
                var added = new List<string>();
                foreach (Args r in a.Objects("rules"))
                {
                    string kind = r.ReqStr("kind");
                    // Unknown kinds fail before Validate runs. Any throw inside this loop happens
                    // before Write, so rules processed earlier in the same call are not saved
                    // either.
                    if (!DesignRules.Kinds.Contains(kind)) throw new ToolException("Unknown rule kind '" + kind + "'.");
                    Validate(kind, r);
                    // Null-valued keys are dropped so the stored rule holds only the fields
                    // actually given.
                    var rule = r.Raw.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
                    // With an id, the rule replaces the one bearing that id (case-sensitive).
                    // Without one, a non-manual rule replaces an existing rule only when kind,
                    // component and the JSON form of components all match. Manual rules are always
                    // appended. Example: setting min_wall_mm with value 2 while R3 is min_wall_mm
                    // without a component replaces R3.
                    int existing = rules.FindIndex(x => r.Has("id")
                        ? object.Equals(DesignRules.Val(x, "id"), r.Str("id"))
                        : (kind != "manual" && object.Equals(DesignRules.Val(x, "kind"), kind)
                            && object.Equals(DesignRules.Val(x, "component"), r.Str("component"))
                            && object.Equals(Json.Serialize(DesignRules.Val(x, "components")), Json.Serialize(DesignRules.Val(rule, "components")))));
                    // A replacement keeps the old id. When an id is given but not found, the rule
                    // is appended and its id is overwritten by NextId. New rules join the list at
                    // once, so later rules in the same call can match them.
                    if (existing >= 0) { rule["id"] = rules[existing]["id"]; rules[existing] = rule; }
                    else { rule["id"] = NextId(rules); rules.Add(rule); }
                    // The stamp is the local date in a fixed yyyy-MM-dd form, independent of the
                    // user's culture.
                    rule["set"] = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    added.Add(rule["id"] + ": " + DesignRules.Phrase(new Args(rule)));
                }
                // A missing or empty rules array ends here, before anything is written.
                if (added.Count == 0) throw new ToolException("Pass rules to set.");
                DesignRules.Write(m, rules);
                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "document", m.GetTitle() }, { "set", added }, { "rule_count", rules.Count },
                    { "next", "check_design_rules now shows whether the model meets them; SydaVik re-checks after each change." }
                });
            }
            if (act == "remove")
            {
                // Ids match ignoring case, and unknown ids are ignored. The list is written back
                // even when nothing was removed, and removed then reports 0.
                var ids = new HashSet<string>(a.StrList("ids"), StringComparer.OrdinalIgnoreCase);
                int before = rules.Count;
                rules.RemoveAll(x => ids.Contains(Convert.ToString(DesignRules.Val(x, "id"))));
                DesignRules.Write(m, rules);
                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "document", m.GetTitle() }, { "removed", before - rules.Count }, { "rule_count", rules.Count }
                });
            }
            if (act == "clear")
            {
                // The count of removed rules comes from the list read before clearing.
                DesignRules.Write(m, new List<Dictionary<string, object>>());
                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "document", m.GetTitle() }, { "removed", rules.Count }, { "rule_count", 0 }
                });
            }
            // Each entry carries the id, a readable phrase and the raw stored definition.
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "document", m.GetTitle() }, { "rule_count", rules.Count },
                { "rules", rules.Select(x => new Dictionary<string, object> { { "id", DesignRules.Val(x, "id") }, { "rule", DesignRules.Phrase(new Args(x)) }, { "definition", x } }).ToList() }
            });
        }
        /// <summary>
        /// A value is required for every *_mm kind except max_overall_mm and
        /// min_hole_edge_distance_mm, and also for min_draft_deg and max_mass_g. So min_wall_mm
        /// without a value fails, while no_undercuts or no_interference need no fields here.
        /// </summary>
        static void Validate(string kind, Args r)
        {
            if ((kind.EndsWith("_mm") && kind != "max_overall_mm" && kind != "min_hole_edge_distance_mm")
                || kind == "min_draft_deg" || kind == "max_mass_g")
                if (!r.Has("value")) throw new ToolException(kind + " needs value.");
            // Either the absolute limit or the diameter multiple is enough for this kind.
            if (kind == "min_hole_edge_distance_mm" && !r.Has("value") && !r.Has("times_diameter"))
                throw new ToolException("min_hole_edge_distance_mm needs value or times_diameter.");
            // values must hold exactly three numbers, one per axis.
            if (kind == "max_overall_mm") { var v = r.Vec("values"); if (v == null || v.Length != 3) throw new ToolException("max_overall_mm needs values [x,y,z]."); }
            // Only a missing material is refused here; an empty string passes, unlike the
            // whitespace check for manual text.
            if (kind == "material" && r.Str("material") == null) throw new ToolException("material needs material.");
            if (kind == "manual" && string.IsNullOrWhiteSpace(r.Str("text"))) throw new ToolException("manual needs text.");
        }
        /// <summary>
        /// Finds the highest number after a leading uppercase "R" and adds one. For ids R1, R4 and
        /// Rx, Rx counts as 0, so the result is R5. An empty list gives R1. Gaps are never reused,
        /// and ids such as "r2" are ignored.
        /// </summary>
        static string NextId(List<Dictionary<string, object>> rules)
        {
            int max = rules.Select(x => Convert.ToString(DesignRules.Val(x, "id")) ?? "")
                .Where(x => x.StartsWith("R")).Select(x => { int n; return int.TryParse(x.Substring(1), out n) ? n : 0; }).DefaultIfEmpty(0).Max();
            return "R" + (max + 1);
        }
    }
}
