/*
 * Holds the invariant culture and helpers for rigid transforms stored as 13-element arrays: a
 * row-major 3x3 rotation in slots 0-8, a translation in 9-11 and 1 in slot 12. Points are row
 * vectors, so Xf, Inv and Then all multiply the point on the left of the rotation.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ELBELIA
{
    // ------------------------------------------------------------------ maths
    static class Maths
    {
        public static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        public static readonly double[] Ident = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>
        /// Maps point p to p·R + T; e.g. an identity rotation with T = (10,0,0) sends (1,2,3) to
        /// (11,2,3).
        /// </summary>
        public static double[] Xf(double[] p, double[] t)
        {
            return new[]
            {
                p[0]*t[0]+p[1]*t[3]+p[2]*t[6]+t[9],
                p[0]*t[1]+p[1]*t[4]+p[2]*t[7]+t[10],
                p[0]*t[2]+p[1]*t[5]+p[2]*t[8]+t[11]
            };
        }
        // assembly transform -> part transform (rotation transposed)
        public static double[] Inv(double[] t)
        {
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    r[i * 3 + j] = t[j * 3 + i];
                }
            }
            for (int j = 0; j < 3; j++)
            {
                // The inverse translation is -T·Rᵀ, which only undoes the transform when the
                // rotation is orthonormal.
                r[9 + j] = -(t[9] * r[j] + t[10] * r[3 + j] + t[11] * r[6 + j]);
            }
            r[12] = 1;
            return r;
        }
        // apply transform b after transform a
        public static double[] Then(double[] a, double[] b)
        {
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    r[i * 3 + j] = a[i * 3 + 0] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
                }
            }
            // Moving a's origin through b gives the combined translation Ta·Rb + Tb, so a point
            // goes through a first and then b.
            var o = Xf(new[] { a[9], a[10], a[11] }, b);
            r[9] = o[0]; r[10] = o[1]; r[11] = o[2];
            r[12] = 1;
            return r;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 1.23456 gives "1.235" and 2.0 gives
        /// "2".
        /// </summary>
        public static string F(double v) { return v.ToString("0.###", CI); }
    }
}
