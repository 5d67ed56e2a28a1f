using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
#if LEFT_OUT_OF_BUILD // another version of AddMateTool; the built one is AddMateTool.cs
    /// <summary>Adds a mate between two entities of the active assembly.</summary>
    internal sealed class AddMateTool : SwTool
    {
        public override string Name { get { return "add_mate"; } }
        public override string Description
        {
            get
            {
                return "Add a mate between two entities in the active assembly. Entities are face/edge ids from find_entities (with component filter), or plane references like 'plane:Front Plane@Bracket-1' (a plane of the component Bracket-1 - the file name plus its instance number) / 'plane:Top Plane' (assembly plane). Distances in mm, angles in degrees.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "type", "entity1", "entity2" },
                    S.P("type", S.Str("Mate type.", Types.Keys.ToArray())),
                    S.P("entity1", S.Str("First entity id or plane reference.")),
                    S.P("entity2", S.Str("Second entity id or plane reference.")),
                    S.P("alignment", S.Str("Alignment (default closest).", "aligned", "anti_aligned", "closest")),
                    S.P("distance_mm", S.Num("Distance for distance mates.")),
                    S.P("angle_deg", S.Num("Angle for angle mates.")),
                    S.P("flip", S.Bool("Flip dimension direction.")),
                    S.P("lock_rotation", S.Bool("Concentric: lock rotation.")),
                    S.P("name", S.Str("Name for the mate.")));
            }
        }

        private static readonly Dictionary<string, int> Types = new Dictionary<string, int>
        {
            { "coincident", (int)swMateType_e.swMateCOINCIDENT },
            { "concentric", (int)swMateType_e.swMateCONCENTRIC },
            { "parallel", (int)swMateType_e.swMatePARALLEL },
            { "perpendicular", (int)swMateType_e.swMatePERPENDICULAR },
            { "tangent", (int)swMateType_e.swMateTANGENT },
            { "distance", (int)swMateType_e.swMateDISTANCE },
            { "angle", (int)swMateType_e.swMateANGLE },
            { "lock", (int)swMateType_e.swMateLOCK },
        };

        /// <summary>Selects a mate reference: a live id, or "plane:Name@Component" / "plane:Name".</summary>
        private static void SelectRef(ToolContext ctx, ModelDoc2 doc, string r, bool append)
        {
            if (!r.StartsWith("plane:", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Entities.Select(doc, new List<string> { r }, append, 1);
                return;
            }
            // Drops the "plane:" prefix, which is six characters long.
            var raw = r.Substring(6);
            var assembly = (doc.GetTitle() ?? "");
            // The title can carry the ".SLDASM" extension; it is cut off because the
            // component-plane candidate names the assembly without it. Example: "Gearbox.SLDASM"
            // becomes "Gearbox".
            if (assembly.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)) assembly = assembly.Substring(0, assembly.Length - 7);
            // Splitting on '@' gives one part for an assembly plane and two for "Plane@Component".
            // Any further '@' segments are used only by the as-given candidate.
            var parts = raw.Split('@').Select(p => p.Trim()).ToArray();

            // A component plane is tried as "Plane@Component@Assembly" and as given;
            // the default plane names "front", "top" and "right" are completed to "Front Plane" etc.
            if (new[] { "front", "top", "right" }.Contains(parts[0].ToLowerInvariant()))
                parts[0] = char.ToUpperInvariant(parts[0][0]) + parts[0].Substring(1).ToLowerInvariant() + " Plane";
            // An assembly plane is tried by its bare name. A component plane is tried first with
            // the assembly name appended, then exactly as written. Distinct keeps the as-given
            // form from being tried twice when it already names the assembly.
            var candidates = parts.Length == 1
                ? new List<string> { parts[0] }
                : new List<string> { parts[0] + "@" + parts[1] + "@" + assembly, string.Join("@", parts) };
            // Any stops at the first candidate that selects, so a later form never adds a second
            // selection.
            if (!candidates.Distinct().Any(c => doc.Extension.SelectByID2(c, "PLANE", 0, 0, 0, append, 1, null, 0)))
                throw new ToolException("Could not select '" + r + "'. Use 'plane:<Plane>@<Component>' (e.g. 'plane:Front Plane@Lid-1') or an assembly plane name; the component name is the one insert_component returned.");
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var asm = ctx.Assembly;

            int type;
            // The type is checked before anything is selected, so an unknown type leaves the
            // current selection untouched.
            if (!Types.TryGetValue(a.ReqStr("type"), out type)) throw new ToolException("Unknown mate type.");

            // The mate uses whatever is selected. Clearing first and selecting entity2 with append
            // keeps the selection to exactly these two references.
            doc.ClearSelection2(true);
            SelectRef(ctx, doc, a.ReqStr("entity1"), false);
            SelectRef(ctx, doc, a.ReqStr("entity2"), true);

            // Any alignment other than "aligned" or "anti_aligned" falls back to closest,
            // including values the schema does not list.
            var align = a.Str("alignment", "closest") == "aligned" ? (int)swMateAlign_e.swMateAlignALIGNED
                : a.Str("alignment", "closest") == "anti_aligned" ? (int)swMateAlign_e.swMateAlignANTI_ALIGNED
                : (int)swMateAlign_e.swMateAlignCLOSEST;

            int error;
            // The one distance is passed as value, upper and lower limit, and the one angle the
            // same way, so no limit range is set. Unused values stay at 0 for mate types that take
            // no dimension. Millimetres and degrees are converted to metres and radians.
            var mate = asm.AddMate5(type, align, a.Bool("flip", false),
                U.M(a.Num("distance_mm", 0)), U.M(a.Num("distance_mm", 0)), U.M(a.Num("distance_mm", 0)),
                1.0, 1.0, U.Rad(a.Num("angle_deg", 0)), U.Rad(a.Num("angle_deg", 0)), U.Rad(a.Num("angle_deg", 0)),
                false, a.Bool("lock_rotation", false), 0, out error);

            // The selection is cleared before the null check so that a failed mate does not leave
            // the two references selected.
            doc.ClearSelection2(true);
            if (mate == null) throw new ToolException("Mate failed (" + (swAddMateError_e)error + "). The entities may be incompatible for this mate type or over-define the assembly.");

            var feature = (Feature)mate;
            // A rejected name is ignored and the mate keeps its default name. The reported name is
            // read back from the feature, so it shows the name actually used.
            if (a.Has("name")) { try { feature.Name = a.Str("name", null); } catch { } }
            // The rebuild runs before the report so that it reflects the state with the new mate
            // applied.
            asm.EditRebuild();
            return ToolResult.Data(Rebuild.Report(doc, new Dictionary<string, object> { { "mate", feature.Name } }));
        }
    }
