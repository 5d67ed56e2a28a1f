using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SwAssistant.Host.Agent;

/// <summary>
/// Where the parts actually sit in an assembly.
///
/// SolidWorks knows the layout exactly, so it is read from there rather than
/// left to the model to measure: each component's origin, axes and the boxes
/// of its bodies, carried into the assembly's frame and written as text.
/// </summary>
public static class AssemblyLayout
{
    /// <summary>A box in space: the low and high corner, millimetres.</summary>
    public sealed record Box(double[] Min, double[] Max)
    {
        public double[] Size => new[] { Max[0] - Min[0], Max[1] - Min[1], Max[2] - Min[2] };
        public double Volume => Size[0] * Size[1] * Size[2];

        /// <summary>
        /// Callers pass at least one box. With none, lo stays at MaxValue and hi at MinValue, and
        /// Size and Volume come out negative or infinite.
        /// </summary>
        public static Box Union(IEnumerable<Box> boxes)
        {
            var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var b in boxes)
                for (var k = 0; k < 3; k++)
                {
                    lo[k] = Math.Min(lo[k], b.Min[k]);
                    hi[k] = Math.Max(hi[k], b.Max[k]);
                }
            return new(lo, hi);
        }
    }

    /// <summary>A trailing pattern index on a body name, such as [3].</summary>
    private static readonly Regex Indexed = new(@"\[\d+\]$", RegexOptions.Compiled);

    /// <summary>
    /// The bodies, grouped and capped. Bodies whose names differ only by a
    /// trailing index are one group: up to six of them are listed each, more
    /// are merged into a single entry with their common box and their count.
    /// The largest <paramref name="limit"/> entries are kept and the rest
    /// only counted.
    /// </summary>
    public static (List<Body> Listed, int More) Group(IEnumerable<Body> partBodies, int limit = 40)
    {
        var listing = new List<Body>();
        // The key only drops a trailing index, so "Rib[3]" and "Rib[12]" share the key "Rib".
        // Bodies with the same plain name are grouped too.
        foreach (var group in partBodies.GroupBy(b => Indexed.Replace(b.Name, "")))
        {
            var items = group.ToList();
            // Seven or more bodies in a group become one entry whose Count is the group size.
            if (items.Count <= 6)
                listing.AddRange(items);
            else
                listing.Add(new Body(group.Key, Box.Union(items.Select(b => b.Box)), items.Count));
        }
        var ordered = listing.OrderByDescending(b => b.Box.Volume).ToList();
        // The largest entries are kept first. With 50 entries and a limit of 40, the last 10 are
        // only counted.
        return (ordered.Take(limit).ToList(), Math.Max(0, ordered.Count - limit));
    }

    /// <summary>
    /// A component's bodies carried into the assembly's frame. Each body is
    /// reduced to its eight corners first: a rotated part has to rotate its
    /// corners or its box comes out wrong.
    /// </summary>
    public static Component Place(string instance, string file, double[] transform, IEnumerable<Body> partBodies)
    {
        var all = partBodies.ToList();
        // Grouping and capping happen in the part's own frame, before the transform.
        var (listed, more) = Group(all);
        var placed = listed.Select(b => b with { Box = ToAssembly(transform, b.Box) }).ToList();
        // The occupied box comes from every body, including those cut by the cap. It stays null
        // when the part has no bodies.
        var occupied = all.Count > 0
            ? ToAssembly(transform, Box.Union(all.Select(b => b.Box))) : null;
        return new(instance, file, ToAssembly(transform, 0, 0, 0), Axes(transform),
            occupied, placed, more);
    }

    public sealed record Body(string Name, Box Box, int Count = 1);

    /// <summary>
    /// One component in the assembly's frame. The origin and the axes are
    /// always present, while the occupied box and the bodies are absent when
    /// the part file's own summary wasn't available.
    /// </summary>
    public sealed record Component(
        string Instance, string File, double[] OriginMm, string Axes,
        Box? Box, List<Body> Bodies, int MoreBodies);

    /// <summary>
    /// The transform holds a 3x3 rotation in t[0..8], one row per part axis, and a translation in
    /// t[9..11]. Only the translation is scaled by 1000 into millimetres, so t[9] = 0.05 moves a
    /// point 50 along X.
    /// </summary>
    public static double[] ToAssembly(double[] t, double x, double y, double z) => new[]
    {
        x*t[0] + y*t[3] + z*t[6] + t[9]*1000,
        x*t[1] + y*t[4] + z*t[7] + t[10]*1000,
        x*t[2] + y*t[5] + z*t[8] + t[11]*1000,
    };

    /// <summary>
    /// The box is the union of all eight transformed corners, not of the two transformed extremes.
    /// Turning a part +90° about Z (X -&gt; +Y, Y -&gt; -X) maps x 0..10, y 0..2 to x -2..0, y
    /// 0..10.
    /// </summary>
    public static Box ToAssembly(double[] t, Box part)
    {
        var corners = new List<Box>();
        foreach (var x in new[] { part.Min[0], part.Max[0] })
            foreach (var y in new[] { part.Min[1], part.Max[1] })
                foreach (var z in new[] { part.Min[2], part.Max[2] })
                {
                    var p = ToAssembly(t, x, y, z);
                    corners.Add(new Box(p, p));
                }
        return Box.Union(corners);
    }

    /// <summary>
    /// Each part's own X/Y/Z, written in assembly terms. A part rotated off
    /// its axis is said as numbers rather than dressed up as an axis it isn't.
    /// </summary>
    public static string Axes(double[] t)
    {
        string One(int row)
        {
            // This row is where the part axis points in assembly axes. A component within 1e-6 of
            // ±1 names that axis. Otherwise the row is written to three decimals.
            var v = new[] { t[row * 3], t[row * 3 + 1], t[row * 3 + 2] };
            for (var k = 0; k < 3; k++)
                if (Math.Abs(Math.Abs(v[k]) - 1) < 1e-6)
                    return (v[k] > 0 ? "+" : "-") + "XYZ"[k];
            return "(" + string.Join(", ", v.Select(c => c.ToString("0.###", CultureInfo.InvariantCulture))) + ")";
        }
        return $"part X -> {One(0)}, Y -> {One(1)}, Z -> {One(2)}";
    }

    // Numbers are rounded to a thousandth of a millimetre before they go into
    // the text, and anything closer to zero than that is written as 0: an
    // identity transform otherwise leaves values such as
    // -3.2218329657901574E-17 that would be read literally.
    private static string N(double v)
        => (Math.Abs(v) < 0.0005 ? 0 : v).ToString("0.###", CultureInfo.InvariantCulture);

    private static string Range(Box b)
        => $"x {N(b.Min[0])}..{N(b.Max[0])}, y {N(b.Min[1])}..{N(b.Max[1])}, z {N(b.Min[2])}..{N(b.Max[2])}";

    public static string Render(string assembly, IReadOnlyList<Component> components, int maxChars = 14000)
    {
        var sb = new StringBuilder();
        sb.Append('\n')
          .Append("ASSEMBLY LAYOUT of ").Append(assembly)
          .Append(" - measured in SOLIDWORKS just now (no AI). ASSEMBLY coordinates, mm. ")
          .Append("These are the positions to design to: use them directly, do not measure them again.\n");

        // The overall box only covers components whose bodies were read.
        var occupied = components.Where(c => c.Box != null).Select(c => c.Box!).ToList();
        if (occupied.Count > 0)
        {
            var all = Box.Union(occupied);
            sb.Append("Everything together: ").Append(Range(all))
              .Append($" (size {N(all.Size[0])} x {N(all.Size[1])} x {N(all.Size[2])}).\n");
        }

        foreach (var c in components)
        {
            sb.Append("- ").Append(c.Instance)
              .Append(" (").Append(Path.GetFileName(c.File)).Append("): origin at (")
              .Append(string.Join(", ", c.OriginMm.Select(N))).Append("); ").Append(c.Axes);
            if (c.Box != null) sb.Append("; occupies ").Append(Range(c.Box));
            sb.Append('\n');

            foreach (var b in c.Bodies)
            {
                // The check runs before each body line, so the text can go past maxChars by one
                // line plus the component's header.
                if (sb.Length > maxChars) break;
                sb.Append("    ").Append(b.Name)
                  .Append(b.Count > 1 ? $" (x{b.Count}, together)" : "")
                  .Append(": ").Append(Range(b.Box)).Append('\n');
            }
            // This line is still written after a body cut, and then the component loop stops
            // below.
            if (c.MoreBodies > 0) sb.Append("    ... and ").Append(c.MoreBodies).Append(" smaller bodies\n");
            if (sb.Length > maxChars)
            {
                sb.Append("  (layout cut here - the remaining components are smaller details)\n");
                break;
            }
        }
        return sb.ToString();
    }

    /// <summary>The bodies of a geometry summary: name and its box in millimetres.</summary>
    public static List<Body> Bodies(JsonElement summary)
    {
        var result = new List<Body>();
        if (summary.ValueKind != JsonValueKind.Object ||
            !summary.TryGetProperty("bodies", out var bodies) ||
            bodies.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var b in bodies.EnumerateArray())
        {
            // Bodies without two three-value corners are skipped, not failed. A missing name
            // becomes "body".
            if (!b.TryGetProperty("bbox_min_mm", out var lo) ||
                !b.TryGetProperty("bbox_max_mm", out var hi) ||
                lo.GetArrayLength() != 3 || hi.GetArrayLength() != 3)
                continue;
            result.Add(new Body(
                b.TryGetProperty("name", out var n) ? n.GetString() ?? "body" : "body",
                new([.. lo.EnumerateArray().Select(v => v.GetDouble())],
                    [.. hi.EnumerateArray().Select(v => v.GetDouble())])));
        }
        return result;
    }

    /// <summary>
    /// The whole layout of whatever is open, or null when it isn't an
    /// assembly. Each part file's own summary is asked at most once - an
    /// assembly repeats the same file many times over - and its bodies are
    /// then carried into the assembly through each component's transform.
    /// A file that can't be read still gets its position and axes.
    ///
    /// When a <paramref name="budget"/> is given, no more body summaries are
    /// asked once it is spent; the remaining parts are still placed by origin
    /// and axes.
    /// </summary>
    public static async Task<string?> ReadAsync(
        Func<string, object?, Task<JsonElement?>> read, TimeSpan? budget = null)
    {
        var summary = default(JsonElement);
        var clock = Stopwatch.StartNew();
        var skipped = 0;
        var context = await read("get_model_context", new { materialLimit = 300 });
        if (context is not { ValueKind: JsonValueKind.Object } c ||
            !c.TryGetProperty("model", out var model) ||
            !model.TryGetProperty("type", out var type) || type.GetString() != "assembly")
            return null;
        if (!c.TryGetProperty("components", out var comps) ||
            !comps.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
            return null;

        // Paths are compared ignoring case. Empty body lists are cached as well, so a failed or
        // skipped file is asked once and counted once.
        var parts = new Dictionary<string, List<Body>>(StringComparer.OrdinalIgnoreCase);
        var placed = new List<Component>();
        foreach (var comp in items.EnumerateArray())
        {
            // A suppressed part contributes no geometry.
            if (comp.TryGetProperty("suppression", out var sup) && sup.ValueKind == JsonValueKind.Number &&
                sup.GetInt32() == 0) continue;
            // Twelve values are needed: nine for the rotation, three for the translation.
            if (!comp.TryGetProperty("transform", out var t) || t.ValueKind != JsonValueKind.Array ||
                t.GetArrayLength() < 12)
                continue;
            var transform = t.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            var file = comp.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            var instance = comp.TryGetProperty("instance", out var i) ? i.GetString() ?? "" : "";
            // Components without a path or instance name are left out entirely.
            if (file.Length == 0 || instance.Length == 0)
                continue;

            if (!parts.TryGetValue(file, out var bodies))
            {
                // Past the budget the remaining parts are still placed by
                // origin and axes, just without their own bodies.
                if (budget != null && clock.Elapsed > budget)
                {
                    bodies = [];
                    skipped++;
                }
                else
                {
                    // Only part files have a geometry summary; it is asked
                    // for by file name.
                    var perPart = file.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)
                        ? await read("get_geometry_summary", new { file = Path.GetFileName(file) })
                        : null;
                    bodies = perPart is { } s ? Bodies(s) : [];
                    // A part's summary can be large; it is not kept once its
                    // bodies have been read.
                    summary = default;
                }
                parts[file] = bodies;
            }
            placed.Add(Place(instance, file, transform, bodies));
            // The cap of 60 counts components in the order they are listed, before sorting by
            // size.
            if (placed.Count >= 60) break;
        }
        if (placed.Count == 0)
            return null;

        // Largest first, so when Render cuts the text the smallest components are the ones
        // dropped. Components without a box sort as volume 0. The skipped note is appended after
        // Render and is not counted against maxChars.
        return Render(model.TryGetProperty("title", out var title) ? title.GetString() ?? "the assembly" : "the assembly",
                      [.. placed.OrderByDescending(c => c.Box?.Volume ?? 0)]) +
            (skipped > 0 ? $"({skipped} part file(s) are placed by origin and axes only - their bodies were not read in the time available; measure them if the design depends on them.)\n" : "");
    }
}
