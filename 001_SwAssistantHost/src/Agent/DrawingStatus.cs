namespace SwAssistant.Host.Agent;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Drawing work runs in one of two modes. DRAFT (default) never blocks on missing
// approved values: it asks the knowledge base and named engineering practices,
// records every assumption with its basis, and marks the sheet DRAFT with
// (P) markers plus an open-items table. RELEASE keeps the production behaviour:
// missing function/standard/tolerance data blocks with concise questions and the
// (P) markers are removed only after approval (drawing_mark_draft action=release).
// The drawing_status parameter is carried in the plan like any other parameter
// and is visible/editable on the plan card.
public static class DrawingStatus
{
    public const string Parameter = "drawing_status";

    /// <summary>
    /// Blank leading and trailing lines let this text be joined to other prompt sections without
    /// manual separators.
    /// </summary>
    public const string Planning = """

DRAWING STATUS: every drawing task carries a plan parameter `drawing_status` = DRAFT (default; basis 'given' when the engineer
asked for a draft, else 'default') or RELEASE (only when the engineer asks for a release / production / approved drawing). The
engineer can change it on the plan card. In DRAFT, do NOT put missing approvals, specifications or tolerance limits in ask_user -
propose them as parameters with basis 'proposed' (value, source/page or engineering-practice basis, who must approve) and plan the
full drawing. ask_user is only for contradictions, geometry that cannot be built, or choices that change what gets built.

""";

    /// <summary>
    /// Word boundaries keep "approved for" and the other phrases from matching inside longer words;
    /// the "manufactur\w*" stem covers manufacture, manufacturing and manufactured.
    /// </summary>
    private static readonly Regex ReleaseWords = new(
        @"\b(for release|release (?:the )?drawing|released drawing|production release|for production|for manufactur\w*|approved for)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// An explicit plan parameter takes precedence over the request text, so a plan set to DRAFT
    /// stays draft even when the request says "for production".
    /// </summary>
    public static bool IsRelease(JsonElement? plan, string request)
    {
        // A null plan, or one that is not an object or has no parameters array, skips straight to
        // the request-text check.
        if (plan is { ValueKind: JsonValueKind.Object } p &&
            p.TryGetProperty("parameters", out var parameters) && parameters.ValueKind == JsonValueKind.Array)
            foreach (var param in parameters.EnumerateArray())
            {
                if (param.ValueKind != JsonValueKind.Object) continue;
                if (!param.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String) continue;
                // Loose name match: drawing_status, "drawing status", drawing-status and
                // drawingstatus in any case are all accepted.
                if (!Regex.IsMatch(nameEl.GetString()!, @"drawing[ _-]?status", RegexOptions.IgnoreCase)) continue;
                // The first matching parameter decides; it counts as release only when its value
                // contains release, production or approved, and otherwise, including a missing
                // value, it is draft.
                return param.TryGetProperty("value", out var v) &&
                       Regex.IsMatch(v.ToString(), @"release|production|approved", RegexOptions.IgnoreCase);
            }
        // Without a status parameter, release mode is inferred only from phrases in the request;
        // anything else defaults to draft.
        return ReleaseWords.IsMatch(request);
    }

    public static string Rules(bool release) => release ? Release : Draft;

    private const string Draft = """

DRAWING STATUS: DRAFT (default). Missing approvals, specifications or tolerance limits do NOT stop the work.
- For every unresolved input propose a value: search_knowledge first (cite source + page); else a named standard or established
  engineering practice; else a conservative placeholder stated as such. Keep each proposal as a plan parameter with basis 'proposed'.
- Build the COMPLETE drawing: views, sections, dimensions, fits/tolerances, GD&T where function needs it, notes and title block.
- Mark the draft with drawing_mark_draft: (P) on every proposed dimension/tolerance/frame/note, the DRAFT - NOT FOR MANUFACTURE note,
  and the OPEN ITEMS table (item, proposed value, basis, who approves). Report the same open items in your summary.
- Never present a draft as approved or released, and never invent approval records, revisions or signatures.
- Stop and ask ONLY for contradictory requirements, geometry that cannot be built, or information that changes what is built.
- Review: checks that depend only on values awaiting approval get status 'proposed' (evidence: the value and its basis), not
  'blocked'. Verdict blocked is only for contradictions or unbuildable work; everything else is pass or fix.

""";

    private const string Release = """

DRAWING STATUS: RELEASE. The engineer asked for a release drawing: every tolerance, fit, material/finish/inspection specification,
GD&T value, revision and approval record must be confirmed by the engineer or an approved source. Missing ones stop the work with
concise numbered questions (verdict blocked); nothing proposed or (P)-marked may remain. When all open items of an earlier draft are
approved, update the values and run drawing_mark_draft action=release to remove the draft markings, then drawing_revise.

""";
}
