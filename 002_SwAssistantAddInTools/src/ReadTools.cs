/*
 * Lets an agent inspect the open SOLIDWORKS session without changing it: session status, active
 * document details, the feature tree, dimensions, the current selection and a coarse geometry
 * summary. Each tool derives from ReadTool, declares a name, description and argument schema, and
 * returns nested dictionaries through ToolResult.Data. The static Tree helper walks the
 * FeatureManager tree with lazy iterators, and the tools reuse it to list features, resolve names
 * and collect display dimensions. The longer walks check WorkBudget.Expired and throw
 * TimeoutException, so a large model stops partway instead of running on. Unknown feature names
 * and unsupported document types surface as ToolException messages the agent can act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Read-only tools: they inspect the model and change nothing.</summary>
    internal abstract class ReadTool : SwTool
    {
        /// <summary>
        /// Every tool in this document inherits this Read level, and none of them overrides it.
        /// </summary>
        public override ToolRisk Risk { get { return ToolRisk.Read; } }
    }

    /// <summary>
    /// The iterators here are lazy, so each SOLIDWORKS call happens only as the caller enumerates,
    /// and abandoning a loop early stops the walk.
    /// </summary>
    internal static class Tree
    {
        /// <summary>
        /// Follows FirstFeature, then GetNextFeature, until the result is null or is not a Feature.
        /// The budget is checked before each yield, so a caller may already hold some features when
        /// the TimeoutException arrives.
        /// </summary>
        public static IEnumerable<Feature> TopLevel(ModelDoc2 doc)
        {
            var f = doc.FirstFeature() as Feature;
            while (f != null)
            {
                if (WorkBudget.Expired)
                    throw new TimeoutException("time limit");
                yield return f;
                f = f.GetNextFeature() as Feature;
            }
        }

        /// <summary>Children of a feature.</summary>
        public static IEnumerable<Feature> SubFeatures(Feature f)
        {
            // Only one level deep: sub-features of a sub-feature are not visited, and this walk
            // has no budget check of its own.
            var s = f.GetFirstSubFeature() as Feature;
            while (s != null)
            {
                yield return s;
                s = s.GetNextSubFeature() as Feature;
            }
        }

        // Everything the design tree shows: top-level features AND the sketches inside them. Parts need both, because users name (and agents are told to name) sketches.
        public static IEnumerable<Feature> All(ModelDoc2 doc)
        {
            // Names are compared case-sensitively. A child reachable under two parents is yielded
            // once, under the first parent walked; for example, a sketch shared by Extrude1 and
            // Cut1 appears only after Extrude1.
            var seen = new HashSet<string>();
            foreach (var f in TopLevel(doc))
            {
                if (seen.Add(f.Name)) yield return f;
                foreach (var c in SubFeatures(f))
                    if (seen.Add(c.Name)) yield return c;
            }
        }

        public static Feature Find(ModelDoc2 doc, string name)
        {
            // Tries the native lookup first, then a case-insensitive scan of All. The throw
            // expression means this never returns null, so callers can use the result directly.
            return ByName(doc, name)
                ?? All(doc).FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolException("Feature '" + name + "' not found. Use get_feature_tree to see feature names.");
        }

        /// <summary>The documented by-name lookup (FeatureByName). In an ASSEMBLY the native lookup only sees the assembly's own
        /// features, so we also ask the one in-context part. Returns null when nothing matches or the document can't answer by name.</summary>
        public static Feature ByName(ModelDoc2 doc, string name)
        {
            // A blank name returns null without calling SOLIDWORKS.
            if (doc == null || string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                // For an assembly, the second lookup runs only when the assembly's own lookup
                // returns null. If InContext.Edited yields null, the conditional access leaves
                // found null.
                object found = doc is PartDoc p ? p.FeatureByName(name)
                    : doc is AssemblyDoc a ? (a.FeatureByName(name) ?? InContext.Edited(doc)?.FeatureByName(name))
                    : doc is DrawingDoc dd ? dd.FeatureByName(name) : null;
                var fea = found as Feature;
                // The name is re-checked case-insensitively, so a lookup that returns a different
                // feature counts as no match. Any exception from the API also becomes null, which
                // sends Find on to its tree scan.
                return fea != null && string.Equals(fea.Name, name, StringComparison.OrdinalIgnoreCase) ? fea : null;
            }
            catch { return null; }
        }

        public static IEnumerable<DisplayDimension> DisplayDims(Feature f)
        {
            // The previous dimension is passed back as the cursor for the next one, and the walk
            // ends when null comes back.
            var dd = f.GetFirstDisplayDimension() as DisplayDimension;
            while (dd != null)
            {
                yield return dd;
                dd = f.GetNextDisplayDimension(dd) as DisplayDimension;
            }
        }

        public static string LengthUnit(ModelDoc2 doc)
        {
            // Reads the document's linear unit preference as an integer code, which is then cast
            // to swLengthUnit_e.
            int v = doc.Extension.GetUserPreferenceInteger(
                (int)swUserPreferenceIntegerValue_e.swUnitsLinear,
                (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            // Every "sw" in the enum name is removed before lowercasing, so swMM becomes "mm" and
            // swINCHES becomes "inches".
            return ((swLengthUnit_e)v).ToString().Replace("sw", "").ToLowerInvariant(); // e.g. mm, inches
        }

        // System bins the design tree hides but GetFeatures dumps in flat order.
        public static readonly HashSet<string> SystemTypes = new HashSet<string>(new[]
        {
            "CommentsFolder", "FavoriteFolder", "HistoryFolder", "SelectionSetFolder", "SensorFolder",
            "DocsFolder", "DetailCabinet", "SurfaceBodyFolder", "SolidBodyFolder", "EnvFolder",
            "InkMarkupFolder", "EqnFolder", "MaterialFolder", "Attribute", "OriginProfileFeature",
            "LiveSectionFolder", "3DViewFolder", "MarkupFolder", "DisplayStateFolder", "BlockFolder",
            "GridFeature", "CutListFolder", "SubAtomFolder", "SubWeldFolder", "ProfileCenter",
            "RefAxis_Hidden", "BurstFolder", "FolderMates", "TableFolder", "EditRebuildFolder",
        });
    }

    // ---------------------------------------------------------------------
    // get_status - the cheapest call. SEPARATE step because an agent should orient itself before doing anything.
    // ---------------------------------------------------------------------

    internal sealed class GetStatusTool : ReadTool
    {
        public override string Name { get { return "get_status"; } }
        public override string Description { get { return "SOLIDWORKS version, the active document and all open documents. Call this first to orient yourself."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }

        /// <summary>
        /// Uses ctx.App rather than ctx.Doc, so it still answers when no document is open;
        /// active_document is then null.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var app = ctx.App;
            var active = app.ActiveDoc as ModelDoc2;

            // A null result from GetDocuments becomes an empty list. Entries that are not
            // ModelDoc2 are skipped. Casting to IModelDoc2 calls the SOLIDWORKS GetType, the
            // document type code, instead of Object.GetType.
            var open = (app.GetDocuments() as object[] ?? new object[0])
                .OfType<ModelDoc2>()
                .Select(d => new Dictionary<string, object>
                {
                    { "title", d.GetTitle() },
                    { "path", d.GetPathName() },
                    { "type", U.DocTypeName(((IModelDoc2)d).GetType()) },
                    { "unsaved_changes", d.GetSaveFlag() },
                })
                .ToList();

            return ToolResult.Data(new Dictionary<string, object>
            {
                { "solidworks_revision", app.RevisionNumber() },
                { "active_document", active != null ? active.GetTitle() : null },
                { "open_documents", open },
                { "project_folder", ctx.Settings.ProjectFolder },
            });
        }
    }

    // ---------------------------------------------------------------------
    // get_active_doc - WHY: "make this longer" needs to know it's a part, what units, what material.
    // ---------------------------------------------------------------------

    internal sealed class GetActiveDocTool : ReadTool
    {
        public override string Name { get { return "get_active_doc"; } }
        public override string Description { get { return "Details of the active document: type, path, units, material, configurations, feature count."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var cfgMgr = doc.ConfigurationManager;
            // With no active configuration the name is reported as null, and the material lookup
            // below is given an empty string instead.
            var active = cfgMgr.ActiveConfiguration;

            // feature_count counts the flat GetFeatures array. If that call does not return an
            // array, the top-level walk is counted instead. System bins are excluded in both
            // cases.
            var data = new Dictionary<string, object>
            {
                { "title", doc.GetTitle() },
                { "path", doc.GetPathName() },
                { "type", U.DocTypeName(((IModelDoc2)doc).GetType()) },
                { "document_length_unit", Tree.LengthUnit(doc) },
                { "active_configuration", active != null ? active.Name : null },
                { "configurations", doc.GetConfigurationNames() },
                { "unsaved_changes", doc.GetSaveFlag() },
                { "feature_count", ((doc.FeatureManager.GetFeatures(true) as object[])?.OfType<Feature>()
                    ?? Tree.TopLevel(doc)).Count(f => !Tree.SystemTypes.Contains(f.GetTypeName2())) },
            };

            if (doc is PartDoc part)
            {
                string db;
                // The material is read for the active configuration, and the database name comes
                // back through the out parameter.
                string mat = part.GetMaterialPropertyName2(active != null ? active.Name : "", out db);
                // An empty material name is reported as null. The database value is passed on
                // unchanged.
                data["material"] = string.IsNullOrEmpty(mat) ? (object)null : mat;
                data["material_database"] = db;
            }

            return ToolResult.Data(data);
        }
    }

    // ---------------------------------------------------------------------
    // get_feature_tree - the agent's HANDLE on the model. Without it no tool can reference anything.
    // ---------------------------------------------------------------------

    internal sealed class GetFeatureTreeTool : ReadTool
    {
        public override string Name { get { return "get_feature_tree"; } }
        public override string Description
        {
            get
            {
                return "The FeatureManager design tree of the active document: feature names, types, suppression state "
                     + "and child sketches. Names are what other tools expect.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("include_system", S.Bool("Include system folders (history, sensors, etc.). Default false.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            bool includeSystem = a.Bool("include_system", false);

            var list = new List<object>();
            // Only top-level features become rows; their sub-features appear nested under
            // "children".
            foreach (var f in Tree.TopLevel(doc))
            {
                string type = f.GetTypeName2();
                // System bins are dropped by type name unless include_system is true. Children are
                // never filtered this way.
                if (!includeSystem && Tree.SystemTypes.Contains(type))
                    continue;

                var row = new Dictionary<string, object>
                {
                    { "name", f.Name },
                    { "type", type },
                };

                // The "suppressed" and "children" keys are added only when they apply, so a
                // missing key means not suppressed or no children.
                if (f.IsSuppressed()) row["suppressed"] = true;

                var children = Tree.SubFeatures(f)
                    .Select(s => (object)new Dictionary<string, object> { { "name", s.Name }, { "type", s.GetTypeName2() } })
                    .ToList();
                if (children.Count > 0) row["children"] = children;

                list.Add(row);
            }

            return ToolResult.Data(new Dictionary<string, object>
            {
                { "document", doc.GetTitle() },
                { "features", list },
            });
        }
    }

    // ---------------------------------------------------------------------
    // get_dimensions - the EDITABLE handles. WHY: without names ("D1@Sketch1") the agent can't edit anything.
    // ---------------------------------------------------------------------

    internal sealed class GetDimensionsTool : ReadTool
    {
        public override string Name { get { return "get_dimensions"; } }
        public override string Description
        {
            get
            {
                return "All driving dimensions in the active part/assembly with their names (e.g. 'D1@Sketch1') and values. "
                     + "Lengths in mm, angles in degrees. Use the name with set_dimension.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("feature", S.Str("Only dimensions of this feature (optional).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            string only = a.Str("feature");

            var list = new List<object>();
            var seen = new HashSet<string>();

            // An unknown filter name throws from Find, so a typo fails loudly instead of returning
            // an empty list.
            var byName = only != null ? Tree.Find(doc, only) : null;
            // With a filter, the walk covers that feature and its direct children only. Without
            // one, it covers every feature and sub-feature that All yields.
            foreach (var f in byName != null
                ? new[] { byName }.Concat(Tree.SubFeatures(byName))   // only: the feature and its children
                : Tree.All(doc))
            {
                // Checked once per feature, so a large model stops between features rather than
                // partway through one feature's dimensions.
                if (WorkBudget.Expired)
                    throw new TimeoutException("time limit");
                foreach (DisplayDimension dd in Tree.DisplayDims(f))
                {
                    Dimension d = dd.GetDimension2(0);
                    if (d == null) continue;
                    // The full name combines the dimension name and the feature name, e.g. "D1" +
                    // "@" + "Sketch1" gives "D1@Sketch1". This is the form the Description tells
                    // the agent to pass to set_dimension.
                    string fullName = d.Name + "@" + f.Name;
                    // Skips a name that has already been listed, so each full name appears only
                    // once.
                    if (!seen.Add(fullName)) continue;

                    // Value in the active configuration; falls back to SystemValue.
                    var v = U.Arr(d.GetSystemValue3(1, null));
                    // Falls back to SystemValue when the configuration-specific call returns null
                    // or an empty array.
                    double si = v != null && v.Length > 0 ? v[0] : d.SystemValue;
                    // Only swAngularDimension is reported in degrees. Every other dimension type
                    // is converted with U.Mm and labelled mm.
                    bool angular = dd.Type2 == (int)swDimensionType_e.swAngularDimension;

                    // "kind" strips "sw" and "Dimension" from the enum name: swLinearDimension
                    // becomes "linear" and swAngularDimension becomes "angular". Driven dimensions
                    // stay in the list, with "driven" set to true.
                    var info = new Dictionary<string, object>
                    {
                        { "name", fullName },
                        { "feature", f.Name },
                        { "kind", ((swDimensionType_e)dd.Type2).ToString().Replace("sw", "").Replace("Dimension", "").ToLowerInvariant() },
                        { "value", angular ? (object)U.Deg(si) : U.Mm(si) },
                        { "unit", angular ? "deg" : "mm" },
                        { "driven", d.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven },
                    };
                    list.Add(info);
                }
            }

            return ToolResult.Data(new Dictionary<string, object>
            {
                { "count", list.Count },
                { "dimensions", list },
            });
        }
    }

    // ---------------------------------------------------------------------
    // get_selection - WHY: "this hole" means the face the user selected. Without this the agent is blind to pick context.
    // ---------------------------------------------------------------------

    internal sealed class GetSelectionTool : ReadTool
    {
        public override string Name { get { return "get_selection"; } }
        public override string Description
        {
            get
            {
                return "What the user currently has selected in SOLIDWORKS (faces, edges, features, components) with entity "
                     + "ids usable in other tools. Use when the user says 'this face', 'here', 'the selected edge'.";
            }
        }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var selMgr = (SelectionMgr)doc.SelectionManager;
            // The count sets the loop bound below; indices into the selection manager run from 1
            // to count inclusive.
            int count = selMgr.GetSelectedObjectCount2(-1);

            var items = new List<object>();
            for (int i = 1; i <= count; i++)
            {
                var type = (swSelectType_e)selMgr.GetSelectedObjectType3(i, -1);
                object obj = selMgr.GetSelectedObject6(i, -1);
                // This is null when the selection is not inside a component. The component name,
                // if present, is passed along so face and edge descriptions can be tied to it.
                var comp = selMgr.GetSelectedObjectsComponent4(i, -1) as Component2;

                Dictionary<string, object> info;
                // Faces and edges are delegated to ctx.Entities, which produces ids usable by
                // other tools. Features and components get small inline records. Anything else
                // gets an empty record that still receives selection_type and the pick point.
                if (obj is Face2 face)
                    info = ctx.Entities.DescribeFace(doc, face, comp != null ? comp.Name2 : null);
                else if (obj is Edge edge)
                    info = ctx.Entities.DescribeEdge(doc, edge, comp != null ? comp.Name2 : null);
                else if (obj is Feature fea)
                    info = new Dictionary<string, object> { { "feature", fea.Name }, { "feature_type", fea.GetTypeName2() } };
                else if (obj is Component2 c)
                    info = new Dictionary<string, object> { { "component", c.Name2 }, { "path", c.GetPathName() } };
                else
                    info = new Dictionary<string, object>();

                // The "swSel" prefix is removed and the rest lowercased, e.g. swSelFACES becomes
                // "faces".
                info["selection_type"] = type.ToString().Replace("swSel", "").ToLowerInvariant();

                double[] pt = U.Arr(selMgr.GetSelectionPoint2(i, -1));
                // The pick point is added only when SOLIDWORKS returns a point array.
                if (pt != null) info["pick_point_mm"] = U.Mm(pt);

                items.Add(info);
            }

            return ToolResult.Data(new Dictionary<string, object>
            {
                { "count", count },
                { "selection", items },
            });
        }
    }

    // ---------------------------------------------------------------------
    // get_geometry_summary - coarse shape of the active part/assembly.
    // ---------------------------------------------------------------------

    internal sealed class GetGeometrySummaryTool : ReadTool
    {
        public override string Name { get { return "get_geometry_summary"; } }
        public override string Description
        {
            get
            {
                return "Solid bodies of a part (face/edge counts, bounding box in mm) or the components of "
                     + "an assembly - the active document, or another open one by title/path.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("document", S.Str("Optional title or path of another OPEN part/assembly (default: the active document).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Resolves the "document" argument against open documents, or falls back to the active
            // one.
            var doc = Props.DocByTitleOrActive(ctx, a);

            if (doc is PartDoc part)
            {
                // A null result from GetBodies2 becomes an empty array, and only Body2 items are
                // kept.
                var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                    .OfType<Body2>();

                var list = bodies.Select(b =>
                {
                    if (WorkBudget.Expired)
                        throw new TimeoutException("time limit");
                    // Exact per-body extents for up to 20 bodies; the cheap body box otherwise.
                    double[] box = bodies.Count() <= 20
                        ? PartFeatureSurveyTool.TightBox(b)
                        : null;
                    // If TightBox gives nothing, or was skipped for a body-heavy part, the body's
                    // own box is used.
                    if (box == null) box = U.Arr(b.GetBodyBox());
                    // Both box sources give min x, y, z at indices 0 to 2 and max x, y, z at
                    // indices 3 to 5, so each size is max minus min per axis. For example, x from
                    // 0 to 0.05 gives a size of 0.05 before the mm conversion.
                    return new Dictionary<string, object>
                    {
                        { "name", b.Name },
                        { "faces", b.GetFaceCount() },
                        { "edges", b.GetEdgeCount() },
                        { "bbox_min_mm", new[] { U.Mm(box[0]), U.Mm(box[1]), U.Mm(box[2]) } },
                        { "bbox_max_mm", new[] { U.Mm(box[3]), U.Mm(box[4]), U.Mm(box[5]) } },
                        { "size_mm", new[] { U.Mm(box[3] - box[0]), U.Mm(box[4] - box[1]), U.Mm(box[5] - box[2]) } },
                    };
                }).ToList();

                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "document", doc.GetTitle() },
                    { "bodies", list },
                });
            }

            if (doc is AssemblyDoc asm)
            {
                // The false argument asks for components at every level, not only the top level,
                // so component_count includes nested components.
                var comps = (asm.GetComponents(false) as object[] ?? new object[0])
                    .OfType<Component2>()
                    .ToList();

                double[] box = null;
                // A failing GetBox is ignored, so the summary still returns and simply omits
                // bbox_size_mm.
                try { box = U.Arr(asm.GetBox((int)swBoundingBoxOptions_e.swBoundingBoxIncludeRefPlanes)); }
                catch { }

                var result = new Dictionary<string, object>
                {
                    { "document", doc.GetTitle() },
                    { "component_count", comps.Count },
                };
                if (box != null)
                    result["bbox_size_mm"] = new[] { U.Mm(box[3] - box[0]), U.Mm(box[4] - box[1]), U.Mm(box[5] - box[2]) };
                return ToolResult.Data(result);
            }

            // Drawings, and any other document type, reach this point.
            throw new ToolException("Geometry summary is only available for parts and assemblies.");
        }
    }
}
