/*
 * Inserts a saved part or sub-assembly into the active assembly at a given point and returns the
 * new instance name, its fixed state and its position. By default, only a component inserted into
 * an assembly with no top-level components is mated to the origin through Asm.MateToOrigin. A
 * failed origin mate does not abort the tool: the error goes into the result, and a first
 * component is fixed in its place. An explicit "fix" argument fixes any component, whether or not
 * it was mated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class InsertComponentTool : SwTool
    {
        public override string Name => "insert_component";
        public override string Description => "Insert a saved part or sub-assembly into the active assembly at a position (mm). The file must exist on disk (save new parts first). The FIRST component is mated to the assembly origin (its Front/Top/Right planes coincident with the assembly's) and stays floating - fully defined by mates, ready for exploded views. Mate every other component to that base part (add_mate with plane references, coincident/distance) - never fix components.";
        public override Dictionary<string, object> Schema => S.Obj(new[] { "path" },
            ("path", S.Str("Full path, or file name inside the project folder (e.g. 'Bracket.SLDPRT').")),
            ("position_mm", S.Vec3("Insertion point [x,y,z] (default origin).")),
            ("configuration", S.Str("Configuration to use (default: the file's active one).")),
            ("mate_to_origin", S.Bool("Mate the component's Front/Top/Right planes to the assembly's (default: true for the first component).")),
            ("fix", S.Bool("Fix the component in place (avoid: mates keep the assembly explodable).")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 doc = ctx.Doc;
            AssemblyDoc asm = ctx.Assembly;
            string path = a.ReqStr("path");
            // A relative path is joined to the project folder. When there is none it is joined to
            // "" and stays relative.
            if (!Path.IsPathRooted(path))
                path = Path.Combine(Files.ProjectFolder(ctx, false) ?? "", path);
            // Counted before the insert; afterwards the new component would always make the list
            // non-empty.
            bool firstComponent = !Asm.Components(asm, topOnly: true).Any();
            // The file is opened first, then the assembly is made the active document again, so
            // the component's document is loaded when AddComponent5 names it.
            Files.Open(ctx.App, path, false);
            Files.Activate(ctx.App, doc);
            double[] pos = a.Vec("position_mm", new double[3]);
            string cfg = a.Str("configuration", "");
            // An empty configuration argument passes false for using a named configuration.
            // position_mm defaults to the origin [0, 0, 0].
            Component2 comp = asm.AddComponent5(path, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
                                                "", !string.IsNullOrEmpty(cfg), cfg,
                                                U.M(pos[0]), U.M(pos[1]), U.M(pos[2]))
                       ?? throw new ToolException("SOLIDWORKS could not insert the component.");
            var made = new List<string>();
            string originError = null;
            // mate_to_origin defaults to true only for the first component; an explicit value
            // overrides that in either direction.
            if (a.Bool("mate_to_origin", firstComponent))
            {
                try { made = Asm.MateToOrigin(doc, asm, comp); }
                catch (Exception e) { originError = e.Message; }
            }
            // a first component that could not be mated to the origin is fixed so it cannot drift around
            bool fix = a.Bool("fix") || (originError != null && firstComponent);
            if (fix)
            {
                doc.ClearSelection2(true);
                comp.Select4(false, null, false);
                asm.FixComponent();
                doc.ClearSelection2(true);
            }
            // Rebuilds once after the mates and any fix, so the fixed state and position read
            // below come from the rebuilt model.
            doc.ForceRebuild3(false);
            var result = new Dictionary<string, object>
            {
                ["component"] = comp.Name2,
                ["fixed"] = comp.IsFixed(),
                ["position_mm"] = Asm.Position(comp),
            };
            if (made.Count > 0) result["origin_mates"] = made;
            // The failure text notes "fixed instead" when the component was fixed, whether by the
            // fallback or because fix was requested.
            if (originError != null) result["origin_mates_failed"] = originError + (fix ? " - fixed instead" : "");
            return ToolResult.Data(result);
        }
    }
}
