/*
 * Edits a part in place inside the active assembly and manages the links that in-context design
 * leaves between parts. InContext holds stateless helpers that read the current edit target: which
 * component is being edited, its document, its origin point, its planes and a status summary.
 * InContextTool dispatches on "action" and relies on that shared SOLIDWORKS edit state. new_part
 * and edit_part enter part editing, and convert_edges needs it. edit_assembly, lock/unlock/break
 * and save_external return to the assembly before they act. Callers are expected to run new_part
 * or edit_part first, then sketch and feature tools, then edit_assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Multi-body / top-down design: build a part WHILE OTHERS ARE IN CONTEXT - a cap that
    // follows the base's shape, a gasket cut from a flange face, a part that reuses another
    // part's faces. In SOLIDWORKS this means editing a component in the context of the
    // assembly: new sketches/features inside that component can take their plane from any
    // face of any component and their geometry from any edge/face of any component, as
    // EXTERNAL references that the rebuild resolves.
    internal static class InContext
    {
        // ---- model side ---------------------------------------------------

        // The component being edited in place (null when editing the assembly itself).
        public static Component2 Edited(ModelDoc2 doc)
        {
            // Parts and drawings give null here, so every helper below treats a non-assembly
            // document the same as "not editing a component".
            AssemblyDoc a = doc as AssemblyDoc;
            if (a == null) return null;
            // Any COM exception from the edit-state queries also yields null, so callers cannot
            // tell "not editing" apart from "query failed".
            try
            {
                if (doc.IsEditingSelf()) return null;   // editing the assembly's own part
                return a.GetEditTargetComponent() as Component2;
            }
            catch { return null; }
        }

        // The ModelDoc of the edited component = the target of the current model side.
        public static ModelDoc2 EditedDoc(ModelDoc2 doc)
        {
            // Builds on Edited, so the result is null whenever no component is edited, the call
            // throws, or the returned object is not a ModelDoc2.
            Component2 c = Edited(doc);
            if (c == null) return null;
            try { return c.GetModelDoc2() as ModelDoc2; }
            catch { return null; }
        }

        /// <summary>
        /// Removes the 7-character ".SLDASM" extension, ignoring case. For example "Pump.SLDASM"
        /// becomes "Pump". A title without the extension is returned unchanged, and a null title
        /// becomes "".
        /// </summary>
        public static string AssemblyName(ModelDoc2 doc)
        {
            string t = doc.GetTitle() ?? "";
            return t.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)
                ? t.Substring(0, t.Length - 7) : t;
        }

        // The assembly origin point of the CURRENT model side, for mates and sketch relations:
        // from outside ("AC-3"/"Point1@Origin") and inside a part ("Point1@Origin@Part-1")
        // the same physical point has two different names.
        public static bool SelectOrigin(ModelDoc2 doc, bool append, int mark)
        {
            // With no edited component, the assembly's own origin is selected by its outside name
            // and the result of SelectByID2 is returned directly.
            Component2 ed = Edited(doc);
            if (ed == null)
                return doc.Extension.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, append, mark, null, 0);
            // A name containing "/" skips the direct name attempt and goes straight to the feature
            // walk. A direct attempt that fails also falls through to that walk.
            string inside = ed.Name2 ?? "";
            // top-level component: its own origin point has its own name
            if (!inside.Contains("/") && doc.Extension.SelectByID2(
                    "Point1@Origin@" + inside + "@" + AssemblyName(doc),
                    "EXTSKETCHPOINT", 0, 0, 0, append, mark, null, 0))
                return true;
            // otherwise the first point of the component's own origin sketch
            try
            {
                // Only the first OriginProfileFeature is examined. The break below stops the walk
                // even when that sketch has no points, which leads to false.
                Feature f = ed.FirstFeature();
                while (f != null)
                {
                    if (f.GetTypeName2() == "OriginProfileFeature")
                    {
                        // Each step of this cast chain is null-tolerant, so a missing sketch,
                        // missing point array or empty array all leave p null.
                        SketchPoint p = ((
                            (f.GetSpecificFeature2() as Sketch)?.GetSketchPoints2() as object[])
                            ?.FirstOrDefault()) as SketchPoint;
                        if (p != null)
                        {
                            // The SelectData carries the same mark the SelectByID2 branches pass,
                            // so mates and relations see a consistent mark whichever branch
                            // selected the point.
                            SelectData d = ((SelectionMgr)doc.SelectionManager).CreateSelectData();
                            d.Mark = mark;
                            return p.Select4(append, d);
                        }
                        break;
                    }
                    f = f.GetNextFeature() as Feature;
                }
            }
            catch { }
            // Reached when no point was found or the walk threw; the exception is swallowed.
            return false;
        }

        // Reference plane of the edited component by standard index (0=front,1=top,2=right)
        // or by name.
        public static Feature StandardPlane(ModelDoc2 doc, int idx, string standardName)
        {
            // Works only while a component is edited. Planes are searched in that component, not
            // in the assembly.
            Component2 c = Edited(doc);
            if (c == null) return null;
            try
            {
                // The name lookup wins, but only if the feature found really is a RefPlane. Any
                // other feature with that name falls through to the index search.
                Feature byName = c.FeatureByName(standardName) as Feature;
                if (byName != null && byName.GetTypeName2() == "RefPlane") return byName;
                int seen = 0;
                // Fallback counts RefPlane features in tree order. idx 1 returns the second plane
                // met, which is top only if front, top and right are the first three planes. A
                // negative or too-large idx returns null.
                for (Feature f = c.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature)
                {
                    if (f.GetTypeName2() != "RefPlane") continue;
                    if (seen++ == idx) return f;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// "editing_part" is always present. component, virtual and file appear only while editing,
        /// and virtual and file are each guarded so a failing call just omits its key.
        /// </summary>
        public static Dictionary<string, object> Status(ModelDoc2 doc)
        {
            var r = new Dictionary<string, object>();
            Component2 ed = Edited(doc);
            r["editing_part"] = ed != null;
            if (ed != null)
            {
                r["component"] = ed.Name2;
                try { r["virtual"] = ed.IsVirtual; } catch { }
                try { r["file"] = ed.GetPathName(); } catch { }
            }
            try
            {
                // Reports the active sketch on whatever model side is current, by the name of its
                // feature.
                Sketch s = doc.SketchManager.ActiveSketch as Sketch;
                if (s != null) r["open_sketch"] = ((Feature)s).Name;
            }
            catch { }
            return r;
        }
    }

    /// <summary>
    /// Execute wraps each action's dictionary in ToolResult.Data. The exception is convert_edges,
    /// which returns the sketch tool's own result unchanged.
    /// </summary>
    internal sealed class InContextTool : SwTool
    {
        public override string Name { get { return "in_context"; } }

        public override string Description
        {
            get
            {
                return
                    "Top-down design in the active ASSEMBLY: build a part in the context of the others " +
                    "(a lid that follows the base's rim, a gasket from a flange face). " +
                    "'new_part': a new part on a face (face_id from find_entities) or plane, entered for editing - save it to " +
                    "a file with 'file' (or later 'save_external'); 'edit_part': edit an existing component in " +
                    "place; while a part is edited, create_sketch / sketch_from_geometry / extrude / fillet / ... build IN " +
                    "THAT PART (its planes for front/top/right, ids of other components' faces and edges for " +
                    "in-context references); 'convert_edges': a new sketch in the edited part from other components' " +
                    "edges (edge_ids / face_ids, optional offset_mm - a clearance or a wall); 'edit_assembly': back to " +
                    "the assembly (always end with it); 'status'; 'references': the external (in-context) references " +
                    "per component; 'lock' / 'unlock' / 'break': freeze, release or remove a component's external " +
                    "references (break is permanent - the geometry stays, the link to the other parts goes).";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // Only "action" is required. Every other field applies to the actions named in its
                // description and is read with Has/Str/ReqStr by the matching handler.
                return S.Obj(new[] { "action" },
                    "action", S.Str("What to do.",
                        "status", "new_part", "edit_part", "edit_assembly", "convert_edges",
                        "references", "lock", "unlock", "break", "save_external"),
                    "component", S.Str("edit_part / references / lock / unlock / break / save_external: component instance name (e.g. 'Lid-1'). references: omit for all."),
                    "face_id", S.Str("new_part: the face the new part's first sketch plane goes on (an assembly face id from find_entities). convert_edges: the sketch face."),
                    "plane", S.Str("new_part: an assembly plane instead of a face (front/top/right or a plane name). convert_edges: the edited part's plane (front/top/right)."),
                    "file", S.Str("new_part: save the new part as this file (name in the project folder or a full path, .SLDPRT) - otherwise it is a virtual part inside the assembly. save_external: the file for a virtual component."),
                    "name", S.Str("new_part: a name for the new component. convert_edges: the sketch name."),
                    "edge_ids", S.Arr(S.Str("Edge id"), "convert_edges: edges of other components (find_entities ids)."),
                    "face_ids", S.Arr(S.Str("Face id"), "convert_edges: faces whose edges to use."),
                    "offset_mm", S.Num("convert_edges: offset the converted outline by this distance (positive outward)."),
                    "reverse", S.Bool("convert_edges: offset to the other side."),
                    "both_directions", S.Bool("convert_edges: offset to both sides."));
            }
        }

        public override ToolRisk AssessRisk(ToolContext ctx, Args a)
        {
            // Unknown or missing actions rate as Modify here. Execute then rejects them.
            switch (a.Str("action", null))
            {
                case "status": case "references": return ToolRisk.Read;
                case "break": return ToolRisk.Destructive;
                default: return ToolRisk.Modify;
            }
        }

        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // The assembly check runs before the action is read, so a part or drawing fails for
            // every action, status included.
            ModelDoc2 doc = ctx.Doc;
            AssemblyDoc asm = doc as AssemblyDoc;
            if (asm == null)
                throw new ToolException("in_context works in an assembly. Open the assembly (open_document) first.");
            string action = a.ReqStr("action");
            switch (action)
            {
                case "status": return ToolResult.Data(InContext.Status(doc));

                case "new_part":
                    return ToolResult.Data(NewPart(ctx, doc, asm, a));

                case "edit_part":
                    return ToolResult.Data(EditPart(doc, asm, Asm.Find(asm, a.ReqStr("component"))));

                case "edit_assembly":
                    // Closes any open sketch first and deletes an empty one. "was" is read before
                    // EditAssembly so the report names the component that was just left.
                    CloseSketch(doc, deleteEmpty: true);
                    string was = InContext.Edited(doc)?.Name2;
                    asm.EditAssembly();
                    return ToolResult.Data(Rebuild.Report(doc,
                        new Dictionary<string, object> { ["edited_was"] = was,
                            ["editing_part"] = InContext.Edited(doc) != null }));

                case "convert_edges":
                {
                    // Precondition: convert_edges builds a sketch in the edited part, so a
                    // component must already be in edit mode.
                    if (InContext.Edited(doc) == null)
                        throw new ToolException("No part is being edited. Start with in_context edit_part (or new_part), then convert_edges.");
                    CloseSketch(doc, deleteEmpty: true);       // an empty open sketch would block the next EditPart
                    // Copies the raw arguments so the caller's Args stay unchanged, then rewrites
                    // only "action" ("offset" when offset_mm is given, else "convert"). edge_ids,
                    // face_ids, plane, name, reverse and both_directions pass through as they are.
                    var raw = new Dictionary<string, object>(a.Raw);
                    raw["action"] = a.Has("offset_mm") ? "offset" : "convert";
                    return new SketchFromGeometryTool().Execute(ctx, new Args(raw));
                }

                case "references":
                    return ToolResult.Data(References(asm, a.Str("component", null)));

                // The three actions share one handler, which reads "action" again to pick the
                // operation.
                case "unlock": case "lock": case "break":
                    return ToolResult.Data(SetReferences(doc, asm, a));

                case "save_external":
                    return ToolResult.Data(SaveExternal(ctx, doc, Asm.Find(asm, a.ReqStr("component")), a.ReqStr("file")));

                default:
                    throw new ToolException("Unknown action.");
            }
        }

        // An open empty sketch left on the model side (from a failed attempt) would be a
        // child of the part editing would create - close it first.
        private static void CloseSketch(ModelDoc2 doc, bool deleteEmpty)
        {
            // Does nothing when no sketch is open. The sketch's feature is kept so it can still be
            // selected after the sketch is closed.
            SketchManager sm = doc.SketchManager;
            Sketch s = sm.ActiveSketch as Sketch;
            if (s == null) return;
            Feature f = (Feature)s;
            // Emptiness is measured before InsertSketch(true) toggles the sketch closed. A missing
            // segment array counts as empty.
            bool empty = ((s.GetSketchSegments() as object[])?.Length ?? 0) == 0;
            sm.InsertSketch(true);
            if (deleteEmpty && empty)
            {
                // Deletion selects the sketch's feature and deletes it, and any failure is
                // ignored. The selection is cleared either way so later SelectByID2 calls start
                // fresh.
                try { doc.ClearSelection2(true); if (f.Select2(false, 0)) doc.EditDelete(); } catch { }
                doc.ClearSelection2(true);
            }
        }

        private static string FullPath(ToolContext ctx, string file)
        {
            // Adds ".SLDPRT" unless it is already there, ignoring case. A relative name goes under
            // the project folder, so "Lid" becomes "<project folder>/Lid.SLDPRT". A rooted path
            // keeps its folder.
            if (!file.EndsWith(".SLDPRT", StringComparison.OrdinalIgnoreCase)) file += ".SLDPRT";
            if (!System.IO.Path.IsPathRooted(file))
                file = System.IO.Path.Combine(Files.ProjectFolder(ctx, true), file);
            return file;
        }

        // ---- new part on a face ------------------------------------------

        private static Dictionary<string, object> NewPart(ToolContext ctx, ModelDoc2 doc,
            AssemblyDoc asm, Args a)
        {
            // Only one in-place edit at a time. A second new_part would nest inside the part
            // already being edited.
            if (InContext.Edited(doc) != null)
                throw new ToolException("A part is being edited already. in_context edit_assembly first.");

            object assemblyPlane;               // Face2 or Feature, model side = assembly
            // face_id takes precedence over plane when both are given. A resolved entity that is
            // not a Face2 is rejected by name.
            if (a.Has("face_id"))
                assemblyPlane = ctx.Entities.Resolve(doc, a.Str("face_id", null)) as Face2
                                ?? throw new ToolException("'" + a.Str("face_id", null) + "' is not a face.");
            else if (a.Has("plane"))
                assemblyPlane = Planes.Find(doc, a.Str("plane", null));
            else
                throw new ToolException("Give face_id (a face of a component, from find_entities with component) or plane.");

            doc.ClearSelection2(true);

            // Records every component name before insertion. After it, the new component is the
            // first name not in this set, because the file-based insert does not return the
            // component.
            var before = new HashSet<string>(Asm.Components(asm, true).Select(c => c.Name2));
            Component2 made = null;
            string path = null;
            if (a.Has("file"))
            {
                path = FullPath(ctx, a.Str("file", null));
                // An existing file is refused rather than overwritten.
                if (System.IO.File.Exists(path))
                    throw new ToolException("'" + path + "' exists already. Choose another file name, or insert_component it and in_context edit_part.");
                int r = asm.InsertNewPart2(path, assemblyPlane);
                // Only 1 counts as success. Any other code is reported through its
                // swInsertNewPartErrorCode_e name.
                if (r != 1)
                    throw new ToolException(string.Format("SOLIDWORKS could not insert the new part ({0}).",
                        (swInsertNewPartErrorCode_e)r));
                made = Asm.Components(asm, true).FirstOrDefault(c => !before.Contains(c.Name2));
            }
            else
            {
                Component2 newComp;         // out, null on failure
                int r = asm.InsertNewVirtualPart(assemblyPlane, out newComp);
                // The virtual insert fails only when there is both a non-1 code and no component.
                // A component returned alongside another code is still used.
                if (r != 1 && newComp == null)
                    throw new ToolException(string.Format("SOLIDWORKS could not insert the new part ({0}). Give a planar face or a plane.",
                        (swInsertNewPartErrorCode_e)r));
                // Prefers the component from the out parameter and falls back to the name
                // difference.
                made = newComp ?? Asm.Components(asm, true).FirstOrDefault(c => !before.Contains(c.Name2));
            }
            // Any sketch left open on the face is closed before renaming and entering the part,
            // and it is deleted if it is empty.
            CloseSketch(doc, deleteEmpty: true);

            var d = new Dictionary<string, object>();
            // Renaming applies only to virtual parts, since a file-based part keeps its file name.
            // A failed rename becomes name_warning instead of an error.
            if (made != null && a.Has("name") && !a.Has("file"))
            {
                try { made.Name2 = a.Str("name", null); }
                catch (Exception e) { d["name_warning"] = "could not rename: " + e.Message; }
            }
            // stay in the new part: subsequent sketches/features create IN IT
            if (made != null && InContext.Edited(doc) == null)
                EditPart(doc, asm, made);

            // Status is merged after editing starts, and its keys overwrite those already set.
            // While editing, Status's "component" replaces the value written here.
            d["component"] = made != null ? made.Name2 : null;
            if (path != null) d["file"] = path; else d["virtual"] = true;
            foreach (var kv in InContext.Status(doc)) d[kv.Key] = kv.Value;
            d["next"] = "Sketch in the new part (create_sketch on a face_id of a neighbouring component, or in_context convert_edges), extrude, then in_context edit_assembly.";
            return d;
        }

        // ---- edit an existing component in place -------------------------

        private static Dictionary<string, object> EditPart(ModelDoc2 doc, AssemblyDoc asm, Component2 comp)
        {
            // Editing the same component again returns its status without leaving or re-entering
            // edit mode.
            Component2 ed = InContext.Edited(doc);
            if (ed != null && ed.Name2 == comp.Name2) return InContext.Status(doc);
            // Switching from one edited component to another first returns to the assembly, so
            // EditPart2 acts on the assembly selection.
            if (InContext.Edited(doc) != null) asm.EditAssembly();

            doc.ClearSelection2(true);
            // EditPart2 edits the selected component, so comp must be the only selection.
            if (!comp.Select4(false, null, false))
                throw new ToolException("Could not select '" + comp.Name2 + "'.");
            int status = 0;
            int s = asm.EditPart2(true, false, ref status);
            doc.ClearSelection2(true);
            // 0 is success and 1 is accepted with a warning below. Any other code aborts with the
            // enum name minus its "swEditPart" prefix, plus a hint for -2, -4 or -5 only.
            if (s != 0 && s != 1)
            {
                string name = ((swEditPartCommandStatus_e)s).ToString().Replace("swEditPart", "");
                string why = s == -2 ? " Save the assembly first (save_document)."
                    : s == -4 ? " Resolve the component (it is lightweight or suppressed)."
                    : s == -5 ? " The part file is read-only (checked in to PDM?)."
                    : "";
                throw new ToolException("SOLIDWORKS could not edit '" + comp.Name2 + "' in context: " + name + "." + why);
            }
            var d = InContext.Status(doc);
            if (s == 1) d["warning"] = "The component is not fully positioned (under-defined mates): in-context references may move with it.";
            return d;
        }

        // ---- external references -----------------------------------------

        private static readonly string[] RefStatus = { "broken", "locked", "?", "in_context", "out_of_context", "dangling" };

        private static List<object> ReadReferences(Component2 c)
        {
            var outs = new List<object>();
            int n;
            // A count that throws or is not positive returns an empty list without calling the
            // list method.
            try { n = c.ListExternalFileReferencesCount(); } catch { return outs; }
            if (n <= 0) return outs;
            object foComps, eComps, feats, kinds, status, docRefs, owners;
            string errs;
            c.ListExternalFileReferences2(out foComps, out eComps, out feats, out kinds,
                out status, out docRefs, out owners, out n, out errs);
            string[] S(object v)
            {
                return (v as object[])?.Select(x => Convert.ToString(x)).ToArray()
                    ?? (v as string[]) ?? new string[0];
            }
            int[] I(object v)
            {
                return (v as object[])?.Select(x => Convert.ToInt32(x)).ToArray() ?? (v as int[]) ?? new int[0];
            }
            string[] rs = S(foComps), re = S(eComps), rf = S(feats), rk = S(kinds), rr = S(docRefs), ro = S(owners);
            int[] rstatus = I(status);
            // Rows follow the length of the first array, and every other array is bounds-checked,
            // so a shorter one yields null. Status 3 becomes "in_context", 7 becomes "7", and a
            // missing status becomes "?".
            for (int i = 0; i < rs.Length; i++)
                outs.Add(new Dictionary<string, object>
                {
                    ["feature"] = i < rf.Length ? rf[i] : null,
                    ["kind"] = i < rk.Length ? rk[i] : null,
                    ["references"] = i < rr.Length ? rr[i] : null,
                    ["in_file"] = i < rs.Length ? System.IO.Path.GetFileName(rs[i]) : null,
                    ["via_component"] = i < ro.Length && ro[i].Length > 0 ? ro[i]
                        : (i < re.Length ? System.IO.Path.GetFileName(re[i]) : null),
                    ["status"] = i < rstatus.Length && rstatus[i] >= 0 && rstatus[i] < RefStatus.Length
                        ? RefStatus[rstatus[i]] : (i < rstatus.Length ? rstatus[i].ToString() : "?"),
                });
            return outs;
        }

        private static Dictionary<string, object> References(AssemblyDoc asm, string component)
        {
            // A named component is always listed, even with zero references. Without a name,
            // components with no references are skipped.
            var comps = component != null ? new List<Component2> { Asm.Find(asm, component) }
                                          : Asm.Components(asm, false).ToList();
            var outs = new List<object>();
            foreach (Component2 c in comps)
            {
                var refs = ReadReferences(c);
                if (refs.Count == 0 && component == null) continue;
                outs.Add(new Dictionary<string, object> { ["component"] = c.Name2, ["count"] = refs.Count, ["references"] = refs });
            }
            return new Dictionary<string, object>
            {
                ["components_with_references"] = outs.Count,
                ["components"] = outs,
                ["note"] = outs.Count == 0 ? "No in-context references."
                    : "in_context lock freezes them (the part stops following), break removes them for good.",
            };
        }

        private static Dictionary<string, object> SetReferences(ModelDoc2 doc, AssemblyDoc asm, Args a)
        {
            Component2 comp = Asm.Find(asm, a.ReqStr("component"));
            // Leaves in-place editing so the component's own document can be changed from the
            // assembly.
            if (InContext.Edited(doc) != null) asm.EditAssembly();
            ModelDoc2 cm = comp.GetModelDoc2() as ModelDoc2
                ?? throw new ToolException("'" + comp.Name2 + "' is not loaded (lightweight or suppressed): resolve it first.");
            string act = a.ReqStr("action");
            // Only the count is kept from before the change. After the rebuild the full list is
            // read again for comparison.
            int before = ReadReferences(comp).Count;
            if (act == "lock") cm.LockAllExternalReferences();
            else if (act == "unlock") cm.UnlockAllExternalReferences();
            else cm.Extension.BreakAllExternalFileReferences2(false);
            // Rebuilds the assembly so the lock, unlock or break takes effect before the report
            // reads references again.
            asm.EditRebuild();
            var r = Rebuild.Report(doc, new Dictionary<string, object>
            {
                ["component"] = comp.Name2, ["action"] = act, ["references_before"] = before,
            });
            r["references_now"] = ReadReferences(comp);
            r["note"] = "Save the part (and the assembly) to keep this.";
            return r;
        }

        private static Dictionary<string, object> SaveExternal(ToolContext ctx, ModelDoc2 doc,
            Component2 comp, string file)
        {
            bool virt;
            // If IsVirtual throws, the component is treated as virtual and saving is attempted.
            try { virt = comp.IsVirtual; } catch { virt = true; }
            if (!virt)
                throw new ToolException("'" + comp.Name2 + "' is already saved in its own file (" + comp.GetPathName() + ").");
            // Leaves in-place editing before the virtual component is written out.
            if (InContext.Edited(doc) != null) ((AssemblyDoc)doc).EditAssembly();
            string path = FullPath(ctx, file);
            if (System.IO.File.Exists(path))
                throw new ToolException("'" + path + "' exists already. Choose another file name.");
            // The call returns false on failure, which becomes an error. Nothing is changed in
            // that case, and the assembly still has to be saved afterwards to point at the new
            // file.
            if (!comp.SaveVirtualComponent(path))
                throw new ToolException("SOLIDWORKS could not save the virtual component to a file (save the assembly first, then retry).");
            return new Dictionary<string, object>
            {
                ["component"] = comp.Name2, ["file"] = path,
                ["note"] = "Save the assembly so it points at the new file.",
            };
        }
    }
}
