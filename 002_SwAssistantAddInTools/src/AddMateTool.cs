/*
 * Implements the add_mate tool, which creates one mate in the active assembly from a type name and
 * entity references, then rebuilds and reports the result. Standard types are handled in Execute
 * with a single AssemblyDoc.AddMate5 call on the current selection. Advanced types go to Advanced,
 * which fills a type-specific data object from CreateMateData. Advanced then first tries Fallback
 * (AddMate5, or separate mates built by Hinge) and uses CreateMate only when that yields no
 * feature. Each step clears the selection before and after, because AddMate5 acts on whatever is
 * selected and a leftover selection would feed the wrong entities into the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Add a mate between entities in the active assembly.</summary>
    internal sealed class AddMateTool : SwTool
    {
        /// <summary>
        /// Keys are the type names the tool accepts; values are swMateType_e members cast to int
        /// because AddMate5 takes the type as an int. The Schema's enum for "type" is built from
        /// the keys of this and AdvancedTypes, so a key added here is offered to callers
        /// automatically.
        /// </summary>
        private static readonly Dictionary<string, int> Types = new Dictionary<string, int>
        {
            ["coincident"] = (int)swMateType_e.swMateCOINCIDENT,
            ["concentric"] = (int)swMateType_e.swMateCONCENTRIC,
            ["parallel"] = (int)swMateType_e.swMatePARALLEL,
            ["perpendicular"] = (int)swMateType_e.swMatePERPENDICULAR,
            ["tangent"] = (int)swMateType_e.swMateTANGENT,
            ["distance"] = (int)swMateType_e.swMateDISTANCE,
            ["angle"] = (int)swMateType_e.swMateANGLE,
            ["lock"] = (int)swMateType_e.swMateLOCK,
        };

        // mechanical mates, created through IAssemblyDoc.CreateMateData
        private static readonly Dictionary<string, int> AdvancedTypes = new Dictionary<string, int>
        {
            ["limit_distance"] = (int)swMateType_e.swMateDISTANCE,
            ["limit_angle"] = (int)swMateType_e.swMateANGLE,
            ["width"] = (int)swMateType_e.swMateWIDTH,
            ["slot"] = (int)swMateType_e.swMateSLOT,
            ["symmetric"] = (int)swMateType_e.swMateSYMMETRIC,
            ["profile_center"] = (int)swMateType_e.swMatePROFILECENTER,
            ["gear"] = (int)swMateType_e.swMateGEAR,
            ["rack_pinion"] = (int)swMateType_e.swMateRACKPINION,
            ["screw"] = (int)swMateType_e.swMateSCREW,
            ["hinge"] = (int)swMateType_e.swMateHINGE,
            ["cam_follower"] = (int)swMateType_e.swMateCAMFOLLOWER,
        };

        public override string Name => "add_mate";
        public override string Description
        {
            get
            {
                return "Add a mate between entities in the active assembly. Entities are face/edge ids from " +
                    "find_entities (with component filter), plane/axis references like 'plane:Front Plane@Bracket-1' / " +
                    "'axis:Axis1@Shaft-1' (a component's plane or axis - the file name plus its instance number) or " +
                    "'plane:Top Plane' (assembly plane). Distances in mm, angles in degrees.\n" +
                    "Standard: coincident, concentric, parallel, perpendicular, tangent, distance, angle, lock " +
                    "(entity1 + entity2).\n" +
                    "Advanced / mechanical (how a mechanism moves - check it afterwards by dragging in a " +
                    "motion_study):\n" +
                    "- limit_distance / limit_angle: entity1, entity2, min/max (min_mm+max_mm or min_deg+max_deg), " +
                    "optional start distance_mm / angle_deg.\n" +
                    "- width: entity1+entity2 = the two width faces (the slot/groove walls), entity3+entity4 = the " +
                    "two tab faces (the part that sits in it); width_constraint centered (default) / free / " +
                    "distance / percent.\n" +
                    "- slot: entity1 = the slot face, entity2 = the pin's cylindrical face or axis; slot_constraint " +
                    "free (default) / centered / distance / percent.\n" +
                    "- symmetric: entity1, entity2 and symmetry_plane.\n" +
                    "- profile_center: entity1, entity2 = two profile faces/edges (centres a rectangular or round " +
                    "profile on another); offset_mm, lock_rotation.\n" +
                    "- gear: entity1, entity2 = the two gears' cylindrical faces or circular edges; gear_ratio " +
                    "[a, b] = their pitch diameters or tooth counts in that order (e.g. [20, 40]: entity2 turns at " +
                    "half speed); flip reverses.\n" +
                    "- rack_pinion: entity1 = the rack's linear edge, entity2 = the pinion's cylindrical face or " +
                    "circular edge; travel_per_rev_mm (rack travel per pinion revolution) or pinion_diameter_mm.\n" +
                    "- screw: entity1, entity2 = the two cylindrical faces/axes; pitch_mm = travel per revolution.\n" +
                    "- hinge: entity1+entity2 = the concentric pair (pin and bore), entity3+entity4 = the " +
                    "coincident pair (the faces that touch); optional angle limits min_deg/max_deg with " +
                    "hinge_angle_entities [two faces] to measure between.\n" +
                    "- cam_follower: entity1 = one face of the cam profile (SOLIDWORKS adds the faces tangent to " +
                    "it; a lone cylinder is not a cam), entity2 = the follower face/edge/vertex.";
            }
        }
        /// <summary>
        /// Only type, entity1 and entity2 are required here; the keys each advanced type also needs
        /// are checked at run time in Advanced, so a missing one surfaces as a ToolException rather
        /// than a schema error.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "type", "entity1", "entity2" },
            ("type", S.Str("Mate type.", Types.Keys.Concat(AdvancedTypes.Keys).ToArray())),
            ("entity1", S.Str("First entity id or plane/axis reference.")),
            ("entity2", S.Str("Second entity id or plane/axis reference.")),
            ("entity3", S.Str("width: first tab face; hinge: first face of the coincident pair.")),
            ("entity4", S.Str("width: second tab face; hinge: second face of the coincident pair.")),
            ("symmetry_plane", S.Str("symmetric: the plane (or planar face) the two entities are symmetric about.")),
            ("cam_faces", S.Arr(S.Str("Face id"), "cam_follower: further tangent faces of the cam profile (entity1 is the first).")),
            ("hinge_angle_entities", S.Arr(S.Str("Entity id"), "hinge: two faces whose angle is limited (with min_deg/max_deg).")),
            ("alignment", S.Str("Alignment (default closest).", "aligned", "anti_aligned", "closest")),
            ("distance_mm", S.Num("Distance for distance mates; start distance for limit_distance; distance from the end for width/slot 'distance'.")),
            ("angle_deg", S.Num("Angle for angle mates; start angle for limit_angle / hinge.")),
            ("min_mm", S.Num("limit_distance: smallest distance.")),
            ("max_mm", S.Num("limit_distance: largest distance.")),
            ("min_deg", S.Num("limit_angle / hinge: smallest angle.")),
            ("max_deg", S.Num("limit_angle / hinge: largest angle.")),
            ("gear_ratio", S.Arr(S.Num(""), "gear: [entity1, entity2] pitch diameters or tooth counts.")),
            ("pitch_mm", S.Num("screw: travel per revolution.")),
            ("travel_per_rev_mm", S.Num("rack_pinion: rack travel per pinion revolution.")),
            ("pinion_diameter_mm", S.Num("rack_pinion: pinion pitch diameter (instead of travel_per_rev_mm).")),
            ("width_constraint", S.Str("width: how the tab sits between the width faces (default centered).", "centered", "free", "distance", "percent")),
            ("slot_constraint", S.Str("slot: where the pin sits along the slot (default free).", "free", "centered", "distance", "percent")),
            ("percent", S.Num("width/slot 'percent': position along the width/slot, 0-100.")),
            ("offset_mm", S.Num("profile_center: offset between the two profiles.")),
            ("flip", S.Bool("Flip dimension direction (gear/rack/screw: reverse the motion).")),
            ("lock_rotation", S.Bool("Concentric / profile_center: lock rotation.")),
            ("name", S.Str("Name for the mate."))
        );

        /// <summary>
        /// Any value other than "aligned" or "anti_aligned", including a misspelling or an absent
        /// key, yields swMateAlignCLOSEST.
        /// </summary>
        private static int Align(Args a)
        {
            var al = a.Str("alignment", "closest");
            return al == "aligned" ? (int)swMateAlign_e.swMateAlignALIGNED
                : al == "anti_aligned" ? (int)swMateAlign_e.swMateAlignANTI_ALIGNED
                : (int)swMateAlign_e.swMateAlignCLOSEST;
        }

        /// <summary>
        /// Advanced types are dispatched before the standard lookup, so a key present in both
        /// dictionaries would always take the advanced path.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var asm = ctx.Assembly;
            var type = a.ReqStr("type");
            if (AdvancedTypes.ContainsKey(type)) return Advanced(ctx, doc, asm, type, a);
            if (!Types.TryGetValue(type, out int t)) throw new ToolException("Unknown mate type.");
            // Clearing first makes entity1 the first item of a fresh selection, which AddMate5
            // then mates with entity2.
            doc.ClearSelection2(true);
            // entity1 starts a new selection (append false) and entity2 is appended; both use mark
            // 1.
            Asm.SelectRef(ctx, doc, a.ReqStr("entity1"), false, 1);
            Asm.SelectRef(ctx, doc, a.ReqStr("entity2"), true, 1);
            var dist = U.M(a.Num("distance_mm", 0));
            var angle = U.Rad(a.Num("angle_deg", 0));
            int err = 0;
            // AddMate5 takes distance, upper and lower distance limits, gear numerator and
            // denominator, then angle with its upper and lower limits. Passing the same value
            // three times gives a mate with no range, and the 1.0/1.0 gear ratio has no effect on
            // standard types.
            var mate2 = asm.AddMate5(t, Align(a), a.Bool("flip", false), dist, dist, dist, 1.0, 1.0,
                angle, angle, angle, false, a.Bool("lock_rotation", false), 0, out err);
            doc.ClearSelection2(true);
            // AddMate5 signals failure by returning null and putting the reason in err; casting
            // err to swAddMateError_e puts the enum name in the message instead of a bare number.
            if (mate2 == null)
                throw new ToolException($"Mate failed ({(swAddMateError_e)err}). The entities may be incompatible for this mate type or over-define the assembly.");
            var f = (Feature)mate2;
            // Renaming is best effort: a rejected name is swallowed so a mate that was created is
            // not reported as a failure, and the report then shows the name SOLIDWORKS kept.
            if (a.Has("name")) { try { f.Name = a.Str("name", null); } catch { } }
            // The rebuild runs before the report so that Rebuild.Report sees the assembly with the
            // new mate solved.
            asm.EditRebuild();
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { ["mate"] = f.Name }));
        }

        // ---------------------------------------------------------------------
        // Advanced / mechanical mates
        // ---------------------------------------------------------------------

        private static object[] Objects(ToolContext ctx, ModelDoc2 doc, IEnumerable<string> refs)
        {
            // Resolves references into objects without leaving them selected. Blank references are
            // skipped, the first kept one starts a new selection and the rest append, all with
            // mark 0. The selection is cleared again afterwards, so only the returned objects
            // carry the entities forward. For example, ["f1", "", "f2"] gives two objects.
            doc.ClearSelection2(true);
            var objs = new List<object>();
            foreach (var r in refs.Where(r => !string.IsNullOrWhiteSpace(r)))
                objs.Add(Asm.SelectRef(ctx, doc, r, objs.Count > 0, 0));
            doc.ClearSelection2(true);
            return objs.ToArray();
        }

        // COM parameters: arrays are marshalled as VARIANTs - which type they
        // carry decides the error (face arrays must be IFace2[], and a single
        // face is not treated as an array at all). Set the array type the API
        // expects, fall back to the single object when the typed array is
        // refused.
        private static void Slot(Action<object> set, params object[] items)
        {
            // If the setter rejects the typed array with InvalidCastException, only the first item
            // is passed as a single object; any further items are dropped on that retry.
            try { set(Typed(items)); }
            catch (InvalidCastException) { set(items[0]); }
        }

        private static object Typed(params object[] items)
        {
            // Checks run from the most specific interface to Entity, so an array made only of
            // faces becomes Face2[] even though faces would also pass the Entity test. A mixed
            // array, for example a face and an edge, matches none of the Face2, Edge, Vertex or
            // Feature checks and only becomes Entity[] if every item is an Entity; otherwise, and
            // for an empty array, the plain object[] is returned.
            if (items.Length > 0 && items.All(o => o is Face2)) return items.Cast<Face2>().ToArray();
            if (items.Length > 0 && items.All(o => o is Edge)) return items.Cast<Edge>().ToArray();
            if (items.Length > 0 && items.All(o => o is Vertex)) return items.Cast<Vertex>().ToArray();
            if (items.Length > 0 && items.All(o => o is Feature)) return items.Cast<Feature>().ToArray();
            if (items.Length > 0 && items.All(o => o is Entity)) return items.Cast<Entity>().ToArray();
            return items;
        }

        /// <summary>
        /// Returns the string value of key, or throws a message naming the mate kind and what the
        /// key stands for, e.g. "A width mate needs entity3 (the first tab face)."
        /// </summary>
        private static string Need(Args a, string key, string kind, string what) =>
            a.Str(key, null) ?? throw new ToolException($"A {kind} mate needs {key} ({what}).");

        // CreateMateData -> fill -> CreateMate, with AddMate5 fallbacks for the
        // mates that are awkward through the data-object API.
        private ToolResult Advanced(ToolContext ctx, ModelDoc2 doc, AssemblyDoc asm,
            string kind, Args a)
        {
            // Indexing cannot fail here because Execute only calls this method after ContainsKey
            // succeeded.
            int mt = AdvancedTypes[kind];
            // entity1 and entity2 are resolved for every advanced type, including those
            // (cam_follower, hinge) that later resolve more references of their own.
            var ents = Objects(ctx, doc, new[] { a.ReqStr("entity1"), a.ReqStr("entity2") });
            object d;
            // Both a thrown exception and a null result are turned into ToolExceptions, so the
            // caller never receives a raw COM error from this step.
            try { d = asm.CreateMateData(mt); }
            catch (Exception e) { throw new ToolException($"SOLIDWORKS could not start a {kind} mate ({e.Message})."); }
            if (d == null) throw new ToolException($"This SOLIDWORKS release has no API for {kind} mates.");
            int align = Align(a);
            bool flip = a.Bool("flip", false);
            switch (kind)
            {
                case "limit_distance":
                    // The presence checks come before the data object is touched; this is also the
                    // only validation of min_mm/max_mm before Fallback reads them with a default
                    // of 0.
                    if (!a.Has("min_mm") || !a.Has("max_mm")) throw new ToolException("A limit_distance mate needs min_mm and max_mm.");
                    var ld = (DistanceMateFeatureData)d;
                    ld.EntitiesToMate = Typed(ents);
                    ld.MateAlignment = align;
                    ld.IsAdvancedMate = true;
                    ld.MinimumDistance = U.M(a.ReqNum("min_mm"));
                    ld.MaximumDistance = U.M(a.ReqNum("max_mm"));
                    // Without distance_mm the start value is the midpoint of the range: min_mm 10
                    // and max_mm 30 give a start of 20.
                    ld.Distance = U.M(a.Num("distance_mm", (a.ReqNum("min_mm") + a.ReqNum("max_mm")) / 2));
                    ld.FlipDimension = flip;
                    break;
                case "limit_angle":
                    if (!a.Has("min_deg") || !a.Has("max_deg")) throw new ToolException("A limit_angle mate needs min_deg and max_deg.");
                    var la = (AngleMateFeatureData)d;
                    la.EntitiesToMate = Typed(ents);
                    la.MateAlignment = align;
                    la.IsAdvancedMate = true;
                    la.MinimumAngle = U.Rad(a.ReqNum("min_deg"));
                    la.MaximumAngle = U.Rad(a.ReqNum("max_deg"));
                    // Same midpoint rule as limit_distance: min_deg 0 and max_deg 90 start at 45
                    // degrees unless angle_deg is given.
                    la.Angle = U.Rad(a.Num("angle_deg", (a.ReqNum("min_deg") + a.ReqNum("max_deg")) / 2));
                    la.FlipDimension = flip;
                    break;
                case "width":
                    // The tab faces are resolved separately from entity1/entity2 because the data
                    // object takes the width pair and the tab pair as two different properties.
                    var tabs = Objects(ctx, doc, new[] { Need(a, "entity3", kind, "the first tab face"),
                        Need(a, "entity4", kind, "the second tab face") });
                    var w = (WidthMateFeatureData)d;
                    w.WidthSelection = Typed(ents);
                    w.TabSelection = Typed(tabs);
                    var wc = a.Str("width_constraint", "centered");
                    // 0 centered, 1 free, 2 distance, 3 percent
                    w.ConstraintType = wc == "free" ? 1
                        : wc == "distance" ? 2
                        : wc == "percent" ? 3
                        : 0;
                    // distance_mm is read only for the "distance" constraint; for other
                    // constraints it is ignored here.
                    if (wc == "distance") w.DistanceFromEnd = U.M(a.Num("distance_mm", 0));
                    // percent is scaled to a fraction: 25 becomes 0.25, and the default 50 becomes
                    // 0.5 (the middle).
                    if (wc == "percent") w.PercentDistanceFromEnd = a.Num("percent", 50) / 100.0;
                    w.FlipDimension = flip;
                    break;
                case "slot":
                    var sl = (SlotMateFeatureData)d;
                    sl.EntitiesToMate = Typed(ents);
                    sl.MateAlignment = align;
                    // The numbering differs from width: here 0 is free and 1 centered, matching
                    // the default of each type.
                    var sc = a.Str("slot_constraint", "free");
                    // 0 free, 1 centered, 2 distance, 3 percent
                    sl.Constraint = sc == "centered" ? 1
                        : sc == "distance" ? 2
                        : sc == "percent" ? 3
                        : 0;
                    if (sc == "distance") sl.Distance = U.M(a.Num("distance_mm", 0));
                    if (sc == "percent") sl.Percent = a.Num("percent", 50) / 100.0;
                    sl.FlipDirection = flip;
                    break;
                case "symmetric":
                    // Only the first resolved object is used; Need has already rejected a missing
                    // symmetry_plane, so the array holds at most that one entry.
                    var plane = Objects(ctx, doc, new[] { Need(a, "symmetry_plane", kind, "the plane of symmetry") })[0];
                    var sym = (SymmetricMateFeatureData)d;
                    sym.SymmetryPlane = plane;
                    sym.EntitiesToMate = Typed(ents);
                    sym.MateAlignment = align;
                    break;
                case "profile_center":
                    var pc = (ProfileCenterMateFeatureData)d;
                    pc.EntitiesToMate = Typed(ents);
                    pc.MateAlignment = align;
                    pc.OffsetDistance = U.M(a.Num("offset_mm", 0));
                    pc.FlipDimension = flip;
                    pc.LockRotation = a.Bool("lock_rotation", false);
                    break;
                case "gear":
                    var gr = a.Vec("gear_ratio", new double[] { 1, 1 });
                    // A one-element or three-element array, or a zero or negative entry, is
                    // refused before Fallback reads ratio[0] and ratio[1].
                    if (gr.Length != 2 || gr[0] <= 0 || gr[1] <= 0)
                        throw new ToolException("gear_ratio is [a, b], both positive (pitch diameters or tooth counts).");
                    var g = (GearMateFeatureData)d;
                    g.EntitiesToMate = Typed(ents);
                    g.GearRatioNumerator = U.M(gr[0]);
                    g.GearRatioDenominator = U.M(gr[1]);
                    g.Reverse = flip;
                    break;
                case "rack_pinion":
                    if (!a.Has("travel_per_rev_mm") && !a.Has("pinion_diameter_mm"))
                        throw new ToolException("A rack_pinion mate needs travel_per_rev_mm or pinion_diameter_mm.");
                    var rp = (RackPinionMateFeatureData)d;
                    // The two rack/pinion selections are set through indexed properties; Slot
                    // passes each single entity first as a one-element typed array and falls back
                    // to the object itself if that cast is refused.
                    Slot(v => rp[0] = v, ents[0]);
                    Slot(v => rp[1] = v, ents[1]);
                    // 1 = rack travel per revolution, 0 = pinion pitch diameter
                    if (a.Has("travel_per_rev_mm"))
                    {
                        rp.DiameterType = 1;
                        rp.DiameterVal = U.M(a.ReqNum("travel_per_rev_mm"));
                    }
                    else
                    {
                        rp.DiameterType = 0;
                        rp.DiameterVal = U.M(a.ReqNum("pinion_diameter_mm"));
                    }
                    rp.Reverse = flip;
                    break;
                case "screw":
                    var sw = (ScrewMateFeatureData)d;
                    sw.EntitiesToMate = Typed(ents);
                    sw.MateAlignment = align;
                    // 1 = distance per revolution
                    sw.RevolutionType = 1;
                    // The check comes after RevolutionType is set, but a missing pitch still
                    // aborts before any mate is created.
                    if (!a.Has("pitch_mm")) throw new ToolException("A screw mate needs pitch_mm (travel per revolution).");
                    sw.RevolutionVal = U.M(a.ReqNum("pitch_mm"));
                    sw.Reverse = flip;
                    break;
                case "hinge":
                    // The concentric pair (entity1/entity2) goes into index 0 and this coincident
                    // pair into index 1 of the hinge data object.
                    var second = Objects(ctx, doc, new[] { Need(a, "entity3", kind, "the first face of the coincident pair"),
                        Need(a, "entity4", kind, "the second face of the coincident pair") });
                    var hg = (HingeMateFeatureData)d;
                    Slot(v => hg[0] = v, ents);
                    Slot(v => hg[1] = v, second);
                    hg.MateAlignment = align;
                    if (a.Has("min_deg") || a.Has("max_deg"))
                    {
                        // Angle limits need exactly two faces; one or three entries are refused
                        // rather than truncated.
                        var ang = a.StrList("hinge_angle_entities");
                        if (ang.Count != 2) throw new ToolException("Hinge angle limits need hinge_angle_entities: the two faces whose angle is limited.");
                        Slot(v => hg[2] = v, Objects(ctx, doc, ang));
                        hg.AngleSelection = true;
                        hg.MinVal = U.Rad(a.Num("min_deg", 0));
                        // A missing bound defaults to 0 or 180 degrees: min_deg 30 alone gives the
                        // range 30..180 and a start angle of 105.
                        hg.MaxVal = U.Rad(a.Num("max_deg", 180));
                        hg.Angle = U.Rad(a.Num("angle_deg", (a.Num("min_deg", 0) + a.Num("max_deg", 180)) / 2));
                    }
                    break;
                case "cam_follower":
                    // The cam selection is entity1 followed by any cam_faces, so entity1 is
                    // resolved a second time here in addition to ents[0].
                    var caps = Objects(ctx, doc, new[] { a.ReqStr("entity1") }.Concat(a.StrList("cam_faces")));
                    var cf = (CamFollowerMateFeatureData)d;
                    Slot(v => cf[0] = v, caps);
                    Slot(v => cf[1] = v, ents[1]);
                    cf.MateAlignment = align;
                    break;
            }
            Feature f = null;
            string method = "AddMate5";
            // Some mechanical mates go through the assembly API's AddMate5
            // first, then through the data object.
            if (Fallback(ctx, doc, asm, kind, a, out var viaApi)) f = viaApi;
            if (f == null)
            {
                method = "mate data";
                // The names of all existing mates are captured before CreateMate so that a mate
                // the failing call still created can be identified afterwards by set difference.
                var before = MateNames(doc);
                try
                {
                    f = asm.CreateMate(d) as Feature;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // SOLIDWORKS sometimes errors in the COM call although it
                    // created the mate: accept it if a new mate is in the tree
                    var made = MateNames(doc).Except(before).FirstOrDefault();
                    // The new name is looked up among all features to get its Feature object; when
                    // no new mate appeared the exception is rethrown, except for cam_follower,
                    // which continues to the tangent fallback below.
                    if (made != null) f = Tree.All(doc).FirstOrDefault(x => x.Name == made);
                    else if (kind != "cam_follower") throw;
                }
                // Cam mate: CreateMate is a COM call SOLIDWORKS 2022 faults on;
                // as a last resort add a tangent mate between the faces (a cam
                // of a lone cylinder wants a real cam mate - run the recipe)
                if (f == null && kind == "cam_follower")
                {
                    // The cam is selected from entity1 alone, so any cam_faces are not part of
                    // this tangent mate.
                    doc.ClearSelection2(true);
                    Asm.SelectRef(ctx, doc, a.ReqStr("entity1"), false, 1);
                    Asm.SelectRef(ctx, doc, a.ReqStr("entity2"), true, 1);
                    f = asm.AddMate5((int)swMateType_e.swMateTANGENT, (int)swMateAlign_e.swMateAlignCLOSEST,
                        false, 0, 0, 0, 1, 1, 0, 0, 0, false, false, 0, out int _) as Feature;
                    doc.ClearSelection2(true);
                    // The method text returned in the report carries the command to replace the
                    // tangent mate with a real cam mate, quoting the caller's two references.
                    method = "tangent mate (SOLIDWORKS 2022 faults on the cam-follower mate through its API) - " +
                        $"for a real cam mate (a cam of several faces): delete it and run sw_command recipe=mate mate_type=Cam select=['{a.ReqStr("entity1")}','{a.ReqStr("entity2")}']";
                }
            }
            if (f == null)
            {
                int err = 0;
                // ErrorStatus is read best effort; if the cast or property fails, err stays 0 and
                // the message carries no error name.
                try { err = ((MateFeatureData)d).ErrorStatus; } catch { }
                throw new ToolException($"The {kind} mate failed" +
                    (err != 0 ? $" ({(swAddMateError_e)err})" : "") +
                    ". Check the entity kinds the type needs (see the tool description) and that the assembly is not over-defined (get_mates shows mate errors).");
            }
            // For a hinge, f is the concentric mate returned by Hinge, so the name and the
            // reported mate refer to that mate.
            if (a.Has("name")) { try { f.Name = a.Str("name", null); } catch { } }
            asm.EditRebuild();
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object>
            {
                ["mate"] = f.Name,
                ["type"] = kind,
                ["created_with"] = method,
                ["hint"] = "A mechanical mate only shows when the parts move: check the motion with motion_study " +
                    "(or drag in SOLIDWORKS) and capture_views.",
            }));
        }

        // Builds a hinge from a concentric and a coincident mate (plus an angle
        // mate for limits) through the assembly API's AddMate5.
        private static bool Hinge(ToolContext ctx, ModelDoc2 doc, AssemblyDoc asm, Args a, out Feature first)
        {
            // Selects one pair of references and adds one mate between them with closest
            // alignment. The three angle arguments map to AddMate5's angle, upper limit and lower
            // limit, in that order. A null result becomes a ToolException naming the mate type and
            // the error.
            Feature Two(string r1, string r2, int type, double ang, double amax, double amin)
            {
                doc.ClearSelection2(true);
                Asm.SelectRef(ctx, doc, r1, false, 1);
                Asm.SelectRef(ctx, doc, r2, true, 1);
                int err;
                var m = asm.AddMate5(type, (int)swMateAlign_e.swMateAlignCLOSEST, false, 0, 0, 0, 1, 1,
                    ang, amax, amin, false, false, 0, out err);
                doc.ClearSelection2(true);
                return m as Feature ?? throw new ToolException($"The hinge's {(swMateType_e)type} mate failed ({(swAddMateError_e)err}).");
            }
            first = null;
            // Without entity3 and entity4 the hinge cannot be built from separate mates, so false
            // tells Fallback to let the data object be used.
            if (!a.Has("entity3") || !a.Has("entity4")) return false;
            first = Two(a.ReqStr("entity1"), a.ReqStr("entity2"), (int)swMateType_e.swMateCONCENTRIC, 0, 0, 0);
            // The concentric mate is recorded before the coincident one is tried, so the rollback
            // below can delete it if a later step throws.
            var made = new List<Feature> { first };
            try
            {
                made.Add(Two(a.ReqStr("entity3"), a.ReqStr("entity4"), (int)swMateType_e.swMateCOINCIDENT, 0, 0, 0));
                if (a.Has("min_deg") || a.Has("max_deg"))
                {
                    var ang = a.StrList("hinge_angle_entities");
                    if (ang.Count != 2) throw new ToolException("Hinge angle limits need hinge_angle_entities: the two faces whose angle is limited.");
                    var lo = U.Rad(a.Num("min_deg", 0));
                    var hi = U.Rad(a.Num("max_deg", 180));
                    // The call passes (start, hi, lo) to match Two's (ang, amax, amin). With
                    // min_deg 0 and max_deg 120 the angle mate starts at 60 degrees. It is the
                    // last step, so nothing after it can fail and require its removal.
                    Two(ang[0], ang[1], (int)swMateType_e.swMateANGLE, U.Rad(a.Num("angle_deg", (a.Num("min_deg", 0) + a.Num("max_deg", 180)) / 2)), hi, lo);
                }
            }
            catch
            {
                // The mates made so far are removed so a failed hinge leaves none behind.
                doc.ClearSelection2(true);
                // All mates made so far are selected with append true and deleted in one
                // EditDelete. The original exception is then rethrown, so the caller sees why the
                // hinge failed.
                foreach (var x in made) x.Select2(true, 0);
                doc.EditDelete();
                doc.ClearSelection2(true);
                first = null;
                throw;
            }
            return true;
        }

        /// <summary>
        /// Collects the names of the features under each top-level feature of type name
        /// "MateGroup", giving the set of existing mates that Advanced compares before and after
        /// CreateMate.
        /// </summary>
        private static HashSet<string> MateNames(ModelDoc2 doc) =>
            new HashSet<string>(Tree.TopLevel(doc).Where(f => f.GetTypeName2() == "MateGroup")
                .SelectMany(Tree.SubFeatures).Select(m => m.Name));

        // false = build the mate through the data object
        private static bool Fallback(ToolContext ctx, ModelDoc2 doc, AssemblyDoc asm, string kind, Args a, out Feature mate)
        {
            // Returns true with the created feature, or false to send Advanced to the data-object
            // route. Only hinge, limit_distance, limit_angle and gear are tried here; every other
            // kind returns false without selecting anything.
            mate = null;
            if (kind == "hinge") return Hinge(ctx, doc, asm, a, out mate);
            if (kind != "limit_distance" && kind != "limit_angle" && kind != "gear") return false;
            doc.ClearSelection2(true);
            Asm.SelectRef(ctx, doc, a.ReqStr("entity1"), false, 1);
            Asm.SelectRef(ctx, doc, a.ReqStr("entity2"), true, 1);
            // All limits start at 0 and the gear ratio at 1/1, so each kind fills only its own
            // parameters and AddMate5 receives neutral values for the rest.
            double dist = 0, dmax = 0, dmin = 0, angle = 0, amax = 0, amin = 0;
            double gnum = 1, gden = 1;
            if (kind == "limit_distance")
            {
                dmin = U.M(a.Num("min_mm", 0));
                dmax = U.M(a.Num("max_mm", 0));
                // Same midpoint default as in Advanced: min_mm 5 and max_mm 15 start at 10 when
                // distance_mm is absent.
                dist = U.M(a.Num("distance_mm", (a.Num("min_mm", 0) + a.Num("max_mm", 0)) / 2));
            }
            if (kind == "limit_angle")
            {
                amin = U.Rad(a.Num("min_deg", 0));
                amax = U.Rad(a.Num("max_deg", 0));
                angle = U.Rad(a.Num("angle_deg", (a.Num("min_deg", 0) + a.Num("max_deg", 0)) / 2));
            }
            if (kind == "gear")
            {
                var ratio = a.Vec("gear_ratio", new double[] { 1, 1 });
                gnum = U.M(ratio[0]);
                gden = U.M(ratio[1]);
            }
            int err = 0;
            // A null result here is not an error: the mate is then attempted again through
            // CreateMate with the data object filled in Advanced.
            var m = asm.AddMate5(AdvancedTypes[kind], Align(a), a.Bool("flip", false), dist, dmax, dmin,
                gnum, gden, angle, amax, amin, false, false, 0, out err);
            doc.ClearSelection2(true);
            mate = m as Feature;
            return mate != null;
        }
    }
}
