/*
 * Turns a failed tool call's error message into suggested follow-up calls, each a dictionary of
 * call, with and why. For tests the message with case-insensitive substring checks in a fixed
 * order and takes only the first branch that fits, though some branches add two steps. Some steps
 * copy the caller's arguments and adjust them: fillet, chamfer or shell sizes are halved, the
 * pattern direction is flipped, or a save gets a new name. Entity lookups can also name the active
 * drawing's model file. Append then attaches the steps to the original message as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// A failed call's message says why but not what now. Every message whose
    /// next call can be NAMED - a listing tool, arguments copied from the
    /// caller, a halved size - gets that call appended.
    /// </summary>
    internal static class NextSteps
    {
        private static Dictionary<string, object> Step(string tool, object arguments, string why)
        {
            // A null argument object becomes an empty dictionary, so "with" always serializes as
            // an object.
            return new Dictionary<string, object> { { "call", tool }, { "with", arguments ?? new Dictionary<string, object>() }, { "why", why } };
        }

        private static Dictionary<string, object> Args(params (string, object)[] kv)
        {
            // ToDictionary throws on a repeated name, so each call passes distinct names.
            return kv.ToDictionary(x => x.Item1, x => x.Item2);
        }

        // call is the name actually sent (after aliasing), arguments the object
        // the caller sent - steps copy from them where that is the repair.
        internal static List<Dictionary<string, object>> For(string tool, Dictionary<string, object> arguments, string message, ISldWorks app)
        {
            var steps = new List<Dictionary<string, object>>();
            // A null message is searched as empty, so no branch matches and no steps are returned.
            string m = message ?? "";
            Func<string, bool> Has = w => m.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            // A null argument object is treated as empty, so later lookups and copies need no null
            // checks.
            var a = arguments ?? new Dictionary<string, object>();
            string doc = null;
            // When the active document is a drawing, doc gets the file name of the first model it
            // references, so entity lookups target that model. Any failure here leaves doc null.
            try { ModelDoc2 cur = app?.ActiveDoc as ModelDoc2; if (cur is DrawingDoc) doc = System.IO.Path.GetFileName(DrawingRef.Models((DrawingDoc)cur).FirstOrDefault() ?? ""); }
            catch { }

            // The order of this else-if chain matters: a message that matches several patterns
            // gets only the steps of the first matching branch.
            if (Has("Unknown entity id") || Has("no longer exists in the model") || Has("Refresh entity IDs") || Has("is not a face") || Has("is not an edge"))
            {
                // The kind is edge when the message mentions an edge, unless it is the "is not a
                // face" error. For example, "id 7 is not a face" asks for faces and "id 3 is not
                // an edge" asks for edges.
                string kind = Has("edge") && !Has("is not a face") ? "edge" : "face";
                // The document argument is added only when a drawing's model file name was found.
                steps.Add(Step("find_entities", string.IsNullOrEmpty(doc) ? Args(("kind", kind)) : Args(("kind", kind), ("document", doc)),
                          "entity ids belong to one model state - take the current ids, then repeat this call with them"));
            }
            else if (Has("No face matches") || Has("No planar face matches") || Has("No edge matches"))
                steps.Add(Step("find_entities", Args(("kind", Has("edge matches") ? "edge" : "face")),
                          "see which faces/edges exist and pick by id instead of by selector"));
            else if (Has("not found. Use get_drawing_info") || (Has("View '") && Has("not found")))
                steps.Add(Step("get_drawing_info", null, "the view names of the active drawing"));
            else if (Has("Use get_dimensions") || (Has("Dimension '") && Has("not found")))
                steps.Add(Step("get_dimensions", null, "the exact dimension names of this model"));
            else if (Has("Use get_feature_tree") || (Has("Feature '") && Has("not found")) || Has("Could not select sketch") || Has("Could not select the sketch") || Has("Could not select feature"))
                steps.Add(Step("get_feature_tree", null, "the exact feature and sketch names"));
            else if (Has("No open document") || Has("No open drawing"))
                steps.Add(Step("get_model_context", Args(("limit", 5)), "open_documents lists every open document with its title and path - then open_document(title) or open_document(path)"));
            else if (Has("No document is open"))
                steps.Add(Step("new_document", Args(("type", "part")), "nothing is open: start the part (or open_document with a path)"));
            else if (Has("is not a drawing"))
                steps.Add(Step("get_model_context", Args(("limit", 5)), "find the drawing's title in open_documents, then open_document(title) to make it active"));
            else if (Has("is not a part") || Has("works in a part") || Has("built in a part") || Has("needs an assembly") || Has("is not an assembly"))
                steps.Add(Step("get_model_context", Args(("limit", 5)), "find the right document's title in open_documents, then open_document(title) to make it active"));
            else if (Has("never been saved - provide file_name") || Has("Save the part/assembly first") || Has("Save the model before"))
            {
                string title = null;
                // Takes the active document's title without its extension. Any failure, or no
                // active model, leaves the title null or empty.
                try { title = System.IO.Path.GetFileNameWithoutExtension((app as ISldWorks)?.ActiveDoc is ModelDoc2 ad ? ad.GetTitle() : ""); } catch { }
                // A missing title, or one shaped like Part, Assem or Draw followed by digits such
                // as "Part3", becomes a placeholder, so the suggestion never reuses such a title.
                steps.Add(Step("save_document", Args(("file_name", string.IsNullOrEmpty(title) || Regex.IsMatch(title, @"^(Part|Assem|Draw)\d+$") ? "<descriptive name>" : title)),
                          "the document has to exist as a file first"));
            }
            else if (Has("already exists") && tool == "save_document")
            {
                // Uses the caller's file_name, or a placeholder when none was sent. For example,
                // "bracket" becomes "bracket_v2".
                object n; string name = a.TryGetValue("file_name", out n) ? Convert.ToString(n) : "<name>";
                steps.Add(Step("save_document", Args(("file_name", name + "_v2")), "save under another name (overwrite=true replaces the existing file and needs the engineer's approval)"));
            }
            else if (Has("already exists") && tool == "drawing_duplicate")
                steps.Add(Step("open_document", Args(("path", "<the existing drawing's path from the message>")), "repair the existing drawing in place"));
            else if (Has("Model changed. Refresh"))
                steps.Add(Step("get_model_context", null, "the model was changed since the plan was made - take the new source_stamp and check the steps against it"));
            else if (Has("Fillet failed") || Has("Chamfer failed"))
            {
                // Copies the caller's arguments so the suggested retry repeats the same call with
                // only the sizes changed.
                var smaller = new Dictionary<string, object>(a);
                // Each of radius_mm and distance_mm that is present and parses as an
                // invariant-culture number is halved and rounded to three decimals, so 2.5 becomes
                // 1.25. A value that does not parse stays as sent.
                foreach (var key in new[] { "radius_mm", "distance_mm" }) { object n; double v; if (smaller.TryGetValue(key, out n) && double.TryParse(Convert.ToString(n, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) smaller[key] = Math.Round(v / 2, 3); }
                steps.Add(Step(tool, smaller, "half the size - the largest that fits is limited by the smallest adjacent face; or apply it to fewer edges"));
                // Offered as a second step after the smaller retry, so the caller can also check
                // edge lengths.
                steps.Add(Step("find_entities", Args(("kind", "edge")), "check which edges exist and how long they are"));
            }
            else if (Has("Shell failed"))
            {
                var smaller = new Dictionary<string, object>(a);
                object n; double v;
                // Same halving as for fillets, applied to thickness_mm only, so 3 becomes 1.5.
                // Other arguments are copied unchanged.
                if (smaller.TryGetValue("thickness_mm", out n) && double.TryParse(Convert.ToString(n, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) smaller["thickness_mm"] = Math.Round(v / 2, 3);
                steps.Add(Step(tool, smaller, "a thinner wall - the thickness must stay below the smallest inside radius; or shell before the fillets"));
            }
            else if (Has("pattern failed"))
            {
                var flip = new Dictionary<string, object>(a); object n;
                // reverse1 becomes the opposite of the sent value. Anything other than boolean
                // true, including a missing key or the string "true", counts as false, so the
                // suggestion sets true.
                flip["reverse1"] = !(a.TryGetValue("reverse1", out n) && Equals(n, true));
                // The flipped retry is offered only for linear_pattern, and other pattern tools
                // get just the edge lookup.
                if (tool == "linear_pattern") steps.Add(Step(tool, flip, "the other direction - instances must stay on the body"));
                steps.Add(Step("find_entities", Args(("kind", "edge"), ("curve", "line")), "a straight edge along the pattern direction (or a cylindrical face for the axis)"));
            }
            else if (Has("cut failed") || Has("Revolve failed") || Has("could not create the feature") || Has("check the inputs"))
                steps.Add(Step("get_feature_tree", null, "check that the sketch exists, is closed and lies where the body is; then repeat with the corrected sketch or direction"));
            else if (Has("recipe=split_body"))
            {
                object tool0;
                // Passes the caller's tool argument through when present, else a placeholder.
                steps.Add(Step("sw_command", Args(("recipe", "split_body"), ("tool", a.TryGetValue("tool", out tool0) ? tool0 : "<the cutting plane>")),
                          "the Split command with SydaVik's cursor - the API cannot do it"));
            }
            else if (Has("through its API") || Has("no API for") || Has("cannot be done through the API"))
                steps.Add(Step("sw_command", Args(("command", "<the swCommands_e name>"), ("select", new[] { "<what the command needs preselected>" })),
                          "do the command with SydaVik's cursor (then ui_action for any step it cannot do by name)"));
            else if (Has("pass model_path"))
                steps.Add(Step("get_model_context", Args(("limit", 5)), "the part's full path is in open_documents - pass it as model_path"));
            else if (Has("is not visible in view") || Has("not visible as"))
                steps.Add(Step("get_drawing_info", null, "pick a view in which the entity shows as an edge (its outline, not face-on)"));
            // A message that matches no branch returns an empty list.
            return steps;
        }

        internal static string Append(string message, List<Dictionary<string, object>> next)
        {
            // Without steps the message is returned unchanged.
            if (next == null || next.Count == 0) return message;
            // The steps follow on a new line as one JSON array.
            return message + "\nNEXT (call = the tool, with = its input): " + Json.Serialize(next);
        }
    }
}
