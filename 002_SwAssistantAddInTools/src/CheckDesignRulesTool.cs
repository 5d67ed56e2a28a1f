/*
 * Checks the design rules stored with a part or assembly against its current geometry and tallies
 * the outcome per status. Execute resolves the target document, replacing a drawing by its
 * referenced model unless a document was named explicitly. It then reads the stored rules and runs
 * each selected one through a single RuleChecker built with a clamped time budget and a per-rule
 * item limit. A failure while checking one rule is recorded as an "error" entry, so the remaining
 * rules are still checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Check a part's or assembly's standing design_rules against the model as
    /// it is now: wall thickness, draft, undercuts, rounds, mass, overall box,
    /// material, clearance, interference. Each rule reports pass / fail /
    /// manual with the measured value and the offending faces (ids for
    /// find_entities / point_at) so the model can fix it and re-check.
    /// </summary>
    internal sealed class CheckDesignRulesTool : ReadTool
    {
        public override string Name { get { return "check_design_rules"; } }
        public override string Description
        {
            get
            {
                return "Checks the document's standing design rules (design_rules) against the model as it is now: each " +
                       "rule pass / fail / manual with the measured value and the offending faces/edges (ids for find_entities, " +
                       "point_at, measure) and features. Geometry: wall thickness from opposite planar faces of a body that " +
                       "overlap, boss-hole walls, hole-to-face and hole-to-hole ligaments; draft and undercuts from face normals " +
                       "along the pull (rays for undercuts); rounds from cylindrical/toroidal faces and sharp concave edges; " +
                       "mass, overall box, material, component clearance and interference in assemblies. Large models are " +
                       "sampled - the result says so.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("ids", S.Arr(S.Str("Rule id"), "Only these rules (default all).")),
                    ("max_items", S.Int("Offending entities listed per rule (default 8).")),
                    ("seconds", S.Num("Time budget for the geometry (default 25 s); past it the rules say what they did not look at.")),
                    ("document", S.Str("Title of an open part/assembly (default: active; a drawing checks its model).")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 m = Props.DocByTitleOrActive(ctx, a);
            var drw = m as DrawingDoc;
            // A drawing is swapped for its model only when no document argument was given; an
            // explicitly named drawing stays the target.
            if (drw != null && !a.Has("document"))
            {
                // The null-conditional means a failed lookup and an unloaded model both end in the
                // same error.
                ModelDoc2 mdl = Dwg.Find(drw, null)?.ReferencedDocument;
                if (mdl == null) throw new ToolException("The drawing's model is not loaded.");
                m = mdl;
            }
            // Timing starts before the rules are read, so the reported seconds cover reading and
            // checking, rounded to 0.1 s.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var rules = DesignRules.Read(m);
            // An empty set means no filter, so every rule is checked; matching ignores case.
            var ids = new HashSet<string>(a.StrList("ids"), StringComparer.OrdinalIgnoreCase);
            var results = new List<Dictionary<string, object>>();
            // The seconds argument is clamped to 2..120: 0.5 becomes 2, 300 becomes 120, and a
            // missing value gives 25.
            var checker = new RuleChecker(ctx, m, a.Int("max_items", 8),
                TimeSpan.FromSeconds(Math.Max(2, Math.Min(120, a.Num("seconds", 25)))));
            foreach (var r in rules)
            {
                var rule = new Args(r);
                // A rule without an id compares as "", so it is skipped whenever an ids filter is
                // given.
                if (ids.Count > 0 && !ids.Contains(rule.Str("id", ""))) continue;
                // A ToolException message is passed through as is, while other exceptions are
                // prefixed; both give status "error".
                try { results.Add(checker.Check(rule)); }
                catch (ToolException ex) { results.Add(RuleChecker.Result(rule, "error", ex.Message, null)); }
                catch (Exception ex) { results.Add(RuleChecker.Result(rule, "error", "could not be checked: " + ex.Message, null)); }
            }
            // rule_count is the stored total, including rules skipped by the ids filter, so the
            // four status counts can add up to less.
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "document", m.GetTitle() },
                { "rule_count", rules.Count },
                { "passed", results.Count(x => Status(x) == "pass") },
                { "failed", results.Count(x => Status(x) == "fail") },
                { "manual", results.Count(x => Status(x) == "manual") },
                { "errors", results.Count(x => Status(x) == "error") },
                { "results", results },
                { "seconds", Math.Round(sw.Elapsed.TotalSeconds, 1) }
            });
        }
        /// <summary>
        /// Reads a result's status as text for the tallies above.
        /// </summary>
        internal static string Status(Dictionary<string, object> x) { return Convert.ToString(x["status"]); }
    }
}
