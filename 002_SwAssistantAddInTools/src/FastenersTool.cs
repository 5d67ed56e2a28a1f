/*
 * Places ISO screws, washers and nuts in the active SOLIDWORKS assembly at existing holes, or
 * lists the fasteners already there. Execute resolves the holes, then handles each hole on its
 * own: it finds the open entry, builds the stack of coaxial holes behind it, sizes the thread and
 * length, makes or reuses the part files, and inserts and mates the instances. Insert, Orient,
 * Seat and Concentric share the document's selection, so each clears it before selecting and
 * mating. Parts inserted for a hole that later fails are deleted, and one rebuild runs after all
 * holes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Assembly fasteners. Given the holes a part already has,
    /// it picks the fastener from the hole (tapped hole thread or clearance diameter), the length from the
    /// material stack on its axis (standard lengths), makes the part once in the project's Fasteners folder (ISO, with BOM
    /// properties) and inserts copies: concentric with the hole, seated on its entry face.
    ///
    /// <para><b>SOLIDWORKS Toolbox</b> (the standard parts the engineer's company may use) is detected and
    /// reported, but its parts and Smart Fasteners cannot be inserted through this API - Toolbox is driven by
    /// its dialogs. SydaVik's own ISO parts carry the same BOM properties, so the schedule of the two is
    /// the same. When a company needs its Toolbox parts, they are dragged from SOLIDWORKS' Design Library;
    /// <c>use_toolbox</c> says so in the result instead of failing.</para>
    /// </summary>
    internal sealed class FastenersTool : SwTool
    {
        public override string Name => "fasteners";

        public override string Description =>
            "Screws, nuts and washers in the active assembly, without Toolbox. action='insert': for each hole "
            + "(hole_face_ids = cylindrical hole faces from find_entities, or component + hole_diameter_mm = "
            + "every hole of that size in that component) it picks the size from the hole (tapped: that thread; "
            + "clearance ISO 273: the screw it clears) and the length from the holes on the same axis (grip + "
            + "1.5 d engagement into a tapped hole, or through to a nut), rounded to a standard length; makes the ISO "
            + "part once in the project's Fasteners folder (BOM properties Description, Standard, Size, Length, PartNo) "
            + "and mates each instance concentric + seated on the hole's entry face (lock rotation). The "
            + "entry is the hole's open end facing 'from' (default +Y, up). action='list': the fasteners in the "
            + "assembly by size.";

        /// <summary>
        /// Caps the holes handled per call; the rest are counted in "skipped" so the caller can
        /// call again.
        /// </summary>
        private const int MaxHoles = 64;

        /// <summary>
        /// Only "action" is required; every other argument is optional and has a default inside
        /// Execute.
        /// </summary>
        public override Dictionary<string, object> Schema => S.Obj(
            new[] { "action" },
            ("action", S.Str("insert or list.", "insert", "list")),
            ("hole_face_ids", S.Arr(S.Str(""), "Cylindrical hole faces (find_entities kind=face surface=cylinder with the component), one per hole.")),
            ("component", S.Str("Or: the component whose holes get fasteners (with hole_diameter_mm).")),
            ("hole_diameter_mm", S.Num("With component: the hole diameter to fasten (±0.03 mm).")),
            ("type", S.Str($"Screw type (default socket_head).", FastenerStandards.Types)),
            ("size", S.Str("Thread size, e.g. 'M4' (default: from the hole).")),
            ("length_mm", S.Num("Screw length (default: from the holes on the axis, rounded up to a standard length).")),
            ("engagement_mm", S.Num("Thread engagement into a tapped hole (default 1.5 x d).")),
            ("washer", S.Bool("A plain washer ISO 7089 under the head (and under the nut). Default false.")),
            ("nut", S.Str("Hex nut ISO 4032 at the far end: auto (default: when the holes are all clearance holes), yes, no.", "auto", "yes", "no")),
            ("from", S.Vec3("The side the screws go in from, in assembly space (default [0,1,0] - up in SOLIDWORKS; the Top plane faces +Y).")),
            ("material", S.Str("SOLIDWORKS material of new fastener parts (default 'AISI 304').")),
            ("use_toolbox", S.Bool("Ask for SOLIDWORKS Toolbox parts (SydaVik cannot insert them through the API; its own parts are used and the result says so)."))
        );

        /// <summary>
        /// Returns a data result whose "placed" rows list each hole's instances and mates. Per-hole
        /// problems go to "skipped" rather than failing the call; only bad arguments or a missing
        /// hole selection throw.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var asm = ctx.Assembly;
            // Looked up before the action branch so both "list" and "insert" can report the
            // Toolbox folder.
            var toolbox = ToolboxFolder(ctx);

            // "list" returns before any insert argument is validated, so invalid insert options
            // are ignored here.
            if (a.ReqStr("action") == "list") return List(doc, asm, toolbox);

            var math = (MathUtility)ctx.App.GetMathUtility();
            var want = a.Str("type", "socket_head");
            if (!FastenerStandards.Types.Contains(want))
                throw new ToolException($"type must be one of {string.Join(", ", FastenerStandards.Types)}.");
            // The direction is normalised so later dot products with face normals compare
            // directions only.
            var from = HoleGeo.Unit(a.Vec("from", 0, 1, 0));
            // A given size is used for every hole; an unknown one throws with the list of sizes.
            // Null means each hole picks its own size.
            var size = a.Has("size") ? FastenerStandards.Find(a.Str("size"))
                                       ?? throw new ToolException($"Unknown size '{a.Str("size")}'. Sizes: {string.Join(", ", FastenerStandards.Threads.Select(t => t.Size))}.") : null;

            // Resolve the holes: cylindrical hole faces of the assembly (hole_face_ids) or every hole of one
            // diameter within one component; concave only (a boss is the shaft's business), coaxial-unique.
            var holes = new List<HoleGeo.Hole>();
            // Collects the reason each hole was left out; it ends up in the result instead of an
            // exception.
            var skipped = new List<object>();
            if (a.Has("hole_face_ids"))
            {
                foreach (var id in a.StrList("hole_face_ids"))
                {
                    // An id that resolves to something other than a face becomes null and is
                    // reported as "not a cylindrical face".
                    var face = ctx.Entities.Resolve(doc, id) as Face2;
                    var comp = face == null ? null : ((Entity)face).GetComponent() as Component2;
                    var h = face == null ? null : HoleGeo.Analyse(math, face, comp);
                    if (h == null || !h.Concave)
                        skipped.Add(new Dictionary<string, object> { ["hole"] = id, ["why"] = h == null ? "not a cylindrical face" : "a boss or shaft, not a hole" });
                    else
                        holes.Add(h);
                }
            }
            else if (a.Has("component"))
            {
                var comp = Asm.Find(asm, a.ReqStr("component"));
                if (!a.Has("hole_diameter_mm")) throw new ToolException("With component, pass hole_diameter_mm (the holes of that size get fasteners).");
                // Halved because it is compared with the cylinder radius, not its diameter.
                var want2 = U.M(a.ReqNum("hole_diameter_mm")) / 2;
                // Null body or face arrays are treated as empty, so a component without solid
                // bodies yields no holes and then the error below.
                foreach (var body in (comp.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[] ?? new object[0]).OfType<Body2>())
                foreach (var face in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                {
                    var s = (Surface)face.GetSurface();
                    // Index 6 of CylinderParams is the radius; the 0.03d/1000 tolerance is the
                    // schema's ±0.03 mm in the same units as the radius. Convex faces (bosses,
                    // shafts) are skipped here too.
                    if (!s.IsCylinder() || !FaceSense.IsConcave(face) || Math.Abs(U.Arr(s.CylinderParams)[6] - want2) > 0.03d / 1000) continue;
                    var h = HoleGeo.Analyse(math, face, comp);
                    // Keeps one hole per axis: a face is dropped when its direction is parallel to
                    // an accepted hole's (cross product under 0.01) and its point lies on that
                    // hole's axis (offset crossed with the direction under 0.00001). A hole split
                    // into two half-cylinder faces is fastened once.
                    if (h != null && !holes.Any(o => HoleGeo.Len(HoleGeo.Cross(o.Dir, h.Dir)) < 0.01 && HoleGeo.Len(HoleGeo.Cross(HoleGeo.Sub(h.Point, o.Point), o.Dir)) < 0.00001))
                        holes.Add(h);
                }
                // Hint points to find_entities so the caller can see which diameters exist.
                if (holes.Count == 0) throw new ToolException($"No hole of Ø{a.ReqNum("hole_diameter_mm"):0.##} mm in '{comp.Name2}'. Use find_entities (kind=face, surface=cylinder, component) to see the hole sizes.");
            }
            else throw new ToolException("Pass hole_face_ids, or component + hole_diameter_mm.");
            if (holes.Count > MaxHoles)
            {
                skipped.Add(new Dictionary<string, object> { ["holes"] = holes.Count - MaxHoles, ["why"] = $"more than {MaxHoles} in one call - call again for the rest" });
                // Holes past the cap are dropped in list order.
                holes = holes.Take(MaxHoles).ToList();
            }
            // No usable hole is returned as data with a hint, not as an error.
            if (holes.Count == 0) return ToolResult.Data(new Dictionary<string, object> { ["placed"] = new object[0], ["skipped"] = skipped, ["hint"] = "None of the faces is a hole - pass the holes' cylindrical face ids (find_entities kind=face surface=cylinder)." });

            var folder = Path.Combine(Files.ProjectFolder(ctx, true), "Fasteners");
            var material = a.Str("material", "AISI 304");
            var created = new List<string>();
            var placed = new List<object>();
            // The cylinders are gathered once for all holes, with bounds at 0.2 and 1.2 times the
            // largest hole diameter, and reused for every stack.
            var addCyl = holes.Max(h => h.Diameter);
            var added = HoleGeo.Cylinders(math, asm, U.M(addCyl) * 0.2, U.M(addCyl) * 1.2, new HashSet<string>());
            // Names of instances this call inserts; their cylinders are filtered out so a screw
            // placed at one hole is not read as material in a later hole's stack.
            // Case-insensitive.
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var c in holes)
            {
                // Label used in every row and skip reason for this hole.
                var desc = (c.Comp?.Name2 ?? "part") + " Ø" + FastenerStandards.Mm(c.Diameter);
                // Everything inserted for this hole, so the catch below can delete it if a later
                // step throws.
                var inserted = new List<Component2>();
                try
                {
                    // Entry is the open end facing "from"; without it, or without a flat seat face
                    // there, nothing can be seated and the hole is skipped.
                    var entry = HoleGeo.Entry(c, from);
                    if (entry == null) { skipped.Add(new Dictionary<string, object> { ["hole"] = desc, ["why"] = "no open end (a closed or blind-both-ends hole)" }); continue; }
                    if (entry.Seat == null) { skipped.Add(new Dictionary<string, object> { ["hole"] = desc, ["why"] = "its entry has no flat face to seat a head on (chamfer into a curved face) - pass the counterbore or the face side with 'from'" }); continue; }
                    // Spans are the coaxial holes behind the entry, in order, each with start S0
                    // and end S1 measured from the entry.
                    var spans = HoleGeo.Stack(math, c, entry, added.Where(x => !ours.Contains(x.Item1?.Name2 ?? "")).ToList());

                    // problem 2: the size from the hole
                    var pinned = c.Blind && spans.Count == 1;
                    // With an explicit size the second item marks the hole as tapped when it is
                    // narrower than the thread plus 0.03 mm: for M4, a Ø3.3 hole counts as tapped
                    // and a Ø4.5 hole as clearance.
                    var chosen = size != null ? (size, c.Diameter < size.D + 0.03)
                                              : FastenerStandards.FromHole(c.Diameter, pinned);
                    if (chosen == null) { skipped.Add(new Dictionary<string, object> { ["hole"] = desc, ["why"] = $"Ø{FastenerStandards.Mm(c.Diameter)} is no ISO metric tapped or clearance hole M1.6-M12 - pass size" }); continue; }
                    var thr = chosen.Value.Item1;
                    // The chosen screw type may not be made in every thread size; such holes are
                    // skipped.
                    if (!FastenerStandards.HeadsOf(want).ContainsKey(thr.Size)) { skipped.Add(new Dictionary<string, object> { ["hole"] = desc, ["why"] = $"{FastenerStandards.Standard(want)} has no {thr.Size}" }); continue; }

                    // problem 3: length from the stack, rounded to a standard length
                    var gi = spans.FindIndex(sp => sp.Hole.Diameter < thr.D + 0.03);
                    // A washer is requested but silently left out when its table has no entry for
                    // this size.
                    var plainW = a.Bool("washer", false) && FastenerStandards.PlainWasher.ContainsKey(thr.Size);
                    var wT = plainW ? FastenerStandards.PlainWasher[thr.Size].H : 0.0;   // the head sits on the washer
                    var nut = a.Str("nut", "auto");
                    // Auto puts a nut only when nothing is tapped and the last span goes through;
                    // tapped holes override this below.
                    var putNut = nut == "yes" || (nut == "auto" && gi < 0 && !spans[spans.Count - 1].Hole.Blind);
                    double grip, under;
                    // No limit unless the thread ends in a blind tapped hole.
                    var bottom = double.MaxValue;
                    var engage = a.Num("engagement_mm", 1.5 * thr.D);
                    // Grip is the material under the head before the thread starts, plus the
                    // washer. Example M5 (pitch 0.8), tapped span from 10 to 22 mm, blind, no
                    // washer: grip 10, bottom 10+12-1.6 = 20.4, engagement min(7.5, 10.4) = 7.5,
                    // needed length 17.5.
                    if (gi >= 0)   // into a tapped hole
                    {
                        var sp = spans[gi];
                        // S0 is clamped at zero so a tapped span that starts at the entry gives
                        // grip 0, not a negative value.
                        grip = Math.Max(0, sp.S0 * 1000) + wT;
                        var depth = (sp.S1 - sp.S0) * 1000;
                        // Two pitches are left free at the bottom of a blind tap, both as the
                        // length limit and as the cap on engagement.
                        if (sp.Hole.Blind) { bottom = grip + depth - 2 * thr.Pitch; engage = Math.Min(engage, depth - 2 * thr.Pitch); }
                        under = grip + engage;
                        // A tapped hole gets a nut only when asked for explicitly.
                        putNut = nut == "yes";
                    }
                    else           // clearance: through to the far material, or to the nut
                    {
                        // Grip runs to the end of the last span. With a nut the screw must pass
                        // the second washer and the nut's height and stick out two pitches: grip
                        // 8, nut height m, M4 pitch 0.7 gives 8 + m + 1.4.
                        grip = spans[spans.Count - 1].S1 * 1000 + wT;
                        under = putNut ? grip + wT + FastenerStandards.HexNut[thr.Size].M + 2 * thr.Pitch : grip + engage;
                    }
                    string note = null;
                    double len;
                    // A given length is used as is: neither rounded nor checked against a blind
                    // bottom.
                    if (a.Has("length_mm")) len = a.ReqNum("length_mm");
                    else
                    {
                        // The needed length is rounded to a standard length for this type and
                        // size; the note explains any adjustment.
                        len = FastenerStandards.StandardLength(want, thr.Size, under, out note);
                        // The small margin keeps a length equal to the limit from counting as too
                        // long through rounding error.
                        if (len > bottom + 0.000001d)   // problem 3 pt 1: never past the bottom - less engagement beats bottoming out
                        {
                            var shorter = FastenerStandards.StandardLengthDown(want, thr.Size, bottom);
                            // The shorter length is taken only if it still reaches past the grip;
                            // otherwise the longer one stays and the note warns.
                            if (shorter > grip) { len = shorter; note = "shortened to " + FastenerStandards.Mm(shorter) + " so it does not bottom out in the blind tapped hole"; }
                            else note = "the blind tapped hole is too short for a standard length - check the engagement";
                        }
                    }
                    // Returns the file path of this exact screw, making the part only when it is
                    // not in the folder yet; new file names go into "created".
                    var path = FastenerParts.Ensure(ctx, folder, "screw", want, thr, len, material, created);

                    // Insert point for the head side; the nut side uses the exit's centre instead.
                    var entryMm = entry.Center;
                    var row = new Dictionary<string, object>
                    {
                        ["hole"] = desc, ["size"] = thr.Size, ["fastener"] = FastenerParts.FileName("screw", want, thr.Size, len),
                        ["hole_kind"] = gi >= 0 ? "tapped" : "clearance", ["grip_mm"] = FastenerStandards.Mm(grip),
                        ["through"] = spans.Select(sp => sp.Hole.Comp?.Name2 + " Ø" + FastenerStandards.Mm(sp.Hole.Diameter) + " x " + FastenerStandards.Mm((sp.S1 - sp.S0) * 1000)).ToList()
                    };
                    if (note != null) row["length_note"] = note;

                    // Head mates the hole's entry face; optional washer under the head; nut at the far end.
                    var mates = new List<string>();
                    var insts = new List<string>();
                    Component2 underHead = null;
                    // The washer goes in first so the screw can seat on the washer's "Outer" plane
                    // rather than on the hole's face.
                    if (plainW)
                    {
                        var wpath = FastenerParts.Ensure(ctx, folder, "washer", want, thr, 0, material, created);
                        underHead = Insert(ctx, doc, asm, wpath, entryMm, entry.Outward);
                        inserted.Add(underHead); ours.Add(underHead.Name2); insts.Add(underHead.Name2);
                        mates.Add(Concentric(doc, asm, c.Face, underHead, FastenerStandards.PlainWasher[thr.Size].D1 / 2));
                        mates.Add(Seat(ctx, doc, asm, underHead, "Seat", () => Pick(doc, entry.Seat, false), entry.Outward));
                    }
                    // The screw is mated concentric by its shank radius, then seated either on the
                    // washer or directly on the entry's seat face.
                    var inst = Insert(ctx, doc, asm, path, entryMm, entry.Outward);
                    inserted.Add(inst); ours.Add(inst.Name2); insts.Add(inst.Name2);
                    mates.Add(Concentric(doc, asm, c.Face, inst, thr.D / 2));
                    mates.Add(underHead != null ? Seat(ctx, doc, asm, inst, "Seat", () => PickFeature(underHead, "Outer", false), entry.Outward)
                                                : Seat(ctx, doc, asm, inst, "Seat", () => Pick(doc, entry.Seat, false), entry.Outward));
                    // The nut needs an open far end with a flat face; otherwise the screw stays
                    // and the row says why.
                    if (putNut)
                    {
                        var last = spans[spans.Count - 1];
                        if (last.Exit == null || !last.Exit.Open || last.Exit.Seat == null)
                            row["nut"] = "not placed: the far end has no flat face to seat a nut on";
                        else
                        {
                            Component2 underNut = null;
                            if (plainW)
                            {
                                var wpath2 = FastenerParts.Ensure(ctx, folder, "washer", want, thr, 0, material, created);
                                // The nut-side washer is aligned with the exit's outward normal,
                                // pointing away from the material as the head-side one does.
                                underNut = Insert(ctx, doc, asm, wpath2, last.Exit.Center, last.Exit.Outward);
                                inserted.Add(underNut); ours.Add(underNut.Name2); insts.Add(underNut.Name2);
                                mates.Add(Concentric(doc, asm, last.Hole.Face, underNut, FastenerStandards.PlainWasher[thr.Size].D1 / 2));
                                mates.Add(Seat(ctx, doc, asm, underNut, "Seat", () => Pick(doc, last.Exit.Seat, false), last.Exit.Outward));
                            }
                            var npath = FastenerParts.Ensure(ctx, folder, "nut", want, thr, 0, material, created);
                            var ni = Insert(ctx, doc, asm, npath, last.Exit.Center, last.Exit.Outward);
                            inserted.Add(ni); ours.Add(ni.Name2); insts.Add(ni.Name2);
                            mates.Add(Concentric(doc, asm, last.Hole.Face, ni, thr.D / 2));
                            mates.Add(underNut != null ? Seat(ctx, doc, asm, ni, "Seat", () => PickFeature(underNut, "Outer", false), last.Exit.Outward)
                                                       : Seat(ctx, doc, asm, ni, "Seat", () => Pick(doc, last.Exit.Seat, false), last.Exit.Outward));
                            row["nut"] = FastenerParts.FileName("nut", want, thr.Size, 0);
                        }
                    }
                    row["instances"] = insts;
                    // Mates that produced no name are dropped from the list.
                    row["mates"] = mates.Where(m => m != null).ToList();
                    placed.Add(row);
                }
                catch (ToolException ex)
                {
                    // Parts already inserted for this hole are removed with their mates.
                    if (inserted.Count > 0)
                    {
                        doc.ClearSelection2(true);
                        foreach (var ic in inserted) ic.Select4(true, null, false);
                        doc.Extension.DeleteSelection2(0);
                        doc.ClearSelection2(true);
                    }
                    skipped.Add(new Dictionary<string, object> { ["hole"] = desc, ["why"] = ex.Message });
                }
            }

            // One rebuild after all holes so the mates solve together.
            asm.EditRebuild();
            var result = new Dictionary<string, object> { ["placed"] = placed, ["count"] = placed.Count };
            // Only parts made by this call are listed, with their full paths.
            if (created.Count > 0) result["new_fastener_parts"] = created.Select(m => Path.Combine(folder, m)).ToList();
            if (skipped.Count > 0) result["skipped"] = skipped;
            // The Toolbox note is added whenever Toolbox is found, and mentions the substitution
            // only when use_toolbox was asked for.
            if (toolbox != null) result["toolbox"] = $"SOLIDWORKS Toolbox is installed ({toolbox}), but its parts and Smart Fasteners cannot be inserted through the API - " + (a.Bool("use_toolbox", false) ? "SydaVik's own ISO parts were used instead. " : "") + "To use Toolbox parts, the engineer drags them from the Design Library.";
            else if (a.Bool("use_toolbox", false)) result["toolbox"] = "SOLIDWORKS Toolbox is not set up on this machine; SydaVik's own ISO parts were used.";
            // The result is passed through Rebuild.Report before returning.
            return ToolResult.Data(Rebuild.Report(doc, result));
        }

        /// <summary>Toolbox installed: its folder from the user preference, else null.</summary>
        private static string ToolboxFolder(ToolContext ctx)
        {
            // Gives a folder only when the preference is set and the directory exists; any API
            // exception counts as no Toolbox.
            try { var p = ctx.App.GetUserPreferenceStringValue(52); return !string.IsNullOrWhiteSpace(p) && Directory.Exists(p) ? p : null; }
            catch { return null; }
        }

        /// <summary>The fasteners already in the assembly, by size (SydaVik's own + Toolbox).</summary>
        private static ToolResult List(ModelDoc2 doc, AssemblyDoc asm, string toolbox)
        {
            // One row per file and configuration, case-insensitive, so two configurations of the
            // same fastener file count separately.
            var rows = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var comp in Asm.Components(asm, false))
            {
                // Components whose model is not loaded return something that is not a ModelDoc2
                // and are skipped.
                dynamic m = comp.GetModelDoc2();
                if (!(m is ModelDoc2 part)) continue;
                string prop(string n)
                {
                    // The empty configuration name reads the file-level custom properties; the
                    // resolved value is returned, and any failure gives null.
                    try { part.Extension.CustomPropertyManager[""].Get6(n, false, out string val, out string resolved, out bool wasResolved, out bool link); return resolved; }
                    catch { return null; }
                }
                var mine = prop("SydaVik_Fastener");
                // A nonzero ToolboxPartType marks a Toolbox part; parts that throw here count as
                // non-Toolbox.
                int tb = 0; try { tb = part.Extension.ToolboxPartType; } catch { }
                // A part counts as a fastener only if it carries the marker property or is a
                // Toolbox part.
                if (string.IsNullOrEmpty(mine) && tb == 0) continue;
                var key = (comp.GetPathName() ?? "") + "|" + comp.ReferencedConfiguration;
                if (!rows.TryGetValue(key, out var r))
                {
                    r = new Dictionary<string, object>
                    {
                        ["file"] = Path.GetFileName(comp.GetPathName() ?? ""), ["description"] = prop("Description") ?? "",
                        ["size"] = prop("Size") ?? "", ["source"] = tb != 0 ? "toolbox" : "sydavik", ["count"] = 0, ["instances"] = new List<string>()
                    };
                    if (!string.IsNullOrEmpty(comp.ReferencedConfiguration)) r["configuration"] = comp.ReferencedConfiguration;
                    rows[key] = r;
                }
                // Counts instances and keeps their names under the shared row.
                r["count"] = (int)r["count"] + 1;
                ((List<string>)r["instances"]).Add(comp.Name2);
            }
            var o = new Dictionary<string, object> { ["fasteners"] = rows.Values.ToList(), ["kinds"] = rows.Count };
            if (toolbox != null) o["toolbox_folder"] = toolbox;
            return ToolResult.Data(o);
        }

        // ---------- inserting one positioned instance, with its mates ----------

        /// <summary>
        /// Inserts the part at the prototype's orientation and moves it with its transform: the axis lands on
        /// <paramref name="up"/> and the entry on the insert point <paramref name="at"/>.
        /// </summary>
        private static Component2 Insert(ToolContext ctx, ModelDoc2 doc, AssemblyDoc asm, string path, double[] at, double[] up)
        {
            // The part is opened first and the assembly made active again, so AddComponent5 runs
            // in the assembly with the part loaded.
            Files.Open(ctx.App, path, false);
            Files.Activate(ctx.App, doc);
            var comp = asm.AddComponent5(path, 0, "", false, "", at[0], at[1], at[2])
                       ?? throw new ToolException("SOLIDWORKS could not insert " + Path.GetFileName(path) + ".");
            // Without a direction the part keeps the orientation it was inserted with.
            if (up != null) Orient(ctx, comp, at, up);
            return comp;
        }

        /// <summary>Moves an inserted part: its axis (+Y) on <paramref name="up"/>, its insert point on <paramref name="at"/>.</summary>
        private static void Orient(ToolContext ctx, Component2 comp, double[] at, double[] up)
        {
            // Builds a right-handed frame u, w, v with w the target for the part's +Y and moves
            // the part there in one transform.
            var math = (MathUtility)ctx.App.GetMathUtility();
            var w = HoleGeo.Unit(up);                                   // the part's +Y, in assembly space
            // The seed axis is kept away from w so the projection below never collapses to zero
            // length.
            var seed = Math.Abs(w[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 0, 1 };
            var d = HoleGeo.Dot(seed, w);
            // Removing the seed's component along w leaves a unit vector across it. Example: w =
            // (0,1,0), seed (1,0,0), d = 0, u = (1,0,0), v = u × w = (0,0,1).
            var u = HoleGeo.Unit(seed.Select((x, i) => x - d * w[i]).ToArray());   // a direction across it
            var v = new[] { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
            // either layout of the rotation; keep the one that turns the part's +Y onto w
            foreach (var flip in new[] { true, false })
            {
                // The transform array is 9 rotation values, 3 translation, scale 1 and 3 unused;
                // the two layouts are the matrix and its transpose. Whichever maps +Y onto w
                // within 0.99 is kept; if neither does, the second stays applied.
                var rot = flip ? new[] { u[0], u[1], u[2], w[0], w[1], w[2], v[0], v[1], v[2] }
                               : new[] { u[0], w[0], v[0], u[1], w[1], v[1], u[2], w[2], v[2] };
                comp.Transform2 = (MathTransform)math.CreateTransform(rot.Concat(new[] { at[0], at[1], at[2], 1.0, 0, 0, 0 }).ToArray());
                if (HoleGeo.Dot(HoleGeo.DirToAsm(math, comp, new[] { 0, 1.0, 0 }), w) > 0.99) return;
            }
        }

        private static void Pick(ModelDoc2 doc, Face2 face, bool append)
        {
            // Mark 1 is the mark the mate calls use for their selected entities.
            var data = ((SelectionMgr)doc.SelectionManager).CreateSelectData();
            data.Mark = 1;
            // append false clears whatever was selected before.
            if (!((Entity)face).Select4(append, data)) throw new ToolException("Could not select the hole's seat face.");
        }

        /// <summary>Selects a named feature of an inserted part (its 'Seat' or 'Outer' plane) for a mate.</summary>
        private static void PickFeature(Component2 comp, string name, bool append)
        {
            // Fastener parts need named "Seat" and "Outer" features for mating; parts without them
            // fail here with a hint.
            var f = (Feature)comp.FeatureByName(name) ?? throw new ToolException($"'{name}' was not found in {comp.Name2} (an older fastener part? delete it from the Fasteners folder to remake it).");
            if (!f.Select2(append, 1)) throw new ToolException($"Could not select '{name}' of {comp.Name2}.");
        }

        /// <summary>The cylinder of a fastener part (its shaft or tap drill, by radius in mm).</summary>
        private static Face2 CylinderOf(Component2 comp, double radiusMm)
        {
            // Returns the first cylinder whose radius matches within 0.000001 in the cylinder's
            // own units, or null.
            var want = U.M(radiusMm);
            foreach (var body in (comp.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[] ?? new object[0]).OfType<Body2>())
            foreach (var face in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
            {
                var s = (Surface)face.GetSurface();
                if (s.IsCylinder() && Math.Abs(U.Arr(s.CylinderParams)[6] - want) < 0.000001) return face;
            }
            return null;
        }

        private static string AddMate(ModelDoc2 doc, AssemblyDoc asm, int type, int align, bool lockRotation, string name)
        {
            int err = 0;
            // Mates whatever is selected at this point, so callers must select both entities
            // first.
            var m = asm.AddMate5(type, align, false, 0, 0, 0, 1.0, 1.0, 0, 0, 0, false, lockRotation, 0, out err);
            // The selection is cleared whether or not the mate was made, so the next mate starts
            // from nothing.
            doc.ClearSelection2(true);
            // The error code is shown by its enum name.
            if (m == null) throw new ToolException($"The {name} mate failed ({(swAddMateError_e)err}).");
            return ((Feature)m).Name;
        }

        /// <summary>Concentric to the hole, by the part's cylinder of radius <paramref name="radiusMm"/>.</summary>
        private static string Concentric(ModelDoc2 doc, AssemblyDoc asm, Face2 hole, Component2 comp, double radiusMm)
        {
            var cyl = CylinderOf(comp, radiusMm);
            if (cyl == null) throw new ToolException($"{comp.Name2} has no Ø{FastenerStandards.Mm(radiusMm * 2)} face to mate.");
            doc.ClearSelection2(true);
            // The hole face is selected fresh, then the part's cylinder is appended, both with
            // mark 1. Closest alignment is used and rotation is locked.
            Pick(doc, hole, false);
            var data = ((SelectionMgr)doc.SelectionManager).CreateSelectData();
            data.Mark = 1;
            if (!((Entity)cyl).Select4(true, data)) throw new ToolException($"Could not select the cylinder of {comp.Name2}.");
            return AddMate(doc, asm, (int)swMateType_e.swMateCONCENTRIC, (int)swMateAlign_e.swMateAlignCLOSEST, true, "concentric");
        }

        /// <summary>Planes coincident, head outwards of the material: tries the ALIGNED alignment and flips to ANTI_ALIGNED when it comes out inverted.</summary>
        private static string Seat(ToolContext ctx, ModelDoc2 doc, AssemblyDoc asm, Component2 comp, string plane, Action selectTarget, double[] outward)
        {
            // Returns the name of a coincident mate that leaves the part's +Y pointing along the
            // outward normal.
            var math = (MathUtility)ctx.App.GetMathUtility();
            string made = null, lastErr = null;
            foreach (var align in new[] { (int)swMateAlign_e.swMateAlignALIGNED, (int)swMateAlign_e.swMateAlignANTI_ALIGNED })
            {
                doc.ClearSelection2(true);
                selectTarget();
                PickFeature(comp, plane, true);
                // A failed add keeps its message and tries the other alignment.
                try { made = AddMate(doc, asm, (int)swMateType_e.swMateCOINCIDENT, align, false, "seat"); }
                catch (ToolException ex) { lastErr = ex.Message; continue; }
                // Rebuilt before the check so the part's transform reflects the new mate.
                asm.EditRebuild();
                // A positive dot product means the head faces out of the material.
                if (HoleGeo.Dot(HoleGeo.DirToAsm(math, comp, new[] { 0, 1.0, 0 }), outward) > 0) return made;
                var f = Tree.ByName(doc, made);
                // When the mate feature cannot be found by name it is kept as made, without the
                // orientation retry.
                if (f == null) return made;
                doc.ClearSelection2(true);
                f.Select2(false, 0);
                // The inverted mate is deleted before trying the other alignment.
                doc.Extension.DeleteSelection2(0);
            }
            // Reached when neither alignment both mated and came out head-up; the last mate error,
            // if any, is included.
            throw new ToolException($"{comp.Name2} could not be seated with its head out of the material" + (lastErr != null ? $" ({lastErr})" : "") + ".");
        }
    }
}
