/*
 * Builds a DimXpert tolerance scheme for the active part and reports which datum faces were used
 * and why. Datum faces come either from the caller's face ids or from FunctionalDatums.Choose, and
 * DimXpertTools.Generate turns them into annotations. Success is judged by comparing the
 * annotation counts before and after each Generate call. If the count does not grow and the caller
 * gave no face ids, fixed alternative datum sets are tried in order until one adds annotations. An
 * existing scheme is left untouched unless replace is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

#nullable disable
namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Manufacturing dimensioning: derive the functional datums (through the mates in
    /// an open assembly, else from the part geometry) and generate the DimXpert scheme
    /// from them (A = main seating face, B/C = locating features). Returns each
    /// datum with the reason it was chosen; datum_face_ids overrides.
    /// </summary>
    internal sealed class DimXpertFunctionalSchemeTool : SwTool
    {
        public override string Name { get { return "dimxpert_functional_scheme"; } }
        public override string Description { get { return "Manufacturing dimensioning for the active PART: picks FUNCTIONAL datums (A = main seating face from the assembly mates; B/C = locating holes/pins or perpendicular mating faces; from the part geometry when it is not in an open assembly; turned parts: axis + shoulder) and generates the DimXpert scheme from them - geometric (datums, position/profile) or plus_minus (size + location). Returns each datum with the reason. Then drawing_apply_dimxpert places it on the drawing. Keeps an existing scheme unless replace=true."; } }
        /// <summary>
        /// Execute reads these parameters and supplies their defaults itself, so a missing value
        /// falls back to geometric, auto, linear or no replacement there.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None,
            ("datum_face_ids", (object)S.Arr(S.Str("Model face id"), "Override: datum faces in order A, B, C (default: chosen from function).")),
            ("tolerance_type", (object)S.Str("geometric (datums + GD&T, default) or plus_minus.", "geometric", "plus_minus")),
            ("part_type", (object)S.Str("auto (default), prismatic or turned.", "auto", "prismatic", "turned")),
            ("pattern_type", (object)S.Str("Hole patterns: linear (default) or polar.", "linear", "polar")),
            ("replace", (object)S.Bool("Delete the existing DimXpert tolerances and regenerate (default false)."))); } }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            ModelDoc2 model = ctx.Doc;
            if (!(model is PartDoc)) throw new ToolException("Functional DimXpert schemes are made on a part: open/activate the part.");

            // When Get returns null, the count is taken as 0, which lets generation go ahead.
            int before = DimXpertTools.Get(model, false)?.GetAnnotationCount() ?? 0;
            // Returns early with generated=true and the inspected existing scheme, so nothing is
            // changed unless the caller asks for replacement.
            if (before > 0 && !a.Bool("replace", false))
                return ToolResult.Data(new { generated = true, annotations_before = before, dimxpert = DimXpertTools.Inspect(model, ctx.Entities),
                    next = "The part already has a DimXpert scheme - drawing_apply_dimxpert places it. replace=true regenerates it." });

            string ptype = a.Str("part_type", "auto");
            // Auto-detection runs only for "auto", so "prismatic" forces the non-turned path even
            // on a part that looks turned.
            bool turned = ptype == "turned" || (ptype == "auto" && FunctionalDatums.LooksTurned(model));
            var notes = new List<string>();
            List<FunctionalDatums.Choice> datums;

            if (a.StrList("datum_face_ids").Count > 0)
            {
                // Letters come from the position in the list, clamped at C, so four ids are
                // labelled A, B, C, C.
                datums = a.StrList("datum_face_ids").Select((id, i) => new FunctionalDatums.Choice { Datum = "ABC"[Math.Min(i, 2)].ToString(), Id = id, Reason = "given" }).ToList();
                // Every id must resolve to a face before anything is generated, so one bad id
                // aborts the whole call.
                foreach (var d in datums)
                    if (!(ctx.Entities.Resolve(model, d.Id) is Face2)) throw new ToolException(d.Id + " is not a face of this part.");
            }
            else
            {
                datums = FunctionalDatums.Choose(ctx, model, turned, notes, false);
            }

            // Any tolerance_type other than exactly "plus_minus" gives geometric, and only the
            // exact value "polar" selects polar patterns.
            bool geometric = a.Str("tolerance_type", "geometric") != "plus_minus";
            bool polar = a.Str("pattern_type", "linear") == "polar";
            bool generated;
            int after;
            (generated, before, after, _) = DimXpertTools.Generate(ctx, model, datums.Select(d => d.Id).ToList(),
                turned, polar, geometric, a.Bool("replace", false));

            // When DimXpert rejected the datums (a planar coaxial pair, a clocking
            // hole), retry with the other standard datum sets - A+B with a plane C,
            // A+edge planes for plates (the location of every hole is then tied to
            // B AND C), then A+B, then the datums chosen from the geometry.
            if (after <= before && a.StrList("datum_face_ids").Count == 0)
            {
                // Uses a separate, discarded notes list, so the geometry-based pass adds nothing
                // to the returned notes.
                var geomDatums = FunctionalDatums.Choose(ctx, model, turned, new List<string>(), true);
                foreach (var variant in new[] { "A+B+plane C", "A+edge planes", "A+B", "geometry" })
                {
                    // Each variant yields an empty list when its preconditions fail. "A+B+plane C"
                    // needs at least two current datums and two geometric ones, and takes the
                    // second geometric face as C. "A+edge planes" keeps the current A and takes
                    // the second and third geometric faces as B and C. "geometry" uses the
                    // geometric set as it stands.
                    List<FunctionalDatums.Choice> alt = variant == "A+B+plane C" && datums.Count >= 2 && !turned && geomDatums.Count >= 2
                        ? datums.Take(2).Concat(new[] { new FunctionalDatums.Choice { Datum = "C", Id = geomDatums[1].Id, Surface = geomDatums[1].Surface,
                            Reason = "clocking face: largest planar face perpendicular to A" } }).ToList()
                        : variant == "A+edge planes" && !turned && geomDatums.Count >= 3
                        ? new[] { datums[0] }.Concat(geomDatums.Skip(1).Take(2).Select((g, i) => new FunctionalDatums.Choice
                        {
                            Datum = i == 0 ? "B" : "C", Id = g.Id, Surface = g.Surface,
                            Reason = "edge face perpendicular to A (locates the hole pattern)"
                        })).ToList()
                        : variant == "A+B" ? datums.Take(2).ToList()
                        : variant == "geometry" ? geomDatums : new List<FunctionalDatums.Choice>();
                    // Skips a variant whose preconditions were not met.
                    if (alt.Count == 0) continue;
                    // Skips a set with the same face ids in the same order as the one that just
                    // failed, since it would fail the same way.
                    if (alt.Select(d => d.Id).SequenceEqual(datums.Select(d => d.Id))) continue;
                    (generated, before, after, _) = DimXpertTools.Generate(ctx, model, alt.Select(d => d.Id).ToList(),
                        turned, polar, geometric, true);
                    // The note is built before datums is overwritten, so it names the set that
                    // failed. Retries always pass replace=true.
                    notes.Add("DimXpert could not use datums " + string.Join(", ", datums.Select(d => d.Datum + "=" + d.Surface)) + "; retried with " + variant + " datums");
                    datums = alt;
                    // The loop stops at the first set that adds annotations. If none does, datums
                    // is left as the last set tried, and that is the set reported.
                    if (after > before) break;
                }
            }

            // before and after come from the last Generate call, so the counts describe the final
            // attempt only.
            return ToolResult.Data(new Dictionary<string, object>
            {
                ["generated"] = generated || after > before,
                ["part_type"] = turned ? "turned" : "prismatic",
                ["tolerance_type"] = geometric ? "geometric" : "plus_minus",
                ["datums"] = datums.Select(d => (object)new { datum = d.Datum, face_id = d.Id, surface = d.Surface, reason = d.Reason }).ToList(),
                ["notes"] = notes,
                ["annotations_before"] = before,
                ["annotations_after"] = after,
                ["next"] = generated || after > before
                    ? "Place it with drawing_apply_dimxpert. Tolerance VALUES are document defaults - set the functional ones (fits, position) from the requirements."
                    : "DimXpert could not generate a scheme from these datums - pick other datum faces (datum_face_ids) or dimension manually."
            });
        }
    }
}
