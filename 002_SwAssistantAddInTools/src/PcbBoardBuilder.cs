/*
 * Builds SOLIDWORKS part files from parsed IDF board data. It makes a board part from the outline
 * loops and drilled holes, plus one part per library footprint that a placement uses, and it
 * computes the transforms that put footprints on the board's top or bottom face. Each part goes
 * through the same steps: NewPart opens a document, Sketch draws on its Front plane through
 * DrawLoops, Extrude makes the body, Props sets custom properties and SaveAs writes the file. The
 * thread-static Missed list is shared between Board and DrawLoops. Board resets it before
 * sketching and reads it when the extrusion fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class PcbBoardBuilder
    {
        /// <summary>
        /// Null until a caller sets it on this thread; DrawLoops records undrawn segments only when
        /// it is set, so calls made without a list lose that record silently.
        /// </summary>
        [ThreadStatic] public static List<string> Missed;

        // Draw IDF contours (closed loops of points, arcs = a bulge between consecutive points).
        public static int DrawLoops(SketchManager sm, IEnumerable<double[]> points, double toMm)
        {
            var made = 0;
            // Each point is {loop id, x, y, bulge}, and points are grouped by loop id in their
            // given order. Each segment runs from the previous point to the current one and takes
            // its bulge from the current point, so the first point of a loop only supplies a start
            // position.
            foreach (var loop in points.GroupBy(p => p[0]))
            {
                var pts = loop.ToList();
                for (var i = 1; i < pts.Count; i++)
                {
                    var a = pts[i - 1];
                    var b = pts[i];
                    var x0 = U.M(a[1] * toMm);
                    var y0 = U.M(a[2] * toMm);
                    var x1 = U.M(b[1] * toMm);
                    var y1 = U.M(b[2] * toMm);
                    var bulge = b[3];
                    // A bulge of ±360 is a full circle centred on the first point, with the
                    // distance to the second point as its radius. For example, (0,0) to (3,4)
                    // gives a circle of radius 5 around (0,0).
                    if (Math.Abs(Math.Abs(bulge) - 360) < 1e-6)
                    {
                        var r = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                        if (r > 1e-9 && sm.CreateCircleByRadius(x0, y0, 0, r) != null) made++;
                        continue;
                    }
                    var chord = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                    if (chord < 1e-9) continue;
                    if (Math.Abs(bulge) < 1e-9)
                    {
                        if (sm.CreateLine(x0, y0, 0, x1, y1, 0) != null) made++;
                        else Missed?.Add($"loop {a[0]}: line {a[1]:0.###},{a[2]:0.###} -> {b[1]:0.###},{b[2]:0.###}");
                        continue;
                    }
                    // The bulge is the included arc angle in degrees. Very short chords and bulges of half a degree
                    // or less are drawn as straight lines, as is any arc SOLIDWORKS refuses.
                    var ang = bulge * Math.PI / 180.0;
                    var mx = (x0 + x1) / 2.0;
                    var my = (y0 + y1) / 2.0;
                    // (px, py) is the unit normal to the chord, turned 90° counter-clockwise from
                    // a to b. h is the distance from the chord midpoint to the centre. For
                    // example, a=(0,0), b=(2,0) and bulge 90 give a normal of (0,1), h =
                    // 1/tan(45°) = 1 and a centre of (1,1). With a bulge of 180, tan(90°) is huge,
                    // so h≈0 and the centre is the midpoint.
                    var px = -(y1 - y0) / chord;
                    var py = (x1 - x0) / chord;
                    var h = chord / 2.0 / Math.Tan(ang / 2.0);
                    var cx = mx + px * h;
                    var cy = my + py * h;
                    // Positive bulges pass direction 1 to CreateArc and negative bulges pass -1,
                    // so the sign of the bulge picks the side the arc bows toward.
                    var arc = chord > 1e-4 && Math.Abs(bulge) > 0.5
                        ? sm.CreateArc(cx, cy, 0, x0, y0, 0, x1, y1, 0, bulge > 0 ? (short)1 : (short)-1)
                        : null;
                    if (arc != null || sm.CreateLine(x0, y0, 0, x1, y1, 0) != null) made++;
                    else Missed?.Add($"loop {a[0]}: {a[1]:0.###},{a[2]:0.###} -> {b[1]:0.###},{b[2]:0.###} ({bulge:0.###} deg)");
                }
            }
            // Counts drawn entities only, meaning circles, lines and arcs, including arcs that
            // fell back to lines. Skipped zero-length chords are not counted.
            return made;
        }

        // --- part building blocks ---

        static string Template(ISldWorks app, swUserPreferenceStringValue_e which)
        {
            // Reads the template path from SOLIDWORKS user preferences. A blank path or a file
            // that is not on disk stops the build before any document is created.
            var t = app.GetUserPreferenceStringValue((int)which);
            if (string.IsNullOrEmpty(t) || !File.Exists(t))
                throw new ToolException("No default " + (which == swUserPreferenceStringValue_e.swDefaultTemplatePart ? "part" : "assembly")
                    + " template is set in SOLIDWORKS (Tools > Options > Default Templates).");
            return t;
        }

        static ModelDoc2 NewPart(ISldWorks app, out Feature front)
        {
            var doc = app.NewDocument(Template(app, swUserPreferenceStringValue_e.swDefaultTemplatePart), 0, 0, 0) as ModelDoc2
                      ?? throw new ToolException("SOLIDWORKS could not create a part.");
            // The first default plane is taken as Front. A template without default planes cannot
            // host the sketch, so it fails here.
            var planes = Asm.DefaultPlanes((Feature)doc.FirstFeature());
            if (planes.Count < 1) throw new ToolException("The part template has no Front plane.");
            front = planes[0];
            return doc;
        }

        // Extrudes the single closed loop on the part's Front plane; tries both directions.
        static Feature Extrude(ModelDoc2 doc, Feature sketch, double depth)
        {
            // The extrusion direction relative to the plane is not known in advance, so the code
            // tries forward first and then reversed.
            foreach (var reverse in new[] { false, true })
            {
                doc.ClearSelection2(true);
                sketch.Select2(false, 0);
                var f = doc.FeatureManager.FeatureExtrusion3(true, false, reverse, 0, 0, depth, 0,
                    false, false, false, false, 0, 0, false, false, false, false, true, true, true, 0, 0, false);
                if (f == null) continue;
                // Keep the extrusion only if the body rises above the plane (its top lies over half the depth).
                var box = U.Arr(((PartDoc)doc).GetPartBox(true));
                // GetPartBox gives min x, y, z and then max x, y, z. For a depth of 1.6, an upward
                // body tops out near 1.6 and is kept. A downward body tops out near 0, so it is
                // deleted and the reversed direction is tried.
                if (box != null && box[5] > depth * 0.5)
                    return f;
                doc.ClearSelection2(true);
                f.Select2(false, 0);
                doc.Extension.DeleteSelection2(0);
            }
            // Null means neither direction produced an upward body or SOLIDWORKS made no feature
            // at all. Callers treat this as an open or invalid profile.
            return null;
        }

        static Feature Sketch(ModelDoc2 doc, Feature plane, Action<SketchManager> draw)
        {
            doc.ClearSelection2(true);
            plane.Select2(false, 0);
            var sm = doc.SketchManager;
            // The first InsertSketch opens a sketch on the selected plane, and the second closes
            // it. ActiveSketch is read between them.
            sm.InsertSketch(true);
            var sk = sm.ActiveSketch ?? throw new ToolException("Could not open a sketch (the document must be visible).");
            // AddToDB puts entities directly into the sketch without snapping or inference. The
            // finally block turns it off again even if drawing throws, before the sketch is
            // closed.
            sm.AddToDB = true;
            try { draw(sm); }
            finally { sm.AddToDB = false; }
            sm.InsertSketch(true);
            doc.ClearSelection2(true);
            return (Feature)sk;
        }

        static void Props(ModelDoc2 doc, params (string, string)[] values)
        {
            // The empty configuration name addresses the document-wide custom properties rather
            // than a configuration's own.
            var mgr = doc.Extension.get_CustomPropertyManager("");
            foreach (var (name, value) in values)
                // swCustomPropertyAddOption_e: replace the value if it exists, otherwise add it.
                mgr.Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        static void SaveAs(ModelDoc2 doc, string path)
        {
            int err = 0, warn = 0;
            // Saves without dialogs. On failure the SOLIDWORKS error code is put into the message.
            if (!doc.Extension.SaveAs3(path, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref err, ref warn))
                throw new ToolException($"Could not save {Path.GetFileName(path)} (error {err}).");
        }

        // --- board ---

        public static Dictionary<string, object> Board(ISldWorks app, IdfBoard b, double thicknessMm, string path, bool vias)
        {
            // IDF units are either THOU or treated as millimetres. One thou is 0.0254 mm, so 1000
            // THOU becomes 25.4 mm.
            double toMm = b.Units == "THOU" ? 0.0254 : 1.0;
            var doc = NewPart(app, out var front);
            var holes = HoleRecords(b).ToList();
            var dropped = 0;
            if (!vias)
            {
                var all = holes.Count;
                // Vias are dropped by their type field, ignoring case, and the number removed is
                // reported in the result.
                holes = holes.Where(h => !string.Equals(h.Type, "VIA", StringComparison.OrdinalIgnoreCase)).ToList();
                dropped = all - holes.Count;
            }
            // Track how many contour segments SOLIDWORKS will not draw: a single missing segment leaves the
            // sketch open, and the extrusion then fails with an unhelpful dialog-free error.
            var segs = 0;
            var circles = 0;
            // A fresh list is set so the failure message lists only this board's undrawn segments.
            Missed = new List<string>();
            var outline = Sketch(doc, front, sm =>
            {
                segs = DrawLoops(sm, b.Outline, toMm);
                foreach (var h in holes)
                {
                    // Holes with a zero or negative diameter are skipped. The rest become circles
                    // of radius D/2 inside the outline sketch, so the extrusion cuts them through.
                    if (h.D <= 0) continue;
                    if (sm.CreateCircleByRadius(U.M(h.X * toMm), U.M(h.Y * toMm), 0, U.M(h.D * toMm / 2)) != null) circles++;
                }
            });
            var feature = Extrude(doc, outline, U.M(thicknessMm));
            if (feature == null)
            {
                var why = Missed.Count > 0 ? " Segments SOLIDWORKS did not draw: " + string.Join("; ", Missed.Take(8)) + "." : "";
                // The half-built part is saved beside the target as name_failed.SLDPRT. A failed
                // save is ignored so the outline error still reaches the caller.
                var kept = Path.Combine(Path.GetDirectoryName(path) ?? ".", Path.GetFileNameWithoutExtension(path) + "_failed.SLDPRT");
                try { SaveAs(doc, kept); } catch { /* keep the unsaved document instead */ }
                throw new ToolException($"The board outline did not extrude: its sketch ({segs} segments, {circles} holes) is not one closed profile." + why
                    + $" The sketch is kept in {kept} to look at.");
            }
            feature.Name = "Board";
            outline.Name = "Board outline";
            // Sets the part's appearance values. If SOLIDWORKS rejects them, the default
            // appearance stays.
            try { doc.MaterialPropertyValues = new[] { 0.05, 0.36, 0.16, 1.0, 1.0, 0.5, 0.3, 0.0, 0.0 }; } catch { /* reads as plastic */ }
            Props(doc,
                ("Description", "PCB " + Path.GetFileNameWithoutExtension(b.BoardPath)),
                ("Thickness", thicknessMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm"),
                ("Source", Path.GetFileName(b.BoardPath)),
                ("Material", "FR-4"));
            // The rebuild comes before GetPartBox so the reported size reflects the finished body.
            doc.ForceRebuild3(false);
            var box = U.Arr(((PartDoc)doc).GetPartBox(true));
            SaveAs(doc, path);
            var result = new Dictionary<string, object>
            {
                ["file"] = path,
                ["outline_segments"] = segs,
                ["holes"] = circles,
                ["size_mm"] = box == null ? "?" : string.Format("{0:0.##} x {1:0.##} x {2:0.###}", U.Mm(box[3] - box[0]), U.Mm(box[4] - box[1]), U.Mm(box[5] - box[2]))
            };
            // This key appears only when vias were actually removed.
            if (dropped > 0) result["vias_left_out"] = dropped;
            return result;
        }

        public static IEnumerable<(double D, double X, double Y, string Type)> HoleRecords(IdfBoard b)
        {
            foreach (var s in b.Sections.Where(s => s.Name == ".DRILLED_HOLES"))
            {
                // Only rows strictly between the section's Start and End lines are read as hole
                // rows.
                for (var i = s.Start + 1; i < s.End; i++)
                {
                    var f = IdfBoard.Fields(b.Board[i]);
                    // Rows with fewer than three fields, or with a diameter that does not parse,
                    // are skipped. An unparsable x or y is kept as 0. The type is the sixth field
                    // when present, otherwise empty.
                    if (f.Count < 3) continue;
                    if (!double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) continue;
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x);
                    double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y);
                    yield return (d, x, y, f.Count > 5 ? f[5] : "");
                }
            }
        }

        // --- assembly placement transform and part file names ---

        // SOLIDWORKS 16-value transform: rotation rows, translation in metres, scale 1.
        public static double[] Transform(IdfBoard.Placement p, double thicknessMm, double toMm)
        {
            // Rotation is in degrees. A top-side part at 90° gets an x axis of (0,1,0) and a y
            // axis of (-1,0,0).
            var r = p.Rotation * Math.PI / 180.0;
            var cos = Math.Cos(r);
            var sin = Math.Sin(r);
            // Bottom-side parts are mirrored and turned upside down below the board; top-side parts sit on its upper face.
            var x = p.Side == "BOTTOM" ? new[] { -cos, sin, 0.0 } : new[] { cos, sin, 0.0 };
            var y = p.Side == "BOTTOM" ? new[] { sin, cos, 0.0 } : new[] { -sin, cos, 0.0 };
            var z = p.Side == "BOTTOM" ? new[] { 0.0, 0.0, -1.0 } : new[] { 0.0, 0.0, 1.0 };
            // thicknessMm is already in millimetres, so only the IDF offset is scaled. On top, a
            // 1.6 mm board with offset 0 puts the part at height 1.6. On the bottom, the part sits
            // at minus its offset.
            var offset = p.Side == "BOTTOM" ? -p.Offset * toMm : thicknessMm + p.Offset * toMm;
            return new[]
            {
                x[0], x[1], x[2],
                y[0], y[1], y[2],
                z[0], z[1], z[2],
                U.M(p.X * toMm), U.M(p.Y * toMm), U.M(offset),
                1.0, 0.0, 0.0, 0.0
            };
        }

        public static string SafeName(string s) =>
            new string(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

        // Builds one part per used LIB footprint (its outline extruded to its height); returns key -> part path.
        public static Dictionary<string, string> Components(ISldWorks app, IdfBoard b, string folder, List<string> problems, Func<bool> stop)
        {
            Directory.CreateDirectory(folder);
            var result = new Dictionary<string, string>();
            // Placements sharing a package and part number key produce only one part.
            foreach (var key in b.Placements.Select(p => IdfBoard.Key(p.Package, p.PartNumber)).Distinct())
            {
                // When stop() returns true the loop ends, and the parts built so far are still
                // returned.
                if (stop()) break;
                // Keys with no library entry are skipped without being added to problems.
                if (!b.Lib.TryGetValue(key, out var lib)) continue;
                var file = Path.Combine(folder, SafeName(lib.Package + "_" + lib.PartNumber) + ".SLDPRT");
                // An existing file is reused as is and is never rebuilt from the current library
                // data.
                if (File.Exists(file)) { result[key] = file; continue; }
                var toMm = lib.Units == "THOU" ? 0.0254 : 1.0;
                ModelDoc2 doc = null;
                try
                {
                    doc = NewPart(app, out var front);
                    var o = Sketch(doc, front, sm => DrawLoops(sm, lib.Points, toMm));
                    // Every footprint gets at least 0.01 mm of height so it has a body.
                    var height = Math.Max(0.01, lib.Height * toMm);
                    var fe = Extrude(doc, o, U.M(height));
                    if (fe == null)
                    {
                        problems.Add(lib.Package + "/" + lib.PartNumber + ": its outline did not extrude");
                        app.CloseDoc(doc.GetTitle());
                        // The continue still runs the finally block, so the document is closed
                        // there as well.
                        continue;
                    }
                    fe.Name = lib.Package;
                    try { doc.MaterialPropertyValues = lib.Kind == ".MECHANICAL" ? new[] { 0.6, 0.6, 0.62, 1.0, 1.0, 0.5, 0.3, 0.0, 0.0 } : new[] { 0.15, 0.15, 0.17, 1.0, 1.0, 0.5, 0.3, 0.0, 0.0 }; } catch { }
                    // The property records the library height in millimetres, not the 0.01 mm
                    // minimum applied to the extrusion.
                    Props(doc, ("Package", lib.Package), ("Part_number", lib.PartNumber), ("Component_height", (lib.Height * toMm).ToString("0.###", CultureInfo.InvariantCulture)));
                    SaveAs(doc, file);
                    result[key] = file;
                }
                catch (Exception ex)
                {
                    // One footprint's failure is recorded and the loop moves on, so the returned
                    // map lacks only that key.
                    problems.Add(lib.Package + "/" + lib.PartNumber + ": " + ex.Message);
                }
                finally
                {
                    if (doc != null) { try { app.CloseDoc(doc.GetTitle()); } catch { } }
                }
            }
            return result;
        }
    }
}
