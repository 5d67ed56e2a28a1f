/*
 * Runs body-level and direct face edits on the active part, with one branch of Execute for each
 * action. Each branch resolves its inputs: body names go through Named and All, and faces go
 * through Feat.Faces. It then selects them through the document's SelectionMgr and calls one
 * FeatureManager or ModelDoc2 insert method. Success is judged by whether the name of the
 * document's last feature changed, not by the API's return value. TryMarks repeats the
 * select-then-insert pair with marks 1 and then 0. Each result is built by Feat.Finish, with extra
 * keys such as bodies_now or saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Bodies and direct edits in part files: list bodies, split / move / copy / delete / save bodies and
    // edit individual faces (offset, translate, delete with patch).

    internal sealed class BodiesTool : SwTool
    {
        public override string Name { get { return "bodies"; } }
        public override string Description { get { return "Bodies and direct edits in the active PART (also imported STEP geometry with no history). 'list': solid and surface bodies with volume/area. 'split': cut bodies with a plane, planar face or sketch (tool), optionally saving the pieces as parts. 'move_copy': translate/rotate bodies, optionally as copies. 'delete_keep': delete the named bodies (keep=true: keep only them). 'save_bodies': each body to its own part file (for a weldment or a multibody-to-assembly flow). 'move_face': offset faces by a distance (a hole bigger, a wall thicker) or translate them along an edge/axis direction. 'delete_face': delete faces and patch the gap (removes a fillet, a logo, a small hole from an import). 'thicken': a surface body to a solid. 'knit': surfaces to one (try_solid closes it). 'offset_surface': a surface at a distance from faces. Bodies by name (from 'list'), faces by face_ids / the 'faces' selector."; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // The action values listed here must match the case labels in Execute; any other
                // string reaches the default branch and throws.
                return S.Obj(new[] { "action" },
                    S.P("action", S.Str("What to do.", "list", "split", "move_copy", "delete_keep", "save_bodies", "move_face", "delete_face", "thicken", "knit", "offset_surface")),
                    S.P("bodies", S.Arr(S.Str("Body name"), "Bodies (names from 'list').")),
                    S.P("tool", S.Str("split: the cutting plane (front/top/right or a plane name), sketch name, or planar face id.")),
                    S.P("files", S.Arr(S.Str("File"), "split / save_bodies: a part file per resulting body, in order (names in the project folder or full paths; '' = not saved).")),
                    S.P("consume", S.Bool("save_bodies: remove the saved bodies from this part (default false).")),
                    S.P("translate_mm", S.Vec3("move_copy: translation [x,y,z].")),
                    S.P("rotate_point_mm", S.Vec3("move_copy: centre of rotation [x,y,z] (default origin).")),
                    S.P("rotate_deg", S.Vec3("move_copy: rotation about X, Y, Z (degrees).")),
                    S.P("copy", S.Bool("move_copy: copy instead of move.")),
                    S.P("copies", S.Int("move_copy: number of copies (default 1).")),
                    S.P("keep", S.Bool("delete_keep: true = keep only the named bodies, false (default) = delete them.")),
                    S.P("face_ids", S.Arr(S.Str("Face id"), "Faces for move_face / delete_face / thicken / knit / offset_surface.")),
                    Feat.FaceSelector,
                    S.P("distance_mm", S.Num("move_face / thicken / offset_surface: distance (move_face offset: positive grows the solid).")),
                    S.P("move", S.Str("move_face: offset (along each face's normal, default) or translate (along direction).", "offset", "translate")),
                    S.P("direction", S.Str("move_face translate: an edge id, axis or plane name giving the direction.")),
                    S.P("reverse", S.Bool("Flip the direction.")),
                    S.P("fill", S.Str("delete_face: what fills the gap (default patch).", "patch", "fill", "none")),
                    S.P("side", S.Str("thicken: side one / two / both.", "one", "two", "both")),
                    S.P("try_solid", S.Bool("knit: make a solid when the surfaces close a volume.")),
                    S.P("tolerance_mm", S.Num("knit: gap tolerance (default 0.0025).")),
                    S.P("name", S.Str("Name for the new feature.")));
            }
        }

        // 'list' only reads.
        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Every action other than 'list' is rated Modify, including a missing or unknown
            // action.
            return a.Str("action") == "list" ? ToolRisk.Read : ToolRisk.Modify;
        }

        // All bodies of the active part (solids, then surfaces).
        private static List<Body2> All(PartDoc part)
        {
            // Solids are collected before sheet (surface) bodies, so body order in 'list' and in
            // error messages follows that grouping.
            var all = new List<Body2>();
            foreach (swBodyType_e t in new[] { swBodyType_e.swSolidBody, swBodyType_e.swSheetBody })
            {
                // False is passed for the visible-only flag, so hidden bodies are included; a null
                // result for a type with no bodies becomes an empty array.
                all.AddRange((part.GetBodies2((int)t, false) as object[] ?? new object[0]).OfType<Body2>());
            }
            return all;
        }

        // Resolve the 'bodies' names.
        private static List<Body2> Named(PartDoc part, Args a, bool required = true)
        {
            var all = All(part);
            List<string> names = a.StrList("bodies");
            // When required is false, an empty 'bodies' list simply yields an empty result, which
            // thicken and knit rely on.
            if (names.Count == 0 && required)
            {
                throw new ToolException("Give bodies (names from bodies list). Bodies: " + string.Join(", ", all.Select(b => b.Name)));
            }
            return names.Select(n =>
            {
                // Names are matched case-insensitively and the first match wins; a name given
                // twice yields the same body twice.
                var body = all.FirstOrDefault(b => string.Equals(b.Name, n, StringComparison.OrdinalIgnoreCase));
                if (body == null)
                {
                    throw new ToolException("Body '" + n + "' not found. Bodies: " + string.Join(", ", all.Select(b => b.Name)));
                }
                return body;
            }).ToList();
        }

        // Select bodies with mark.
        private static void SelectBodies(ModelDoc2 doc, IEnumerable<Body2> bodies, int mark)
        {
            var sel = (SelectionMgr)doc.SelectionManager;
            bool first = true;
            foreach (var b in bodies)
            {
                var data = sel.CreateSelectData();
                data.Mark = mark;
                // The first body replaces the current selection and each later one is appended, so
                // the call leaves exactly these bodies selected unless one fails and throws.
                if (!b.Select2(!first, data))
                {
                    throw new ToolException("Could not select body '" + b.Name + "'.");
                }
                first = false;
            }
        }

        // Select faces with the same mark (face ops may need a reference axis / direction next).
        private static void SelectFaces(ModelDoc2 doc, IEnumerable<Face2> faces, int mark, bool append = false)
        {
            var sel = (SelectionMgr)doc.SelectionManager;
            // With append true, the first face is added to a selection already made, for example
            // the bodies picked just before in thicken and knit.
            bool first = !append;
            foreach (var f in faces)
            {
                var data = sel.CreateSelectData();
                data.Mark = mark;
                if (!((Entity)f).Select4(!first, data))
                {
                    throw new ToolException("Could not select a face.");
                }
                first = false;
            }
        }

        // Insert with marks 1 then 0 (the reference axis / direction vs the faces in the face-op environment).
        private static Feature TryMarks(ModelDoc2 doc, Action<int> select, Func<Feature> make, string what)
        {
            // The name of the last feature before the attempt is the baseline; a feature only
            // counts as created if the last feature afterwards has a different name.
            string last = Feat.Last(doc) == null ? null : Feat.Last(doc).Name;
            // The same selection and insert are tried with mark 1 and then with mark 0, because
            // the face-op environment may expect either mark for the main entities. The selection
            // is cleared before and after each try.
            foreach (int m in new[] { 1, 0 })
            {
                doc.ClearSelection2(true);
                select(m);
                // Insert calls that return nothing, such as the delete-face lambda returning null,
                // fall back to whatever feature is now last in the tree.
                Feature created = make() ?? Feat.Last(doc);
                doc.ClearSelection2(true);
                if (created != null && created.Name != last)
                {
                    return created;
                }
            }
            // Reached only when neither mark produced a new last feature.
            throw new ToolException(what + " failed - check the inputs.");
        }

        // Part file path for split/save output (in the project folder by default).
        private static string FullPath(ToolContext ctx, string file)
        {
            // A blank entry stays blank and means 'do not save this piece'; split and save_bodies
            // both rely on the empty-string convention.
            if (string.IsNullOrWhiteSpace(file))
            {
                return "";
            }
            if (!file.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase))
            {
                file += ".SLDPRT";
            }
            // For example, 'bracket' becomes bracket.SLDPRT inside the project folder, while
            // 'C:\x\a.sldprt' keeps its path and its extension because the check ignores case.
            return Path.IsPathRooted(file) ? file : Path.Combine(Files.ProjectFolder(ctx, true), file);
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var part = ctx.Part;
            var fm = doc.FeatureManager;
            string action = a.ReqStr("action");

            switch (action)
            {
                case "list":
                {
                    // Solid and surface bodies with volume/area.
                    var bodies = All(part).Select(b =>
                    {
                        var info = new Dictionary<string, object>
                        {
                            { "name", b.Name },
                            { "kind", ((IBody2)b).GetType() == (int)swBodyType_e.swSolidBody ? "solid" : "surface" },
                            { "faces", (b.GetFaces() as object[] == null ? 0 : ((object[])b.GetFaces()).Length) }
                        };
                        // Mass property failures are swallowed, so a body still appears with only
                        // name, kind and faces when they cannot be read.
                        try
                        {
                            // Density 1 is passed; the array is read as centre of mass in elements
                            // 0 to 2 and volume in element 3, and the length check guards those
                            // indices.
                            dynamic mp = U.Arr(b.GetMassProperties(1d));
                            if (mp != null && mp.Length > 4)
                            {
                                if (((IBody2)b).GetType() == (int)swBodyType_e.swSolidBody)
                                {
                                    // Volume comes back in cubic metres: 0.000125 m³ times 1e9
                                    // gives 125000 mm³. Only solids report it.
                                    info["volume_mm3"] = U.R((double)mp[3] * 1e9, 1); // m3 -> mm3
                                }
                                // Area is summed over the body's faces rather than taken from the
                                // mass properties, and converted from m² with a factor of 1e6.
                                info["area_mm2"] = U.R((b.GetFaces() as object[] ?? new object[0]).OfType<Face2>().Sum(x => x.GetArea()) * 1e6, 1);
                                info["centre_mm"] = new object[] { U.Mm((double)mp[0]), U.Mm((double)mp[1]), U.Mm((double)mp[2]) };
                            }
                        }
                        catch { }
                        return (object)info;
                    }).ToList();
                    return ToolResult.Data(new Dictionary<string, object> { { "count", bodies.Count }, { "bodies", bodies } });
                }

                case "split":
                {
                    doc.ClearSelection2(true);
                    string tool = a.ReqStr("tool"); // cut plane / sketch / face
                    Feat.SelectRef(ctx, doc, tool);
                    // The pre-split preview returns the pieces the tool would produce; fewer than
                    // two means the tool does not divide any body.
                    var before = (fm.PreSplitBody2() as object[] ?? new object[0]).OfType<Body2>().ToList();
                    if (before.Count < 2)
                    {
                        doc.ClearSelection2(true);
                        throw new ToolException("'" + tool + "' does not cut any body into pieces.");
                    }
                    var files = a.StrList("files").Select(f => FullPath(ctx, f)).ToList();
                    // The file names pair with preview pieces by index. With 3 pieces and files
                    // ['a'], saveAs becomes [full path of a.SLDPRT, '', ''], and extra file names
                    // are ignored.
                    string[] saveAs = before.Select((p, i) => i < files.Count ? files[i] : "").ToArray();
                    string last = Feat.Last(doc) == null ? null : Feat.Last(doc).Name;
                    try
                    {
                        // Exceptions are swallowed here; whether the split happened is decided
                        // afterwards by comparing the last feature name.
                        fm.PostSplitBody2(before.ToArray(), false, null, saveAs, ""); // do the split (and save the parts if files given)
                    }
                    catch
                    {
                        // try the older overload below
                    }
                    // If the first overload left the tree unchanged, a fresh selection and preview
                    // are made before calling the older overload. The pieces array passed must
                    // come from this new preview, not from the earlier one.
                    if ((Feat.Last(doc) == null ? null : Feat.Last(doc).Name) == last)
                    {
                        // retry the other overload with its own fresh preview
                        doc.ClearSelection2(true);
                        Feat.SelectRef(ctx, doc, tool);
                        Body2[] pieces = (fm.PreSplitBody2() as object[] ?? new object[0]).OfType<Body2>().ToArray();
                        try
                        {
                            fm.PostSplitBody(pieces, false, null, saveAs);
                        }
                        catch
                        {
                        }
                    }
                    doc.ClearSelection2(true);
                    Feature feat = Feat.Last(doc);
                    // Neither overload added a feature, so the error points to a cursor-driven
                    // alternative with the same tool name.
                    if (feat == null || feat.Name == last)
                    {
                        throw new ToolException("SOLIDWORKS 2022 did not make the split through its API (PreSplitBody2/PostSplitBody tried, rig 2026-10-29) - do it with the cursor: sw_command recipe=split_body tool='" + tool + "'.");
                    }
                    var data = Feat.Finish(doc, feat, a);
                    // This reports the piece count from the first preview.
                    data["pieces"] = before.Count;
                    data["bodies_now"] = All(part).Select(b => b.Name).ToList();
                    if (saveAs.Any(p => p.Length > 0))
                    {
                        data["saved"] = saveAs.Where(p => p.Length > 0).ToList();
                    }
                    return ToolResult.Data(data);
                }

                case "move_copy":
                {
                    var bodies = Named(part, a);
                    // Each vector defaults to [0,0,0], so a bare move_copy with only bodies gives
                    // a zero move.
                    double[] t = a.Vec("translate_mm", new double[3]), p = a.Vec("rotate_point_mm", new double[3]), rot = a.Vec("rotate_deg", new double[3]);
                    if (t.Length != 3 || p.Length != 3 || rot.Length != 3)
                    {
                        throw new ToolException("translate_mm, rotate_point_mm and rotate_deg are [x,y,z].");
                    }
                    bool copy = a.Bool("copy", false);
                    // The copy count is forced to at least 1 and only used when copying; copies=0
                    // with copy=true gives 1 copy, and a plain move always passes 1.
                    Feature feat = TryMarks(doc, m => SelectBodies(doc, bodies, m), () => fm.InsertMoveCopyBody2(U.M(t[0]), U.M(t[1]), U.M(t[2]), 0, U.M(p[0]), U.M(p[1]), U.M(p[2]), U.Rad(rot[0]), U.Rad(rot[1]), U.Rad(rot[2]), copy, copy ? Math.Max(1, a.Int("copies", 1)) : 1), "Move/copy body");
                    var data = Feat.Finish(doc, feat, a);
                    data["bodies_now"] = All(part).Select(b => b.Name).ToList();
                    return ToolResult.Data(data);
                }

                case "delete_keep":
                {
                    var bodies = Named(part, a);
                    bool keep = a.Bool("keep", false);
                    // With keep true, the named bodies are the ones that survive and all others
                    // are removed.
                    Feature feat = TryMarks(doc, m => SelectBodies(doc, bodies, m), () => fm.InsertDeleteBody2(keep), keep ? "Keep bodies" : "Delete bodies");
                    var data = Feat.Finish(doc, feat, a);
                    data["bodies_now"] = All(part).Select(b => b.Name).ToList();
                    return ToolResult.Data(data);
                }

                case "save_bodies":
                {
                    var bodies = Named(part, a);
                    var files = a.StrList("files").Select(f => FullPath(ctx, f)).ToList();
                    // Files must pair one-to-one with the bodies in the same order; a blank entry,
                    // which FullPath returns for empty input, rejects the whole request.
                    if (files.Count != bodies.Count || files.Any(f => f.Length == 0))
                    {
                        throw new ToolException("Give one file per body (files, same order as bodies).");
                    }
                    // Any existing target file stops the action before anything in the part is
                    // changed.
                    string existing = files.FirstOrDefault(File.Exists);
                    if (existing != null)
                    {
                        throw new ToolException("'" + existing + "' exists already. Choose other file names.");
                    }
                    string last = Feat.Last(doc) == null ? null : Feat.Last(doc).Name;
                    doc.ClearSelection2(true);
                    fm.CreateSaveBodyFeature(bodies.ToArray(), files.ToArray(), "", a.Bool("consume", false), true);
                    Feature feat = Feat.Last(doc);
                    // Success needs both a new last feature and every target file present on disk
                    // afterwards.
                    if (feat == null || feat.Name == last || !files.All(File.Exists))
                    {
                        throw new ToolException("Save bodies failed (save this part first, then retry).");
                    }
                    var data = Feat.Finish(doc, feat, a);
                    data["saved"] = files;
                    return ToolResult.Data(data);
                }

                case "move_face":
                {
                    var faces = Feat.Faces(ctx, doc, a, required: true);
                    double dist = U.M(a.ReqNum("distance_mm"));
                    bool translate = a.Str("move", "offset") == "translate";
                    // For an offset, a negative distance is turned into a flipped direction with a
                    // positive magnitude. For example, -2 mm with reverse false gives reverse true
                    // and 2 mm; reverse true with -2 mm cancels back to false.
                    bool reverse = a.Bool("reverse", false) ^ (!translate && dist < 0);
                    int type = translate ? 1 : 0; // offset faces / translate faces
                    if (translate && !a.Has("direction"))
                    {
                        throw new ToolException("move_face translate needs a direction (an edge id, axis or plane name).");
                    }
                    Feature feat = TryMarks(doc,
                        m =>
                        {
                            SelectFaces(doc, faces, m);
                            if (translate)
                            {
                                // The direction reference is appended after the faces with mark 2,
                                // so it stays apart from the faces whichever mark TryMarks is
                                // trying.
                                Feat.SelectRef(ctx, doc, a.Str("direction"), append: true, mark: 2);
                            }
                        },
                        () => fm.InsertMoveFace3(type, reverse, 0, Math.Abs(dist), null, null, 0, 0), "Move face");
                    return ToolResult.Data(Feat.Finish(doc, feat, a));
                }

                case "delete_face":
                {
                    var faces = Feat.Faces(ctx, doc, a, required: true);
                    string fill = a.Str("fill", "patch");
                    // 'none' maps to 0 and 'fill' to 2; 'patch' and any other string fall through
                    // to 1.
                    int option = fill == "none" ? 0 : (fill == "fill" ? 2 : 1); // 1 patch / 2 fill
                    // InsertDeleteFace2 gives no feature back, so the lambda returns null and
                    // TryMarks finds the result as the new last feature.
                    Feature feat = TryMarks(doc, m => SelectFaces(doc, faces, m), () => { doc.InsertDeleteFace2(option); return null; }, "Delete face");
                    var data = Feat.Finish(doc, feat, a);
                    if (fill == "none")
                    {
                        data["note"] = "The faces were removed without patching: the solid became a surface body.";
                    }
                    return ToolResult.Data(data);
                }

                case "thicken":
                {
                    var faces = Feat.Faces(ctx, doc, a, required: false);
                    var bodies = Named(part, a, required: false);
                    // Either bodies or faces is enough; when both are given, the faces are
                    // appended after the bodies in the same selection.
                    if (faces.Count == 0 && bodies.Count == 0)
                    {
                        throw new ToolException("Give the surface body (bodies) or its faces (face_ids).");
                    }
                    // 'two' maps to 1 and 'both' to 2; 'one' or any other value gives 0.
                    int side = a.Str("side", "one") == "two" ? 1 : (a.Str("side", "one") == "both" ? 2 : 0);
                    Feature feat = TryMarks(doc, m =>
                    {
                        if (bodies.Count > 0)
                        {
                            SelectBodies(doc, bodies, m);
                        }
                        if (faces.Count > 0)
                        {
                            SelectFaces(doc, faces, m, append: bodies.Count > 0);
                        }
                    }, () => fm.FeatureBossThicken(U.M(a.ReqNum("distance_mm")), side, 0, false, true, false, true), "Thicken");
                    return ToolResult.Data(Feat.Finish(doc, feat, a));
                }

                case "knit":
                {
                    var faces = Feat.Faces(ctx, doc, a, required: false);
                    var bodies = Named(part, a, required: false);
                    // This rejects the request only when no bodies are named and fewer than two
                    // faces are given. A single named body passes, but one face alone does not.
                    if (faces.Count + bodies.Count < 2 && bodies.Count == 0)
                    {
                        throw new ToolException("Give the surfaces to knit (bodies and/or face_ids).");
                    }
                    // The tolerance defaults to 0.0025 mm when tolerance_mm is absent.
                    double tol = U.M(a.Num("tolerance_mm", 0.0025));
                    // The body count is taken before knitting so that a join can be detected: two
                    // surfaces knitted into one lower the count by one, for example from 3 to 2.
                    int before = All(part).Count;
                    Feature feat = TryMarks(doc, m =>
                    {
                        if (bodies.Count > 0)
                        {
                            SelectBodies(doc, bodies, m);
                        }
                        if (faces.Count > 0)
                        {
                            SelectFaces(doc, faces, m, append: bodies.Count > 0);
                        }
                    }, () => fm.InsertSewRefSurface(false, a.Bool("try_solid", false), true, tol, 0), "Knit");
                    var data = Feat.Finish(doc, feat, a);
                    data["bodies_now"] = All(part).Select(b => b.Name).ToList();
                    // An unchanged or higher body count means the feature was created without
                    // merging anything, so a warning is added instead of an error.
                    if (All(part).Count >= before)
                    {
                        data["warning"] = "No surfaces were joined - their edges do not meet within the tolerance (move them together, extend them, or raise tolerance_mm).";
                    }
                    return ToolResult.Data(data);
                }

                case "offset_surface":
                {
                    var faces = Feat.Faces(ctx, doc, a, required: true);
                    // reverse flips the side of the faces on which the offset surface is built;
                    // the distance is read only when the insert runs.
                    Feature feat = TryMarks(doc, m => SelectFaces(doc, faces, m), () => { doc.InsertOffsetSurface(U.M(a.ReqNum("distance_mm")), a.Bool("reverse", false)); return null; }, "Offset surface");
                    return ToolResult.Data(Feat.Finish(doc, feat, a));
                }

                default:
                    // Actions outside the listed set, including misspelt ones, end here after no
                    // change to the part.
                    throw new ToolException("Unknown action.");
            }
        }
    }
}
