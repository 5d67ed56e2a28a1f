/*
 * Defines the nine drawing stages as a static catalogue, each with its own tool list and brief,
 * along with the helpers a stage runner uses around them. StageOfItem and StageOf send each plan
 * item to a stage id. AvoidDatumLetters relabels sections and details in the spec in place, and
 * SpecFor then cuts that spec down to one stage's share. LessonsFor, Prompt and GateText supply
 * the pieces that make up the agent's prompt. LayoutOnly, GatePassed and GateCount read the app's
 * gate result JSON, and DoneSchema describes what the stage_done tool takes. The public static
 * Override flag is shared by every caller and decides Enabled before the environment is consulted.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// The staged drawing pipeline: each stage runs its own short agent with
/// only the tools that belong to it, and the app gates just what the stage
/// owns. Environment SYDAVIK_STAGED_DRAWING=0 is the whole pipeline's
/// kill switch.
public static class DrawingStages
{
    /// <summary>Test override; takes precedence over the environment.</summary>
    public static bool? Override;

    /// <summary>
    /// An Override that is not null wins outright. Otherwise the pipeline is on unless the variable
    /// is exactly "0": an unset variable, "false" or "off" all leave it enabled.
    /// </summary>
    public static bool Enabled =>
        Override ?? Environment.GetEnvironmentVariable("SYDAVIK_STAGED_DRAWING") != "0";

    /// <summary>One stage. Tools are the tool names the stage may see
    /// (plus the universal look tools). The stage brief is given to the
    /// agent at run time.</summary>
    public sealed record Stage(
        string Id,
        int Number,
        string Title,
        string Role,
        bool Ai,
        string[] Tools,
        string Brief);

    // The model's eyes travel with every stage; the entity tools with the
    // stages that place on entities (all of them read-only).
    private static readonly string[] Look =
    [
        "capture_views", "drawing_list_annotations", "get_drawing_info",
        "read_engineering_note", "search_engineering_notes",
        "search_knowledge", "read_knowledge"
    ];

    /// <summary>
    /// These lookup tools are spread into the datums, overall, features, sections, gdt and tables
    /// stages only; views, notes and layout do not get them.
    /// </summary>
    private static readonly string[] Ids = ["find_entities", "measure"];

    /// <summary>
    /// Each Id here must match a string that StageOf returns and a case in SpecFor's switch, or the
    /// stage gets an empty spec ("{}"). LessonsFor also matches lessons against these Tools arrays,
    /// so adding or removing a tool changes which lessons a stage sees. Tables is the only stage
    /// whose Ai flag is false.
    /// </summary>
    public static readonly Stage[] All =
    [
        new("views", 1, "Views", "lead", true,
            ["drawing_view", "drawing_setup", ..Look],
            "STAGE 1 OF 9 - VIEWS ONLY. You are the senior draftsman who lays out " +
            "the views; the app built them from the approved plan. Look at the sheets " +
            "and make them right: the main view shows the most characteristic shape in " +
            "its machining or functional position; only the projections that add " +
            "information; a SECTION through every internal feature that a plain view " +
            "shows only as hidden lines (bores, ports, grooves, channels, pockets, " +
            "walls, ribs) - cut through the feature, from a base or projected view; a " +
            "DETAIL at an ISO 5455 scale (2:1, 5:1, 10:1) for every feature too small to " +
            "dimension readably (seal grooves, lands, chamfers, small radii, thin walls), " +
            "centred on it so the circle holds the feature; scales readable on this " +
            "paper; views aligned and labelled, nothing overlapping, about 25 mm free " +
            "around every view for its dimensions; no empty or useless view (delete it). " +
            "EVERY SIDE THAT CARRIES FEATURES (openings, connector cut-outs, holes, " +
            "slots in a wall) is shown in a view that looks straight at it - in first " +
            "angle the view placed BELOW the front shows the TOP and the view ABOVE it " +
            "shows the BOTTOM (the MP3 base's connector wall was never shown: its view " +
            "'below' showed the plain top wall, iteration 13); add the missing " +
            "projection with drawing_view action projected and the side where it " +
            "belongs, and delete a projection that shows nothing. ONCE IN THE SET: a " +
            "side another sheet already shows straight on (a connector-wall sheet) gets " +
            "no second view - a duplicate carries no dimension and crowds its sheet " +
            "(iteration 25's review: the sheet-1 copy of the connector wall). " +
            "Do NOT add dimensions, datums, frames, notes or symbols - the next " +
            "stages do that."),
        new("datums", 2, "Datums", "lead", true,
            ["drawing_add_datum", "drawing_dimension_plan",
             "drawing_delete_annotations", "drawing_move_annotations",
             ..Look, ..Ids],
            "STAGE 2 OF 9 - DATUM FEATURES ONLY. Datum feature symbols on the part " +
            "analysis' datums: A on the face the part seats or seals on, B and C on " +
            "the locating holes, slots or perpendicular machined faces - real, " +
            "machined, functional features, never an as-cast skin. Put each where its " +
            "feature shows edge-on (a face as a line) or on the size of its hole, " +
            "once, readable, outside the view. When the plan names no datums, choose " +
            "them yourself as a senior drafter would - A the face the part seats, " +
            "mounts or seals on (the largest mating face), B and C the features that " +
            "locate it (its fastening or locating holes, a perpendicular edge face) - " +
            "place them and name your choice in stage_done; a drawing without datums " +
            "is never left as an open item (the MP3 base, iteration 13). Nothing else."),
        new("overall", 3, "Overall", "executor", true,
            ["drawing_dimension_plan", "drawing_add_dimension", "drawing_delete_annotations",
             "drawing_edit_dimensions", "drawing_move_annotations",
             ..Look,
             ..Ids],
            "STAGE 3 OF 9 - OVERALL SIZES ONLY: length, width and height of the " +
            "part, each once, between its outermost faces (the survey's extents - " +
            "its size_mm is the value each must read), on sheet 1's main views, " +
            "outside everything else. An 'overall' dimension that reads anything " +
            "else (between two vertices or two hole arcs) is wrong: delete it. " +
            "Arc extremes are measured to the arc's far side (Max), not its centre."),
        new("features", 4, "Features", "executor", true,
            ["drawing_dimension_plan", "drawing_add_dimension", "drawing_add_hole_callout",
             "drawing_dimension_chain", "drawing_edit_dimensions", "drawing_delete_annotations",
             "drawing_arrange", "drawing_move_annotations",
             ..Look,
             ..Ids],
            "STAGE 4 OF 9 - SIZES AND POSITIONS IN THE PLAIN VIEWS (base and projected " +
            "views; sections and details are the next stage). Every feature of the " +
            "part defined: holes in callouts (nX, Ø, THRU or depth, a thread with its " +
            "depth) - a hole group's positions come from its hole_table item in " +
            "stage 7 (ordinates from the walls), so here it gets its callout only; " +
            "slots, pockets, bosses, pads, steps, ribs, windows: their size AND their " +
            "position from the datums (baseline or ordinate from the datum edges, " +
            "never chained across the part); patterns with count and pitch " +
            "(nX EQ SP or nX pitch); each size once, in the view where it reads true. " +
            "Prefer drawing_dimension_plan items on the survey's entity ids; read every " +
            "value back. Do not add frames, datums, notes or tables; do not delete what " +
            "earlier stages placed. READABLE, not only complete (the owner: \"A human " +
            "wouldn't be able to read this\"): NO TABLES for bosses, pads, posts or holes " +
            "(the owner crossed out both tables of iteration 48: \"There is no point to " +
            "give a table to the different bosses. Instead give dimensions to the boss " +
            "itself and then a location from the outer walls\") - three or more such " +
            "features in one view: ONE drawing_dimension_plan item kind 'locate' with " +
            "all their entities (a boss's top face, a hole's or pin's circle edge), " +
            "origin and origin_2 the outer wall faces (datums B and C) seen edge-on in " +
            "that view - the app writes ordinate dimensions from 0 at each wall to " +
            "every feature and each boss size once on the boss (nX for identical ones); " +
            "never a forest of chained or stacked dimensions (the MP3 base's sixteen " +
            "locators got fifteen crossing vertical dimensions, iteration 13); " +
            "identical features take ONE size with nX; a radius or diameter is written " +
            "next to its arc (a leader across the view is wrong); each feature group's " +
            "dimensions go on the sheet the plan made for it; dimension lines never " +
            "cross extension lines, nothing stacks on anything else, about 8 mm between " +
            "parallel dimensions; values as nominal (the app rounds them); never a " +
            "dimension on a hidden line - a feature a view shows only hidden is " +
            "dimensioned in the section that cuts it (iteration 20's review). The gate " +
            "fails on crossings, overlaps and sizes too small for the view's scale."),
        new("sections", 5, "Sections and details", "executor", true,
            ["drawing_dimension_plan", "drawing_add_dimension", "drawing_add_hole_callout",
             "drawing_edit_dimensions", "drawing_delete_annotations", "drawing_view",
             "drawing_arrange", "drawing_move_annotations",
             ..Look,
             ..Ids],
            "STAGE 5 OF 9 - WHAT EACH SECTION AND DETAIL SHOWS. Every section and " +
            "detail exists for its features: dimension them THERE - groove width and " +
            "depth, land widths, wall thicknesses, bore diameters and depths, port " +
            "depths and thread lengths, channel depth and minimum wall, pad heights, " +
            "chamfers and radii. Every section and every detail must carry its " +
            "dimensions; none repeats a size the plain views already give. Do not add " +
            "frames, datums or notes. A feature too small to dimension readably where " +
            "it is (under about 3 mm on paper at the view's scale - a 0.9 mm step at " +
            "1:2) gets a DETAIL at an ISO scale (drawing_view action detail, 2:1, 5:1 " +
            "or 10:1) and its dimensions go there, never stacked over each other in " +
            "the small view. Values are NOMINAL sizes of the model: a cut through a " +
            "corner round reads a wall thicker than it is ('2X 2.03' for a 2.0 wall) - " +
            "the app replaces such a value by the dimension between the faces that " +
            "define it, or removes it (non_nominal_value): dimension that wall between " +
            "its two flat faces, in a cut through its middle. A section the gate calls " +
            "view_reveals_nothing gets the size it was made for, or is deleted."),
        new("gdt", 6, "GD&T", "lead", true,
            ["drawing_add_gtol", "drawing_dimension_plan", "drawing_edit_dimensions",
             "drawing_delete_annotations",
             ..Look,
             ..Ids],
            "STAGE 6 OF 9 - GEOMETRIC TOLERANCES (ISO 1101). Feature control frames on " +
            "what the part analysis marks critical or functional: flatness on the " +
            "datum A seat or sealing face, position (Ø zone, |A|B|C|) on locating and " +
            "fastening holes - on their callouts - perpendicularity or parallelism for " +
            "faces and pads that must hold an orientation, profile of a surface for " +
            "functional cast faces. Every frame shows its symbol and references only " +
            "datums that are on the drawing; sizes that fit or locate get their " +
            "tolerance (drawing_edit_dimensions). On a DRAFT the values are proposals " +
            "- the app marks them (P). WHEN THE PLAN LISTS FRAMES, THOSE ARE THE " +
            "FRAMES: exactly their characteristic, value, datums and material " +
            "condition (none means no Ⓜ/Ⓛ) - add no frame the plan does not have and " +
            "keep none it removed (iteration 25's review: an unapproved perpendicularity, " +
            "a position frame on a window, an Ⓜ the plan ruled out). When the plan names " +
            "no frames, decide them yourself from the survey and the pictures as a " +
            "senior drafter would - at least flatness of the A seat and position of " +
            "the fastening and locating holes to the datums; a part with datums and " +
            "not one frame is not finished (the MP3 base, iteration 13). A frame for " +
            "many equal features (pads, locators, bosses) goes on their size marked " +
            "with the count ('15X 1.2'), with the count above the frame - never on " +
            "one of the features' edges in a section (iteration 20); their ordinate " +
            "locations become basic (boxed) when a position or profile frame locates " +
            "them. A frame for several equal features says their count ABOVE THE FRAME " +
            "('3X' over a profile of three window perimeters) - never in a dimension's " +
            "text (iteration 29 wrote '3X PERIMETERS' under the 9.5 width). " +
            "Deleting a frame: only the one the review names, checked by its text and " +
            "where it hangs (iteration 29's fix round deleted the hole pattern's " +
            "position frame with a stray copy). A datum symbol in line with a " +
            "dimension's arrow is MOVED along its face (drawing_move_annotations) - " +
            "never deleted and added again (iteration 34 lost datum C and got a " +
            "second B that way); after any datum change every letter A, B, C the " +
            "frames use is on the drawing exactly once. A form or orientation frame " +
            "on a face (flatness, perpendicularity of a datum wall) has a short leader " +
            "to that face's line, outside the view - never attach_to_dimension: hung " +
            "under 66.2 it read as 66.2's tolerance and nothing could move it " +
            "(iteration 35). No other dimensions. LEADERS: short (under about 25 mm), " +
            "attached where the feature meets the view's edge; ONE leader per feature - " +
            "a second frame for the same feature goes stacked under the first, never a " +
            "second leader to the same point (the owner: long leaders converging on one " +
            "point are mechanically wrong and look bad)."),
        new("tables", 7, "Tables", "executor", false,
            ["drawing_dimension_plan", "drawing_edit_table", "drawing_delete_annotations",
             "drawing_move_annotations",
             ..Look,
             ..Ids],
            "STAGE 7 OF 9 - HOLE POSITIONS: no hole or position tables (the owner, " +
            "2026-10-25). Each hole group is located by ordinate dimensions from 0 at " +
            "the outer walls (datums B and C) to every hole's centre - " +
            "drawing_dimension_plan kind hole_table with the group's circle edges, " +
            "origin and origin_2 the wall faces, in the view that shows the holes as " +
            "circles and the walls edge-on; the callout with nX, size and depth stays " +
            "once on the group. Each hole located ONCE (delete a second set of the " +
            "same holes); ordinates read clear of each other (SOLIDWORKS jogs them) " +
            "and outside the part."),
        new("notes", 8, "Finish and notes", "executor", true,
            ["drawing_dimension_plan", "drawing_add_note", "set_custom_properties",
             "drawing_delete_annotations",
             ..Look],
            "STAGE 8 OF 9 - SURFACE FINISH, NOTES AND TITLE BLOCK. Roughness symbols " +
            "on the machined faces that need their own value (and the general " +
            "roughness in the notes for the rest); the general notes complete for " +
            "this process - material and temper, the casting/moulding general " +
            "tolerance and the machining one, draft, radii, parting line and " +
            "mismatch, edge break, finish, tests the function needs; title-block " +
            "properties filled - a known value never becomes PENDING (the weight is " +
            "the model's mass with its material: '13.5 g (CAD)'; iteration 18's notes " +
            "agent replaced it with PENDING) and a field the template reads from the " +
            "part is set on the part's active configuration too. Do not change views " +
            "or dimensions. A roughness symbol sits on its surface line (or a short " +
            "leader to it), never a long leader and never a second leader to a point " +
            "another annotation already points at. NOTES SAY WHAT THE VIEWS AND TABLES " +
            "DO NOT: never restate a table's or a dimension's content in other words " +
            "(iteration 25: a note said 'X/Y from the lower-left' while the table gave " +
            "centres - a contradiction); short numbered lines that fit inside the frame " +
            "(the notes block ran past it twice). The notes are the plan's notes: no " +
            "notice, marking or line the plan does not list (iteration 29 added " +
            "'CONFIDENTIAL' the plan left out), and a count reads '2X', never '2×'. " +
            "Rewrite the notes block IN PLACE (edit its text) - never delete it first " +
            "(iteration 31 deleted it, ran out of steps and the drawing had no notes). " +
            "The TITLE is the part's name and kind only ('MP3 V5 ENCLOSURE BASE, ABS') - no " +
            "feature claims (iteration 31's title said 'counterbored' for plain blind holes). " +
            "A view's label sits centred under its own view."),
        new("layout", 9, "Layout", "executor", true,
            ["drawing_view", "drawing_move_annotations", "drawing_space_views",
             "drawing_arrange", "drawing_check",
             ..Look],
            "STAGE 9 OF 9 - LAYOUT ONLY: every view at least 10 mm from the next " +
            "with its dimensions around it, every annotation on the sheet inside " +
            "the frame and beside what it belongs to, nothing overlapping, nothing " +
            "crossing a view. Move views with drawing_view action move (a detail or " +
            "section can go to any free area of its sheet - its label goes with it; " +
            "projected views keep their alignment), annotations with " +
            "drawing_move_annotations; never delete or change a dimension, frame, " +
            "datum or note's content. Check with drawing_check and capture_views " +
            "until the gate's layout codes are gone.")
    ];

    /// <summary>Gate failure codes that only the layout resolves - a stage
    /// in progress is allowed to have them.</summary>
    public static readonly HashSet<string> LayoutCodes =
    [
        "crossed_by_lines", "crosses_extension_line", "overlaps", "too_close_to_view",
        "off_sheet", "outside_border", "views_too_close", "view_off_sheet", "long_leader"
    ];

    /// <summary>
    /// A linear, case-sensitive search; LINQ First throws InvalidOperationException for an id that
    /// is not in All.
    /// </summary>
    public static Stage Get(string id) => All.First(s => s.Id == id);

    /// <summary>The stage an item of the plan belongs to - the item's own
    /// stage, else the stage of its category; anything else goes to the
    /// layout.</summary>
    public static string StageOfItem(System.Text.Json.JsonElement item)
    {
        // An explicit "stage" is used only when it is a JSON string naming an existing stage id,
        // compared case-sensitively: "gdt" is taken, but "GDT" or a number falls through to the
        // category.
        if (item.TryGetProperty("stage", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String &&
            All.Any(x => x.Id == st.GetString())) return st.GetString()!;
        // A missing or non-string category passes null, which StageOf turns into "other".
        var s = StageOf(item.TryGetProperty("category", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String
            ? c.GetString() : null);
        // Mapping "other" to layout means every item lands on a real stage id; for example,
        // category "weld" gives "other" and then "layout". StageOf never returns "datums" or
        // "overall", so only an explicit stage field can route an item to those two stages.
        return s == "other" ? "layout" : s;
    }

    /// <summary>Which stage a dimension plan's category belongs to.</summary>
    public static string StageOf(string? category) => category switch
    {
        "views" => "views",
        "sections_details" => "sections",
        "dimensions" => "features",
        "gdt" => "gdt",
        "hole_tables" => "tables",
        "notes" or "annotations" or "title_block" => "notes",
        "lines_and_colour" or "layout" => "layout",
        _ => "other"
    };

    /// <summary>Section and detail labels must not use datum letters (A, B,
    /// C, the reserved I, O, Q and the plan's own datum labels). Renames
    /// them IN PLACE in the spec, with the views' parents and the dimension
    /// plan's view references, and returns the renaming.</summary>
    public static Dictionary<string, string> AvoidDatumLetters(JsonObject spec)
    {
        // The comparer is case-insensitive, so a label "a" or "q" also counts as reserved.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "A", "B", "C", "I", "O", "Q" };
        // A missing or non-array dimension_plan is iterated as an empty array, so only the six
        // fixed letters stay reserved.
        foreach (JsonNode? di in spec["dimension_plan"] as JsonArray ?? new JsonArray())
        {
            if (di is not JsonObject d) continue;
            // Only items of kind "datum" with a non-empty label add to the set. The label is
            // trimmed first, so " D " reserves "D".
            if (d["kind"]?.ToString() == "datum" &&
                d["label"]?.ToString() is { Length: > 0 } label) reserved.Add(label.Trim());
        }
        // Collects every section and detail object that has a label, from the spec's top level and
        // from each sheet; these same objects are later edited in place.
        var views = new List<JsonObject>();
        // Entries without a label are skipped here, so they are never relabelled and their parent
        // text is never rewritten.
        void Gather(JsonObject? holder)
        {
            if (holder is null) return;
            foreach (var key in new[] { "sections", "details" })
                foreach (JsonNode? o in holder[key] as JsonArray ?? new JsonArray())
                    if (o is JsonObject v && v["label"] is not null) views.Add(v);
        }
        Gather(spec);
        // A sheet entry that is not a JSON object arrives as null and Gather ignores it.
        foreach (JsonNode? s in spec["sheets"] as JsonArray ?? new JsonArray()) Gather(s as JsonObject);
        // The letters already on sections and details are treated as taken, so a new label never
        // collides with an existing one.
        var used = new HashSet<string>(views.Select(v => v["label"]!.ToString().Trim()), StringComparer.OrdinalIgnoreCase);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in views)
        {
            var label = v["label"]!.ToString().Trim();
            // Each reserved label gets one new letter, reused for its duplicates. Example: datums
            // A, B and C, with sections labelled "B" and "D". Then reserved is {A,B,C,I,O,Q} and
            // used is {B,D}, so B maps to E, because D is taken and E is free.
            if (reserved.Contains(label) && !map.ContainsKey(label)) map[label] = NextSafeLetter();
        }
        // When no label is reserved, the spec is left untouched and an empty map is returned.
        if (map.Count == 0) return map;
        foreach (var v in views)
        {
            // Relabels a view only when its trimmed label is a key in the map.
            if (map.TryGetValue(v["label"]!.ToString().Trim(), out var renamed)) v["label"] = renamed;
            // Parents are rewritten through Rename, so a detail whose parent is "Section B"
            // follows its section to "Section E". A bare parent "B", without the word section or
            // detail, does not match and stays as it is.
            if (v["parent"]?.ToString() is { } parent) v["parent"] = Rename(parent);
        }
        // Dimension plan items point at views by text, so they get the same rewrite. A plain name
        // such as "Front" has no match and is left alone.
        foreach (JsonNode? di in spec["dimension_plan"] as JsonArray ?? new JsonArray())
            if (di is JsonObject d && d["view"]?.ToString() is { } view) d["view"] = Rename(view);
        return map;

        // The map.Values check stops two different reserved labels from receiving the same new
        // letter within one call.
        string NextSafeLetter()
        {
            // The scan starts at D because A to C are always reserved, and it skips any letter in
            // the reserved or used sets.
            for (char c = 'D'; c <= 'Z'; c++)
            {
                var s = c.ToString();
                if (!reserved.Contains(s) && !used.Contains(s) && !map.Values.Contains(s, StringComparer.OrdinalIgnoreCase))
                    return s;
            }
            // When every letter from D to Z is excluded, the fallback is "Z" whether or not it is
            // already in use.
            return "Z";
        }

        // Matches "section" or "detail", the whitespace after it with an optional "view ", one
        // letter, and optionally "-" followed by the same letter. With map {B→E}, "Section B-B"
        // becomes "Section E-E" and "detail view b" becomes "detail view E". The original word and
        // spacing are copied back unchanged. In "Section B2" the \b after B fails, so nothing
        // changes.
        string Rename(string text) => Regex.Replace(text,
            @"\b(section|detail)(\s+(?:view\s+)?)([A-Z])(-\3)?\b",
            m => map.TryGetValue(m.Groups[3].Value, out var to) ? m.Groups[1].Value + m.Groups[2].Value + to + (m.Groups[4].Success ? "-" + to : "") : m.Value,
            RegexOptions.IgnoreCase);
    }

    /// Lessons worth showing an agent of this stage: drawing and general
    /// lessons whose tools intersect, never marked off, most seen and least
    /// avoided first, then the most recent.
    public static List<Lessons.Lesson> LessonsFor(Stage stage, int max = 5)
        => Lessons.All()
            .Where(l => !l.Off && (l.Kind == "drawing" || l.Kind == "general") &&
                        l.Tools.Any(t => stage.Tools.Contains(t)))
            .OrderByDescending(l => l.Seen - l.Avoided / 3.0)
            .ThenByDescending(l => l.LastSeen)
            .Take(max).ToList();

    /// The agent's per-stage brief: the master spec with everything this
    /// stage does not own removed (dimension_plan filtered by kind, notes
    /// only where the stage owns them), serialised for the prompt.
    public static string SpecFor(string stage, JsonObject spec)
    {
        // Copies only the listed top-level keys that exist. Each value is deep-cloned because a
        // System.Text.Json node can have only one parent, and adding spec's own node here would
        // throw.
        JsonObject Pick(string[] keys)
        {
            var o = new JsonObject();
            // Keys absent from the spec are left out of the result entirely rather than written as
            // null.
            foreach (var k in keys) if (spec[k] is { } v) o[k] = v.DeepClone();
            return o;
        }
        // An item without a "kind" passes null to Contains, which is false, so it is never picked
        // for any stage.
        JsonArray Items(string[] kinds)
        {
            var a = new JsonArray();
            foreach (var di in spec["dimension_plan"] as JsonArray ?? new JsonArray())
                if (di is JsonObject d && kinds.Contains(d["kind"]?.ToString())) a.Add(d.DeepClone());
            return a;
        }
        // The planner's intents of this stage's kinds, which the app could
        // not place itself
        JsonArray Intents(string[] kinds)
        {
            // Reads the spec's "intents" array with the same kind filter as Items. A missing array
            // yields nothing.
            var a = new JsonArray();
            foreach (var di in spec["intents"] as JsonArray ?? new JsonArray())
                if (di is JsonObject d && kinds.Contains(d["kind"]?.ToString())) a.Add(d.DeepClone());
            return a;
        }
        // Adds intents_to_resolve only when at least one intent matches. Prompt searches the
        // serialised text for that key, so adding it even when empty would trigger Prompt's
        // explanation paragraph.
        JsonObject With(JsonObject o, string[] kinds)
        {
            var i = Intents(kinds);
            if (i.Count > 0) o["intents_to_resolve"] = i;
            return o;
        }
        var opts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // "features" and "sections" receive the same plan kinds and intents. "overall" gets no
        // intents. Layout and any unknown id serialise to "{}". When the spec has no
        // dimensioning.datum_face_ids, that property is still written, with a null value.
        return (stage switch
        {
            "views" => Pick(["paper", "sheet_name", "scale", "projection", "front_orientation", "projections", "isometric", "sections", "details", "sheets"]),
            "datums" => With(new JsonObject { ["dimension_plan"] = Items(["datum"]), ["datum_face_ids"] = spec["dimensioning"]?["datum_face_ids"]?.DeepClone() }, ["datum"]),
            "overall" => new JsonObject { ["dimension_plan"] = Items(["overall"]) },
            "features" or "sections" => With(new JsonObject { ["dimension_plan"] = Items(["hole", "locate", "size", "heights"]) }, ["hole", "locate", "size", "heights"]),
            "gdt" => With(new JsonObject { ["dimension_plan"] = Items(["frame"]), ["tolerances"] = spec["tolerances"]?.DeepClone() }, ["frame"]),
            "tables" => With(new JsonObject { ["dimension_plan"] = Items(["hole_table"]) }, ["hole_table"]),
            "notes" => With(new JsonObject
            {
                ["dimension_plan"] = Items(["roughness"]),
                ["notes"] = spec["notes"]?.DeepClone(),
                ["properties"] = spec["properties"]?.DeepClone(), ["status"] = spec["status"]?.DeepClone()
            }, ["roughness"]),
            _ => new JsonObject()
        }).ToJsonString(opts);
    }

    /// A stage's prompt: the reviewer's comments in a fix round, its job,
    /// the owner's rules where they apply, the request, the sheets, the
    /// approved plan's part of the work, this stage's gate, the analysis,
    /// the survey and the lessons.
    public static string Prompt(Stage stage, string request, string specPart, string gateText,
        string analysis, string survey, List<Lessons.Lesson> lessons, int pictures, bool training,
        string knowledge = "", string reviewItems = "")
    {
        var p = new StringBuilder();
        // In a fix round the review comments come first, and the "HOW THIS STAGE WORKS" heading
        // turns the brief that follows into background for them.
        if (reviewItems.Length > 0)
            p.Append("REVIEW FIX - the senior draftsman (the reviewer) marked these comments for YOUR stage on the finished drawing. Do EVERY one, in ")
             .Append("place: the action on the targets named, with the entities given, until the drawing shows exactly what 'expected' says; then ")
             .Append("verify it as 'check' says (read the value back, capture the region). Change nothing the comments do not name. In stage_done ")
             .Append("list each comment id under done or open (open with the reason).\n")
             .Append(reviewItems).Append("\n\nHOW THIS STAGE WORKS:\n");

        // The stage brief is always included, whether or not this is a review round.
        p.Append(stage.Brief).Append("\n\n");
        // This fixed rules paragraph on visible lines, duplicate sizes and tolerances is added
        // only to the features, sections and layout stages.
        if (stage.Id is "features" or "sections" or "layout")
            p.Append("THE OWNER'S RULES (2026-10-24): dimensions attach to VISIBLE lines only - a feature " +
                "hidden in a view is dimensioned in the view from the other side or a section (drawing_check " +
                "flags on_hidden_line); ONE dimension per feature in the whole drawing - never the same size " +
                "or position again on another view or sheet (duplicate_feature); no tolerance on a dimension " +
                "unless the plan gives that feature its own (the general tolerance in the title block covers " +
                "the rest); a feature with a position frame is located by BASIC dimensions only.\n\n");
        // Optional knowledge text is inserted before the request and skipped when it is empty,
        // which is its default.
        if (knowledge.Length > 0) p.Append(knowledge).Append("\n\n");
        p.Append("REQUEST: ").Append(request).Append('\n');
        // The count is written as given, so 0 still produces "0 attached picture(s)".
        p.Append($"THE SHEETS NOW: {pictures} attached picture(s), one per sheet - zoom in with capture_views (views ['current'] with sheet, drawing_view or region_sheet_mm).\n");
        p.Append("THE APPROVED PLAN'S PART FOR THIS STAGE (what the app placed from it is on the sheets):\n").Append(specPart).Append('\n');
        // A plain substring test on the serialised spec part, which depends on SpecFor using
        // exactly the key intents_to_resolve.
        if (specPart.Contains("\"intents_to_resolve\""))
            p.Append("intents_to_resolve are the planner's items without entity ids: the app could not place them. Unless the sheets already show them (an item of the plan or the analysis placed the same size), find their entities (find_entities on the model, or the survey) and place each with this stage's tools.\n");
        // The gate text is usually GateText's output: PASS or FAIL followed by one line per
        // failure.
        p.Append("THIS STAGE'S GATE (the app's check of this stage's work only):\n").Append(gateText).Append('\n');
        if (analysis.Length > 0) p.Append(analysis).Append('\n');
        // The survey is introduced as the source of entity ids so the agent reuses it instead of
        // surveying again; an empty survey is left out.
        if (survey.Length > 0) p.Append("PART SURVEY (entity ids for this stage's tools; do not survey again):\n").Append(survey).Append('\n');
        if (lessons.Count > 0)
        {
            p.Append("LESSONS FROM EARLIER DRAWINGS FOR THIS STAGE (follow them):\n");
            // Each lesson becomes one bullet: its rule, plus its reason in parentheses when
            // Because is not empty.
            foreach (var l in lessons) p.Append("- ").Append(l.Rule).Append(l.Because.Length > 0 ? " (" + l.Because + ")" : "").Append('\n');
        }

        // Only one closing instruction is chosen. Review items take precedence, then training mode
        // asks for everything the stage owns, and otherwise only gate failures and clearly missing
        // items are asked for.
        p.Append(reviewItems.Length > 0
            ? "Do the review comments above first, then fix any gate failure your changes caused. "
            : training
                ? "Work through everything this stage owns: fix every gate failure and add what the pictures show is missing for this stage. "
                : "Fix the gate failures; add only what is clearly missing for this stage. ");
        // This rule and the stage_done instruction after it are appended in every case, including
        // review rounds.
        p.Append("Never delete what the app or an earlier stage placed unless you put the correct one in its place in this stage; if you cannot, leave it and name it under open. ");
        p.Append("Use only this stage's tools; batch independent calls. When done, call stage_done with what you did and what is still open.\n");
        return p.ToString();
    }

    /// The gate result as text: PASS or FAIL, then one line per failure
    /// and per problem.
    public static string GateText(JsonElement result)
    {
        // Without a "gate" property the text is the literal "(no gate)", with neither PASS nor
        // FAIL.
        if (!result.TryGetProperty("gate", out var gate)) return "(no gate)";
        // PASS needs a JSON true. A missing pass, false, or the string "true" all read as FAIL.
        var b = new StringBuilder(gate.TryGetProperty("pass", out var p) && p.ValueKind == JsonValueKind.True ? "PASS" : "FAIL");
        if (gate.TryGetProperty("failures", out var fails) && fails.ValueKind == JsonValueKind.Array)
            foreach (var f in fails.EnumerateArray())
                b.Append("\n- ").Append(Str(f, "sheet").Length > 0 ? Str(f, "sheet") + ": " : "")
                    .Append(Str(f, "code")).Append(": ").Append(Str(f, "what"));
        if (result.TryGetProperty("problems", out var problems) && problems.ValueKind == JsonValueKind.Array)
            foreach (var pr in problems.EnumerateArray()) b.Append("\n- problem: ").Append(pr.GetString());
        return b.ToString();
    }

    /// A gate in progress is fine (no retry needed): its only failures are
    /// the layout codes other stages resolve.
    public static bool LayoutOnly(JsonElement result)
    {
        // A passing gate returns false: the method reports a failing gate whose failures are all
        // layout codes, and a pass is not that case.
        if (GatePassed(result)) return false;
        // A missing gate, a missing or non-array failures list, or an empty list all return false,
        // because there is nothing to excuse.
        if (!result.TryGetProperty("gate", out var gate) || !gate.TryGetProperty("failures", out var fails) ||
            fails.ValueKind != JsonValueKind.Array || fails.GetArrayLength() == 0) return false;
        // Any entry in problems makes the result not layout-only, since problems carry no layout
        // code.
        if (result.TryGetProperty("problems", out var problems) && problems.ValueKind == JsonValueKind.Array &&
            problems.GetArrayLength() > 0) return false;
        // Str never returns null, so the pattern always matches, and a missing code gives "",
        // which is not in LayoutCodes. Example: codes ["overlaps","off_sheet"] give true, while
        // ["overlaps","duplicate_feature"] give false.
        return fails.EnumerateArray().All(x => Str(x, "code") is { } code && LayoutCodes.Contains(code));
    }

    /// <summary>
    /// Requires a gate object whose pass is the JSON literal true; anything else counts as not
    /// passed.
    /// </summary>
    public static bool GatePassed(JsonElement result) =>
        result.TryGetProperty("gate", out var g) && g.TryGetProperty("pass", out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Uses gate.count when it is a number. Otherwise a passed gate counts 0 and any other result
    /// counts 1, so a result without a gate counts 1.
    /// </summary>
    public static int GateCount(JsonElement result) =>
        result.TryGetProperty("gate", out var g) && g.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetInt32() : GatePassed(result) ? 0 : 1;

    // The input schema of the stage_done tool.
    public static JsonObject DoneSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["done"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "What this stage added or changed, one line each."
            },
            ["open"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "What this stage could not do, with why."
            }
        },
        ["required"] = new JsonArray("done")
    };

    /// <summary>
    /// Returns "" for a missing or non-string property, so callers can test Length and concatenate
    /// without null checks. A numeric sheet number therefore reads as "".
    /// </summary>
    private static string Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
