using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>Rebuilding an existing part from scratch as a new part: recognising the request, and the rules the planner and the builder follow.</summary>
public static class RecreateTask
{
    /// <summary>
    /// The first branch matches a rebuild verb, unless it is followed by a drawing, sketch, mates,
    /// views or dimensions. The second matches build, model or make with "from scratch", a cleaner
    /// tree or fewer features up to 60 characters later. Singleline lets that gap cross lines.
    /// </summary>
    private static readonly Regex Asks = new(@"\b(re-?create|re-?model|reverse[- ]?engineer|replicate)\b(?!\s+(the\s+|this\s+)?(drawings?|sketch(es)?|mates?|views?|dimensions?)\b)|\b(re-?build|build|model|make)\b.{0,60}\b(from scratch|again as a new part|clean(er)? (feature )?tree|(minimum|fewer|fewest|minimal)( number of)? features)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Anchored at the start of the message. The \b keeps "going" or "nextly" from matching "go" or
    /// "next".
    /// </summary>
    private static readonly Regex GoesOn = new(@"^\s*(ok(ay)?|yes|go|go ahead|continue|carry on|proceed|approved?|try again|again|next|start|do it|stage\s*\d)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// A null request is never a rebuild request.
    /// </summary>
    public static bool Is(string request) => request is not null && Asks.IsMatch(request);

    /// <summary>Whether the message asks for a rebuild, or is a short go-ahead following such a request among the last four earlier messages.</summary>
    public static bool Applies(string message, IEnumerable<string> earlier)
        => Is(message) || (message.Length <= 200 && GoesOn.IsMatch(message) && earlier.TakeLast(4).Any(Is));

    /// <summary>The last verdict compare_parts gave in a tool line, or null when there is none.</summary>
    public static string? Verdict(string toolLine)
    {
        // Cheap check first, since only compare_parts output is searched for a verdict.
        if (!toolLine.Contains("compare_parts", StringComparison.Ordinal))
        {
            return null;
        }
        // \W{1,8} lets quotes, a colon and spaces sit between "verdict" and its value, as in
        // "verdict": "identical". Matching is case-sensitive, and the last match wins when a line
        // holds several results.
        return Regex.Matches(toolLine, @"verdict\W{1,8}(identical|different|inconclusive)\b").LastOrDefault()?.Groups[1].Value;
    }

    /// <summary>Whether a tool call may change the part's geometry; tools that only save, compare, open, export, rename, colour or point do not.</summary>
    public static bool ChangesGeometry(string tool) => tool is not ("save_document" or "compare_parts" or "open_document" or "set_custom_properties" or "export_document" or "rename_feature" or "set_appearance" or "point_at");

    /// <summary>The planner's rules for recreating an existing part.</summary>
    public const string Rules = """


              RECREATE AN EXISTING PART (this replaces the rules about `operations` and about leaving reading to the builder):
              - The WHOLE part is rebuilt from scratch as a new part; the original is never changed. Inserting, importing, copying or Save-As of the original's body is not a rebuild.
              - Read ALL its parameters first with read_recipe (follow 'next' to the end), then plan. A part without a feature tree (STEP, imported) is read with part_feature_survey and read_profile instead. Plan only features you found in it: never assume one from its looks or name.
              - Work out how the body is built BEFORE drafts and radii: 1 plain shape, 2 holes, 3 patterns and mirrors, 4 drafts, 5 fillets and chamfers. Join features that can be one (same plane and depth, same radius, same draft and neutral plane). Keep the original's order where a later feature needs an earlier one. When few features and an exact match cannot both be had, EXACT wins: keep the extra features, in named folders.
              - `plan` = the stages in order, each with the features it makes and how they were found. Leave `operations` empty: the builder measures each stage's exact values with read_recipe, builds it, and goes on. Same origin and orientation as the original.
              - It is finished only when compare_parts says "identical": size, volume, subtraction both ways, every face, and the form/fit/function features (holes and their depths, threads, bosses, pads and levels, grooves). Never plan an approximation.

              """;

    /// <summary>The builder's half of it: what the plan leaves out, which is the mechanical reading.</summary>
    public const string BuilderRules = """


              RECREATE AN EXISTING PART: rebuild ALL of it, stage by stage, without stopping between stages. Order: plain shape, holes, patterns, drafts, radii. For each stage get the details from read_recipe with features=[...] (several at a time): its sketches go straight into create_sketch with coordinates='model', its near_mm points into the 'edges' or 'faces' selector of fillet, chamfer and draft (fillet: within_mm = the radius; draft: the within_mm read_recipe gives). Send a stage as one execute_operations call. read_profile gives finished outlines where the recipe cannot (selected contours, up-to-surface ends, values that could not be read, imported parts). Exact wins over few features. Values come from the original, never from estimates. Use compare_parts checks=["size","fff"] after a stage (light) - differences are expected until the end and list what is still missing; run the full compare_parts only when those agree. Its tolerance is calculated for you: never work it out yourself. Never insert, import or copy the original's body. Do not end because the part is large: end only when compare_parts says "identical", or when one named operation cannot be done with any tool (say exactly which feature and what failed; everything else is still built).

              """;
}
