/*
 * Creates, on demand, one SOLIDWORKS part file per ISO fastener size and returns its path; if a
 * file already exists at that path it is returned without being opened. Ensure drives the whole
 * flow: FileName gives the path, a document is opened from the user's default part template, a
 * Build method picked by kind models the solid, and then Datums, the material and the custom
 * properties are added before the part is saved. The geometry helpers share one pattern: clear the
 * selection, select the input, call the FeatureManager, and check the result. Boss and Plane also
 * check the direction of the result and delete a wrong-way attempt before retrying it reversed.
 * Sketch coordinates are written in millimetres and passed through U.M.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Builds ISO fasteners (socket screws, hex nuts, plain washers) as
    /// SOLIDWORKS parts in a library folder, once per size, and reuses the
    /// saved part on later calls. Each part carries its custom properties
    /// and named datums (Seat plane, Axis) for mating.
    /// </summary>
    internal static class FastenerParts
    {
        /// <summary>
        /// Custom property written on every new part. For screws it holds the screw type, and for
        /// other kinds it holds the kind string itself.
        /// </summary>
        public const string KindProperty = "SydaVik_Fastener";

        /// <summary>
        /// Nuts and washers are named by size alone, for example "ISO 4032 M8" for a size "M8".
        /// Every other kind is named by the standard of its type plus size and length, so screws of
        /// different lengths get different files.
        /// </summary>
        public static string FileName(string kind, string type, string size, double length)
        {
            if (kind == "nut") return $"ISO 4032 {size}";
            if (kind == "washer") return $"ISO 7089 {size}";
            return $"{FastenerStandards.Standard(type)} {size}x{FastenerStandards.Mm(length)}";
        }

        /// <summary>
        /// Returns the full path of the fastener part. An existing file is reused, so properties
        /// and geometry are only written when the part is first created. Every kind other than
        /// "nut" and "washer" is built as a screw. When a file is actually created and saved, only
        /// its file name (not the full path) is appended to made, if made is not null.
        /// </summary>
        public static string Ensure(
            ToolContext ctx, string folder, string kind, string type,
            FastenerStandards.Thread t, double length, string material, List<string> made)
        {
            // FileName is called again further down for the error message. Both calls take the
            // same arguments, so the file name and the message always match.
            string path = System.IO.Path.Combine(folder, FileName(kind, type, t.Size, length) + ".SLDPRT");
            if (System.IO.File.Exists(path)) return path;   // one part per fastener size
            System.IO.Directory.CreateDirectory(folder);

            string template = ctx.App.GetUserPreferenceStringValue(
                (int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (string.IsNullOrEmpty(template) || !System.IO.File.Exists(template))
                throw new ToolException("No default part template is configured in SOLIDWORKS (Tools > Options > Default Templates).");
            var doc = ctx.App.NewDocument(template, 0, 0, 0) as ModelDoc2
                ?? throw new ToolException("SOLIDWORKS could not create the fastener part.");

            // Datums and the Build methods index this list as 0, 1 and 2, so a template that
            // yields fewer than three default planes is refused before any geometry is made.
            var planes = Asm.DefaultPlanes((Feature)doc.FirstFeature());
            if (planes.Count < 3) throw new ToolException("The part template has no Front/Top/Right planes.");

            if (kind == "nut") BuildNut(doc, planes, t);
            else if (kind == "washer") BuildWasher(doc, planes, t);
            else BuildScrew(doc, planes, type, t, length);

            // Datums runs after the body, so the Seat plane and the Axis come after the solid
            // features in the tree.
            Datums(doc, planes);

            var part = doc as PartDoc;
            if (part != null && !string.IsNullOrWhiteSpace(material))
            {
                // Uses the active configuration's name, or an empty string if there is none. Any
                // exception is swallowed, so a material that cannot be applied still leaves a part
                // that gets saved.
                try { part.SetMaterialPropertyName2(doc.ConfigurationManager.ActiveConfiguration?.Name ?? "", "SOLIDWORKS Materials", material); }
                catch { }
            }
            // The empty configuration name selects the file-level property set. Add3 with
            // ReplaceValue overwrites a property that already exists instead of failing.
            var props = doc.Extension.CustomPropertyManager[""];
            void Prop(string n, string v) => props.Add3(n, (int)swCustomInfoType_e.swCustomInfoText, v, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            string name = FileName(kind, type, t.Size, length);
            if (kind == "nut")
            {
                Prop("Description", $"Hex nut ISO 4032 {t.Size}");
                Prop("Standard", "ISO 4032");
                Prop("PartNo", "NUT-" + t.Size + "-ISO4032");
            }
            else if (kind == "washer")
            {
                Prop("Description", $"Plain washer ISO 7089 {t.Size}");
                Prop("Standard", "ISO 7089");
                Prop("PartNo", "WSH-" + t.Size + "-ISO7089");
            }
            else
            {
                string std = FastenerStandards.Standard(type);
                Prop("Description", $"{FastenerStandards.Description(type)} {std} {t.Size}x{FastenerStandards.Mm(length)}");
                Prop("Standard", std);
                Prop("Length", FastenerStandards.Mm(length));
                // Part number prefix is BHCS for button_head, FHCS for countersunk and SHCS for
                // any other screw type. Spaces are removed from the standard, the same way the
                // nut's fixed "ISO4032" is written.
                Prop("PartNo", (type == "button_head" ? "BHCS" : type == "countersunk" ? "FHCS" : "SHCS") + "-" + t.Size + "x" + FastenerStandards.Mm(length) + "-" + std.Replace(" ", ""));
            }
            Prop("Size", t.Size);
            Prop(KindProperty, kind == "screw" ? type : kind);
            // Rebuilds the whole model before saving, so the saved file holds regenerated
            // geometry.
            doc.ForceRebuild3(false);
            int errors = 0, warnings = 0;
            // Silent save in the current file version. On failure, the SOLIDWORKS error code is
            // put into the exception message.
            if (!doc.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings))
                throw new ToolException($"Could not save the fastener part {name} (error {errors}).");
            made?.Add(System.IO.Path.GetFileName(path));
            return path;
        }

        /// <summary>
        /// Builds and closes a plain sketch. Callers add geometry inside draw.
        /// </summary>
        private static Feature Sketch(ModelDoc2 doc, Action select, Action<SketchManager> draw)
        {
            // Clears the selection first, so that only the entity picked by select becomes the
            // sketch plane.
            doc.ClearSelection2(true);
            select();
            var sm = doc.SketchManager;
            // InsertSketch toggles: this first call opens a sketch on the selected plane or face,
            // and the second call closes it.
            sm.InsertSketch(true);
            var active = sm.ActiveSketch ?? throw new ToolException("Could not open a sketch in the fastener part.");
            // With AddToDB on, entities go straight into the sketch without snapping to nearby
            // geometry. The finally block turns it off again even if draw throws.
            sm.AddToDB = true;
            try { draw(sm); } finally { sm.AddToDB = false; }
            var created = (Feature)active;
            sm.InsertSketch(true);   // close
            doc.ClearSelection2(true);
            return created;
        }

        /// <summary>Closed polyline through (x_mm, y_mm) points in the sketch plane.</summary>
        private static void Poly(SketchManager sm, IList<double[]> pts)
        {
            // The modulo joins the last point back to the first. Four points therefore give four
            // lines forming a closed loop.
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                sm.CreateLine(U.M(a[0]), U.M(a[1]), 0, U.M(b[0]), U.M(b[1]), 0);
            }
        }

        /// <summary>
        /// Open polyline: n points give n-1 lines with no closing segment. Callers close the loop
        /// themselves, as the button-head profile does by ending at its first line's start.
        /// </summary>
        private static void Path2(SketchManager sm, IList<double[]> pts)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
                sm.CreateLine(U.M(pts[i][0]), U.M(pts[i][1]), 0, U.M(pts[i + 1][0]), U.M(pts[i + 1][1]), 0);
        }

        private static List<double[]> Hexagon(double acrossFlats)
        {
            // Circumradius of a regular hexagon is across-flats / √3. For AF 6 this gives r ≈
            // 3.464 and a vertex at (1.732, 3.0). The first vertex lies on +x, so the top and
            // bottom flats lie at y = ±AF/2.
            double r = acrossFlats / Math.Sqrt(3.0);
            return Enumerable.Range(0, 6).Select(i => new[]
            {
                r * Math.Cos(i * Math.PI / 3.0),
                r * Math.Sin(i * Math.PI / 3.0),
            }).ToList();
        }

        private static void BuildScrew(ModelDoc2 doc, List<Feature> planes, string type, FastenerStandards.Thread t, double length)
        {
            // Head dimensions are looked up by size for this screw type. Dk is used as the head
            // diameter, K as its height, S as the socket across-flats and T as the socket depth.
            var head = FastenerStandards.HeadsOf(type)[t.Size];
            double d = t.D;
            double L = length;      // everything under the head
            // Thread-end chamfer is the smaller of the pitch and 15 % of the diameter. For d 8 and
            // pitch 1.25 that is min(1.25, 1.2) = 1.2.
            double chamfer = Math.Min(t.Pitch, d * 0.15);
            double dk = head.Dk;
            double k = head.K;

            // Head + shank: right half of the axial section, revolved about the
            // model y axis. The head face is the plane at y = k (millimetres).
            var sketch = Sketch(doc, () => planes[0].Select2(false, 0), sm =>
            {
                if (type == "countersunk")
                {
                    // The countersink cone runs from head OD down to the shank.
                    double cone = (dk - d) / 2.0;
                    // The head top is at y = 0 and the cone drops as much as it narrows, so it is
                    // 45°. For dk 16 and d 8, cone = 4 and the edge runs from (8, 0) to (4, -4).
                    // Here the length L is measured from the head top, so it includes the cone.
                    Poly(sm, new[]
                    {
                        new[]{0.0, 0.0}, new[]{dk / 2.0, 0.0}, new[]{d / 2.0, -cone},
                        new[]{d / 2.0, -L + chamfer}, new[]{d / 2.0 - chamfer, -L}, new[]{0.0, -L},
                    });
                    // The centreline on x = 0 is the revolve axis. It runs 1 mm past both ends of
                    // the profile.
                    sm.CreateCenterLine(0.0, U.M(1.0), 0, 0.0, U.M(-L - 1.0), 0);
                }
                else
                {
                    double fillet = type == "button_head" ? dk * 0.25 : 0.0;
                    double ridge = type == "button_head" ? k * 0.20 : 0.0; // rim height of the dome
                    if (type == "button_head")
                    {
                        // Flat top, then the dome arc down to the rim.
                        sm.CreateLine(0, U.M(k), 0, U.M(fillet), U.M(k), 0);
                        // The arc runs from the end of the flat top at (dk/4, k) to the rim at
                        // (dk/2, 0.2k), passing through (0.42·dk, 0.75·k).
                        sm.Create3PointArc(
                            U.M(fillet), U.M(k), 0,
                            U.M(dk / 2.0), U.M(ridge), 0,
                            U.M(dk * 0.42), U.M(k * 0.75), 0);
                        // Goes down the rim, in to the shank, down the shank and its chamfer, then
                        // up the axis to (0, k). That last point is where the flat top line
                        // starts, which closes the profile.
                        Path2(sm, new[] { new[] { dk / 2.0, ridge }, new[] { dk / 2.0, 0.0 },
                            new[] { d / 2.0, 0.0 }, new[] { d / 2.0, -L + chamfer },
                            new[] { d / 2.0 - chamfer, -L }, new[] { 0.0, -L }, new[] { 0.0, k } });
                    }
                    else
                    {
                        // Cap screw: cylindrical head with a small chamfer on its top edge.
                        double rf = 0.08 * k;
                        // Head sits from y = 0 to k above the shank. rf is the chamfer leg, for
                        // example 0.64 mm when k = 8.
                        Poly(sm, new[]
                        {
                            new[]{0.0, k}, new[]{dk / 2.0 - rf, k}, new[]{dk / 2.0, k - rf},
                            new[]{dk / 2.0, 0.0}, new[]{d / 2.0, 0.0},
                            new[]{d / 2.0, -L + chamfer}, new[]{d / 2.0 - chamfer, -L}, new[]{0.0, -L},
                        });
                    }
                    sm.CreateCenterLine(0.0, U.M(k + 1.0), 0, 0.0, U.M(-L - 1.0), 0);
                }
            });
            // Revolve takes its axis from the centreline drawn in the sketch.
            Revolve(doc, sketch);

            // Hex socket in the head's top face.
            double faceY = type == "countersunk" ? 0.0 : k;
            // Countersunk heads are flush at y = 0. The other heads have their top at y = k, where
            // the socket is cut.
            var socketFace = TopFace(doc, faceY)
                ?? throw new ToolException("The fastener's head face was not found for the socket.");
            // Socket hexagon is sketched directly on the found face and cut to the head's T depth.
            var hex = Sketch(doc, () => ((Entity)socketFace).Select4(false, null), sm => Poly(sm, Hexagon(head.S)));
            Cut(doc, hex, head.T);
        }

        private static void BuildNut(ModelDoc2 doc, List<Feature> planes, FastenerStandards.Thread t)
        {
            // Nut sketch lies on planes[1], the plane Datums treats as Top. The nut is extruded to
            // its M height.
            var n = FastenerStandards.HexNut[t.Size];
            var sketch = Sketch(doc, () => planes[1].Select2(false, 0), sm =>
            {
                // The circle is nested inside the hexagon, so the extrusion leaves it as a hole.
                Poly(sm, Hexagon(n.S));
                // The inner circle leaves the through hole at the nominal diameter.
                sm.CreateCircleByRadius(0, 0, 0, U.M(t.D / 2.0));
            });
            Boss(doc, sketch, n.M);
        }

        private static void BuildWasher(ModelDoc2 doc, List<Feature> planes, FastenerStandards.Thread t)
        {
            var w = FastenerStandards.PlainWasher[t.Size];
            var sketch = Sketch(doc, () => planes[1].Select2(false, 0), sm =>
            {
                // Two concentric circles, D2 outside and D1 inside, extruded to H give a ring.
                sm.CreateCircleByRadius(0, 0, 0, U.M(w.D2 / 2.0));
                sm.CreateCircleByRadius(0, 0, 0, U.M(w.D1 / 2.0));
            });
            Boss(doc, sketch, w.H);
            // Plane on the washer's upper face.
            Plane(doc, planes[1], w.H, "Outer");
        }

        /// <summary>
        /// One-direction blind revolve through a full 2π. A null feature raises a ToolException.
        /// </summary>
        private static void Revolve(ModelDoc2 doc, Feature sketch)
        {
            doc.ClearSelection2(true);
            sketch.Select2(false, 0);
            if (doc.FeatureManager.FeatureRevolve2(true, true, false, false, false, false, 0,
                    (int)swEndConditions_e.swEndCondBlind, Math.PI * 2.0, 0,
                    false, false, 0, 0, 0, 0, 0, true, true, true) == null)
                throw new ToolException("The fastener's revolve failed.");
        }

        /// <summary>The part box in metres: [low xyz, high xyz], or null for a non-part.</summary>
        private static double[] Box(ModelDoc2 doc)
        {
            // Index 4 of this box is the maximum y, which Boss reads.
            return doc is PartDoc part ? U.Arr(part.GetPartBox(true)) : null;
        }

        /// <summary>
        /// Extrudes the sketch by height. If the result doesn't reach above the
        /// sketch plane, the extrusion is removed and tried the other way.
        /// </summary>
        private static void Boss(ModelDoc2 doc, Feature sketch, double height)
        {
            // The direction counts as right only when the part's highest y exceeds half the
            // height. For a 6.5 mm nut that means above 3.25 mm. If no box is available, the first
            // result is kept.
            foreach (bool reverse in new[] { false, true })
            {
                doc.ClearSelection2(true);
                sketch.Select2(false, 0);
                var feat = doc.FeatureManager.FeatureExtrusion3(true, false, reverse,
                    (int)swEndConditions_e.swEndCondBlind, 0, U.M(height), 0,
                    false, false, false, false, 0, 0,
                    false, false, false, false, true, true, true,
                    0, 0, false);
                if (feat == null) continue;
                var box = Box(doc);
                // A downward extrusion tops out near y = 0. It fails this test and is deleted, so
                // the retry does not stack a second body.
                if (box == null || box[4] > U.M(height) * 0.5) return;
                doc.ClearSelection2(true);
                feat.Select2(false, 0);
                doc.Extension.DeleteSelection2(0);
            }
            // Reached when neither direction produced a feature that rose above the sketch plane.
            throw new ToolException("The fastener's extrusion failed.");
        }

        private static void Cut(ModelDoc2 doc, Feature sketch, double depth)
        {
            // Unlike Boss, there is no direction check: the first direction that returns a feature
            // is kept.
            foreach (bool reverse in new[] { false, true })
            {
                doc.ClearSelection2(true);
                sketch.Select2(false, 0);
                if (doc.FeatureManager.FeatureCut4(true, false, reverse,
                        (int)swEndConditions_e.swEndCondBlind, 0, U.M(depth), 0,
                        false, false, false, false, 0, 0,
                        false, false, false, false, false, true, true, false, false, false,
                        0, 0, false, false) != null)
                    return;
            }
            throw new ToolException("The fastener's socket cut failed.");
        }

        private static Face2 TopFace(ModelDoc2 doc, double yMm)
        {
            // Only solid bodies are searched. A document that is not a part, or has no bodies,
            // yields null.
            var bodies = (doc as PartDoc)?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            if (bodies == null) return null;
            foreach (var f in bodies.OfType<Body2>().SelectMany(b => (b.GetFaces() as object[] ?? Array.Empty<object>()).OfType<Face2>()))
            {
                var s = (Surface)f.GetSurface();
                if (!s.IsPlane()) continue;
                var n = U.Arr(f.Normal);
                var box = U.Arr(f.GetBox());
                // Looks for a planar face whose normal is nearly +y and whose highest y (box index
                // 4) equals yMm within 1e-6. Underside and shank-end faces point along -y and are
                // skipped.
                if (n != null && n[1] > 0.999 && box != null && Math.Abs(box[4] - U.M(yMm)) < 1e-6)
                    return f;
            }
            return null;
        }

        /// <summary>
        /// A reference plane offset from basePlane, named name. The plain offset
        /// is tried first and the flipped one if the plane lands on the negative
        /// side; null if neither gives a plane.
        /// </summary>
        private static Feature Plane(ModelDoc2 doc, Feature basePlane, double offsetMm, string name)
        {
            foreach (bool reverse in new[] { false, true })
            {
                doc.ClearSelection2(true);
                basePlane.Select2(false, 0);
                int flags = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance
                    | (reverse ? (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip : 0);
                // Distance-constrained plane from the selected base. The flip flag is added only
                // on the second try.
                var feat = doc.FeatureManager.InsertRefPlane(flags, U.M(offsetMm), 0, 0, 0, 0) as Feature;
                if (feat == null) continue;
                var t = (feat.GetSpecificFeature2() as RefPlane)?.Transform;
                // Element 10 of a transform's array data is its y translation. If there is no
                // transform, the requested offset is used instead, so a positive offset is
                // accepted.
                double y = t != null ? U.Arr(t.ArrayData)[10] : U.M(offsetMm);
                if (y > 0)
                {
                    // A naming failure, such as a name already in use, is ignored. The plane is
                    // kept under its default name.
                    try { feat.Name = name; } catch { }
                    return feat;
                }
                // Wrong way: undo this attempt so the retry doesn't stack a second plane.
                doc.ClearSelection2(true);
                feat.Select2(false, 0);
                doc.Extension.DeleteSelection2(0);
            }
            return null;
        }

        /// <summary>
        /// Named datums the mates look up: a Seat plane coincident with the
        /// Top plane (or the Top plane itself renamed), and an Axis where the
        /// Front and Right planes meet.
        /// </summary>
        private static void Datums(ModelDoc2 doc, List<Feature> planes)
        {
            doc.ClearSelection2(true);
            planes[1].Select2(false, 0);
            // Coincident plane on planes[1], to be named Seat.
            var datum = doc.FeatureManager.InsertRefPlane(
                (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident, 0, 0, 0, 0, 0) as Feature;
            if (datum != null) try { datum.Name = "Seat"; } catch { }
            // If no feature named Seat exists after that, the base plane itself is renamed Seat as
            // a fallback.
            if (Tree.ByName(doc, "Seat") == null) try { planes[1].Name = "Seat"; } catch { }

            doc.ClearSelection2(true);
            planes[0].Select2(false, 0);
            // Second selection is appended, so both planes are selected and the axis lies along
            // their intersection.
            planes[2].Select2(true, 0);
            if (doc.InsertAxis2(true))
            {
                // Takes the last top-level RefAxis feature as the axis just inserted and names it
                // Axis.
                var axis = Tree.TopLevel(doc).LastOrDefault(f => f.GetTypeName2() == "RefAxis");
                if (axis != null) try { axis.Name = "Axis"; } catch { }
            }
            doc.ClearSelection2(true);
        }

    }
}
