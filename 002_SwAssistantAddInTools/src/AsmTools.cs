/*
 * Exposes assembly-document operations as tools: listing components with their state and
 * placement, listing mates from the mate folders, and inserting a saved file as a component. The
 * static Asm class carries the shared steps, such as enumerating components, resolving an instance
 * name and reading a component's translation. Its MateToOrigin builds three coincident plane
 * mates. InsertComponentTool checks for an empty top level before adding the component. It then
 * mates the component to the assembly planes when asked or when it is the first, and fixes it only
 * on request or when those first mates fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Assembly helpers shared by the component/mate tools.</summary>
    internal static class Asm
    {
        /// <summary>The assembly's (or part's) three default reference planes,
        /// FeatureManager order Front/Top/Right, found from the feature tree.</summary>
        public static List<Feature> DefaultPlanes(Feature first)
        {
            // Walks the feature chain from first through GetNextFeature and keeps the first three
            // RefPlane features in tree order, stopping once three are found; a tree with fewer
            // returns a shorter list, which callers must check.
            List<Feature> planes = new List<Feature>();
            Feature f = first;
            while (f != null && planes.Count < 3)
            {
                if (f.GetTypeName2() == "RefPlane") planes.Add(f);
                f = (dynamic)f.GetNextFeature();
            }
            return planes;
        }

        /// <summary>Coincident-mate a component's Front/Top/Right planes with the
        /// assembly's. For the base part this anchors it at the assembly origin and
        /// keeps it explodable.</summary>
        public static List<string> MateToOrigin(ModelDoc2 asmDoc, AssemblyDoc asm, Component2 comp)
        {
            // Both lists come from the same walk, so index i pairs the assembly's i-th plane with
            // the component's i-th plane.
            List<Feature> asmPlanes = DefaultPlanes((Feature)(dynamic)asmDoc.FirstFeature());
            List<Feature> pc = DefaultPlanes(comp.FirstFeature());
            // Any failure here throws; InsertComponentTool catches it and reports the message
            // instead of abandoning the insertion.
            if (asmPlanes.Count < 3 || pc.Count < 3)
                throw new InvalidOperationException("default planes not found");

            // UnfixComponent acts on the selected component, hence clearing and selecting it
            // first; unfixing leaves the three mates to position it.
            if (comp.IsFixed())
            {
                asmDoc.ClearSelection2(true);
                comp.Select4(false, null, false);
                asm.UnfixComponent();
            }
            List<string> made = new List<string>();
            string[] labels = { "Front", "Top", "Right" };
            for (int i = 0; i < 3; i++)
            {
                asmDoc.ClearSelection2(true);
                // The first Select2 replaces the selection and the second appends, so exactly the
                // two planes are selected when AddMate5 reads the selection to build the mate.
                if (!asmPlanes[i].Select2(false, 1) || !pc[i].Select2(true, 1))
                    throw new InvalidOperationException("could not select the " + labels[i] + " planes");
                int errors;
                Mate2 mate = asm.AddMate5((int)swMateType_e.swMateCOINCIDENT, (int)swMateAlign_e.swMateAlignALIGNED,
                  false, 0, 0, 0, 1, 1, 0, 0, 0, false, false, (int)swMateWidthOptions_e.swMateWidth_Centered, out errors);
                // Cleared before the null check so a failed mate leaves no selection behind.
                asmDoc.ClearSelection2(true);
                if (mate == null)
                    throw new InvalidOperationException(labels[i] + " plane mate failed (" + (swAddMateError_e)errors + ")");
                Feature f = (Feature)mate;
                // Rename failures are swallowed and made then records whatever name the mate
                // already has; for comp.Name2 'Bracket-1' the names are 'Origin_Front_Bracket-1',
                // 'Origin_Top_Bracket-1' and 'Origin_Right_Bracket-1'.
                try { f.Name = "Origin_" + labels[i] + "_" + comp.Name2; } catch { }
                made.Add(f.Name);
            }
            // One rebuild after all three mates rather than after each.
            asm.EditRebuild();
            return made;
        }

        /// <summary>All components of an assembly (top level only when asked).</summary>
        public static IEnumerable<Component2> Components(AssemblyDoc asm, bool topOnly = false)
        {
            // A result that is not an object array gives null from the as-cast and so an empty
            // sequence; OfType drops entries that are not Component2.
            object[] comps = asm.GetComponents(topOnly) as object[];
            return comps == null ? Enumerable.Empty<Component2>()
                : comps.OfType<Component2>();
        }

        /// <summary>Find a component by instance name (exact or path suffix).</summary>
        public static Component2 Find(AssemblyDoc asm, string name)
        {
            // Matching ignores case and accepts the full instance name or its last path segment,
            // so 'Bracket-1' also finds 'SubAsm-1/Bracket-1'; the first match in GetComponents
            // order wins, and no match throws a ToolException pointing at list_components.
            return Components(asm).FirstOrDefault(c =>
                string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase)
                || c.Name2.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolException("Component '" + name + "' not found. Use list_components.");
        }

        /// <summary>
        /// Reads elements 9 to 11 of the transform array, the translation part of a SOLIDWORKS math
        /// transform, through U.Mm; returns null when there is no transform or U.Arr yields null.
        /// </summary>
        public static double[] Position(Component2 c)
        {
            double[] t = U.Arr(c.Transform2 != null ? c.Transform2.ArrayData : null);
            return t == null ? null : new[] { U.Mm(t[9]), U.Mm(t[10]), U.Mm(t[11]) };
        }
    }

    internal sealed class ListComponentsTool : ReadTool
    {
        public override string Name { get { return "list_components"; } }
        public override string Description
        {
            get { return "Components of the active assembly: instance name, file, configuration, fixed/floating, suppression, position (mm)."; }
        }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, ("top_level_only", S.Bool("Only top-level components (default false)."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // One dictionary per component; suppressed is true only for swComponentSuppressed, so
            // resolved and lightweight states both report false.
            List<object> comps = Asm.Components(ctx.Assembly, a.Bool("top_level_only", false))
              .Select(c => (object)new Dictionary<string, object>
              {
                  { "name", c.Name2 }, { "file", c.GetPathName() }, { "configuration", c.ReferencedConfiguration },
                  { "fixed", c.IsFixed() },
                  { "suppressed", c.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed },
                  { "position_mm", Asm.Position(c) }
              }).ToList();
            return ToolResult.Data(new Dictionary<string, object> { { "count", comps.Count }, { "components", comps } });
        }
    }

    internal sealed class GetMatesTool : ReadTool
    {
        public override string Name { get { return "get_mates"; } }
        public override string Description
        {
            get { return "Mates in the active assembly with their type, the components they connect, and suppression/error state."; }
        }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 d = ctx.Doc;
            AssemblyDoc asm = ctx.Assembly;
            List<object> mates = new List<object>();
            // Mates are taken only from top-level MateGroup features and their direct
            // sub-features.
            foreach (Feature folder in Tree.TopLevel(d).Where(f => f.GetTypeName2() == "MateGroup"))
            {
                foreach (Feature f in Tree.SubFeatures(folder))
                {
                    Dictionary<string, object> m = new Dictionary<string, object>
                    {
                        { "name", f.Name }, { "type", f.GetTypeName2() }
                    };
                    // The suppressed and error keys appear only when set, so their absence means
                    // not suppressed and no error.
                    if (f.IsSuppressed()) m["suppressed"] = true;
                    bool nf;
                    int err = f.GetErrorCode2(out nf);
                    if (err != (int)swFeatureError_e.swFeatureErrorNone)
                        m["error"] = ((swFeatureError_e)err).ToString();
                    // Sub-features that are not Mate2 get only name and type, with no components
                    // key.
                    Mate2 mate = f.GetSpecificFeature2() as Mate2;
                    if (mate != null)
                    {
                        List<string> refs = new List<string>();
                        for (int i = 0; i < mate.GetMateEntityCount(); i++)
                            refs.Add(mate.MateEntity(i)?.ReferenceComponent?.Name2 ?? "(assembly)");
                        m["components"] = refs;
                    }
                    mates.Add(m);
                }
            }
            return ToolResult.Data(new Dictionary<string, object> { { "count", mates.Count }, { "mates", mates } });
        }
    }

    internal sealed class InsertComponentTool : SwTool
    {
        public override string Name { get { return "insert_component"; } }
        public override string Description
        {
            get
            {
                return
                  "Insert a saved part or sub-assembly into the active assembly at a position (mm). "
                + "The file must exist on disk (save new parts first). "
                + "The FIRST component is mated to the assembly origin (its Front/Top/Right planes coincident "
                + "with the assembly's) and stays floating - fully defined by mates, ready for exploded views. "
                + "Mate every other component to that base part (add_mate with plane references, coincident/distance) "
                + "- never fix components.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "path" },
                  ("path", S.Str("Full path, or file name inside the project folder (e.g. 'Bracket.SLDPRT').")),
                  ("position_mm", S.Vec3("Insertion point [x,y,z] (default origin).")),
                  ("configuration", S.Str("Configuration to use (default: the file's active one).")),
                  ("mate_to_origin", S.Bool("Mate the component's Front/Top/Right planes to the assembly's (default: true for the first component).")),
                  ("fix", S.Bool("Fix the component in place (avoid: mates keep the assembly explodable).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 d = ctx.Doc;
            AssemblyDoc asm = ctx.Assembly;
            string path = a.ReqStr("path");
            // A relative path is joined to the project folder; with no folder it is joined to an
            // empty string and stays relative.
            if (!Path.IsPathRooted(path)) path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
            // Must be computed before AddComponent5, otherwise the new component itself would make
            // every insertion look non-first.
            bool firstComponent = !Asm.Components(asm, true).Any();
            // The file is opened first and the assembly activated again afterwards, so
            // AddComponent5 runs on the assembly.
            Files.Open(ctx.App, path, false);
            Files.Activate(ctx.App, d);
            double[] p = a.Vec("position_mm", new double[3]);
            string config = a.Str("configuration", "");
            // The configuration name is applied only when one was given; coordinates pass through
            // U.M, and a null result throws before any mating.
            Component2 comp = asm.AddComponent5(path, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
              "", !string.IsNullOrEmpty(config), config, U.M(p[0]), U.M(p[1]), U.M(p[2]))
              ?? throw new ToolException("SOLIDWORKS could not insert the component.");

            List<string> mates = new List<string>();
            string matesError = null;
            // mate_to_origin defaults to true only for the first component.
            if (a.Bool("mate_to_origin", firstComponent))
            {
                try { mates = Asm.MateToOrigin(d, asm, comp); }
                catch (Exception ex) { matesError = ex.Message; }
            }

            // Fixing happens on explicit request, or as a fallback when the first component's
            // origin mates failed so the base part is still anchored; a later component whose
            // mates failed stays floating.
            bool shouldFix = a.Bool("fix", false) || (matesError != null && firstComponent);
            if (shouldFix)
            {
                d.ClearSelection2(true);
                comp.Select4(false, null, false);
                asm.FixComponent();
                d.ClearSelection2(true);
            }
            d.ForceRebuild3(false);

            Dictionary<string, object> r = new Dictionary<string, object>
            {
                { "component", comp.Name2 }, { "fixed", comp.IsFixed() }, { "position_mm", Asm.Position(comp) }
            };
            if (mates.Count > 0) r["origin_mates"] = mates;
            // The fallback is appended to the message, e.g. 'default planes not found - fixed
            // instead'.
            if (matesError != null) r["origin_mates_failed"] = matesError + (shouldFix ? " - fixed instead" : "");
            return ToolResult.Data(r);
        }
    }
}
