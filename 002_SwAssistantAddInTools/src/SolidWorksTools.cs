/*
 * Provides SOLIDWORKS add-in tools: a batch tool that checks, risk-rates and runs a list of other
 * tools in order through the host, a set of feature-tree helpers, and read-only tools that report
 * status, the active document, its tree, dimensions, selection and geometry. The batch tool runs
 * Validate from each of its entry points, looks up sibling tools by name on the host for risk, and
 * dispatches every operation through the host one at a time. Tree walks check WorkBudget and throw
 * TimeoutException once it expires, so long listings stop midway. Each read tool builds
 * dictionaries and returns them through ToolResult.Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Runs a planned list of allowed tools in sequence and stops at the first operation judged
    /// failed, returning the results gathered so far; earlier changes are kept.
    /// </summary>
    internal sealed class OperationBatchTool : SwTool
    {
        /// <summary>
        /// Used both to find each operation's tool for risk checks and to dispatch each operation
        /// in Execute.
        /// </summary>
        readonly ToolHost _host;
        public OperationBatchTool(ToolHost host) { _host = host; }
        public override string Name { get { return "execute_operations"; } }
        public override string Description { get { return "Execute 1-40 already planned CAD operations in order in ONE call, with no AI round trip between them - e.g. several sketch+extrude pairs, planes, cuts, fillets, renames, deletions, dimension edits, drawing annotations. Use it whenever you know the next operations' exact arguments (a later step may use a name an earlier step creates, e.g. extrude sketch='X_Profile' after create_sketch name='X_Profile', but not ids it generates). A whole approved plan fits: new_document -> sketches/features -> save_document(file_name) -> next part … -> new_document(assembly) -> insert_component/move_component/add_mate -> save_document. Stops on the first error, rebuild error or failed drawing_check and reports what completed; no automatic rollback, no scripts."; } }
        public override bool RecordsUndo { get { return false; } }
        /// <summary>
        /// Whitelist checked by Validate and sorted into the schema enum; execute_operations itself
        /// is absent, so a batch can never contain another batch.
        /// </summary>
        static readonly HashSet<string> Allowed=new HashSet<string>{"set_dimension","rebuild","rename_feature","drawing_add_dimension","drawing_add_datum","drawing_add_gtol","drawing_add_note","drawing_add_hole_callout","drawing_add_centerlines","drawing_arrange","drawing_view","drawing_check","drawing_list_annotations","get_dimensions","get_dimxpert","drawing_set_requirements","create_plane","create_sketch","extrude","revolve","fillet","chamfer","shell","add_holes","hole_wizard","linear_pattern","circular_pattern","mirror","delete_features","suppress_features","set_material","set_appearance","set_custom_properties","define_sketches","add_mate","new_document","save_document","open_document","set_equation","insert_component","move_component","fix_component"};
        /// <summary>
        /// Only operations is required; each entry needs a tool name from the whitelist and an
        /// arguments object that allows any properties.
        /// </summary>
        public override Dictionary<string,object> Schema { get { return S.Obj(new[]{"operations"},
            "expected_stamp",S.Str("Optional: source_stamp from get_model_context - the batch refuses to run if the model changed since."),
            "operations",S.Arr(S.Obj(new[]{"tool","arguments"},"tool",S.Str("Tool name.",Allowed.OrderBy(x=>x).ToArray()),"arguments",new Dictionary<string,object>{{"type","object"},{"additionalProperties",true}}),"Ordered operations; later arguments must not depend on unknown generated IDs.")); } }
        /// <summary>
        /// Throws before anything runs if the count is outside 1 to 40, or if any entry names a
        /// tool outside the whitelist or lacks an arguments object; for example, 41 entries are
        /// rejected outright.
        /// </summary>
        List<Args> Validate(Args a){var l=a.Objects("operations"); if(l.Count<1||l.Count>40) throw new ToolException("Batch requires 1-40 operations."); foreach(var op in l) if(!Allowed.Contains(op.ReqStr("tool"))||op.Obj("arguments")==null) throw new ToolException("Unsupported batch tool or missing arguments."); return l;}
        /// <summary>
        /// The batch's risk is the highest risk of its operations, found by comparing ToolRisk
        /// values with &gt;; an operation whose own assessment throws ToolException counts as
        /// Modify. For example, Read, Modify and Read gives Modify.
        /// </summary>
        public override ToolRisk AssessRisk(ToolContext ctx,Args a){ToolRisk max=ToolRisk.Read; foreach(var op in Validate(a)){var t=_host.Tools.First(x=>x.Name==op.Str("tool")); ToolRisk r=ToolRisk.Read; try{r=t.AssessRisk(ctx,op.Obj("arguments"));}catch(ToolException){r=ToolRisk.Modify;} if(r>max)max=r;} return max;}
        /// <summary>
        /// Builds one header line with the overall risk and the supplied stamp, then a numbered
        /// line per operation with its own risk and its arguments as JSON. Any exception from an
        /// assessment becomes "unknown:" plus its message, and arguments longer than 120 characters
        /// are cut to 120 followed by an ellipsis.
        /// </summary>
        internal string ApprovalSummary(ToolContext ctx,Args a,ToolRisk risk){var lines=new List<string>{Name+" ("+risk.ToString().ToLowerInvariant()+"), expected_stamp "+a.Str("expected_stamp")+":"}; var ops=Validate(a); for(int i=0;i<ops.Count;i++){var t=_host.Tools.First(x=>x.Name==ops[i].Str("tool")); string r; try{r=t.AssessRisk(ctx,ops[i].Obj("arguments")).ToString().ToLowerInvariant();}catch(Exception x){r="unknown: "+x.Message;} string arg=Json.Serialize(ops[i].Obj("arguments").Raw); lines.Add((i+1)+". "+t.Name+" ("+r+"): "+(arg.Length<=120?arg:arg.Substring(0,120)+"…"));} return string.Join("\n",lines);}
        public override ToolResult Execute(ToolContext ctx,Args a){
            // When a drawing is active, the stamp is taken from the model that the drawing
            // references rather than from the drawing.
            ModelDoc2 Current(){var d=ctx.App.ActiveDoc as DrawingDoc; return d==null?ctx.App.ActiveDoc as ModelDoc2:Definition.ModelOf(d);}
            // Checked once before the first operation; a supplied stamp with no current model also
            // refuses, so nothing runs against a stale plan.
            if(a.Has("expected_stamp")){var m=Current(); if(m==null||ModelContextTool.Stamp(m)!=a.Str("expected_stamp")) throw new ToolException("Model changed. Refresh and revalidate the operation plan.");}
            // Validated again here so the count and whitelist limits hold even when Execute is
            // reached without AssessRisk.
            var results=new List<object>(); var ops=Validate(a);
            // Each operation is timed and dispatched with ApprovalMode.Approved, and its result is
            // recorded before the failure check, so a failing operation still appears in results.
            foreach(var op in ops){var sw=System.Diagnostics.Stopwatch.StartNew(); var r=_host.Call(op.Str("tool"),op.Obj("arguments").Raw,ApprovalMode.Approved); results.Add(new{index=results.Count+1,tool=op.Str("tool"),elapsed_ms=sw.ElapsedMilliseconds,result=r});
                // The first test is an explicit isError flag set to true.
                bool failed=r.TryGetValue("isError",out var e)&&Equals(e,true);
                // Otherwise the first content item's text is parsed as JSON. Any non-empty
                // rebuild_errors list fails the step, drawing_check fails unless clean is true,
                // and drawing_set_requirements fails unless verified is true; missing text also
                // fails those two tools.
                if(!failed){var contentList=r["content"] as List<Dictionary<string,object>>; var text=contentList!=null&&contentList.Count>0?Json.ParseObject((string)contentList[0]["text"]):null; if(op.Str("tool")=="drawing_check"){object okObj;failed=text==null||!text.TryGetValue("clean",out okObj)||!Equals(okObj,true);} object rerr; if(text!=null&&text.TryGetValue("rebuild_errors",out rerr)){var ie=rerr as System.Collections.IEnumerable;if(ie!=null)failed|=ie.Cast<object>().Any();} if(op.Str("tool")=="drawing_set_requirements"){object v;failed|=text==null||!text.TryGetValue("verified",out v)||!Equals(v,true);}}
                // completed is one less than results because the failing operation was already
                // added. For example, with 5 operations and the third failing, results holds 3, so
                // completed is 2, attempted 3 and not_performed 2.
                if(failed) return ToolResult.Error(Json.Serialize(new{completed=results.Count-1,attempted=results.Count,not_performed=ops.Count-results.Count,results=results,note="not_performed; inspect partial changes before retry"}));
            }
            // The final document and a fresh stamp are re-read after all operations, because the
            // operations may have opened or switched documents; the stamp can be passed as
            // expected_stamp to a later batch.
            var m2=Current(); return ToolResult.Data(new{completed=results.Count,results=results,active_document=m2!=null?m2.GetTitle():null,active_stamp=m2==null?null:ModelContextTool.Stamp(m2)});}
    }

    /// <summary>Base class for read-only tools.</summary>
    abstract class ReadTool : SwTool
    {
        /// <summary>
        /// Every subclass reports Read risk without overriding it.
        /// </summary>
        public override ToolRisk Risk { get { return ToolRisk.Read; } }
    }

    /// <summary>Shared helpers for walking the feature tree.</summary>
    internal static class Tree
    {
        /// <summary>Top-level features of a document (raw, no folder descent).</summary>
        public static IEnumerable<Feature> TopLevel(ModelDoc2 doc)
        {
            // The walk is lazy, so the budget check runs as each feature is pulled, and the
            // timeout can fire partway through a caller's loop.
            Feature f = doc.FirstFeature() as Feature;
            while (f != null) { if (WorkBudget.Expired) throw new TimeoutException("time limit"); yield return f; f = f.GetNextFeature() as Feature; }
        }

        /// <summary>Sub-features: sketches, patterns, etc.</summary>
        public static IEnumerable<Feature> SubFeatures(Feature f)
        {
            // Sub-features are walked without a budget check, so the check happens only once per
            // top-level feature.
            Feature s = f.GetFirstSubFeature() as Feature;
            while (s != null) { yield return s; s = s.GetNextSubFeature() as Feature; }
        }

        /// <summary>
        /// Yields only one level of sub-features below each top-level feature.
        /// </summary>
        public static IEnumerable<Feature> All(ModelDoc2 doc)
        {
            // Matching is by exact, case-sensitive name, so a sub-feature shared by several
            // parents, or one that is also top-level, is yielded only the first time it is met.
            var seen = new HashSet<string>();
            foreach (var f in TopLevel(doc))
            {
                if (seen.Add(f.Name)) yield return f;
                foreach (var c in SubFeatures(f)) if (seen.Add(c.Name)) yield return c;
            }
        }

        public static Feature Find(ModelDoc2 doc, string name)
        {
            // Matching ignores case and returns the first hit in All order; when nothing matches,
            // it throws a ToolException that points to get_feature_tree.
            return All(doc).FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolException("Feature '" + name + "' not found. Use get_feature_tree to see feature names.");
        }

        public static IEnumerable<DisplayDimension> DisplayDims(Feature f)
        {
            DisplayDimension dd = f.GetFirstDisplayDimension() as DisplayDimension;
            // Stops when the next display dimension is null, which also covers a feature with no
            // dimensions.
            while (dd != null) { yield return dd; dd = f.GetNextDisplayDimension(dd) as DisplayDimension; }
        }

        public static string LengthUnit(ModelDoc2 doc)
        {
            // Reads the document's linear unit, takes the enum name, drops "sw" and lowercases it;
            // for example, swMM becomes "mm".
            return ((swLengthUnit_e)doc.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified)).ToString().Replace("sw", "").ToLowerInvariant();
        }

        /// <summary>Feature type names that are considered system/history junk in tree listings.</summary>
        public static readonly HashSet<string> SystemTypes = new HashSet<string>
        {
            "CommentsFolder", "FavoriteFolder", "HistoryFolder", "SelectionSetFolder", "SensorFolder",
            "DocsFolder", "DetailCabinet", "SurfaceBodyFolder", "SolidBodyFolder", "EnvFolder",
            "InkMarkupFolder", "EqnFolder", "MaterialFolder", "Attribute", "OriginProfileFeature",
            "LiveSectionFolder", "3DViewFolder", "MarkupFolder", "DisplayStateFolder", "BlockFolder",
            "GridFeature", "CutListFolder", "SubAtomFolder", "SubWeldFolder", "ProfileCenter",
            "RefAxis_Hidden", "BurstFolder", "FolderMates", "TableFolder", "EditRebuildFolder"
        };
    }

    /// <summary>
    /// Lists every open model document with its save state, along with the active document, the
    /// application revision and the configured project folder.
    /// </summary>
    internal sealed class GetStatusTool : ReadTool
    {
        public override string Name { get { return "get_status"; } }
        public override string Description { get { return "SOLIDWORKS version, the active document and all open documents. Call this first to orient yourself."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var app = ctx.App;
            var active = app.ActiveDoc as ModelDoc2;
            // A null document list becomes empty, and entries that are not ModelDoc2 are dropped.
            var docs = (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().Select(d => new Dictionary<string, object>
            {
                { "title", d.GetTitle() },
                { "path", d.GetPathName() },
                { "type", U.DocTypeName(((IModelDoc2)d).GetType()) },
                { "unsaved_changes", d.GetSaveFlag() }
            }).ToList();
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "solidworks_revision", ctx.App.RevisionNumber() },
                { "active_document", active != null ? active.GetTitle() : null },
                { "open_documents", docs },
                { "project_folder", ctx.Settings.ProjectFolder }
            });
        }
    }

    /// <summary>
    /// Reports the active document's identity, units, configurations, material and feature count.
    /// </summary>
    internal sealed class GetActiveDocTool : ReadTool
    {
        public override string Name { get { return "get_active_doc"; } }
        public override string Description { get { return "Details of the active document: type, path, units, material, configurations, feature count."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var cfg = doc.ConfigurationManager.ActiveConfiguration;
            var info = new Dictionary<string, object>
            {
                { "title", doc.GetTitle() },
                { "path", doc.GetPathName() },
                { "type", U.DocTypeName(((IModelDoc2)doc).GetType()) },
                { "document_length_unit", Tree.LengthUnit(doc) },
                { "active_configuration", cfg != null ? cfg.Name : null },
                { "configurations", doc.GetConfigurationNames() },
                { "unsaved_changes", doc.GetSaveFlag() }
            };
            // Counts only top-level features that are not in SystemTypes; sub-features such as
            // sketches under extrusions are not counted.
            info["feature_count"] = Tree.TopLevel(doc).Count(f => !Tree.SystemTypes.Contains(f.GetTypeName2()));
            var part = doc as PartDoc;
            if (part != null)
            {
                string database;
                // An empty configuration name is passed when there is no active configuration.
                string mat = part.GetMaterialPropertyName2(cfg != null ? cfg.Name ?? "" : "", out database);
                // An empty material name is reported as null so that no material reads as absent.
                info["material"] = string.IsNullOrEmpty(mat) ? null : mat;
                info["material_database"] = database;
            }
            return ToolResult.Data(info);
        }
    }

    /// <summary>
    /// Lists top-level features with their direct children, hiding SystemTypes entries unless
    /// include_system is true.
    /// </summary>
    internal sealed class GetFeatureTreeTool : ReadTool
    {
        public override string Name { get { return "get_feature_tree"; } }
        public override string Description { get { return "The FeatureManager design tree of the active document: feature names, types, suppression state and child sketches. Names are what other tools expect."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(null,
                    "include_system", S.Bool("Include system folders (history, sensors, etc.). Default false."));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            bool includeSystem = a.Bool("include_system", false);
            var features = new List<object>();
            foreach (var f in Tree.TopLevel(doc))
            {
                string type = f.GetTypeName2();
                if (!includeSystem && Tree.SystemTypes.Contains(type)) continue;
                var entry = new Dictionary<string, object> { { "name", f.Name }, { "type", type } };
                // The suppressed and children keys are added only when they apply, which keeps the
                // listing short.
                if (f.IsSuppressed()) entry["suppressed"] = true;
                bool hasErrors; f.GetErrorCode2(out hasErrors);
                var children = Tree.SubFeatures(f)
                    .Select(s => (object)new Dictionary<string, object> { { "name", s.Name }, { "type", s.GetTypeName2() } }).ToList();
                if (children.Count > 0) entry["children"] = children;
                features.Add(entry);
            }
            return ToolResult.Data(new Dictionary<string, object> { { "document", doc.GetTitle() }, { "features", features } });
        }
    }

    /// <summary>
    /// Collects display dimensions from every feature, or from one named feature and its direct
    /// sub-features, reporting values for the active configuration.
    /// </summary>
    internal sealed class GetDimensionsTool : ReadTool
    {
        public override string Name { get { return "get_dimensions"; } }
        public override string Description { get { return "All driving dimensions in the active part/assembly with their names (e.g. 'D1@Sketch1') and values. Lengths in mm, angles in degrees. Use the name with set_dimension."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(null,
                    "feature", S.Str("Only dimensions of this feature (optional)."));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            string only = a.Str("feature");
            // With a feature filter, the named feature comes first and its sub-features follow, so
            // a sketch dimension is found under the sketch's own name.
            var features = only != null ? new[] { Tree.Find(doc, only) }.Concat(Tree.SubFeatures(Tree.Find(doc, only))) : Tree.All(doc);
            var dims = new List<object>();
            var seen = new HashSet<string>();
            foreach (var f in features)
            {
                // Checked here as well because the filtered path uses SubFeatures, which has no
                // budget check.
                if (WorkBudget.Expired) throw new TimeoutException("time limit");
                foreach (DisplayDimension dd in Tree.DisplayDims(f))
                {
                    // Only the first dimension of each display dimension is read, and display
                    // dimensions without one are skipped.
                    var d = dd.GetDimension2(0);
                    if (d == null) continue;
                    // Names take the form dimension@feature, such as D1@Sketch1; a name seen
                    // before is skipped, so repeated features add no duplicates.
                    string name = d.Name + "@" + f.Name;
                    if (!seen.Add(name)) continue;
                    double[] cfgValues = U.Arr(d.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null));
                    // Prefers the value in this configuration and falls back to SystemValue when
                    // no array or an empty one comes back.
                    double v = cfgValues != null && cfgValues.Length != 0 ? cfgValues[0] : d.SystemValue;
                    // Angular dimensions take the degree branch for value and unit; all other
                    // dimension types take the millimetre branch.
                    bool angle = dd.Type2 == (int)swDimensionType_e.swAngularDimension;
                    dims.Add(new Dictionary<string, object>
                    {
                        { "name", name },
                        { "feature", f.Name },
                        { "kind", ((swDimensionType_e)dd.Type2).ToString().Replace("sw", "").Replace("Dimension", "").ToLowerInvariant() },
                        { "value", angle ? U.Deg(v) : U.Mm(v) },
                        { "unit", angle ? "deg" : "mm" },
                        { "driven", d.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven }
                    });
                }
            }
            return ToolResult.Data(new Dictionary<string, object> { { "count", dims.Count }, { "dimensions", dims } });
        }
    }

    /// <summary>
    /// Describes each selected item, preferring face and edge details with the owning component's
    /// name.
    /// </summary>
    internal sealed class GetSelectionTool : ReadTool
    {
        public override string Name { get { return "get_selection"; } }
        public override string Description { get { return "What the user currently has selected in SOLIDWORKS (faces, edges, features, components) with entity ids usable in other tools. Use when the user says 'this face', 'here', 'the selected edge'."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var sel = (SelectionMgr)doc.SelectionManager;
            // Mark -1 counts selections regardless of mark; the selection manager indexes items
            // from 1, so the loop runs from 1 to n.
            int n = sel.GetSelectedObjectCount2(-1);
            var items = new List<object>();
            for (int i = 1; i <= n; i++)
            {
                var st = (swSelectType_e)sel.GetSelectedObjectType3(i, -1);
                object o = sel.GetSelectedObject6(i, -1);
                // The owning component, if any, is passed along so face and edge descriptions name
                // the component they belong to.
                var comp = sel.GetSelectedObjectsComponent4(i, -1) as Component2;
                Dictionary<string, object> info;
                var face = o as Face2;
                var edge = o as Edge;
                var feat = o as Feature;
                var comp2 = o as Component2;
                // Checks go face, edge, feature, then component; anything else gets only its
                // selection type and pick point.
                if (face != null) info = ctx.Entities.DescribeFace(doc, face, comp != null ? comp.Name2 : null);
                else if (edge != null) info = ctx.Entities.DescribeEdge(doc, edge, comp != null ? comp.Name2 : null);
                else if (feat != null) info = new Dictionary<string, object> { { "feature", feat.Name }, { "feature_type", feat.GetTypeName2() } };
                else if (comp2 != null) info = new Dictionary<string, object> { { "component", comp2.Name2 }, { "path", comp2.GetPathName() } };
                else info = new Dictionary<string, object>();
                // For example, swSelFACES becomes "faces".
                info["selection_type"] = st.ToString().Replace("swSel", "").ToLowerInvariant();
                double[] pt = U.Arr(sel.GetSelectionPoint2(i, -1));
                // The pick point is added only when the selection manager returns one.
                if (pt != null) info["pick_point_mm"] = U.Mm(pt);
                items.Add(info);
            }
            return ToolResult.Data(new Dictionary<string, object> { { "count", n }, { "selection", items } });
        }
    }

    /// <summary>
    /// Summarizes solid bodies for a part or the component count and overall box for an assembly;
    /// any other document type is rejected.
    /// </summary>
    internal sealed class GetGeometrySummaryTool : ReadTool
    {
        public override string Name { get { return "get_geometry_summary"; } }
        public override string Description { get { return "Solid bodies of a part (face/edge counts, bounding box in mm) or the components of an assembly - the active document, or another open one by title/path."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(null,
                    "document", S.Str("Optional title or path of another OPEN part/assembly (default: the active document)."));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Props.DocByTitleOrActive(ctx, a);
            var part = doc as PartDoc;
            if (part != null)
            {
                // Only visible solid bodies are listed.
                var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>()
                    .Select(b => { if (WorkBudget.Expired) throw new TimeoutException("time limit");
                        // The body box holds the minimum corner in entries 0 to 2 and the maximum
                        // in 3 to 5, so the size is the maximum minus the minimum on each axis;
                        // for example, an x range of 0 to 0.05 gives a size of 0.05 before
                        // conversion.
                        double[] bb = U.Arr(b.GetBodyBox());
                        return new Dictionary<string, object> { { "name", b.Name }, { "faces", b.GetFaceCount() }, { "edges", b.GetEdgeCount() }, { "bbox_min_mm", new[] { U.Mm(bb[0]), U.Mm(bb[1]), U.Mm(bb[2]) } }, { "bbox_max_mm", new[] { U.Mm(bb[3]), U.Mm(bb[4]), U.Mm(bb[5]) } }, { "size_mm", new[] { U.Mm(bb[3] - bb[0]), U.Mm(bb[4] - bb[1]), U.Mm(bb[5] - bb[2]) } } }; }).ToList();
                return ToolResult.Data(new Dictionary<string, object> { { "document", doc.GetTitle() }, { "bodies", bodies } });
            }
            var asm = doc as AssemblyDoc;
            if (asm != null)
            {
                // Passing false gathers components at every level, so nested subassembly parts add
                // to component_count.
                var comps = (asm.GetComponents(false) as object[] ?? new object[0]).OfType<Component2>().ToList();
                double[] bb = null;
                // A failing box query is ignored, and bbox_size_mm is then left out instead of
                // failing the whole summary.
                try { bb = U.Arr(asm.GetBox(1)); } catch { }
                var info = new Dictionary<string, object> { { "document", doc.GetTitle() }, { "component_count", comps.Count } };
                if (bb != null) info["bbox_size_mm"] = new[] { U.Mm(bb[3] - bb[0]), U.Mm(bb[4] - bb[1]), U.Mm(bb[5] - bb[2]) };
                return ToolResult.Data(info);
            }
            throw new ToolException("Geometry summary is only available for parts and assemblies.");
        }
    }
}
