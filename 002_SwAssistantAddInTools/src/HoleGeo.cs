using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
  /// <summary>
  /// Geometry of cylindrical bores in an assembly: where a hole starts and ends, which
  /// of its two mouths is open, and which coaxial bores of other components continue it.
  /// </summary>
  internal static class HoleGeo
  {
    internal sealed class Hole
    {
      public Component2 Comp;
      public Face2 Face;
      public double[] Point, Dir;       // through the bore, towards +Dir
      public double R, TMin, TMax;
      public End AtMin, AtMax;
      public bool Concave;
      /// <summary>
      /// For R = 0.004 m, Diameter = 8 mm.
      /// </summary>
      public double Diameter => this.R * 2000.0;   // metres -> mm
      public double Length => (this.TMax - this.TMin) * 1000.0;
      /// <summary>
      /// A missing end counts as closed.
      /// </summary>
      public bool Blind => !(this.AtMin?.Open ?? false) || !(this.AtMax?.Open ?? false);
    }

    internal sealed class Span
    {
      public Hole Hole;
      public double S0, S1;             // extent along the bore, from the entry mouth
      public End Exit;                  // the end of the hole lying at S1
    }

    /// <summary>One end of the bore's mouth: is the air beyond the rim open, or does a
    /// flat stand there? The outward direction points away from the bore on this
    /// side.</summary>
    internal sealed class End
    {
      public bool Open;
      public Face2 Seat;            // the flat standing on this side of the rim, if any
      public double[] Center;       // centre of the rim, asm space
      public double[] Outward;      // away from the bore, on this side, asm space
    }

    public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    public static double[] Sub(double[] a, double[] b) => new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    public static double[] Add(double[] a, double[] b, double k) => new double[] { a[0] + b[0] * k, a[1] + b[1] * k, a[2] + b[2] * k };
    public static double[] Neg(double[] a) => new double[] { -a[0], -a[1], -a[2] };
    public static double[] Cross(double[] a, double[] b) => new double[]
    {
      a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]
    };
    public static double Len(double[] a) => Math.Sqrt(Dot(a, a));
    public static double[] Unit(double[] a)
    {
      double n = Len(a);
      // A vector of near-zero length comes back as the same array, not normalised.
      return n < 1e-12 ? a : new double[] { a[0] / n, a[1] / n, a[2] / n };
    }

    // ---- space conversions ----------------------------------------------------------

    /// <summary>Component -> assembly space. Without a component transform the point is
    /// returned as it is.</summary>
    public static double[] ToAsm(MathUtility mu, Component2 comp, double[] p)
    {
      MathTransform T = comp != null ? comp.Transform2 : null;
      if (T == null)
        return p;
      var mp = (MathPoint)mu.CreatePoint(new double[] { p[0], p[1], p[2] });
      return U.Arr(((MathPoint)mp.MultiplyTransform(T)).ArrayData);
    }

    public static double[] DirToAsm(MathUtility mu, Component2 comp, double[] v)
    {
      MathTransform T = comp != null ? comp.Transform2 : null;
      if (T == null)
        return Unit(v);
      var mv = (MathVector)mu.CreateVector(new double[] { v[0], v[1], v[2] });
      // Re-normalised, so Dir and Outward stay unit length even if the transform scales.
      return Unit(U.Arr(((MathVector)mv.MultiplyTransform(T)).ArrayData));
    }

    private static bool IsCylinderOf(Face2 f, double r)
    {
      Surface s = (Surface)f.GetSurface();
      // Index 6 of CylinderParams is the radius, in metres. Indices 0–2 are the axis point and 3–5
      // the axis direction.
      return s.IsCylinder() && Math.Abs(U.Arr(s.CylinderParams)[6] - r) < 1e-7;
    }

    /// <summary>Edges of <paramref name="f"/> that are circles, with the circle's centre
    /// and radius in the face's own space. Edges are only read.</summary>
    private static IEnumerable<(Edge E, double[] Centre, double Rad)> Circles(Face2 f)
    {
      foreach (Edge ed in ((f.GetEdges() as object[]) ?? new object[0]).OfType<Edge>())
      {
        Curve c = (Curve)ed.GetCurve();
        if (c == null || !c.IsCircle())
          continue;
        var p = U.Arr(c.CircleParams);
        yield return (ed, new double[] { p[0], p[1], p[2] }, p[6]);
      }
    }

    /// <summary>The first face across <paramref name="e"/> that <paramref name="skip"/>
    /// doesn't reject.</summary>
    private static Face2 Other(Edge e, Func<Face2, bool> skip)
    {
      return ((e.GetTwoAdjacentFaces2() as object[]) ?? new object[0]).OfType<Face2>().FirstOrDefault(x => !skip(x));
    }

    /// <summary>Which way the rim at one end of a cylinder faces, and where the face beyond it stands.</summary>
    /// <param name="edge">the rim</param>
    /// <param name="centre">centre of that rim, on the axis, in the same space as <paramref name="outward"/></param>
    /// <param name="cyl">the cylinder being traced</param>
    /// <param name="r">its radius, m</param>
    /// <param name="outward">points from the axis out along the body, near this rim</param>
    private static (bool Open, Face2 Seat, double[] Centre) EndAt(
      Edge edge, double[] centre, Face2 cyl, double r, double[] outward)
    {
      // The cylinder itself is skipped, so nb is the face across the rim. If every adjacent face
      // is such a cylinder, nb is null and the end reads as free standing.
      Face2 nb = Other(edge, f => IsCylinderOf(f, r));
      for (int hopped = 0; hopped < 2 && nb != null; hopped++)
      {
        Surface s = (Surface)nb.GetSurface();
        if (s.IsPlane())
        {
          double[] n = U.Arr(nb.Normal);
          double side = n == null ? 0 : Dot(Unit(n), outward);
          // A plane whose normal is within about 26° of outward (cos 26° ≈ 0.9) surrounds the
          // mouth, so the end is open and seated. One facing back into the bore, below -0.9, is a
          // bottom. A null normal gives 0 and counts as oblique.
          if (side > 0.9)
            return (true, nb, centre);    // a flat stands there: a seat
          if (side < -0.9)
            return (false, null, centre);
          return (true, null, centre);    // an oblique face with nothing square on it
        }
        // A cone is followed only on the first hop. A second cone falls through as open with no
        // seat.
        if (s.IsCone() && hopped == 0)
        {
          // The dowel-pin profile: cylinder + tapered entry, meeting at a ring.
          var (e2, newCentre, _) = Circles(nb)
            .Where(c => Len(Sub(c.Centre, centre)) > 1e-7 || Math.Abs(c.Rad - r) > 1e-7)
            .OrderByDescending(c => Math.Abs(c.Rad - r)).FirstOrDefault();
          if (e2 == null)
            return (false, null, centre);  // a cone with no rim beyond it
          Face2 cone = nb;
          centre = newCentre;
          // Past the taper, neither the cone itself nor any other cone counts as the neighbour.
          nb = Other(e2, f => f == (object)cone || ((Surface)f.GetSurface()).IsCone());
          continue;
        }
        return (true, null, centre);
      }
      // The air beyond this rim has no face on it: free standing.
      return (true, null, centre);
    }

    public static Hole Analyse(MathUtility mu, Face2 face, Component2 comp)
    {
      Surface s = (Surface)face.GetSurface();
      if (s == null || !s.IsCylinder())
        return null;
      var p = U.Arr(s.CylinderParams);
      double[] o = new double[] { p[0], p[1], p[2] };
      double[] axis = Unit(new double[] { p[3], p[4], p[5] });
      double r = p[6];

      // Only the rims that actually belong to this cylinder.
      var circles = Circles(face)
        .Where(c => Math.Abs(c.Rad - r) < 1e-7)
        .Select(c => (c.E, c.Centre, T: Dot(Sub(c.Centre, o), axis)))
        .ToList();

      var h = new Hole
      {
        Comp = comp, Face = face,
        R = r,
        Concave = FaceSense.IsConcave(face),
        Point = ToAsm(mu, comp, o),
        Dir = DirToAsm(mu, comp, axis),
      };

      // Without rims, TMin and TMax stay 0 and both ends stay null, so Blind is true and Length is
      // 0.
      if (circles.Count == 0)
        return h;

      // With a single rim, both ends come from the same edge with opposite outward directions, and
      // Length is 0.
      var end = circles.OrderBy(c => c.T).First();
      var back = circles.OrderBy(c => c.T).Last();
      h.TMin = Dot(Sub(end.Centre, o), axis);
      h.TMax = Dot(Sub(back.Centre, o), axis);
      h.AtMin = EndOf(mu, face, comp, r, end, Neg(axis));
      h.AtMax = EndOf(mu, face, comp, r, back, axis);
      return h;
    }

    /// <summary>One of the two mouths a bore has, with its centre and outward direction
    /// carried into assembly space.</summary>
    private static End EndOf(MathUtility mu, Face2 face, Component2 comp, double r,
      (Edge E, double[] Centre, double T) at, double[] outward)
    {
      var ch = EndAt(at.E, at.Centre, face, r, outward);
      return new End
      {
        Open = ch.Open,
        Seat = ch.Seat,
        Center = ToAsm(mu, comp, ch.Centre),
        Outward = DirToAsm(mu, comp, outward),
      };
    }

    /// <summary>Which of the bore's two mouths a cutting ray coming from
    /// <paramref name="from"/> should enter through, in assembly space. Only open mouths
    /// count, the one facing most towards <paramref name="from"/> first; null when
    /// neither end is open.</summary>
    public static End Entry(Hole h, double[] from)
    {
      // from is used only as a direction. On equal dot products AtMin wins, since the ordering is
      // stable.
      return new[] { h.AtMin, h.AtMax }
        .Where(e => e != null && e.Open)
        .ToList()
        .OrderByDescending(e => Dot(e.Outward, Unit(from)))
        .FirstOrDefault();
    }

    /// <summary>Every cylindrical *bore* — not a boss, not a shaft — with a radius within
    /// <paramref name="minR"/>..<paramref name="maxR"/>, across every solid body of every
    /// unsuppressed component not named in <paramref name="skip"/>, with its point and
    /// axis carried into assembly space. Nothing is modified.</summary>
    public static List<(Component2 Comp, Face2 Face, double[] Point, double[] Dir, double R)> Cylinders(
      MathUtility mu, AssemblyDoc asm, double minR, double maxR, ISet<string> skip)
    {
      var found = new List<(Component2 Comp, Face2 Face, double[] Point, double[] Dir, double R)>();
      foreach (Component2 c in Asm.Components(asm, false))
      {
        if (skip.Contains(c.Name2) || c.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed)
          continue;
        foreach (Body2 b in ((c.GetBodies3((int)swBodyType_e.swSolidBody, out object _) as object[]) ?? new object[0])
            .OfType<Body2>())
        foreach (Face2 f in ((b.GetFaces() as object[]) ?? new object[0]).OfType<Face2>())
        {
          Surface s = (Surface)f.GetSurface();
          if (!s.IsCylinder())
            continue;
          var p = U.Arr(s.CylinderParams);
          // The radius bounds are inclusive.
          if (p[6] < minR || p[6] > maxR)
            continue;
          // Only the bores: a boss is a convex cylinder.
          if (!FaceSense.IsConcave(f))
            continue;
          found.Add((c, f,
            ToAsm(mu, c, new double[] { p[0], p[1], p[2] }),
            DirToAsm(mu, c, new double[] { p[3], p[4], p[5] }),
            p[6]));
        }
      }
      return found;
    }

    /// <summary>
    /// Starting from <paramref name="first"/>, collects the coaxial bores that continue one
    /// another inward from <paramref name="entry"/>, each spanned by its extent measured
    /// from that mouth.
    /// </summary>
    public static List<Span> Stack(MathUtility mu, Hole first, End entry,
      List<(Component2 Comp, Face2 Face, double[] Point, double[] Dir, double R)> cylinders)
    {
      double[] inward = Neg(entry.Outward);
      // Depth below the entry mouth along the bore. Points outside the mouth come out negative.
      double inset(double[] x) => Dot(Sub(x, entry.Center), inward);

      Span span(Hole h)
      {
        double a = inset(Add(h.Point, h.Dir, h.TMin));
        double b = inset(Add(h.Point, h.Dir, h.TMax));
        // The rim lying deeper along inward is the exit. For a = 2 mm and b = 12 mm, the exit is
        // AtMax.
        End exit = a < b ? h.AtMax : h.AtMin;
        return new Span { Hole = h, S0 = Math.Min(a, b), S1 = Math.Max(a, b), Exit = exit };
      }

      var done = new List<Span> { span(first) };
      var left = new List<Span>();
      foreach (var cyl in cylinders)
      {
        if (cyl.Face == first.Face)
          continue;
        // For unit axes this is the sine of the angle between them, so up to about 0.57° is
        // accepted, either way round.
        if (Len(Cross(cyl.Dir, inward)) > 1e-2)
          continue;
        // The axis must pass within 0.05 mm of the entry centre, measured square to inward.
        if (Len(Cross(Sub(cyl.Point, entry.Center), inward)) > 5e-5)
          continue;
        Hole h = Analyse(mu, cyl.Face, cyl.Comp);
        if (h == null)
          continue;
        Span x = span(h);
        // A bore of the same component and size lying within the first span is not a further link.
        if (cyl.Comp?.Name2 == first.Comp?.Name2 && Math.Abs(h.R - first.R) < 1e-7 &&
          x.S0 >= done[0].S0 - 1e-6 && x.S1 <= done[0].S1 + 1e-6)
          continue;
        left.Add(x);
      }

      double end = done[0].S1;
      while (true)
      {
        // The next link may start up to 0.3 mm past the current depth or anywhere before it, but
        // it must reach at least 0.01 mm deeper. The nearest start wins, and radius is not
        // compared. Each pass removes one span and only deepens end, so the loop ends; spans never
        // reached are dropped.
        Span next = left.Where(sp => sp.S0 <= end + 3e-4 && sp.S1 > end + 1e-5).OrderBy(sp => sp.S0).FirstOrDefault();
        if (next == null)
          break;
        done.Add(next);
        left.Remove(next);
        end = next.S1;
      }
      return done;
    }
  }
}
