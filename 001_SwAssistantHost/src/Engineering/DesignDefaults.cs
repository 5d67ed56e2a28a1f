/*
 * Keeps the standing design-defaults sheet as markdown: the engineer's file in the settings
 * directory when one exists, otherwise the BuiltIn constant. Current is the one read path, and
 * Context and DraftAsync both build on it. Save writes the file that Current looks for, and
 * deletes it when given blank text. DraftAsync asks the model for a new sheet built from the
 * current one, the conventions report and knowledge-base search hits, and returns that text
 * without saving it, so the engineer reviews it before calling Save. Reads and writes are both cut
 * to MaxChars characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Anthropic;
using Anthropic.Models.Messages;
using SwAssistant.Host.Agent;

namespace SwAssistant.Host.Engineering;

/// <summary>The engineer's standing design rules - the Settings cog's "Design defaults" sheet. The parameter
/// list and the engineering calculations apply them: every value the engineer did not state in the request
/// or the PRD. The engineer no longer gets asked for those values; they fill every Basis = standard row in
/// "Standards and design rules used". Stored as ONE markdown file the engineer edits; a built-in set of
/// per-material / per-process factors ships in the binary and is used until the file exists.</summary>
public static class DesignDefaults
{
    /// <summary>
    /// Applied on both write and read: a 20000-character file written by hand is served as its
    /// first 16000 characters, and Save truncates the same way.
    /// </summary>
    public const int MaxChars = 16000;

    /// <summary>
    /// Computed on each access rather than cached; the existence check, the read, the write and the
    /// delete all use this same path.
    /// </summary>
    public static string FilePath => Path.Combine(SettingsStore.Dir, "design-defaults.md");

    /// <summary>True once the engineer saved their own set - drives the Settings button's colour.</summary>
    public static bool IsCustom => File.Exists(FilePath);

    /// <summary>The sheet the calculation gets: the engineer's file, else the built-in defaults.</summary>
    public static string Current()
    {
        // Any read failure, such as a locked or unreadable file, is swallowed and falls through to
        // the built-in sheet, so callers of Current never get an exception.
        try
        {
            if (File.Exists(FilePath))
            {
                string text = File.ReadAllText(FilePath);
                // An empty file counts as absent and yields BuiltIn. IsNullOrEmpty does not treat
                // a whitespace-only file as empty, so such a file is returned as it is.
                if (!string.IsNullOrEmpty(text)) return text.Length > MaxChars ? text[..MaxChars] : text;
            }
        }
        catch { }
        // Reached when there is no file, the file is empty, or reading threw.
        return BuiltIn;
    }

    /// <summary>
    /// Persists the engineer's edited sheet, and blank input resets to the built-in sheet.
    /// </summary>
    public static void Save(string text)
    {
        // Blank or whitespace-only text deletes the file, which makes IsCustom false and Current
        // return BuiltIn again. A failed delete is ignored and leaves the old file in place.
        if (string.IsNullOrWhiteSpace(text))
        {
            try { File.Delete(FilePath); } catch { }
            return;
        }
        // The settings directory may not exist before the first save, and WriteAllText throws
        // without it. Unlike the delete above, write errors propagate to the caller.
        Directory.CreateDirectory(SettingsStore.Dir);
        // UTF8Encoding(false) writes no byte order mark, so the file starts directly with the
        // markdown text.
        File.WriteAllText(FilePath, text.Length > MaxChars ? text[..MaxChars] : text, new UTF8Encoding(false));
    }

    /// <summary>The block handed to the calculation and to the parameter list.</summary>
    public static string Context() =>
$"""

DESIGN DEFAULTS (the engineer's standing guidelines - use them for every value the request does not give; such a parameter has basis 'standard' with the note 'design defaults'. Do NOT ask the engineer about anything they cover):
{Current().Trim()}

""";

    /// <summary>The topics whose knowledge-base chunks are pulled as source material for a draft.</summary>
    private static readonly string[] Topics =
    {
        "wall thickness plastic part design guideline",
        "snap fit cantilever design strain",
        "clearance fit tolerance mating parts",
        "fillet radius stress concentration design rule",
        "screw boss self tapping insert design",
        "draft angle rib injection moulding",
        "3D printing FDM design rules tolerance",
        "sheet metal bend radius hole distance",
        "machining pocket corner radius minimum wall",
        "clearance hole tapped hole thread depth",
        "enclosure PCB mounting standoff clearance",
    };

    /// <summary>Drafts the sheet from the knowledge base (as found) and the recorded conventions, for the
    /// engineer to review and save. No authority, no facts invented: the prompt takes values only from the
    /// sources handed to it.</summary>
    public static async Task<string> DraftAsync(ProviderClient client, string model, System.Threading.CancellationToken ct)
    {
        // Collects one "## topic" section per topic that returned hits; it stays empty when the
        // knowledge base is unavailable or every search fails.
        var ev = new StringBuilder();
        var kb = KnowledgeStore.Current();
        // When the knowledge base is not available, the loop is skipped and the prompt says the
        // knowledge base is empty.
        if (kb.Available)
            foreach (string topic in Topics)
            {
                // A failing search or serialization skips only that topic; the draft still goes
                // ahead with the other sources.
                try
                {
                    // Takes the top 3 hits per topic. Serializing as object includes the
                    // properties of the runtime type of the result, not just those of the declared
                    // type.
                    JsonNode? node = JsonSerializer.SerializeToNode<object>(kb.Search(topic, 3));
                    string json = node?.ToJsonString() ?? "";
                    // JSON of 20 characters or fewer is treated as no hits; an empty array, "[]",
                    // is 2 characters. Each section is capped at 3500 characters, so the eleven
                    // topics add at most 38500 characters plus headings.
                    if (json.Length > 20) ev.Append("## ").Append(topic).Append('\n')
                        .Append(json.Length > 3500 ? json[..3500] : json).Append("\n\n");
                }
                catch { }
            }

        string conventions = "";
        // The conventions report is optional: a missing file or a read error leaves the string
        // empty, and the prompt then says "(none recorded)".
        try { if (File.Exists(ConventionsStore.ReportPath)) conventions = File.ReadAllText(ConventionsStore.ReportPath); } catch { }
        // Capped at 6000 characters before it goes into the prompt.
        if (conventions.Length > 6000) conventions = conventions[..6000];

        // The current sheet goes in whole, up to MaxChars, as the structure to keep. The prompt
        // tells the model that conventions and excerpts override it, and empty sources are
        // replaced by explicit placeholders.
        string prompt =
            "Write the DESIGN DEFAULTS sheet of a mechanical engineering team: the values an AI CAD assistant uses " +
            "when a request gives none. Keep the structure and brevity of the CURRENT SHEET (markdown headings per " +
            "material/process, one rule per line with its number and unit, mm). Take every value you can from the " +
            "KNOWLEDGE EXCERPTS and the COMPANY CONVENTIONS (they win over the current sheet); keep the current " +
            "sheet's value where the sources say nothing. No explanations, no sources list, at most 6000 characters. " +
            "Output only the sheet.\n\nCURRENT SHEET:\n" + Current() +
            "\n\nCOMPANY CONVENTIONS:\n" + (conventions.Length > 0 ? conventions : "(none recorded)") +
            "\n\nKNOWLEDGE EXCERPTS:\n" + (ev.Length > 0 ? ev.ToString() : "(the knowledge base is empty)");

        // A single user message with a 6000-token output limit. The cancellation token is passed
        // through, and client or cancellation exceptions propagate to the caller.
        var response = await client.CreateAsync(new MessageCreateParams
        {
            Model = model,
            MaxTokens = 6000,
            Messages = new List<MessageParam> { new() { Role = Role.User, Content = prompt } },
        }, ct);

        var sb = new StringBuilder();
        // Only text blocks are kept, and they are joined in order; any other block type is
        // dropped.
        foreach (ContentBlock block in response.Content)
            if (block.TryPickText(out TextBlock? tb)) sb.Append(tb.Text);
        string text = sb.ToString().Trim();
        // Strips a code fence the model may wrap around the sheet. For "```markdown\n# Design
        // defaults\n```" the first line is dropped and the trailing backticks and newlines are
        // trimmed, leaving "# Design defaults".
        if (text.StartsWith("```"))
        {
            // IndexOf gives -1 when there is no newline, so nl becomes 0 and nothing is cut from
            // the front. A bare "```" is then trimmed to empty and fails at the check below.
            int nl = text.IndexOf('\n') + 1;
            text = text[nl..].TrimEnd('`', '\n', ' ');
        }
        // Raising here keeps a blank result from reaching the review step; if blank text were
        // saved, Save would delete the engineer's file.
        if (text.Length == 0) throw new InvalidOperationException("The model returned no sheet.");
        return text;
    }

    /// <summary>The built-in sheet: per-material / per-process factors gathered from the knowledge base
    /// (injection-moulding rules, FDM-printed parts, polymer properties, snap fits, fits, fastener data),
    /// plus the team's general rules. Metric; the engineer edits any of it under this cog (or the Knowledge
    /// modal) and the edits win. Used for every value the request does not give.</summary>
    public const string BuiltIn = """
# Design defaults
Units mm. Use these when the request gives no value; a value in the request or the PRD always wins.

## How to decide
- Assume first, then design: decide every open value from this sheet or engineering judgement, list what was assumed, never stop to ask.
- Process when none is given: one-off or prototype plastic parts follow the FDM rules; a production housing or a named moulding
  resin (PC, ABS, PC/ABS, PP, PA) follows the injection-moulding rules. Say which was assumed.
- Anything that carries load, heat or a seal is sized by a calculation, and the design uses the calculated value.
- Typical values below are for calculations when no grade is given; a grade's own datasheet wins.

## General
- Model parametrically: named sketches and features, global variables for shared values (Wall, Clearance, Fillet).
- Sketches fully defined from the origin (relations + dimensions); parts symmetric about the origin planes where the shape allows.
- Break outer edges of machined and printed parts 0.5 (fillet or chamfer) and list it; inner corners fillet at least 0.5.
- Assemblies: no fixed components; base part mated origin to origin, other parts mated to the base part.

## Materials - typical values
| Material | Density g/cm3 | Modulus GPa | Yield (tensile) MPa | Conductivity W/mK | Continuous use up to C |
|---|---|---|---|---|---|
| PC (polycarbonate) | 1.20 | 2.4 | 60 | 0.20 | 115 |
| ABS | 1.05 | 2.3 | 40 | 0.17 | 75 |
| PA66 (conditioned) | 1.14 | 1.6 | 55 | 0.25 | 100 |
| PETG | 1.27 | 2.1 | 50 | 0.20 | 65 |
| PLA | 1.24 | 3.5 | 60 | 0.13 | 50 |
| Aluminium 6061-T6 | 2.70 | 69 | 276 | 167 | - |
| Aluminium 6063-T5 (extruded heat sinks) | 2.70 | 69 | 145 | 209 | - |
| Steel S235 | 7.85 | 210 | 235 | 50 | - |
| Stainless 1.4301 (304) | 8.00 | 193 | 210 | 16 | - |
| Copper | 8.96 | 117 | 70 | 390 | - |

## Calculations and margins
- Safety factor on yield: 1.5 for ductile metal with known static loads, 2.0 when loads are estimated or people are carried;
  plastics 2.5 short term, and for sustained load use the creep modulus, not the short-term modulus.
- Beams, shelves and platforms: deflection at most span / 250. Gravity 9.81 m/s2.
- Temperatures: design to at least 5 K below a component's limit at the highest ambient.

## Plastic parts - FDM printed (PLA, PETG, ABS, ASA)
- Wall 2.0 (minimum 1.2); floor and lid 2.0; ribs 0.6 x wall, height at most 3 x thickness.
- Clearance between mating printed parts 0.3 per side (0.2 tight fit, 0.5 loose); around a PCB 0.5 per side.
- Holes print undersize: add 0.2 to the diameter. Self-tapping screw boss: outer diameter 2.2 x screw, pilot 0.85 x screw.
- Heat-set insert M3: hole 4.0 x 5.7 deep, boss outer diameter 7.
- Fillet vertical outer corners 2.0; avoid overhangs steeper than 45 deg without support; chamfer the bottom edge 0.5.

## Plastic parts - injection moulded (ABS, PC, PC/ABS, PP)
- Wall 2.0 uniform (1.5-3.0); ribs 0.5-0.6 x wall; draft 1 deg per side (2 deg textured); inner radius 0.5 x wall.
- Bosses 2 x screw diameter outside, joined to walls by ribs, not thickened walls.
- Clearance between mating moulded parts 0.2 per side.

## Snap fits (cantilever)
- Length at least 5 x thickness, root fillet 0.5 x thickness, lead-in 30 deg, return 45 deg (releasable) or 90 deg (permanent).
- Strain when joined once: PC 4 %, PC/ABS 2.5 %, ABS and ASA 2 %, PETG 4 %, PLA 1.5 %. Joined repeatedly: 60 % of that value.
- Strain of a straight constant-section beam = 1.5 x thickness x deflection / length^2.

## Machined metal (aluminium 6061, steel)
- Minimum wall 1.5 (aluminium), 1.0 (steel); pocket inner corner radius at least 1/3 of the pocket depth, 3.0 by default.
- General tolerance ISO 2768-m; fits H7/g6 sliding, H7/p6 press. Chamfer threaded holes 0.5 x pitch.

## Fasteners (metric, ISO)
- Clearance holes (ISO 273 medium): M2 2.4, M2.5 2.9, M3 3.4, M4 4.5, M5 5.5, M6 6.6, M8 9.0, M10 11.0, M12 13.5.
- Tapping drill (coarse thread): M3 2.5, M4 3.3, M5 4.2, M6 5.0, M8 6.8, M10 8.5.
- Thread engagement: steel 1.0 x diameter, aluminium 2.0 x diameter; tapped hole depth = engagement + 3 pitches.
- Counterbore for socket head cap screws (ISO 4762): diameter M3 6.5, M4 8.0, M5 10.0, M6 11.0, M8 15.0; depth = screw diameter + 0.4.
- Hole centre at least 1.5 x hole diameter from an edge in metal, 2 x in plastic.

## Sealing
- IP65 (IEC 60529): dust-tight and water jets from any direction (12.5 l/min, 6.3 nozzle, 3 min). Every joint and opening needs a
  continuous seal; no open vents (pressure equalisation through an ePTFE membrane vent); cable entries through IP-rated glands.
- O-ring, static face seal: sizes from ISO 3601; squeeze 20-30 % of the cord diameter; groove filled 60-85 %, never full;
  stretch on the inner diameter 1-5 %; groove depth = cord x (1 - squeeze); sealing faces Ra 1.6 or better, no parting line across.
- O-ring compound: NBR 70 general (-30 to 100 C); EPDM for outdoor, water and steam (-45 to 130 C); FKM for heat and oils
  (-20 to 200 C); silicone for low temperature (-55 to 200 C), low strength.
- Clamp a sealed joint with screws outside the seal line; a plastic flange between screws must not open by more than a quarter of the squeeze.

## Thermal (electronics)
- Allowed thermal resistance from the part to the air = (temperature limit - highest ambient) / power; split it into interface,
  spreading and sink-to-air.
- Still air on outside surfaces: convection 5-8 W/m2K on vertical faces, about 10 W/m2K with radiation (painted or anodised).
- Plastic walls insulate (PC 0.2 W/mK): more than a few watts in a sealed plastic box need a metal path through the wall - a heat
  sink or spreader in an opening, sealed with an O-ring.
- A fan cannot ventilate a sealed (IP65/IP67) enclosure: inside it only stirs the air; outside it must be IP-rated and blow over the heat sink.
- Interface pads: 1-6 W/mK, compressed 10-30 %; resistance = thickness / (conductivity x area).
- Natural-convection heat sink: fins vertical, 6-10 gap between fins, base at least 3 thick, black anodised.

## Sheet metal
- Inside bend radius = thickness; hole edge at least 2 x thickness from a bend; relief at bend ends; K-factor 0.44.

## Electronics enclosures
- PCB on standoffs 3.0 high (5.0 with through-hole parts), 0.5 clearance around the board, 2.0 above the tallest component.
- Connector openings 0.5 larger than the connector per side; USB-C opening 9.5 x 3.8 with 1.0 corner radius.
- Battery pocket: 0.5 clearance, 1.0 swelling allowance on the thickness for LiPo cells.

## Bought parts
- Catalogue parts with a public datasheet: manufacturer, exact part number and link in the answer and in the part's properties.
- Gas spring on a lid: force = lid mass x 9.81 x distance of its centre of gravity from the hinge / (number of springs x
  perpendicular distance of the spring line from the hinge), at the position where it is largest; add 20-30 %; rod pointing down
  when closed; check stroke and both end positions.

## Furniture and frames
- Queen mattress: 1524 x 2032 (US, 60 x 80 in); the European 160 x 200 cm size is 1600 x 2000 - say which was assumed.
  Mattress mass 45 kg unless given (30-70 kg).
- Bed platform load: two people of 100 kg each plus the mattress. Boards 18 plywood; steel frame tube 30 x 30 x 2 (S235).

## Files
- Names: <Project>_<Part> without spaces; parts and the assembly in the project folder.
""";
}