#endif

    /// <summary>Fixes or floats a component.</summary>
    internal sealed class FixComponentTool : SwTool
    {
        public override string Name { get { return "fix_component"; } }
        public override string Description { get { return "Fix or float a component in the active assembly."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "component", "fixed" },
                    S.P("component", S.Str("Component instance name, e.g. 'Plate-1'.")),
                    S.P("fixed", S.Bool("true = fix, false = float.")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var asm = ctx.Assembly;
            var c = Asm.Find(asm, a.ReqStr("component"));
            // FixComponent and UnfixComponent act on the current selection, so only this component
            // may be selected.
            doc.ClearSelection2(true);
            c.Select4(false, null, false);
            if (a.Bool("fixed", true)) asm.FixComponent(); else asm.UnfixComponent();
            doc.ClearSelection2(true);
            // The state is read back from the component rather than echoed from the argument.
            return ToolResult.Data(new Dictionary<string, object> { { "component", c.Name2 }, { "fixed", c.IsFixed() } });
        }
    }

    /// <summary>Moves an unfixed component to a new origin, keeping its orientation.</summary>
    internal sealed class MoveComponentTool : SwTool
    {
        public override string Name { get { return "move_component"; } }
        public override string Description { get { return "Move a floating, unmated component to a new position (mm), keeping its orientation. Mates override this."; } }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "component", "position_mm" },
                    S.P("component", S.Str("Component instance name.")),
                    S.P("position_mm", S.Vec3("New origin position [x,y,z].")));
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var c = Asm.Find(ctx.Assembly, a.ReqStr("component"));
            if (c.IsFixed()) throw new ToolException("Component is fixed; float it first with fix_component.");
            // The returned values are in millimetres, while the transform holds metres in its
            // translation slots.
            var m = U.Arr(c.Transform2.ArrayData).ToArray();
            var p = a.Vec("position_mm");
            // Slots 9 to 11 of the transform array hold the translation. Replacing only these
            // keeps the rotation in 0 to 8 and the scale. Example: [100, 0, 50] mm becomes 0.1, 0,
            // 0.05 m.
            m[9] = U.M(p[0]); m[10] = U.M(p[1]); m[11] = U.M(p[2]);
            var math = (MathUtility)ctx.App.GetMathUtility();
            c.Transform2 = (MathTransform)math.CreateTransform((object)m);
            doc.GraphicsRedraw2();
            return ToolResult.Data(new Dictionary<string, object> { { "component", c.Name2 }, { "position_mm", Asm.Position(c) } });
        }
    }
    /// <summary>Lists the assembly's parts and sub-assemblies with their custom properties.</summary>
    internal sealed class GetBomTool : ReadTool
    {
        public override string Name { get { return "get_bom"; } }
        public override string Description
        {
            get { return "Bill of materials of the active assembly: one row per distinct part / sub-assembly (file and configuration) with quantity, description, part number, material and - for bought parts - manufacturer, manufacturer part number and catalogue link, read from the components' custom properties (Description, PartNumber, Manufacturer, ManufacturerPartNumber, CatalogueLink)."; }
        }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, S.P("top_level_only", S.Bool("Only the top-level components (default true); false lists the parts inside sub-assemblies."))); }
        }

        /// <summary>
        /// Property names are compared on letters and digits only, ignoring case. Example: "Part
        /// No." and "part_no" both become "partno".
        /// </summary>
        static string Key(string name)
        {
            return new string((name ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// The document-level properties (empty configuration name) are searched before the
        /// configuration's own, so a document-level value wins. The first matching name with a
        /// non-blank resolved value is returned. If none is found the result is "" and the field is
        /// left out.
        /// </summary>
        static string Prop(ModelDoc2 doc, string config, params string[] names)
        {
            foreach (var cfg in (new[] { "", config ?? "" }).Distinct())
            {
                CustomPropertyManager mgr = null;
                // A configuration whose property manager cannot be read is skipped instead of
                // failing the whole BOM.
                try { mgr = doc.Extension.get_CustomPropertyManager(cfg); } catch { continue; }
                if (mgr == null) continue;
                foreach (var n in (mgr.GetNames() as object[] ?? new object[0]).OfType<string>())
                {
                    if (!names.Contains(Key(n))) continue;
                    bool wasResolved, linkToProperty;
                    string value, resolvedValue;
                    // Only the resolved value is used, so linked or expression values appear as
                    // evaluated text.
                    mgr.Get6(n, false, out value, out resolvedValue, out wasResolved, out linkToProperty);
                    if (!string.IsNullOrWhiteSpace(resolvedValue))
                    {
                        return resolvedValue.Trim();
                    }
                }
            }
            return "";
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var asm = ctx.Assembly;

            var rows = new List<Dictionary<string, object>>();
            var comps = Asm.Components(asm, a.Bool("top_level_only", true));
            // Suppressed and BOM-excluded instances are dropped. The rest are grouped by path,
            // ignoring case, plus referenced configuration, so each file and configuration pair
            // becomes one row. The group size becomes the quantity.
            foreach (var grp in comps.Where(c => c.GetSuppression2() != (int)swComponentSuppressionState_e.swComponentSuppressed && !c.ExcludeFromBOM)
                                     .GroupBy(c => (c.GetPathName() ?? "").ToLowerInvariant() + "|" + c.ReferencedConfiguration))
            {
                var c = grp.First();
                var path = c.GetPathName() ?? "";
                var row = new Dictionary<string, object>
                {
                    { "item", rows.Count + 1 }, { "quantity", grp.Count() }, { "file", Path.GetFileName(path) },
                    { "type", path.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase) ? "assembly" : "part" },
                };
                // Empty values are not added, so a missing property is absent from the row rather
                // than an empty string.
                void Put(string key, string value) { if (value.Length > 0) row[key] = value; }
                // The model can be null, for example when a component is not loaded. The row then
                // keeps only item, quantity, file and type.
                var model = c.GetModelDoc2() as ModelDoc2;
                if (model != null)
                {
                    string config = c.ReferencedConfiguration;
                    Put("description", Prop(model, config, "description"));
                    Put("part_number", Prop(model, config, "partnumber", "partno", "number"));
                    var mat = Prop(model, config, "material");
                    // A material custom property takes precedence. The material assigned to a part
                    // in this configuration is only the fallback, and assemblies have none.
                    if (mat.Length == 0)
                    {
                        var part = model as PartDoc;
                        if (part != null)
                        {
                            try { string db; mat = part.GetMaterialPropertyName2(config ?? "", out db) ?? ""; } catch { }
                        }
                    }
                    Put("material", mat);
                    Put("manufacturer", Prop(model, config, "manufacturer", "vendor", "supplier"));
                    Put("manufacturer_part_number", Prop(model, config, "manufacturerpartnumber", "mpn", "vendorpartnumber", "vendorno", "catalognumber", "cataloguenumber"));
                    Put("catalogue_link", Prop(model, config, "cataloguelink", "cataloglink", "datasheet", "datasheetlink", "link", "url"));
                }
                rows.Add(row);
            }
            // A row counts as a bought part only when it has a manufacturer part number.
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "assembly", ((ModelDoc2)asm).GetTitle() }, { "rows", rows },
                { "bought_parts", rows.Count(r => r.ContainsKey("manufacturer_part_number")) },
            });
        }
    }

    /// <summary>Reports mass, volume, surface area, center of mass and inertia of the active part/assembly.</summary>
    internal sealed class MassPropertiesTool : ReadTool
    {
        public override string Name { get { return "get_mass_properties"; } }
        public override string Description
        {
            get { return "Mass properties of the active part/assembly from SOLIDWORKS: mass (kg), volume, surface area, center of mass (mm), density, moments of inertia about the center of mass. Accuracy depends on the assigned material; check it with get_active_doc."; }
        }
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // The model is rebuilt first so the values reflect the current geometry.
            doc.ForceRebuild3(false);
            var mp = doc.Extension.CreateMassProperty()
                ?? throw new ToolException("Mass properties are not available (no solid geometry?).");
            var com = U.Arr(mp.CenterOfMass);
            var moments = U.Arr(mp.GetMomentOfInertia(0));
            var result = new Dictionary<string, object>
            {
                { "mass_kg", U.R(mp.Mass, 6) },
                { "volume_mm3", U.R(mp.Volume * 1e9, 3) },
                { "volume_cm3", U.R(mp.Volume * 1e6, 4) },
                { "surface_area_mm2", U.R(mp.SurfaceArea * 1e6, 3) },
                { "density_kg_m3", U.R(mp.Density, 3) },
                { "center_of_mass_mm", com == null ? (object)null : U.Mm(com) },
            };
            // The tensor is reported only when all nine components are present. kg·m² times 1e6
            // gives kg·mm².
            if (moments != null && moments.Length == 9)
                result["inertia_tensor_about_com_kg_mm2"] = moments.Select(v => U.R(v * 1e6, 4)).ToArray();
            var part = doc as PartDoc;
            if (part != null) { string db; result["material"] = part.GetMaterialPropertyName2(doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", out db); }
            return ToolResult.Data(result);
        }
    }

    /// <summary>Reports distance / length / angle / area measurements via the SOLIDWORKS Measure tool.</summary>
    internal sealed class MeasureTool : ReadTool
    {
        public override string Name { get { return "measure"; } }
        public override string Description { get { return "Measure one or two entities (ids from find_entities/get_selection): distance, center distance, angle, length, area, diameter, radius. Lengths in mm, angles in degrees."; } }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(new[] { "ids" }, S.P("ids", S.Arr(S.Str("Entity id"), "One or two entity ids."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var ids = a.StrList("ids");
            if (ids.Count == 0 || ids.Count > 2) throw new ToolException("Pass one or two entity ids.");
            doc.ClearSelection2(true);
            ctx.Entities.Select(doc, ids, false, 0);
            var m = doc.Extension.CreateMeasure();
            if (!m.Calculate(null)) throw new ToolException("SOLIDWORKS could not measure this selection.");
            var r = new Dictionary<string, object>();
            // Measure reports a quantity that does not apply to the selection as a negative value.
            // Only values of zero or more are kept, so the result lists just what applies.
            Action<string, double> put = (k, v) => { if (v >= 0) r[k] = U.Mm(v); };
            put("distance_mm", m.Distance);
            put("center_distance_mm", m.CenterDistance);
            put("normal_distance_mm", m.NormalDistance);
            put("length_mm", m.Length);
            put("diameter_mm", m.Diameter);
            put("radius_mm", m.Radius);
            put("perimeter_mm", m.Perimeter);
            put("arc_length_mm", m.ArcLength);
            // m² times 1e6 gives mm².
            if (m.Area >= 0) r["area_mm2"] = U.R(m.Area * 1e6, 4);
            if (m.Angle >= 0) r["angle_deg"] = U.Deg(m.Angle);
            doc.ClearSelection2(true);
            return ToolResult.Data(r);
        }
    }

    /// <summary>Runs interference detection on the active assembly.</summary>
    internal sealed class InterferenceTool : ReadTool
    {
        public override string Name { get { return "check_interference"; } }
        public override string Description { get { return "Interference detection on the active assembly: lists interfering component pairs and overlap volume (mm³)."; } }
        public override Dictionary<string, object> Schema
        {
            get { return S.Obj(S.None, S.P("treat_coincidence_as_interference", S.Bool("Report touching faces as interference. Default false."))); }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var mgr = ctx.Assembly.InterferenceDetectionManager;
            // Both options are set before GetInterferences so that they apply to this run.
            mgr.TreatCoincidenceAsInterference = a.Bool("treat_coincidence_as_interference", false);
            mgr.IncludeMultibodyPartInterferences = true;
            var rows = new List<object>();
            try
            {
                var ints = mgr.GetInterferences() as object[] ?? new object[0];
                foreach (var obj in ints.OfType<Interference>())
                    rows.Add(new Dictionary<string, object>
                    {
                        { "components", (obj.Components as object[] ?? new object[0]).OfType<Component2>().Select(c => c.Name2).ToArray() },
                        { "volume_mm3", U.R(obj.Volume * 1e9, 4) },
                        { "possible", obj.IsPossibleInterference },
                    });
            }
            finally { mgr.Done(); }
            return ToolResult.Data(new Dictionary<string, object> { { "interference_count", rows.Count }, { "interferences", rows } });
        }
    }
}
