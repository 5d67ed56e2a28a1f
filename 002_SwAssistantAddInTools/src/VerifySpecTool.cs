/*
 * Compares stated expectations with measurements of an open part or assembly and returns a receipt
 * of claims. Execute resolves the document, either named or active, and replaces a drawing with
 * the first loaded model any of its views references. It then passes the "expect" object to Check.
 * Check measures size, volume, mass and body count once into a facts map, then adds one claim for
 * each expectation given, marked pass, fail or unverified. Holes, material and components are read
 * only when requested. A StepClock records the time spent in each phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    // What a drawing requires, checked against the measured model — no AI, no
    // guessing, one receipt line per claim so the next turn knows what is left.
    internal sealed class VerifySpecTool : ReadTool
    {
        public override string Name { get { return "verify_spec"; } }
        public override string Description
        {
            get
            {
                return "Measure a part/assembly against stated expectations (no AI) and return a receipt: "
                     + "every claim with expected, measured and status pass / fail / unverified. Claims: "
                     + "overall size in any orientation, volume, mass, number of solid bodies, holes by diameter "
                     + "and count, material, component count. A claim that cannot be measured is unverified - "
                     + "never a pass. Use it to PROVE a build or a suspected defect with numbers instead of "
                     + "judging from a picture.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "expect" },
                    S.Prop("document", S.Str("Title or path of an open part/assembly (default: the active document; for a drawing, the model it shows).")),
                    S.Prop("expect", S.Obj(S.None,
                        S.Prop("size_mm", S.Arr(S.Num(""), "Overall size [a, b, c] in mm, in any order and orientation.")),
                        S.Prop("size_tolerance_mm", S.Num("Allowed deviation per side (default 0.5 mm or 1 %, whichever is larger).")),
                        S.Prop("volume_mm3", S.Num("Expected volume.")),
                        S.Prop("volume_tolerance_percent", S.Num("Allowed deviation of the volume (default 3 %).")),
                        S.Prop("volume_min_mm3", S.Num("Lowest acceptable volume.")),
                        S.Prop("volume_max_mm3", S.Num("Highest acceptable volume.")),
                        S.Prop("mass_g", S.Num("Expected mass in grams (needs a material).")),
                        S.Prop("mass_tolerance_percent", S.Num("Default 5 %.")),
                        S.Prop("bodies", S.Int("Number of solid bodies (a normal part: 1).")),
                        S.Prop("holes", S.Arr(S.Obj(new[] { "diameter_mm", "count" },
                            S.Prop("diameter_mm", S.Num("Hole diameter.")),
                            S.Prop("count", S.Int("How many.")),
                            S.Prop("tolerance_mm", S.Num("Diameter tolerance (default 0.05)."))),
                            "Round holes by diameter (drilled, cut or Hole Wizard).")),
                        S.Prop("material", S.Str("Material name, or a word it must contain.")),
                        S.Prop("components", S.Int("Assemblies: number of components (all levels)."))))
                );
            }
        }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // A named document must already be open; a title or path that is not found throws.
            var doc = a.Has("document")
                ? DrawingRef.FindOpen(ctx.App, a.Str("document")) ?? throw new ToolException("No open document '" + a.Str("document") + "'.")
                : ctx.Doc;
            // A drawing is verified through the model's truth: the measured part is what it shows.
            var drawing = doc as SolidWorks.Interop.sldworks.DrawingDoc;
            // The first view with a non-null referenced model supplies the document, and a drawing
            // whose views reference no loaded model throws.
            if (drawing != null)
                doc = Dwg.AllViews(drawing).Select(v => v.ReferencedDocument).FirstOrDefault(m => m != null)
                      ?? throw new ToolException("The drawing's model is not loaded.");
            var e = a.Obj("expect") ?? throw new ToolException("Missing required argument 'expect'.");
            return ToolResult.Data(Check(doc, e));
        }

        // Claims list -> the receipt. Each claim: expected, measured, status.
        internal static Dictionary<string, object> Check(SolidWorks.Interop.sldworks.ModelDoc2 doc, Args e)
        {
            var claims = new List<Dictionary<string, object>>();
            var clock = new StepClock("verify_spec");
            // Appends one receipt line; the note key appears only when a note is given.
            void Claim(string claim, object expected, object measured, string status, string note = null)
            {
                var c = new Dictionary<string, object> { { "claim", claim }, { "expected", expected }, { "measured", measured }, { "status", status } };
                if (note != null) c["note"] = note;
                claims.Add(c);
            }

            // The truth of the model, measured once: box, volume, mass, bodies, material.
            var facts = new Dictionary<string, object>();
            var part = doc as SolidWorks.Interop.sldworks.PartDoc;
            var asm = doc as SolidWorks.Interop.sldworks.AssemblyDoc;
            double[] size = null;
            try
            {
                // A part uses ModelHealth.SolidBox and an assembly its own box; any other document
                // leaves size null.
                var box = part != null ? ModelHealth.SolidBox(part) : asm != null ? U.Arr(asm.GetBox(0)) : null;
                // At least one positive extent is required, so a degenerate box stays unmeasured.
                // The box [0,0,0, 0.1,0.05,0.002] in metres becomes [100, 50, 2] mm.
                if (box != null && box.Length >= 6 && box.Skip(3).Zip(box.Take(3), (hi, lo) => hi - lo).Any(x => x > 0))
                    size = new[] { (box[3] - box[0]) * 1000, (box[4] - box[1]) * 1000, (box[5] - box[2]) * 1000 }.Select(v => Math.Round(v, 3)).ToArray();
            }
            catch { }
            if (size != null) facts["size_mm"] = size;

            double? volumeMm3 = null, massG = null;
            try
            {
                var mp = doc.Extension.CreateMassProperty();
                if (mp != null)
                {
                    // Cubic metres times 1e9 gives mm³, and kilograms times 1000 gives grams.
                    volumeMm3 = Math.Round(mp.Volume * 1e9, 3);
                    massG = Math.Round(mp.Mass * 1000.0, 4);
                }
            }
            catch { }
            // Mass enters the facts only together with volume.
            if (volumeMm3 != null)
            {
                facts["volume_mm3"] = volumeMm3;
                facts["mass_g"] = massG;
            }
            int? bodies = null;
            try
            {
                if (part != null)
                    bodies = ((part.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true) as object[]) ?? Array.Empty<object>()).Length;
            }
            catch { }
            if (bodies != null) facts["bodies"] = bodies;
            clock.Mark("size, volume, bodies");

            if (e.Has("size_mm"))
            {
                var expected = e.Vec("size_mm");
                if (expected == null || expected.Length != 3)
                    Claim("overall size", e.Raw["size_mm"], null, "unverified", "size_mm needs three numbers");
                else if (size == null)
                    Claim("overall size", expected, null, "unverified", "the model has no measurable solid");
                else
                {
                    // Sorting both lists largest first makes orientation irrelevant. An explicit
                    // size_tolerance_mm applies to every side; otherwise each side allows max(0.5,
                    // 1 % of expected). Expected [10,200,50] against measured [50.3,10.2,201.5]
                    // compares 200/201.5 (tol 2), 50/50.3 (tol 0.5) and 10/10.2 (tol 0.5), which
                    // passes.
                    var want = expected.OrderByDescending(x => x).ToArray();
                    var got = size.OrderByDescending(x => x).ToArray();
                    var ok = Enumerable.Range(0, 3).All(i => Math.Abs(want[i] - got[i]) <= (e.Has("size_tolerance_mm") ? e.Num("size_tolerance_mm", 0.5) : Math.Max(0.5, want[i] * 0.01)));
                    Claim("overall size (mm, largest first)", want, got, ok ? "pass" : "fail");
                }
            }
            if (e.Has("volume_mm3") || e.Has("volume_min_mm3") || e.Has("volume_max_mm3"))
            {
                // A zero or negative volume counts as unmeasurable. The expected field shows
                // volume_mm3 when it is given, otherwise the word "range".
                if (volumeMm3 == null || volumeMm3 <= 0) Claim("volume (mm3)", e.Has("volume_mm3") ? e.Raw["volume_mm3"] : "range", volumeMm3, "unverified", "no solid volume could be measured");
                else
                {
                    if (e.Has("volume_mm3"))
                    {
                        var want = e.Num("volume_mm3");
                        var tol = e.Num("volume_tolerance_percent", 3);
                        // The tolerance is a percent of the expected value: want 1000 with 3 %
                        // passes from 970 to 1030.
                        Claim($"volume (mm3, within {tol:0.##} %)", want, volumeMm3, Math.Abs(volumeMm3.Value - want) <= Math.Abs(want) * tol / 100 ? "pass" : "fail");
                    }
                    if (e.Has("volume_min_mm3") || e.Has("volume_max_mm3"))
                    {
                        var lo = e.Num("volume_min_mm3", 0);
                        var hi = e.Num("volume_max_mm3", double.MaxValue);
                        // A missing bound defaults to 0 or double.MaxValue, and an open upper
                        // bound is reported as -1.
                        Claim("volume range (mm3)", new[] { lo, hi == double.MaxValue ? -1 : hi }, volumeMm3, volumeMm3 >= lo && volumeMm3 <= hi ? "pass" : "fail");
                    }
                }
            }
            if (e.Has("mass_g"))
            {
                var want = e.Num("mass_g");
                var tol = e.Num("mass_tolerance_percent", 5);
                string material = null;
                // The material name is read from the active configuration, and only for a part.
                try { if (part != null) material = part.GetMaterialPropertyName2(doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", out _); } catch { }
                // An unmeasurable mass is checked first. A part without material stays unverified
                // because its mass comes from a default density. An assembly goes straight to the
                // numeric check.
                if (massG == null || massG <= 0) Claim("mass (g)", want, massG, "unverified", "no mass could be measured");
                else if (part != null && string.IsNullOrEmpty(material)) Claim("mass (g)", want, massG, "unverified", "no material is assigned - the mass uses the default density");
                else Claim($"mass (g, within {tol:0.##} %)", want, massG, Math.Abs(massG.Value - want) <= Math.Abs(want) * tol / 100 ? "pass" : "fail");
            }

            if (e.Has("bodies"))
            {
                // If the expected count cannot be read, it defaults to 1.
                if (bodies == null) Claim("solid bodies", e.Int("bodies", 1), null, "unverified", "bodies are counted in a part");
                else Claim("solid bodies", e.Int("bodies", 1), bodies, bodies == e.Int("bodies", 1) ? "pass" : "fail");
            }

            if (e.Has("holes"))
            {
                List<Dictionary<string, object>> found = null;
                string incomplete = null;
                if (part != null)
                {
                    try
                    {
                        // The reader's result supplies a "holes" list of diameter_mm/count rows
                        // and, optionally, an "incomplete" reason.
                        var map = ModelInterfaces.Read(part, true);
                        found = (map["holes"] as System.Collections.IEnumerable)?.Cast<Dictionary<string, object>>().ToList();
                        if (map.TryGetValue("incomplete", out var inc)) incomplete = Convert.ToString(inc);
                    }
                    catch { }
                }
                // The facts keep only diameter and count for each hole group.
                if (found != null) facts["holes"] = found.Select(h => new Dictionary<string, object> { { "diameter_mm", h["diameter_mm"] }, { "count", h["count"] } }).ToList();
                foreach (var want in e.Objects("holes"))
                {
                    var dia = want.Num("diameter_mm");
                    var count = want.Int("count");
                    var tol = want.Num("tolerance_mm", 0.05);
                    if (found == null)
                    {
                        Claim($"holes Ø{dia:0.###}", count, null, "unverified", "holes are counted in a part");
                        continue;
                    }
                    // Counts are summed over every found diameter within tolerance: found 6.00×4
                    // and 6.02×2, with a wanted Ø6 and tol 0.05, gives 6.
                    var n = found.Where(x => Math.Abs(Convert.ToDouble(x["diameter_mm"]) - dia) <= tol).Sum(x => Convert.ToInt32(x["count"]));
                    // Counting a patterned hole is exact; counting a hole that sits under
                    // a fillet is not - all the faces are seen but the circles are not.
                    if (incomplete != null && n != count)
                        Claim($"holes Ø{dia:0.###}", count, n, "unverified", incomplete);
                    else
                        Claim($"holes Ø{dia:0.###}", count, n, n == count ? "pass" : "fail",
                            n == count ? null : "holes found: " + string.Join(", ", found.Select(x => $"{x["count"]} x Ø{x["diameter_mm"]}")));
                }
            }
            clock.Mark("holes");

            if (e.Has("material"))
            {
                string name = null;
                try { if (part != null) name = part.GetMaterialPropertyName2(doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", out _); } catch { }
                var want = e.Str("material");
                // Case-insensitive substring match: "steel" passes against "Plain Carbon Steel".
                // An unassigned material fails for a part.
                if (part == null) Claim("material", want, null, "unverified", "material is read from a part");
                else Claim("material", want, name ?? "", !string.IsNullOrEmpty(name) && name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 ? "pass" : "fail");
            }
            if (e.Has("components"))
            {
                if (asm == null) Claim("components", e.Int("components"), null, "unverified", "components are counted in an assembly");
                else
                {
                    // false is passed here, and the claim labels the result as counting all
                    // levels.
                    var got = asm.GetComponentCount(false);
                    facts["components"] = got;
                    Claim("components (all levels)", e.Int("components"), got, got == e.Int("components") ? "pass" : "fail");
                }
            }
            // This runs after all checks, so an expect holding only tolerance or unknown keys
            // throws instead of returning an empty receipt.
            if (claims.Count == 0) throw new ToolException("expect holds no claim: give size_mm, volume_mm3, mass_g, bodies, holes, material or components.");

            clock.Mark("material, components");
            clock.Done();
            // `pass` is the whole-receipt verdict: true only when nothing failed AND
            // nothing was left unverified. The counts are there for an agent that
            // wants to judge a partially-verified receipt itself.
            int failed = claims.Count(c => (string)c["status"] == "fail");
            int unverified = claims.Count(c => (string)c["status"] == "unverified");
            return new Dictionary<string, object>
            {
                { "document", doc.GetTitle() }, { "path", doc.GetPathName() },
                { "pass", failed == 0 && unverified == 0 }, { "passed", claims.Count - failed - unverified }, { "failed", failed }, { "unverified", unverified },
                { "claims", claims }, { "measured", facts }
            };
        }
    }
}
