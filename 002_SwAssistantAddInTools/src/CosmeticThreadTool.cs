/*
 * Adds, lists and removes cosmetic thread features in a part, or in a component's part when an
 * assembly is active. Execute dispatches on the action. Add resolves the picked edge or
 * cylindrical face to one circular end edge, derives an ISO metric size, depth and callout from
 * the cylinder geometry and the arguments, and then inserts the thread. When the pick lies in an
 * assembly, the same edge is looked up again by its circle inside the component's part, that part
 * is activated for the insert, and the assembly is re-activated and rebuilt afterwards. Ends and
 * FindEdge supply the circle-matching geometry that Add relies on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Cosmetic threads: adds one on a hole's or shaft's circular end edge with a callout
    /// ("M6x1.0 - 6H THRU" / "... x 12 DEEP"), lists and removes them.
    /// </summary>
    internal sealed class CosmeticThreadTool : SwTool
    {
        public override string Name { get { return "cosmetic_thread"; } }

        public override string Description
        {
            get
            {
                return "ISO metric cosmetic threads in the active part (or on a component's part from the assembly - " +
                       "the part file changes). action='add' on a hole or shaft: face_id (its cylindrical face; the end " +
                       "facing 'from' is the start) or edge_id (the circular edge the thread starts at). Size from the " +
                       "diameter (a hole: tap drill / minor / nominal; a shaft: nominal) unless given ('M6', 'M8x1' " +
                       "fine). Depth: through (the hole's length), or blind depth_mm (default 1.5 x d, at most the " +
                       "hole). Callout like 'M6x1.0 - 6H THRU'. action='list' / 'remove' (names). In a drawing the " +
                       "thread shows when cosmetic threads are displayed; its callout comes with drawing_add_hole_" +
                       "callout on the thread's circular edge.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "action" },
                    new System.ValueTuple<string, object>("action", S.Str("add, list or remove.", "add", "list", "remove")),
                    new System.ValueTuple<string, object>("face_id", S.Str("add: the hole's or shaft's cylindrical face.")),
                    new System.ValueTuple<string, object>("edge_id", S.Str("add: or the circular edge the thread starts at.")),
                    new System.ValueTuple<string, object>("from", S.Vec3("add with face_id: the side the thread starts from (default [0,1,0], up, in the document's space).")),
                    new System.ValueTuple<string, object>("size", S.Str("Thread, e.g. 'M6' or 'M8x1' (default: from the diameter).")),
                    new System.ValueTuple<string, object>("end", S.Str("through (default for a through hole) or blind.", "through", "blind")),
                    new System.ValueTuple<string, object>("depth_mm", S.Num("Blind thread length (default 1.5 x d).")),
                    new System.ValueTuple<string, object>("thread_class", S.Str("Tolerance class (default 6H for holes, 6g for shafts).")),
                    new System.ValueTuple<string, object>("callout", S.Str("Callout text instead of the generated one.")),
                    new System.ValueTuple<string, object>("names", S.Arr(S.Str(""), "remove: cosmetic thread feature names from list.")));
            }
        }

        /// <summary>
        /// Only "list" returns plain data without a rebuild report; "remove" and "add" report
        /// through the Rebuild helper. Any other action, including a differently cased one, throws.
        /// </summary>
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            var action = a.ReqStr("action");
            switch (action)
            {
                case "list":
                    return ToolResult.Data(new Dictionary<string, object> { { "threads", List(doc) } });
                case "remove":
                    return Remove(doc, a.StrList("names"));
                case "add":
                    return Add(ctx, doc, a);
                default:
                    throw new ToolException("action must be add, list or remove.");
            }
        }

        /// <summary>
        /// Collects one entry per cosmetic thread feature. In an assembly it visits each distinct
        /// part document once, so a part used by several components is not listed twice.
        /// </summary>
        private static List<object> List(ModelDoc2 doc)
        {
            var result = new List<object>();
            var parts = new List<System.ValueTuple<ModelDoc2, string>>();
            var assembly = doc as AssemblyDoc;
            if (assembly != null)
            {
                // Parts are de-duplicated by path, or by title when the path is null, ignoring
                // case; the component name is only kept as a marker that the "part" key must be
                // added.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var comp in Asm.Components(assembly, false))
                {
                    var pd = comp.GetModelDoc2() as ModelDoc2;
                    if (pd == null || !(pd is PartDoc)) continue;
                    if (seen.Add(pd.GetPathName() ?? pd.GetTitle()))
                        parts.Add(new System.ValueTuple<ModelDoc2, string>(pd, comp.Name2));
                }
            }
            else parts.Add(new System.ValueTuple<ModelDoc2, string>(doc, null));

            foreach (var part in parts)
            foreach (var f in Tree.All(part.Item1))
            {
                var d = f.GetDefinition() as CosmeticThreadFeatureData;
                if (d == null) continue;
                var item = new Dictionary<string, object> { { "name", f.Name } };
                if (part.Item2 != null) item["part"] = part.Item1.GetTitle();
                // Each property read sits in its own try so that one failing accessor drops only
                // that key, not the whole entry.
                try { item["size"] = d.Size; } catch { }
                try { item["diameter_mm"] = U.Mm(d.Diameter); } catch { }
                try { item["depth_mm"] = U.Mm(d.BlindDepth); } catch { }
                try { item["end_condition"] = d.EndCondition; } catch { }
                try { item["callout"] = d.ThreadCallout; } catch { }
                if (f.IsSuppressed()) item["suppressed"] = true;
                // Features whose type name starts with "Derived" are flagged as pattern copies
                // rather than being hidden.
                if ((f.GetTypeName2() ?? "").StartsWith("Derived", StringComparison.Ordinal))
                    item["pattern_copy"] = "made by a pattern of the threaded hole - it follows the first thread";
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Names are looked up in the active document. Missing names, and names that are not
        /// cosmetic threads, are reported under not_removed instead of stopping the loop.
        /// </summary>
        private static ToolResult Remove(ModelDoc2 doc, List<string> names)
        {
            if (names.Count == 0) throw new ToolException("Pass names (from action='list').");
            var removed = new List<string>();
            var problems = new List<string>();
            foreach (var name in names)
            {
                var f = Tree.ByName(doc, name);
                if (f == null || !(f.GetDefinition() is CosmeticThreadFeatureData)) { problems.Add(name); continue; }
                // The selection is cleared before each select, so DeleteSelection2 removes only
                // the current feature.
                doc.ClearSelection2(true);
                f.Select2(false, 0);
                if (doc.Extension.DeleteSelection2(0)) removed.Add(name);
                else problems.Add(name);
            }
            doc.ClearSelection2(true);
            var result = new Dictionary<string, object> { { "removed", removed } };
            if (problems.Count > 0) result["not_removed"] = problems;
            return ToolResult.Data(Rebuild.Report(doc, result));
        }

        /// <summary>Circular ends of a cylindrical face: (edge, center, radius, axial position along the axis).</summary>
        private static System.ValueTuple<Edge, double[], double, double>[] Ends(Face2 cyl, out double[] axisOrigin, out double[] axis, out double radius)
        {
            // The cylinder parameters give the axis origin in 0..2, the axis direction in 3..5 and
            // the radius in 6. Only circular edges with the cylinder's radius (within 1e-7) count
            // as ends. Each end is sorted by the projection of its centre onto the unit axis, so
            // First is the low end and Last is the high end.
            var c = U.Arr(((Surface)cyl.GetSurface()).CylinderParams);
            var origin = new[] { c[0], c[1], c[2] };
            var ax = HoleGeo.Unit(new[] { c[3], c[4], c[5] });
            var r = c[6];
            axisOrigin = origin; axis = ax; radius = r;
            return (cyl.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Select(e => new System.ValueTuple<Edge, Curve>(e, (Curve)e.GetCurve()))
                .Where(x => x.Item2 != null && x.Item2.IsCircle())
                .Select(x => { var p = U.Arr(x.Item2.CircleParams); var center = new[] { p[0], p[1], p[2] }; return new System.ValueTuple<Edge, double[], double, double>(x.Item1, center, p[6], HoleGeo.Dot(HoleGeo.Sub(center, origin), ax)); })
                .Where(x => Math.Abs(x.Item3 - r) < 1e-7).OrderBy(x => x.Item4).ToArray();
        }

        private static ToolResult Add(ToolContext ctx, ModelDoc2 doc, Args a)
        {
            var mu = (MathUtility)ctx.App.GetMathUtility();
            // edge_id takes priority when both edge_id and face_id are given.
            object target = a.Has("edge_id") ? ctx.Entities.Resolve(doc, a.ReqStr("edge_id"))
                : a.Has("face_id") ? ctx.Entities.Resolve(doc, a.ReqStr("face_id"))
                : throw new ToolException("Pass face_id (the cylindrical face) or edge_id (the circular edge).");
            // The owning component is only looked up in an assembly. Its presence later switches
            // the insert to the component's part.
            var owner = doc is AssemblyDoc ? ((Entity)target).GetComponent() as Component2 : null;

            Face2 face; Edge circleEdge;
            var edge = target as Edge;
            bool concave;
            if (edge != null)
            {
                var curve = (Curve)edge.GetCurve();
                if (curve == null || !curve.IsCircle()) throw new ToolException("edge_id must be a circular edge of a hole or shaft.");
                double r0 = U.Arr(curve.CircleParams)[6];
                // The thread face is the first adjacent cylindrical face whose radius matches the
                // edge's circle within 1e-7.
                face = (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().FirstOrDefault(f => ((Surface)f.GetSurface()).IsCylinder() && Math.Abs(U.Arr(((Surface)f.GetSurface()).CylinderParams)[6] - r0) < 1e-7);
                if (face == null) throw new ToolException("That edge is not the end of a cylindrical hole or shaft.");
                circleEdge = edge;
            }
            else
            {
                var f2 = target as Face2;
                if (f2 == null || !((Surface)f2.GetSurface()).IsCylinder()) throw new ToolException("face_id must be a cylindrical face (or pass edge_id).");
                face = f2;
                var hf = HoleGeo.Analyse(mu, face, owner);
                double bigR;
                var ends = Ends(face, out _, out _, out bigR);
                if (ends.Length == 0) throw new ToolException("The cylinder has no circular end edge.");
                var up = HoleGeo.Unit(a.Vec("from", new[] { 0, 1, 0.0 }));
                // The start end is chosen in this order. If only the high end is open, the thread
                // starts there (the open side of a blind hole). If both ends share the same
                // openness, it starts at the end whose outward direction points more along 'from',
                // and a tie picks the high end. In every other case, or when either end analysis
                // is missing, it starts at the low end.
                circleEdge = hf.AtMax != null && hf.AtMin != null
                    ? (hf.AtMax.Open && !hf.AtMin.Open ? ends.Last() : hf.AtMin.Open == hf.AtMax.Open && HoleGeo.Dot(hf.AtMax.Outward, up) >= HoleGeo.Dot(hf.AtMin.Outward, up) ? ends.Last() : ends.First()).Item1
                    : ends.First().Item1;
            }
            concave = FaceSense.IsConcave(face);

            var info = HoleGeo.Analyse(mu, face, null);
            // Only the radius is needed here. The cylinder radius in metres times 2000 gives the
            // diameter in mm, so a radius of 0.003 gives 6.0.
            Ends(face, out _, out _, out double radius);
            double diameter = radius * 2000;
            double length = info.Length;
            // A thread is through only on a concave face whose two ends are both open, so a shaft
            // always defaults to blind.
            bool through = concave && info.AtMin != null && info.AtMax != null && info.AtMin.Open && info.AtMax.Open;

            var sizeArg = a.Str("size", null);
            FastenerStandards.Thread th;
            double pitch;
            if (sizeArg != null)
            {
                th = FastenerStandards.Find(sizeArg) ?? throw new ToolException("Unknown size '" + sizeArg + "'. ISO metric M1.6-M12: " + string.Join(", ", FastenerStandards.Threads.Select(x => x.Size)) + ".");
                pitch = th.Pitch;
                var xPos = sizeArg.ToUpperInvariant().IndexOf('X');
                // A pitch after an 'x' overrides the table pitch. For "M8x1", xPos is 2 and the
                // pitch becomes 1. A leading 'x', or a value that does not parse or is not
                // positive, keeps the table pitch.
                if (xPos > 0 && double.TryParse(sizeArg.Substring(xPos + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && p > 0) pitch = p;
            }
            else if (concave)
            {
                // A hole diameter is accepted only when FromHole returns a thread whose second
                // value is true. Otherwise the caller must pass a size.
                var th2 = FastenerStandards.FromHole(diameter, true);
                if (th2 == null || !th2.Value.Item2) throw new ToolException("Ø" + FastenerStandards.Mm(diameter) + " is no ISO metric tap drill (M1.6-M12) - pass size.");
                th = th2.Value.Item1;
                pitch = th.Pitch;
            }
            else
            {
                // A shaft takes the nominal size nearest its diameter within 0.1 mm. For example,
                // 5.95 mm picks M6, and 6.2 mm throws.
                th = FastenerStandards.Threads.Where(x => Math.Abs(x.D - diameter) <= 0.1).OrderBy(x => Math.Abs(x.D - diameter)).FirstOrDefault()
                    ?? throw new ToolException("Ø" + FastenerStandards.Mm(diameter) + " is no ISO metric shaft size (M1.6-M12) - pass size.");
                pitch = th.Pitch;
            }

            var end = a.Str("end", through ? "through" : "blind");
            // A blind depth defaults to 1.5 x d and is capped at the cylinder length when that
            // length is positive. With M6, 9 mm is used in a 10 mm hole, while an 8 mm hole gives
            // 8.
            double depth = end == "through" ? length : Math.Min(a.Num("depth_mm", 1.5 * th.D), length > 0 ? length : double.MaxValue);
            var fit = a.Str("thread_class", concave ? "6H" : "6g");
            // The format keeps at least one decimal, so a pitch of 1 prints as "1.0" and 1.25
            // prints as "1.25". This gives callouts like "M6x1.0 - 6H THRU" or "M6x1.0 - 6H x 9
            // DEEP".
            var pitchMm = pitch.ToString("0.0##", CultureInfo.InvariantCulture);
            var sizeText = th.Size + "x" + pitchMm;
            var callout = a.Str("callout", sizeText + " - " + fit + " " + (end == "through" ? "THRU" : "x " + FastenerStandards.Mm(depth) + " DEEP"));
            // For a shaft, the value passed is d - 1.22687 x pitch; for M6x1 that is 6 - 1.22687 =
            // 4.773 mm. For a hole, the nominal d is passed.
            double minorMm = concave ? th.D : th.D - 1.22687 * pitch;
            var notes = new List<string>();

            // A cosmetic thread lives in a part: on an assembly's component the edge is found
            // again inside that part.
            var targetDoc = doc;
            Edge cosmeticEdge = circleEdge;
            if (owner != null)
            {
                // A component whose part has no loaded model document cannot take the thread, so
                // the call fails before anything is changed.
                targetDoc = owner.GetModelDoc2() as ModelDoc2 ?? throw new ToolException(owner.Name2 + "'s part is not loaded (lightweight?) - resolve it first.");
                var circ = U.Arr(((Curve)circleEdge.GetCurve()).CircleParams);
                cosmeticEdge = FindEdge(targetDoc, circ) ?? throw new ToolException("The edge was not found in " + targetDoc.GetTitle() + ".");
                // The part is activated so that the insert and selections happen in it. The
                // finally block switches back.
                Files.Activate(ctx.App, targetDoc);
            }
            Feature first = null;
            try
            {
                var circ2 = U.Arr(((Curve)cosmeticEdge.GetCurve()).CircleParams);
                // With the standard pitch, the bare size is tried first, then the forms with an
                // explicit pitch. Distinct drops any duplicate spellings.
                var sizeCandidates = Math.Abs(pitch - th.Pitch) < 1e-9
                    ? new[] { th.Size, sizeText, th.Size + "x" + FastenerStandards.Mm(pitch) }
                    : new[] { sizeText, th.Size + "x" + FastenerStandards.Mm(pitch) };
                foreach (var ct in new[] { "Machine Threads" })
                    foreach (var size in sizeCandidates.Distinct())
                    {
                        // After a successful insert, this break skips the remaining size
                        // candidates.
                        if (first != null) break;
                        targetDoc.ClearSelection2(true);
                        if (!((Entity)cosmeticEdge).Select4(false, null)) throw new ToolException("Could not select the thread's start edge.");
                        int eo = end == "through" ? (int)swCosmeticThreadEndOptions_e.swCosmeticThreadThroughAll : (int)swCosmeticThreadEndOptions_e.swCosmeticThreadBlind;
                        first = targetDoc.FeatureManager.InsertCosmeticThread3(8, ct, size, U.M(minorMm), eo, U.M(depth), callout);
                        string foundSize = null;
                        try { foundSize = ((CosmeticThreadFeatureData)first?.GetDefinition())?.Size; } catch { }
                        // When the insert picks a different size than requested, the insert is
                        // undone and the edge is looked up again by its circle, so the next
                        // attempt selects an edge of the restored model; the old reference is kept
                        // if the lookup fails.
                        if (first != null && !string.Equals(foundSize, size, StringComparison.OrdinalIgnoreCase))
                        { targetDoc.EditUndo2(1); first = null; cosmeticEdge = FindEdge(targetDoc, circ2) ?? cosmeticEdge; }
                    }
                if (first == null)
                {
                    targetDoc.ClearSelection2(true);
                    ((Entity)cosmeticEdge).Select4(false, null);
                    // As a fallback, the older insert call is used, with no standard or size. It
                    // always uses a blind end condition, even for a through thread.
                    first = targetDoc.FeatureManager.InsertCosmeticThread2((int)swCosmeticThreadEndOptions_e.swCosmeticThreadBlind, U.M(minorMm), U.M(depth), callout);
                }
                targetDoc.ClearSelection2(true);
                if (first == null) throw new ToolException("SOLIDWORKS made no cosmetic thread on that edge. Check that it is the circular end edge of a hole or shaft.");

                var d = first.GetDefinition() as CosmeticThreadFeatureData;
                if (d != null)
                {
                    // The callout is written back only when the feature holds different text. When
                    // nothing changed, selection access is released instead of modifying the
                    // definition.
                    try { d.AccessSelections(targetDoc, null); } catch { }
                    bool changed = false;
                    try { if (!string.Equals(d.ThreadCallout, callout, StringComparison.Ordinal)) { d.ThreadCallout = callout; changed = true; } } catch { }
                    if (!changed) { try { d.ReleaseSelectionAccess(); } catch { } }
                    else if (!first.ModifyDefinition(d, targetDoc, null))
                    { notes.Add("the size/callout/end condition could not be updated on the feature"); try { d.ReleaseSelectionAccess(); } catch { } }
                }
                var balloon = 41;
                try { targetDoc.Extension.SetUserPreferenceToggle(balloon, 0, true); } catch { }

                var result = new Dictionary<string, object>
                {
                    { "thread", first.Name }, { "size", sizeText }, { "kind", concave ? "internal" : "external" },
                    { "end", end }, { "depth_mm", FastenerStandards.Mm(depth) }, { "callout", callout }
                };
                // The callout is re-read from the feature so the result shows the text actually
                // stored, which can differ from the requested one.
                if (d != null) try { result["callout_on_feature"] = ((CosmeticThreadFeatureData)first.GetDefinition()).ThreadCallout; } catch { }
                if (owner != null) notes.Add("the thread is in " + targetDoc.GetTitle() + " - save that part");
                if (notes.Count > 0) result["notes"] = notes;
                Rebuild.Report(targetDoc, result);
                return ToolResult.Data(result);
            }
            finally
            {
                // This runs on success and on error, so the assembly becomes active again after
                // any part switch. A rebuild failure here is ignored.
                if (owner != null) { Files.Activate(ctx.App, doc); try { ((AssemblyDoc)doc).EditRebuild(); } catch { } }
            }
        }

        /// <summary>
        /// Finds the first solid-body edge whose circle matches the given radius within 1e-8 and
        /// the given centre within 1e-7. The axis direction is not compared, and a document that is
        /// not a part yields null.
        /// </summary>
        private static Edge FindEdge(ModelDoc2 part, double[] circle)
        {
            var partDoc = part as PartDoc;
            foreach (Body2 b in ((partDoc != null ? partDoc.GetBodies2((int)swBodyType_e.swSolidBody, true) : null) as object[] ?? new object[] { }).OfType<Body2>())
            foreach (Edge e in (b.GetEdges() as object[] ?? new object[] { }).OfType<Edge>())
            {
                var c = (Curve)e.GetCurve();
                if (c == null || !c.IsCircle()) continue;
                var p = U.Arr(c.CircleParams);
                if (Math.Abs(p[6] - circle[6]) < 1e-8 && HoleGeo.Len(HoleGeo.Sub(new[] { p[0], p[1], p[2] }, new[] { circle[0], circle[1], circle[2] })) < 1e-7) return e;
            }
            return null;
        }
    }
}
