/*
 * Reads how an existing SolidWorks part was built and returns it as data that a rebuild can
 * follow. Execute opens the part through Recreate.Part and picks one of two readings. Lines pages
 * through the top-level features and gives one text line for each. Details returns full records
 * for the features that are named. Both readings get feature values from Values, which turns each
 * feature definition into keyed millimetre and degree values. Details adds sketches from SketchOf
 * and, for drafts and radii, selection points from Points and DraftFaces, and both loops share one
 * stopwatch and time limit, reporting where they stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// How an existing part was built: its features, with what they do and the
    /// parameters they were given. The part is only read, never rolled back.
    /// </summary>
    internal sealed class ReadRecipeTool : ReadTool
    {
        public override string Name { get { return "read_recipe"; } }
        public override string Description
        {
            get
            {
                // The stage names listed here are the same six values the 'stage' argument in
                // Schema accepts, and Lines compares that argument to each feature's stage by
                // plain string equality.
                return "How an existing part was built: the parameters of its features, read from the feature "
                     + "definitions (the part is only read, never rolled back). Without 'features': one line per "
                     + "feature in tree order with its stage - shape, holes, patterns, draft, radii (fillets and "
                     + "chamfers) or reference - and its values (end condition, depth, direction, draft, radius, "
                     + "spacing...). With 'features': full details - sketch outlines as create_sketch entities in "
                     + "MODEL coordinates (pass coordinates='model'), and for fillets, chamfers and drafts the "
                     + "points to give the 'near_mm' selector. Plan the plain shape first, then holes and patterns, "
                     + "then drafts, then radii; keep the original's order where a later feature needs an earlier "
                     + "one ('uses'). A value marked 'could not be read' is measured instead (read_profile, "
                     + "measure), never guessed.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    ("document",    S.Str("The part: title of an open part, or its full path (default: the active part).")),
                    ("features",    S.Arr(S.Str("Feature name"), "Full details of these features and their sketches.")),
                    ("stage",       S.Str("Only the lines of this stage.", "shape", "holes", "patterns", "draft", "radii", "reference")),
                    ("from",        S.Int("First line to return, from 'next' of the answer before (default 0).")),
                    ("max_lines",   S.Int("Lines per answer (default 200).")),
                    ("max_points",  S.Int("Points per fillet, chamfer or draft in the details (default 60; what is left out is counted).")),
                    ("time_limit_s",S.Int("Stops here and says where to go on (default 90).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // One stopwatch covers the whole call, including opening the part, and is handed to
            // Lines or Details so their limit counts from this moment.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The limit is never below ten seconds: time_limit_s=3 gives 10 s, zero or a negative
            // value also gives 10 s, and an absent value gives 90 s.
            var limit = TimeSpan.FromSeconds(Math.Max(10, a.Int("time_limit_s", 90)));
            Action close;
            // Recreate.Part hands back a close action along with the document; the finally below
            // runs it whether the reading returns or throws.
            var doc = Recreate.Part(ctx, a.Str("document", null), out close);
            try
            {
                // A missing 'features' list and an empty one both lead to the line-per-feature
                // reading; any name at all switches to Details. max_points is held to at least
                // one.
                var only = a.StrList("features") ?? new List<string>();
                return only.Count > 0
                    ? Details(doc, only, Math.Max(1, a.Int("max_points", 60)), watch, limit)
                    : Lines(doc, a, watch, limit);
            }
            finally { close(); }
        }

        /// <summary>
        /// These three wrappers turn a failing API call into a neutral answer: a feature whose
        /// suppression cannot be read counts as active, an unreadable type becomes the empty
        /// string, and an unreadable definition becomes null, which then matches no case in Values.
        /// </summary>
        private static bool Off(Feature f) { try { return f.IsSuppressed(); } catch { return false; } }
        private static string TypeOf(Feature f) { try { return f.GetTypeName2() ?? ""; } catch { return ""; } }
        private static object Definition(Feature f) { try { return f.GetDefinition(); } catch { return null; } }

        // --- one line per feature -----------------------------------------------

        private static ToolResult Lines(ModelDoc2 doc, Args a, System.Diagnostics.Stopwatch watch, TimeSpan limit)
        {
            // stage stays null when absent, and a null stage lets every row through the filter
            // below.
            var stage = a.Str("stage", null);
            // from is held at zero or above and max at one or above, so a negative value cannot
            // index before the first row and every page can hold at least one line.
            var from = Math.Max(0, a.Int("from", 0));
            var max = Math.Max(1, a.Int("max_lines", 200));

            // The number i is taken after system types and folders are dropped but before the
            // stage filter, so a feature keeps the same number whichever stage is asked for; a
            // filtered page can therefore show gaps such as 4, 9, 12.
            var all = Tree.TopLevel(doc)
                          .Select(f => new { f, t = TypeOf(f) })
                          .Where(x => !Tree.SystemTypes.Contains(x.t) && x.t != "FtrFolder")
                          .Select((x, n) => new { x.f, t = x.t, i = n, s = RecreateMath.Stage(x.t) })
                          .ToList();
            var rows = all.Where(x => stage == null || x.s == stage).ToList();

            var lines = new List<string>();
            var i = from;
            int skipped = 0;
            // Rows are read from 'from' until max lines are filled, the rows run out or time is
            // up. Suppressed rows advance i but add no line, so one page can cover more than max
            // rows. Example: 250 rows, from=0, max=200 and none suppressed gives rows 0 to 199 and
            // next=200.
            for (; i < rows.Count && lines.Count < max && watch.Elapsed < limit; i++)
            {
                // Pauses 5 ms at each row index that ends a block of fifty (49, 99, 149...). The
                // test uses the absolute index, so a page starting at from=40 first pauses at row
                // 49.
                if (i % 50 == 49) Thread.Sleep(5);
                var x = rows[i];
                if (Off(x.f)) { skipped++; continue; }

                var parts = Values(x.f);
                // x.i + 1 makes the numbering start at 1; the values are written as key=json pairs
                // and joined by commas.
                lines.Add(string.Format("{0} {1} [{2}] {3}: {4}",
                    x.i + 1, x.f.Name, x.s, x.t,
                    string.Join(", ", parts.Select(v => v.Key + "=" + Json.Serialize(v.Value)))));
            }
            // features and stages count every non-system top-level feature, not only the rows of
            // the chosen stage or of this page, while suppressed_skipped counts only the rows of
            // this page.
            var result = new Dictionary<string, object>
            {
                ["part"] = doc.GetTitle(),
                ["features"] = all.Count,
                ["stages"] = all.GroupBy(x => x.s).ToDictionary(g => g.Key, g => (object)g.Count()),
                ["suppressed_skipped"] = skipped,
                ["lines"] = lines
            };
            // next appears only when rows are left, whether the page was full or the time limit
            // cut it short; the caller passes it back as 'from'.
            if (i < rows.Count) result["next"] = i;
            return ToolResult.Data(result);
        }

        // --- full details --------------------------------------------------------

        private static ToolResult Details(ModelDoc2 doc, List<string> names, int maxPoints,
                                          System.Diagnostics.Stopwatch watch, TimeSpan limit)
        {
            var list = new List<object>();
            var notRead = new List<string>();

            foreach (var name in names)
            {
                // Once the limit has passed, each remaining name is only added to notRead, so the
                // answer says which features to ask for again.
                if (watch.Elapsed > limit) { notRead.Add(name); continue; }
                var f = Tree.Find(doc, name);
                var t = TypeOf(f);
                var d = new Dictionary<string, object>
                {
                    ["name"] = f.Name,
                    ["type"] = t,
                    ["stage"] = RecreateMath.Stage(t)
                };
                // Unlike in Lines, suppressed features are still read in full here, and this flag
                // marks them.
                if (Off(f)) d["suppressed"] = true;

                // The values from Values sit beside name, type and stage in the same record, and a
                // value key equal to one of those three would replace it.
                foreach (var v in Values(f)) d[v.Key] = v.Value;

                // The parents feed both the 'uses' list and the sketch search below.
                var parents = Parents(f);
                if (parents.Count > 0)
                    d["uses"] = parents.Select(p => p.Name).ToList();

                // Where the feature keeps its sketches: a sketch is its own, otherwise
                // they are among its sub-features or the parents it is driven by.
                List<Feature> profiles;
                if (t == "ProfileFeature")
                {
                    profiles = new List<Feature> { f };
                }
                else
                {
                    // For any other feature, sketches are looked for among its sub-features first
                    // and then among its parents, keeping only profile features.
                    profiles = Tree.SubFeatures(f).Concat(parents)
                                   .Where(x => TypeOf(x) == "ProfileFeature")
                                   .ToList();
                }
                // One sketch can be both a sub-feature and a parent, so the profiles are grouped
                // by name and the first of each group is kept, which gives each sketch once.
                var sketches = profiles.GroupBy(p => p.Name).Select(g => g.First()).ToList();
                if (sketches.Count > 0) d["sketches"] = sketches.Select(SketchOf).ToList();

                // Fillets, chamfers and drafts: the edges / faces to select.
                if (d["stage"].Equals("draft") || d["stage"].Equals("radii"))
                    Points(doc, f, d, maxPoints);

                list.Add(d);
            }
            // coordinates='model' tells the caller that every sketch point in the list is in model
            // space, as SketchOf maps it.
            var result = new Dictionary<string, object>
            {
                ["part"] = doc.GetTitle(),
                ["coordinates"] = "model",
                ["list"] = list
            };
            // The key is present only when the time limit left names unread.
            if (notRead.Count > 0) result["not_read_time_limit"] = notRead;
            return ToolResult.Data(result);
        }

        private static List<Feature> Parents(Feature f)
        {
            // A failing call, or a result that is not an object array, gives an empty list, so
            // callers can iterate without checks; OfType drops any item that is not a Feature.
            try { return (f.GetParents() as object[] ?? new object[0]).OfType<Feature>().ToList(); }
            catch { return new List<Feature>(); }
        }

        // ---------------------------------------------------------------- values --

        // mm / deg, rounded to six decimals.
        private static object Mm(double v) { return U.R(v * 1000, 6); }
        /// <summary>
        /// The inputs are the API's metres and radians, for example Deg(Math.PI / 4) gives 45 and
        /// Mm(0.0125) gives 12.5.
        /// </summary>
        private static object Deg(double v) { return U.R(v * 180 / Math.PI, 6); }
        /// <summary>
        /// false becomes null, and Put leaves null values out, so a flag appears in the result only
        /// when it is true.
        /// </summary>
        private static object Bool(bool b) { return b ? true : (object)null; }

        /// <summary>
        /// The values a feature was given. A value that cannot be read becomes a note
        /// instead of failing the whole reading: the recipe still has to say where to
        /// measure it.
        /// </summary>
        private static Dictionary<string, object> Values(Feature f)
        {
            var d = new Dictionary<string, object>();

            // Put reads one value. A null leaves the key out, an exception stores the text 'could
            // not be read' under the key, and any other value is stored as it is.
            void Put(string key, Func<object> read)
            {
                try
                {
                    var value = read();
                    if (value != null) d[key] = value;
                }
                catch { d[key] = "could not be read"; }
            }

            // The switch matches the runtime type of the definition; a null definition, or any
            // type not listed, matches no case and falls through to the dimension fallback below.
            switch (Definition(f))
            {
                case ExtrudeFeatureData2 e:
                    Put("cut", () => Bool(RecreateMath.IsCut(TypeOf(f), e.IsBossFeature()))); // null on a boss (Bool)
                    var both = false;
                    // A BothDirections value that cannot be read counts as a single direction.
                    try { both = e.BothDirections; } catch { }
                    // The forward direction writes keys without a suffix, and for a two-direction
                    // extrude the second direction writes the same keys with '2', for example
                    // depth_mm and depth2_mm.
                    foreach (var forward in both ? new[] { true, false } : new[] { true })
                    {
                        var n = forward ? "" : "2";
                        // The enum name loses its prefix, so the caller sees only the short name
                        // of the condition.
                        Put("end" + n, () => ((swEndConditions_e)e.GetEndCondition(forward)).ToString().Replace("swEndCond", ""));
                        Put("depth" + n + "_mm", () => Mm(e.GetDepth(forward)));
                        // The draft angle and its direction are reported only where draft while
                        // extruding is on for that direction.
                        Put("draft" + n + "_deg", () => e.GetDraftWhileExtruding(forward) ? Deg(e.GetDraftAngle(forward)) : (object)null);
                        Put("draft" + n + "_outward", () => e.GetDraftWhileExtruding(forward) ? Bool(e.GetDraftOutward(forward)) : (object)null);
                    }
                    Put("reverse", () => Bool(e.ReverseDirection));
                    Put("flip_side", () => RecreateMath.IsCut(TypeOf(f), e.IsBossFeature()) ? Bool(e.FlipSideToCut) : (object)null);
                    // A FromType of 0 leaves out both start keys. Otherwise start_offset_mm is
                    // negative when the offset is reversed, so a reversed 5 mm offset gives -5.
                    Put("start", () => e.FromType == 0 ? null : ((swStartConditions_e)e.FromType).ToString().Replace("swStart", ""));
                    Put("start_offset_mm", () => e.FromType == 0 ? null : Mm(e.FromOffsetDistance * (e.FromOffsetReverse ? -1 : 1)));
                    // merge shows only as false, and only for a boss that does not merge; cuts and
                    // merging bosses leave the key out.
                    Put("merge", () => !e.IsBossFeature() || e.Merge ? null : (object)false);
                    Put("thin_wall_mm", () => !e.IsThinFeature() ? null : Mm(e.GetWallThickness(true)));
                    // selected_contours appears only when some contours were chosen.
                    Put("selected_contours", () => e.GetContoursCount() > 0 ? (object)e.GetContoursCount() : null);
                    break;

                case RevolveFeatureData2 r:
                    Put("cut", () => Bool(RecreateMath.IsCut(TypeOf(f), r.IsBossFeature())));
                    // Only the first direction's revolution angle is read.
                    Put("angle_deg", () => Deg(r.GetRevolutionAngle(true)));
                    Put("reverse", () => Bool(r.ReverseDirection));
                    Put("thin_wall_mm", () => !r.IsThinFeature() ? null : Mm(r.GetWallThickness(true)));
                    Put("selected_contours", () => r.GetContoursCount() > 0 ? (object)r.GetContoursCount() : null);
                    break;

                case DraftFeatureData2 dr:
                    Put("angle_deg", () => Deg(dr.Angle));
                    Put("reverse", () => Bool(dr.ReverseDirection));
                    Put("draft_type", () => dr.Type); // swDraftType_e: neutral plane (0), parting line
                    Put("propagation", () => dr.FacePropagation);
                    break;

                case SimpleFilletFeatureData2 fi:
                    Put("radius_mm", () => Mm(fi.DefaultRadius));
                    Put("fillet_type", () => fi.Type);
                    Put("multiple_radii", () => Bool(fi.IsMultipleRadius));
                    Put("tangent_propagation", () => fi.PropagateToTangentFaces);
                    break;

                case VariableFilletFeatureData2 v:
                    Put("variable_radius", () => true);
                    Put("radius_mm", () => Mm(v.DefaultRadius));
                    break;

                case ChamferFeatureData2 ch:
                    Put("chamfer_type", () => ch.Type);
                    // Only the first edge distance, at index 0, is read.
                    Put("distance_mm", () => Mm(ch.GetEdgeChamferDistance(0)));
                    Put("angle_deg", () => Deg(ch.EdgeChamferAngle));
                    break;

                case ShellFeatureData s:
                    Put("thickness_mm", () => Mm(s.Thickness));
                    Put("faces_removed", () => s.FacesRemovedCount);
                    break;

                case WizardHoleFeatureData2 h:
                    Put("hole_diameter_mm", () => Mm(h.HoleDiameter));
                    Put("depth_mm", () => Mm(h.Depth));
                    Put("end", () => ((swEndConditions_e)h.EndCondition).ToString().Replace("swEndCond", ""));
                    Put("size", () => h.FastenerSize);
                    break;

                case LinearPatternFeatureData lp:
                    Put("spacing_mm", () => Mm(lp.D1Spacing));
                    Put("instances", () => lp.D1TotalInstances);
                    // The second direction is reported only when it has more than one instance,
                    // because a count of 1 there means it adds nothing.
                    Put("spacing2_mm", () => lp.D2TotalInstances > 1 ? Mm(lp.D2Spacing) : (object)null);
                    Put("instances2", () => lp.D2TotalInstances > 1 ? (object)lp.D2TotalInstances : null);
                    Put("skipped", () => lp.GetSkippedItemCount() > 0 ? (object)lp.GetSkippedItemCount() : null);
                    break;

                case CircularPatternFeatureData cp:
                    Put("spacing_deg", () => Deg(cp.Spacing));
                    Put("instances", () => cp.TotalInstances);
                    Put("equal_spacing", () => cp.EqualSpacing);
                    Put("skipped", () => cp.GetSkippedItemCount() > 0 ? (object)cp.GetSkippedItemCount() : null);
                    break;

                case RefPlaneFeatureData rp:
                    Put("distance_mm", () => Mm(rp.Distance));
                    Put("reverse", () => Bool(rp.ReverseDirection));
                    break;
            }

            // Nothing known about the feature's type: every displayed dimension it has.
            if (d.Count == 0)
                Put("dimensions", () =>
                {
                    // This runs when the switch put nothing into d, because no case matched or
                    // every read gave null. It returns each displayed dimension keyed by its name,
                    // angular ones in degrees and all others in millimetres, and skips display
                    // dimensions that have no dimension.
                    var dims = RecipeExtensions.ToDictionaryFirst(
                        Tree.DisplayDims(f)
                            .Select(dd => (shown: dd, dim: dd.GetDimension2(0)))
                            .Where(x => x.dim != null),
                        x => x.dim.Name,
                        x => x.shown.Type2 == (int)swDimensionType_e.swAngularDimension
                            ? Deg(x.dim.SystemValue)
                            : Mm(x.dim.SystemValue));
                    // An empty dictionary returns null, so Put leaves the key out.
                    return dims.Count > 0 ? dims : null;
                });

            return d;
        }

        // --------------------------------------------------------------- sketches --

        /// <summary>A sketch's entities in model coordinates, with the plane it sits on.</summary>
        private static object SketchOf(Feature f)
        {
            // The name is set before the try, so a sketch that fails to read still names itself
            // beside the error.
            var d = new Dictionary<string, object> { ["name"] = f.Name };
            try
            {
                Sketch s = f.GetSpecificFeature2();

                // ModelToSketchTransform is in the sketch's own (metre) units; its
                // inverse maps a sketch point into the model.
                var t = U.Arr(((MathTransform)s.ModelToSketchTransform.Inverse()).ArrayData);
                // at maps a point of the sketch plane (z=0) into model space and turns metres into
                // millimetres; adding 0.0 turns a rounded -0 into 0.
                Func<double, double, double[]> at = (x, y) =>
                    RecreateMath.Apply(t, new[] { x, y, 0.0 }).Select(v => Math.Round(v * 1000, 6) + 0.0).ToArray();
                Func<SketchPoint, double[]> pt = p => at(p.X, p.Y);

                var o = RecreateMath.Apply(t, new[] { 0.0, 0.0, 0.0 });  // model-space origin of the plane
                var z = RecreateMath.Apply(t, new[] { 0.0, 0.0, 1.0 });   // ... and its normal
                d["plane_point_mm"] = at(0, 0);
                // The normal is the model-space image of the sketch's unit z vector minus its
                // origin, rounded to nine decimals; it is not normalised here.
                d["plane_normal"] = Enumerable.Range(0, 3).Select(k => Math.Round(z[k] - o[k], 9) + 0.0).ToArray();

                var list = new List<object>();
                foreach (SketchSegment g in (s.GetSketchSegments() as object[] ?? new object[0]).OfType<SketchSegment>())
                {
                    Dictionary<string, object> e;
                    if (g is SketchLine l)
                    {
                        e = new Dictionary<string, object>
                        {
                            ["type"] = "line",
                            ["start"] = pt((SketchPoint)l.GetStartPoint2()),
                            ["end"] = pt((SketchPoint)l.GetEndPoint2())
                        };
                    }
                    else if (g is SketchArc a)
                    {
                        SketchPoint c = a.GetCenterPoint2();
                        // IsCircle returns 1 for a full circle, which is given as centre and
                        // diameter, so a radius of 0.005 m gives a diameter of 10.
                        if (a.IsCircle() == 1)
                        {
                            e = new Dictionary<string, object>
                            {
                                ["type"] = "circle",
                                ["center"] = pt(c),
                                ["diameter"] = U.R(a.GetRadius() * 2 * 1000, 6)
                            };
                        }
                        else
                        {
                            SketchPoint st = a.GetStartPoint2();
                            SketchPoint en = a.GetEndPoint2();
                            // The middle of the arc is found in sketch coordinates, using the
                            // arc's rotation direction, and then mapped with at like every other
                            // point, so the arc can be rebuilt from three points.
                            var mid = RecreateMath.ArcMiddle(new[] { c.X, c.Y }, new[] { st.X, st.Y }, new[] { en.X, en.Y },
                                                             a.GetRotationDir() >= 0);  // counter-clockwise
                            e = new Dictionary<string, object>
                            {
                                ["type"] = "arc",
                                ["center"] = pt(c),
                                ["start"] = pt(st),
                                ["end"] = pt(en),
                                ["through"] = at(mid[0], mid[1])
                            };
                        }
                    }
                    else if (g is SketchSpline sp)
                    {
                        // A spline is given only by its sketch points, so exact=false warns that
                        // the rebuilt curve may differ.
                        e = new Dictionary<string, object>
                        {
                            ["type"] = "spline",
                            ["exact"] = false,
                            ["points"] = (sp.GetPoints2() as object[] ?? new object[0])
                                .OfType<SketchPoint>().Select(pt).ToList()
                        };
                    }
                    else
                    {
                        // Any other segment type is named by its enum kind and flagged as not
                        // exact, so the caller knows it has to be rebuilt some other way.
                        e = new Dictionary<string, object>
                        {
                            ["type"] = "not supported",
                            ["kind"] = ((swSketchSegments_e)((ISketchSegment)g).GetType()).ToString(),
                            ["exact"] = false
                        };
                    }
                    // Construction lines become centerlines, while other construction geometry
                    // keeps its type and gains construction=true.
                    if (g.ConstructionGeometry)
                    {
                        if (e["type"].Equals("line")) e["type"] = "centerline";
                        else e["construction"] = true;
                    }
                    list.Add(e);
                }
                d["entities"] = list;
            }
            catch (Exception ex)
            {
                // On any failure no entities are listed, and only the exception message is kept,
                // beside the name and any plane keys already set.
                d["could_not_be_read"] = ex.Message;
            }
            return d;
        }

        // ----------------------------------------------------- edges and faces --

        /// <summary>Points belonging to a fillet, chamfer or draft: the faces the
        /// feature creates (or refaces), so a rebuild selects exactly those.</summary>
        private static void Points(ModelDoc2 doc, Feature f, Dictionary<string, object> d, int max)
        {
            var faces = new List<Face2>();
            // A failing call leaves the list empty, which can send a draft into the angle search
            // below.
            try { faces = (f.GetFaces() as object[] ?? new object[0]).OfType<Face2>().ToList(); }
            catch { }

            double[] neutral = null, pull = null;
            double angle = 0;
            // A draft that lists no faces of its own: its faces are found by their
            // angle to its neutral plane.
            var byAngle = faces.Count == 0 && TypeOf(f) == "Draft";
            // Only drafts fall back to the angle search; a fillet or chamfer with no faces carries
            // on with none and gets the note at the end.
            if (byAngle) faces = DraftFaces(doc, f, d, out neutral, out pull, out angle);

            var points = new List<double[]>();
            int corners = 0, noPoint = 0;
            foreach (Face2 face in faces)
            {
                // A corner patch between three filleted edges: the selector has to
                // land on a real face, and a tiny concave patch is not stable.
                if (d["stage"].Equals("radii") &&
                    ((Surface)face.GetSurface()).Identity() == (int)swSurfaceTypes_e.SPHERE_TYPE)
                {
                    corners++;
                    continue;
                }
                // The tessellation gives three floats per vertex, in metres; fewer than nine
                // values means not even one triangle, so the face counts as having no point.
                var tri = face.GetTessTriangles(true) as float[];
                if (tri == null || tri.Length < 9) { noPoint++; continue; }

                // The vertices are turned into millimetres for MiddleOf, and the middle is divided
                // back into metres for GetClosestPointOn, whose answer is turned into millimetres
                // again and rounded to four decimals.
                var middle = RecreateMath.MiddleOf(Enumerable.Range(0, tri.Length / 3)
                    .Select(k => new[] { tri[3 * k] * 1000.0, tri[3 * k + 1] * 1000.0, tri[3 * k + 2] * 1000.0 }).ToList());
                // The nearest point of the face, and only then the round: a middle
                // that strays off the face by a hair would still land on it.
                var at = U.Arr(face.GetClosestPointOn(middle[0] / 1000, middle[1] / 1000, middle[2] / 1000));
                if (at == null || at.Length < 3) { noPoint++; continue; }
                points.Add(at.Take(3).Select(v => Math.Round(v * 1000, 4) + 0.0).ToArray());
            }

            // result_faces counts every face, including skipped corner patches and faces without a
            // point.
            d["result_faces"] = faces.Count;
            // Only the first max points are kept, so 75 points with max 60 keeps 60 and reports
            // points_left_out=15.
            d["near_mm"] = points.Take(max).ToList();
            if (points.Count > max) d["points_left_out"] = points.Count - max;
            if (corners > 0) d["corner_faces_skipped"] = corners;
            if (noPoint > 0) d["faces_without_point"] = noPoint;

            // How far from the neutral plane the draft's faces reach: the largest
            // shift of their points, padded by two tenths of a millimetre, rounded
            // up to a tenth, and at least one millimetre.
            if (byAngle && pull != null)
            {
                d["found_by"] = "angle: every face at the draft angle to the neutral plane's normal "
                              + "(a face drafted by another feature at the same angle is included)";
                d["pull_direction"] = pull.Select(v => Math.Round(v, 6) + 0.0).ToArray();
                // Worked numbers: a largest shift of 3.47 mm gives ceil(36.7)/10 = 3.7. No points
                // gives 0, and 0.2 is then raised to the minimum of 1.
                var first = points.Count == 0 ? 0 : points.Max(p => RecreateMath.DraftShiftMm(p, neutral, pull, angle));
                d["within_mm"] = Math.Max(1, Math.Ceiling((first + 0.2) * 10) / 10);
            }

            // A note already set by DraftFaces is kept rather than replaced by this general one.
            if (faces.Count == 0 && !d.ContainsKey("note"))
                d["note"] = "No face of this feature is left to read its place from: find its edges or faces by measuring.";
        }

        /// <summary>
        /// The faces a neutral-plane draft tapered: its reference plane supplies the
        /// pull direction, and every plane or cone face of the part at the draft
        /// angle to it is taken.
        /// </summary>
        private static List<Face2> DraftFaces(ModelDoc2 doc, Feature f, Dictionary<string, object> d,
                                              out double[] neutral, out double[] pull, out double angle)
        {
            // The out values start empty, so every early return leaves pull null, and Points then
            // writes no draft keys.
            neutral = pull = null;
            angle = 0;
            var none = new List<Face2>();
            var data = Definition(f) as DraftFeatureData2;
            if (data == null) return none;
            // Only neutral-plane drafts are searched; any other draft type gets a note and no
            // faces.
            if (data.Type != (int)swDraftType_e.swNeutralPlaneDraft)
            {
                d["note"] = "Not a neutral-plane draft: find its faces by measuring.";
                return none;
            }
            angle = data.Angle;

            // The neutral plane is looked for among the draft's parents, and the first reference
            // plane found is taken.
            var plane = Parents(f).FirstOrDefault(p => TypeOf(p) == "RefPlane");
            if (plane == null)
            {
                d["note"] = "Its neutral plane is a face, not a reference plane: find its faces by measuring.";
                return none;
            }
            RefPlane rp = plane.GetSpecificFeature2();
            // The plane's transform maps its local origin and z axis into the model: pull is the
            // unit vector between the two images, and neutral is the origin.
            var t = U.Arr(rp.Transform.ArrayData);
            var o = RecreateMath.Apply(t, new[] { 0.0, 0.0, 0.0 });
            var z = RecreateMath.Apply(t, new[] { 0.0, 0.0, 1.0 });
            pull = RecreateMath.Unit(z.Zip(o, (a, b) => a - b).ToArray());
            neutral = o.Select(v => v * 1000).ToArray();          // metres -> millimetres
            // A null from Unit ends the search with no faces, and the neutral_plane key is not
            // set.
            if (pull == null) return none;
            d["neutral_plane"] = plane.Name;

            var result = new List<Face2>();
            // Every face of every solid body is tested, not only the faces this draft made, which
            // is why found_by warns that faces drafted by another feature at the same angle are
            // included.
            foreach (Body2 body in (((PartDoc)doc).GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
                foreach (Face2 face in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                {
                    var s = face.GetSurface() as Surface;
                    if (s.IsPlane())
                    {
                        // Plane faces are tested by their normal, and a normal that is missing or
                        // cannot be made a unit vector is skipped.
                        var n = U.Arr(face.Normal);
                        var u = n == null ? null : RecreateMath.Unit(n);
                        if (u != null && RecreateMath.DraftedPlane(u, pull, angle)) result.Add(face);
                    }
                    else if (s.IsCone())
                    {
                        var cp = U.Arr(s.ConeParams);            // x,y,z, axis, radius, angle
                        // Parameter arrays with fewer than eight values are skipped, because index
                        // 7 is read below.
                        if (cp == null || cp.Length < 8) continue;
                        var u = RecreateMath.Unit(new[] { cp[3], cp[4], cp[5] });
                        if (u != null && RecreateMath.DraftedCone(u, cp[7], pull, angle)) result.Add(face);
                    }
                }
            return result;
        }
    }
}
