using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SwAssistant.Host.Engineering;

/// <summary>
/// Picks the engineer's own company reference drawing(s) to attach to the model for a process
/// route — the strongest single signal Claude has for "that's what OUR drawing of this part
/// looks like", since the engineer's template/annotation standards live in the drawing itself.
/// Selection is deterministic (no model call): pinned references win outright; otherwise the
/// closest catalog drawing by process overlap wins. Capped at <see cref="Max"/> by default.
/// </summary>
public static class CompanyReferences {
    public const int Max = 4;

    /// <summary>
    /// Pin-first; otherwise score every catalog drawing by (exact-process-route match bonus,
    /// process-overlap count, same-kind bonus, non-preliminary bonus, engineer weight) and take
    /// the top <paramref name="max"/> that still share at least something with the wanted
    /// process set. When fewer than two overlap, the list is topped up with the best unrelated
    /// drawings. The "same kind" is the most common kind among exact matches, or among all
    /// drawings when there is no exact match. Resolved to on-disk paths.
    /// </summary>
    public static List<Pick> For(ConventionsDb db, IReadOnlyCollection<string> processes, int max = Max) {
        var wanted = processes.Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).ToHashSet();
        // Drawings with no stored name or no file on disk are dropped before pins are considered.
        var existing = db.Drawings.Select(d => (d, path: d.Stored.Length > 0 ? Path.Combine(ConventionsDb.DrawingsFolder, d.Stored) : ""))
            .Where(x => x.path.Length > 0 && File.Exists(x.path)).ToList();
        // Pins ignore the wanted processes entirely. At least one is returned even when max is
        // zero or negative.
        var pinned = existing.Where(x => x.d.Pinned).Take(Math.Max(1, max)).ToList();
        if (pinned.Count > 0)
            return pinned.Select(x => new Pick(x.d, x.path, "pinned by the engineer")).ToList();
        // An empty wanted set never counts as an exact match.
        var exact = existing.Where(x => wanted.Count > 0 && x.d.Processes.Select(p => p.ToLowerInvariant()).ToHashSet().SetEquals(wanted)).ToList();
        var topKind = (exact.Count > 0 ? exact : existing).GroupBy(x => x.d.Kind).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        var scored = existing.Select(x => {
            var dProcs = x.d.Processes.Select(p => p.ToLowerInvariant()).ToHashSet();
            var isExact = wanted.Count > 0 && dProcs.SetEquals(wanted);
            var overlap = dProcs.Intersect(wanted).Count();
            // Worked example: an exact match on three processes, same kind, non-preliminary,
            // weight 0 scores 6 + 3*2 + 2 + 1 + 0 = 15. Weight is added unscaled, so it can
            // outrank overlap.
            var score = (isExact ? 6 : 0) + overlap * 2 + (x.d.Kind == topKind && topKind.Length > 0 ? 2 : 0)
                + (x.d.Preliminary ? 0 : 1) + x.d.Weight;
            var reason = isExact ? "same process route" : overlap > 0 ? "shares " + string.Join("+", dProcs.Intersect(wanted)) : "closest kind";
            return (x, score, reason, anyOverlap: isExact || overlap > 0);
        }).OrderByDescending(t => t.score).ThenByDescending(t => t.x.d.DrawingDate).ToList();
        // Prefer drawings that actually share something with the model's process route; only fall
        // back to unrelated drawings (by kind/weight alone) when too few overlap.
        var meaningful = scored.Where(t => t.anyOverlap).Take(Math.Max(1, max)).ToList();
        // One or two overlapping drawings get topped up with unrelated ones to reach two, even
        // when max is 1. An empty wanted set never overlaps, so the picks then fall back to kind
        // and weight alone.
        var chosen = meaningful.Count >= 2 || (wanted.Count > 0 && meaningful.Count == scored.Count)
            ? meaningful
            : meaningful.Concat(scored.Where(t => !t.anyOverlap)).Take(Math.Max(2, meaningful.Count)).ToList();
        return chosen.Select(t => new Pick(t.x.d, t.x.path, t.reason)).ToList();
    }

    public sealed record Pick(ConventionsDb.DrawingRecord Drawing, string Path, string Why);

    /// <summary>
    /// The line description for the model prompt: drawing number (or name), title, kind,
    /// processes and the reason it was picked.
    /// </summary>
    public static string Label(Pick p, int index, int count) {
        // The name is used when the drawing number is empty.
        var head = $"COMPANY REFERENCE DRAWING {index} of {count}: {(p.Drawing.DrawingNumber.Length > 0 ? p.Drawing.DrawingNumber : p.Drawing.Name)}";
        var desc = p.Drawing.Title.Length > 0 ? " - " + p.Drawing.Title : "";
        return $"{head}{desc} ({(p.Drawing.Kind.Length > 0 ? p.Drawing.Kind.Replace('_', ' ') : "drawing")}{(p.Drawing.Processes.Count > 0 ? ", " + string.Join(" + ", p.Drawing.Processes) : "")}; {p.Why})";
    }
}
