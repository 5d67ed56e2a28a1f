/*
 * Turns a model's engineering reading of a part into structured data and folds it into a drawing
 * spec's dimension_plan. Parse and Balance recover a JSON object from an answer that may be cut
 * off, and CacheKey and Rebind tie a reading to a survey so it can be reused when only entity ids
 * or timing moved. The plan methods change the spec's dimension_plan array in place and report
 * what they did: MergeAnalysisPlan copies analysis items in, InferOverallAxes and EnrichHoleTables
 * fill fields, DedupeCoverage drops repeats, CompleteFromSurvey adds survey-derived items and
 * SplitIntents moves unplaceable ones to intents. Prompt, RulesOfThumbFor, Card and Block produce
 * the text handed to the model, the chat and the other agents.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Engineering;

/// <summary>The engineering reading of the part (asked before feature recognition:
/// what the part IS, every functional element and how it is made, the datums,
/// and the drawing set) and the work done on its result: parse, cache, the plan
/// merger that injects the items the builder places without AI, and the prompt
/// blocks the planner and reviewer are handed and must answer to.</summary>
public static class PartAnalysis
{
    /// <summary>
    /// Mixed into every CacheKey hash, so changing this string gives every survey a new key and
    /// readings cached under an earlier value are no longer found.
    /// </summary>
    public const string Version = "2026-10-24.2";

    /// <summary>
    /// Cuts the region from the first '{' to the last '}' and tries up to three readings in turn:
    /// the region as it is, the balanced tail from the first brace to the end of the text (for an
    /// answer cut off after its last inner brace), and the balanced region. The first that parses
    /// wins and error is cleared. With no '}' after the first '{' it gives up before any balancing
    /// is tried.
    /// </summary>
    public static JsonObject? Parse(string text, out string? error)
    {
        error = null;
        var a = text.IndexOf('{');
        var b = text.LastIndexOf('}');
        if (a < 0 || b <= a) { error = "no JSON object in the answer"; return null; }
        // Lets a trailing comma or a // comment in the answer pass instead of failing the parse.
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        foreach (var span in new[] { text[a..(b + 1)], Balance(text[a..]), Balance(text[a..(b + 1)]) })
        {
            // error ??= keeps the message of the first failing span, the plain region, since the
            // later spans are only repairs of it.
            try { if (JsonNode.Parse(span, documentOptions: options) is JsonObject o) { error = null; return o; } }
            catch (JsonException e) { error ??= e.Message; }
        }
        // Reached only when all three spans threw; error then holds the first parser message.
        return null;
    }

    /// <summary>Closes unterminated strings and brackets - models cut long JSON
    /// off at the token limit; what was already answered stays usable.</summary>
    public static string Balance(string json)
    {
        // The extra 16 characters of capacity leave room for the closers appended at the end.
        var sb = new StringBuilder(json.Length + 16);
        // Holds the openers still unclosed outside strings, innermost on top; whatever remains at
        // the end is closed in reverse order. Example: {"a":[1,2, ends with the stack { [ and,
        // once the trailing comma is trimmed, becomes {"a":[1,2]}.
        var stack = new Stack<char>();
        var inString = false;
        // Set after a backslash inside a string, so the next character, even a quote, does not end
        // the string.
        var escaped = false;
        foreach (var c in json)
        {
            if (inString)
            {
                sb.Append(c);
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
            }
            else
            {
                // Only characters outside strings reach this branch, so braces and brackets inside
                // string values never touch the stack.
                if (c == '"') inString = true;
                else if (c is '{' or '[') stack.Push(c);
                else if (c is '}' or ']')
                {
                    // When a closer meets other openers above its match, those are closed first:
                    // {"a":[1} becomes {"a":[1]}.
                    var open = c == '}' ? '{' : '[';
                    // A closer whose opener is nowhere on the stack is dropped rather than copied,
                    // so it cannot unbalance the output.
                    if (!stack.Contains(open)) continue;   // a stray closer mid-prose
                    while (stack.Peek() != open) sb.Append(stack.Pop() == '{' ? '}' : ']');
                    stack.Pop();
                }
                sb.Append(c);
            }
        }
        // A string cut off right after a backslash loses that backslash, which would otherwise
        // escape the closing quote added here.
        if (inString) { if (escaped) sb.Length--; sb.Append('"'); }
        // A cut inside a cut: drop the dangling comma.
        var t = sb.ToString().TrimEnd().TrimEnd(',');
        // The trimmed text replaces the builder's contents before the remaining openers are
        // closed, so the closers follow the last real value rather than a comma or whitespace.
        sb.Clear().Append(t);
        while (stack.Count > 0) sb.Append(stack.Pop() == '{' ? '}' : ']');
        return sb.ToString();
    }

    /// <summary>
    /// Hashes the survey with every exact id value replaced by # and the top-level profile_ms
    /// removed, prefixed with Version and a bar, and keeps the first 20 hex digits (80 bits) of the
    /// SHA-256. Renumbered F/E/V ids therefore leave the key unchanged, while any changed
    /// measurement or structure gives a new one.
    /// </summary>
    public static string CacheKey(JsonObject survey)
    {
        // Timing and entity ids move between runs without moving the part.
        var clean = (JsonObject)survey.DeepClone();
        // Only the top-level profile_ms is removed here, whereas Rebind's comparison ignores that
        // key at every depth.
        clean.Remove("profile_ms");
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Version + "|" + WithoutIds(clean)!.ToJsonString()));
        // Convert.ToHexString gives uppercase hex; the 20 characters kept are 10 of the 32 hash
        // bytes.
        return Convert.ToHexString(bytes)[..20];
    }

    /// <summary>Entity ids as the model reports them: F/E/V plus digits.</summary>
    private static readonly Regex EntityId = new(@"^[FEV]\d+$");

    /// <summary>The same ids inside free text ("datum F2 - B") - a viewport view
    /// renumbers F and E on every capture, so the text of an analysis has to be
    /// rebound the way the structured fields are. The lead carries prose datums,
    /// features and open questions that name entities.</summary>
    private static readonly Regex EntityIdInText = new(@"(?<![\dØ⌀][ ]?)\b[FEV]\d+\b");

    /// <summary>Canonical roles of a part's features, in the order the card prints
    /// and the reviewer reads them (most functional first).</summary>
    public static readonly string[] Roles = { "sealing", "thermal", "locating", "fastening",
        "standard_element", "structure", "interface", "process", "motion", "cosmetic" };

    /// <summary>
    /// True only for a string value that is exactly an id such as F12 or E3, with no surrounding
    /// spaces; numbers, booleans and longer text are not ids.
    /// </summary>
    static bool IsId(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && EntityId.IsMatch(s);

    /// <summary>
    /// Rebuilds the tree with each exact id value turned into "#"; object keys stay, and ids inside
    /// longer strings are kept as they are.
    /// </summary>
    static JsonNode? WithoutIds(JsonNode? n) => n switch
    {
        JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, WithoutIds(kv.Value)))),
        JsonArray a => new JsonArray(a.Select(WithoutIds).ToArray()),
        _ when IsId(n) => JsonValue.Create("#"),
        _ => n?.DeepClone()
    };

    /// <summary>Rewrites every id of the analysis from the views it was made in to
    /// the views of the reviewed part, matching both surveys in their own
    /// enumeration order (structure walked in lockstep, arrays item by item).
    /// Null when the surveys are not the same part - the reviewer then asks again
    /// rather than reviewing the original part against names from another.</summary>
    public static JsonObject? Rebind(JsonObject analysis, JsonObject oldSurvey, JsonObject newSurvey)
    {
        // Filled by Same while it compares the two surveys and read by Walk afterwards; the &&
        // makes Walk run only once the whole map is built and the surveys matched.
        var map = new Dictionary<string, string>();
        // Walk of an object always yields an object, so a null result comes only from surveys that
        // do not match.
        return Same(oldSurvey, newSurvey) && Walk(analysis) is JsonObject rebound ? rebound : null;

        // Compares the surveys structurally: objects by their keys and values regardless of key
        // order, arrays by length and index, id pairs by recording old to new in the map, and
        // everything else by JsonNode.DeepEquals. A single differing measured value therefore
        // makes them different parts.
        bool Same(JsonNode? a, JsonNode? b)
        {
            // Timing is not part of the comparison.
            if (a is JsonObject oa && b is JsonObject ob)
            {
                // Counting the keys other than profile_ms on both sides makes a key present in
                // only one survey fail, even when all shared keys match.
                if (oa.Count(kv => kv.Key != "profile_ms") != ob.Count(kv => kv.Key != "profile_ms")) return false;
                foreach (var kv in oa)
                    if (kv.Key != "profile_ms" && (!ob.TryGetPropertyValue(kv.Key, out var v) || !Same(kv.Value, v))) return false;
                return true;
            }
            if (a is JsonArray xa && b is JsonArray xb)
            {
                if (xa.Count != xb.Count) return false;
                for (var i = 0; i < xa.Count; i++) if (!Same(xa[i], xb[i])) return false;
                return true;
            }
            // A pairing needs ids on both sides; an id set against plain text or a number falls
            // through to DeepEquals and fails.
            if (IsId(a) && IsId(b))
            {
                var was = a!.GetValue<string>();
                var now = b!.GetValue<string>();
                // One survey never has one entity under two ids, so a mapping that
                // changes its mind is a mismatch.
                if (map.TryGetValue(was, out var seen) && seen != now) return false;
                // Example: once old F12 has met new F40, every later F12 must meet F40 too, and
                // Walk then writes F40 wherever the analysis said F12.
                map[was] = now;
                return true;
            }
            return JsonNode.DeepEquals(a, b);
        }

        // Copies the analysis: a value that is exactly an id is swapped through the map, and in
        // any other string each embedded id is replaced, so "datum F12 - B" becomes "datum F40 -
        // B". Ids with no pairing, object keys and non-string values stay as they are.
        JsonNode? Walk(JsonNode? n) => n switch
        {
            JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Walk(kv.Value)))),
            JsonArray a => new JsonArray(a.Select(Walk).ToArray()),
            JsonValue v when v.TryGetValue<string>(out var s) => JsonValue.Create(
                EntityId.IsMatch(s) ? map.TryGetValue(s, out var now) ? now : s
                : EntityIdInText.Replace(s, m => map.TryGetValue(m.Value, out var to) ? to : m.Value)),
            _ => n?.DeepClone()
        };
    }

    /// <summary>Fills each hole's size and depth from the survey's hole groups into
    /// the hole_table and locate items that list its edge, marked as cast when the
    /// part has finished faces and the hole is not machined. Returns how many
    /// items got sizes.</summary>
    public static int EnrichHoleTables(JsonObject spec, JsonObject? survey)
    {
        // Nothing is changed without survey hole groups and an existing plan array.
        if (survey?["holes"]?["groups"] is not JsonArray groups || spec["dimension_plan"] is not JsonArray plan)
            return 0;
        var inv = CultureInfo.InvariantCulture;
        // The as-cast suffix says something real only when the part has finished
        // faces to measure against - with none (no faces captured, a dead probe)
        // every hole would read as rough casting.
        var finished = (survey["colours"] as JsonArray)?.Count > 1
            || survey["parting_line"] is JsonObject
            || groups.OfType<JsonObject>().Any(g => g["members"] is JsonArray by
                && by.OfType<JsonObject>().Any(m => m["machined"] is JsonValue ct && ct.TryGetValue<bool>(out var db) && db));
        // Maps each hole's opening edge id to its callout text; when two groups list the same
        // edge, the later group's text is kept.
        var sized = new Dictionary<string, string>();
        foreach (var g in groups.OfType<JsonObject>())
        {
            // Groups without a numeric diameter are skipped, as are members without an edge or a
            // numeric depth, so those holes get no callout.
            var dia = JsonTry(g["diameter_mm"]);
            if (dia is null || g["members"] is not JsonArray ms) continue;
            var d = dia.Value;
            foreach (var m in ms.OfType<JsonObject>())
            {
                var edge = m["edge"]?.ToString();
                if (edge is not { Length: > 0 }) continue;
                if (JsonTry(m["depth_mm"]) is not { } depth) continue;
                var through = m["machined"] is JsonValue v && v.TryGetValue<bool>(out var done) && done;
                // Example: diameter 5 and depth 12.5, not machined, on a part with finished faces
                // gives "Ø5.00 ↓12.5 [AS CAST]"; a machined hole, or any hole when nothing is
                // finished, gets no suffix. The invariant culture keeps the decimal separator a
                // dot.
                sized[edge] = "Ø" + d.ToString("0.00", inv) + " ↓" + depth.ToString("0.##", inv)
                    + (through || !finished ? "" : " [AS CAST]");
            }
        }
        var n = 0;
        foreach (var i in plan.OfType<JsonObject>())
        {
            var kind = i["kind"]?.ToString();
            // Only hole_table and locate items are touched; their entities are looked up one by
            // one, and those without a callout are left out of sizes.
            if (kind != "hole_table" && kind != "locate") continue;
            var sizes = new JsonArray();
            foreach (var id in (i["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>() ?? Enumerable.Empty<string>())
                if (sized.TryGetValue(id, out var text))
                    sizes.Add(new JsonObject { ["entity"] = id, ["text"] = text });
            if (sizes.Count == 0) continue;
            // An existing sizes field is replaced, while an item none of whose entities has a
            // callout keeps whatever it had.
            i["sizes"] = sizes;
            n++;
        }
        // The count is of items that got sizes, not of holes sized.
        return n;
    }

    /// <summary>Turns size items whose feature names an overall X/Y/Z span into
    /// overall items, keeps one overall per axis, gives an axis-less overall the
    /// axis whose extent faces it names, and binds every overall to the survey's
    /// extent faces on its axis. Returns how many items got an axis.</summary>
    public static int InferOverallAxes(JsonObject spec, JsonObject? survey)
    {
        if (spec["dimension_plan"] is not JsonArray plan) return 0;
        var n = 0;
        foreach (var item in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "size"))
        {
            // Needs the word overall followed, before any X, Y or Z letter of either case, by a
            // standalone axis letter: "Overall width Y" gives axis Y, while such a letter inside a
            // word in between, as in "box", stops the match.
            var m = Regex.Match(item["feature"]?.ToString() ?? "", @"\boverall\b[^XYZ]*\b([XYZ])\b", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            // The feature text stays; only kind and axis change, and n counts this conversion.
            item["kind"] = "overall";
            item["axis"] = m.Groups[1].Value.ToUpperInvariant();
            n++;
        }
        // One overall per axis: the plan keeps the first.
        foreach (var dup in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "overall" && i["axis"] is JsonValue)
            .GroupBy(i => i["axis"]!.ToString().ToUpperInvariant()).SelectMany(g => g.Skip(1)).ToList())
            plan.Remove(dup);
        // Without survey extents, axis-less overalls keep no axis and no overall is bound to
        // faces.
        if (survey?["extents"] is not JsonObject extents) return n;
        // An overall the model gave no axis takes the axis whose extent faces it names.
        foreach (var item in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "overall" && string.IsNullOrWhiteSpace(i["axis"]?.ToString())))
        {
            // The entities the model listed for the item; an extent face among them, min or max,
            // names the axis, with X tried before Y and Z.
            var claimed = (item["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>().ToHashSet()
                          ?? new HashSet<string>();
            foreach (var axis in new[] { "X", "Y", "Z" })
                if (extents[axis] is JsonObject e && (claimed.Contains(e["min"]?["entity"]?.ToString() ?? "-")
                                                      || claimed.Contains(e["max"]?["entity"]?.ToString() ?? "-")))
                { item["axis"] = axis; n++; break; }
        }
        // Every overall with an axis, including ones the model had already bound, gets its
        // entities overwritten with that axis' min and max extent faces; an axis missing from
        // extents, or an extent lacking either face id, leaves the item as it is.
        foreach (var item in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "overall"))
        {
            if (extents[item["axis"]?.ToString()?.ToUpperInvariant() ?? "-"] is not JsonObject e) continue;
            if (e["min"]?["entity"]?.ToString() is not { Length: > 0 } lo) continue;
            if (e["max"]?["entity"]?.ToString() is not { Length: > 0 } hi) continue;
            item["entities"] = new JsonArray { lo, hi };
        }
        // n counts conversions from size and axes taken from faces; removed duplicates and the
        // face binding are not counted.
        return n;
    }

    /// <summary>GD&T words are written more ways than there are symbols for them:
    /// one key per characteristic, without filler words.</summary>
    public static string Characteristic(string? c) => Regex.Replace(Regex.Replace(Regex.Replace((c ?? "").Trim().ToLowerInvariant(), @"[^a-z]+", "_").Trim('_'),
        @"(?<=^|_)(of|a|any|the)(?=_|$)", ""), "_+", "_").Trim('_') switch
    {
        "surface_profile" or "profile_surface" or "surface" => "profile",
        "line_profile" or "profile_line" => "line_profile",
        "true_position" => "position",
        var x => x
    };

    /// <summary>Merges the analysis' drawing.dimension_plan into the spec's plan:
    /// items the plan already has (same kind and key) are not added twice.
    /// Returns how many items came over.</summary>
    public static int MergeAnalysisPlan(JsonObject spec, JsonObject? analysis)
    {
        // Builds the identity used to spot a repeat: the kind, for frames the characteristic, then
        // the first present of datum label, overall axis, single entity or comma-joined entities.
        // A datum keys on its letter, so two datum A items clash whatever faces they name; entity
        // lists are order-sensitive, so [F1,F2] and [F2,F1] differ.
        static string Key(JsonObject f)
        {
            var k = f["kind"]?.ToString() ?? "";
            var id = (k == "datum" ? f["label"]?.ToString()?.Trim().ToUpperInvariant()
                   : k == "overall" ? f["axis"]?.ToString()?.ToUpperInvariant()
                   : null)
                ?? f["entity"]?.ToString()
                ?? string.Join(",", (f["entities"] as JsonArray)?.Select(x => x?.ToString()) ?? Enumerable.Empty<string>());
            // The normalised characteristic makes differently worded frames on one entity equal:
            // "Profile of a Surface" reduces through profile_of_a_surface and profile_surface to
            // profile, and "True Position" to position, giving "frame|position|E12" for a frame on
            // E12.
            return k + "|" + (k == "frame" ? Characteristic(f["characteristic"]?.ToString()) + "|" : "") + id;
        }
        // With no analysis plan or an empty one, nothing is merged and the spec is left untouched,
        // even when it has no plan.
        if (analysis?["drawing"]?["dimension_plan"] is not JsonArray fills || fills.Count == 0) return 0;
        // A spec without a plan gets a new empty array, so every analysis item with a distinct key
        // is added.
        if (spec["dimension_plan"] is not JsonArray plan) spec["dimension_plan"] = plan = new JsonArray();
        var have = new HashSet<string>();
        // The spec's own repeats go first, keeping the first of each key, which also seeds have
        // with every key already present; the ToList copy lets items leave the live array inside
        // the loop.
        foreach (var i in plan.OfType<JsonObject>().ToList())
            if (!have.Add(Key(i))) plan.Remove(i);   // the plan's own duplicates
        // A thin plan is the analysis' to fill out; a full one keeps its own
        // frames and roughness.
        var full = plan.Count >= 8;
        var added = 0;
        foreach (var f in fills.OfType<JsonObject>())
        {
            if (full && f["kind"]?.ToString() is "frame" or "roughness") continue;
            // Each added item is a deep clone, since a node already inside the analysis cannot
            // take a second parent; have.Add also stops two identical analysis items from both
            // coming over.
            if (have.Add(Key(f))) { plan.Add(f.DeepClone()); added++; }
        }
        return added;
    }

    /// <summary>Drops plan items that repeat what another item already shows: size
    /// items on faces a long locate chain dimensions, hole tables without datums
    /// beside one with them, heights items inside a levels table, and position
    /// items whose entities an earlier item of the same kind already covers. A
    /// position frame on a tabled hole gets the table's count. Returns how many
    /// items went.</summary>
    public static int DedupeCoverage(JsonObject spec, JsonObject? survey = null)
    {
        // Locate and hole_table items describe the same holes, so the final pass compares them as
        // one group named position.
        static string Group(string lo) => lo is "locate" or "hole_table" ? "position" : lo;   // readings of the same holes
        if (spec["dimension_plan"] is not JsonArray plan) return 0;
        var seen = new List<(string Kind, HashSet<string> Ids)>();
        var n = 0;
        // A flat level's member face with its side faces: a locate chain that
        // dimensions the face covers its sides too.
        var parent = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // parent maps each flat-level member face to the set of that face and its side faces, so a
        // chain that dimensions the face also claims its sides.
        if (survey?["flat_levels"] is JsonArray levs)
            foreach (var lev in levs.OfType<JsonObject>())
                if (lev["members"] is JsonArray took)
                    foreach (var m in took.OfType<JsonObject>())
                        if (m["face"]?.ToString() is { Length: > 0 } f)
                            parent[f] = new HashSet<string>(((m["sides"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>()
                                ?? Enumerable.Empty<string>()).Append(f));
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lt in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "locate"))
        {
            // A locate chain counts when it dimensions six or more entities besides its origin;
            // those entities and their side faces become claimed. Example: origin F1 with F2 to F7
            // claims F2 to F7 and any sides listed for them.
            var ids = (lt["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>().ToList() ?? new List<string>();
            var dims = ids.Where(x => x != lt["origin"]?.ToString()).ToList();
            if (dims.Count >= 6)
                foreach (var d in dims) { claimed.Add(d); if (parent.TryGetValue(d, out var sides)) claimed.UnionWith(sides); }
        }
        // A size item whose every entity such a chain already dimensions is a repeat.
        foreach (var st in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "size").ToList())
        {
            // Only id-shaped entities count; a size item with none is never removed here, and one
            // with even a single unclaimed id stays.
            var ent = ((st["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>() ?? Enumerable.Empty<string>())
                .Where(s => EntityId.IsMatch(s)).ToList();
            if (ent.Count > 0 && ent.All(claimed.Contains)) { plan.Remove(st); n++; }
        }
        // Of several hole tables, those without datums go when one has them.
        var tables = plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "hole_table").ToList();
        // Hole tables without origin_2 or datum go only when there is more than one table and at
        // least one has datums; they are also taken out of tables so the frame step below ignores
        // them.
        if (tables.Count > 1 && tables.Any(HasDatums))
            foreach (var t in tables.Where(x => !HasDatums(x)).ToList()) { plan.Remove(t); tables.Remove(t); n++; }
        // A position frame on one hole of a table controls all the table's holes.
        foreach (var frame in plan.OfType<JsonObject>()
            .Where(i => i["kind"]?.ToString() == "frame" && i["count"] == null && Characteristic(i["characteristic"]?.ToString()) == "position"))
        {
            // Frames that already carry a count, or whose characteristic does not normalise to
            // position, are not considered.
            var on = frame["entity"]?.ToString();
            var table = on is null ? null : tables.FirstOrDefault(x => Referenced(x).Contains(on));
            // The frame takes the number of distinct ids the table references, its origin
            // excluded, and only when that is more than one; a frame on a hole in no table gets no
            // count.
            if (table is not null && Referenced(table).Count > 1) frame["count"] = Referenced(table).Count;
        }
        // Heights items whose levels a levels table (six or more) already holds.
        var levelled = new HashSet<string>(StringComparer.Ordinal);
        // A heights item with six or more entity ids besides its origin is a levels table; another
        // heights item goes when every id it has is already in some levels table.
        var levelTables = plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "heights" && EntityIds(i).Count >= 6).ToList();
        foreach (var t in levelTables) levelled.UnionWith(EntityIds(t));
        foreach (var h in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "heights" && !levelTables.Contains(i)).ToList())
        {
            var ids = EntityIds(h);
            if (ids.Count > 0 && ids.All(levelled.Contains)) { plan.Remove(h); n++; }
        }
        // Final pass in plan order: each item of the four placed kinds is compared with the
        // earlier kept items of its group, and a removed item is never added to seen, so it cannot
        // cause later removals.
        foreach (var i in plan.OfType<JsonObject>().ToList())
        {
            var kind = i["kind"]?.ToString() ?? "";
            if (kind is not ("locate" or "hole_table" or "size" or "heights")) continue;
            var ids = ((i["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>() ?? Enumerable.Empty<string>())
                .Where(s => EntityId.IsMatch(s)).ToHashSet();
            if (ids.Count == 0) continue;
            var g = Group(kind);
            // A size repeats only on the same entities; the other kinds when an
            // earlier item of their group covers 60 % of them.
            var dup = seen.Any(s => s.Kind == g && (kind == "size"
                ? s.Ids.SetEquals(ids)
                : ids.Count(s.Ids.Contains) >= Math.Max(1, (int)Math.Ceiling(0.6 * ids.Count))));
            // Example: a hole_table of five holes after a locate whose ids include three of them
            // has ceil(0.6 × 5) = 3 covered and goes; with two covered it stays. Size items go
            // only on an identical id set.
            if (dup) { plan.Remove(i); n++; continue; }
            seen.Add((g, ids));
        }
        // n counts removed items; counts written onto frames are not included.
        return n;
    }

    /// <summary>Moves the plan items the builder cannot place - without a usable
    /// entity - into the spec's intents. Returns how many moved.</summary>
    public static int SplitIntents(JsonObject spec)
    {
        if (spec["dimension_plan"] is not JsonArray plan) return 0;
        // Existing intents are extended; a new array is attached to the spec only when something
        // moved.
        var intents = spec["intents"] as JsonArray ?? new JsonArray();
        var n = 0;
        // WellFormedItem decides; the ToList copy lets items leave the plan during the loop, and
        // they reach intents in plan order.
        foreach (var item in plan.OfType<JsonObject>().Where(i => !WellFormedItem(i)).ToList())
        {
            plan.Remove(item);
            intents.Add(item);
            n++;
        }
        if (n > 0) spec["intents"] = intents;
        return n;
    }

    /// <summary>Adds the items the builder can place straight from the survey that
    /// the plan leaves out: hole and pad ordinates, rounds, boss and pin sizes,
    /// openings and wall steps, and the counts of repeated bosses. Returns one
    /// line per addition.</summary>
    public static List<string> CompleteFromSurvey(JsonObject spec, JsonObject? survey)
    {
        // One line per change, and an empty list when there is no survey.
        var added = new List<string>();
        if (survey is null) return added;
        if (spec["dimension_plan"] is not JsonArray plan) spec["dimension_plan"] = plan = new JsonArray();
        // used holds every entity id already named anywhere in the plan, origins included; each
        // section below skips survey elements that touch it and adds the ids it places, so later
        // sections do not dimension the same entity twice.
        var used = new HashSet<string>(StringComparer.Ordinal);
        Collect(plan);
        // Walls B and C come from the plan's datum items by label, or else from the X and Y
        // minimum extent faces; hole groups, pads, openings and steps are skipped without wallB,
        // while wallC is optional.
        var wallB = DatumEntity("B") ?? survey["extents"]?["X"]?["min"]?["entity"]?.ToString();
        var wallC = DatumEntity("C") ?? survey["extents"]?["Y"]?["min"]?["entity"]?.ToString();

        foreach (var g in (survey["holes"]?["groups"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            // Groups flagged ring get no item.
            if (g["ring"] is JsonValue rv && rv.TryGetValue<bool>(out var ring) && ring) continue;
            var members = (g["members"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            var edges = members.Select(m => m["edge"]?.ToString()).OfType<string>().Where(e => e.Length > 0).ToList();
            if (edges.Count == 0 || wallB is null) continue;
            // A group is added whole or not at all: one member edge or face already in use skips
            // it.
            if (members.Any(m => used.Contains(m["edge"]?.ToString() ?? "") || used.Contains(m["face"]?.ToString() ?? ""))) continue;
            var item = new JsonObject
            {
                ["kind"] = "locate",
                ["feature"] = $"hole group {g["group"]} (Ø{g["diameter_mm"]} ×{edges.Count}) - size, depth and position: ordinates from walls B|C",
                ["entities"] = new JsonArray(edges.Select(e => (JsonNode?)e).ToArray()),
                ["origin"] = wallB,
                ["datum"] = "B|C",
                ["auto"] = true
            };
            if (wallC != null) item["origin_2"] = wallC;
            plan.Add(item);
            // Only the edges become used, not the member faces.
            used.UnionWith(edges);
            added.Add($"hole ordinates for {g["group"]} (Ø{g["diameter_mm"]} ×{edges.Count})");
        }

        foreach (var lev in (survey["flat_levels"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            if (lev["members"] is not JsonArray ms || wallB is null) continue;
            var faces = ms.OfType<JsonObject>().Select(m => m["face"]?.ToString()).OfType<string>().Where(f => f.Length > 0).ToList();
            // A level needs six or more faces, none already in use; smaller levels get no item
            // here.
            if (faces.Count < 6 || faces.Any(used.Contains)) continue;
            var item = new JsonObject
            {
                ["kind"] = "locate",
                ["feature"] = $"{faces.Count} pads at {lev["dir"]} {lev["height_mm"]} mm - size on the pad and ordinates from walls B|C",
                ["entities"] = new JsonArray(faces.Select(f => (JsonNode?)f).ToArray()),
                ["origin"] = wallB,
                ["datum"] = "B|C",
                ["auto"] = true
            };
            if (wallC != null) item["origin_2"] = wallC;
            plan.Add(item);
            used.UnionWith(faces);
            added.Add($"ordinates for {faces.Count} pads at {lev["dir"]} {lev["height_mm"]}");
        }

        foreach (var fillet in (survey["fillets"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var ms = (fillet["members"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>().Where(f => f.Length > 0).ToList()
                     ?? new List<string>();
            if (ms.Count == 0 || ms.Any(used.Contains)) continue;
            // Radii under 0.5 mm, and non-numeric ones, get no item.
            if (fillet["radius_mm"] is not JsonValue rv || !rv.TryGetValue<double>(out var r) || r < 0.5) continue;
            // count prefers the survey's faces number over the member count. Example: radius 2
            // with faces 12 gives "12X R2 rounds", placed on the first member only, while all
            // members become used.
            var count = fillet["faces"] is JsonValue fv && fv.TryGetValue<int>(out var k) ? k : ms.Count;
            var prefix = count > 1 ? count.ToString() + "X " : "";
            plan.Add(new JsonObject
            {
                ["kind"] = "size",
                ["feature"] = prefix + "R" + r.ToString(CultureInfo.InvariantCulture) + " rounds",
                ["entities"] = new JsonArray { ms[0] },
                ["auto"] = true
            });
            used.UnionWith(ms);
            added.Add($"{prefix}R{r} rounds");
        }

        foreach (var boss in (survey["bosses_pins"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var edge = boss["edge"]?.ToString();
            // A boss needs an unused edge, and its face must be unused too.
            if (string.IsNullOrEmpty(edge) || used.Contains(edge) || used.Contains(boss["face"]?.ToString() ?? "")) continue;
            // The feature shows ×count only when count is above one; kind defaults to boss when
            // the survey gives none.
            var count = boss["count"] is JsonValue cv && cv.TryGetValue<int>(out var k) ? k : 1;
            var kind = boss["kind"]?.ToString() ?? "boss";
            plan.Add(new JsonObject
            {
                ["kind"] = "size",
                ["feature"] = $"{kind} Ø{boss["diameter_mm"]}" + (count > 1 ? $" ×{count}" : ""),
                ["entities"] = new JsonArray { edge },
                ["auto"] = true
            });
            used.Add(edge);
            added.Add($"size of the Ø{boss["diameter_mm"]} {kind}");
        }

        // Only the first eight openings are looked at, and below only the first six wall steps.
        foreach (var opening in ((survey["openings"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).Take(8))
        {
            if (opening["faces"] is not JsonObject bounds || wallB is null) continue;
            // The opening's faces are all values of its bounding-face object, and every one of
            // them must be unused.
            var faces = bounds.Select(kv => kv.Value?.ToString()).OfType<string>().ToList();
            if (faces.Count == 0 || faces.Any(used.Contains)) continue;
            var wall = opening["wall"]?.ToString() ?? "";
            var starts = new List<string>();
            // For each axis with a min face, that face joins the locate; with both min and max, a
            // size item spans them. Example: an opening bounded on X and Z only gives two sizes
            // and a locate on its X_min and Z_min faces.
            foreach (var axis in new[] { "X", "Y", "Z" })
            {
                var lo = Bound(bounds, axis + "_min");
                var hi = Bound(bounds, axis + "_max");
                if (lo != null) starts.Add(lo);
                if (lo != null && hi != null)
                    plan.Add(new JsonObject
                    {
                        ["kind"] = "size",
                        ["feature"] = $"opening in the {wall} wall: {axis} size {opening["size_mm"]?[axis]}",
                        ["entities"] = new JsonArray { lo, hi },
                        ["auto"] = true
                    });
            }
            if (starts.Count > 0)
            {
                var centre = string.Join(", ", (opening["centre_mm"] as JsonArray)?.Select(x => x?.ToString()) ?? Enumerable.Empty<string>());
                var item = new JsonObject
                {
                    ["kind"] = "locate",
                    ["feature"] = $"opening in the {wall} wall at {centre} - position from the datums",
                    ["entities"] = new JsonArray(starts.Select(m => (JsonNode?)m).ToArray()),
                    ["origin"] = wallB,
                    ["auto"] = true
                };
                // The second origin prefers the datum A entity, then wallC; unlike the hole and
                // pad items, this locate gets no datum field.
                var datumA = DatumEntity("A");
                if (datumA != null) item["origin_2"] = datumA;
                else if (wallC != null) item["origin_2"] = wallC;
                plan.Add(item);
            }
            // All bounding faces become used even when no axis produced an item, and the
            // description line is added in either case.
            used.UnionWith(faces);
            added.Add("size and position of the opening in the " + wall + " wall");
        }

        foreach (var step in ((survey["wall_steps"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).Take(6))
        {
            var face = step["face"]?.ToString();
            var host = step["host_face"]?.ToString();
            if (string.IsNullOrEmpty(face) || string.IsNullOrEmpty(host) || used.Contains(face) || wallB is null) continue;
            var dir = step["dir"]?.ToString() ?? "";
            // The depth is sized between the step face and its host face.
            plan.Add(new JsonObject
            {
                ["kind"] = "size",
                ["feature"] = $"step in the {dir} wall face: depth {step["depth_mm"]}",
                ["entities"] = new JsonArray { face, host },
                ["auto"] = true
            });
            var bounds = step["faces"] as JsonObject;
            var starts = new List<string>();
            foreach (var axis in new[] { "X", "Y", "Z" })
            {
                var lo = Bound(bounds, axis + "_min");
                var hi = Bound(bounds, axis + "_max");
                // An axis whose bounds are already used, by an earlier axis or step, gets neither
                // size nor start.
                if (lo == null || hi == null || used.Contains(lo) || used.Contains(hi)) continue;
                plan.Add(new JsonObject
                {
                    ["kind"] = "size",
                    ["feature"] = $"step in the {dir} wall face: {axis} extent {step["size_mm"]?[axis]}",
                    ["entities"] = new JsonArray { lo, hi },
                    ["auto"] = true
                });
                // Only X and Y starts go into the locate; a Z extent is sized but not located.
                if (axis != "Z") starts.Add(lo);
                used.Add(lo);
                used.Add(hi);
            }
            if (starts.Count > 0)
            {
                var item = new JsonObject
                {
                    ["kind"] = "locate",
                    ["feature"] = "step in the " + dir + " wall face - where it starts, from the datums",
                    ["entities"] = new JsonArray(starts.Select(m => (JsonNode?)m).ToArray()),
                    ["origin"] = wallB,
                    ["auto"] = true
                };
                if (wallC != null) item["origin_2"] = wallC;
                plan.Add(item);
            }
            // The host face is not marked used, so another step on the same host still gets its
            // items.
            used.Add(face);
            added.Add("depth, extent and position of the step in the " + dir + " wall face");
        }

        // Second pass over bosses, after every section above has added its items: size items
        // without a count that name a repeated boss's edge or face take its count. Example: a boss
        // with count 4 sets count 4 on its own size item from above and on any plan size item
        // naming its edge.
        foreach (var boss in (survey["bosses_pins"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            if (boss["count"] is not JsonValue cv || !cv.TryGetValue<int>(out var count) || count < 2) continue;
            var ids = new[] { boss["edge"]?.ToString(), boss["face"]?.ToString() }.Where(x => !string.IsNullOrEmpty(x)).ToList();
            foreach (var item in plan.OfType<JsonObject>().Where(i => i["kind"]?.ToString() == "size" && i["count"] == null))
            {
                var names = ((item["entities"] as JsonArray)?.Select(x => x?.ToString()) ?? Enumerable.Empty<string?>())
                    .Append(item["entity"]?.ToString()).OfType<string>();
                if (!names.Any(ids.Contains)) continue;
                item["count"] = count;
                added.Add($"count {count}X on the Ø{boss["diameter_mm"]} size");
            }
        }
        return added;

        // Recurses through every value; object keys are not collected.
        void Collect(JsonNode? n)
        {
            if (n is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s) && EntityId.IsMatch(s)) used.Add(s);
            }
            else if (n is JsonArray a) foreach (var x in a) Collect(x);
            else if (n is JsonObject o) foreach (var kv in o) Collect(kv.Value);
        }

        // First datum item whose label matches the letter, ignoring case and surrounding spaces;
        // null when there is none or it has no entity.
        string? DatumEntity(string letter) => plan.OfType<JsonObject>()
            .FirstOrDefault(i => i["kind"]?.ToString() == "datum"
                && string.Equals(i["label"]?.ToString()?.Trim(), letter, StringComparison.OrdinalIgnoreCase))?["entity"]?.ToString();
    }

    /// <summary>Whether the survey holds enough for an engineering reading.</summary>
    public static bool Worth(JsonObject survey)
    {
        // Any single test suffices: 40 or more faces, 12 or more holes, two face colours, a
        // parting line or a pin field. Missing or non-integer counts read as 0, so an empty survey
        // is not worth a reading.
        var faces = IntOf(survey["faces"]);
        var holes = IntOf(survey["holes"]?["total"]);
        var colours = (survey["colours"] as JsonArray)?.Count ?? 0;
        var parting = survey["parting_line"] is JsonObject;
        var pinFields = (survey["pin_fields"] as JsonArray)?.Count ?? 0;
        return faces >= 40 || holes >= 12 || colours >= 2 || parting || pinFields > 0;
    }

    /// <summary>
    /// Assembles the instruction text in a fixed order: role, request, picture count with the view
    /// directions, what the survey holds, the numbered tasks, the JSON answer shape, the optional
    /// rules of thumb and last the survey JSON; pictures is only interpolated.
    /// </summary>
    public static string Prompt(string request, string surveyJson, string rulesOfThumb, int pictures)
    {
        var sb = new StringBuilder();
        sb.Append("You are the senior mechanical engineer of SydaVik, an AI that makes ISO first-angle manufacturing drawings in SOLIDWORKS. "
            + "Before anything is planned you read the PART the way an experienced engineer does: what it is, what every visible element is "
            + "for, how each surface is made, and therefore what the drawing must define. What you write is passed to the planner, the drawing "
            + "builder (it places your dimension plan without AI) and the reviewer.\n\n");
        sb.Append("REQUEST: ").Append(request).Append("\n\n");
        sb.Append($"You have {pictures} picture(s) of the part from the standard directions (front = +Z toward you, back = -Z, top = +Y, bottom = -Y, ")
            .Append("right = +X, left = -X, and an isometric) and the SURVEY below: measured geometry with entity ids (faces F.., edges E..) - holes grouped "
            + "by size and direction (each member with its opening edge, face and axis position), flat levels per direction (machined ones first, "
            + "each with a face id and centre), bosses and pins, pin fields, drafted walls, the estimated pull direction and parting line, "
            + "fillet radii, face colours (a second colour marks the machined faces) and the outermost faces.\n\n");
        sb.Append("DO THIS:\n"
            + "1. Say what the part is, its function in the product, and its process route (e.g. high-pressure die cast EN AC-44300, then CNC machined).\n"
            + "2. Find EVERY functional element and give each a role: sealing (seal grooves, lands, gasket rims, O-ring seats, sealing faces), "
            + "thermal (pin fins, cooling channels, thermal pads/TIM seats, fins, inlet/outlet), locating (datum faces, locating holes, slots, pins, "
            + "spigots), fastening (screw holes and bosses, threads, cored holes for thread-forming screws, inserts), standard_element (the bought "
            + "parts the features imply: screws, nuts, inserts, Heli-Coils, plugs, gaskets - with standard and size as proposals), structure "
            + "(walls, ribs), interface (connector windows, ports, vents, mounting ears), process (draft, parting line, cores/slides, ejector "
            + "pads, gates/overflows, machining stock), motion, cosmetic (logos, text, markings). Use the pictures for what the survey cannot "
            + "tell (a groove's purpose, which face seals, where connectors go).\n"
            + "3. For each element: what it does (function), how it is made (as-cast / machined / moulded / drilled), how critical it is "
            + "(critical = function or safety fails if wrong; functional = fits or mates; general = covered by the general tolerance), and how "
            + "the drawing defines it - size, position from which datums, form/orientation tolerance, roughness - with proposed values marked "
            + "(P) and their basis (standard, rule, assumption).\n"
            + "4. Cast or moulded parts: confirm or correct the survey's pull direction and parting line from the pictures (where it runs, "
            + "flat or stepped), the draft per face group, cores and side slides (holes or windows square to the pull need them), the "
            + "machined faces and their stock. The drawing must state the draft and the parting line (a line on a side view plus a note with "
            + "the allowed mismatch).\n"
            + "5. Datums A/B/C on real, machined, functional features (A = the face the part seats or seals on; B, C = locating holes, slots or "
            + "perpendicular machined faces) - never on an as-cast skin or a cored hole unless it is machined. Give their entity ids.\n"
            + "6. Plan the drawing set: paper and scale so the views fill the sheets readably (A1 or A0 for a large casting rather than tiny views), "
            + "sheets by machining side or feature group with no view repeated, and a SECTION or DETAIL for every element whose size cannot be "
            + "seen in a plain view (seal grooves, channels, pads, ears, ports, cored holes) - each with the model point it passes through and "
            + "the element it shows. Every section and detail must carry dimensions.\n");
        // The plan kinds and fields named here (overall, datum, hole, hole_table, heights, size,
        // frame, roughness, locate, origin, origin_2, count) are the ones MergeAnalysisPlan,
        // DedupeCoverage, WellFormedItem and the other plan methods read.
        sb.Append("7. Write the DIMENSION PLAN: items the builder places without AI, using ONLY entity ids from the survey. Kinds: overall {axis X|Y|Z, "
            + "entities = [extents.<axis>.min.entity, extents.<axis>.max.entity] from the survey} - one per axis, on sheet 1; datum {entity, label}, hole {entity = a member's edge, count, "
            + "suffix like 'THRU' or '↓ 19.6'} for each hole group, hole_table {entities = the members' edges of one side, origin = the datum B "
            + "wall face, origin_2 = the datum C wall face} for the hole positions - ordinate dimensions from 0 at the outer walls to each hole's centre, NO table, heights {origin = datum A face, entities = the machined "
            + "level faces of that side}, size {entities: one circular edge or two faces/edges - an opening in a wall (the survey's openings: "
            + "windows, cut-outs) by the two faces that bound it along each direction, never by the wall it is in}, frame {entity, characteristic, tolerance_mm, "
            + "datums, count = how many equal features it controls when more than one (printed '3X' above the frame)}, roughness {entity, ra_um}, locate {origin = the datum B face (or a datum hole's edge), origin_2 = the datum C face, "
            + "entities = the features' edges or faces (a boss's top face, a pin's circle), datum \"B|C\"} for the positions of features that are not holes - "
            + "three or more features of a kind (bosses, pads, locators, pins) in one item get ordinate dimensions from 0 at the outer walls "
            + "and each size once on the feature (nX for identical ones). NO position or hole tables (the owner: \"There is no point to give a "
            + "table to the different bosses. Instead give dimensions to the boss itself and then a location from the outer walls\"). Give each item "
            + "its sheet (a name from your sheets) and the feature it defines. The drawing must be COMPLETE - a manufacturer makes the part "
            + "from it alone: EVERY element, critical, functional AND general (walls and wall thickness, floor, ribs, corner and edge radii, "
            + "bosses and their diameters with their count (four Ø5 bosses, three merged into the corners, are '4X Ø5' - the survey's callout; "
            + "a boss with arc_deg goes only part round, merged into a wall, and is still sized Ø, never R), pads, locators, "
            + "windows and cut-outs, reliefs and steps - the survey's wall_steps give each relief's face, host face, depth and bounding faces), gets its size AND its position from "
            + "the datums in the plan; the general tolerance covers the values of general elements, never missing dimensions. Every hole "
            + "group gets a hole item (count, size, depth or THRU). What no item can cover goes to open questions.\n");
        sb.Append("   - ONE representation per feature in the whole drawing: a size or position given once, on one sheet - never again in another "
            + "view, section or table (the owner: no doubles or triples). TOLERANCES: the general tolerance (ISO 2768 / ISO 8062 class) covers "
            + "every value in the title block's general-tolerance block; an item gets its own tolerance ONLY when it differs from the general "
            + "one (a fit, a critical height) - never a tolerance on every size. A feature controlled by a position frame is located by BASIC "
            + "(theoretically exact) dimensions and gets no ± location. Many levels of different heights that matter (cooling "
            + "pedestals, seats) are one heights item (a levels table) with their own tolerance and ra_um when they differ from the general.\n"
            + "   - A section or detail exists to carry dimensions: give the items that define what it shows view = its label (\"section E\", "
            + "\"detail H\") - every section and detail you plan must be the view of at least one item (seal groove width/depth in its detail, "
            + "port bores and depths in the port section, channel depth and wall in the channel section).\n"
            + "   - Hole groups marked ring are the entry chamfers of other holes, not holes: leave them out of hole_table and hole items.\n"
            + "   - A TURNED part (the survey's turned: most of its area turns about one axis) is drawn as one: the main view shows the axis "
            + "horizontal, every diameter as Ø on it (diameters_mm, bores_mm), the lengths from ONE end face (end_faces[0] - a locate item with origin = "
            + "that face; no walls), grooves, undercuts and thread runouts in details, cross holes, flats and keyways in sections square to the axis; "
            + "datum A = the axis (a bearing diameter), B = the end face.\n"
            + "   - Plan sections through the MIDDLE of what they show (a wall's middle, a hole's centre), never through corner rounds: a cut through "
            + "a round reads the wall thicker than it is.\n"
            + "   - hole_table origin and origin_2 = the outer wall faces of datums B and C, so the ordinates read from the walls; one item per "
            + "machined side with all its holes.\n"
            + "8. General notes: material and temper, the casting/moulding general tolerance (ISO 8062-3 DCTG/GCTG) and the machining one "
            + "(ISO 2768-mK unless the function needs finer), draft, radii, parting line and mismatch, edge break, impregnation or leak test when "
            + "a channel must hold pressure, finish. Proposed values marked (P).\n\n");
        // The role list in the answer shape is built from Roles, so the roles asked for and the
        // card's sort order are the same set.
        sb.Append("Answer with ONE JSON object only, no prose:\n"
            + "{\"part\":{\"name\":\"\",\"what_it_is\":\"\",\"function\":\"\",\"process_route\":\"\",\"material\":\"\"},\n"
            + " \"process\":{\"pull_axis\":\"Z\",\"parting_line\":{\"where\":\"\",\"at_mm\":0,\"shape\":\"\",\"mismatch_mm\":0.2},\"draft\":[{\"faces\":\"\",\"deg\":0}],\"cores_slides\":\"\",\"machined\":\"\",\"stock_mm\":0},\n"
            + " \"features\":[{\"id\":\"F1\",\"name\":\"\",\"role\":\"")
            .Append(string.Join("|", Roles))
            .Append("\",\"function\":\"\",\"process\":\"\",\"side\":\"\",\"refs\":[\"H5\",\"F163\",\"E115\"],\"count\":1,\"sizes\":\"\",\"criticality\":\"critical|functional|general\",\"define\":\"\",\"shown_on\":\"\"}],\n"
            + " \"standard_elements\":[{\"name\":\"\",\"standard\":\"\",\"size\":\"\",\"qty\":0,\"for\":\"feature id\",\"basis\":\"\"}],\n"
            + " \"datums\":[{\"letter\":\"A\",\"feature\":\"\",\"entity\":\"F163\",\"reason\":\"\"}],\n"
            + " \"drawing\":{\"paper\":\"A1\",\"scale\":\"1:1\",\"sheets\":[{\"name\":\"\",\"purpose\":\"\",\"views\":[{\"orientation\":\"*Front\",\"role\":\"\",\"scale\":\"\"}],\"projections\":[\"view_from_left\",\"view_from_top\"],"
            + "\"sections\":[{\"label\":\"A\",\"parent\":\"\",\"cut\":\"horizontal|vertical\",\"through_model_mm\":[0,0,0],\"purpose\":\"\"}],\"details\":[{\"label\":\"B\",\"parent\":\"section A\",\"center_model_mm\":[0,0,0],\"radius_mm\":12,\"scale\":\"5:1\",\"purpose\":\"\"}]}],\n"
            + "   \"notes\":[\"\"], \"dimension_plan\":[{\"kind\":\"\",\"feature\":\"\",\"sheet\":\"\"}]},\n"
            + " \"questions\":[\"\"]}\n\n");
        // The rules block is left out entirely when rulesOfThumb is empty.
        if (rulesOfThumb.Length > 0)
            sb.Append("YOUR RULES OF THUMB FOR THIS (the engineering notes, short):\n").Append(rulesOfThumb).Append('\n');
        // The survey goes after all instructions.
        sb.Append("SURVEY:\n").Append(surveyJson);
        return sb.ToString();
    }

    /// <summary>
    /// Collects short rule lines from a fixed list of note names; for cast or moulded parts three
    /// design notes are inserted right after the first one.
    /// </summary>
    public static string RulesOfThumbFor(bool castOrMoulded)
    {
        var notes = new List<string>
        {
            "Drafting/Feature recognition", "Drafting/Datums and datum reference frames", "Drafting/Drawing set and sheets",
            "Drafting/Sections and details", "Drafting/Functional dimensioning", "Drafting/General tolerances",
            "Design/Fasteners and threaded joints"
        };
        // InsertRange at index 1 puts the casting, plastics and thermal notes between feature
        // recognition and datums.
        if (castOrMoulded)
            notes.InsertRange(1, new[] { "Design/Casting and die casting", "Design/Plastics part design", "Design/Thermal design and cooling" });
        var sb = new StringBuilder();
        // Per note, only entries with Weight 2 or more are taken, at most six, in the order
        // RulesOfThumb.All yields them; each becomes one "- " line of its Levels joined by spaces.
        foreach (var note in notes)
            foreach (var order in RulesOfThumb.All().Where(o => o.Note == note && o.Weight >= 2).Take(6))
                sb.Append("- ").Append(string.Join(" ", order.Levels)).Append('\n');
        return sb.ToString();
    }

    /// <summary>The analysis as a markdown card for the chat.</summary>
    public static string Card(JsonObject a, string model)
    {
        var sb = new StringBuilder();
        var part = a["part"] as JsonObject ?? new JsonObject();
        // Missing fields print as empty text through Text, so a sparse analysis still renders.
        sb.Append($"**Part analysis** ({model}): {Text(part["what_it_is"])}")
            .Append(part["process_route"] != null ? " - " + Text(part["process_route"]) : "").Append("\n\n");
        if (part["function"] != null) sb.Append(Text(part["function"])).Append("\n\n");
        var features = (a["features"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (features.Count > 0)
        {
            sb.Append("| Role | Element | What it does | Made | Defined by |\n|---|---|---|---|---|\n");
            // Features sort by their role's index in Roles; unknown or missing roles get 99 and
            // sort last, and OrderBy is stable, so features of one role keep the model's order.
            foreach (var f in features.OrderBy(x => { var r = Array.IndexOf(Roles, Text(x["role"])); return r >= 0 ? r : 99; }))
                sb.Append($"| {Text(f["role"])} | {Text(f["name"])}{Times(f["count"])} | {Text(f["function"])} | {Text(f["process"])} | {Text(f["define"])} |\n");
            sb.Append('\n');
        }
        // The process line appears only with a parting_line object; draft and cores are appended
        // to it when present.
        if (a["process"] is JsonObject process && process["parting_line"] is JsonObject parting)
        {
            sb.Append($"**Parting line**: {Text(parting["where"])} ({Text(parting["shape"])}), mismatch ≤ {Text(parting["mismatch_mm"])} mm. ")
                .Append(process["draft"] is JsonArray draft && draft.Count > 0
                    ? "**Draft**: " + string.Join("; ", draft.OfType<JsonObject>().Select(x => Text(x["faces"]) + " " + Text(x["deg"]) + "°")) + ". "
                    : "")
                .Append(process["cores_slides"] != null ? "**Cores/slides**: " + Text(process["cores_slides"]) + "." : "")
                .Append("\n\n");
        }
        if (a["datums"] is JsonArray datums && datums.Count > 0)
            sb.Append("**Datums**: ")
                .Append(string.Join("; ", datums.OfType<JsonObject>().Select(x => $"{Text(x["letter"])} = {Text(x["feature"])} ({Text(x["reason"])})")))
                .Append("\n\n");
        if (a["standard_elements"] is JsonArray standard && standard.Count > 0)
            sb.Append("**Standard parts implied**: ")
                .Append(string.Join("; ", standard.OfType<JsonObject>().Select(x => $"{Text(x["qty"])}× {Text(x["name"])} {Text(x["size"])} {Text(x["standard"])}".Trim())))
                .Append("\n\n");
        if (a["drawing"] is JsonObject drawing)
        {
            var sheets = (drawing["sheets"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            // The item count reads the analysis' own dimension_plan, not the spec's merged plan.
            var items = (drawing["dimension_plan"] as JsonArray)?.Count ?? 0;
            sb.Append($"**Drawing set**: {sheets.Count} sheet(s) on {Text(drawing["paper"])} - ")
                .Append(string.Join("; ", sheets.Select(x => Text(x["name"]) + ": " + Text(x["purpose"]))))
                .Append($". {items} dimension items planned.\n\n");
        }
        if (a["questions"] is JsonArray questions && questions.Count > 0)
            sb.Append("**Open questions**:\n").Append(string.Join("\n", questions.Select(x => "- " + Text(x)))).Append('\n');
        return sb.ToString().TrimEnd();
    }

    /// <summary>The analysis as the prompt block of the lead, the reviewer or the
    /// drawing agent.</summary>
    public static string Block(JsonObject a, string role, string model)
    {
        var options = new JsonSerializerOptions { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // The lead gets the whole analysis as compact JSON with instructions for turning it into
        // the spec; every other role gets only the feature list.
        if (role == "lead")
            return "\n\nPART ANALYSIS (the engineering read of this part by " + model + " - it is the basis of the plan):\n"
                + a.ToJsonString(options)
                + "\nBuild the drawing spec from it: its paper, scale, sheets, sections, details and notes, and copy its drawing.dimension_plan into the spec's dimension_plan (drawing_build places it without AI). Change only what is wrong and say why in the plan. Every element (critical, functional and general) must be fully defined on the drawing - size and position; add the items the plan misses; ask only its open questions that block the drawing. Keep each item's view (a section or detail label) and make sure every section and detail of the spec is the view of at least one item.\n";
        // Cosmetic features are left out; each line carries role, name, count, how the feature is
        // defined, where it is shown and its refs.
        var lines = (a["features"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(f => f["role"]?.ToString() != "cosmetic")
            .Select(f => $"- [{f["role"]}] {f["name"]}{Times(f["count"])}: {f["define"]} (on {f["shown_on"]}; refs "
                + string.Join(", ", (f["refs"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString())) + ")");
        // Any role other than lead and reviewer gets the drawing-agent heading.
        var head = role == "reviewer"
            ? "\n\nPART ANALYSIS - every element below must be defined on the drawing (size, position from the datums, tolerance, roughness as stated). Name each one that is missing or defined differently:\n"
            : "\n\nPART ANALYSIS - define every element below as stated; the dimension plan already placed what it could (see the build result's not-placed items) - place the rest with the drawing tools and the entity ids given:\n";
        return head + string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Only JSON numbers convert; a number written as a string gives null.
    /// </summary>
    internal static double? JsonTry(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>The item's entity ids with its single entity, without its origin.</summary>
    internal static List<string> Referenced(JsonObject i) =>
        ((i["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>() ?? Enumerable.Empty<string>())
            .Append(i["entity"]?.ToString()).OfType<string>()
            .Where(s => EntityId.IsMatch(s) && s != i["origin"]?.ToString())
            .Distinct().ToList();

    /// <summary>
    /// A table counts as having datums with any origin_2 value or a non-blank datum text.
    /// </summary>
    internal static bool HasDatums(JsonObject t) =>
        t["origin_2"] != null || !string.IsNullOrWhiteSpace(t["datum"]?.ToString());

    /// <summary>The item's entity ids without its origin.</summary>
    internal static List<string> EntityIds(JsonObject i) =>
        ((i["entities"] as JsonArray)?.Select(x => x?.ToString()).OfType<string>() ?? Enumerable.Empty<string>())
            .Where(s => EntityId.IsMatch(s) && s != i["origin"]?.ToString())
            .ToList();

    /// <summary>
    /// Unlike IsId, surrounding spaces are trimmed before matching, so " F12 " counts as a
    /// reference.
    /// </summary>
    internal static bool IsEntityRef(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && EntityId.IsMatch(s.Trim());

    /// <summary>Whether the builder can place the item: overall items always, the
    /// others only with a real entity id (a hole table also by its origin).</summary>
    internal static bool WellFormedItem(JsonObject i)
    {
        var kind = i["kind"]?.ToString() ?? "";
        // Counts only entries that are id strings; an entities array of coordinates or names gives
        // 0.
        var entities = (i["entities"] as JsonArray)?.Count(IsEntityRef) ?? 0;
        // Datum, frame and roughness need a single entity id; a hole may use entity or entities; a
        // hole table may instead give origin_model_mm; any other kind, unknown ones included,
        // needs at least one id in entities.
        return kind switch
        {
            "overall" => true,
            "datum" or "frame" or "roughness" => IsEntityRef(i["entity"]),
            "hole" => IsEntityRef(i["entity"]) || entities > 0,
            "hole_table" => entities > 0 || i["origin_model_mm"] is JsonArray,
            _ => entities > 0
        };
    }

    /// <summary>
    /// An empty string counts as no face, so an axis with a blank bound is treated like a missing
    /// one.
    /// </summary>
    private static string? Bound(JsonObject? bounds, string key)
    {
        var s = bounds?[key]?.ToString();
        return s is { Length: > 0 } ? s : null;
    }

    /// <summary>
    /// Missing or non-integer values give 0.
    /// </summary>
    internal static int IntOf(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

    /// <summary>
    /// Null prints as empty text; a JSON string prints as the bare string.
    /// </summary>
    internal static string Text(JsonNode? n) => n?.ToString() ?? "";

    /// <summary>
    /// Only counts above one print, as " ×4"; a count of 1, a missing one or a non-integer prints
    /// nothing.
    /// </summary>
    private static string Times(JsonNode? count) =>
        count is JsonValue v && v.TryGetValue<int>(out var k) && k > 1 ? $" ×{k}" : "";
}
