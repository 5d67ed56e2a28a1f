using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// After a part modelling step: did the solid change, did anything go
    /// wrong? The measurements come from the kernel itself (body count,
    /// volume, face count, size) - no screenshot reading.
    ///
    /// Before hands back the measurement the previous step's report took
    /// when the part has not changed since, so the kernel is not walked
    /// twice for the same state.
    /// </summary>
    internal static class ModelHealth
    {
        /// <summary>
        /// This is shared by all documents, so Before also compares the title and the feature count
        /// before reusing it.
        /// </summary>
        private static Shot _last;

        // Tools after which the solid MUST have changed
        private static readonly HashSet<string> MustChange = new HashSet<string>
        {
            "extrude", "revolve", "fillet", "chamfer", "shell", "add_holes", "hole_wizard",
            "linear_pattern", "circular_pattern", "mirror", "sweep", "loft", "rib", "draft",
            "combine_bodies",
        };
        // Tools after which the solid may or may not change
        private static readonly HashSet<string> MayChange = new HashSet<string>
        {
            "set_dimension", "set_equation", "set_parameter", "rebuild", "undo",
            "delete_features", "suppress_features", "sheet_metal", "weldment", "define_sketches",
        };
        /// <summary>
        /// Only tools in either set get a before and after comparison.
        /// </summary>
        internal static bool Watches(string tool)
        {
            return MustChange.Contains(tool) || MayChange.Contains(tool);
        }

        internal sealed class Shot
        {
            public string Title;
            public int Bodies;
            public int Faces;
            public int Features;
            public double VolumeMm3;
            public double[] SizeMm;  // overall x, y, z
        }

        /// <summary>
        /// Returns null for anything but a part or on any kernel error, and callers treat null as
        /// not measured.
        /// </summary>
        internal static Shot Take(ModelDoc2 doc)
        {
            try
            {
                PartDoc part = doc as PartDoc;
                if (part == null) return null;
                Shot s = new Shot { Title = doc.GetTitle(), Features = doc.GetFeatureCount() };
                var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                    .OfType<Body2>().ToList();
                s.Bodies = bodies.Count;
                // A body whose face count throws still counts in Bodies but adds no faces.
                foreach (Body2 b in bodies) try { s.Faces += b.GetFaceCount(); } catch { }
                if (s.Bodies > 0)
                {
                    // Overall size from the union of the solid bodies' boxes
                    double[] box = SolidBox(part);
                    if (box != null && box.Length >= 6)
                        s.SizeMm = new[] { R((box[3] - box[0]) * 1000), R((box[4] - box[1]) * 1000), R((box[5] - box[2]) * 1000) };
                    try
                    {
                        MassProperty m = doc.Extension.CreateMassProperty();
                        // Converts m³ to mm³: 1e-6 m³ becomes 1000 mm³. Volume stays 0 if mass
                        // properties fail.
                        if (m != null) s.VolumeMm3 = Math.Round(m.Volume * 1e9, 3);
                    }
                    catch { }
                }
                return s;
            }
            catch { return null; }
        }
        private static double R(double v) { return Math.Round(v, 3); }

        // Overall box of all solid bodies (each body's tight box, else its
        // body box).
        internal static double[] SolidBox(PartDoc part)
        {
            double[] box = null;
            foreach (Body2 b in (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0]).OfType<Body2>())
            {
                double[] bb = PartFeatureSurveyTool.TightBox(b) ?? U.Arr(b.GetBodyBox());
                if (bb == null || bb.Length < 6) continue;
                // Cloned so widening the overall box never writes into the body's own array.
                if (box == null) { box = (double[])bb.Clone(); continue; }
                // Indices 0 to 2 hold the minimum corner and 3 to 5 the maximum, so the union
                // takes the min and the max of each.
                for (int i = 0; i < 3; i++) { box[i] = Math.Min(box[i], bb[i]); box[i + 3] = Math.Max(box[i + 3], bb[i + 3]); }
            }
            return box;
        }

        // Before-measurement for the current step. When the last report
        // measured the same state, reuse it instead of walking the kernel a
        // second time.
        internal static Shot Before(ModelDoc2 doc)
        {
            try { if (!(doc is PartDoc)) return null; Shot recent = _last; if (recent != null && recent.Title == doc.GetTitle() && recent.Features == doc.GetFeatureCount()) return recent; }
            catch { }
            return ModelHealth.Take(doc);
        }

        internal static Dictionary<string, object> Wire(Shot s)
        {
            var w = new Dictionary<string, object> { { "bodies", s.Bodies }, { "volume_mm3", s.VolumeMm3 }, { "faces", s.Faces } };
            if (s.SizeMm != null) w["size_mm"] = s.SizeMm;
            return w;
        }

        internal static Dictionary<string, object> Report(string tool, Shot before, Shot after, out string warning)
        {
            warning = null;
            // Stored even when null, so a failed measurement makes the next Before measure again.
            _last = after;  // the document's state for the next step's Before
            if (after == null) return null;
            var w = Wire(after);
            // Nothing is compared without a before or across two different documents.
            if (before == null || before.Title != after.Title) return w;
            var changed = new Dictionary<string, object>();
            double dv = Math.Round(after.VolumeMm3 - before.VolumeMm3, 3);
            // The threshold is the larger of 0.001 mm³ and 1e-7 of the old volume. For 1,000,000
            // mm³ it is 0.1 mm³, so rounding noise is not reported.
            if (Math.Abs(dv) > Math.Max(0.001, Math.Abs(before.VolumeMm3) * 1e-7)) changed["volume_mm3"] = dv;
            if (after.Bodies != before.Bodies) changed["bodies"] = after.Bodies - before.Bodies;
            if (after.Faces != before.Faces) changed["faces"] = after.Faces - before.Faces;
            if (before.SizeMm != null && after.SizeMm != null && Enumerable.Range(0, 3).Any(i => Math.Abs(before.SizeMm[i] - after.SizeMm[i]) > 1e-3))
                changed["size_mm_was"] = before.SizeMm;
            w["changed"] = changed.Count == 0 ? (object)"nothing" : changed;
            // At most one warning is set: the first condition that holds wins, and losing every
            // body comes first.
            if (after.Bodies == 0 && before.Bodies > 0)
                warning = "No solid body is left after this step.";
            else if (MustChange.Contains(tool) && changed.Count == 0 && before.Bodies > 0)
                warning = "The solid did not change: this step had no effect (a cut that misses the body, a boss inside existing material, a zero-size result). Check the sketch plane and position, the direction and the depth before going on.";
            else if ((tool == "fillet" || tool == "chamfer") && before.VolumeMm3 > 0 && Math.Abs(dv) > before.VolumeMm3 * 0.25)
                warning = $"This {tool} changed the part's volume by {Math.Abs(dv) / before.VolumeMm3 * 100:0} % - the size is far too large for this geometry " + "(SOLIDWORKS built it anyway). Undo it and use a size that fits the smallest adjacent face.";
            else if (MustChange.Contains(tool) && tool != "combine_bodies" && after.Bodies > before.Bodies && before.Bodies >= 1)
                warning = $"The part now has {after.Bodies} separate solid bodies (was {before.Bodies}): the new geometry does not touch the existing body or was not merged. "
                          + "Unless separate bodies are intended, make it overlap the body it belongs to.";
            return w;
        }

        // Forget after an undo - the document's state no longer matches what
        // the next step starts from.
        internal static void Forget()
        {
            _last = null;
        }
    }
}
