/*
 * Checks one feature control frame's parameters against a fixed sequence of rules and throws a
 * ToolException with a user-facing message at the first rule that fails. Returning normally means
 * every rule passed, and the caller sees only one message even when several rules are broken.
 * Validate keeps no state, so calls can be made in any order. Inputs are compared as exact,
 * case-sensitive strings, except the standard, which is searched for "ASME" ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SwAssistant.AddIn.Tools;

/// <summary>Conservative Y14.5-2018/Y14.5.1 semantic validation for simple GD&amp;T frames.
/// This class rejects combinations the narrow command vocabulary
/// cannot interpret safely rather than fabricating a compliant symbol.</summary>
public static class GtolRules
{
    /// <summary>
    /// datums must be non-null because its Count is read unguarded. A characteristic outside the
    /// lists below is not rejected by itself; only the generic element, material and datum rules
    /// apply to it.
    /// </summary>
    public static void Validate(string standard, string characteristic, string element,
        double tolerance, bool diameter, string material, IList<string> datums)
    {
        if (string.IsNullOrWhiteSpace(standard))
            throw new ToolException("Select a drawing standard and edition before specifying GD&T.");
        // Zero passes only for position with mmc or lmc on a non-surface element. For example,
        // position, mmc, axis and 0 passes, while position, rfs, axis and 0 throws.
        if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0 ||
            (tolerance == 0 && !(characteristic == "position" && (material == "mmc" || material == "lmc") && element != "surface")))
            throw new ToolException("Tolerance must be finite and positive, except eligible zero position tolerance at a material condition.");
        // Element and material membership are checked after the tolerance test, so an unknown
        // material with zero tolerance reports the tolerance message first.
        if (!new[] { "surface", "axis", "median_plane", "median_line" }.Contains(element))
            throw new ToolException("Specify the controlled element: surface, axis, median_plane or median_line.");
        if (!new[] { "none", "rfs", "mmc", "lmc" }.Contains(material)) throw new ToolException("Unknown material modifier.");

        // Concentricity/symmetry are rejected in an ASME 2018 frame.
        if (standard.IndexOf("ASME", StringComparison.OrdinalIgnoreCase) >= 0 && standard.Contains("2018") &&
            (characteristic == "concentricity" || characteristic == "symmetry"))
            throw new ToolException("Concentricity and symmetry are not supported by ASME Y14.5-2018. Select a functional replacement through engineering review.");
        // Each label is one or two capitals with an optional (M) or (L), so "A", "AB" and "B(M)"
        // pass while "a", "ABC" and "A(MMC)" throw.
        if (datums.Count > 3 || datums.Any(d => !Regex.IsMatch(d, @"^[A-Z]{1,2}(\([ML]\))?$")))
            throw new ToolException("This tool supports up to three single datum labels, optionally with (M)/(L). Common/complex datum frames need a separate verified workflow.");
        if (datums.Any(d => d.Split('(')[0].IndexOfAny(new[] { 'I', 'O', 'Q' }) >= 0))
            throw new ToolException("Datum letters I, O and Q are not used; select another datum letter.");
        // Duplicates are compared on the letters before any modifier, so "A" together with "A(M)"
        // counts as a repeat.
        if (datums.Select(d => d.Split('(')[0]).Distinct().Count() != datums.Count)
            throw new ToolException("Repeated datum references are invalid in this simple frame.");

        var axial = new[] { "circular_runout", "total_runout", "concentricity", "symmetry" };
        // Only a datum modifier can contain "(", so this tests whether any datum carries (M) or
        // (L).
        if (axial.Contains(characteristic) && datums.Any(d => d.Contains("(")))
            throw new ToolException("Runout, concentricity and symmetry datum references apply RFS only; remove the (M)/(L) datum modifier.");
        if (new[] { "circularity", "cylindricity", "line_profile", "surface_profile", "circular_runout", "total_runout" }.Contains(characteristic) && element != "surface")
            throw new ToolException("This characteristic controls a surface only; set element to surface.");
        if (characteristic == "straightness" && element != "surface" && element != "median_line")
            throw new ToolException("Straightness controls surface line elements or a derived median line.");
        if (new[] { "flatness", "straightness", "circularity", "cylindricity" }.Contains(characteristic) && datums.Count > 0)
            throw new ToolException("Form controls do not reference datums.");
        if (new[] { "parallelism", "perpendicularity", "angularity", "circular_runout", "total_runout", "concentricity", "symmetry" }.Contains(characteristic) &&
            datums.Count == 0)
            throw new ToolException("This orientation/runout control requires its functional datum reference.");
        if (diameter && (element == "surface" || element == "median_plane"))
            throw new ToolException("A surface or median-plane control must not be assigned a cylindrical zone.");
        // Any surface element is rejected with mmc or lmc, whatever the characteristic.
        if ((material == "mmc" || material == "lmc") && (element == "surface" || new[] { "surface_profile", "line_profile", "circularity", "cylindricity", "circular_runout", "total_runout", "concentricity", "symmetry" }.Contains(characteristic)))
            throw new ToolException("Material-condition modifier is not applicable to this controlled element/characteristic.");
        if (characteristic == "flatness" && element != "surface" && element != "median_plane")
            throw new ToolException("Flatness controls a surface or eligible derived median plane.");
        if (characteristic == "position" && element == "surface")
            throw new ToolException("This simple position tool requires an axis or derived median element; use profile for a surface.");
    }
}
