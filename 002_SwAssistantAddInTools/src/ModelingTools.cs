/*
 * Defines six SwTool subclasses, each with a name, description and argument schema, doing its work
 * in Execute on ctx.Doc or ctx.Part with values read from Args. Rebuild, undo, suppress and delete
 * return the dictionary from Rebuild.Report, with extra entries passed to it by undo and delete
 * and added afterwards by rebuild. Rename and set_material return only values read back from the
 * model. Errors surface as ToolException with a message addressed to the caller.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class RebuildTool : SwTool
    {
        public override string Name { get { return "rebuild"; } }
        public override string Description { get { return "Force a full rebuild of the active document and report features with errors, and the sketches that are under-defined right now (in an assembly: of its parts)."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }
        public override bool RecordsUndo { get { return false; } }

        // A sketch reporting under-defined — straight from the sketch solver, no parsing.
        private static IEnumerable<string> UnderDefined(ModelDoc2 doc)
        {
            // Only features whose type name is "ProfileFeature" and whose specific feature is a
            // Sketch are checked.
            foreach (Feature f in Tree.All(doc))
            {
                if (f.GetTypeName2() != "ProfileFeature") continue;
                var skt = f.GetSpecificFeature2() as Sketch;
                if (skt == null) continue;
                int status;
                // A sketch whose status query throws is skipped instead of failing the whole scan.
                try { status = skt.GetConstrainedStatus(); } catch { continue; }
                if (status == (int)swConstrainedStatus_e.swUnderConstrained) yield return f.Name;
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var report = Rebuild.Report(doc);

            var under = new List<string>();
            try
            {
                // UnderDefined is lazy, so exceptions while walking the tree occur inside AddRange
                // and are caught below.
                if (doc is PartDoc) under.AddRange(UnderDefined(doc));
                else if (doc is AssemblyDoc asm)
                {
                    // Walk the unsuppressed parts, each file once.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // GetComponents(false) returns components at every level, not only top-level
                    // ones. A null result becomes an empty array, and OfType drops non-Component2
                    // items.
                    foreach (Component2 c in System.Linq.Enumerable.OfType<Component2>(asm.GetComponents(false) as object[] ?? new object[0]))
                    {
                        if (c.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed) continue;
                        object o = c.GetModelDoc2();
                        var part = o as ModelDoc2;
                        // Subassemblies and components whose model is not available (null) are
                        // skipped; only parts are checked.
                        if (part == null || !(part is PartDoc)) continue;
                        // Dedupe key is the path, or the title for unsaved parts, ignoring case. A
                        // part placed five times is scanned once.
                        if (!seen.Add(part.GetPathName() ?? part.GetTitle())) continue;
                        // Entries read like "Sketch3 in bracket.sldprt".
                        foreach (string n in UnderDefined(part)) under.Add(n + " in " + System.IO.Path.GetFileName(part.GetPathName() ?? part.GetTitle()));
                    }
                }
                // Set only after the whole walk succeeds, so any exception leaves the report
                // without this key.
                report["under_defined_sketches"] = under;
            }
            catch { /* informational only */ }
            return ToolResult.Data(report);
        }
    }

    internal sealed class UndoTool : SwTool
    {
        public override string Name { get { return "undo"; } }
        public override string Description { get { return "Undo the last N operations in the active document. Each assistant tool call is one undo step named 'AI: <tool>'."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None, ("steps", (object)S.Int("Number of steps (default 1)."))); } }
        public override bool RecordsUndo { get { return false; } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Values below one are clamped: 0 or -3 undo one step.
            int n = Math.Max(1, a.Int("steps", 1));
            doc.EditUndo2(n);
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "undone_steps", n } }));
        }
    }

    internal sealed class RenameFeatureTool : SwTool
    {
        public override string Name { get { return "rename_feature"; } }
        public override string Description { get { return "Rename a feature, sketch, plane or mate to a meaningful name."; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(new[] { "name", "new_name" }, ("name", (object)S.Str("Current name.")), ("new_name", (object)S.Str("New name."))); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            Feature f = Tree.Find(ctx.Doc, a.ReqStr("name"));
            f.Name = a.ReqStr("new_name");
            // Reports the name read back from the feature, not the requested string.
            return ToolResult.Data(new Dictionary<string, object> { { "renamed_to", f.Name } });
        }
    }

    internal sealed class SuppressFeatureTool : SwTool
    {
        public override string Name { get { return "suppress_features"; } }
        public override string Description { get { return "Suppress or unsuppress features in the active configuration."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "names", "suppress" },
                    ("names", (object)S.Arr(S.Str("Feature name"), "Features.")),
                    ("suppress", (object)S.Bool("true = suppress, false = unsuppress.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Suppresses when "suppress" is absent.
            var action = a.Bool("suppress", true) ? swFeatureSuppressionAction_e.swSuppressFeature
                                                  : swFeatureSuppressionAction_e.swUnSuppressFeature;
            foreach (string name in a.StrList("names"))
            {
                Feature f = Tree.Find(doc, name);
                // Applies to the active configuration only. The first failure throws, leaving
                // earlier features changed and returning no rebuild report.
                if (!f.SetSuppression2((int)action, (int)swInConfigurationOpts_e.swThisConfiguration, null))
                    throw new ToolException("Could not change suppression of '" + name + "'.");
            }
            return ToolResult.Data(Rebuild.Report(doc));
        }
    }

    internal sealed class DeleteFeatureTool : SwTool
    {
        public override string Name { get { return "delete_features"; } }
        public override string Description { get { return "Delete features (and their absorbed sketches). Destructive; prefer suppress_features when unsure."; } }
        public override ToolRisk Risk { get { return ToolRisk.Destructive; } }
        public override Dictionary<string, object> Schema { get { return S.Obj(new[] { "names" }, ("names", (object)S.Arr(S.Str("Feature name"), "Features to delete."))); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Clearing first and appending only for i > 0 makes the selection exactly the named
            // features.
            doc.ClearSelection2(true);
            var names = a.StrList("names");
            for (int i = 0; i < names.Count; i++)
            {
                Feature f = Tree.Find(doc, names[i]);
                f.Select2(i > 0, 0);
            }
            // swDeleteSelectionOptions_e.swDelete_Absorbed: also removes absorbed features such as sketches.
            if (!doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Absorbed))
                throw new ToolException("SOLIDWORKS refused to delete the selection (other features may depend on it).");
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "deleted", names } }));
        }
    }

    internal sealed class SetMaterialTool : SwTool
    {
        public override string Name { get { return "set_material"; } }
        public override string Description { get { return "Assign a material to the active part from the SOLIDWORKS material library, e.g. 'AISI 304', '6061-T6 (SS)', 'ABS', 'Plain Carbon Steel'."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "material" },
                    ("material", (object)S.Str("Exact material name as in the SOLIDWORKS library.")),
                    ("database", (object)S.Str("Material database (default 'SOLIDWORKS Materials').")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            PartDoc part = ctx.Part;
            // An empty string is passed when there is no active configuration.
            string config = ctx.Doc.ConfigurationManager.ActiveConfiguration?.Name ?? "";
            string db = a.Str("database", "SOLIDWORKS Materials");
            // The material set call returns nothing, so success is checked by reading the material
            // back.
            part.SetMaterialPropertyName2(config, db, a.ReqStr("material"));

            string actual, actualDb;
            actual = part.GetMaterialPropertyName2(config, out actualDb);
            // Compared ignoring case, so "abs" matches "ABS". On a mismatch the error reports the
            // material actually assigned.
            if (!string.Equals(actual, a.ReqStr("material"), StringComparison.OrdinalIgnoreCase))
                throw new ToolException("Material '" + a.ReqStr("material") + "' was not found in '" + db + "'. Current material: '" + actual + "'.");
            return ToolResult.Data(new Dictionary<string, object> { { "material", actual }, { "database", actualDb } });
        }
    }
}
