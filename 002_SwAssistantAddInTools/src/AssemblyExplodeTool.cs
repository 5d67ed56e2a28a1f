/*
 * Carries out explode-view actions on the active assembly's active configuration. Execute reads
 * "action" and either handles it inline (list, show, collapse, auto, edit_step, delete_steps) or
 * hands it to AddSteps or ExplodeLines. The names closure re-queries the exploded view names on
 * every call, so a view created partway through an action shows up in later calls. Step building
 * depends on selection order: reference axes are made first, then the step's components are
 * selected with mark 1, then any direction or radial reference is appended with mark 2, and only
 * then is the configuration asked to add the step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools {
    /// <summary>
    /// The assembly's exploded view: the steps that take it apart. Each step is a translation or a
    /// turn about a named axis, or (for a bolt circle) everything expanding away from one axis; the
    /// exploded view then shows on the drawing's sheet.
    /// </summary>
    internal sealed class AssemblyExplodeTool : SwTool {
        public override string Name => "assembly_explode";
        public override string Description =>
            "Exploded views IN THE ASSEMBLY (active assembly document): 'list' the explode and its " +
            "steps (name, kind, components, distance, angle); 'add_steps' adds steps in assembly " +
            "order - plan the order like an assembly instruction: fasteners out first, then covers, " +
            "then internals. A step moves its components along an assembly axis (axis x/y/z) or " +
            "along a reference (direction: an edge, face, axis or plane - its direction/normal), and " +
            "can also turn them (rotate_deg about rotation_axis x/y/z, about each component's own " +
            "origin with rotate_about_each_origin). kind 'radial' spreads the components outward " +
            "from an axis (radial_axis: x/y/z or a reference) - e.g. the screws of a bolt circle. " +
            "'edit_step' changes a step's distance / angle / direction sign; 'delete_steps' removes " +
            "steps by name (or all); 'auto' lets SOLIDWORKS auto-explode the listed components (or " +
            "all); 'show' / 'collapse' toggle the explode; 'explode_lines' draws the explode lines " +
            "(the dashed trails from each component's place to its exploded place) in an explode-line " +
            "sketch. The drawing then shows it with drawing_assembly action=exploded_view.";

        /// <summary>
        /// Only "action" is required at the top level, and each entry in "steps" requires only
        /// "components"; Execute reads just the keys that belong to the chosen action and leaves
        /// the rest unread.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(new[] { "action" },
            ("action", S.Str("What to do.", "list", "add_steps", "edit_step", "delete_steps", "auto",
                "show", "collapse", "explode_lines")),
            ("steps", S.Arr(S.Obj(new[] { "components" },
                ("components", S.Arr(S.Str("Component instance name"),
                    "Components moved together in this step.")),
                ("kind", S.Str("translate (default) or radial.", "translate", "radial")),
                ("axis", S.Str("Assembly axis to move along (translate).", "x", "y", "z")),
                ("direction", S.Str("Instead of axis: a reference whose direction is used - edge/face id, 'axis:Axis1@Shaft-1', 'plane:Top Plane@Lid-1'.")),
                ("reverse", S.Bool("Move in the negative direction.")),
                ("distance_mm", S.Num("Travel distance in mm (radial: how far each component moves out).")),
                ("rotate_deg", S.Num("Also turn the components by this angle (translate steps).")),
                ("rotation_axis", S.Str("Assembly axis to turn about (default: the move axis).", "x", "y", "z")),
                ("reverse_rotation", S.Bool("Turn the other way.")),
                ("rotate_about_each_origin", S.Bool("Turn each component about its own origin instead of all together.")),
                ("radial_axis", S.Str("radial: the axis they spread from - x/y/z (through the assembly origin) or a reference (axis, cylindrical face, edge).")),
                ("radial_angle_deg", S.Num("radial: angle of the spread (default 0).")),
                ("diverge_from_axis", S.Bool("radial: move out from the axis (default true)."))),
                "Steps in order (add_steps).")),
            ("step", S.Str("edit_step: the step's name (from list).")),
            ("distance_mm", S.Num("edit_step: new distance.")),
            ("rotate_deg", S.Num("edit_step: new rotation angle.")),
            ("reverse", S.Bool("edit_step: new direction sign.")),
            ("names", S.Arr(S.Str("Step name"), "delete_steps: the steps to remove (omit with all=true).")),
            ("all", S.Bool("delete_steps: remove every step.")),
            ("components", S.Arr(S.Str("Component instance name"), "auto: components to auto-explode (default all top-level); explode_lines: components to draw lines for (default every moved one).")),
            ("explode", S.Str("Exploded view name to show (default the configuration's first)."))
        );

        /// <summary>
        /// The assembly is also cast to ModelDoc2 because selection, rebuild and configuration
        /// access live on the document interface, not on AssemblyDoc.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a) {
            var asm = ctx.Assembly;
            ModelDoc2 doc = (ModelDoc2)asm;
            var config = (Configuration)doc.GetActiveConfiguration();
            // A null or non-array result from GetExplodedViewNames2 becomes an empty array, so
            // callers can test Length == 0 for "no exploded view"; the configuration name is the
            // one captured when Execute started.
            Func<string[]> names = () => (asm.GetExplodedViewNames2(config.Name) as object[] ?? new object[0])
                .Select(Convert.ToString).ToArray();
            // Any action not listed below reaches the default branch and throws.
            switch (a.ReqStr("action")) {
                case "list":
                    // step_count comes straight from the configuration, while steps holds only the
                    // entries that cast to ExplodeStep, so the two can differ.
                    return ToolResult.Data(new Dictionary<string, object> {
                        ["configuration"] = config.Name,
                        ["explodes"] = names(),
                        ["step_count"] = config.GetNumberOfExplodeSteps(),
                        ["steps"] = Steps(config)
                    });
                case "show":
                case "collapse": {
                    var names2 = names();
                    // Without an "explode" argument both show and collapse act on the first view
                    // name returned for the configuration.
                    if (names2.Length == 0) throw new ToolException("This configuration has no exploded view. Use add_steps or auto first.");
                    // The first argument is true only for "show", so "collapse" hides the same
                    // view.
                    bool ok = asm.ShowExploded2(a.ReqStr("action") == "show", a.Str("explode", names2[0]));
                    return ToolResult.Data(new Dictionary<string, object> { ["ok"] = ok, ["explode"] = a.Str("explode", names2[0]) });
                }
                case "auto": {
                    // Selection is cleared first so that only the target components carry mark 1
                    // when AutoExplode runs.
                    doc.ClearSelection2(true);
                    // Listed names are looked up one by one; an empty or missing list falls back
                    // to Asm.Components.
                    var targets = a.StrList("components").Count > 0
                        ? a.StrList("components").Select(n => Asm.Find(asm, n)).ToList()
                        : Asm.Components(asm).ToList();
                    SelectionMgr selection = doc.SelectionManager;
                    foreach (var c in targets) {
                        var data = selection.CreateSelectData();
                        data.Mark = 1;
                        c.Select4(true, data, false);
                    }
                    // An exploded view is created only when the configuration has none, so
                    // AutoExplode has a view to add its steps to.
                    if (names().Length == 0) asm.CreateExplodedView();
                    // A false result is reported as ok=false rather than thrown, and the step
                    // count returned lets the caller see what was added.
                    bool ok = asm.AutoExplode();
                    doc.ClearSelection2(true);
                    doc.EditRebuild3();
                    return ToolResult.Data(new Dictionary<string, object> {
                        ["ok"] = ok,
                        ["explodes"] = names(),
                        ["steps"] = config.GetNumberOfExplodeSteps(),
                        ["hint"] = "Check the result with capture_views; replace with explicit add_steps if the order or directions are not how it is assembled."
                    });
                }
                case "add_steps":
                    return AddSteps(ctx, asm, doc, a, names);
                case "edit_step": {
                    string name = a.ReqStr("step");
                    // Lookup is case-insensitive and takes the first step whose name matches, so a
                    // name such as "explode step1" finds "Explode Step1".
                    var step = FindStep(config, name) ?? throw new ToolException("No explode step '" + name + "'. Use action=list for the step names.");
                    // Each property is written only if its argument was given; the others keep
                    // their stored values.
                    if (a.Has("distance_mm")) step.ExplodeDistance = U.M(a.ReqNum("distance_mm"));
                    if (a.Has("rotate_deg")) step.RotationAngle = U.Rad(a.ReqNum("rotate_deg"));
                    if (a.Has("reverse")) step.ReverseTranslationDirection = a.Bool("reverse");
                    doc.EditRebuild3();
                    // The step is looked up again in a freshly fetched active configuration after
                    // the rebuild, so the reply shows the stored values; if the name is no longer
                    // found only the name is returned.
                    var after = FindStep((Configuration)doc.GetActiveConfiguration(), name);
                    return ToolResult.Data(new Dictionary<string, object> { ["step"] = after != null ? Describe(after) : (object)name });
                }
                case "delete_steps": {
                    // With all=true the names come from Steps, so only entries that cast to
                    // ExplodeStep are deleted; otherwise the caller's names list is used as given.
                    var doomed = a.Bool("all") ? Steps(config).Select(s => (string)((Dictionary<string, object>)s)["name"]).ToList() : a.StrList("names");
                    if (doomed.Count == 0) throw new ToolException("Name the steps to delete (names) or pass all=true.");
                    var deleted = new List<string>();
                    var failed = new List<string>();
                    foreach (string n in doomed) {
                        // The active configuration is fetched fresh for each deletion, and a
                        // failed deletion is recorded in failed without stopping the loop.
                        if (((Configuration)doc.GetActiveConfiguration()).DeleteExplodeStep(n)) deleted.Add(n); else failed.Add(n);
                    }
                    doc.EditRebuild3();
                    var result = new Dictionary<string, object> {
                        ["deleted"] = deleted,
                        ["steps"] = ((Configuration)doc.GetActiveConfiguration()).GetNumberOfExplodeSteps()
                    };
                    // not_deleted appears only when at least one name could not be deleted.
                    if (failed.Count > 0) result["not_deleted"] = failed;
                    return ToolResult.Data(result);
                }
                case "explode_lines":
                    return ExplodeLines(ctx, asm, doc, a, names);
                default:
                    throw new ToolException("Unknown action.");
            }
        }

        /// <summary>
        /// Scans the steps by index and returns the first one whose name matches ignoring case, or
        /// null when none does.
        /// </summary>
        private static ExplodeStep FindStep(Configuration config, string name) {
            for (int i = 0; i < config.GetNumberOfExplodeSteps(); i++) {
                var es = config.GetExplodeStep(i) as ExplodeStep;
                if (es != null && string.Equals(es.Name, name, StringComparison.OrdinalIgnoreCase)) return es;
            }
            return null;
        }

        /// <summary>
        /// Builds the step summary used by list and edit_step, naming each of the step's components
        /// by index.
        /// </summary>
        private static Dictionary<string, object> Describe(ExplodeStep s) {
            var parts = new List<string>();
            for (int i = 0; i < s.GetNumOfComponents(); i++) parts.Add(s.GetComponentName(i));
            // ExplodeStepType 1 maps to radial, 2 to sub_assembly, and any other value to
            // translate.
            string kind = s.ExplodeStepType == 1 ? "radial" : s.ExplodeStepType == 2 ? "sub_assembly" : "translate";
            var d = new Dictionary<string, object> {
                ["name"] = s.Name,
                ["kind"] = kind,
                ["components"] = parts,
                ["distance_mm"] = U.Mm(s.ExplodeDistance)
            };
            try {
                // The axis key is set only when the returned index is 0, 1 or 2; any other index
                // or an exception leaves it out, which is how a step moved along a reference
                // appears in the listing.
                s.GetExplodeDirection(out int swAxis);
                string[] al = { "x", "y", "z" };
                if (swAxis >= 0 && swAxis <= 2) d["axis"] = al[swAxis];
            } catch { }
            // reverse and rotate_deg are added only when set, so a plain unrotated step lists just
            // name, kind, components and distance.
            if (s.ReverseTranslationDirection) d["reverse"] = true;
            // A rotation angle whose size is 1e-9 or below counts as zero and is not listed.
            if (Math.Abs(s.RotationAngle) > 1e-9) d["rotate_deg"] = U.R(U.Deg(s.RotationAngle));
            return d;
        }

        /// <summary>
        /// Returns the step summaries in index order, skipping any entry that does not cast to
        /// ExplodeStep.
        /// </summary>
        private static List<object> Steps(Configuration config) {
            var list = new List<object>();
            for (int i = 0; i < config.GetNumberOfExplodeSteps(); i++) {
                var es = config.GetExplodeStep(i) as ExplodeStep;
                if (es != null) list.Add(Describe(es));
            }
            return list;
        }

        // The rotation axis index for a step: the next axis (x->y, y->z, z->x) over the
        // assembly-axis indexes (0..2).
        private static int RotationIndex(int axis) { return (axis + 1) % 3; }

        /// <summary>
        /// Matches lowercase "x", "y" and "z" only, so callers lowercase first: "Y" becomes "y" and
        /// gives 1; anything else throws.
        /// </summary>
        private static int AxisIndex(string axis) {
            switch (axis) {
                case "x": return 0;
                case "y": return 1;
                case "z": return 2;
                default: throw new ToolException("An axis is x, y or z.");
            }
        }

        // An assembly axis along X/Y/Z through the assembly origin: the matching pair of default
        // planes intersect on it. It is an ordinary reference axis feature, named so that a later
        // step finds and reuses it.
        private static Feature OriginAxis(ModelDoc2 doc, string axis) {
            // The fixed name, for example "Explode axis Z", lets a second radial step about the
            // same axis find and reuse the first axis instead of adding another.
            string name = "Explode axis " + axis.ToUpperInvariant();
            var existing = Tree.ByName(doc, name);
            if (existing != null) return existing;
            // The default planes are collected starting from the document's first feature; fewer
            // than three means no pair can be chosen.
            var planes = Asm.DefaultPlanes((Feature)doc.FirstFeature());
            if (planes.Count < 3) throw new ToolException("The assembly's default planes were not found; give radial_axis as a reference.");
            // x pairs planes 0 and 1, y pairs 0 and 2, and any other value, meaning z here, pairs
            // 1 and 2; callers pass only lowercase x, y or z.
            var pair = axis == "x" ? new[] { planes[0], planes[1] }
                     : axis == "y" ? new[] { planes[0], planes[2] }
                                   : new[] { planes[1], planes[2] };
            doc.ClearSelection2(true);
            // The first select replaces the selection and the second appends, so exactly the two
            // planes are selected for InsertAxis2.
            pair[0].Select2(false, 0);
            pair[1].Select2(true, 0);
            if (!doc.InsertAxis2(true)) throw new ToolException("Could not make an assembly axis along " + axis + "; give radial_axis as a reference.");
            doc.ClearSelection2(true);
            // The feature Feat.Last returns is taken as the axis just inserted.
            var made = Feat.Last(doc);
            try { made.Name = name; } catch { /* keep the generated name; the model still works */ }
            return made;
        }

        /// <summary>
        /// Adds the requested steps in order, then compares the configuration's step count with the
        /// number attempted and throws if any are missing.
        /// </summary>
        private ToolResult AddSteps(ToolContext ctx, AssemblyDoc asm, ModelDoc2 doc, Args a, Func<string[]> names) {
            var config = (Configuration)doc.GetActiveConfiguration();
            var done = new List<object>();
            var errors = new List<string>();
            var deferred = new List<string>();
            doc.ClearSelection2(true);
            // A new exploded view is created only when none exists, and the configuration is
            // fetched again afterwards so the new view's steps are seen.
            if (names().Length == 0) {
                if (!asm.CreateExplodedView()) throw new ToolException("SOLIDWORKS could not create an exploded view in this configuration.");
                config = (Configuration)doc.GetActiveConfiguration();
                // Remove any empty step (no distance, no turn) the new view starts with.
                for (int i = config.GetNumberOfExplodeSteps() - 1; i >= 0; i--) {
                    var seed = config.GetExplodeStep(i) as ExplodeStep;
                    if (seed != null && Math.Abs(seed.ExplodeDistance) < 1e-9 && Math.Abs(seed.RotationAngle) < 1e-9)
                        config.DeleteExplodeStep(seed.Name);
                }
            }
            // The count is taken after the empty seed steps are removed, so the final check counts
            // only the steps added by this call.
            int before = config.GetNumberOfExplodeSteps();
            SelectionMgr selection = doc.SelectionManager;

            int n = 0;
            foreach (var step in a.Objects("steps")) {
                // n is the 1-based step number used in every error and note message.
                n++;
                string kind = step.Str("kind", "translate");
                // The references steps can be made from, made BEFORE the component selection: making
                // them clears the selection.
                Feature radAxis = null;
                string radRef = null;
                if (kind == "radial") {
                    // A radial step must name its axis; "x", "y" or "z" in any case makes or
                    // reuses an origin axis, and any other text is kept as a reference to select
                    // later.
                    string ra = step.Str("radial_axis") ?? throw new ToolException(string.Format("Step {0}: a radial step needs radial_axis (x/y/z or a reference).", n));
                    if (new[] { "x", "y", "z" }.Contains(ra.ToLowerInvariant())) radAxis = OriginAxis(doc, ra.ToLowerInvariant());
                    else radRef = ra;
                }
                // translate steps move along a named axis or along a reference: an edge, face or axis
                // whose direction is used - the natural way to say "along the shaft".
                string dir = null;
                // axis stays -1 when the move direction is a reference that does not line up with
                // an assembly axis.
                int axis = -1;
                bool reverse = step.Bool("reverse");
                if (kind == "translate") {
                    if (step.Has("direction")) {
                        doc.ClearSelection2(true);
                        // The reference is selected only to read its direction and the selection
                        // is cleared right after, so it never mixes with the component selection.
                        var picked = Asm.SelectRef(ctx, doc, step.ReqStr("direction"));
                        doc.ClearSelection2(true);
                        int pa = Asm.AxisOf(Asm.DirectionOf(ctx.App, picked), out bool pflip);
                        // When Asm.AxisOf returns 0 or above, the step is stored as a plain axis
                        // step and pflip toggles reverse; otherwise the reference text is kept in
                        // dir to be selected with mark 2 when the step is made.
                        if (pa >= 0) { axis = pa; if (pflip) reverse = !reverse; } else dir = step.ReqStr("direction");
                    } else {
                        // With neither direction nor axis given, the step moves along z.
                        axis = AxisIndex(step.Str("axis", "z").ToLowerInvariant());
                    }
                }

                // Clearing here leaves only this step's components marked 1, whatever the
                // reference handling above selected.
                doc.ClearSelection2(true);
                var comps = step.StrList("components").Select(c => Asm.Find(asm, c)).ToList();
                // A step with no components stops the whole call with an error.
                if (comps.Count == 0) throw new ToolException("Each step needs at least one component.");
                foreach (var c in comps) {
                    var data = selection.CreateSelectData();
                    data.Mark = 1;
                    if (!c.Select4(true, data, false)) throw new ToolException("Could not select '" + c.Name2 + "'.");
                }
                int err = 0;
                // distance_mm defaults to 0, so a step with only rotate_deg turns its components
                // without moving them.
                double dist = U.M(step.Num("distance_mm", 0));
                object es;
                if (kind == "radial") {
                    // The radial axis is appended with mark 2 after the mark-1 components;
                    // radial_angle_deg defaults to 0 and diverge_from_axis to true.
                    if (radAxis != null) radAxis.Select2(true, 2); else Asm.SelectRef(ctx, doc, radRef, true, 2);
                    es = config.AddRadialExplodeStep(dist, U.Rad(step.Num("radial_angle_deg", 0)), step.Bool("diverge_from_axis", true), out err);
                } else {
                    // Only a reference direction is selected here; an axis step passes its index
                    // to AddExplodeStep2 instead.
                    if (dir != null) Asm.SelectRef(ctx, doc, dir, true, 2);
                    double rot = step.Has("rotate_deg") ? U.Rad(step.ReqNum("rotate_deg")) : 0;
                    // Without rotation_axis the move axis is used, and a reference direction (axis
                    // -1) counts as x, so 0 is passed.
                    int axy = step.Has("rotation_axis") ? AxisIndex(step.ReqStr("rotation_axis").ToLowerInvariant()) : Math.Max(axis, 0);
                    es = config.AddExplodeStep2(dist, axis, reverse, rot, axy,
                        step.Bool("reverse_rotation"), step.Bool("rotate_about_each_origin"), false, out err);
                    // A step made along a reference may come back without a direction: set it from
                    // the reference once the step exists.
                    if (dir != null && es is ExplodeStep made) {
                        int recordedAxis;
                        // The reference is selected again on its own, without appending, and
                        // handed to SetExplodeDirection; success or failure goes into the notes,
                        // and an exception does not stop the remaining steps.
                        if (made.GetExplodeDirection(out recordedAxis) == null) {
                            try {
                                doc.ClearSelection2(true);
                                var ex = Asm.SelectRef(ctx, doc, dir, false);
                                made.SetExplodeDirection(ex, -1);
                                deferred.Add(string.Format("step {0}: direction set from '{1}' after the step was made", n, dir));
                            } catch (Exception ex) {
                                deferred.Add(string.Format("step {0}: could not use '{1}' as the direction ({2})", n, dir, ex.Message));
                            }
                        }
                    }
                }
                // A failed step is recorded with its error code but not thrown, and its entry is
                // still added to done, so done.Count counts attempted steps.
                if (es == null) errors.Add(string.Format("step {0}: {1}", n, (swCreateExplodeStepError_e)err));

                // The entry echoes the request together with the resolved axis and reverse, not
                // values read back from SOLIDWORKS.
                var entry = new Dictionary<string, object> {
                    ["components"] = comps.Select(c => c.Name2).ToArray(),
                    ["kind"] = kind,
                    ["distance_mm"] = step.Num("distance_mm", 0)
                };
                if (kind == "translate") {
                    // A step along a reference is reported as "along " followed by the reference
                    // text.
                    entry["axis"] = axis >= 0 ? new[] { "x", "y", "z" }[axis] : "along " + dir;
                    entry["reverse"] = reverse;
                }
                if (step.Has("rotate_deg")) entry["rotate_deg"] = step.ReqNum("rotate_deg");
                if (kind == "radial") entry["radial_axis"] = step.Str("radial_axis");
                done.Add(entry);
            }

            doc.ClearSelection2(true);
            doc.EditRebuild3();
            int after = ((Configuration)doc.GetActiveConfiguration()).GetNumberOfExplodeSteps();
            // For example, with 2 steps before and 3 attempted of which one failed, after is 4,
            // which is less than 5, so the call throws "created 2 of 3" together with the
            // collected errors.
            if (after < before + done.Count) throw new ToolException(string.Format(
                "SOLIDWORKS created {0} of {1} explode steps ({2}).",
                after - before, done.Count, string.Join("; ", errors)));
            var result = new Dictionary<string, object> { ["added"] = done, ["explodes"] = names(), ["steps"] = after };
            // notes appear only when a direction had to be set, or failed to be set, after a step
            // was made.
            if (deferred.Count > 0) result["notes"] = deferred;
            return ToolResult.Data(result);
        }

        // The explode lines: an explode-line sketch with lines from each component's collapsed place
        // to its exploded place. The lines run between the components' bounding-box centres, axis by
        // axis (longest travel first), so every segment is straight and axis-parallel.
        private ToolResult ExplodeLines(ToolContext ctx, AssemblyDoc asm, ModelDoc2 doc, Args a, Func<string[]> names) {
            var shown = names();
            // Without an "explode" argument the first view is used; with no view at all there is
            // nothing to draw.
            if (shown.Length == 0) throw new ToolException("This configuration has no exploded view. Use add_steps first.");
            string ev = a.Str("explode", shown[0]);
            var wanted = a.StrList("components");
            // The components to draw are the listed names, or all of Asm.Components when none are
            // given.
            var comps = (wanted.Count > 0 ? wanted.Select(n => Asm.Find(asm, n)) : Asm.Components(asm)).ToList();

            // The centre is the midpoint of GetBox's minimum and maximum corners; a component
            // without a box gives null and gets no line.
            double[] Centre(Component2 c) {
                double[] box = U.Arr(c.GetBox(false, false));
                return box == null ? null : new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
            }
            // The view is collapsed and rebuilt before the start points are recorded, then shown
            // and rebuilt before the end points are read; the view is left shown afterwards.
            asm.ShowExploded2(false, ev);
            doc.EditRebuild3();
            // The collapsed centres are keyed by component name, so listing the same component
            // twice makes ToDictionary throw.
            var collapsed = comps.ToDictionary(c => c.Name2, Centre);
            asm.ShowExploded2(true, ev);
            doc.EditRebuild3();
            var lines = new List<(string Name, double[] From, double[] To)>();
            foreach (var c in comps) {
                double[] from = collapsed[c.Name2], to = Centre(c);
                // Only components whose centre moved more than 1e-4 in straight-line distance get
                // a trail.
                if (from != null && to != null && Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (to[i] - from[i]) * (to[i] - from[i]))) > 1e-4)
                    lines.Add((c.Name2, from, to));
            }
            if (lines.Count == 0) throw new ToolException("No component moves in this explode - nothing to draw lines for.");

            SketchManager sm = doc.SketchManager;
            // Opens the explode-line sketch for editing; the lines created below go into it.
            if (!sm.InsertExplodeLineSketch()) throw new ToolException("SOLIDWORKS could not open an explode-line sketch (show the explode first, and close any open sketch).");
            var made = new List<object>();
            // AddToDB is forced on while drawing and restored in the finally block, even when line
            // creation throws.
            bool saved = sm.AddToDB;
            sm.AddToDB = true;
            try {
                foreach (var ln in lines) {                      // each component's trail, longest travel first
                    // Only axes with travel above 1e-4 are used, largest first: from (0,0,0) to
                    // (0.01,0.05,0) gives order y then x, so the segments are (0,0,0)-(0,0.05,0)
                    // and then (0,0.05,0)-(0.01,0.05,0).
                    var order = Enumerable.Range(0, 3).Where(i => Math.Abs(ln.To[i] - ln.From[i]) > 1e-4)
                        .OrderByDescending(i => Math.Abs(ln.To[i] - ln.From[i])).ToList();
                    double[] p = (double[])ln.From.Clone();
                    int segs = 0;
                    foreach (int axis in order) {
                        // Each segment works on a copy, so the previous segment's end point stays
                        // unchanged and becomes the next start.
                        double[] q = (double[])p.Clone();
                        q[axis] = ln.To[axis];
                        // segments counts only the lines CreateLine actually returned.
                        if (sm.CreateLine(p[0], p[1], p[2], q[0], q[1], q[2]) != null) segs++;
                        p = q;
                    }
                    made.Add(new Dictionary<string, object> { ["component"] = ln.Name, ["segments"] = segs,
                        ["travel_mm"] = U.Mm(ln.To.Zip(ln.From, (x, y) => x - y).ToArray()) });
                }
            } finally {
                sm.AddToDB = saved;
                sm.InsertExplodeLineSketch();                    // close the editor - the lines remain
                // If a sketch is still active after the second InsertExplodeLineSketch,
                // Insert3DSketch(true) is called to leave sketch editing.
                if (sm.ActiveSketch != null) sm.Insert3DSketch(true);
            }
            doc.ClearSelection2(true);
            doc.EditRebuild3();
            return ToolResult.Data(new Dictionary<string, object> {
                ["explode"] = ev,
                ["lines"] = made,
                ["hint"] = "The lines run between the components' centres (bounding boxes). Check them with capture_views; the drawing's exploded view shows them."
            });
        }
    }
}
