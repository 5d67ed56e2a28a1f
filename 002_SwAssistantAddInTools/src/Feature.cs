using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SwAssistant.AddIn;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
#if LEFT_OUT_OF_BUILD // an older copy of Feat; the built one is Feat.cs
    /// <summary>
    /// Feature creation: the one generic builder for features, and the finish that returns
    /// the new feature's name and editable dimensions.
    /// </summary>
    static class Feat
    {
        // Selector schemas shared by features that consume edges/faces (fillets, shells, holes...).
        public static readonly (string, object) SketchFaceSelector = ("face", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Sketch on a model face picked by geometry when the step runs (no id needed): the largest planar face that matches. Example - the face looking towards +z (the front of a plate extruded from the Front plane): {\"normal\":[0,0,1]}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["normal"] = S.Vec3("The face's OUTWARD normal in model axes."),
                ["of_feature"] = S.Str("Only faces this feature created (feature name)."),
            },
        });
        public static readonly (string, object) EdgeSelector = ("edges", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Pick edges by geometry when the operation runs (no ids needed - use this in a build written in one go). All given conditions must hold. Example - the four corner edges across a 5 mm plate extruded along z: {\"direction\":[0,0,1],\"length_mm\":5}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["direction"] = S.Vec3("Straight edges parallel to this model direction."),
                ["length_mm"] = S.Num("Straight edges of this length."),
                ["curve"] = S.Str("Edge type.", new[] { "line", "circle" }),
                ["radius_mm"] = S.Num("Circular edges of this radius."),
                ["of_feature"] = S.Str("Only edges of the faces this feature created (feature name)."),
            },
        });
        public static readonly (string, object) FaceSelector = ("faces", new Dictionary<string, object>
        {
            ["type"] = "object",
            ["description"] = "Pick faces by geometry when the operation runs (no ids needed). All given conditions must hold. Example - the top face: {\"normal\":[0,1,0]}.",
            ["properties"] = new Dictionary<string, object>
            {
                ["normal"] = S.Vec3("Planar faces whose OUTWARD normal is this model direction."),
                ["surface"] = S.Str("Surface type.", new[] { "plane", "cylinder" }),
                ["radius_mm"] = S.Num("Cylindrical faces of this radius."),
                ["of_feature"] = S.Str("Only faces this feature created (feature name)."),
            },
        });

        /// <summary>Report a just-created feature: rename it when a name is asked for, then list its name and dimension names.</summary>
        public static Dictionary<string, object> Finish(ModelDoc2 doc, Feature f, Args a, Dictionary<string, object> extra = null)
        {
            if (f == null)
                throw new ToolException("SOLIDWORKS could not create the feature.");
            var extras = extra ?? new Dictionary<string, object>();
            if (a.Has("name"))
            {
                // A rename to a name already in the tree can throw or be ignored. Either way the
                // outcome is checked below, so the exception is swallowed.
                try
                {
                    f.Name = a.Str("name");
                }
                catch
                {
                }
                // Comparing names afterwards catches both a rejected rename and a silently kept
                // old name.
                if (f.Name != a.Str("name"))
                    extras["warning"] = $"Could not rename to '{a.Str("name")}' (name already used); kept '{f.Name}'.";
            }
            extras["feature"] = f.Name;
            // Dimension names take the form "D1@Boss-Extrude1", the full name used to edit them
            // later. Distinct drops a dimension listed by more than one display dimension.
            extras["dimensions"] = Tree.DisplayDims(f).Select(dd => dd.GetDimension2(0) as Dimension)
                .Where(x => x != null).Select(x => x.Name + "@" + f.Name).Distinct().Cast<object>().ToList();
            return Rebuild.Report(doc, extras);
        }

        /// <summary>The feature at the bottom of the tree.</summary>
        public static Feature Last(ModelDoc2 doc)
        {
            // Position 0 counted from the end of the tree is the newest feature.
            return doc.FeatureByPositionReverse(0) as Feature;
        }

        /// <summary>Resolve a feature name, a plane name ("front"/"top"/"right") or a registry entity id (E3, F2, V1)
        /// to something that can be selected.</summary>
        public static object Ref(ToolContext ctx, ModelDoc2 doc, string key)
        {
            // Ids such as E3, F2 or V1 point to the entity registry. Anything else is a plane or a
            // feature name.
            if (Regex.IsMatch(key, @"^[EFV]\d+$"))
                return ctx.Entities.Resolve(doc, key);
            // The three default plane names are matched in any case.
            if (new[] { "front", "top", "right" }.Contains(key.ToLowerInvariant()))
                return Planes.Find(doc, key);
            return Tree.Find(doc, key);
        }

        /// <summary>Select a feature or a model entity under a mark.</summary>
        public static void SelectRef(ToolContext ctx, ModelDoc2 doc, string key, bool append, int mark)
        {
            var item = Ref(ctx, doc, key);
            var data = ((SelectionMgr)doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            // A feature selects with a plain mark. A model entity needs the mark carried in
            // SelectData.
            bool ok = item is Feature f ? f.Select2(append, mark) : item is Entity en && en.Select4(append, data);
            if (!ok)
                throw new ToolException($"Could not select '{key}'.");
        }

        /// <summary>Select the named features of the tree under one mark.</summary>
        public static void SelectFeatures(ModelDoc2 doc, Args a, int mark, bool append = true)
        {
            // append defaults to true, so each named feature adds to the selection and earlier
            // picks are kept.
            foreach (var f in Features(doc, a))
                if (!f.Select2(append, mark))
                    throw new ToolException($"Could not select feature '{f.Name}'.");
        }

        /// <summary>Edges given by stable id and/or picked by geometry ('edge_ids' / 'edges'), de-duplicated.</summary>
        public static List<Edge> Edges(ToolContext ctx, ModelDoc2 doc, Args a)
        {
            var es = a.StrList("edge_ids").Select(id => (ctx.Entities.Resolve(doc, id) as Edge)
                ?? throw new ToolException($"'{id}' is not an edge.")).ToList();
            // Faces is not required here, so edges can come from faces alone. A 'faces' selector
            // that matches nothing still throws.
            foreach (var f in Faces(ctx, doc, a, false))
                es.AddRange((f.GetEdges() as object[] ?? new object[0]).OfType<Edge>());
            Args pick = a.Obj("edges");
            if (pick != null)
                es.AddRange(PickEdges(doc, pick));
            if (es.Count == 0)
                throw new ToolException("Provide edge_ids, face_ids, or an 'edges' / 'faces' selector.");
            var seen = new HashSet<string>();
            // An edge shared by two picked faces, or picked both by id and by selector, comes back
            // as a separate object. Comparing geometry keys keeps the first of each.
            return es.Where(e => seen.Add(EdgeKey(e))).ToList();
        }

        /// <summary>Faces given by stable id and/or picked by geometry ('face_ids' / 'faces').</summary>
        public static List<Face2> Faces(ToolContext ctx, ModelDoc2 doc, Args a, bool required)
        {
            var fs = a.StrList("face_ids").Select(id => (ctx.Entities.Resolve(doc, id) as Face2)
                ?? throw new ToolException($"'{id}' is not a face.")).ToList();
            Args pick = a.Obj("faces");
            if (pick != null)
            {
                var more = PickFaces(doc, pick);
                // An empty face pick is reported here, with the selector echoed back, rather than
                // later as a vaguer 'no faces' error.
                if (more.Count == 0)
                    throw new ToolException($"No face matches the 'faces' selector {Json.Serialize(pick.Raw)}. Check the direction (the outward normal) or the feature name.");
                fs.AddRange(more);
            }
            if (required && fs.Count == 0)
                throw new ToolException("Provide face_ids or a 'faces' selector.");
            return fs;
        }

        private static IEnumerable<Body2> Bodies(ModelDoc2 doc)
        {
            var part = doc as PartDoc
                ?? throw new ToolException("Selectors ('edges' / 'faces') work in a part.");
            // Only visible solid bodies are searched. Surface bodies and hidden bodies never match
            // a selector.
            return (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>();
        }

        /// <summary>True when the two directions are parallel (same sense, or any sense when asked).</summary>
        private static bool Parallel(double[] a, double[] b, bool sameSense)
        {
            double la = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            double lb = Math.Sqrt(b[0] * b[0] + b[1] * b[1] + b[2] * b[2]);
            // A near-zero vector has no direction, so it never counts as parallel.
            if (la < 1e-12 || lb < 1e-12)
                return false;
            double cos = (a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) / (la * lb);
            // A cosine above 0.999 allows about 2.6 degrees between the directions. Neither vector
            // needs to be unit length.
            return sameSense ? cos > 0.999 : Math.Abs(cos) > 0.999;
        }

        private static List<Face2> PickFaces(ModelDoc2 doc, Args pick)
        {
            double[] normal = pick.Vec("normal", null);
            string surface = pick.Str("surface", null);
            string of = pick.Str("of_feature", null);
            var found = new List<Face2>();
            foreach (var f in Bodies(doc).SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>()))
            {
                Surface s = (Surface)f.GetSurface();
                // The of_feature check runs first because it is the cheapest way to reject most
                // faces.
                if (of != null)
                {
                    var owner = f.GetFeature() as Feature;
                    if (owner == null || !string.Equals(owner.Name, of, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                if (normal != null)
                {
                    if (!s.IsPlane())
                        continue;
                    double[] n = U.Arr(f.Normal);
                    // A face normal must point the same way as asked, because the outward normal
                    // tells the top face from the bottom face.
                    if (n == null || !Parallel(n, normal, true))
                        continue;
                }
                if (surface == "plane" && !s.IsPlane()) continue;
                if (surface == "cylinder" && !s.IsCylinder()) continue;
                // CylinderParams item 6 is the radius in metres. The match allows 0.02 mm either
                // way.
                if (pick.Has("radius_mm") && (!s.IsCylinder() || Math.Abs(U.Arr(s.CylinderParams)[6] * 1000.0 - pick.Num("radius_mm", 0)) >= 0.02))
                    continue;
                found.Add(f);
            }
            return found;
        }

        /// <summary>The largest planar face matching a selector (a bottom/top face for sketching on).</summary>
        public static Face2 LargestFace(ModelDoc2 doc, Args pick)
        {
            // Planar faces are filtered again because a selector without 'normal' can also match
            // curved faces.
            var faces = PickFaces(doc, pick).Where(f => ((Surface)f.GetSurface()).IsPlane()).ToList();
            if (faces.Count == 0)
                throw new ToolException($"No planar face matches the 'face' selector {Json.Serialize(pick.Raw)}. Check the direction (the face's OUTWARD normal) or the feature name.");
            // The largest face is taken so that a small step face with the same normal is not
            // picked as the sketch face.
            return faces.OrderByDescending(f => f.GetArea()).First();
        }

        /// <summary>Start and end points of an edge in metres.</summary>
        private static double[] Ends(Edge e)
        {
            return U.Arr(e.GetCurveParams2());
        }

        /// <summary>Stable key for an edge (its two endpoints, order-independent, plus the circle's centre and radius).</summary>
        private static string EdgeKey(Edge e)
        {
            var p = Ends(e);
            // Coordinates are rounded to micrometres, so tiny float noise does not split one edge
            // in two. Example: 0.0123456789 m becomes 12346.
            Func<int, string> P = k => $"{Math.Round(p[k] * 1e6)},{Math.Round(p[k + 1] * 1e6)},{Math.Round(p[k + 2] * 1e6)}";
            // An edge without usable endpoints gets a unique key, so it is never merged with
            // another edge.
            if (p == null || p.Length < 6)
                return Guid.NewGuid().ToString();
            string a = P(0), b = P(3);
            Curve c = (Curve)e.GetCurve();
            // Start and end alone do not tell circles apart: a full circle starts and ends at the
            // same point. Adding centre and radius (CircleParams items 0-2 and 6) separates them.
            string extra = (c.IsCircle() ? U.Arr(c.CircleParams) : null) is double[] cp
                ? $"|c{Math.Round(cp[0] * 1e6)},{Math.Round(cp[1] * 1e6)},{Math.Round(cp[2] * 1e6)},{Math.Round(cp[6] * 1e6)}" : "";
            // Sorting the two endpoint strings makes the key the same whichever way the edge runs.
            return (string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a) + extra;
        }

        /// <summary>Edges of the part matching a selector (all must hold).</summary>
        private static List<Edge> PickEdges(ModelDoc2 doc, Args pick)
        {
            double[] direction = pick.Vec("direction", null);
            string curve = pick.Str("curve", null);
            string of = pick.Str("of_feature", null);
            IEnumerable<Edge> candidates;
            if (of != null)
            {
                // Only the edges of the faces of that feature.
                var faces = PickFaces(doc, new Args(new Dictionary<string, object> { ["of_feature"] = of }));
                // Edges shared by two faces of the feature appear twice here. Edges removes the
                // duplicates later.
                candidates = faces.SelectMany(f => (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>());
            }
            else
                candidates = Bodies(doc).SelectMany(b => (b.GetEdges() as object[] ?? new object[0]).OfType<Edge>());
            var found = new List<Edge>();
            foreach (var e in candidates)
            {
                Curve c = (Curve)e.GetCurve();
                if (curve == "line" && !c.IsLine()) continue;
                if (curve == "circle" && !c.IsCircle()) continue;
                // Same 0.02 mm radius tolerance as for faces, here from CircleParams item 6.
                if (pick.Has("radius_mm") && (!c.IsCircle() || Math.Abs(U.Arr(c.CircleParams)[6] * 1000.0 - pick.Num("radius_mm", 0)) >= 0.02))
                    continue;
                // Direction and length only make sense for straight edges, so any other curve is
                // skipped when either is asked for.
                if (direction != null || pick.Has("length_mm"))
                {
                    if (!c.IsLine())
                        continue;
                    var p = Ends(e);
                    if (p == null || p.Length < 6)
                        continue;
                    var d = new[] { p[3] - p[0], p[4] - p[1], p[5] - p[2] };
                    // Edge direction runs from start to end, which is arbitrary, so either sense
                    // counts.
                    if ((direction != null && !Parallel(d, direction, false))
                        || (pick.Has("length_mm") && Math.Abs(Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]) * 1000.0 - pick.Num("length_mm", 0)) > 0.02))
                        continue;
                }
                found.Add(e);
            }
            // An empty pick is an error here, unlike PickFaces, which leaves that check to its
            // callers.
            if (found.Count == 0)
                throw new ToolException($"No edge matches the 'edges' selector {Json.Serialize(pick.Raw)}. Check the direction (model axes: x right, y up, z towards the viewer of the Front plane) and the length.");
            return found;
        }

        /// <summary>The named features of the tree (for features that apply to bodies or to several features at once).</summary>
        public static Feature[] Features(ModelDoc2 doc, Args a, string key = "features")
        {
            var fs = a.StrList(key).Select(n => Tree.Find(doc, n)).ToArray();
            // An empty or missing list is an error, so callers always get at least one feature.
            if (fs.Length == 0)
                throw new ToolException($"Provide '{key}'.");
            return fs;
        }

        /// <summary>Feature end-condition code by name.</summary>
        public static int EndCondition(string s)
        {
            // A missing end condition falls back to blind.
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

        /// <summary>Extrude (boss or cut) the named sketch.</summary>
        public static Feature Extrude(ModelDoc2 doc, string sketch, bool cut, Args a)
        {
            // Clearing first leaves the sketch as the only selection, so it is the profile that
            // gets extruded.
            doc.ClearSelection2(true);
            if (!Tree.Find(doc, sketch).Select2(false, 0))
                throw new ToolException($"Could not select sketch '{sketch}'.");
            var fm = doc.FeatureManager;
            int end1 = EndCondition(a.Str("end_condition", "blind"));
            // When no depth is given, the depth is 10 mm.
            double depth1 = U.M(a.Num("depth_mm", 10));
            bool hasSide2 = a.Has("depth2_mm");
            // With no second side, both end2 and depth2 stay 0 and are ignored.
            int end2 = hasSide2 ? EndCondition(a.Str("end_condition2", "blind")) : 0;
            double depth2 = hasSide2 ? U.M(a.Num("depth2_mm", 0)) : 0;
            bool hasDraft = a.Has("draft_deg");
            double draft = U.Rad(a.Num("draft_deg", 0));
            bool reverse = a.Bool("reverse", false);
            int start = (int)swStartConditions_e.swStartSketchPlane;
            // The first argument means single direction, so it is true unless a second depth was
            // given.
            if (!cut)
                return fm.FeatureExtrusion3(!hasSide2, false, reverse, end1, end2, depth1, depth2,
                    hasDraft, false, a.Bool("draft_outward", false), false, draft, 0, false, false,
                    false, false, a.Bool("merge", true), true, true, start, 0, false);
            return fm.FeatureCut4(!hasSide2, a.Bool("flip_side", false), reverse, end1, end2, depth1, depth2,
                hasDraft, false, a.Bool("draft_outward", false), false, draft, 0, false, false,
                false, false, false, true, true, true, true, false, start, 0, false, false);
        }
    }
#endif

    sealed class ExtrudeTool : SwTool
    {
        public override string Name { get { return "extrude"; } }
        public override string Description
        {
            get { return "Extrude a closed sketch into a boss (add material) or a cut (remove material). Depth in mm. If a cut removes nothing or fails, retry with reverse=true. Returns the new feature and its dimension names."; }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "sketch" },
                    ("sketch", S.Str("Sketch name.")),
                    ("cut", S.Bool("true = cut-extrude (remove material). Default false.")),
                    ("end_condition", S.Str("Direction 1 end condition (default blind).",
                        new[] { "blind", "through_all", "through_all_both", "up_to_next", "mid_plane" })),
                    ("depth_mm", S.Num("Depth for blind / total depth for mid_plane.")),
                    ("depth2_mm", S.Num("Optional second-direction blind depth.")),
                    ("end_condition2", S.Str("Direction 2 end condition.", new[] { "blind", "through_all", "up_to_next" })),
                    ("reverse", S.Bool("Flip extrude direction.")),
                    ("draft_deg", S.Num("Draft angle in degrees (optional).")),
                    ("draft_outward", S.Bool("Draft outward instead of inward.")),
                    ("merge", S.Bool("Boss: merge with existing bodies (default true).")),
                    ("flip_side", S.Bool("Cut: flip side to cut (remove material outside the profile).")),
                    ("name", S.Str("Name for the new feature.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = ctx.Doc;
            Feature f = Feat.Extrude(doc, a.ReqStr("sketch"), a.Bool("cut", false), a);
            // Only a cut is retried, since a boss that fails is not a direction problem. A
            // through_all_both cut already runs both ways, so flipping it cannot help.
            if (f == null && a.Bool("cut", false) && !a.Str("end_condition", "blind").StartsWith("through_all_both"))
            {
                // Most often the cut went the other way and cut nothing.
                var again = new Args(new Dictionary<string, object>(a.Raw) { ["reverse"] = !a.Bool("reverse", false) });
                f = Feat.Extrude(doc, a.ReqStr("sketch"), true, again);
                if (f != null)
                {
                    bool other = again.Bool("reverse", false);
                    // Finish gets the retried arguments, so the rename and the reported direction
                    // match what was built. The note tells the caller which reverse value worked.
                    return ToolResult.Data(Feat.Finish(doc, f, again, new Dictionary<string, object>
                    {
                        ["note"] = $"The cut missed the body in the requested direction - cut with reverse={other.ToString().ToLowerInvariant()} instead.",
                    }));
                }
            }
            // Reached when the first attempt failed and the retry also failed or was not tried.
            if (f == null)
                throw new ToolException(a.Bool("cut", false)
                    ? "Cut failed. The profile may be open, or the cut direction misses the body - try reverse=true or end_condition='through_all_both'."
                    : "Extrude failed. Check that the sketch contains closed, non-overlapping profiles.");
            return ToolResult.Data(Feat.Finish(doc, f, a));
        }
    }
}
