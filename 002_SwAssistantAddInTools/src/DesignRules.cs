/*
 * Keeps a document's design rules as JSON in its document-level custom properties and turns single
 * rules into short readable phrases. Read fetches the main property; when it holds a "@parts:N"
 * marker, Read joins the numbered properties 1 to N before parsing, and then keeps the object
 * entries of "rules". Write first removes old numbered parts and stores the whole JSON under the
 * main property. It splits the JSON into 240-character parts only when reading it back does not
 * return the same text. Phrase, Pull and Vec format a rule's kind, value, pull direction and
 * component for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sw = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>The document's design rules: named constraints ("min wall 2mm",
    /// "no undercuts along the pull axis", "min mass", ...) living in the document
    /// as JSON in its custom properties (split into numbered parts when too long),
    /// so the check survives exactly as long as the file and travels with it.</summary>
    internal static class DesignRules
    {
        internal const string Property = "SYDAVIK_RULES";
        /// <summary>
        /// Maximum characters per numbered part when the JSON has to be split.
        /// </summary>
        private const int Part = 240;

        /// <summary>
        /// Null-tolerant lookup: returns null both for a null dictionary and for a missing key.
        /// </summary>
        internal static object Val(this Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }
        /// <summary>
        /// The empty configuration name gives the document-level custom properties, not those of
        /// one configuration.
        /// </summary>
        private static CustomPropertyManager Pm(Sw.ModelDoc2 doc)
        {
            return doc.Extension.CustomPropertyManager[""];
        }
        /// <summary>
        /// Takes the value as entered (the raw output, with cached values turned off) rather than
        /// the resolved one; a failing call or a null value reads as "", so a missing property
        /// looks the same as an empty one.
        /// </summary>
        private static string Get(Sw.ModelDoc2 doc, string name)
        {
            try { bool rs, ev; string raw, val; Pm(doc).Get6(name, false, out raw, out val, out rs, out ev); return raw ?? ""; }
            catch { return ""; }
        }

        internal static List<Dictionary<string, object>> Read(Sw.ModelDoc2 doc)
        {
            var text = Get(doc, Property);
            int n;
            // Substring(7) skips the seven characters of "@parts:". For example, "@parts:3"
            // concatenates the _1, _2 and _3 properties in that order. A marker whose count does
            // not parse is left as it is and then fails as JSON below.
            if (text.StartsWith("@parts:", StringComparison.Ordinal) && int.TryParse(text.Substring(7), out n))
            {
                text = string.Concat(Enumerable.Range(1, n).Select(i => Get(doc, Property + "_" + i)));
            }
            // An absent or blank property means no rules, not an error.
            if (string.IsNullOrWhiteSpace(text)) return new List<Dictionary<string, object>>();
            try
            {
                object r;
                // Only entries of "rules" that are JSON objects are kept; a missing "rules" key,
                // or one that holds no objects, gives an empty list.
                return (Json.ParseObject(text).TryGetValue("rules", out r)
                    ? (r as System.Collections.IEnumerable)?.OfType<Dictionary<string, object>>().ToList()
                    : null) ?? new List<Dictionary<string, object>>();
            }
            catch { throw new ToolException("The document's " + Property + " property is not valid JSON - fix or clear it (design_rules action=clear)."); }
        }

        /// <summary>
        /// Order matters: stale parts are deleted first, so a shorter rule set never keeps trailing
        /// parts from an earlier write. An empty list also deletes the main property, which Read
        /// then treats as no rules.
        /// </summary>
        internal static void Write(Sw.ModelDoc2 doc, List<Dictionary<string, object>> rules)
        {
            var pm = Pm(doc);
            foreach (var name in ((pm.GetNames() as object[] ?? new object[0]).Select(Convert.ToString))
                .Where(x => x.StartsWith(Property + "_", StringComparison.Ordinal)).ToList())
            {
                pm.Delete2(name);
            }
            if (rules.Count == 0)
            {
                pm.Delete2(Property);
                return;
            }
            // The "rules" key here is the one Read looks up; "version" is written as 1.
            var json = Json.Serialize(new Dictionary<string, object> { ["version"] = 1, ["rules"] = rules });
            pm.Add3(Property, (int)swCustomInfoType_e.swCustomInfoText, json, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // Read back: if SOLIDWORKS kept the whole value, one property is enough and no parts
            // are written.
            if (Get(doc, Property) == json) return;
            // Ceiling division. For example, 600 characters give (600+239)/240 = 3 parts, of 240,
            // 240 and 120 characters.
            var parts = Enumerable.Range(0, (json.Length + Part - 1) / Part)
                .Select(i => json.Substring(i * Part, Math.Min(Part, json.Length - i * Part))).ToList();
            for (int i = 0; i < parts.Count; i++)
            {
                pm.Add3(Property + "_" + (i + 1), (int)swCustomInfoType_e.swCustomInfoText, parts[i], (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
            // The marker replaces the full JSON only after all parts exist.
            pm.Add3(Property, (int)swCustomInfoType_e.swCustomInfoText, "@parts:" + parts.Count, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // Checks the round trip by reassembling the parts the same way Read does; a mismatch
            // throws instead of leaving rules that would read differently.
            if (string.Concat(Enumerable.Range(1, parts.Count).Select(i => Get(doc, Property + "_" + i))) != json)
            {
                throw new ToolException("SOLIDWORKS did not keep the rules in the document's custom properties.");
            }
        }

        /// <summary>
        /// Picks the wording from the rule's kind. Numbers print in invariant culture with at most
        /// three decimals, and a "component" is added in parentheses for the kinds that use it. For
        /// example, min_wall_mm with value 2 and component "lid" gives "min_wall 2 mm (lid)".
        /// </summary>
        internal static string Phrase(Args r)
        {
            string N(double x) { return x.ToString("0.###", CultureInfo.InvariantCulture); }
            var kind = r.Str("kind", "?");
            double value = r.Num("value", double.NaN);
            var who = r.Str("component", null) is { } c ? " (" + c + ")" : "";
            switch (kind)
            {
                case "min_wall_mm":
                    return "min_wall " + N(value) + " mm" + who;
                case "min_draft_deg":
                    // two_sided defaults to true and puts ± before the direction; the direction is
                    // the normalised pull, so pull [0,0,2] shows as "±[0,0,1]".
                    return "min_draft " + N(value) + "° along " + (r.Bool("two_sided", true) ? "±" : "") + Vec(Pull(r)) + who;
                case "no_undercuts":
                    return "no_undercuts along " + (r.Bool("two_sided", true) ? "±" : "") + Vec(Pull(r)) + who;
                case "min_inner_radius_mm":
                    return "min_inner_radius " + N(value) + " mm" + who;
                case "min_outer_radius_mm":
                    return "min_outer_radius " + N(value) + " mm" + who;
                case "max_mass_g":
                    return "max_mass " + N(value) + " g";
                case "min_hole_edge_distance_mm":
                    // With times_diameter the distance is phrased as a multiple of the hole
                    // diameter: 1.5 gives "1.5×D".
                    return r.Has("times_diameter") ? "min_hole_edge_distance " + N(r.Num("times_diameter", 1)) + "×D" + who
                        : "min_hole_edge_distance " + N(value) + " mm" + who;
                case "min_clearance_mm":
                    return "min_clearance " + N(value) + " mm";
                case "no_interference":
                    return "no_interference";
                case "max_overall_mm":
                    return "max_overall " + string.Join("×", (r.Vec("values", null) ?? new double[0]).Select(N)) + " mm";
                case "material":
                    return "material '" + (r.Str("material", null) ?? r.Str("text", null)) + "'" + who;
                default:
                    // Every other kind, "manual" included, shows its free text.
                    return "manual: " + r.Str("text", null);
            }
        }
        /// <summary>
        /// Returns the unit pull direction, with +Y used when the pull is absent or its length is
        /// below 1e-9. For example, [3,4,0] becomes [0.6,0.8,0].
        /// </summary>
        internal static double[] Pull(Args r)
        {
            var v = r.Vec("pull", null) ?? new[] { 0.0, 1, 0 };
            var len = Math.Sqrt(v.Sum(x => x * x));
            return len < 1e-9 ? new[] { 0.0, 1, 0 } : v.Select(x => x / len).ToArray();
        }
        /// <summary>
        /// Rounds each component to three decimals for display only.
        /// </summary>
        internal static string Vec(double[] v) { return "[" + string.Join(",", v.Select(x => Math.Round(x, 3).ToString(CultureInfo.InvariantCulture))) + "]"; }
        internal static readonly string[] Kinds = new[] { "min_wall_mm", "min_draft_deg", "no_undercuts", "min_inner_radius_mm", "min_outer_radius_mm", "max_mass_g", "min_hole_edge_distance_mm", "min_clearance_mm", "no_interference", "max_overall_mm", "material", "manual" };
    }
}
