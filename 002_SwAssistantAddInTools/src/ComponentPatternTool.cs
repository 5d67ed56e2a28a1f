/*
 * Builds component patterns and mirrors in the active assembly. Execute resolves the seed names,
 * takes a snapshot of the instance names and dispatches on action to Linear, Circular or Driven.
 * Each of these selects its references with selection marks and retries a fixed list of mark
 * combinations until SOLIDWORKS returns a feature. Mirror does its own selection, retries and
 * reporting. Both paths rebuild and report only the instances missing from the snapshot. The
 * helpers share the document's selection, so every pattern attempt first clears it; OriginAxis
 * makes or reuses named axes through the assembly origin for x/y/z input.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SW = SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Patterns in the active assembly: linear, circular, driven by a part's
    /// pattern feature, or mirrored. For the driven pattern the seed (e.g. a screw)
    /// is already mated in the first hole, and the remaining instances follow that
    /// hole's pattern, e.g. 'CirPattern1@Flange-1'.
    /// </summary>
    internal sealed class ComponentPatternTool : SwTool
    {
        /// <summary>
        /// Mark combinations tried in order by Linear: direction 1, direction 2 and seed marks. The
        /// first combination that yields a feature wins, and its marks are echoed in the result's
        /// selection text.
        /// </summary>
        private static readonly (int D, int S, int Sd)[] LinearMarks = { (1, 2, 4), (2, 4, 1), (1, 2, 1) };
        /// <summary>
        /// Axis and seed mark pairs tried in order by Circular; the first pair is (axis 1, seeds
        /// 4), then (2, 1), then (1, 1).
        /// </summary>
        private static readonly (int A, int S)[] CircularMarks = { (1, 4), (2, 1), (1, 1) };
        /// <summary>
        /// Seed and driving-feature mark pairs tried in order by Driven; the last pair retries with
        /// no marks at all (0, 0).
        /// </summary>
        private static readonly (int S, int D)[] DrivenMarks = { (1, 2), (2, 1), (0, 0) };

        public override string Name { get { return "component_pattern"; } }
        public override string Description
        {
            get
            {
                return
                    "Pattern components in the active assembly instead of inserting copies one by one. " +
                    "'linear': seeds along direction (an edge/face id, 'axis:...', 'plane:...' - a plane's normal - or x/y/z) with count and spacing_mm, optionally a second direction. " +
                    "'circular': seeds round axis ('axis:Axis1@Hub-1', a cylindrical face or circular edge id, or x/y/z through the assembly origin) with count, equally spaced over total_angle_deg (default 360). " +
                    "'pattern_driven': the seeds follow a pattern feature of another part - the seed must already be mated to the pattern's seed hole (e.g. a screw concentric with the first hole of 'CirPattern1@Flange-1'), and the instances follow the pattern when it changes (the right way to put screws in every hole of a hole pattern). " +
                    "'mirror': copies of the components on the other side of a plane (same files; opposite_hand lists the ones that need a left-hand version - new files, named with name_suffix). Returns the new instances.";
            }
        }

        public override System.Collections.Generic.Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action", "components" },
                    ("action", S.Str("Kind of pattern.", "linear", "circular", "pattern_driven", "mirror")),
                    ("components", S.Arr(S.Str("Component instance name"), "The seed components.")),
                    ("direction", S.Str("linear: direction 1 (edge/face id, 'axis:...', 'plane:...' or x/y/z).")),
                    ("count", S.Int("linear/circular: total instances including the seed.")),
                    ("spacing_mm", S.Num("linear: spacing between instances.")),
                    ("reverse", S.Bool("linear: direction 1 reversed; circular: the other way round.")),
                    ("direction2", S.Str("linear: optional direction 2.")),
                    ("count2", S.Int("linear: instances in direction 2.")),
                    ("spacing2_mm", S.Num("linear: spacing in direction 2.")),
                    ("reverse2", S.Bool("linear: direction 2 reversed.")),
                    ("axis", S.Str("circular: the axis (axis reference, cylindrical face / circular edge id, or x/y/z).")),
                    ("total_angle_deg", S.Num("circular: angle the instances are spread over (default 360).")),
                    ("driving_feature", S.Str("pattern_driven: the pattern feature in a part, '<Feature>@<Component>' (e.g. 'CirPattern1@Flange-1'); a hole wizard feature with several holes works too.")),
                    ("plane", S.Str("mirror: the mirror plane ('plane:Right Plane', 'plane:Mid@Base-1' or a planar face id).")),
                    ("opposite_hand", S.Arr(S.Str("Component instance name"), "mirror: components that need a mirrored (left-hand) file instead of a copy.")),
                    ("name_suffix", S.Str("mirror: suffix of the mirrored files (default '-MIR').")),
                    ("name", S.Str("Name for the new pattern feature.")));
            }
        }

        /// <summary>
        /// Pattern actions need at least one seed, but mirror may run with an empty components
        /// list, because its opposite_hand list alone can supply the parts. Pattern failures
        /// surface as a ToolException carrying the message the helper returned through how.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var asm = ctx.Assembly;
            var doc = (SW.ModelDoc2)asm;
            var seeds = a.StrList("components").Select(n => Asm.Find(asm, n)).ToList();
            var action = a.ReqStr("action");
            if (seeds.Count == 0 && action != "mirror")
            {
                throw new ToolException("Name the seed components.");
            }

            // The snapshot is taken before anything changes, so NewSince later reports only
            // instances this call added, including the seeds' new copies.
            var before = Asm.Names(asm);
            SW.Feature made;
            string how;
            switch (action)
            {
                case "linear":
                    made = Linear(ctx, doc, seeds, a, out how);
                    break;
                case "circular":
                    made = Circular(ctx, doc, seeds, a, out how);
                    break;
                case "pattern_driven":
                    made = Driven(ctx, doc, seeds, a, out how);
                    break;
                case "mirror":
                    // Mirror returns its own result because it produces no single feature to
                    // rename or report.
                    return Mirror(ctx, asm, doc, seeds, a, before);
                default:
                    throw new ToolException("Unknown action.");
            }

            // The selection is cleared before any throw, so a failed attempt leaves nothing
            // selected in the document.
            doc.ClearSelection2(true);
            if (made == null)
            {
                throw new ToolException(how);
            }

            if (a.Has("name"))
            {
                // A rejected name is ignored and the feature keeps its default name. The report
                // reads made.Name afterwards, so it shows whichever name actually stuck.
                try { made.Name = a.Str("name", null); } catch { }
            }
            // The rebuild runs before NewSince, so the added instances are present when the names
            // are compared.
            asm.EditRebuild();
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object>
            {
                { "pattern", made.Name },
                { "kind", action },
                { "new_instances", Asm.NewSince(asm, before) },
                { "selection", how }
            }));
        }

        /// <summary>
        /// Selects one pattern direction with the given mark. append is false for the first
        /// reference and true for direction 2, so direction 2 joins the selection instead of
        /// replacing it. Any input other than x, y or z goes to Asm.SelectRef.
        /// </summary>
        private static void SelectDirection(ToolContext ctx, SW.ModelDoc2 doc, string r, bool append, int mark)
        {
            var low = r.Trim().ToLowerInvariant();
            if (low == "x" || low == "y" || low == "z")
            {
                // x selects the third default plane, y the second and z the first. The plane's
                // normal then gives the direction, so at least three default planes are needed.
                var planes = Asm.DefaultPlanes((SW.Feature)doc.FirstFeature());
                if (planes.Count < 3)
                {
                    throw new ToolException("The assembly's default planes were not found; give the direction as a reference.");
                }
                // The pattern direction is a plane's normal.
                var ok = (low == "x" ? planes[2] : low == "y" ? planes[1] : planes[0]).Select2(append, mark);
                if (!ok)
                {
                    throw new ToolException("Could not select the plane normal to " + low + ".");
                }
            }
            else
            {
                Asm.SelectRef(ctx, doc, r, append, mark);
            }
        }

        /// <summary>x, y, or z as a temporary axis through the assembly origin.</summary>
        internal static SW.Feature OriginAxis(SW.ModelDoc2 doc, string axis)
        {
            // Input "x" gives "Pattern axis X". A later call with the same letter finds that
            // feature by name and reuses it instead of inserting another axis, but only if the
            // rename below succeeded.
            var name = "Pattern axis " + axis.ToUpperInvariant();
            var existing = Tree.ByName(doc, name);
            if (existing != null)
            {
                return existing;
            }
            var planes = Asm.DefaultPlanes((SW.Feature)doc.FirstFeature());
            if (planes.Count < 3)
            {
                throw new ToolException("The assembly's default planes were not found; give the axis as a reference.");
            }
            SW.Feature a, b;
            // Each axis is the intersection of the two default planes that were not used for it: x
            // uses planes 0 and 1, y uses 0 and 2, and any other value takes the z branch with 1
            // and 2.
            if (axis == "x")
            {
                a = planes[0]; b = planes[1];
            }
            else if (axis == "y")
            {
                a = planes[0]; b = planes[2];
            }
            else
            {
                a = planes[1]; b = planes[2];
            }

            // InsertAxis2 works on the current selection, so exactly these two planes must be
            // selected, and stale selections are cleared first and again afterwards.
            doc.ClearSelection2(true);
            a.Select2(false, 0);
            b.Select2(true, 0);
            if (!doc.InsertAxis2(true))
            {
                throw new ToolException("Could not make an assembly axis along " + axis + "; give the axis as a reference.");
            }
            doc.ClearSelection2(true);
            // The axis just inserted is taken to be the last feature in the tree.
            var made = Feat.Last(doc);
            try { made.Name = name; } catch { }
            return made;
        }

        /// <summary>Selects the seeds, appended, each with the given mark.</summary>
        private static void SelectSeeds(SW.ModelDoc2 doc, IEnumerable<SW.Component2> seeds, int mark)
        {
            // Seeds are always appended. Callers clear the selection first, so the direction or
            // axis references picked earlier in the same attempt stay selected. A seed that cannot
            // be selected stops the whole call rather than producing a pattern with fewer seeds.
            SW.SelectionMgr sm = doc.SelectionManager;
            foreach (var c in seeds)
            {
                SW.SelectData d = sm.CreateSelectData();
                d.Mark = mark;
                if (!c.Select4(true, d, false))
                {
                    throw new ToolException("Could not select '" + c.Name2 + "'.");
                }
            }
        }

        private static SW.Feature Linear(ToolContext ctx, SW.ModelDoc2 doc, List<SW.Component2> seeds,
            Args a, out string how)
        {
            var dir = a.ReqStr("direction");
            var direction2 = a.Has("direction2");
            // count includes the seed, so a count of 2 means one new copy per seed.
            var count = a.Int("count", 2);
            if (count < 2)
            {
                throw new ToolException("count is the total number of instances, at least 2.");
            }

            foreach (var m in LinearMarks)
            {
                doc.ClearSelection2(true);
                // Direction 1 is selected with append false, which also starts a fresh selection
                // for this attempt after the clear above.
                SelectDirection(ctx, doc, dir, false, m.D);
                if (direction2)
                {
                    SelectDirection(ctx, doc, a.ReqStr("direction2"), true, m.S);
                }
                SelectSeeds(doc, seeds, m.Sd);

                // Direction 2 only counts when direction2 is given; otherwise count2 is forced to
                // 1. spacing2_mm defaults to 10 and is converted the same way as the first
                // spacing.
                var made = doc.FeatureManager.FeatureLinearPattern5(
                    count, U.M(a.ReqNum("spacing_mm")),
                    direction2 ? a.Int("count2", 1) : 1, U.M(a.Num("spacing2_mm", 10)),
                    a.Bool("reverse", false), a.Bool("reverse2", false),
                    "NULL", "NULL", false, false, false, false,
                    true, true, false, false, false, false, 0, 0, false, false);
                // A null feature means SOLIDWORKS rejected this mark combination, so the loop
                // moves on to the next one.
                if (made != null)
                {
                    how = string.Format("marks direction {0}, seeds {1}", m.D, m.Sd);
                    return made;
                }
            }
            // Reached only after all three mark combinations fail. Execute then throws this
            // message.
            how = "SOLIDWORKS made no linear component pattern. Check that the direction is a linear edge, axis or planar face/plane, and the seeds are top-level components.";
            return null;
        }

        private static SW.Feature Circular(ToolContext ctx, SW.ModelDoc2 doc, List<SW.Component2> seeds,
            Args a, out string how)
        {
            var axis = a.ReqStr("axis");
            var low = axis.Trim().ToLowerInvariant();
            // For x, y or z an origin axis is created or reused before the loop, so every attempt
            // reselects the same axis feature instead of resolving a reference again.
            SW.Feature temp = low == "x" || low == "y" || low == "z" ? OriginAxis(doc, low) : null;
            // Defaults to four instances over the full 360 degrees, i.e. 90 degrees apart unless
            // total_angle_deg is given.
            var count = a.Int("count", 4);
            if (count < 2)
            {
                throw new ToolException("count is the total number of instances, at least 2.");
            }

            foreach (var m in CircularMarks)
            {
                doc.ClearSelection2(true);
                if (temp != null)
                {
                    temp.Select2(false, m.A);
                }
                else
                {
                    Asm.SelectRef(ctx, doc, axis, false, m.A);
                }
                SelectSeeds(doc, seeds, m.S);

                // The whole angle is passed together with the count, so the instances are spread
                // equally over total_angle_deg. For example, count 6 over 360 degrees gives
                // 60-degree steps.
                var made = doc.FeatureManager.FeatureCircularPattern5(
                    count, U.Rad(a.Num("total_angle_deg", 360)), a.Bool("reverse", false),
                    "NULL", false, true, false, false, false, false, 1, 0, "NULL", false);
                if (made != null)
                {
                    how = string.Format("marks axis {0}, seeds {1}", m.A, m.S);
                    return made;
                }
            }
            how = "SOLIDWORKS made no circular component pattern. The axis must be an axis, a cylindrical face or a circular edge (or x/y/z).";
            return null;
        }

        private static SW.Feature Driven(ToolContext ctx, SW.ModelDoc2 doc, List<SW.Component2> seeds,
            Args a, out string how)
        {
            var driving = a.ReqStr("driving_feature");
            foreach (var m in DrivenMarks)
            {
                doc.ClearSelection2(true);
                // Seeds are selected before the driving feature here, the reverse of the linear
                // and circular order; the driving feature is appended so the seeds stay selected.
                SelectSeeds(doc, seeds, m.S);
                Asm.SelectRef(ctx, doc, driving, true, m.D);

                SW.Feature made = null;
                // Exceptions from InsertDerivedPattern2 are swallowed so that the boolean
                // InsertDerivedPattern below can still be tried with the same selection.
                try { made = doc.FeatureManager.InsertDerivedPattern2(); } catch { }
                if (made == null)
                {
                    // The fallback returns only success or failure, not the feature. The last
                    // feature's name is recorded first, and a different last feature afterwards is
                    // taken to be the new pattern.
                    var before = Feat.Last(doc)?.Name;
                    var ok = false;
                    try { ok = ((SW.AssemblyDoc)doc).InsertDerivedPattern(); } catch { }
                    if (ok)
                    {
                        var newest = Feat.Last(doc);
                        if (newest != null && newest.Name != before)
                        {
                            made = newest;
                        }
                    }
                }
                if (made != null)
                {
                    how = string.Format("marks seeds {0}, driving feature {1}", m.S, m.D);
                    return made;
                }
            }
            how = "SOLIDWORKS made no pattern driven by '" + driving + "'. The driving feature must be a pattern (or a multi-hole Hole Wizard feature) of a part in this assembly, given as '<Feature>@<Component>', and each seed must be mated to the pattern's seed hole.";
            return null;
        }

        /// <summary>
        /// Mirror components: same files on the other side of a plane.
        /// opposite_hand components need a left-hand file, so SOLIDWORKS writes a
        /// mirrored copy of the part next to the assembly, named with the suffix.
        /// </summary>
        private ToolResult Mirror(ToolContext ctx, SW.AssemblyDoc asm, SW.ModelDoc2 doc,
            List<SW.Component2> seeds, Args a, HashSet<string> before)
        {
            // Opposite-hand components are resolved separately and need not appear in components.
            // With components [A-1, B-1] and opposite_hand [B-1], copies becomes [A-1] and hand
            // becomes [B-1], matched by Name2.
            var hand = a.StrList("opposite_hand").Select(n => Asm.Find(asm, n)).ToList();
            var copies = seeds.Where(s => !hand.Any(h => h.Name2 == s.Name2)).ToList();
            if (copies.Count + hand.Count == 0)
            {
                throw new ToolException("Name the components to mirror.");
            }

            doc.ClearSelection2(true);
            // The plane is kept as an object and passed to MirrorComponents3 directly, so the
            // selection is cleared right after and plays no further part.
            object plane = Asm.SelectRef(ctx, doc, a.ReqStr("plane"), false, 0);
            doc.ClearSelection2(true);

            var path = doc.GetPathName();
            // An unsaved assembly has an empty path and therefore an empty folder. Plain copies
            // can still be mirrored, but left-hand files need a folder to be written to.
            var folder = string.IsNullOrEmpty(path) ? "" : Path.GetDirectoryName(path) ?? "";
            if (hand.Count > 0 && string.IsNullOrEmpty(folder))
            {
                throw new ToolException("Save the assembly first: the left-hand files are made next to it.");
            }
            var suffix = a.Str("name_suffix", "-MIR");

            // typed passes the components as Component2 arrays, otherwise as object arrays; an
            // empty group is passed as null. Each copy gets a 0 in the parallel integer array, and
            // the folder is passed only when there are left-hand parts.
            object Go(bool typed)
            {
                return asm.MirrorComponents3(plane,
                    copies.Count == 0 ? null : (typed ? (object)copies.ToArray() : new List<object>(copies).ToArray()),
                    copies.Count == 0 ? null : (object)copies.Select(_ => 0).ToArray(),
                    false,
                    hand.Count == 0 ? null : (typed ? (object)hand.ToArray() : new List<object>(hand).ToArray()),
                    false, null, 1, suffix, hand.Count > 0 ? folder : "", 65693, false, false, false);
            }

            // The object-array form is tried first with its exceptions ignored. Success is judged
            // by new instances after a rebuild, not by the return value.
            try { Go(false); } catch { }
            asm.EditRebuild();
            // The typed form runs only if the first attempt added nothing, so a successful first
            // attempt is never repeated. Its exception becomes the tool error.
            if (Asm.NewSince(asm, before).Count == 0)
            {
                try { Go(true); }
                catch (System.Exception ex) { throw new ToolException("Mirror failed (" + ex.Message + ")."); }
            }
            asm.EditRebuild();
            var extra = Asm.NewSince(asm, before);
            if (extra.Count == 0)
            {
                // Both call forms ran without adding an instance, so the call fails here instead
                // of returning an empty list.
                throw new ToolException("SOLIDWORKS mirrored nothing. The plane must be a plane or planar face, and the components top-level.");
            }
            // The mirror report has no pattern name. It lists the added instances together with
            // how each named input was treated, either as copied or as opposite-hand.
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object>
            {
                { "kind", "mirror" },
                { "new_instances", extra },
                { "copied", copies.Select(c => c.Name2).ToList() },
                { "opposite_hand", hand.Select(c => c.Name2).ToList() }
            }));
        }
    }
}
