/*
 * Runs a linear static finite-element study on the active saved part through the SOLIDWORKS
 * Simulation add-in. It reports peak stress and peak displacement, plus a factor of safety when
 * the material's yield strength can be read. Execute works in a fixed order: validate the
 * document, obtain the Simulation object through GetSimulation, replace any study of the same
 * name, create the study and pick the body. It then optionally sets a library material, adds the
 * fixed restraint and each load, meshes, solves and reads the results. Faces turns face ids into
 * Face2 objects through the shared entity registry, and any failed step throws ToolException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.cosworks;           // SOLIDWORKS Simulation add-in
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    // Linear static FEA on the active part, driven through the Simulation add-in.
    // Needs a Simulation licence.
    internal sealed class StaticStudyTool : SwTool
    {
        public override string Name { get { return "run_static_study"; } }
        public override string Description
        {
            get
            {
                return "Run a linear static FEA study with SOLIDWORKS Simulation on the " +
                       "active part: fixed faces, normal forces (N) and pressures (MPa) on " +
                       "faces, then report max von Mises stress (MPa), max displacement (mm), " +
                       "material yield strength and factor of safety. Uses the part's material " +
                       "unless one is given. Face ids come from find_entities. Requires " +
                       "SOLIDWORKS Simulation (Premium or Simulation licence).";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "fixed_face_ids", "loads" },
                    ("study_name", S.Str("Study name (default 'AI Static').")),
                    ("fixed_face_ids", S.Arr(S.Str("Face id"), "Faces with a fixed restraint.")),
                    ("loads", S.Arr(S.Obj(new[] { "type", "face_ids", "value" },
                        ("type", S.Str("Load type.", "force", "pressure")),
                        ("face_ids", S.Arr(S.Str("Face id"), "Faces carrying the load.")),
                        ("value", S.Num("Force in N (total, normal to the faces) or pressure in MPa.")),
                        ("reverse", S.Bool("Reverse the load direction (default: pushes into the face)."))), "Loads.")),
                    ("material", S.Str("Optional SOLIDWORKS library material for the study, e.g. 'AISI 1020'.")),
                    ("mesh_quality", S.Str("Mesh quality (default high).", "high", "draft")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            // Assemblies and drawings are rejected; only a document implementing PartDoc
            // continues.
            if (!(doc is PartDoc)) throw new ToolException("run_static_study currently supports parts. Open the part to analyse.");
            // An unsaved document has an empty path, which stops the run here.
            if (string.IsNullOrEmpty(doc.GetPathName())) throw new ToolException("Save the part first (Simulation needs a saved document).");

            var sim = GetSimulation(ctx.App);
            var cw = sim.ActiveDoc;
            if (cw == null) throw new ToolException("Simulation could not access the active document.");

            int err;
            var studyName = a.Str("study_name", "AI Static");
            var manager = cw.StudyManager;
            // A previous study with the same name is deleted first, so repeated runs replace it.
            // The loop stops right after deleting, so no index is read after the study list has
            // changed.
            for (int i = 0; i < manager.StudyCount; i++)
            {
                var existing = manager.GetStudy(i);
                if (existing != null && existing.Name == studyName) { manager.DeleteStudy(studyName); break; }
            }

            // Static study.
            var study = manager.CreateNewStudy3(studyName, 0, 0, out err);
            // err holds the API's status code, which is only surfaced in the message.
            if (study == null) throw new ToolException(string.Format("Could not create the study (error {0}).", err));

            // Only the first component and its first solid body are used; that body receives any
            // requested material and supplies the yield strength read later.
            var comp = study.SolidManager.GetComponentAt(0, out err);
            var body = comp == null ? null : comp.GetSolidBodyAt(0, out err);
            if (body == null) throw new ToolException("The part has no solid body to analyse.");

            // Material: explicit library choice, else leave the body material.
            if (a.Has("material"))
            {
                // A zero return is treated as failure. The library name is fixed, so only
                // materials in that library can be chosen.
                var ok = body.SetLibraryMaterial("SOLIDWORKS Materials", a.Str("material", null));
                if (ok == 0) throw new ToolException("Material '" + a.Str("material", null) + "' was not found in the SOLIDWORKS library.");
            }

            var loadsMgr = study.LoadsAndRestraintsManager;

            // Fixed restraint.
            var fixedFaces = Faces(ctx, doc, a.StrList("fixed_face_ids"));
            // Faces throws before this call is reached when the id list is empty or any id is not
            // a face.
            var restraint = loadsMgr.AddRestraint(0, fixedFaces, null, out err);
            if (restraint == null) throw new ToolException(string.Format("Could not add the fixed restraint (error {0}).", err));

            // Loads.
            var applied = new List<string>();
            foreach (var load in a.Objects("loads"))
            {
                var faces = Faces(ctx, doc, load.StrList("face_ids"));
                var value = load.ReqNum("value");
                var reverse = load.Bool("reverse", false);
                // The comparison is exact and case-sensitive: "pressure" takes this branch, and
                // every other type value, including "Pressure", is applied as a force.
                if (load.ReqStr("type") == "pressure")
                {
                    var p = loadsMgr.AddPressure(0, faces, null, out err);
                    if (p == null) throw new ToolException(string.Format("Could not add pressure (error {0}).", err));
                    // Property changes are bracketed by PressureBeginEdit and PressureEndEdit;
                    // ForceBeginEdit and ForceEndEdit do the same for forces below.
                    p.PressureBeginEdit();
                    p.Unit = 3;                         // MPa
                    p.Value = value;
                    p.ReverseDirection = reverse ? 1 : 0;
                    p.PressureEndEdit();
                    applied.Add(string.Format("pressure {0} MPa on {1} face(s)", value, faces.Length));
                }
                else
                {
                    // Normal force; reverse flips its sign.
                    var f = loadsMgr.AddForce2(1, 0, faces, null, out err);
                    if (f == null) throw new ToolException(string.Format("Could not add force (error {0}).", err));
                    f.ForceBeginEdit();
                    f.Unit = 0;
                    // Worked example: value 500 with reverse true sets -500, but the summary line
                    // below still records "force 500 N".
                    f.NormalForceOrTorqueValue = reverse ? -value : value;
                    f.ForceEndEdit();
                    applied.Add(string.Format("force {0} N on {1} face(s)", value, faces.Length));
                }
            }

            // Mesh + solve.
            var mesh = study.Mesh;
            // Any mesh_quality other than "draft", including a missing value, gives high quality.
            mesh.Quality = a.Str("mesh_quality", "high") == "draft" ? 0 : 1;   // 0 = draft, 1 = high
            double eSize, eTol;
            // The default element size and tolerance are fetched here and passed straight to
            // CreateMesh.
            mesh.GetDefaultElementSizeAndTolerance(0, out eSize, out eTol);
            var meshErr = study.CreateMesh(0, eSize, eTol);
            if (meshErr != 0) throw new ToolException(string.Format("Meshing failed (error {0}). Small features or bad geometry may need mesh controls.", meshErr));

            // Both meshing and solving return 0 on success; any other code aborts with
            // ToolException.
            var runErr = study.RunAnalysis();
            if (runErr != 0) throw new ToolException(string.Format("Analysis failed (error {0}). Check that restraints prevent rigid-body motion.", runErr));

            // Results.
            var results = study.Results;
            if (results == null) throw new ToolException("No results were produced.");

            // When a returned array has fewer than four entries, the stress becomes NaN and the
            // displacement becomes null rather than throwing.
            double[] maxStress = U.Arr(results.GetMinMaxStress(9 /* von Mises */,
                0, 0, null, 3, out err));
            double[] maxDisp = U.Arr(results.GetMinMaxDisplacement(3 /* resultant */,
                0, null, 0, out err));

            var mat = body.GetSolidBodyMaterial();
            double yield = 0;
            // Dividing by 1e6 gives the MPa figure reported. Any failure, including a null
            // material, leaves yield at 0, which omits the yield and safety fields below.
            try { bool wasFactory; yield = mat.GetPropertyByName2(0, "SIGYLD", out wasFactory) / 1e6; } catch { }
            double vonMises = maxStress != null && maxStress.Length >= 4 ? maxStress[3] : double.NaN;   // max = element 3

            var data = new Dictionary<string, object>
            {
                { "study", study.Name },
                { "material", mat != null ? mat.MaterialName : null },
                { "loads", applied },
                { "mesh_nodes", mesh.NodeCount },
                { "mesh_elements", mesh.ElementCount },
                { "max_von_mises_mpa", U.R(vonMises, 3) },
                { "max_displacement_mm", maxDisp != null && maxDisp.Length >= 4 ? (object)U.R(maxDisp[3], 5) : null }
            };
            if (yield > 0)
            {
                data.Add("yield_strength_mpa", U.R(yield, 2));
                // Worked example: a yield of 351.57 MPa and a peak stress of 120 MPa give 351.57 /
                // 120 = 2.92975. A zero or NaN stress fails the > 0 test and gives null.
                data.Add("factor_of_safety", vonMises > 0 ? (object)U.R(yield / vonMises, 3) : null);
            }
            data.Add("note", "Linear static results. Check stress concentrations near restraints/sharp corners before relying on peak values.");
            return ToolResult.Data(data);
        }

        /// <summary>
        /// Returns an object[] so the array can be passed to AddRestraint, AddPressure and
        /// AddForce2 as it is.
        /// </summary>
        private static object[] Faces(ToolContext ctx, ModelDoc2 doc, List<string> ids)
        {
            if (ids.Count == 0) throw new ToolException("Face ids are required.");
            // Each id is resolved against the document through ctx.Entities; an id that resolves
            // to null or to anything but a Face2 throws an error naming that id.
            return ids.Select(id => (object)((ctx.Entities.Resolve(doc, id) as Face2)
                ?? throw new ToolException("'" + id + "' is not a face."))).ToArray();
        }

        // Simulation add-in interface (SldWorks.Simulation); loads the add-in from the
        // install folder when it is not already loaded.
        private static CosmosWorks GetSimulation(ISldWorks app)
        {
            // The loaded add-in object is looked up first. Only when it is absent is cosworks.dll
            // loaded from the Simulation folder beside the executable, and then the lookup is
            // repeated.
            var callback = app.GetAddInObject("SldWorks.Simulation") as CwAddincallback;
            if (callback == null)
            {
                var exe = app.GetExecutablePath();
                var dir = File.Exists(exe) ? Path.GetDirectoryName(exe) : exe;
                var dll = Path.Combine(dir ?? "", "Simulation", "cosworks.dll");
                if (File.Exists(dll)) app.LoadAddIn(dll);
                callback = app.GetAddInObject("SldWorks.Simulation") as CwAddincallback;
            }
            var cos = callback != null ? callback.CosmosWorks : null;
            // Reached when the add-in cannot be loaded or provides no CosmosWorks object.
            if (cos == null) throw new ToolException("SOLIDWORKS Simulation is not available. Enable it in Tools > Add-Ins (requires a Simulation licence).");
            return cos;
        }
    }
}
