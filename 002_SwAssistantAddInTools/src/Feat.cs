using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Everything a feature tool needs that is NOT specific to one feature type: referring to things
    /// (a feature, a face, an edge, a sketch on a face), acting on them (select, extrude...), and
    /// reporting the result. The feature tools mirror SOLIDWORKS' own menus (Insert > Boss/Base >
    /// Extrude, Insert > Cut > Extrude...), and this class holds what they have in common - like
    /// Sketch holds what every sketch tool has in common.
    /// </summary>
    internal static class Feat
    {
        /// <summary>The 'sketch_on' reference that is not an id: a face, picked by its geometry when the
        /// step RUNS - an id is only known once the feature it belongs to has been made.</summary>
        public static readonly (string Name, object Schema) SketchFaceSelector = ("face", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Sketch on a model face picked by geometry when the step runs (no id needed): the largest planar face that matches. Example - the face looking towards +z (the front of a plate extruded from the Front plane): {\"normal\":[0,0,1]}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["normal"] = S.Vec3("The face's OUTWARD normal in model axes."),
                ["of_feature"] = S.Str("Only faces this feature created (feature name)."),
            },
        });

        /// <summary>The 'edges' selector (chamfer, fillet): edges picked by geometry when the step
        /// RUNS - the ids of the edges in question are only known once the base feature exists, so a
        /// build given in one go can never know them.</summary>
        public static readonly (string Name, object Schema) EdgeSelector = ("edges", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Pick edges by geometry when the operation runs (no ids needed - use this in a build written in one go). All given conditions must hold. Example - the four corner edges across a 5 mm plate extruded along z: {\"direction\":[0,0,1],\"length_mm\":5}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["direction"] = S.Vec3("Straight edges parallel to this model direction."),
                ["length_mm"] = S.Num("Straight edges of this length."),
                ["curve"] = S.Str("Edge type.", "line", "circle"),
                ["radius_mm"] = S.Num("Circular edges of this radius."),
                ["of_feature"] = S.Str("Only edges of the faces this feature created (feature name)."),
                ["near_mm"] = S.Arr(S.Arr(S.Num(""), "[x,y,z]"), "On its own: for each model point, the one edge nearest to it (the points read_recipe gives)."),
                ["within_mm"] = S.Num("near_mm: how far away the edge may be (default 1; for a fillet's points use its radius)."),
            },
        });

        /// <summary>The 'faces' selector (shell): faces picked by geometry when the step RUNS.
        /// Example - the top face of a part, which normal points up: {"normal":[0,1,0]}.</summary>
        public static readonly (string Name, object Schema) FaceSelector = ("faces", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Pick faces by geometry when the operation runs (no ids needed). All given conditions must hold. Example - the top face: {\"normal\":[0,1,0]}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["normal"] = S.Vec3("Planar faces whose OUTWARD normal is this model direction."),
                ["surface"] = S.Str("Surface type.", "plane", "cylinder"),
                ["radius_mm"] = S.Num("Cylindrical faces of this radius."),
                ["of_feature"] = S.Str("Only faces this feature created (feature name)."),
                ["near_mm"] = S.Arr(S.Arr(S.Num(""), "[x,y,z]"), "On its own: for each model point, the one face nearest to it (the points read_recipe gives)."),
                ["within_mm"] = S.Num("near_mm: how far away the face may be (default 1)."),
            },
        });

        /// <summary>
        /// The end of a feature - the report every feature tool returns: the name the tree gave it, its
        /// dimensions (the ones to change afterwards with model.set_dimension) and whether the rebuild
        /// is green. A feature that did not come out at all aborts the tool with an ordinary error.
        /// </summary>
        public static Dictionary<string, object> Finish(ModelDoc2 doc, Feature f, Args a, Dictionary<string, object> extra = null)
        {
            if (f == null) throw new ToolException("SOLIDWORKS could not create the feature.");
            var c = new StepClock("finish feature");
            // A caller's extra dictionary is filled in place and becomes part of the result.
            var r = extra ?? new Dictionary<string, object>();
            if (a.Has("name"))
            {
                // A rename that fails or throws is not fatal. The name is read back afterwards,
                // and a mismatch becomes a warning in the report.
                try { f.Name = a.Str("name"); } catch { }
                if (f.Name != a.Str("name")) r["warning"] = $"Could not rename to '{a.Str("name")}' (name already used); kept '{f.Name}'.";
            }
            r["feature"] = f.Name;
            // Names come out as "D1@Boss-Extrude1", the full form set_dimension takes. Distinct
            // removes a dimension shown more than once.
            r["dimensions"] = Tree.DisplayDims(f).Select(dd => dd.GetDimension2(0)).Where(x => x != null)
                .Select(x => x.Name + "@" + f.Name).Distinct().Cast<object>().ToList();
            c.Mark("rename + read dimensions");
            var result = Rebuild.Report(doc, r);
            c.Mark("rebuild + errors");
            c.Done();
            return result;
        }

        /// <summary>The newest feature of the document BEING EDITED - a feature tool is just as at home
        /// on a part's own FeatureManager as on a component's inside an in-context session (where the
        /// same feature lands in the assembly tree): what shows up is what counts.</summary>
        public static Feature Last(ModelDoc2 doc)
        {
            // Position 0 counted from the end of the tree is the newest feature.
            return (InContext.EditedDoc(doc) ?? doc).FeatureByPositionReverse(0) as Feature;
        }

        /// <summary>A reference in the language everything else uses: a feature NAME ("Base-Extrude"), an
        /// ENTITY id ("E3", "Face<1>@Boss-Extrude1", as entity_list gives it), or a PLANE (front/top/right).</summary>
        public static object Ref(ToolContext ctx, ModelDoc2 doc, string key)
        {
            // Only the short E/F/V-plus-number ids go to the entity table; anything else is a
            // plane or a tree name.
            if (Regex.IsMatch(key, @"^[EFV]\d+$")) return ctx.Entities.Resolve(doc, key);
            // Plane names are checked before tree names and case-insensitively, so "Front" always
            // means the plane, even if a feature has that name.
            if (new[] { "front", "top", "right" }.Contains(key.ToLowerInvariant())) return Planes.Find(doc, key);
            return Tree.Find(doc, key);
        }

        public static void SelectRef(ToolContext ctx, ModelDoc2 doc, string key, bool append = false, int mark = 0)
        {
            var thing = Ref(ctx, doc, key);
            var data = ((SelectionMgr)doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            // Anything that resolves to neither a Feature nor an Entity counts as a failed
            // selection.
            bool ok = thing is Feature feature ? feature.Select2(append, mark)
                : thing is Entity entity ? entity.Select4(append, data) : false;
            if (!ok) throw new ToolException($"Could not select '{key}'.");
        }

        public static void SelectFeatures(ModelDoc2 doc, Args a, int mark, bool append = true)
        {
            // Selection stops at the first failure, so the features selected before it stay
            // selected.
            foreach (var f in Features(doc, a))
                if (!f.Select2(append, mark)) throw new ToolException($"Could not select feature '{f.Name}'.");
        }

        /// <summary>The edges a feature action works on - from edge ids, from the edges a face has, and
        /// from an edge SELECTOR (computed when the step runs, so a build given in one go can pick
        /// corner edges before any of its own ids exist). Shared by every edge-based tool (chamfer,
        /// fillet...), so they all accept ids AND selectors, and can be mixed in one call.</summary>
        public static List<Edge> Edges(ToolContext ctx, ModelDoc2 doc, Args a)
        {
            var edges = a.StrList("edge_ids").Select(id => ctx.Entities.Resolve(doc, id) as Edge
                ?? throw new ToolException($"'{id}' is not an edge.")).ToList();
            // Faces are optional here: an absent face source is fine, but a 'faces' selector that
            // matches nothing still throws inside Faces.
            foreach (var face in Faces(ctx, doc, a, required: false))
                edges.AddRange((face.GetEdges() as object[] ?? new object[0]).OfType<Edge>());
            var pick = a.Obj("edges");
            if (pick != null) edges.AddRange(PickEdges(doc, pick));
            // The emptiness check runs only after ids, faces and the selector have all been
            // gathered, so any one source is enough.
            if (edges.Count == 0) throw new ToolException("Provide edge_ids, face_ids, or an 'edges' / 'faces' selector.");
            var seen = new HashSet<string>();
            // Repeats are removed by EdgeKey, keeping the first occurrence and the original order.
            return edges.Where(e => seen.Add(EdgeKey(e))).ToList();
        }

        /// <summary>The faces a feature action works on - from face ids, and from a face SELECTOR.</summary>
        public static List<Face2> Faces(ToolContext ctx, ModelDoc2 doc, Args a, bool required)
        {
            var faces = a.StrList("face_ids").Select(id => ctx.Entities.Resolve(doc, id) as Face2
                ?? throw new ToolException($"'{id}' is not a face.")).ToList();
            var pick = a.Obj("faces");
            if (pick != null)
            {
                var found = PickFaces(doc, pick);
                // A selector that matches nothing is an error, while simply not giving one is not.
                if (found.Count == 0) throw new ToolException($"No face matches the 'faces' selector {Json.Serialize(pick.Raw)}. Check the direction (the outward normal) or the feature name.");
                faces.AddRange(found);
            }
            if (required && faces.Count == 0) throw new ToolException("Provide face_ids or a 'faces' selector.");
            return faces;
        }

        /// <summary>Every body of the part - the part's own, or the body of the part open in context (an
        /// assembly's own bodies are its parts', and they are looked at by id, not by selector).</summary>
        static IEnumerable<Body2> Bodies(ModelDoc2 doc)
        {
            if (!(doc is PartDoc part))
            {
                // In an assembly, selectors read the bodies of the component being edited in
                // context; without one there is nothing to search.
                var c = InContext.Edited(doc) ?? throw new ToolException("Selectors ('edges' / 'faces') work in a part, or in an assembly while a part is edited in context (in_context edit_part).");
                return (c.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[] ?? new object[0]).OfType<Body2>();
            }
            // The true argument asks for visible bodies only, so hidden bodies are never searched.
            return (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>();
        }

        /// <summary>Whether a direction is parallel to another - with or without the same sense (an
        /// edge line and a face's outward normal may point opposite ways while meaning the same).</summary>
        static bool Parallel(double[] a, double[] b, bool sameSense)
        {
            double na = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]), nb = Math.Sqrt(b[0] * b[0] + b[1] * b[1] + b[2] * b[2]);
            // A zero-length vector has no direction, so it is never parallel to anything.
            if (na < 1e-12 || nb < 1e-12) return false;
            double d = (a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) / (na * nb);
            // A cosine above 0.999 allows about 2.6 degrees between the two directions.
            return sameSense ? d > 0.999 : Math.Abs(d) > 0.999;
        }

        static List<Face2> PickFaces(ModelDoc2 doc, Args pick)
        {
            double[] normal = pick.Vec("normal");              // the face's OUTWARD normal
            string surface = pick.Str("surface");
            string ofFeature = pick.Str("of_feature");
            if (pick.Has("near_mm"))
                return Near(doc, pick).Select(x => x.f).ToList();  // near_mm alone: the selector everything else in the build uses
            var found = new List<Face2>();
            foreach (var face in Bodies(doc).SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>()))
            {
                var surf = (Surface)face.GetSurface();
                if (ofFeature != null)
                {
                    var owner = face.GetFeature() as Feature;          // the feature that made this face
                    // The feature name is matched case-insensitively. A face with no owning
                    // feature is dropped whenever of_feature is given.
                    if (owner == null || !string.Equals(owner.Name, ofFeature, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (normal != null)
                {
                    // Giving a normal restricts the match to planar faces.
                    if (!surf.IsPlane()) continue;
                    double[] n = U.Arr(face.Normal);
                    // Same sense is required here because a normal is outward: {0,1,0} picks a top
                    // face and never the bottom face below it.
                    if (n == null || !Parallel(n, normal, sameSense: true)) continue;
                }
                if (surface == "plane" && !surf.IsPlane()) continue;
                if (surface == "cylinder" && !surf.IsCylinder()) continue;
                if (pick.Has("radius_mm") && !(surf.IsCylinder()
                    && Math.Abs(U.Arr(surf.CylinderParams)[6] * 1000 - pick.Num("radius_mm")) < 0.02)) continue;
                found.Add(face);
            }
            return found;
        }

        /// <summary>Faces or edges picked BY NEARNESS: per point of near_mm, the one closest to it, so
        /// "which surface" never needs a listing step.</summary>
        static List<(Face2 f, Edge e)> Near(ModelDoc2 doc, Args pick, bool edges = false)
        {
            // Nearness replaces every other condition, so mixing it with them is refused rather
            // than silently ignoring one side.
            if (pick.Has("normal") || pick.Has("surface") || pick.Has("radius_mm") || pick.Has("of_feature")
                || pick.Has("direction") || pick.Has("length_mm") || pick.Has("curve"))
                throw new ToolException("near_mm is used on its own (with within_mm), not together with the other conditions of a selector.");
            var within = pick.Num("within_mm", 1);              // how far away may it be: a fillet's radius suits its points
            // Zero or a negative distance could never match anything, so it is rejected up front.
            if (within <= 0) throw new ToolException("within_mm must be above 0.");
            // The bodies' faces, each with its bounding box - a face whose box is too far away from a
            // point is thrown out WITHOUT asking SOLIDWORKS anything.
            var pool = Bodies(doc).SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                .Select(f => (f, box: U.Arr(f.GetBox()))).Where(x => x.box != null && x.box.Length >= 6).ToList();
            var chosen = new List<(Face2 f, Edge e)>();
            foreach (var p in pick.List("near_mm"))
            {
                var q = RecreateMath.Point3(p);
                if (q == null) throw new ToolException("near_mm is a list of model points [[x,y,z], ...] in mm.");
                var m = q.Select(U.M).ToArray();
                // The point is measured in metres and the distance is returned in mm. A missing
                // closest point counts as double.MaxValue, so it can never be the nearest.
                double dist(double[] c) { return c != null && c.Length >= 3 ? Math.Sqrt(Enumerable.Range(0, 3).Sum(k => (c[k] - m[k]) * (c[k] - m[k]))) * 1000 : double.MaxValue; }
                double reach = U.M(within);               // the margin around each bounding box
                // GetBox gives min x, y, z and then max x, y, z. Each box is grown by the reach on
                // every side. For example, with within_mm 1, a point 0.8 mm outside a face's box
                // still keeps that face as a candidate.
                var candidates = pool.Where(x => Enumerable.Range(0, 3).All(k => m[k] >= x.box[k] - reach && m[k] <= x.box[k + 3] + reach))
                    .Select(x => x.f).ToList();           // the faces whose bounding box is within reach...
                // faces: each candidate face with no edge in it; edges: every edge of those faces,
                // deduplicated - an edge two faces share is one physical edge.
                var options = candidates.Select(f => (f: f, e: (Edge)null)).ToList();
                if (edges)
                {
                    var seen = new HashSet<string>();
                    options = candidates.SelectMany(f => (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                        .Where(e => seen.Add(EdgeKey(e))).Select(e => (f: (Face2)null, e: e)).ToList();
                }
                // The distances line up index for index with options, which is why options[at]
                // below is the one picked.
                var d = options.Select(c => dist(U.Arr(edges ? c.e.GetClosestPointOn(m[0], m[1], m[2]) : c.f.GetClosestPointOn(m[0], m[1], m[2])))).ToList();  // ...then measured exactly
                // The sign of the result carries the outcome: -2 means a tie between equally near
                // candidates, and any other negative value means nothing lies within reach. Both
                // cases end in an error below.
                int at = RecreateMath.Nearest(d, within);
                string kind = edges ? "edge" : "face";   // said in the build's own words
                // Invariant formatting keeps a decimal point in the message whatever the machine's
                // culture.
                string where = FormattableString.Invariant($"[{q[0]:0.####}, {q[1]:0.####}, {q[2]:0.####}]");
                if (at == -2) throw new ToolException($"Two {kind}s are equally near to {where}: give a point nearer to the one meant, or use its id.");
                // The nearest distance is added only when at least one candidate could be
                // measured.
                if (at < 0) throw new ToolException($"No {kind} within {within} mm of {where}" + (d.Count > 0 && d.Min() < double.MaxValue ? FormattableString.Invariant($" (the nearest one measured is {d.Min():0.####} mm away)") : "") + ".");
                chosen.Add(options[at]);
            }
            if (chosen.Count == 0) throw new ToolException("near_mm has no points.");
            // Faces keep only the first of several points that land on the same face (compared
            // with IsSame). Edges come back one per point, repeats included; Edges removes repeats
            // later by EdgeKey.
            if (!edges) return chosen.Where((x, n) => !chosen.Take(n).Any(y => y.f.IsSame(x.f))).ToList();   // faces: two points on one face are one face
            return chosen;
        }

        /// <summary>The largest planar face that matches a face selector - one face, because the things
        /// that take one (a sketch plane) have exactly one. Used by the recipe to IMPORT a picked face
        /// from another model, where the face is found by its PLACE rather than by an id: the largest
        /// face matching the selector (a direction names both faces cut through that way - through a
        /// slot both walls face the same way - and it is the OUTSIDE one a sketch is bid on).</summary>
        public static Face2 LargestFace(ModelDoc2 doc, Args pick)
        {
            // PickFaces can return non-planar faces (by nearness or a cylinder filter), and only a
            // planar face can carry a sketch.
            var matches = PickFaces(doc, pick).Where(f => ((Surface)f.GetSurface()).IsPlane()).ToList();
            if (matches.Count == 0) throw new ToolException($"No planar face matches the 'face' selector {Json.Serialize(pick.Raw)}. Check the direction (the face's OUTWARD normal) or the feature name.");
            // If two faces have equal area, the first one found wins.
            return matches.OrderByDescending(f => f.GetArea()).First();
        }

        /// <summary>An edge's curve parameters, its end points first - what EdgeKey compares: two edges
        /// are the same when they end in the same places (both faces a plane edge belongs to report
        /// it - one edge, not two).</summary>
        static double[] Ends(Edge e)
        {
            var p = U.Arr(e.GetCurveParams2());   // start xyz, end xyz, then the curve's parameters
            return p;
        }

        static string EdgeKey(Edge e)
        {
            // An edge's key is its two end points plus, for a circle, its centre and radius. Two
            // edges with the same key count as one.
            var p = Ends(e);
            // An edge without usable curve parameters gets a fresh random key, so it is never
            // merged with any other edge.
            if (p == null || p.Length < 6) return Guid.NewGuid().ToString();
            // Coordinates are in metres, so multiplying by 1e6 and rounding compares them to the
            // micrometre. For example, 0.0125 m becomes "12500", and ends less than half a
            // micrometre apart fold together.
            string point(int j) => $"{Math.Round(p[j] * 1e6)},{Math.Round(p[j + 1] * 1e6)},{Math.Round(p[j + 2] * 1e6)}";
            string a = point(0), b = point(3);                  // both an edge's and its twin's ends, any way round
            var c = (Curve)e.GetCurve();                        // a circle's center and radius ARE its identity:
            string circle = null;                               // the same straight ends joined by an arc are TWO edges
            if (c.IsCircle()) { var q = U.Arr(c.CircleParams); if (q != null) circle = $"|c{Math.Round(q[0] * 1e6)},{Math.Round(q[1] * 1e6)},{Math.Round(q[2] * 1e6)},{Math.Round(q[6] * 1e6)}"; }
            // The two ends are put in ordinal order, so an edge reported start-to-end and its twin
            // reported end-to-start get the same key.
            return (string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a) + circle;
        }

        static List<Edge> PickEdges(ModelDoc2 doc, Args pick)
        {
            double[] dir = pick.Vec("direction");              // a straight edge's direction
            string curve = pick.Str("curve");                  // "line" | "circle"
            string ofFeature = pick.Str("of_feature");
            if (pick.Has("near_mm"))
            {
                return Near(doc, pick, edges: true).Select(x => x.e).ToList();
            }
            // With of_feature, edges come from that feature's faces, so edges those faces share
            // with neighbouring features are included too.
            var edges = ofFeature == null
                ? Bodies(doc).SelectMany(b => (b.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                : PickFaces(doc, new Args(new Dictionary<string, object> { ["of_feature"] = ofFeature }))
                    .SelectMany(f => (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>());
            var found = new List<Edge>();
            foreach (var edge in edges)
            {
                var c = (Curve)edge.GetCurve();
                if (curve == "line" && !c.IsLine()) continue;
                if (curve == "circle" && !c.IsCircle()) continue;
                if (pick.Has("radius_mm") && !(c.IsCircle()
                    && Math.Abs(U.Arr(c.CircleParams)[6] * 1000 - pick.Num("radius_mm")) < 0.02)) continue;
                if (dir != null || pick.Has("length_mm"))
                {
                    if (!c.IsLine()) continue;
                    double[] q = Ends(edge);
                    if (q == null || q.Length < 6) continue;
                    // A corner edge runs ALONG the direction, so the LINE is parallel to it - with either
                    // sense.
                    var along = new[] { q[3] - q[0], q[4] - q[1], q[5] - q[2] };   // the line's own direction
                    // Either sense is accepted, because a line's start and end, and so its
                    // direction, can run either way.
                    if (dir != null && !Parallel(along, dir, sameSense: false)) continue;
                    // For a straight edge, the distance between its end points is its length.
                    // Matching allows 0.02 mm.
                    if (pick.Has("length_mm") && Math.Abs(Math.Sqrt(along[0] * along[0] + along[1] * along[1] + along[2] * along[2]) * 1000 - pick.Num("length_mm")) > 0.02) continue;
                }
                found.Add(edge);
            }
            if (found.Count == 0) throw new ToolException($"No edge matches the 'edges' selector {Json.Serialize(pick.Raw)}. Check the direction (model axes: x right, y up, z towards the viewer of the Front plane) and the length.");
            return found;
        }

        /// <summary>The features a multi-feature tool acts on - 'features' in the call, each resolved by
        /// name, and the same 'features' key a tool like body.delete_features reads.</summary>
        public static Feature[] Features(ModelDoc2 doc, Args a, string key = "features")
        {
            var r = a.StrList(key).Select(n => Tree.Find(doc, n)).ToArray();
            if (r.Length == 0) throw new ToolException($"Provide '{key}'.");
            return r;
        }

        /// <summary>The end-condition names a SOLIDWORKS user knows, mapped to their codes (the
        /// stable, documented end-condition values).</summary>
        public static int EndCondition(string s)
        {
            // No end condition means blind, and names are matched case-insensitively.
            switch ((s ?? "blind").ToLowerInvariant())
            {
                case "blind": return (int)swEndConditions_e.swEndCondBlind;
                case "through_all": return (int)swEndConditions_e.swEndCondThroughAll;
                case "through_all_both": return (int)swEndConditions_e.swEndCondThroughAllBoth;
                case "up_to_next": return (int)swEndConditions_e.swEndCondUpToNext;
                case "mid_plane": return (int)swEndConditions_e.swEndCondMidPlane;
                default: throw new ToolException($"Unknown end condition '{s}'.");
            }
        }

        /// <summary>Shared by extrude.boss_base and extrude.cut: pick the sketch, call FeatureExtrusion3
        /// / FeatureCut4 with every parameter explicit (per the project's API conventions).</summary>
        public static Feature Extrude(ModelDoc2 doc, string sketch, bool cut, Args a)
        {
            // Clearing first, and then selecting with append false, leaves the sketch as the only
            // selection the extrusion reads.
            doc.ClearSelection2(true);
            if (!Tree.Find(doc, sketch).Select2(false, 0)) throw new ToolException($"Could not select sketch '{sketch}'.");
            var fm = (FeatureManager)doc.FeatureManager;
            int end = EndCondition(a.Str("end_condition", "blind"));
            // Depth defaults to 10 mm, passed on as 0.01 m.
            double d1 = U.M(a.Num("depth_mm", 10));
            // A second direction exists only when depth2_mm is given; the first argument below is
            // therefore "single direction" = !two.
            bool two = a.Has("depth2_mm");
            int end2 = two ? EndCondition(a.Str("end_condition2", "blind")) : (int)swEndConditions_e.swEndCondBlind;
            double d2 = two ? U.M(a.Num("depth2_mm")) : 0;
            // The draft angle is read even when absent, but hasDraft decides whether it is used.
            bool hasDraft = a.Has("draft_deg");
            double draft = U.Rad(a.Num("draft_deg"));
            bool reverse = a.Bool("reverse");
            int start = (int)swStartConditions_e.swStartSketchPlane;   // from the sketch plane
            // Merging into existing bodies is on unless merge is set to false.
            if (!cut)
                return fm.FeatureExtrusion3(!two, /*flip*/false, reverse, end, end2, d1, d2,
                    hasDraft, /*draft2*/false, /*outward*/a.Bool("draft_outward"), /*outward2*/false,
                    draft, /*draftAngle2*/0, /*offsetReverse*/false, false, /*translateSurface*/false, false,
                    a.Bool("merge", true), /*featScope*/true, /*autoSelect*/true, start, /*startOffset*/0,
                    /*flipStartOffset*/false);
            else
                return fm.FeatureCut4(!two, /*flip*/a.Bool("flip_side"), reverse, end, end2, d1, d2,
                    hasDraft, /*draft2*/false, /*outward*/a.Bool("draft_outward"), /*outward2*/false,
                    draft, /*draftAngle2*/0, /*offsetReverse*/false, false, /*translateSurface*/false, false,
                    /*normalCut*/false, /*featScope*/true, /*autoSelect*/true, true, true,
                    /*propagateToParts*/false, start, /*startOffset*/0, /*flipStartOffset*/false, /*optimizeGeometry*/false);
        }
    }
}
