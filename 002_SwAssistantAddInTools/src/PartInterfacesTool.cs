/*
 * Reports how one assembly component is mated, for use in drawing work. The tool resolves the
 * assembly, either a named open assembly or the active document, and finds the component. Collect
 * then walks the component's mates and picks out the mate entity that belongs to this component.
 * It lists the other entities as partners and, when configurations line up, maps the mated face
 * back to a face on the part. MatchFace finds that face by first filtering part faces by area. It
 * then confirms each candidate by checking that its assembly-context counterpart is the same
 * entity as the mated face.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>All mates in which an assembly component participates, the other components,
    /// and the mated (part) faces — what a drafter needs for datums, fit callouts and tolerance
    /// stacks.</summary>
    internal sealed class PartInterfacesTool : ReadTool
    {
        public override string Name { get { return "get_part_interfaces"; } }
        public override string Description { get { return "For a component in the active assembly: every mate it takes part in, the partner component, and the part's mated face/edge with geometry and a face id registered on the PART (usable in drawing tools). Use it to derive datums (primary = main seating face, etc.), position tolerances for fastener/pin holes, perpendicularity/flatness of seating faces, and fits for concentric mates."; } }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(new[] { "component" }, S.P("assembly", S.Str("Exact title/path of an open background assembly. No activation needed.")), S.P("component", S.Str("Component instance name, e.g. 'Bracket-1'."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // With "assembly" given, the open documents are searched for an assembly whose title
            // or path matches, ignoring case. If none matches, model is null and the next line
            // throws; the same happens when the active document is not an assembly.
            ModelDoc2 model = a.Has("assembly") ? (ctx.App.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>().FirstOrDefault(d => d is AssemblyDoc && (string.Equals(d.GetTitle(), a.Str("assembly"), System.StringComparison.OrdinalIgnoreCase) || string.Equals(d.GetPathName(), a.Str("assembly"), System.StringComparison.OrdinalIgnoreCase))) : ctx.Doc;
            Component2 comp = Asm.Find(model as AssemblyDoc ?? throw new ToolException("Open the parent assembly and provide its exact title/path."), a.ReqStr("component"));
            return ToolResult.Data(Collect(ctx, model, comp));
        }

        internal static Dictionary<string, object> Collect(ToolContext ctx, ModelDoc2 asmDoc, Component2 comp)
        {
            // GetModelDoc2 gives no document for lightweight or suppressed components, so nothing
            // about faces could be read.
            ModelDoc2 part = comp.GetModelDoc2() as ModelDoc2 ?? throw new ToolException("Component is lightweight or suppressed; resolve it first.");
            // Face matching is trusted only when the part's loaded configuration has the same name
            // as the one the component references. Otherwise the loaded geometry may not be what
            // the assembly shows.
            bool sameConfiguration = string.Equals(part.ConfigurationManager.ActiveConfiguration?.Name, comp.ReferencedConfiguration, System.StringComparison.OrdinalIgnoreCase);
            var mates = new List<object>();
            foreach (Mate2 mate in (comp.GetMates() as object[] ?? new object[0]).OfType<Mate2>())
            {
                Feature mf = mate as Feature;
                // mine ends as the last entity index whose component name equals this component's.
                // Entities without a component, such as assembly planes, are passed over by the
                // null checks.
                int mine = -1;
                for (int m = 0; m < mate.GetMateEntityCount(); m++)
                    if (((MateEntity2)mate.MateEntity(m))?.ReferenceComponent?.Name2 == comp.Name2) mine = m;
                // Mates in which no entity belongs to this component are left out of the result.
                if (mine < 0) continue;
                // Every other entity is a partner; one without a component is reported as
                // "(assembly)".
                string[] partners = Enumerable.Range(0, mate.GetMateEntityCount()).Where(i => i != mine)
                    .Select(i => ((MateEntity2)mate.MateEntity(i))?.ReferenceComponent?.Name2 ?? "(assembly)").ToArray();
                // The mate type comes from the enum name with "swMate" removed and lowercased,
                // e.g. swMateCOINCIDENT becomes "coincident". Suppression is "unknown" when the
                // mate is not a Feature.
                var info = new Dictionary<string, object> { { "mate", mf?.Name ?? "mate" }, { "type", ((swMateType_e)mate.Type).ToString().Replace("swMate", "").ToLowerInvariant() }, { "partners", partners }, { "suppressed", mf != null ? mf.IsSuppressed() : (object)"unknown" } };
                object r = ((MateEntity2)mate.MateEntity(mine)).Reference;
                // A face is mapped only when configurations match; a feature reference such as a
                // plane is recorded by name either way. A face under mismatched configurations
                // gets neither key.
                if (sameConfiguration && r is Face2)
                {
                    var pf = MatchFace(ctx, part, comp, (Face2)r);
                    if (pf != null) info["part_face"] = pf;
                }
                else if (r is Feature) info["part_reference"] = ((Feature)r).Name;
                mates.Add(info);
            }
            return new Dictionary<string, object> {
                { "assembly", ModelContextTool.Identity(asmDoc) },
                { "assembly_configuration", asmDoc.ConfigurationManager.ActiveConfiguration?.Name },
                { "component", comp.Name2 },
                { "component_configuration", comp.ReferencedConfiguration },
                { "configuration_matches_loaded_part", sameConfiguration },
                { "transform", U.Arr(comp.Transform2?.ArrayData) },
                { "part", part.GetTitle() },
                { "mates", mates },
                { "hint", sameConfiguration ? "Confirm contact/locator functions with the engineer; mates do not specify fit, loads, datum precedence or tolerance magnitudes." : "Configuration mismatch: face associations omitted. Inspect the referenced configuration before using these mates for a drawing." }
            };
        }

        /// <summary>Find the part face corresponding to an assembly face by geometric match.</summary>
        private static Dictionary<string, object> MatchFace(ToolContext ctx, ModelDoc2 part, Component2 comp, Face2 asmFace)
        {
            // A component backed by an assembly rather than a part yields no part face.
            PartDoc p = part as PartDoc;
            if (p == null) return null;
            // Only visible solid bodies are searched, since the second argument of GetBodies2
            // limits the result to visible bodies.
            foreach (Body2 b in (p.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
                foreach (Face2 f in (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                {
                    // Area is a cheap pre-filter before the costlier correspondence check. The
                    // tolerance is 1e-5 of the assembly face's area but at least 1e-10, so a 0.002
                    // m² face allows a 2e-8 difference.
                    if (System.Math.Abs(f.GetArea() - asmFace.GetArea()) > System.Math.Max(1e-10, asmFace.GetArea() * 1e-5)) continue;
                    // The part face is mapped into this component's assembly context and compared
                    // with the mated face; the first face found to be the same is described and
                    // returned.
                    Entity corr = comp.IGetCorrespondingEntity((Entity)f);
                    if (corr != null && ctx.App.IsSame(corr, asmFace) == (int)swObjectEquality.swObjectSame)
                        return ctx.Entities.DescribeFace(part, f, null);
                }
            // No matching face means the mate entry carries no part_face key.
            return null;
        }
    }
}
