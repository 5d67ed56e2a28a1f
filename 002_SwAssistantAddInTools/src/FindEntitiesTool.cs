/*
 * Finds faces or edges in a part's or assembly's solid bodies that match geometric filters, and
 * returns descriptions made by ctx.Entities. Execute resolves the document, switching a drawing to
 * its referenced model, and collects each solid body with its component name. It then scans faces
 * or edges, dropping those that fail a filter and recording the rest with a sort key. Faces are
 * sorted by area, largest first; edges keep scan order. Both lists are then cut to the limit. A
 * 60-second stopwatch can end the scan early, and the result then carries a note that the count is
 * partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class FindEntitiesTool : ReadTool
    {
        /// <summary>
        /// The face scan checks this after every match; the edge scan checks it only once the limit
        /// has been reached.
        /// </summary>
        private static readonly TimeSpan Budget = TimeSpan.FromSeconds(60);

        public override string Name
        {
            get { return "find_entities"; }
        }

        public override string Description
        {
            get { return "Find faces or edges of the active part (or of assembly components) by geometry, returning ids for fillet/chamfer/shell/sketch-on-face/mate/measure. Examples: planar faces with normal [0,0,1] (top faces), cylindrical faces (holes/bosses), circular edges of radius 5 mm."; }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "kind" },
                    ("kind", S.Str("What to find.", new[] { "face", "edge" })),
                    ("surface", S.Str("Face surface type filter.", new[] { "plane", "cylinder", "cone", "sphere", "torus", "freeform" })),
                    ("normal", S.Vec3("Planar faces whose outward normal matches this direction (e.g. [0,1,0]).")),
                    ("curve", S.Str("Edge curve type filter.", new[] { "line", "circle" })),
                    ("min_radius_mm", S.Num("Minimum radius for cylinders/circles.")),
                    ("max_radius_mm", S.Num("Maximum radius for cylinders/circles.")),
                    ("feature", S.Str("Only faces created by this feature (faces only).")),
                    ("face_id", S.Str("For edges: only edges bounding this face id.")),
                    ("component", S.Str("Assembly only: component name (e.g. 'Bracket-1'). Omit for all components.")),
                    ("limit", S.Int("Max results (default 60), largest faces first.")),
                    ("document", S.Str("Search this open part/assembly instead of the active document (e.g. the part shown in a drawing)."))
                );
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Props.DocByTitleOrActive(ctx, a);
            var drawing = doc as DrawingDoc;
            // Naming a document explicitly keeps a drawing as the search target; otherwise the
            // drawing's model is searched.
            if (drawing != null && !a.Has("document"))
            {
                doc = Dwg.Find(drawing, null).ReferencedDocument ?? throw new ToolException("The drawing's model is not loaded.");
            }
            string kind = a.ReqStr("kind");
            // The limit is not clamped. A value of 0 or less returns no entities, though
            // total_matches still counts them.
            int limit = a.Int("limit", 60);
            var bodyScopes = new List<Tuple<Body2, string>>(); // body + component name (null for parts)
            var part = doc as PartDoc;
            if (part != null)
            {
                // A null body list from SOLIDWORKS is treated as empty.
                foreach (var b in (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
                {
                    bodyScopes.Add(Tuple.Create(b, (string)null));
                }
            }
            else
            {
                var assembly = doc as AssemblyDoc;
                if (assembly != null)
                {
                    string onlyComponent = a.Str("component");
                    foreach (var comp in (assembly.GetComponents(false) as object[] ?? new object[0]).OfType<Component2>())
                    {
                        // Component names compare case-insensitively. An unknown name adds no
                        // bodies, giving zero matches rather than an error.
                        if (onlyComponent != null && !string.Equals(comp.Name2, onlyComponent, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Suppressed components have no usable geometry and are skipped.
                        if (comp.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed)
                        {
                            continue;
                        }
                        object identifier;
                        foreach (var b in (comp.GetBodies3((int)swBodyType_e.swSolidBody, out identifier) as object[] ?? new object[0]).OfType<Body2>())
                        {
                            bodyScopes.Add(Tuple.Create(b, comp.Name2));
                        }
                    }
                }
                else
                {
                    throw new ToolException("find_entities works on parts and assemblies.");
                }
            }

            var results = new List<Dictionary<string, object>>();
            // The third item is the sort key: face area, or 0 for edges, which are not sorted.
            var matched = new List<Tuple<object, string, double>>(); // entity, scope, sortKey
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool timedOut = false;

            if (kind == "face")
            {
                string surface = a.Str("surface");
                double[] normal = a.Vec("normal");
                string featureToken = a.Str("feature");
                foreach (var scope in bodyScopes)
                {
                    foreach (var face in (scope.Item1.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                    {
                        if (featureToken != null)
                        {
                            // With a feature filter, faces whose owning feature is missing or
                            // named differently are dropped first.
                            var owner = face.GetFeature() as Feature;
                            if (owner == null || !string.Equals(owner.Name, featureToken, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }
                        Surface geometry = (Surface)face.GetSurface();
                        if (surface == "plane" && !geometry.IsPlane()) continue;
                        if (surface == "cylinder" && !geometry.IsCylinder()) continue;
                        if (surface == "cone" && !geometry.IsCone()) continue;
                        if (surface == "sphere" && !geometry.IsSphere()) continue;
                        if (surface == "torus" && !geometry.IsTorus()) continue;
                        // 'freeform' means none of the five analytic surface types.
                        if (surface == "freeform" && (geometry.IsPlane() || geometry.IsCylinder() || geometry.IsCone() || geometry.IsSphere() || geometry.IsTorus())) continue;
                        // Asking for a normal implies planar; other faces are dropped.
                        if (normal != null)
                        {
                            if (!geometry.IsPlane())
                            {
                                continue;
                            }
                            double[] n = U.Arr(face.Normal);
                            double norm = Math.Sqrt(normal.Sum(x => x * x));
                            // Keeps faces within about 2.6 degrees: the dot product with the
                            // normalised direction must reach 0.999. For [0,0,2], a face normal
                            // [0,0,1] gives 2/2 = 1 and passes. A zero direction rejects every
                            // face.
                            if (n == null || norm == 0 || (n[0] * normal[0] + n[1] * normal[1] + n[2] * normal[2]) / norm < 0.999)
                            {
                                continue;
                            }
                        }
                        // Radius bounds apply only to cylinders; element 6 of CylinderParams is
                        // passed to RadiusOk as metres, and other surface types ignore the bounds.
                        if (geometry.IsCylinder() && !RadiusOk(a, U.Arr(geometry.CylinderParams)[6]))
                        {
                            continue;
                        }
                        matched.Add(Tuple.Create((object)face, scope.Item2, face.GetArea()));
                        // The budget is checked only after a match, so a scan that matches nothing
                        // runs to the end.
                        if (stopwatch.Elapsed > Budget)
                        {
                            timedOut = true;
                            break;
                        }
                    }
                    if (timedOut) break;
                }
                // Sorting by area before Take means the limit keeps the largest faces.
                results = matched.OrderByDescending(m => m.Item3).Take(limit).Select(m => ctx.Entities.DescribeFace(doc, (Face2)m.Item1, m.Item2)).ToList();
            }
            else if (kind == "edge")
            {
                string curveType = a.Str("curve");
                string faceId = a.Str("face_id");
                IEnumerable<Tuple<Edge, string>> candidates;
                // With face_id only that face's edges are scanned, without a component name, and
                // the bodies collected above are not used.
                if (faceId != null)
                {
                    var face = ctx.Entities.Resolve(doc, faceId) as Face2 ?? throw new ToolException("'" + faceId + "' is not a face.");
                    candidates = (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Select(e => Tuple.Create(e, (string)null));
                }
                else
                {
                    candidates = bodyScopes.SelectMany(scope => (scope.Item1.GetEdges() as object[] ?? new object[0]).OfType<Edge>().Select(e => Tuple.Create(e, scope.Item2)));
                }
                foreach (var pair in candidates)
                {
                    Edge edge = pair.Item1;
                    Curve geometry = (Curve)edge.GetCurve();
                    if (curveType == "line" && !geometry.IsLine()) continue;
                    if (curveType == "circle" && !geometry.IsCircle()) continue;
                    // Circles must pass the radius bounds; lines and other curves are not
                    // radius-checked.
                    if (geometry.IsCircle() && !RadiusOk(a, U.Arr(geometry.CircleParams)[6]))
                    {
                        continue;
                    }
                    matched.Add(Tuple.Create((object)edge, pair.Item2, 0.0));
                    // The edge scan keeps running past the budget until it has at least limit
                    // matches.
                    if (matched.Count >= limit && stopwatch.Elapsed > Budget)
                    {
                        timedOut = true;
                        break;
                    }
                }
                results = matched.Take(limit).Select(m => ctx.Entities.DescribeEdge(doc, (Edge)m.Item1, m.Item2)).ToList();
            }
            else
            {
                throw new ToolException("kind must be 'face' or 'edge'.");
            }

            // total_matches can exceed returned when the limit cut the list.
            var data = new Dictionary<string, object>
            {
                { "total_matches", matched.Count },
                { "returned", results.Count },
                { "entities", results }
            };
            if (timedOut)
            {
                // For example: "The scan stopped after 60 s (120+ matches) - narrow it ...".
                data["note"] = "The scan stopped after " + (int)Budget.TotalSeconds + " s (" + matched.Count + "+ matches) - narrow it (face_id, radius range, normal, feature).";
            }
            return ToolResult.Data(data);
        }

        private static bool RadiusOk(Args a, double radiusM)
        {
            // Converts metres to mm. Missing bounds default to the full double range, and a 1e-6
            // mm tolerance lets a 0.005 m radius pass min_radius_mm 5.
            double mm = radiusM * 1000;
            return mm >= a.Num("min_radius_mm", double.MinValue) - 1e-6 && mm <= a.Num("max_radius_mm", double.MaxValue) + 1e-6;
        }
    }
}
