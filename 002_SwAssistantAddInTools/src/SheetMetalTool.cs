/*
 * Builds or toggles sheet metal in a part according to the action argument. base_flange selects a
 * profile sketch and inserts a base flange with a K-factor bend allowance. convert selects a fixed
 * face and converts the body. flatten and fold unsuppress or suppress the first flat pattern
 * feature. Each action branch clears the selection after its API call and returns directly; failed
 * creation calls throw, while the flat pattern toggle reports its outcome instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class SheetMetalTool : SwTool
    {
        public override string Name { get { return "sheet_metal"; } }
        public override string Description
        {
            get
            {
                return "Sheet metal: 'base_flange' from a sketch (closed profile = flat tab, open "
                    + "profile = formed section) with thickness and bend radius; 'convert' a "
                    + "shelled/solid part to sheet metal from a fixed face; 'flatten' / 'fold' toggle "
                    + "the flat pattern (for DXF/flat drawings). Use the company's gauge table / "
                    + "K-factor if the conventions give one.";
            }
        }
        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    new S.Field("action", S.Str("What to do.",
                        "base_flange", "convert", "flatten", "fold")),
                    new S.Field("sketch", S.Str("base_flange: profile sketch.")),
                    new S.Field("thickness_mm", S.Num("Sheet thickness.")),
                    new S.Field("bend_radius_mm", S.Num("Inside bend radius.")),
                    new S.Field("depth_mm", S.Num(
                        "base_flange with an open profile: extrusion depth.")),
                    new S.Field("reverse_thickness", S.Bool(
                        "Thicken to the other side of the sketch.")),
                    new S.Field("fixed_face_id", S.Str("convert: the face that stays fixed.")),
                    new S.Field("k_factor", S.Num(
                        "base_flange: K-factor (default 0.5; use the company gauge table / supplier value).")),
                    new S.Field("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var m = ctx.Doc;
            var fm = m.FeatureManager;
            switch (a.ReqStr("action"))
            {
                case "base_flange":
                    Sel.Clear(m);
                    Sel.Add(ctx, m, a.ReqStr("sketch"), 0);
                    // A custom bend allowance of K-factor type is built first so the flange uses
                    // k_factor, which is 0.5 when not given.
                    var bend = fm.CreateCustomBendAllowance();
                    bend.Type = (int)swBendAllowanceType_e.swBendAllowanceType_KFactor;
                    bend.KFactor = a.Num("k_factor", 0.5);
                    // Thickness, bend radius and depth go through U.M. depth_mm defaults to 20 mm,
                    // which the schema ties to open profiles.
                    var feat = fm.InsertSheetMetalBaseFlange2(
                        U.M(a.ReqNum("thickness_mm")), a.Bool("reverse_thickness", false),
                        U.M(a.ReqNum("bend_radius_mm")), U.M(a.Num("depth_mm", 20)), 0,
                        false, (int)swEndConditions_e.swEndCondBlind,
                        (int)swEndConditions_e.swEndCondBlind, 1,
                        bend, false, 1, 0.0001, 0.0001, 0.5, true, false, true, true);
                    Sel.Clear(m);
                    if (feat == null)
                        throw new ToolException(
                            "Base flange failed. Closed profiles make a flat tab; open profiles need depth_mm.");
                    return ToolResult.Data(Feat.Finish(m, feat, a, null));

                case "convert":
                    Sel.Clear(m);
                    Sel.Add(ctx, m, a.ReqStr("fixed_face_id"), 0);
                    // This keeps the feature itself rather than a name because
                    // InsertConvertToSheetMetal2 returns only a bool. The feature's name is later
                    // passed to Sel.New to obtain the result feature.
                    var prev = Feat.Last(m);
                    bool okc = fm.InsertConvertToSheetMetal2(
                        U.M(a.ReqNum("thickness_mm")), a.Bool("reverse_thickness", false), true,
                        U.M(a.ReqNum("bend_radius_mm")), 0.0001,
                        1, 0.5, 0, 0.5, false);
                    Sel.Clear(m);
                    if (!okc)
                        throw new ToolException(
                            "Convert to sheet metal failed (uniform wall thickness and bend edges are required).");
                    return ToolResult.Data(Feat.Finish(m, Sel.New(m, prev?.Name, "Convert to sheet metal"),
                        a, null));

                case "flatten":
                case "fold":
                    // The first feature whose type name is "FlatPattern" is used. If none is
                    // found, the ?? throw stops before any selection change.
                    var flatP = (Tree.All(m).FirstOrDefault(
                        f => f.GetTypeName2() == "FlatPattern"))
                        ?? throw new ToolException("No flat pattern - the part is not sheet metal.");
                    Sel.Clear(m);
                    flatP.Select2(false, 0);
                    // flatten unsuppresses the selected flat pattern and fold suppresses it. A
                    // false result is reported as ok rather than thrown.
                    bool ok = a.ReqStr("action") == "flatten" ? m.EditUnsuppress2() : m.EditSuppress2();
                    Sel.Clear(m);
                    // flattened echoes the requested action, while ok holds whether the suppress
                    // or unsuppress call succeeded, so a caller must read both.
                    return ToolResult.Data(Rebuild.Report(m, new Dictionary<string, object>
                    {
                        ["flat_pattern"] = flatP.Name,
                        ["flattened"] = a.ReqStr("action") == "flatten",
                        ["ok"] = ok
                    }));

                default:
                    // This is reached before any selection change, since each case clears the
                    // selection itself.
                    throw new ToolException("Unknown action.");
            }
        }
    }
}
