using System.Text.Json;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Drawing mode's review loop: the drawing is reviewed for what is wrong and what
/// is missing, and the comments become the fix plan that a fixer carries out. The
/// loop repeats while the drawing still has open comments and while the comments
/// get fewer from one round to the next, so a fixer that cannot fix something does
/// not keep the review going for nothing. Each round is bounded in time, and the
/// whole loop is bounded in rounds.
/// </summary>
public static class DrawingRounds
{
    /// <summary>Review and fix rounds at most, after the first draft.</summary>
    public const int Max = 3;

    /// <summary>
    /// A review round's check-off of the fix round is time-boxed, not
    /// call-boxed: the drawing is drawn on MightyCad itself and every tool
    /// call is a round trip, so a count runs out before a full check-off.
    /// </summary>
    public static readonly TimeSpan CheckOffTime = TimeSpan.FromMinutes(3.5);
    /// <summary>
    /// The check-off brief states this limit next to CheckOffTime, so whichever runs out first
    /// applies.
    /// </summary>
    public const int CheckOffTurns = 5;

    /// <summary>Review rounds a user-asked fix goes through (first pass plus one re-check).</summary>
    public const int UserRounds = 2;

    /// <summary>
    /// A fix round is time-boxed, not call-boxed: the assembly move takes drags
    /// on MightyCad itself and every tool call is a round trip, so a count that
    /// is right for the arrangement can run out in the middle of drawing it.
    /// </summary>
    public static readonly TimeSpan FixTime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How many of the fix plan's items one fix round carries out. A sweep that
    /// runs out of time has still done its items top of the plan down.
    /// </summary>
    public const int PerRound = 40;

    /// <summary>
    /// Rounds the loop runs at most: the full count in training, one fewer otherwise.
    /// </summary>
    public static int Limit => DrawingRounds.Training ? DrawingRounds.Max : DrawingRounds.Max - 1;

    /// <summary>MIGHTYCAD_TRAINING=1 lifts the ceiling to the full loop.</summary>
    public static bool Training => Environment.GetEnvironmentVariable("MIGHTYCAD_TRAINING") == "1";

