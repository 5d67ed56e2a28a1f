/*
 * Describes and edits the dimensions on the active drawing sheet. DimensionScheme turns each
 * dimension annotation into a dictionary: its value, decimals, text parts, tolerance type, and
 * every model entity it is attached to, with the arc end condition for arcs and circles.
 * DrawingDimensionSchemeTool filters the sheet's dimension annotations by an optional view and
 * describes each one. DrawingEditDimensionsTool resolves each edit to one annotation by name and
 * view and applies decimals, text, tolerance and arc end changes. It then rebuilds once, redraws,
 * and describes the edited dimensions again, so the reply shows their state after the changes.
 * Both ArcPlaces and Describe count attached entities from 1, the same index the arc end condition
 * calls take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace SwAssistant.AddIn.Tools
{
    // A sheet's dimensions described by what the modeller needs to judge the choices: what each
    // measures in the model and how it reads. Shared by drawing_dimension_scheme and by
    // drawing_edit_dimensions, which reports the result the same way.
    internal static class DimensionScheme
    {
        // Arc end conditions as Get/SetArcEndCondition use them.
        internal const int ArcCenter = 1, ArcNearTangent = 2, ArcFarTangent = 3;

        // The 1-based places, among the entities the dimension is attached to, of those that
        // are arcs or circles - the index GetArcEndCondition / SetArcEndCondition take.
        public static List<int> ArcPlaces(Annotation a)
        {
            // Every attached entity takes a place in the count, but only edges whose curve is
            // circular are kept, so attached entities [Vertex, circular Edge, straight Edge] give
            // [2]. A null result from GetAttachedEntities3 gives an empty list.
            var places = new List<int>();
            var attached = a.GetAttachedEntities3() as object[] ?? new object[0];
            for (int i = 0; i < attached.Length; i++)
            {
                var e = attached[i] as Edge;
                var c = e?.GetCurve() as Curve;
                if (c != null && c.IsCircle()) places.Add(i + 1);
            }
            return places;
        }

        // The dimension's value, its text placement (prefix/suffix/above/below), its
        // decimals, its tolerance, and what it is attached to and at which end - tangent or
        // centre - for each edge, vertex or face of the model.
        public static Dict Describe(Layout.Ann a)
        {
            // A null DimType falls back to "dimension", and the value is rounded to 3 decimals.
            var d = new Dict { ["name"] = a.Name, ["view"] = a.View, ["kind"] = a.DimType ?? "dimension" };
            if (a.ValueMm.HasValue) d["value"] = Math.Round(a.ValueMm.Value, 3);
            if (a.Reference) d["reference"] = true;
            var dim = a.A.GetSpecificAnnotation() as DisplayDimension;
            // An annotation that is not a DisplayDimension gets only name, view, kind, value and
            // reference.
            if (dim == null) return d;
            try
            {
                int p = dim.GetPrimaryPrecision2();
                // A negative precision is reported as "document", meaning the document's setting
                // applies. The cast to object lets the conditional mix a string and an int.
                d["decimals"] = p < 0 ? "document" : (object)p;
            }
            catch { }
            // Each text part is read inside its own try, so one failing part does not drop the
            // others. Blank or whitespace-only text is left out of the result.
            foreach (var part in new[] { (swDimensionTextParts_e.swDimensionTextPrefix, "prefix"),
                (swDimensionTextParts_e.swDimensionTextSuffix, "suffix"),
                (swDimensionTextParts_e.swDimensionTextCalloutAbove, "above"),
                (swDimensionTextParts_e.swDimensionTextCalloutBelow, "below") })
            {
                try
                {
                    var t = dim.GetText((int)part.Item1);
                    if (!string.IsNullOrWhiteSpace(t)) d[part.Item2] = t;
                }
                catch { }
            }
            var sw = a.Dim;
            // The tolerance enum name loses its "swTol" prefix and is lower-cased, so swTolBASIC
            // is reported as "basic".
            try { if (sw?.Tolerance != null) d["tolerance"] = ((swTolType_e)sw.Tolerance.Type).ToString().Replace("swTol", "").ToLowerInvariant(); }
            catch { }
            var between = new List<object>();
            try
            {
                // Index i + 1 here is the same 1-based place ArcPlaces returns, so measured_to
                // matches the place SetArcEndCondition would change.
                var attached = a.A.GetAttachedEntities3() as object[] ?? new object[0];
                for (int i = 0; i < attached.Length; i++)
                {
                    var e = Entity(attached[i]);
                    // The end condition is read only for entities that Entity classed as an arc or
                    // circle, and only when the Dimension object is available.
                    if (e.TryGetValue("curve", out var c) && (c as string == "arc" || c as string == "circle") && sw != null)
                    {
                        // Any condition other than far or near tangent, including centre, is
                        // reported as "center".
                        try { e["measured_to"] = sw.GetArcEndCondition(i + 1) switch { ArcFarTangent => "far tangent", ArcNearTangent => "near tangent", _ => "center" }; }
                        catch { }
                    }
                    between.Add(e);
                }
            }
            catch { }
            // "between" is added only when at least one attached entity was read.
            if (between.Count > 0) d["between"] = between;
            return d;
        }

        /// <summary>
        /// Builds one entry of "between": the entity's type and, for model geometry, its position
        /// in millimetres and the name of the feature that owns it.
        /// </summary>
        private static Dict Entity(object e)
        {
            var d = new Dict();
            if (e is Edge edge)
            {
                d["type"] = "edge";
                var curve = edge.GetCurve() as Curve;
                double[] p = U.Arr(edge.GetCurveParams2());
                if (curve != null && curve.IsCircle())
                {
                    double[] cp = U.Arr(curve.CircleParams);
                    // The curve is a full circle when its start point (p[0..2]) and end point
                    // (p[3..5]) coincide, meaning their summed absolute differences fall below
                    // 1e-9. Equal start and end points give 0 and "circle"; any other pair gives
                    // "arc".
                    bool whole = p != null && p.Length >= 6 && System.Math.Abs(p[0] - p[3]) + System.Math.Abs(p[1] - p[4]) + System.Math.Abs(p[2] - p[5]) < 1e-9;
                    d["curve"] = whole ? "circle" : "arc";
                    // CircleParams holds the centre in slots 0-2 and the radius in slot 6, in
                    // metres. A radius of 0.005 becomes 5 mm.
                    if (cp != null && cp.Length >= 7) { d["center_mm"] = Mm(cp[0], cp[1], cp[2]); d["radius_mm"] = Math.Round(cp[6] * 1000, 3); }
                }
                else if (curve != null && curve.IsLine())
                {
                    d["curve"] = "line";
                    // A line's endpoints come from the curve parameters: start in slots 0-2, end
                    // in slots 3-5.
                    if (p != null && p.Length >= 6) { d["from_mm"] = Mm(p[0], p[1], p[2]); d["to_mm"] = Mm(p[3], p[4], p[5]); }
                }
                else d["curve"] = "other";
                try
                {
                    // The feature name comes from the first adjacent face whose feature has a
                    // non-null name. Failures are swallowed, so the edge entry stays without
                    // "feature".
                    var feat = (edge.GetTwoAdjacentFaces2() as object[])?.OfType<Face2>()
                        .Select(f => (f.GetFeature() as Feature)?.Name).FirstOrDefault(n => n != null);
                    if (feat != null) d["feature"] = feat;
                }
                catch { }
            }
            else if (e is Vertex v)
            {
                d["type"] = "vertex";
                double[] p = U.Arr(v.GetPoint());
                if (p != null && p.Length >= 3) d["at_mm"] = Mm(p[0], p[1], p[2]);
            }
            else if (e is Face2 f)
            {
                d["type"] = "face";
                try { d["feature"] = (f.GetFeature() as Feature)?.Name; } catch { }
            }
            else if (e is SketchPoint sp)
            {
                // Sketch point coordinates go through the same metre-to-millimetre rounding as
                // model points.
                d["type"] = "sketch point"; d["at_mm"] = Mm(sp.X, sp.Y, sp.Z);
            }
            else if (e is SketchSegment sg)
            {
                // The segment type enum name loses its "swSketch" prefix and is lower-cased, so
                // swSketchLINE is reported as "sketch line".
                d["type"] = "sketch " + ((swSketchSegments_e)sg.GetType()).ToString().Replace("swSketch", "").ToLowerInvariant();
            }
            else d["type"] = e?.GetType().Name ?? "unknown";
            return d;
        }

        /// <summary>
        /// Converts metres to millimetres rounded to 2 decimals, so 0.0123456 becomes 12.35.
        /// </summary>
        private static double[] Mm(double x, double y, double z) => new[] { Math.Round(x * 1000, 2), Math.Round(y * 1000, 2), Math.Round(z * 1000, 2) };
    }

    internal sealed class DrawingDimensionSchemeTool : ReadTool
    {
        public override string Name => "drawing_dimension_scheme";
        public override string Description =>
            "The dimension scheme of the active drawing, per dimension: what it measures in the model " +
            "(between which edges/vertices, of which feature; a line's ends in model mm; an arc's centre " +
            "or tangent), its value, decimals, prefix/suffix (TYP, nX) and tolerance type. Use it to compare " +
            "with a reference drawing or the conventions: which features got dimensions and which did not, " +
            "the datum each position starts from, slots to their centres, repeated sizes once with TYP - " +
            "then fix with drawing_edit_dimensions, drawing_delete_annotations, drawing_add_dimension and drawing_dimension_chain.";
        public override Dict Schema => S.Obj(S.None, ("view", S.Str("Only this view.")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Dwg.Active(ctx);
            string view = a.Str("view");
            // The view filter compares case-insensitively. Without a view, every dimension
            // annotation Layout returns for the document is described.
            var list = Layout.Annotations(doc)
                .Where(x => x.Kind == "dimension" && (view == null || string.Equals(x.View, view, StringComparison.OrdinalIgnoreCase)))
                .Select(DimensionScheme.Describe).ToList();
            // The count is the number of described dimensions after the view filter.
            return ToolResult.Data(new Dict { ["count"] = list.Count, ["dimensions"] = list });
        }
    }

    internal sealed class DrawingEditDimensionsTool : SwTool
    {
        public override string Name => "drawing_edit_dimensions";
        public override string Description =>
            "Change how existing drawing dimensions are shown and what they measure to - names from drawing_list_annotations or " +
            "drawing_dimension_scheme: decimals, prefix / suffix text (e.g. suffix ' TYP.' for a size given once for repeated features, prefix '4X '), text below, " +
            "tolerance (basic for true-position locations, none, or general), and for an arc or circle end whether the dimension goes to its " +
            "centre or its tangent (a slot is located by its centre). The model is not changed.";
        public override Dict Schema => S.Obj(new[] { "edits" }, ("edits", S.Arr(S.Obj(new[] { "name" },
            ("name", S.Str("Dimension annotation name, e.g. 'RD12' (or 'RD1@Drawing View2').")),
            ("view", S.Str("The view it is in - needed when the same name is in several views (RD1 in View1 and RD1 in View2).")),
            ("decimals", S.Int("Decimal places shown (0-6); -1 = the document's setting.")),
            ("prefix", S.Str("Text before the value, e.g. '4X ' ('' clears it).")),
            ("suffix", S.Str("Text after the value, e.g. ' TYP.' ('' clears it).")),
            ("below", S.Str("Text below the dimension line ('' clears it).")),
            ("tolerance", S.Str("Tolerance: none, basic (true-position locations), general (the general-tolerance note covers it), bilateral (+plus_mm / -minus_mm, e.g. a hole +0.1/0), symmetric (±plus_mm) or limit (shows both limits).", "none", "basic", "general", "bilateral", "symmetric", "limit")),
            ("plus_mm", S.Num("Upper deviation in mm for bilateral/symmetric/limit (e.g. 0.1).")),
            ("minus_mm", S.Num("Lower deviation in mm for bilateral/limit, as a positive number below nominal (0 for +0.1/0).")),
            ("arc_ends", S.Arr(S.Str("", "center", "near_tangent", "far_tangent"), "For the 1st/2nd arc or circle the dimension is attached to: where it measures to."))), "One entry per dimension.")));

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Dwg.Active(ctx);
            // The ModelDoc2 cast is needed only for the single rebuild and redraw after all edits.
            var model = (ModelDoc2)doc;
            // every dimension on the active sheet, so an ambiguous name is reported as such.
            var anns = Layout.Annotations(doc).Where(x => x.Kind == "dimension").ToList();
            var done = new List<object>(); var missing = new List<string>(); var ambiguous = new List<string>();
            foreach (Args e in a.Objects("edits"))
            {
                string name0 = e.ReqStr("name");
                string[] ref_ = name0.Split('@');
                // "RD1@Drawing View2" splits into name "RD1" and view "Drawing View2". An explicit
                // view argument takes precedence over the suffix.
                string name = ref_[0].Trim(), view = e.Str("view") ?? (ref_.Length > 1 ? ref_[1].Trim() : null);
                var matches = anns.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                    && (view == null || string.Equals(x.View, view, StringComparison.OrdinalIgnoreCase))).ToList();
                // The name is ambiguous only when no view was given and the matches lie in more
                // than one view. That edit is skipped whole, and the other edits still run.
                if (view == null && matches.Select(x => x.View).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                {
                    ambiguous.Add(name + " is in " + string.Join(" and ", matches.Select(x => x.View).Distinct()) + " - give view (nothing changed)");
                    continue;
                }
                var ann = matches.FirstOrDefault();
                DisplayDimension dim;
                // dim is assigned inside the condition, so it is set whenever this branch is not
                // taken.
                if (ann == null || (dim = ann.A.GetSpecificAnnotation() as DisplayDimension) == null)
                {
                    var elsewhere = anns.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Select(x => x.View).Distinct().ToList();
                    // Three cases are reported: the annotation matched but is not a
                    // DisplayDimension; the name exists only in other views; or the name is
                    // nowhere among the sheet's dimensions.
                    missing.Add(ann != null ? name0 + " (not a dimension: " + ann.Kind + ")" : elsewhere.Count > 0 ? name0 + " (not in " + view + "; " + name + " is in " + string.Join(" and ", elsewhere) + ")" : name0 + " (not on the active sheet - activate its sheet first)"); continue;
                }
                var changed = new List<string>();
                if (e.Has("decimals"))
                {
                    // precision is set for the value, its alternate and their tolerances; SetPrecision
                    // is tried when that did not take, then the shown precision is read back so a
                    // change the document's settings hide is reported rather than passed over.
                    int dec = e.Int("decimals");
                    // An out-of-range value throws and ends the whole call, not only this entry,
                    // before the rebuild.
                    if (dec < -1 || dec > 6) throw new ToolException(name + ": decimals must be 0-6 or -1.");
                    dim.SetPrecision3(dec, dec, dec, dec);
                    // The fallback runs only for a real decimal count, because -1 has no
                    // equivalent in SetPrecision.
                    if (dec >= 0 && dim.GetPrimaryPrecision2() != dec) dim.SetPrecision(false, dec, dec, dec, dec);
                    int got = dim.GetPrimaryPrecision2();
                    // The report is built from the value read back. Asking for -1 and reading any
                    // negative value counts as success.
                    changed.Add(got == dec || (dec < 0 && got < 0) ? (dec < 0 ? "decimals: document" : $"decimals: {dec}")
                        : "decimals not changed (still " + (got < 0 ? "document" : got.ToString()) + ")");
                }
                foreach (var part in new[] { ("prefix", swDimensionTextParts_e.swDimensionTextPrefix), ("suffix", swDimensionTextParts_e.swDimensionTextSuffix),
                    ("below", swDimensionTextParts_e.swDimensionTextCalloutBelow) })
                {
                    if (e.Has(part.Item1))
                    {
                        // A null value becomes empty text, which clears that part.
                        string t = DrawingDimensionPlanTool.CountStyle(e.Str(part.Item1) ?? "");
                        // a diameter shows its own ⌀, so a trailing one in the given prefix is dropped.
                        if (part.Item1 == "prefix" && ann.DimType == "diameter")
                            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*(Ø|⌀|<MOD-DIAM>)\s*$", " ");
                        // Text parts are written in the order prefix, suffix, below. Parts the
                        // edit does not name are left untouched.
                        dim.SetText((int)part.Item2, t);
                        changed.Add(part.Item1 + ": '" + t + "'");
                    }
                }
                Dimension dim0 = ann.Dim;
                if (e.Has("tolerance") && dim0 != null)
                {
                    string tol = e.Str("tolerance");
                    // Any string other than the five listed, including "none", maps to swTolNONE.
                    var code = (swTolType_e)(tol == "basic" ? (int)swTolType_e.swTolBASIC : tol == "general" ? (int)swTolType_e.swTolGENERAL
                        : tol == "bilateral" ? (int)swTolType_e.swTolBILAT : tol == "symmetric" ? (int)swTolType_e.swTolSYMMETRIC
                        : tol == "limit" ? (int)swTolType_e.swTolLIMIT : (int)swTolType_e.swTolNONE);
                    try
                    {
                        // The tolerance type is set before its values, which the bilateral,
                        // symmetric and limit branch needs.
                        dim0.Tolerance.Type = (int)code;
                        if (code == swTolType_e.swTolBILAT || code == swTolType_e.swTolSYMMETRIC || code == swTolType_e.swTolLIMIT)
                        {
                            // This ToolException passes through the rethrow below and ends the
                            // call. Other failures are only recorded in "changed".
                            if (!e.Has("plus_mm")) throw new ToolException(name + ": " + tol + " needs plus_mm (and minus_mm for bilateral/limit).");
                            // minus_mm is given as a positive amount below nominal, so it is
                            // negated to form the lower value. Symmetric reuses plus_mm for both
                            // sides.
                            var up = U.M(e.Num("plus_mm")); var down = code == swTolType_e.swTolSYMMETRIC ? up : U.M(e.Num("minus_mm"));
                            // SetValues is tried only when SetValues2 returns false.
                            if (!dim0.Tolerance.SetValues2(-down, up, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null))
                                dim0.Tolerance.SetValues(-down, up);
                            // The minimum and maximum are read back so the report shows what the
                            // tolerance actually holds.
                            double m2 = dim0.Tolerance.GetMinValue(), p2 = dim0.Tolerance.GetMaxValue();
                            changed.Add($"tolerance: {tol} +{U.Mm(p2):0.###}/{U.Mm(m2):0.###} mm");
                        }
                        else changed.Add("tolerance: " + tol);
                    }
                    catch (ToolException) { throw; }
                    catch (Exception ex) { changed.Add("tolerance not changed: " + ex.Message); }
                }
                var arcEnds = e.StrList("arc_ends");
                if (arcEnds.Count > 0)
                {
                    // The k-th arc_ends entry goes to the k-th arc place. With attached entities
                    // [Vertex, arc Edge], arc_ends ["far_tangent"] calls SetArcEndCondition(2, 3).
                    var pos = DimensionScheme.ArcPlaces(ann.A);
                    // No arc end is set when the annotation has no Dimension object, and nothing
                    // is reported for it either.
                    for (int k = 0; k < arcEnds.Count && dim0 != null; k++)
                    {
                        if (k >= pos.Count) { changed.Add($"arc end {k + 1}: the dimension has only {pos.Count} arc(s)"); continue; }
                        // Anything other than near_tangent or far_tangent, including "" and
                        // "center", sets the centre.
                        var cond = arcEnds[k] == "near_tangent" ? DimensionScheme.ArcNearTangent
                            : arcEnds[k] == "far_tangent" ? DimensionScheme.ArcFarTangent : DimensionScheme.ArcCenter;
                        int rc = dim0.SetArcEndCondition(pos[k], cond);
                        // A nonzero return code is passed on in the report rather than treated as
                        // an error.
                        changed.Add($"arc end {k + 1}: {arcEnds[k]}" + (rc == 0 ? "" : $" (SOLIDWORKS returned {rc})"));
                    }
                }
                // Every resolved edit is recorded, even one whose "changed" list is empty.
                done.Add(new Dict { ["name"] = ann.Name, ["view"] = ann.View, ["changed"] = changed });
            }
            // The rebuild and redraw run once, after every edit has been applied.
            model.EditRebuild3();
            model.GraphicsRedraw2();
            // The annotations are read again after the rebuild. Only those matching a done entry
            // by both name and view, case-insensitively, are described under "now".
            var now = Layout.Annotations(doc).Where(x => x.Kind == "dimension" && done.OfType<Dict>().Any(d =>
                string.Equals((string)d["name"], x.Name, StringComparison.OrdinalIgnoreCase) && string.Equals((string)d["view"], x.View, StringComparison.OrdinalIgnoreCase)))
                .Select(DimensionScheme.Describe).ToList();
            var result = new Dict { ["edited"] = done, ["not_found"] = missing, ["now"] = now };
            // "ambiguous" appears only when some edit was skipped for that reason.
            if (ambiguous.Count > 0) result["ambiguous"] = ambiguous;
            return ToolResult.Data(result);
        }
    }
}
