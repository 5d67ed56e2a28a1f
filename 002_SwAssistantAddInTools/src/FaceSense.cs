using System;
using SolidWorks.Interop.sldworks;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Tells whether a cylindrical, conical or toroidal face opens toward its axis (a hole) or away
    /// from it (a boss). The axis comes from the surface's own parameters. One vertex and its normal
    /// are taken off the face's tessellation. The vertex is projected onto the axis, and the vector
    /// from the axis to the vertex is radial. A torus is measured from its tube's centre circle
    /// instead. Compare that vector with the normal there: antiparallel means it faces inward, a
    /// hole; parallel, an outward boss. Nothing here depends on knowing the radius. If any of that
    /// fails we return null, and the caller falls back to the topological sense test.
    /// </summary>
    internal static class FaceSense
    {
        /// <summary>
        /// True when the face's normal points at its own axis, for a cylinder, a cone or a torus.
        /// True is a hole. False is a boss. Null is an axis we could not find, and the caller should
        /// then fall back to the topological test.
        /// </summary>
        public static bool? Concave(Face2 face)
        {
            bool? result;

            try
            {
                // A revolved surface's normal points toward or away from the face's own axis.
                var surface = (Surface)face.GetSurface();
                if (surface == null)
                {
                    return null;
                }

                var torus = false;
                double ring = 0;
                // Here axis holds a point on the axis line (parameters 0 to 2) and center holds
                // the axis direction (3 to 5), which is made a unit vector below.
                double[] axis;
                double[] center;

                if (surface.IsCylinder())
                {
                    var p = U.Arr(surface.CylinderParams);
                    axis = new[] { p[0], p[1], p[2] }; center = new[] { p[3], p[4], p[5] };
                }
                else if (surface.IsCone())
                {
                    var p = U.Arr(surface.ConeParams);
                    axis = new[] { p[0], p[1], p[2] }; center = new[] { p[3], p[4], p[5] };
                }
                else if (surface.IsTorus())
                {
                    var p = U.Arr(surface.TorusParams);
                    axis = new[] { p[0], p[1], p[2] }; center = new[] { p[3], p[4], p[5] };
                    // Used below as the distance from the axis out to the tube's centre circle.
                    ring = p[6];
                    torus = true;
                }
                else
                {
                    return null;
                }

                var ln = Math.Sqrt(center[0] * center[0] + center[1] * center[1] + center[2] * center[2]);
                // A zero direction cannot be normalised, and the projection below needs a unit
                // vector.
                if (ln < 1e-12)
                {
                    return null;
                }

                center = new[] { center[0] / ln, center[1] / ln, center[2] / ln };

                // Off the tessellation rather than computed.
                var points = face.GetTessTriangles(true) as float[];
                var normals = face.GetTessNorms() as float[];
                // At least one vertex (three floats) and one normal are needed; only the first of
                // each is read.
                if (points == null || normals == null || points.Length < 3 || normals.Length < 3)
                {
                    return null;
                }

                var radial = new[] { points[0] - axis[0], points[1] - axis[1], points[2] - axis[2] };
                var along = radial[0] * center[0] + radial[1] * center[1] + radial[2] * center[2];
                // Strip the component along the axis. That leaves the perpendicular from the axis
                // to the vertex, which is why the direction had to be unit length.
                radial = new[] { radial[0] - along * center[0], radial[1] - along * center[1], radial[2] - along * center[2] };

                if (torus)
                {
                    // Measure from the tube's centre circle, which lies the torus's ring radius
                    // out from the axis along the radial vector.
                    var r = Math.Sqrt(radial[0] * radial[0] + radial[1] * radial[1] + radial[2] * radial[2]);
                    // A vertex on the axis gives no direction toward the tube circle.
                    if (r < 1e-12)
                    {
                        return null;
                    }

                    var tube = new[] { axis[0] + ring * radial[0] / r, axis[1] + ring * radial[1] / r, axis[2] + ring * radial[2] / r };
                    radial = new[] { points[0] - tube[0], points[1] - tube[1], points[2] - tube[2] };
                }

                var pointing = radial[0] * normals[0] + radial[1] * normals[1] + radial[2] * normals[2];
                // A normal perpendicular to the radial vector gives no sign either way.
                if (Math.Abs(pointing) < 1e-14)
                {
                    return null;
                }

                // For example, take an axis along z through the origin, a vertex at (5,0,0) and a
                // normal of (-1,0,0). Pointing is then -5, so the face is a hole.
                result = pointing < 0;
            }
            catch
            {
                // Any API failure yields null, so IsConcave can fall back.
                result = null;
            }

            return result;
        }

        /// <summary>
        /// The geometric answer where there is one; otherwise the topological test, the face's
        /// sense against its surface.
        /// </summary>
        public static bool IsConcave(Face2 face)
        {
            var geometric = Concave(face);
            // A face whose sense agrees with its surface is taken as a boss.
            return geometric ?? !face.FaceInSurfaceSense();
        }
    }
}