    /// <summary>Extra instructions for the review round, which also draws the plan.</summary>
    public static string ReviewerBrief(int round, string previous)
    {
        var b = new System.Text.StringBuilder();
        b.Append($"\n\nINTERNAL REVIEW, ROUND {round}. You are the senior draftsman who checks this drawing before it goes to the manufacturer. ")
         .Append("The pictures show every sheet whole and then in zoomed tiles (each labelled with its place and sheet coordinates); zoom in further ")
         .Append("with capture_views (views ['current'] with sheet, drawing_view or region_sheet_mm) wherever you need to read something. Go over EVERY ")
         .Append("tile of EVERY sheet and write ALL your comments in punch_list - one item per problem, nothing merged, nothing left out because it ")
         .Append("is small: a manufacturer must not be able to tell this drawing from a senior draftsman's. Look at:\n")
         .Append("- views: the right views at a readable scale; a section wherever an inside feature (groove, bore, pocket, wall, channel) is not ")
         .Append("shown true; a detail wherever a feature is too small to dimension; nothing overlapping, cut off or off the sheet; views aligned ")
         .Append("and labelled; no empty or useless view.\n")
         .Append("- dimensions: every feature of the part fully defined - sizes AND positions from the datums (patterns with their count and ")
         .Append("spacing, holes in callouts or tables); none missing, none twice; readable (not over lines or other text), spaced, leaders short ")
         .Append("and not crossing views or each other, text horizontal; every section and detail carries the dimensions it was made for.\n")
         .Append("- GD&T: datum features on the functional faces; frames on what needs them, with the right references; nothing dangling.\n")
         .Append("- hole tables: the right holes, true sizes and depths, origin at the datums, tags at their holes.\n")
         .Append("- notes, annotations and symbols (roughness, marks): the right content, placed by what they mean, not over geometry.\n")
         .Append("- title block and scale labels, sheet layout and balance, line styles and colour (everything black, one text height).\n");
        // An empty previous list marks the first review round, which gets the full review only.
        // Later rounds also get the check-off, labelled with the round before.
        if (!string.IsNullOrEmpty(previous))
            b.Append($"CHECK-OFF OF THE FIX ROUND - you have about {CheckOffTime.TotalMinutes:0.#} minutes and at most {CheckOffTurns} tool calls: judge from the ")
             .Append("attached sheets and the automatic check, zoom (capture_views) only where a picture cannot tell. PREVIOUS PUNCH LIST (round ")
             .Append(round - 1).Append(") - report each item in `previous` as done / not_done / partly / worse; carry each item that is not done into the ")
             .Append("new punch_list with its id (and its fixable_by and order), and add only what the fix round broke or a look at the sheets shows ")
             .Append("is plainly wrong - not a fresh full review:\n").Append(previous).Append('\n');
        b.Append("THE PUNCH LIST IS THE FIX PLAN: ONE fixer sweeps the whole drawing and does every item marked fixable_by 'fixer' in one pass, in your ")
         .Append("`order` - content first (views, dimensions, GD&T), then sections and details, notes and title block, layout and placement last; ")
         .Append("items that move the same annotations or views next to each other. Mark 'mightycad' what no drawing tool can do (it is reported to ")
         .Append("MightyCad, not attempted) and 'engineer' what needs the engineer's decision (an open question); neither is a reason to leave a ")
         .Append("fixable item out. ");
        b.Append("WRITE EACH COMMENT SO A FIXER CAN DO IT WITHOUT ASKING: give its `stage` (what kind of work it is). Give ")
         .Append("the `action` (add, delete, move, change, replace); the `targets` by their exact names from drawing_list_annotations or get_drawing_info ")
         .Append("('RD3@Drawing View1', 'DetailItem268', 'Detail View J (5 : 1)'); the model `entities` the fix needs (ids from the part survey or the ")
         .Append("analysis - read them with find_entities when they are not there); `expected` - exactly the text, value and place the drawing shows when ")
         .Append("it is done; and `check` - how the fixer proves it (the drawing_check code that clears, the value read back). One problem per comment: ")
         .Append("a missing size and a misplaced one are two comments, for their own stages.\n");
        // The pass rule matches Continue, where a count of 0 ends the loop.
        b.Append("Put the comments in punch_list (not in issues). The verdict is pass only when punch_list is empty. Summary: one sentence.\n");
        return b.ToString();
    }

    /// <summary>The comments of one stage, written out for that stage's instructions.</summary>
    public static string ForStage(IEnumerable<JsonElement> items)
    {
        var b = new System.Text.StringBuilder();
        foreach (var c in items)
        {
            b.Append("- ").Append(S(c, "id")).Append(" [").Append(S(c, "sheet")).Append(" | ").Append(S(c, "where"));
            var sev = S(c, "severity");
            // ToUpperInvariant keeps the action word the same whatever the host culture is.
            b.Append(sev is { Length: > 0 } ? " | " + sev : "").Append("] ").Append(S(c, "action").ToUpperInvariant()).Append(": ").Append(S(c, "problem"))
                .Append("\n    fix: ").Append(S(c, "fix"));
            // Optional lines are written only when they have content, so an item without targets,
            // entities, expected or check adds no empty labels.
            var targets = Arr(c, "targets");
            if (targets is { Length: > 0 }) b.Append("\n    targets: ").Append(targets);
            var entities = Arr(c, "entities");
            if (entities is { Length: > 0 }) b.Append("\n    entities: ").Append(entities);
            var expected = S(c, "expected");
            if (expected is { Length: > 0 }) b.Append("\n    expected: ").Append(expected);
            var check = S(c, "check");
            if (check is { Length: > 0 }) b.Append("\n    check: ").Append(check);
            b.Append('\n');
        }
        return b.ToString();
    }

