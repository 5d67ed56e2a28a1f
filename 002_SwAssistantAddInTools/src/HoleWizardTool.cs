/*
 * Creates a SOLIDWORKS Hole Wizard feature from tool arguments. Execute looks up the standard and
 * hole-type codes in Standards, selects the face at the first center, creates the hole with
 * HoleWizard5, and then edits the feature's definition for size, fit, end condition and thread
 * settings before committing it with ModifyDefinition. For blind tapped holes, the drill and
 * thread depths are set again afterwards as named dimensions through SetDim. AddPositions places
 * any further centers as points in the hole's placement sketch. The rebuilt definition is then
 * read back to report the diameters SOLIDWORKS chose. NominalMm supplies the nominal diameter
 * behind the default depths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sw = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools;

/// <summary>Hole Wizard features. Hole sizes are sized from SOLIDWORKS'
/// own standard tables (change_standard), so any size a user could pick in the
/// PropertyManager works here.</summary>
internal sealed class HoleWizardTool : SwTool
{
    public override string Name => "hole_wizard";
    public override string Description =>
        "Standard holes with the SOLIDWORKS Hole Wizard, sized from SOLIDWORKS' standard tables: tapped (threaded, cosmetic thread + callout), counterbore (socket head / hex), countersink (flat head), clearance and drill holes. Place them on a planar face at model-space centers (mm) taken from find_entities. size is the fastener size as in SOLIDWORKS, e.g. 'M6', 'M8x1.0', '#10-32', '1/4-20'.";

    /// <summary>
    /// Only face_id, centers, type and size are required; Execute applies the stated defaults for
    /// the rest.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(
        new[] { "face_id", "centers", "type", "size" },
        ("face_id", S.Str("Planar face to drill from.")),
        ("centers", S.Arr(S.Arr(S.Num(), "[x,y,z] mm on the face"), "Hole centers in model coordinates.")),
        ("type", S.Str("Hole type.", "tapped", "tapped_bottoming", "counterbore", "counterbore_hex", "countersink", "countersink_slotted", "clearance", "drill")),
        ("standard", S.Str("Standard (default iso).", "iso", "ansi_metric", "ansi_inch")),
        ("size", S.Str("Fastener size, e.g. 'M5'.")),
        ("fit", S.Str("Clearance fit for counterbore/countersink/clearance holes (default normal).", "close", "normal", "loose")),
        ("end_condition", S.Str("Hole end condition (default through_all).", "through_all", "blind")),
        ("depth_mm", S.Num("Blind hole depth (drill depth for tapped holes).")),
        ("thread_depth_mm", S.Num("Tapped holes: thread depth (default: SOLIDWORKS standard = 2 x nominal for blind holes).")),
        ("cosmetic_thread", S.Bool("Tapped holes: add cosmetic thread with callout (default true).")),
        ("reverse", S.Bool("Reverse the hole direction.")),
        ("name", S.Str("Name for the hole feature.")));

    /// <summary>{standard name: (CreateDefinition standard int, {type: type int})}.</summary>
    private static readonly Dictionary<string, (int standard, Dictionary<string, int> types)> Standards = new()
    {
        ["iso"] = (8, new Dictionary<string, int>
        {
            ["tapped"] = 147, ["tapped_bottoming"] = 146, ["counterbore"] = 139, ["counterbore_hex"] = 135,
            ["countersink"] = 140, ["countersink_slotted"] = 141, ["clearance"] = 144, ["drill"] = 143,
        }),
        ["ansi_metric"] = (1, new Dictionary<string, int>
        {
            ["tapped"] = 43, ["tapped_bottoming"] = 42, ["counterbore"] = 33, ["counterbore_hex"] = 29,
            ["countersink"] = 35, ["countersink_slotted"] = 36, ["clearance"] = 40, ["drill"] = 39,
        }),
        ["ansi_inch"] = (0, new Dictionary<string, int>
        {
            ["tapped"] = 27, ["tapped_bottoming"] = 26, ["counterbore"] = 9, ["counterbore_hex"] = 3,
            ["countersink"] = 13, ["countersink_slotted"] = 15, ["clearance"] = 22, ["drill"] = 18,
        }),
    };
    // hole family: 0 = counterbore, 1 = countersink, 2 = standard, 4 = tapped

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        var doc = ctx.Doc;
        var standard = a.Str("standard", "iso");
        // Lookups are exact and case-sensitive, so "ISO" is reported as unknown.
        if (!Standards.TryGetValue(standard, out var std)) throw new ToolException($"Unknown standard '{standard}'.");
        var typeName = a.ReqStr("type");
        if (!std.types.TryGetValue(typeName, out var holeType)) throw new ToolException($"Unknown hole type '{typeName}'.");
        // Families are chosen by prefix: "tapped_bottoming" gives 4, "counterbore_hex" gives 0,
        // "countersink_slotted" gives 1, and clearance and drill fall through to 2.
        var family = typeName.StartsWith("tapped") ? 4 : typeName.StartsWith("counterbore") ? 0 : typeName.StartsWith("countersink") ? 1 : 2;

        var fastener = a.ReqStr("size");
        // Each raw center is wrapped in a one-key Args so the existing Vec parsing is reused; a
        // null result is caught by the check below.
        var centers = a.List("centers").Select(c => new Args(new Dictionary<string, object?> { ["p"] = c }).Vec("p")!).ToList();
        if (centers.Count == 0 || centers.Any(c => c == null || c.Length != 3))
            throw new ToolException("centers must be [x,y,z] points in mm.");

        // Any value other than exactly "through_all", including a misspelling, is treated as
        // blind.
        var blind = a.Str("end_condition", "through_all") != "through_all";
        // NominalMm never fails on an unrecognised size; it falls back to 6, so a bad size first
        // surfaces when SOLIDWORKS rejects it.
        var nominalMm = NominalMm(fastener);

        // Hole Wizard drills from the selected face; select it at the first center.
        var face = ctx.Entities.Resolve(doc, a.ReqStr("face_id"));
        // Clearing first leaves the face picked at the first center as the only selection, and
        // HoleWizard5 drills from that selection.
        doc.ClearSelection2(true);
        var c0 = centers[0];
        if (!doc.Extension.SelectByID2("", "FACE", U.M(c0[0]), U.M(c0[1]), U.M(c0[2]), false, 0, null, 0))
            throw new ToolException("Could not select the face at the first hole center. Make sure the centers lie on the face.");

        var diameter = U.M(nominalMm);
        // The default depth is three times nominal, for example 18 for M6.
        var depth = U.M(a.Num("depth_mm", nominalMm * 3));
        // The end-condition short is 0 for blind and 1 for through all.
        var wizFeat = doc.FeatureManager.HoleWizard5(family, std.standard, holeType, fastener,
            (short)(blind ? 0 : 1), diameter, depth,       // end condition, nominal diameter, depth
            0, 0, 0, 0, 0, 0,
            U.Rad(118), 0, 0, 0, 0, 0, 0,
            "",
            a.Bool("reverse", false),                      // reverse direction
            true, true, true, true, false);
        // The selection is cleared whether or not creation succeeded.
        doc.ClearSelection2(true);
        if (wizFeat == null)
            throw new ToolException($"Hole Wizard failed for {typeName} {fastener} ({standard}). Check the size spelling as it appears in SOLIDWORKS (e.g. 'M6').");

        var wizard = (Sw.WizardHoleFeatureData2)wizFeat.GetDefinition();
        wizard.AccessSelections(doc, null);
        // The standard, type and fastener are reapplied on the created definition so its sizes
        // come from the SOLIDWORKS table for that fastener.
        wizard.ChangeStandard(std.standard, holeType, fastener);
        // Fit is ignored for tapped holes. Any value other than "close" or "loose" maps to normal.
        if (a.Has("fit") && family != 4)                   // clearance fit: 0 close, 1 normal, 2 loose
            wizard.HoleFit = a.Str("fit") == "close" ? 0 : a.Str("fit") == "loose" ? 2 : 1;
        wizard.EndCondition = blind ? (int)SolidWorks.Interop.swconst.swEndConditions_e.swEndCondBlind : (int)SolidWorks.Interop.swconst.swEndConditions_e.swEndCondThroughAll;
        if (blind) wizard.Depth = depth;
        if (family == 4)
        {
            // A blind tapped hole's drill depth follows depth. An explicit thread depth switches
            // the thread to end condition 0 with that depth. Otherwise, only through holes get
            // thread end condition 1, and blind ones are handled after ModifyDefinition.
            if (blind) wizard.TapDrillDepth = depth;
            if (a.Has("thread_depth_mm"))
            {
                wizard.ThreadEndCondition = 0;
                wizard.ThreadDepth = U.M(a.Num("thread_depth_mm"));
            }
            else if (!blind) wizard.ThreadEndCondition = 1;
            wizard.CosmeticThreadType = a.Bool("cosmetic_thread", true) ? 1 : 0;
        }
        // On rejection, selection access is released before throwing, and the message points at
        // the size as the likely cause.
        if (!wizFeat.ModifyDefinition(wizard, doc, null))
        {
            wizard.ReleaseSelectionAccess();
            throw new ToolException($"SOLIDWORKS rejected size '{fastener}' for {typeName} ({standard}). Use a size from the SOLIDWORKS {standard.ToUpperInvariant()} table.");
        }

        // ModifyDefinition rebuilds the hole at the SOLIDWORKS default thread
        // depth (the standard values above apply at create time only), so set
        // the thread / tap dimensions afterwards by their fixed dimension names.
        if (family == 4)
        {
            // Only blind tapped holes get dimension edits; through tapped holes are just rebuilt.
            if (blind)
            {
                SetDim(wizFeat, "Tap Drill Depth", depth);
                // The default thread depth is the lesser of twice nominal and depth minus half
                // nominal. For M6 with depth_mm 10, that is min(12, 10 − 3), so the 7 branch wins;
                // with the default depth of 18, it is min(12, 15), so 12 wins.
                var threadDepth = a.Has("thread_depth_mm") ? U.M(a.Num("thread_depth_mm"))
                                  : Math.Min(2 * U.M(nominalMm), depth - 0.5 * U.M(nominalMm));
                SetDim(wizFeat, "Thread Depth", threadDepth);
            }
            doc.ForceRebuild3(false);
        }

        // The first center is already placed through the face selection, so only the remaining
        // centers become extra sketch points.
        if (centers.Count > 1) AddPositions(ctx, doc, wizFeat, centers.Skip(1).ToList());

        // The definition is re-read so the report reflects the rebuilt feature rather than the
        // requested values.
        var d = (Sw.WizardHoleFeatureData2)wizFeat.GetDefinition();
        var data = new Dictionary<string, object?>
        {
            ["holes"] = centers.Count, ["type"] = typeName, ["standard"] = standard, ["size"] = d.FastenerSize,
            ["hole_diameter_mm"] = U.Mm(new[] { d.ThruHoleDiameter, d.HoleDiameter, d.Diameter }.FirstOrDefault(v => v > 0)),
        };
        if (family == 4)
        {
            data["tap_drill_mm"] = U.Mm(d.TapDrillDiameter);
            data["thread_major_mm"] = U.Mm(d.ThreadDiameter);
            // Thread depth is reported only for blind holes, matching where it was set.
            if (blind) data["thread_depth_mm"] = U.Mm(d.ThreadDepth);
        }
        if (family == 0) { data["counterbore_diameter_mm"] = U.Mm(d.CounterBoreDiameter); data["counterbore_depth_mm"] = U.Mm(d.CounterBoreDepth); }
        if (family == 1) { data["countersink_diameter_mm"] = U.Mm(d.CounterSinkDiameter); data["countersink_angle_deg"] = U.Deg(d.CounterSinkAngle); }
        return ToolResult.Data(Feat.Finish(doc, wizFeat, a, data));
    }

    private static void SetDim(Sw.Feature f, string dimName, double meters)
    {
        // The first display dimension whose name matches ignoring case is used; a missing name
        // throws rather than silently skipping the edit.
        var dim = Tree.DisplayDims(f).Select(dd => dd.GetDimension2(0)).FirstOrDefault(x => x != null && string.Equals(x.Name, dimName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolException($"Hole feature has no '{dimName}' dimension.");
        // The value applies to the active configuration only.
        dim.SetSystemValue3(meters, (int)SolidWorks.Interop.swconst.swInConfigurationOpts_e.swThisConfiguration, null);
    }

    /// <summary>Adds hole positions with a sketch point at each extra center. The
    /// wizard's placement sketch lives on the hole face; sketch space differs from
    /// model space, so transform through the wizard sketch's model->sketch matrix.</summary>
    private static void AddPositions(ToolContext ctx, Sw.ModelDoc2 doc, Sw.Feature hole, List<double[]> centers)
    {
        // The placement sketch is taken to be the first ProfileFeature sub-feature that already
        // holds at least one sketch point.
        var sketchFeat = Tree.SubFeatures(hole).FirstOrDefault(s => s.GetTypeName2() == "ProfileFeature" && ((Sw.Sketch)s.GetSpecificFeature2()).GetSketchPointsCount2() > 0)
            ?? throw new ToolException("Could not find the hole placement sketch to add more positions.");
        doc.ClearSelection2(true);
        sketchFeat.Select2(false, 0);
        // The sketch opened here is closed by InsertSketch in the finally block, even when a point
        // cannot be added.
        doc.EditSketch();
        var sm = doc.SketchManager;
        try
        {
            var sketch = sm.ActiveSketch ?? throw new ToolException("Could not edit the hole placement sketch.");
            var mu = (Sw.MathUtility)ctx.App.GetMathUtility();
            var toSketch = (Sw.MathTransform)sketch.ModelToSketchTransform;
            // AddToDB makes the points go straight into the sketch without snapping to nearby
            // geometry; it is reset both here and in finally so a failure cannot leave it on.
            sm.AddToDB = true;
            foreach (var c in centers)
            {
                var model = (Sw.MathPoint)mu.CreatePoint(new[] { U.M(c[0]), U.M(c[1]), U.M(c[2]) });
                var p = U.Arr(((Sw.MathPoint)model.MultiplyTransform(toSketch)).ArrayData);
                // Only the sketch-space x and y are kept, placing the point in the sketch plane.
                if (sm.CreatePoint(p[0], p[1], 0) == null) throw new ToolException("Could not add a hole position.");
            }
            sm.AddToDB = false;
            SketchOps.FullyDefine(doc, true);
        }
        finally
        {
            sm.AddToDB = false;
            sm.InsertSketch(true);
        }
    }

    /// <summary>Nominal fastener diameter (mm) parsed from a size string, for default depths.</summary>
    private static double NominalMm(string size)
    {
        // "M8x1.0" matches here and gives 8.
        var m = Regex.Match(size, @"^M(\d+(\.\d+)?)", RegexOptions.IgnoreCase);
        if (m.Success) return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        m = Regex.Match(size, @"^(\d+)/(\d+)"); // inch: fraction of an inch
        // "1/4-20" gives 25.4 × 1 / 4 = 6.35.
        if (m.Success) return 25.4 * double.Parse(m.Groups[1].Value) / double.Parse(m.Groups[2].Value);
        m = Regex.Match(size, @"^#(\d+)");      // unified number screw sizes
        // A number size is 0.060 + 0.013 × N inches, so "#10-32" gives 25.4 × 0.19 = 4.826.
        if (m.Success) return 25.4 * (0.060 + 0.013 * int.Parse(m.Groups[1].Value));
        return 6;
    }
}
