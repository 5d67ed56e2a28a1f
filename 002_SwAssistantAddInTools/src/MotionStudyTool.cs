/*
 * Provides one tool that works on the motion studies of the active SOLIDWORKS assembly: it lists
 * and deletes them, adds the built-in rotate, explode and collapse animations, builds key points
 * from component moves, and records a study to an MP4 file. Execute sends save_video to SaveVideo,
 * which stays off the main thread so it can sleep and poll the file. Every other action runs as
 * one main-thread call through OnMain, which resolves or creates the study with Study. Keyframes
 * sets the study time, picks components by name or by bounding-box centre, and drags them in small
 * steps at later times so the study stores key points. It then checks where each component
 * actually ended up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swmotionstudy;
using DragOperator = SolidWorks.Interop.sldworks.DragOperator;
using Frame = SolidWorks.Interop.sldworks.Frame;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>A generic workspace for motion studies (animations) of the active assembly and their videos.</summary>
    internal sealed class MotionStudyTool : SwTool
    {
        /// <summary>
        /// IsIconic tells whether the SOLIDWORKS frame window is minimized, and ShowWindow restores
        /// it before recording in SaveVideo.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int command);

        /// <summary>
        /// Used when no 'study' argument is given, and preferred by SaveVideo when a study of this
        /// name exists.
        /// </summary>
        private const string DefaultStudy = "SydaVik Animation";

        /// <summary>
        /// Assigned to DragOperator.TransformType in Drag.
        /// </summary>
        private const int FreeDrag = 2;
        /// <summary>
        /// These values are assigned to the AVI parameter object's output, renderer and image-size
        /// fields in SaveVideo.
        /// </summary>
        private const int Mp4Output = 7, ShadedRenderer = 0, CustomImageSize = 0, ScreenImageSize = 1;

        /// <summary>
        /// Name is the tool identifier. Description and Schema describe the arguments that Execute
        /// and its helpers read.
        /// </summary>
        public override string Name { get { return "motion_study"; } }
        public override string Description
        {
            get
            {
                return
                    "Motion studies (animations) of the ACTIVE ASSEMBLY and their MP4 videos. "
                  + "'keyframes' moves components over time as an engineer drags them on the timeline: each move rotates "
                  + "(about an axis through a point) and/or translates a set of components from start_s over duration_s - "
                  + "e.g. a Rubik's cube face turn = the 9 pieces whose centre is in that face's layer ('select'), rotated "
                  + "90 deg about the face axis; a hinge opening = the leaf rotated about the pin axis. Pieces are picked by "
                  + "name or by where they are at that moment, so a sequence of turns works on the pieces' current places. "
                  + "Moves are added in time order after the study's existing key points. "
                  + "'rotate_model' / 'explode' / 'collapse' add SOLIDWORKS' standard animations (explode plays the "
                  + "assembly's exploded view). 'save_video' records a study to an MP4 (named view + zoom to fit at time 0) "
                  + "and waits until the file is written. 'list', 'delete'. "
                  + "An Animation study keeps mates: a mated component does not move - delete the mates that hold it first "
                  + "(the result lists what did not move).";
            }
        }
        /// <summary>
        /// With this true, Execute runs away from the SOLIDWORKS main thread, and each SOLIDWORKS
        /// call here is wrapped in ctx.OnMain.
        /// </summary>
        public override bool OffMainThread { get { return true; } }
        public override bool RecordsUndo { get { return false; } }

        /// <summary>
        /// Only 'action' is required at the top level. Within a move only start_s is required,
        /// within select only axis, and within rotate only angle_deg, which matches the
        /// ReqStr/ReqNum calls in Keyframes.
        /// </summary>
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    ("action", S.Str("What to do.", "list", "keyframes", "rotate_model", "explode", "collapse", "save_video", "delete")),
                    ("study", S.Str("Motion study name (keyframes/rotate_model/explode/collapse create it when missing; default '" + DefaultStudy + "').")),
                    ("moves", S.Arr(
                        S.Obj(new[] { "start_s" },
                            ("start_s", S.Num("When the move starts (s).")),
                            ("duration_s", S.Num("How long it takes (s, default 1).")),
                            ("components", S.Arr(S.Str("Component instance name"), "Components to move (top-level instance names).")),
                            ("select", S.Obj(new[] { "axis" },
                                ("axis", S.Str("Assembly axis the layer is measured along.", "x", "y", "z")),
                                ("min_mm", S.Num("Component centre at least this far along the axis (at start_s).")),
                                ("max_mm", S.Num("Component centre at most this far along the axis (at start_s).")))),
                            ("exclude", S.Arr(S.Str("Component instance name"), "Never move these (e.g. the core or a fixed base).")),
                            ("rotate", S.Obj(new[] { "angle_deg" },
                                ("axis", S.Str("Rotation axis direction (default z).", "x", "y", "z", "-x", "-y", "-z")),
                                ("axis_vector", S.Vec3("Or any direction [x,y,z].")),
                                ("point_mm", S.Vec3("A point on the axis (default the assembly origin).")),
                                ("angle_deg", S.Num("Angle, right-hand rule about the axis direction (negative = the other way).")))),
                            ("translate_mm", S.Vec3("Translation [x,y,z] in mm (with or without a rotation).")),
                            ("label", S.Str("Short name shown in the result, e.g. 'R' or 'open lid'."))),
                        "Moves in time order (keyframes).")),
                    ("step_deg", S.Num("Key point every this many degrees of a rotation (default 15: smooth arcs).")),
                    ("axis", S.Str("rotate_model: axis.", "x", "y", "z")),
                    ("turns", S.Int("rotate_model: number of turns (default 1).")),
                    ("duration_s", S.Num("rotate_model/explode/collapse: length (s, default 4).")),
                    ("start_s", S.Num("rotate_model/explode/collapse: start time (default after the study's end).")),
                    ("file", S.Str("save_video: .mp4 path (default '<assembly> - <study>.mp4' next to the assembly).")),
                    ("fps", S.Num("save_video: frames per second (default 15).")),
                    ("view", S.Str("save_video: named view to record from (default *Isometric).")),
                    ("timeout_s", S.Int("save_video: how long to wait for the file (default from the study length).")));
            }
        }

        /// <summary>
        /// save_video is handled outside OnMain because it sleeps and polls the disk between
        /// main-thread calls. All other actions return the result of a single main-thread call,
        /// cast to ToolResult.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string action = a.ReqStr("action");
            if (action == "save_video")
                return SaveVideo(ctx, a); // waits for the file, so it is not run as one main-thread call
            return (ToolResult)ctx.OnMain(() => OnMain(ctx, a, action));
        }

        /// <summary>
        /// Throws a ToolException when the document's extension returns no motion study manager, so
        /// callers never hold a null manager.
        /// </summary>
        private static MotionStudyManager Manager(ModelDoc2 doc)
        {
            return (doc.Extension.GetMotionStudyManager() as MotionStudyManager)
                ?? throw new ToolException("SOLIDWORKS has no motion studies for this document (is the SOLIDWORKS "
                   + "Motion add-in available?).");
        }

        /// <summary>
        /// A null name array becomes an empty one, and each entry is converted to a string, so
        /// callers can use Contains and string.Join on the result.
        /// </summary>
        private static string[] StudyNames(MotionStudyManager mgr)
        {
            return (mgr.GetMotionStudyNames() as object[] ?? new object[0]).Select(o => Convert.ToString(o)).ToArray();
        }

        /// <summary>
        /// Returns an activated Animation study called name. If it is missing, it throws unless
        /// create is true; otherwise it creates the study and records what happened in notes. A
        /// failed rename keeps whatever name SOLIDWORKS gave the new study.
        /// </summary>
        private static MotionStudy Study(MotionStudyManager mgr, string name, bool create, List<string> notes)
        {
            // Existence is checked against the name list first, so GetMotionStudy is only asked
            // for a name that is listed.
            MotionStudy study = StudyNames(mgr).Contains(name) ? mgr.GetMotionStudy(name) : null;
            if (study == null)
            {
                if (!create) throw new ToolException("No motion study '" + name + "'. Studies: " + string.Join(", ", StudyNames(mgr)) + ".");
                study = mgr.CreateMotionStudy() ?? throw new ToolException("SOLIDWORKS could not create a motion study.");
                try { study.Name = name; }
                catch { notes.Add("the new study is called '" + study.Name + "' (it could not be renamed)"); }
                notes.Add("created motion study '" + study.Name + "'");
            }
            // Any study of another type is switched to the assembly (Animation) type. If the
            // switch throws, the error is replaced by one that names the study and suggests
            // another name.
            if (study.StudyType != (int)swMotionStudyType_e.swMotionStudyTypeAssembly)
            {
                try { study.StudyType = (int)swMotionStudyType_e.swMotionStudyTypeAssembly; notes.Add("study type set to Animation"); }
                catch { throw new ToolException("'" + study.Name + "' is not an Animation study and could not be changed to one - use another study name."); }
            }
            // Activating the study makes the later SetTime, drag and duration calls work on it.
            if (!study.IsActive) study.Activate();
            return study;
        }

        /// <summary>
        /// Requires the active document to be an assembly before any action. The study name
        /// defaults to DefaultStudy for every action.
        /// </summary>
        private ToolResult OnMain(ToolContext ctx, Args a, string action)
        {
            ModelDoc2 doc = ctx.Doc;
            AssemblyDoc asm = doc as AssemblyDoc;
            if (asm == null) throw new ToolException("Motion studies here are for assemblies: open or activate the assembly first.");
            MotionStudyManager mgr = Manager(doc);
            var notes = new List<string>();
            string name = a.Str("study", DefaultStudy);

            switch (action)
            {
                // Each listed study reports its type through TypeName, its duration rounded to 3
                // decimals, and whether it is active.
                case "list":
                    return ToolResult.Data(new Dictionary<string, object>
                    {
                        ["studies"] = StudyNames(mgr).Select(n =>
                        {
                            MotionStudy s = mgr.GetMotionStudy(n);
                            return (object)new Dictionary<string, object>
                            {
                                ["name"] = n, ["type"] = TypeName(s.StudyType), ["duration_s"] = Math.Round(s.GetDuration(), 3),
                                ["active"] = s.IsActive,
                            };
                        }).ToList(),
                    });

                case "delete":
                    // Checks the name first to give a clear error. The result then reports the
                    // boolean returned by DeleteMotionStudy.
                    if (!StudyNames(mgr).Contains(name)) throw new ToolException("No motion study '" + name + "'.");
                    bool removed = mgr.DeleteMotionStudy(name);
                    return ToolResult.Data(new Dictionary<string, object> { ["deleted"] = removed, ["study"] = name });

                case "rotate_model":
                case "explode":
                case "collapse":
                {
                    MotionStudy study = Study(mgr, name, true, notes);
                    double duration = a.Num("duration_s", 4);
                    // By default the animation is appended at the study's current end; a duration
                    // of 1e-6 s or less counts as empty and starts at 0. Example: a 6 s study with
                    // default duration gives 6 s to 10 s.
                    double start = a.Num("start_s", study.GetDuration() > 1e-6 ? study.GetDuration() : 0);
                    bool accepted;
                    if (action == "rotate_model")
                    {
                        // An unknown axis string gives index -1, which Math.Max turns into 0, the
                        // x axis. The default "y" gives 1, and turns below 1 become 1.
                        int axis = Array.IndexOf(new[] { "x", "y", "z" }, a.Str("axis", "y"));
                        accepted = study.CreateByRotateModel(false, Math.Max(0, axis), Math.Max(1, a.Int("turns", 1)), 1, duration, start);
                    }
                    else
                    {
                        // Explode and collapse both need at least one exploded view, so this check
                        // runs before either is added.
                        if ((asm.GetExplodedViewNames() as object[] ?? new object[0]).Length == 0)
                            throw new ToolException("The assembly has no exploded view: make one with assembly_explode first.");
                        accepted = action == "explode"
                            ? study.CreateByExplode(false, duration, start)
                            : study.CreateByCollapse(false, duration, start);
                    }
                    // Underscores in the action are shown as spaces in the message, e.g. "rotate
                    // model".
                    if (!accepted) throw new ToolException("SOLIDWORKS could not add the " + action.Replace('_', ' ') + " animation to '" + study.Name + "'.");
                    return ToolResult.Data(new Dictionary<string, object>
                    {
                        ["study"] = study.Name, ["added"] = action, ["from_s"] = start, ["to_s"] = start + duration,
                        ["duration_s"] = Math.Round(study.GetDuration(), 3), ["notes"] = notes, ["next"] = "save_video to record it.",
                    });
                }

                case "keyframes":
                    return Keyframes(ctx, a, doc, asm, Study(mgr, name, true, notes), notes);

                default:
                    throw new ToolException("Unknown action '" + action + "'.");
            }
        }

        /// <summary>
        /// Only the physical-simulation and assembly types have their own names; every other value
        /// is reported as motion_analysis.
        /// </summary>
        private static string TypeName(int t)
        {
            switch (t)
            {
                case (int)swMotionStudyType_e.swMotionStudyTypePhysicalSimulation: return "basic_motion";
                case (int)swMotionStudyType_e.swMotionStudyTypeAssembly: return "animation";
                default: return "motion_analysis";
            }
        }

        // The component's bounding-box centre in assembly millimetres (the local centre is cached by name).
        private static double[] Centre(MathUtility mu, Component2 c, Dictionary<string, double[]> local)
        {
            double[] at;
            // The bounding-box centre in the component's own model coordinates is computed once
            // per name for each Keyframes call and kept in local. Only the component transform is
            // read again on each call, so moved components report their new place.
            if (!local.TryGetValue(c.Name2, out at))
            {
                at = new double[3];
                try
                {
                    double[] box = null;
                    object model = c.GetModelDoc2();
                    PartDoc part = model as PartDoc;
                    if (part != null) box = U.Arr(part.GetPartBox(true));
                    else
                    {
                        AssemblyDoc sub = model as AssemblyDoc;
                        if (sub != null) box = U.Arr(sub.GetBox(0));
                    }
                    // The box holds the minimum corner in slots 0 to 2 and the maximum corner in
                    // slots 3 to 5. Example: x from 0.01 to 0.03 gives a centre x of 0.02. A
                    // missing or short box, or any exception, leaves the centre at [0,0,0].
                    if (box != null && box.Length >= 6) at = new[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
                }
                catch { }
                local[c.Name2] = at;
            }
            MathTransform t = c.Transform2;
            // Without a transform the cached local centre is used directly, passed through U.Mm
            // per coordinate.
            if (t == null) return new[] { U.Mm(at[0]), U.Mm(at[1]), U.Mm(at[2]) };
            // Maps the local centre through the component transform to get the assembly position.
            double[] local2 = U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(at)).MultiplyTransform(t)).ArrayData);
            return new[] { U.Mm(local2[0]), U.Mm(local2[1]), U.Mm(local2[2]) };
        }

        // Drag one component by the transform at the current study time (collision and clearance checks off).
        private static bool Drag(AssemblyDoc asm, Component2 c, MathTransform step)
        {
            DragOperator drag = asm.GetDragOperator();
            // Returns false without dragging if the component cannot be added or the drag cannot
            // begin.
            if (!drag.AddComponent(c, false)) return false;
            drag.TransformType = FreeDrag;
            drag.CollisionDetectionEnabled = false;
            drag.DynamicClearanceEnabled = false;
            if (!drag.BeginDrag()) return false;
            // EndDrag runs in finally, so the drag operation is closed even if Drag throws.
            try { return drag.Drag(step); }
            finally { drag.EndDrag(); }
        }

        /// <summary>
        /// Moves are handled in start order, and they share the local centre cache. For each move
        /// the study time is set to its start, targets are picked, and one identity drag is made.
        /// Then each key-point step is dragged at a later time, and the targets' end centres are
        /// compared with where the whole move should put them. Afterwards the study is lengthened
        /// if needed and rewound to 0.
        /// </summary>
        private ToolResult Keyframes(ToolContext ctx, Args a, ModelDoc2 doc, AssemblyDoc asm, MotionStudy study,
            List<string> notes)
        {
            List<Args> moves = a.Objects("moves");
            if (moves.Count == 0) throw new ToolException("Give the moves (start_s, components or select, rotate and/or translate_mm).");
            MathUtility mu = ctx.App.GetMathUtility();
            // step_deg is at least 1 degree. Example: a 90 degree turn with the default 15 gives 6
            // key-point steps.
            double stepDeg = Math.Max(1, a.Num("step_deg", 15));
            // The unsuppressed components form the pool searched by 'select' and listed in the
            // no-target error.
            List<Component2> all = Asm.Components(asm, true).Where(c => !c.IsSuppressed()).ToList();
            var local = new Dictionary<string, double[]>();
            var done = new List<object>();
            var didNotFollow = new List<string>();
            double movesEndAt = 0;
            Stopwatch watch = Stopwatch.StartNew();
            int drags = 0;

            // LINQ OrderBy is stable, so moves with the same start_s keep the order they were
            // given in.
            foreach (Args move in moves.OrderBy(m => m.Num("start_s", 0)))
            {
                double start = move.Num("start_s", 0);
                // Durations below 0.05 s, including zero or negative ones, are raised to 0.05 s.
                double length = Math.Max(0.05, move.Num("duration_s", 1));
                string label = move.Str("label") ?? string.Format("move at {0:0.##} s", start);
                // movesEndAt is the latest end time seen so far, so an overlap with any earlier
                // move is noted, not only with the one just before.
                if (start < movesEndAt - 1e-9)
                    notes.Add(string.Format("{0} starts before the previous move ends ({1:0.##} s): pieces in both follow the later key points", label, movesEndAt));
                // Setting the time first means 'select' measures centres where earlier moves left
                // the pieces, so successive face turns act on current positions.
                study.SetTime(start);   // positions read (and selection) at the move's start

                // Exclusions match component names without regard to case.
                var exclude = new HashSet<string>(move.StrList("exclude"), StringComparer.OrdinalIgnoreCase);
                var targets = new List<Component2>();
                foreach (string name in move.StrList("components")) targets.Add(Asm.Find(asm, name));
                Args layer = move.Obj("select");
                // An absent or empty 'select' object adds no components.
                if (layer != null && layer.Raw.Count > 0)
                {
                    int axis = Array.IndexOf(new[] { "x", "y", "z" }, layer.ReqStr("axis"));
                    if (axis < 0) throw new ToolException("select.axis is x, y or z.");
                    // A missing bound is infinite. Example: min_mm 10 with no max_mm picks every
                    // centre at 10 mm or more along the axis, with both ends inclusive.
                    double lo = layer.Num("min_mm", double.NegativeInfinity), hi = layer.Num("max_mm", double.PositiveInfinity);
                    targets.AddRange(all.Where(c =>
                    {
                        double v = Centre(mu, c, local)[axis];
                        return v >= lo && v <= hi;
                    }));
                }
                // Exclusions are applied after named and selected components are combined.
                // Duplicates by Name2 are then reduced to the first, so a component that is both
                // named and selected is dragged only once per step.
                targets = targets.Where(c => !exclude.Contains(c.Name2)).GroupBy(c => c.Name2).Select(g => g.First()).ToList();
                // The error lists the centres of the first 40 pooled components at this time, plus
                // the summaries of moves already made, to help pick names or layer bounds.
                if (targets.Count == 0)
                    throw new ToolException(label + ": no components picked (names, or 'select' with a layer that holds component centres at "
                        + start.ToString("0.##") + " s). Component centres then (mm): "
                        + string.Join("; ", all.Take(40).Select(c => c.Name2 + " " + string.Join(",",
                            Centre(mu, c, local).Select(v => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))))) + (done.Count > 0 ? ". Moves made before this one: " + Json.Serialize(done) : ""));

                // rotate (turns) + translate over the duration, in key points.
                double[] dir = null, point = null;
                double angle = 0;
                Args rot = move.Obj("rotate");
                if (rot != null && rot.Raw.Count > 0)
                {
                    angle = rot.ReqNum("angle_deg");
                    dir = rot.Vec("axis_vector");
                    // With no axis_vector, a named axis gives a unit vector. A leading '-' flips
                    // the sign, so "-y" gives [0,-1,0].
                    if (dir == null)
                    {
                        string axis = rot.Str("axis", "z");
                        int ax = Array.IndexOf(new[] { "x", "y", "z" }, axis.TrimStart('-'));
                        if (ax < 0) throw new ToolException("rotate.axis is x, y, z, -x, -y or -z.");
                        dir = new[] { 0.0, 0, 0 };
                        dir[ax] = axis.StartsWith("-") ? -1 : 1;
                    }
                    // The axis is normalized. Example: [1,1,0] becomes about [0.707,0.707,0].
                    double len = Math.Sqrt(dir.Sum(v => v * v));
                    if (len < 1e-12) throw new ToolException("rotate.axis_vector has no length.");
                    dir = dir.Select(v => v / len).ToArray();
                    // The axis point defaults to the origin, and each coordinate is passed through
                    // U.M, as is translate_mm.
                    point = (rot.Vec("point_mm") ?? new double[3]).Select(U.M).ToArray();
                }
                double[] shift = (move.Vec("translate_mm") ?? new double[3]).Select(U.M).ToArray();
                // A move needs a rotation or a non-zero translation. A rotation of 0 degrees still
                // passes this check.
                if (dir == null && shift.All(v => Math.Abs(v) < 1e-12)) throw new ToolException(label + ": give rotate and/or translate_mm.");
                // A translation alone makes 1 step. A rotation makes ceil(|angle| / stepDeg)
                // steps, and the -1e-9 keeps exact multiples from rounding up. Examples: 90/15
                // gives 6, 100/15 gives 7, and an angle of 0 gives 1.
                int steps = dir == null ? 1 : Math.Max(1, (int)Math.Ceiling(Math.Abs(angle) / stepDeg - 1e-9));

                // Start centres are taken before any drag of this move, for the landing check
                // below.
                var position0 = targets.ToDictionary(c => c.Name2, c => Centre(mu, c, local));
                // scaledMove gives the move scaled by a fraction: a rotation of angle * fraction about
                // the axis through point, plus shift * fraction added to the translation slots 9
                // to 11 of the 16-value transform array.
                Func<double, MathTransform> scaledMove = fraction =>
                {
                    double[] m = dir != null
                        ? U.Arr(((MathTransform)mu.CreateTransformRotateAxis(mu.CreatePoint(point), mu.CreateVector(dir), angle * fraction * Math.PI / 180)).ArrayData).ToArray()
                        : new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
                    m[9] += shift[0] * fraction; m[10] += shift[1] * fraction; m[11] += shift[2] * fraction;
                    return mu.CreateTransform(m);
                };

                MathTransform build = mu.CreateTransform(new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 });
                // These identity drags happen at the move's start time, set above, before any step
                // moves the study time on.
                foreach (Component2 c in targets) { Drag(asm, c, build); drags++; }   // a first drag that does not move
                var failed = new HashSet<string>();
                // Each key point applies the change from the previous key point's fraction of the
                // move to its own, so the steps compose to the whole move.
                for (int k = 1; k <= steps; k++)
                {
                    // Combines the inverse of the previous fraction's transform with this
                    // fraction's. Example: 90 degrees in 6 steps at k=2 goes from the 15 degree
                    // pose to the 30 degree pose.
                    MathTransform step = (MathTransform)((MathTransform)scaledMove((k - 1.0) / steps).Inverse()).Multiply(scaledMove((double)k / steps));
                    // Key point k falls at start + length*k/steps. Example: start 2 s, length 1 s,
                    // 6 steps gives k=3 at 2.5 s.
                    study.SetTime(start + length * k / steps);
                    foreach (Component2 c in targets)
                    {
                        if (!Drag(asm, c, step)) failed.Add(c.Name2);
                        drags++;
                    }
                }
                // Reads centres at the move's end time, where the last key point was placed.
                study.SetTime(start + length);   // where the components end the move
                MathTransform wholeMove = scaledMove(1.0);
                var landed = new List<string>();
                foreach (Component2 c in targets)
                {
                    double[] want = position0[c.Name2];
                    // The expected end position is the start centre carried by the whole move,
                    // scaled at fraction 1.
                    double[] want2 = U.Arr(((MathPoint)((MathPoint)mu.CreatePoint(want.Select(U.M).ToArray())).MultiplyTransform(wholeMove)).ArrayData);
                    want = want2.Select(U.Mm).ToArray();
                    double[] now = Centre(mu, c, local);
                    double off = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (want[i] - now[i]) * (want[i] - now[i])));
                    // A component whose actual centre is more than 0.05 apart from the expected
                    // one is reported with its distance.
                    if (off > 0.05) landed.Add(string.Format("{0} ({1:0.##} mm off)", c.Name2, off));
                }
                didNotFollow.AddRange(landed);
                movesEndAt = Math.Max(movesEndAt, start + length);
                done.Add(new Dictionary<string, object>
                {
                    ["move"] = label, ["from_s"] = start, ["to_s"] = start + length,
                    ["components"] = targets.Select(c => c.Name2).ToList(), ["key_points"] = steps + 1,
                    ["did_not_follow"] = landed,
                });
            }

            // The study is lengthened to 0.5 s past the last move's end when it is shorter, e.g. 6
            // s becomes 6.5 s. A failing SetDuration is ignored.
            if (study.GetDuration() < movesEndAt + 0.5 - 1e-9) { try { study.SetDuration(movesEndAt + 0.5); } catch { } }
            // Rewinding to 0 and redrawing leaves the model in its start pose.
            study.SetTime(0);
            doc.GraphicsRedraw2();
            var result = new Dictionary<string, object>
            {
                ["study"] = study.Name, ["moves"] = done, ["duration_s"] = Math.Round(study.GetDuration(), 3), ["key_points"] = drags,
                ["seconds"] = Math.Round(watch.Elapsed.TotalSeconds, 1), ["notes"] = notes,
                ["next"] = (didNotFollow.Count == 0
                    ? "save_video to record it (or more moves after " + movesEndAt.ToString("0.##") + " s)."
                    : "Some components did not follow the moves - usually mates hold them (an Animation study keeps "
                      + "mates): delete those mates (get_mates), delete this study and make the moves again."),
            };
            // Distinct, because one component can fail to follow in several moves.
            if (didNotFollow.Count > 0) result["did_not_follow"] = didNotFollow.Distinct().ToList();
            return ToolResult.Data(result);
        }

        // Records a study to an MP4 and waits until the file stops growing.
        private ToolResult SaveVideo(ToolContext ctx, Args a)
        {
            var notes = new List<string>();
            string file = null, studyName = null;
            string shown = "screen";
            double length = 0;
            // Frames per second are limited to between 1 and 60.
            double fps = Math.Max(1, Math.Min(60, a.Num("fps", 15)));

            // This first main-thread call resolves the study, output path and window, and sets up
            // the view. It hands file, studyName and length to the later steps through captured
            // variables.
            ctx.OnMain(() =>
            {
                ModelDoc2 doc = ctx.Doc;
                if (!(doc is AssemblyDoc)) throw new ToolException("Activate the assembly whose motion study to record.");
                MotionStudyManager mgr = Manager(doc);
                string[] names = StudyNames(mgr);
                // Study choice order: the explicit name, else DefaultStudy if it exists, else the
                // last listed study. If there are no studies at all, the result is null and the
                // next line throws.
                string study = a.Str("study") ?? (names.Contains(DefaultStudy) ? DefaultStudy : names.LastOrDefault());
                if (study == null || !names.Contains(study)) throw new ToolException("No motion study '" + study + "' to record. Studies: " + string.Join(", ", names) + ".");
                MotionStudy m = mgr.GetMotionStudy(study);
                studyName = study;
                length = m.GetDuration();
                // A timeline shorter than 0.05 s counts as empty.
                if (length < 0.05) throw new ToolException("'" + study + "' has nothing on its timeline yet: add keyframes or an animation first.");

                string docPath = doc.GetPathName();
                string docFolder = string.IsNullOrEmpty(docPath) ? null : Path.GetDirectoryName(docPath);
                file = a.Str("file");
                if (string.IsNullOrWhiteSpace(file))
                {
                    string folder = docFolder;
                    // An unsaved document has no path, so the default file goes to
                    // Files.ProjectFolder instead.
                    if (string.IsNullOrEmpty(folder)) folder = Files.ProjectFolder(ctx, true);
                    // Default name: the document title without extension, " - ", and the study
                    // name, passed through Files.SafeName.
                    file = Path.Combine(folder, Files.SafeName(Path.GetFileNameWithoutExtension(doc.GetTitle()) + " - " + study) + ".mp4");
                }
                else if (!Path.IsPathRooted(file)) file = Path.Combine(docFolder ?? Files.ProjectFolder(ctx, true), file);
                // Any other extension is replaced. Example: "clip.avi" becomes "clip.mp4", and
                // "clip" becomes "clip.mp4".
                if (!file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) file = Path.ChangeExtension(file, ".mp4");
                int n = 2;
                // Existing files are never overwritten. A trailing " (n)" is stripped before a
                // higher number is added, so "A - S.mp4" becomes "A - S (2).mp4", then "A - S
                // (3).mp4", never "A - S (2) (3).mp4".
                while (File.Exists(file)) file = Path.Combine(Path.GetDirectoryName(file),
                    System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(file), @" \(\d+\)$", "") + " (" + (n++) + ").mp4");
                Directory.CreateDirectory(Path.GetDirectoryName(file));

                // The video is drawn in the SOLIDWORKS window: restore it first if it is minimized.
                try
                {
                    Frame frame = ctx.App.Frame();
                    IntPtr hwnd = new IntPtr(frame.GetHWnd());
                    // Any failure while reading or restoring the frame window is ignored, and
                    // recording goes on.
                    if (hwnd != IntPtr.Zero && IsIconic(hwnd)) { ShowWindow(hwnd, 9); notes.Add("SOLIDWORKS was minimized - restored it to record"); }
                }
                catch { }
                int err = 0;
                // Activates the document without a rebuild; the returned error code is not
                // checked.
                ctx.App.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                if (!m.IsActive) m.Activate();
                // Stopping the study and setting time 0 makes the recording start from the
                // beginning.
                m.Stop();
                m.SetTime(0);
                doc.ShowNamedView2(a.Str("view", "*Isometric"), -1);
                return null;
            });

            // Let the view settle, then zoom to fit and record.
            Thread.Sleep(1500);
            // The second call fetches the document, manager and study again by name instead of
            // reusing objects from the first call.
            ctx.OnMain(() =>
            {
                ModelDoc2 doc = ctx.Doc;
                MotionStudyManager mgr = Manager(doc);
                MotionStudy m = mgr.GetMotionStudy(studyName);
                doc.ViewZoomtofit2();
                doc.GraphicsRedraw2();
                var avi = mgr.CreateAVIParameter();
                avi.FramePerSecond = fps;
                avi.SaveEntireAnimation = true;
                avi.OutputType = Mp4Output;
                avi.RendererType = ShadedRenderer;
                // The view's size in pixels (at most 1920 wide, even numbers), else the screen-size preset.
                var view = doc.ActiveView as ModelView;
                int shownW = view?.FrameWidth ?? 0, shownH = view?.FrameHeight ?? 0;
                // With no view, or one smaller than 320 x 240, the screen-size preset is used
                // instead of a custom size.
                if (shownW >= 320 && shownH >= 240)
                {
                    // Width is capped at 1920 and made even, and height follows the view's ratio,
                    // rounded and made even. Example: 2500 x 1300 gives 1920 x 998, and 1001 x 700
                    // gives 1000 x 698.
                    int w = Math.Min(shownW, 1920) / 2 * 2, h = (int)Math.Round(w * (double)shownH / shownW) / 2 * 2;
                    avi.ImageSize = CustomImageSize;
                    avi.PreserveRatio = false;
                    avi.ScreenWidth = w;
                    avi.ScreenHeight = h;
                    shown = w + " x " + h;
                }
                else avi.ImageSize = ScreenImageSize;
                // A false result from SaveToAVI becomes an error; a true result does not mean the
                // file is complete yet.
                if (!m.SaveToAVI(file, avi)) throw new ToolException("SOLIDWORKS refused to record the study (is the file path writable?).");
                return null;
            });

            // The default wait is max(60, length*fps*0.5 + 30) seconds, truncated to whole
            // seconds. Example: 10 s at 15 fps gives 105 s.
            TimeSpan timeout = TimeSpan.FromSeconds(a.Int("timeout_s", (int)Math.Max(60, length * fps * 0.5 + 30)));
            var watch = Stopwatch.StartNew();
            long last = -1;
            var stillSince = Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                // Polls every 500 ms, with size -1 while the file does not exist. Any size change
                // restarts the stillness timer.
                Thread.Sleep(500);
                long size = File.Exists(file) ? new FileInfo(file).Length : -1;
                if (size != last) { last = size; stillSince.Restart(); }
                else if (size > 4096 && stillSince.Elapsed.TotalSeconds >= 4) break;   // written and stopped growing
            }
            // Recomputed after the loop, because the loop can also end by timeout.
            bool finished = last > 4096 && stillSince.Elapsed.TotalSeconds >= 4;
            var result = new Dictionary<string, object>
            {
                ["file"] = file, ["size_px"] = shown, ["bytes"] = Math.Max(0, last), ["length_s"] = Math.Round(length, 2),
                ["fps"] = fps, ["frames"] = (int)Math.Round(length * fps) + 1, ["finished"] = finished,
                ["seconds"] = Math.Round(watch.Elapsed.TotalSeconds, 1), ["notes"] = notes,
            };
            // The warning tells apart a file with at most 4096 bytes, treated as no frames, from
            // one still growing when the wait ran out.
            if (!finished) result["warning"] = last <= 4096
                ? "No frames were written yet - SOLIDWORKS draws the video in its window: "
                  + "keep it on screen (not minimized) and run save_video again."
                : "The file was still growing when the wait ended: check it before sharing.";
            return ToolResult.Data(result);
        }
    }
}