    /// <summary>A JSON string array as one comma-separated string.</summary>
    private static string Arr(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array
            ? string.Join(", ", v.EnumerateArray().Select(v => v.ToString()))
            : "";

    /// <summary>Instructions for the drawing fixer - one agent carrying out the plan's items in order.</summary>
    public static string FixerBrief(string punchList, int pictures)
        => "PUNCH LIST - the senior draftsman's comments on this drawing ("
           + $"{pictures} attached picture(s) show every sheet whole and in zoomed tiles, "
           + "as the reviewer saw them):\n"
           + punchList + "\n"
           + $"ONE SWEEP OF THE WHOLE DRAWING IN ABOUT {FixTime.TotalMinutes:0} MINUTES: you do all of the plan's items in this pass, in its order, on every "
           + "sheet - no other agent comes after you this round. Batch what goes together (several moves in one drawing_move_annotations, several items in one drawing_dimension_plan call) and do not re-read what a tool result already told you. Do EVERY item of THIS ROUND - views, sections, details, dimensions, GD&T, hole tables, notes, annotations, title block, layout, colour. What is broken is redone (delete the bad view or annotation and make it right), not patched around. Work item by item, sheet by sheet; after each sheet's items LOOK at the result with capture_views (views ['current'] with sheet, drawing_view or region_sheet_mm) and correct whatever does not read right. Do not end your turn while an item of this round is untried - stopping after a couple of easy items is a failed round. Standards and company conventions were settled in the plan: do not ask for them or wait on them (no request_convention_drawings) - work the list; and do not survey the part again (its entity ids are in the plan and the analysis). Then drawing_check and save. Your summary gives each item id with done or not done (and why).";

    /// <summary>The punch list's comments; null when the JSON has no punch array.</summary>
    public static List<JsonElement>? Items(JsonElement review)
    {
        // Null means the review had no punch list at all, which callers can tell apart from an
        // empty list.
        if (review.ValueKind != JsonValueKind.Object || !review.TryGetProperty("punch_list", out var pl) || pl.ValueKind != JsonValueKind.Array)
            return null;
        // Entries that are not JSON objects are dropped silently, because every reader here looks
        // up properties on each entry.
        return pl.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).ToList();
    }

    /// <summary>
    /// Whether the loop continues after this round: open comments remain, the
    /// budget is not spent, and the count of comments has come down.
    /// </summary>
    public static bool Continue(int count, int attempt, ref int best, ref int stale)
    {
        // With attempt counted from 0, a Limit of 2 allows attempts 0 and 1 and a Limit of 3
        // allows 0 to 2. This check comes before the best/stale bookkeeping, so a last or clean
        // round leaves best and stale as they were.
        if (count == 0 || attempt + 1 >= DrawingRounds.Limit) return false;
        if (count < best)
        {
            best = count;
            stale = 0;
            return true;
        }

        // A round that does not lower the count is tolerated once and stops the loop the second
        // time. For example, counts 8, 8, 8 give stale 1 (continue) and then stale 2 (stop).
        // Remaining reports "stopped getting better" on the same stale >= 2.
        return ++stale < 2;
    }

