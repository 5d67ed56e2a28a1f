/*
 * Lists weldment profile files and their sizes, and inserts structural members of one profile size
 * along the segments of a named layout sketch. Profiles come from one of two folders. The first is
 * a company library under local application data, chosen by library='company' or by giving any
 * profile_path. The second is the standard root read from the user preferences, with a fallback
 * beside the executable. list_profiles is answered from the file system plus a profile file's
 * configuration names. members validates the profile, size, sketch and segment indexes, builds one
 * structural member group and passes it to the feature manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools;

/// Weldments (frames/stands/racks): structural members of a profile SIZE along sketch line segments.  Profiles are not in the document
/// database (they live in SOLIDWORKS' task pane library), but the library root is in the user preferences - .sldlfp files listed on disk.
internal sealed class WeldmentTool : SwTool
{
    /// <summary>
    /// Preference key passed to GetUserPreferenceStringValue to read the profile root folder list.
    /// </summary>
    private const int WeldmentProfilesLocation = 29;
    /// <summary>
    /// Corner treatment type values set on the group for 'miter' and 'end_trim'.
    /// </summary>
    private const int CornerMiter = 1, CornerEndTrim = 2;
    private const int SegmentOption = 1;

    public override string Name => "weldment_members";

    public override string Description =>
        "Weldments (frames, stands, racks): 'list_profiles' shows available standards/profile files and their sizes, plus the "
        + "company profile library shipped with SydaVik (e.g. item aluminium profiles, pass library='company'); "
        + "'members' inserts structural members of a profile size along sketch segments (2D/3D layout sketch lines), one group per call "
        + "(straight runs or corners with miter/end-trim). Cut lists follow automatically.";

    public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
        ("action", S.Str("What to do.", "list_profiles", "members")),
        ("standard", S.Str("Profile standard folder, e.g. 'iso' or 'ansi'. list_profiles with standard+profile lists that profile's sizes.")),
        ("profile", S.Str("Profile file name without extension, e.g. 'square tube'.")),
        ("library", S.Str("Which profile library (default standard = SOLIDWORKS').", "standard", "company")),
        ("profile_path", S.Str("Company library: profile file path relative to the library, as listed (e.g. 'item/Profile 8/40x40/0.0.026.34.SLDLFP').")),
        ("size", S.Str("Profile size (configuration), e.g. '40 x 40 x 4'.")),
        ("sketch", S.Str("members: layout sketch name.")),
        ("segments", S.Arr(S.Int("Segment index"), "members: indexes of the sketch segments for this group (default all).")),
        ("rotate_deg", S.Num("Profile rotation.")),
        ("corner", S.Str("Corner treatment (default miter).", "miter", "end_trim", "none")),
        ("name", S.Str("Name for the new feature.")));

    /// The active weldment profile root: user preference if set and existing, else the folder beside the SOLIDWORKS executable.
    private static string Root(ToolContext ctx)
    {
        // The preference may hold several folders separated by ';', and the first one that exists
        // wins. An empty or missing preference splits into a single empty entry, which does not
        // exist, so the fallback is used; the fallback itself is not checked here.
        string pref = (ctx.App.GetUserPreferenceStringValue(WeldmentProfilesLocation) ?? "")
            .Split(';').FirstOrDefault(Directory.Exists);
        return pref ?? Path.Combine(Path.GetDirectoryName(ctx.App.GetExecutablePath()) ?? "", "data", "weldment profiles");
    }

    private static string[] Sizes(ToolContext ctx, string file)
    {
        // Sizes are the profile file's configuration names. A result that is not an object array
        // yields an empty list, which later switches off the size check.
        object[] names = ctx.App.GetConfigurationNames(file) as object[] ?? Array.Empty<object>();
        return names.Select(Convert.ToString).ToArray()!;
    }

    /// Company profile library under the local application data, separate from the user's SOLIDWORKS setup.
    private static string CompanyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwAssistant", "library", "weldment-profiles");

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
        // A profile_path on its own switches to the company library, even when library is
        // 'standard'.
        bool company = a.Str("library", "standard") == "company" || a.Has("profile_path");
        if (company && a.ReqStr("action") == "list_profiles")
        {
            if (!Directory.Exists(CompanyRoot)) throw new ToolException("The company profile library is not unpacked yet (it comes with the knowledge pack once the license is active).");
            if (a.Has("profile_path"))
            {
                // GetFullPath resolves '..' before the prefix check, so a path such as
                // '../x.sldlfp' lands outside CompanyRoot and is refused.
                string full = Path.GetFullPath(Path.Combine(CompanyRoot, a.Str("profile_path")!));
                if (!full.StartsWith(CompanyRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                    throw new ToolException("profile_path not found in the company library.");
                return ToolResult.Data(new Dictionary<string, object?> { ["profile"] = full, ["sizes"] = Sizes(ctx, full) });
            }
            // Paths are made relative by cutting off the root plus one separator, and they use '/'
            // so they can be passed back as profile_path. The optional profile filter is a
            // case-insensitive substring match, and the sorted list is capped at 200 entries.
            var profiles = Directory.GetFiles(CompanyRoot, "*.sldlfp", SearchOption.AllDirectories)
                .Select(f => f.Substring(CompanyRoot.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(f => a.Str("profile", "")!.Length == 0 || f.IndexOf(a.Str("profile")!, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(200).ToList();
            return ToolResult.Data(new Dictionary<string, object?> { ["folder"] = CompanyRoot, ["profiles"] = profiles,
                ["hint"] = "Pass one as profile_path to action=members; filter with profile (e.g. '40x40'). Sizes inside a file: list_profiles with profile_path." });
        }
        string root = Root(ctx);
        // Company members requests skip this existence check because they never use this root.
        if (!company && !Directory.Exists(root)) throw new ToolException("No weldment profile folder found (Tools > Options > File Locations > Weldment Profiles).");
        // With both standard and profile given, only that file's sizes are returned; if either is
        // missing, the broader listing below is used.
        if (a.ReqStr("action") == "list_profiles" && a.Has("profile") && a.Has("standard"))
        {
            string file = Path.Combine(root, a.Str("standard")!, a.Str("profile")! + ".sldlfp");
            if (!File.Exists(file)) throw new ToolException($"Profile not found: {file}.");
            return ToolResult.Data(new Dictionary<string, object?> { ["profile"] = file, ["sizes"] = Sizes(ctx, file) });
        }
        if (a.ReqStr("action") == "list_profiles")
        {
            string std = a.Str("standard", "")!;
            // Each subfolder of the root is one standard, mapped to its profile names without
            // extension. A given standard narrows this to the folder whose name matches
            // case-insensitively, and an unmatched name gives an empty map.
            var standards = Directory.GetDirectories(root).Where(d => std == "" || Path.GetFileName(d).Equals(std, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(d => Path.GetFileName(d), d => Directory.GetFiles(d, "*.sldlfp").Select(f => Path.GetFileNameWithoutExtension(f)).ToArray() as object);
            return ToolResult.Data(new Dictionary<string, object?> { ["folder"] = root, ["profiles"] = standards,
                ["hint"] = "Sizes are configurations of each profile file; pass the size string as shown in SOLIDWORKS (e.g. '40 x 40 x 4')." });
        }

        ModelDoc2 doc = ctx.Doc;
        if (doc is not PartDoc) throw new ToolException("Weldments are built in a part.");
        // Company files are resolved to full paths and checked for containment as in the listing;
        // standard files are built as root/standard/profile.sldlfp.
        string file2 = company
            ? Path.GetFullPath(Path.Combine(CompanyRoot, a.ReqStr("profile_path")!))
            : Path.Combine(root, a.ReqStr("standard")!, a.ReqStr("profile")! + ".sldlfp");
        if (company && !file2.StartsWith(CompanyRoot, StringComparison.OrdinalIgnoreCase)) throw new ToolException("profile_path must be inside the company library.");
        if (!File.Exists(file2)) throw new ToolException($"Profile not found: {file2}. Use action=list_profiles.");
        string[] names = Sizes(ctx, file2);
        // The size must match a configuration name case-insensitively, but only when the file
        // reports any; with none, any size, even an empty one, passes on to the insert.
        if (names.Length > 0 && !names.Contains(a.Str("size", ""), StringComparer.OrdinalIgnoreCase))
            throw new ToolException($"Size '{a.Str("size", "")}' is not in {Path.GetFileName(file2)}. Sizes: {string.Join(", ", names)}");
        // The named tree feature must resolve to a sketch, otherwise the call stops.
        Sketch sketch = (Tree.Find(doc, a.ReqStr("sketch")).GetSpecificFeature2() as Sketch) ?? throw new ToolException("Not a sketch.");
        // Construction lines are dropped first, so segment indexes count only the remaining
        // segments, in the order the sketch returns them.
        var all = (sketch.GetSketchSegments() as object[] ?? Array.Empty<object>()).OfType<SketchSegment>().Where(s => !s.ConstructionGeometry).ToList();
        // A segments list is converted item by item; if it is absent or not a list, every segment
        // is selected.
        var indexes = a.Raw.TryGetValue("segments", out object? v) && v is IEnumerable<object> many
            ? many.Select(Convert.ToInt32).ToList()
            : Enumerable.Range(0, all.Count).ToList();
        // Out-of-range indexes are skipped without notice: with three segments, [0, 5] keeps only
        // segment 0. If nothing survives, the next line stops the call.
        SketchSegment[] chosen = indexes.Where(i => i >= 0 && i < all.Count).Select(i => all[i]).ToArray();
        if (chosen.Length == 0) throw new ToolException("No sketch segments selected.");

        FeatureManager fm = doc.FeatureManager;
        StructuralMemberGroup group = fm.CreateStructuralMemberGroup();
        group.Segments = chosen;
        group.Angle = U.Rad(a.Num("rotate_deg", 0));
        string corner = a.Str("corner", "miter")!;
        // 'none' turns corner treatment off; an unrecognised value keeps it on without setting a
        // type.
        group.ApplyCornerTreatment = corner != "none";
        if (corner == "end_trim") group.CornerTreatmentType = CornerEndTrim;
        else if (corner == "miter") group.CornerTreatmentType = CornerMiter;

        // The selection is cleared before and after the insert, so no earlier selection is present
        // when the feature is created and none remains afterwards.
        Sel.Clear(doc);
        // The group's segments, angle and corner settings, the profile file and the size string
        // all go into a single insert call.
        Feature? feature = fm.InsertStructuralWeldment5(file2, SegmentOption,
            false, new[] { group }, a.Str("size", ""));
        Sel.Clear(doc);
        // A null result ends the call with an error that names the size and the profile file.
        if (feature == null) throw new ToolException($"Structural member failed (size '{a.Str("size", "")}' must be a configuration of {Path.GetFileName(file2)}).");
        // Feat.Finish receives the new feature, the arguments, and the member count and profile
        // path for the result.
        return ToolResult.Data(Feat.Finish(doc, feature, a, new Dictionary<string, object?> { ["members"] = chosen.Length, ["profile"] = file2 }));
    }
}
