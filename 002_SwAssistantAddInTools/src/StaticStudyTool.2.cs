/*
 * Builds and runs a linear static Simulation study on the active saved part and returns a summary
 * of its results. Execute checks the document and gets the Simulation API through GetSimulation,
 * which loads the add-in if needed. It replaces any study of the same name, optionally sets the
 * material on the first solid body, and adds one fixed restraint plus each requested force or
 * pressure on faces resolved by Faces. It then meshes, solves and reads the stress and
 * displacement extremes, adding a factor of safety when the material's yield strength can be read.
 * Failing steps throw ToolException, with the API error code where one is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Linear static FEA through SOLIDWORKS Simulation: fixed restraints + forces/pressures,
    /// mesh, run, report von Mises stress, displacement and factor of safety. Requires the Simulation
    /// add-in.</summary>
    internal sealed class StaticStudyTool : SwTool
    {
        public override string Name { get { return "run_static_study"; } }

        public override string Description
        {
            get
            {
                return "Run a linear static FEA study with SOLIDWORKS Simulation on the active part: fixed faces, " +
                    "normal forces (N) and pressures (MPa) on faces, then report max von Mises stress (MPa), max " +
                    "displacement (mm), material yield strength and factor of safety. Uses the part's material " +
                    "unless one is given. Face ids come from find_entities. Requires SOLIDWORKS Simulation " +
                    "(Premium or Simulation licence).";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "fixed_face_ids", "loads" }, new (string, object)[]
                {
                    ("study_name", S.Str("Study name (default 'AI Static').")),
                    ("fixed_face_ids", S.Arr(S.Str("Face id"), "Faces with a fixed restraint.")),
                    ("loads", S.Arr(S.Obj(new[] { "type", "face_ids", "value" }, new (string, object)[]
                    {
                        ("type", S.Str("Load type.", "force", "pressure")),
                        ("face_ids", S.Arr(S.Str("Face id"), "Faces carrying the load.")),
                        ("value", S.Num("Force in N (total, normal to the faces) or pressure in MPa.")),
                        ("reverse", S.Bool("Reverse the load direction (default: pushes into the face).")),
                    }), "Loads.")),
                    ("material", S.Str("Optional SOLIDWORKS library material for the study, e.g. 'AISI 1020'.")),
                    ("mesh_quality", S.Str("Mesh quality (default high).", "high", "draft")),
                });
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var model = ctx.Doc;
            // Only part documents are accepted, and the path check follows because Simulation
            // needs a saved file.
            if (!(model is SolidWorks.Interop.sldworks.PartDoc)) throw new ToolException("run_static_study currently supports parts. Open the part to analyse.");
            if (string.IsNullOrEmpty(model.GetPathName())) throw new ToolException("Save the part first (Simulation needs a saved document).");

            var sim = GetSimulation(ctx.App);
            var cwDoc = sim.ActiveDoc;
            if (cwDoc == null) throw new ToolException("Simulation could not access the active document.");

            int err;
            string name = a.Str("study_name", "AI Static");
            var manager = cwDoc.StudyManager;
            // A study that already has the requested name is deleted so the new one can take that
            // name. The loop breaks right after deleting, so it never reads the study list again
            // after a removal.
            for (int i = 0; i < manager.StudyCount; i++)
            {
                var existing = manager.GetStudy(i);
                if (existing != null && existing.Name == name) { manager.DeleteStudy(name); break; }
            }
            // The null-coalescing throw reports the err value set by the create call.
            SolidWorks.Interop.cosworks.CWStudy study = manager.CreateNewStudy3(name, 0, 0, out err)
                ?? throw new ToolException("Could not create the study (error " + err + ").");

            // material
            var component = study.SolidManager.GetComponentAt(0, out err);
            var body = component != null ? component.GetSolidBodyAt(0, out err) : null;
            if (body == null) throw new ToolException("The part has no solid body to analyse.");
            if (a.Has("material"))
            {
                // A zero return from SetLibraryMaterial is treated as "not found". Without a
                // 'material' argument, the part's current material stays in use.
                int r = body.SetLibraryMaterial("SOLIDWORKS Materials", a.Str("material", null));
                if (r == 0) throw new ToolException("Material '" + a.Str("material", null) + "' was not found in the SOLIDWORKS library.");
            }

            var loads = study.LoadsAndRestraintsManager;
            // One restraint covers all the fixed faces. Faces throws on an empty list, so
            // fixed_face_ids must name at least one face.
            object[] fixedFaces = Faces(ctx, model, a.StrList("fixed_face_ids"));
            var restraint = loads.AddRestraint(0 /*fixed*/, fixedFaces, null, out err);
            if (restraint == null) throw new ToolException("Could not add the fixed restraint (error " + err + ").");

            List<string> applied = new List<string>();
            foreach (Args load in a.Objects("loads"))
            {
                object[] faces = Faces(ctx, model, load.StrList("face_ids"));
                double value = load.ReqNum("value");
                bool reverse = load.Bool("reverse", false);
                // Any type other than exactly "pressure" falls through to the force branch.
                if (load.ReqStr("type") == "pressure")
                {
                    var p = loads.AddPressure(0, faces, null, out err);
                    if (p == null) throw new ToolException("Could not add pressure (error " + err + ").");
                    // Unit, Value and direction are changed between PressureBeginEdit and
                    // PressureEndEdit; the summary string reports this value in MPa.
                    p.PressureBeginEdit();
                    p.Unit = 3;
                    p.Value = value;
                    p.ReverseDirection = reverse ? 1 : 0;
                    p.PressureEndEdit();
                    applied.Add("pressure " + value + " MPa on " + faces.Length + " face(s)");
                }
                else
                {
                    // The force is normal to the faces. Reversal is done by negating the value
                    // rather than setting a direction flag, so reverse with 500 N stores -500.
                    var f = loads.AddForce2(1 /*normal to face*/, 0, faces, null, out err);
                    if (f == null) throw new ToolException("Could not add force (error " + err + ").");
                    f.ForceBeginEdit();
                    f.Unit = 0;
                    f.NormalForceOrTorqueValue = reverse ? -value : value;
                    f.ForceEndEdit();
                    applied.Add("force " + value + " N on " + faces.Length + " face(s)");
                }
            }

            var mesh = study.Mesh;
            // Only "draft" picks quality 0; any other string, including a misspelling, gets 1.
            mesh.Quality = a.Str("mesh_quality", "high") == "draft" ? 0 : 1;
            double elementSize, tolerance;
            // Simulation's default element size and tolerance feed straight into CreateMesh, and a
            // non-zero return aborts before the solve.
            mesh.GetDefaultElementSizeAndTolerance(0, out elementSize, out tolerance);
            err = study.CreateMesh(0, elementSize, tolerance);
            if (err != 0) throw new ToolException("Meshing failed (error " + err + "). Small features or bad geometry may need mesh controls.");

            err = study.RunAnalysis();
            if (err != 0) throw new ToolException("Analysis failed (error " + err + "). Check that restraints prevent rigid-body motion.");

            var results = study.Results;
            if (results == null) throw new ToolException("No results were produced.");
            // U.Arr turns the returned value into a double array, and index 3 is read as the
            // maximum. A missing or shorter array gives NaN for stress and null for displacement.
            double[] stress = U.Arr(results.GetMinMaxStress(9 /*von Mises*/, 0, 0, null, 3, out err));
            double[] disp = U.Arr(results.GetMinMaxDisplacement(3, 0, null, 0, out err));

            var material = body.GetSolidBodyMaterial();
            // Yield stays 0 if the material is null or the property lookup throws, because the
            // empty catch swallows any exception. SIGYLD is divided by 1e6 to convert Pa to MPa.
            double yield = 0;
            try
            {
                bool kosher;
                yield = material.GetPropertyByName2(0, "SIGYLD", out kosher) / 1e6; // Pa -> MPa
            }
            catch
            {
            }

            double maxVm = stress != null && stress.Length >= 4 ? stress[3] : double.NaN;
            var output = new Dictionary<string, object>
            {
                { "study", study.Name },
                { "material", material != null ? material.MaterialName : null },
                { "loads", applied },
                { "mesh_nodes", mesh.NodeCount },
                { "mesh_elements", mesh.ElementCount },
                { "max_von_mises_mpa", U.R(maxVm, 3) },
                { "max_displacement_mm", disp != null && disp.Length >= 4 ? (object)U.R(disp[3], 5) : null },
            };
            // Yield and factor of safety appear only when a positive yield was read. The factor is
            // yield over peak von Mises, so 300 MPa over 120 MPa gives 2.5. It is null when the
            // peak is not positive, and a NaN peak also fails that test.
            if (yield > 0)
            {
                output["yield_strength_mpa"] = U.R(yield, 2);
                output["factor_of_safety"] = maxVm > 0 ? (object)U.R(yield / maxVm, 3) : null;
            }
            output["note"] = "Linear static results. Check stress concentrations near restraints/sharp corners before relying on peak values.";
            return ToolResult.Data(output);
        }

        /// <summary>
        /// Resolves each id through the entity registry and requires a Face2, throwing with the
        /// offending id otherwise. The faces are boxed into an object[] for the Simulation load
        /// calls.
        /// </summary>
        private static object[] Faces(ToolContext ctx, SolidWorks.Interop.sldworks.ModelDoc2 doc, List<string> ids)
        {
            if (ids.Count == 0) throw new ToolException("Face ids are required.");
            return ids.Select(id => ctx.Entities.Resolve(doc, id) as SolidWorks.Interop.sldworks.Face2
                                    ?? throw new ToolException("'" + id + "' is not a face."))
                      .Cast<object>()
                      .ToArray();
        }

        private static SolidWorks.Interop.cosworks.CosmosWorks GetSimulation(SolidWorks.Interop.sldworks.ISldWorks app)
        {
            // If the Simulation add-in object is not available, cosworks.dll is loaded from the
            // Simulation subfolder of the executable's folder (or of the path itself when it is
            // not an existing file), and the lookup is retried once.
            var cb = app.GetAddInObject("SldWorks.Simulation") as SolidWorks.Interop.cosworks.CwAddincallback;
            if (cb == null)
            {
                string exe = app.GetExecutablePath();
                string dir = File.Exists(exe) ? Path.GetDirectoryName(exe) : exe;
                string dll = Path.Combine(dir ?? "", "Simulation", "cosworks.dll");
                if (File.Exists(dll)) app.LoadAddIn(dll);
                cb = app.GetAddInObject("SldWorks.Simulation") as SolidWorks.Interop.cosworks.CwAddincallback;
            }
            SolidWorks.Interop.cosworks.CosmosWorks sim = cb != null ? cb.CosmosWorks : null;
            // Either lookup failing leaves cb or its CosmosWorks null, and both cases end in this
            // single error.
            if (sim == null) throw new ToolException("SOLIDWORKS Simulation is not available. Enable it in Tools > Add-Ins (requires a Simulation licence).");
            return sim;
        }
    }
}