    public static string ForFixer(JsonElement review, string evidence)
    {
        // When there is no punch_list array, the plan is empty and gets a "0 of 0" header rather
        // than failing.
        var items = Items(review) ?? [];
        // Items marked for the CAD tool or the engineer are kept out of the plan and out of its
        // counts. They are listed separately so the fixer sees them without attempting them.
        var fixable = items.Where(i => !Deferred(i)).ToList();
        // The original index is captured before sorting so it can serve as the last tie-breaker.
        // The sort key is the reviewer's order, with items lacking a numeric order last
        // (int.MaxValue), then major severity first, then the reviewer's listing order.
        var order = fixable
            .Select((i, n) => (i, n))
            .OrderBy(x => HasOrder(x.i))
            .ThenBy(x => S(x.i, "severity") == "major" ? 0 : 1)
            .ThenBy(x => x.n)
            .Select(x => x.i)
            .ToList();
        // Only the first PerRound items are handed over. With 45 fixable items, 40 go into this
        // round and the remaining 5 are listed by id only.
        var round = order.Take(PerRound).ToList();
        var b = new System.Text.StringBuilder();
        b.Append($"THE FIX PLAN, IN ORDER: {round.Count} of {fixable.Count} item(s)")
         .Append(fixable.Count > round.Count ? " - the others come in the next round, do not start them" : "")
         .Append(":\n");
        foreach (var i in round)
        {
            b.Append("- ").Append(S(i, "id")).Append(" [").Append(S(i, "sheet")).Append(" | ").Append(S(i, "where"))
             .Append(" | ").Append(S(i, "category"));
            var sev = S(i, "severity");
            b.Append(sev is { Length: > 0 } ? " | " + sev : "");
            b.Append("] ").Append(S(i, "problem")).Append(" -> ").Append(S(i, "fix")).Append('\n');
        }
        if (fixable.Count > round.Count)
            b.Append("LATER ROUNDS (for context only): ")
             .Append(string.Join(", ", order.Skip(PerRound).Select(i => S(i, "id"))))
             .Append('\n');
        {
            var rest = items.Where(Deferred).ToList();
            if (rest is { Count: > 0 })
                b.Append("NOT FOR YOU (MightyCad or the engineer - do not attempt): ")
                    .Append(string.Join("; ", rest.Select(i => S(i, "id") + " " + S(i, "problem")))).Append('\n');
        }
        if (evidence.Length > 0)
            b.Append("AUTOMATIC CHECK (deterministic; the punch list above decides):\n")
                .Append(evidence.Length > 4000 ? evidence.Substring(0, 4000) + "…" : evidence)
                .Append('\n');
        return b.ToString();
    }

    public static string ForReviewer(JsonElement review)
    {
        var items = Items(review) ?? [];
        var b = new System.Text.StringBuilder();
        foreach (var i in items)
        {
            b.Append("- ").Append(S(i, "id")).Append(" [").Append(S(i, "sheet")).Append(" | ").Append(S(i, "where")).Append(" | ");
            var stage = S(i, "stage");
            // When an item has no stage, its category is shown instead, which is the field
            // ForFixer prints.
            b.Append(stage is { Length: > 0 } ? stage : S(i, "category")).Append("] ").Append(S(i, "problem")).Append(" -> ").Append(S(i, "fix"));
            var exp = S(i, "expected");
            b.Append(exp is { Length: > 0 } ? " (expected: " + exp + ")" : "").Append('\n');
        }
        return b.ToString();
    }

    public static string Remaining(List<JsonElement> punch, int rounds, int stale)
    {
        // "round" takes the plural ending for every count except exactly 1.
        var b = new System.Text.StringBuilder($"**The drawing went through {rounds} review round{(rounds == 1 ? "" : "s")}{(stale >= 2 ? " and stopped getting better" : "")}.** ");
        b.Append($"These {punch.Count} comment(s) are still open - tell me which to take on:\n");
        foreach (var i in punch)
        {
            b.Append("- ").Append(S(i, "sheet")).Append(", ").Append(S(i, "where")).Append(": ").Append(S(i, "problem"));
            var fix = S(i, "fix");
            b.Append(fix is { Length: > 0 } ? " → " + fix : "").Append('\n');
        }

        return b.ToString();
    }

    /// <summary>
    /// A missing or non-string property reads as "", so a numeric id or severity prints as empty
    /// rather than throwing.
    /// </summary>
    private static string S(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static bool Deferred(JsonElement i)
    {
        var by = S(i, "fixable_by");
        return by == "mightycad" || by == "engineer";
    }

    private static int HasOrder(JsonElement i)
        => i.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out var n)
            ? n
            : int.MaxValue;
}
