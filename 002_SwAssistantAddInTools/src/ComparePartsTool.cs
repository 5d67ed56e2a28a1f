using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
  /// <summary>
  /// Do two parts match - the rebuilt part against its original? The four checks run one
  /// on top of the others, each only when the ones before it agreed, and each new one
  /// names what is still wrong. Neither part is changed.
  ///
  /// size      - overall size and volume, with the volume tolerance given in % and
  ///             calculated in mm3
  /// fff       - form/fit/function: holes and bosses with diameter, position and depth,
  ///             flat levels with the area they cover, threads by size, depth and count
  /// faces     - the faces of each part lie on the other (every face sampled, both ways)
  /// subtract  - the volume that the original has but the rebuilt part does not, and back.
  ///             Only as proof - it is the heaviest check.
  ///
  /// The subtraction works on copies of the bodies: the part that is open in SOLIDWORKS is never touched.
  ///
  /// Verdict: "identical" only when all four checks ran and each passed AND the
  /// rebuilt part is really modelled. A body that was imported, inserted or finished in
  /// SOLIDWORKS can be exactly right - but "the same as the original, rebuilt" it is not.
  /// </summary>
  internal sealed class ComparePartsTool : ReadTool
  {
    const int Plane = (int)swSurfaceTypes_e.PLANE_TYPE;
    const int Cylinder = (int)swSurfaceTypes_e.CYLINDER_TYPE;

    // answers of the body subtraction
    const int NothingLeft = 6;
    const int Untouched = 5;
    const int UntouchedToo = 1067;

    public override string Name { get { return "compare_parts"; } }
    public override string Description
    {
      get
      {
        return
          "Prove that a rebuilt part is the same as its original, lying on top of each other " +
          "at the same origin (both only read; neither is changed). Checks, light to heavy, " +
          "each only when the ones before it agree: 'size' (overall size, volume), 'fff' " +
          "(form/fit/function: every hole and boss with diameter, place and depth, every " +
          "flat level with its area, threads by size, depth and count), 'faces' (every face " +
          "of each part lies on the other within gap_mm, both ways), 'subtract' (original " +
          "minus rebuilt and rebuilt minus original). Verdict: identical (only when ALL " +
          "checks ran and passed and the rebuilt part is really modelled, not an inserted or " +
          "imported body), different (lists what is missing, extra or off, with positions), " +
          "or inconclusive (a check was not run or not finished - it says why). The volume " +
          "tolerance is calculated here in mm3. While building use checks=[\"size\",\"fff\"].";
      }
    }
    public override Dictionary<string, object> Schema
    {
      get
      {
        return S.Obj(new[] { "original" },
          S.P("original", S.Str("The original part: title of an open part, or its full path " +
            "(opened hidden and read-only, then closed).")),
          S.P("rebuilt", S.Str("The rebuilt part: title or path (default: the active part).")),
          S.P("checks", S.Arr(S.Str("Check", new[] { "size", "fff", "faces", "subtract" }), "Checks to run (default: all four).")),
          S.P("original_bodies", S.Arr(S.Str("Body name"), "Only these bodies of the original (default: all solid bodies).")),
          S.P("rebuilt_bodies", S.Arr(S.Str("Body name"), "Only these bodies of the rebuilt part (default: all solid bodies).")),
          S.P("tolerance_percent", S.Num("Volume tolerance in percent of the original's volume (default 0.001).")),
          S.P("gap_mm", S.Num("Largest gap at which sizes, positions and faces count as the same (default 0.001).")),
          S.P("max_items", S.Int("Differences listed per check (default 25; the counts are always complete).")),
          S.P("time_limit_s", S.Int("Time limit of the reading checks (default 240).")));
      }
    }

    public override ToolResult Execute(ToolContext ctx, Args a)
    {
      var watch = Stopwatch.StartNew();
      var tolPercent = a.Num("tolerance_percent", 0.001);
      var gap = a.Num("gap_mm", 0.001);
      if (tolPercent <= 0 || gap <= 0)
        throw new ToolException("tolerance_percent and gap_mm must be above 0.");
      // max_items is at least 1 and the time limit at least 10 s.
      var maxItems = Math.Max(1, a.Int("max_items", 25));
      var limit = TimeSpan.FromSeconds(Math.Max(10, a.Int("time_limit_s", 240)));
      var asked = a.StrList("checks") ?? new List<string>();
      // An empty or missing checks list means every check runs.
      bool Want(string check) { return asked.Count == 0 || asked.Any(x => string.Equals(x, check, StringComparison.OrdinalIgnoreCase)); }

      // closeOriginal starts as a no-op so the finally block can call it even if opening the
      // original throws.
      Action closeRebuilt;
      ModelDoc2 rebuilt = Recreate.Part(ctx, a.Str("rebuilt", null), out closeRebuilt);
      Action closeOriginal = () => { };
      try
      {
        ModelDoc2 original = Recreate.Part(ctx, a.ReqStr("original"), out closeOriginal);
        // The check covers the same document object, or the same path when the original has one.
        if (original == rebuilt || (original.GetPathName().Length > 0 &&
            string.Equals(original.GetPathName(), rebuilt.GetPathName(), StringComparison.OrdinalIgnoreCase)))
          throw new ToolException("original and rebuilt are the same part.");

        var originalBodies = Recreate.Solids(original, a.StrList("original_bodies"));
        var rebuiltBodies = Recreate.Solids(rebuilt, a.StrList("rebuilt_bodies"));
        var copied = CopiedFeatures(rebuilt);
        // This is a bool? so it joins the verdict array with the other checks.
        bool? modelled = copied.Count == 0;

        bool? sameSize = null, sameFff = null, sameFaces = null, subtracts = null;
        var parts = new Dictionary<string, object>();
        var notes = new List<string>();
        var originalVolume = originalBodies.Sum(Recreate.VolumeMm3);
        var rebuiltVolume = rebuiltBodies.Sum(Recreate.VolumeMm3);
        var volTol = RecreateMath.ToleranceMm3(originalVolume, tolPercent);

        // first - the overall size and the volume (the cheap check: read it first)
        if (Want("size"))
        {
          var originalBox = Box(originalBodies);
          var rebuiltBox = Box(rebuiltBodies);
          // Boxes are [minX, minY, minZ, maxX, maxY, maxZ] in mm. biggest is the largest shift of
          // any of the six sides.
          var biggest = originalBox == null || rebuiltBox == null ? double.NaN
            : Enumerable.Range(0, 6).Max(k => Math.Abs(originalBox[k] - rebuiltBox[k]));
          var volumeAgrees = Math.Abs(originalVolume - rebuiltVolume) <= volTol;
          // When a box cannot be measured, biggest is NaN and every comparison with it is false.
          // Size then fails only when the volume disagrees; otherwise it stays undecided (null)
          // and does not pass.
          sameSize = double.IsNaN(biggest) ? (volumeAgrees && biggest <= gap ? (bool?)true : !volumeAgrees ? (bool?)false : null)
                                           : (volumeAgrees && biggest <= gap);
          parts["size"] = new Dictionary<string, object>
          {
            { "original_volume_mm3", U.R(originalVolume, 4) }, { "rebuilt_volume_mm3", U.R(rebuiltVolume, 4) },
            { "difference_mm3", U.R(rebuiltVolume - originalVolume, 4) }, { "tolerance_mm3", U.R(volTol, 4) },
            { "tolerance_percent", tolPercent }, { "volume_agrees", volumeAgrees },
            { "original_box_mm", originalBox == null ? null : originalBox.Select(x => U.R(x, 4)).ToArray() },
            { "rebuilt_box_mm", rebuiltBox == null ? null : rebuiltBox.Select(x => U.R(x, 4)).ToArray() },
            { "largest_box_difference_mm", double.IsNaN(biggest) ? (object)"could not be measured" : (object)U.R(biggest, 5) },
            { "bodies", new[] { originalBodies.Count, rebuiltBodies.Count } },
          };
        }

        // second - form/fit/function: holes and bosses with depth and places, flat levels,
        // threads
        List<FaceRow> originalRows = null, rebuiltRows = null;
        // Both checks use the same face reading, so it is done once.
        if (Want("fff") || Want("faces"))
        {
          var memory = Recreate.ShortOfMemory();
          if (memory != null) notes.Add("The fff and faces checks did not run: " + memory + ".");
          else
          {
            originalRows = Read(originalBodies, watch, limit);
            // The rebuilt part is read only when the original finished in time. A null means the
            // limit was reached.
            rebuiltRows = originalRows == null ? null : Read(rebuiltBodies, watch, limit);
            if (rebuiltRows == null) notes.Add(string.Format(CultureInfo.InvariantCulture,
              "The time limit ({0:0} s) was reached while reading the faces: raise time_limit_s.", limit.TotalSeconds));
          }
        }

        if (Want("fff") && rebuiltRows != null)
        {
          var originalFeatures = Features(originalRows, original);
          var rebuiltFeatures = Features(rebuiltRows, rebuilt);
          var missing = RecreateMath.Match(originalFeatures, rebuiltFeatures, gap);
          var off = missing.Item1; var extra = missing.Item2;
          // Any missing or extra item fails the check.
          sameFff = off.Count == 0 && extra.Count == 0;
          parts["fff"] = new Dictionary<string, object>
          {
            { "missing_in_rebuilt", off.Count }, { "not_in_original", extra.Count },
            { "missing", off.Take(maxItems).Select(x => x.ToString()).ToList() },
            { "extra", extra.Take(maxItems).Select(x => x.ToString()).ToList() },
            { "covers", "holes and bosses (diameter, place, start and end), flat levels along X/Y/Z (position, area), threads (size, diameter, depth, count); drafts, fillets, grooves and free shapes are proved by the faces check" },
          };
        }

        if (Want("faces") && rebuiltRows != null)
        {
          // Only an explicit failure holds this check back. Size or fff that were not asked for
          // (null) let it run.
          if (sameSize == false || sameFff == false)
          {
            notes.Add("The faces check waits until size and fff agree (it reads every face of both parts).");
          }
          else
          {
            var originalOff = Off(originalRows, rebuiltRows, gap, watch, limit);
            var rebuiltOff = originalOff == null ? null : Off(rebuiltRows, originalRows, gap, watch, limit);
            if (rebuiltOff == null) notes.Add(string.Format(CultureInfo.InvariantCulture,
              "The time limit ({0:0} s) was reached during the faces check: raise time_limit_s.", limit.TotalSeconds));
            else
            {
              // The faces check passes only when no face is off in either direction.
              sameFaces = originalOff.Count == 0 && rebuiltOff.Count == 0;
              parts["faces"] = new Dictionary<string, object>
              {
                { "original_faces", originalRows.Count }, { "rebuilt_faces", rebuiltRows.Count },
                { "gap_mm", gap },
                { "original_faces_not_on_rebuilt", originalOff.Count }, { "rebuilt_faces_not_on_original", rebuiltOff.Count },
                { "original", originalOff.Take(maxItems).Select(Describe).ToList() },
                { "rebuilt", rebuiltOff.Take(maxItems).Select(Describe).ToList() },
              };
            }
          }
        }

        if (Want("subtract"))
        {
          // All three must have passed, so asking for "subtract" alone never runs it.
          if (sameSize != true || sameFff != true || sameFaces != true)
            notes.Add("The subtraction waits until size, fff and faces have all passed (it is the heaviest check).");
          else
          {
            var memory = Recreate.ShortOfMemory();
            if (memory != null) notes.Add("The subtraction did not run: " + memory + ".");
            else
            {
              string why;
              double? lo = Left(originalBodies, rebuiltBodies, out why);
              string why2 = null;
              // The reverse subtraction runs only when the first one produced a value. The reason
              // shown is whichever one failed.
              double? lr = lo.HasValue ? Left(rebuiltBodies, originalBodies, out why2) : null;
              if (!lo.HasValue || !lr.HasValue) notes.Add("The subtraction could not be calculated: " + (why ?? why2) + ".");
              else subtracts = lo <= volTol && lr <= volTol;
              parts["subtract"] = new Dictionary<string, object>
              {
                { "original_minus_rebuilt_mm3", lo == null ? null : (object)U.R(lo.Value, 5) },
                { "rebuilt_minus_original_mm3", lr == null ? null : (object)U.R(lr.Value, 5) },
                { "tolerance_mm3", U.R(volTol, 4) },
              };
            }
          }
        }

        // the verdict - and a different answer per tolerance, because the default is exact
        var verdict = RecreateMath.Verdict(new[] { modelled, sameSize, sameFff, sameFaces, subtracts }, tolPercent, gap);
        var outcome = new Dictionary<string, object>
        {
          { "verdict", verdict },
          { "checks", new Dictionary<string, object>
            { { "modelled", Say(modelled) }, { "size", Say(sameSize) }, { "fff", Say(sameFff) },
              { "faces", Say(sameFaces) }, { "subtract", Say(subtracts) } } },
        };
        // The threshold sits just above 0.001 so that an explicitly passed 0.001 still counts as
        // the default, despite floating-point noise.
        if (tolPercent > 0.001000000001 || gap > 0.001000000001)
          outcome["looser_tolerance"] = string.Format(
            "Asked at {0}% / {1} mm: only the defaults (0.001 % / 0.001 mm) can prove the part identical.", tolPercent, gap);
        if (copied.Count > 0)
          outcome["not_a_rebuild"] = "The rebuilt part contains inserted or imported geometry instead of modelled features: " +
            string.Join(", ", copied.Take(10));
        foreach (var kv in parts) outcome[kv.Key] = kv.Value;
        outcome["features"] = new Dictionary<string, object>
        {
          { "original", CountFeatures(original) }, { "rebuilt", CountFeatures(rebuilt) },
        };
        outcome["configurations"] = new[] { Config(original), Config(rebuilt) };
        if (notes.Count > 0) outcome["notes"] = notes;
        outcome["seconds"] = U.R(watch.Elapsed.TotalSeconds, 1);
        return ToolResult.Data(outcome);
      }
      finally
      {
        closeOriginal();
        closeRebuilt();
      }
    }

    static string Say(bool? b) { return b == null ? "not run or not finished" : (b.Value ? "passed" : "failed"); }

    static string Config(ModelDoc2 d)
    {
      // The name is empty when the active configuration cannot be read.
      try { return d.ConfigurationManager.ActiveConfiguration.Name; }
      catch { return ""; }
    }

    /// <summary>Overall box of a set of bodies, in mm on every axis.</summary>
    static double[] Box(List<Body2> bodies)
    {
      double[] overall = null;
      foreach (var b in bodies)
      {
        var box = PartFeatureSurveyTool.TightBox(b);
        // One body without a box leaves the whole set unmeasured.
        if (box == null) return null;
        // Box values come in metres and are converted to mm.
        box = box.Select(v => v * 1000.0).ToArray();
        overall = overall == null ? box : Enumerable.Range(0, 6)
          .Select(k => k < 3 ? Math.Min(overall[k], box[k]) : Math.Max(overall[k], box[k])).ToArray();
      }
      return overall;
    }

    /// <summary>Features that put geometry into a part instead of modelling it.</summary>
    static List<string> CopiedFeatures(ModelDoc2 doc)
    {
      var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
        "Stock", "MirrorStock", "BaseBody", "MBimport", "Imported", "ImportedFeature", "BodyFeature",
        "NetBlend", "MacroFeature", "SaveBodies",
      };
      copied.Remove("NetBlend");   // a blend the user clicked is modelling, not a copy
      var found = new List<string>();
      foreach (var f in Tree.All(doc))
      {
        // A feature whose type cannot be read is treated as having no type, so it is not counted
        // as copied.
        var t = ""; try { t = f.GetTypeName2() ?? ""; } catch { }
        if (copied.Contains(t) || t.StartsWith("MBimport", StringComparison.OrdinalIgnoreCase))
        {
          // Suppressed copies are skipped. If suppression cannot be read, the feature is still
          // listed.
          try { if (f.IsSuppressed()) continue; } catch { }
          found.Add(f.Name + " (" + t + ")");
        }
      }
      return found;
    }

    static int CountFeatures(ModelDoc2 doc)
    {
      return Tree.All(doc).Count(f =>
      {
        try
        {
          var t = f.GetTypeName2() ?? "";
          // Only features that own faces count. Folders and sketches are left out.
          return f.GetFaceCount() > 0 && t != "FtrFolder" && t != "ProfileFeature";
        }
        catch { return false; }
      });
    }

    sealed class FaceRow { public Face2 Face; public double[] Box; public int Type; public List<double[]> All;
      public List<double[]> Points = new List<double[]>(); }

    /// <summary>Every face of a set of bodies with what the comparison needs: its surface,
    /// its box in mm, and points that lie on the face. The points are a filter only - the
    /// decision is always a closest point SOLIDWORKS itself computes on the real face.</summary>
    static List<FaceRow> Read(List<Body2> bodies, Stopwatch watch, TimeSpan limit)
    {
      var rows = new List<FaceRow>();
      foreach (var face in bodies.SelectMany(b => (b.GetFaces() as object[] ?? new object[0]).OfType<Face2>()))
      {
        if (watch.Elapsed > limit) return null;              // the caller names the limit and the way out
        if (rows.Count % 200 == 199) Thread.Sleep(5);
        var row = new FaceRow { Face = face, Box = U.Arr(face.GetBox())?.Select(v => v * 1000.0).ToArray() };
        try { row.Type = ((Surface)face.GetSurface()).Identity(); } catch { }
        var raw = face.GetTessTriangles(true) as float[];
        if (raw != null && raw.Length >= 9)
        {
          // Triangle data is three vertices of three floats each, so 9 floats is one triangle. 18
          // floats give 6 points.
          var all = Enumerable.Range(0, raw.Length / 3).Select(k => new[] { raw[3 * k] * 1000.0, raw[3 * k + 1] * 1000.0, raw[3 * k + 2] * 1000.0 }).ToList();
          row.Points = RecreateMath.Sample(all, 12);
          // Tessellation vertices of curved faces are moved onto the real surface. Planar vertices
          // already lie on it.
          if (row.Type != Plane)
            row.Points = row.Points.Select(p => { var c = U.Arr(face.GetClosestPointOn(p[0] / 1000, p[1] / 1000, p[2] / 1000));
              return c == null || c.Length < 3 ? p : new[] { c[0] * 1000, c[1] * 1000, c[2] * 1000 }; }).ToList();
          if (row.Type == Cylinder) row.All = all;
          // Planes get the centroids of up to two triangles, points inside the face and not only
          // on its edges. Triangle k starts at float 9k.
          if (row.Type == Plane) for (int k = 0; k < Math.Min(2, raw.Length / 9); k++)
            row.Points.Add(Enumerable.Range(0, 3).Select(c => (raw[9 * k + c] + raw[9 * k + 3 + c] + raw[9 * k + 6 + c]) / 3.0 * 1000.0).ToArray());
        }
        rows.Add(row);
      }
      return rows;
    }

    /// <summary>Cylindrical features - holes and bosses - with where they start and end;
    /// flat levels - with the area they cover. Coaxial faces with the same radius are one
    /// feature (a bore's cylinder and its two annular faces); a step adds its own cylinder.</summary>
    static List<RecreateMath.ReferenceFeature> Features(List<FaceRow> rows, ModelDoc2 doc)
    {
      var found = new List<RecreateMath.ReferenceFeature>();

      // cylinders: the axis line in 1E-03-rounded form and where the feature starts and ends
      var cyls = new List<(string Key, double[] At, double[] Dir, double Size, bool Hole, double From, double To, List<double> Angles)>();
      foreach (var r in rows.Where(x => x.Type == Cylinder && x.All != null))
      {
        var p = U.Arr(((Surface)r.Face.GetSurface()).CylinderParams);
        if (p == null || p.Length < 7) continue;
        var concave = FaceSense.Concave(r.Face);
        if (concave == null) continue;              // nothing says which way round - not proven, not claimed
        var hole = concave.Value;
        var dir = RecreateMath.SignFree(new[] { p[3], p[4], p[5] });
        // the axis inside its own feature: the point away along the axis does not name the
        // feature - a tube whose ends are 5 mm apart and a through hole 5 mm longer would
        // then be one feature on one part and two on the other
        var at = new[] { p[0] * 1000, p[1] * 1000, p[2] * 1000 };
        // With a unit axis along Z through (3, 4, 7), along is 7 and onAxis is (3, 4, 0). The
        // point used for the key is the axis's foot nearest the origin, so every cylinder on one
        // axis gives the same key wherever its surface data puts the axis point.
        var along = at[0] * dir[0] + at[1] * dir[1] + at[2] * dir[2];
        var onAxis = Enumerable.Range(0, 3).Select(k => at[k] - along * dir[k]).ToArray();
        // The helper direction must not be nearly parallel to the axis, or the cross product would
        // be close to zero. a and b then span the plane across the axis, and the angles below are
        // measured in it.
        var u = Math.Abs(dir[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
        var a = Unit(Cross(dir, u)); var b = Cross(dir, a);
        var from = double.MaxValue; var to = double.MinValue; var angles = new List<double>();
        foreach (var q in r.All)
        {
          var w = new[] { q[0] - onAxis[0], q[1] - onAxis[1], q[2] - onAxis[2] };
          var atAlong = Dot(w, dir); from = Math.Min(from, atAlong); to = Math.Max(to, atAlong);
          // Atan2 gives angles from -180 to 180 degrees. They are rounded to 3 decimals so that
          // matching tessellation vertices give equal numbers.
          angles.Add(Math.Round(Math.Atan2(Dot(w, b), Dot(w, a)) * 180 / Math.PI, 3));
        }
        // The key is hole or boss, radius in mm, axis direction and axis foot. A radius of 0.0025
        // m gives "2.5000" here, and the Size below (p[6] * 2000) gives a diameter of 5 mm. The
        // Replace calls turn a negative zero into zero so that tiny values on either side of 0
        // share one key.
        var key = string.Format(CultureInfo.InvariantCulture, "{0}|{1:0.0000}|{2:0.0000},{3:0.0000},{4:0.0000}|{5:0.000},{6:0.000},{7:0.000}",
          hole, p[6] * 1000, dir[0], dir[1], dir[2], onAxis[0], onAxis[1], Math.Round(onAxis[2], 3) + 0).Replace("-0.0000", "0.0000").Replace("-0.000,", "0.000,");
        cyls.Add((key, onAxis, dir, p[6] * 2000, hole, from, to, angles));
      }
      foreach (var g in cyls.GroupBy(x => x.Key))
      {
        var parts = cyls.Where(x => x.Key == g.Key).OrderBy(x => x.From).ToList();
        // coaxial runs that overlap or touch are one feature (a bore's cylinder and rings);
        // separate runs with the same size are separate features (two holes one above another)
        for (int i = 0; i < parts.Count; )
        {
          var from = parts[i].From; var to = parts[i].To; var angles = new List<double>(parts[i].Angles);
          // Runs whose start is at most 0.001 mm past the current end are merged. For example,
          // 0..5 and 5.0005..9 become one feature from 0 to 9.
          int j = i + 1; for (; j < parts.Count && parts[j].From <= to + 0.001; j++) { to = Math.Max(to, parts[j].To); angles.AddRange(parts[j].Angles); }
          if (RecreateMath.AllRound(angles))
            found.Add(new RecreateMath.ReferenceFeature { Kind = parts[i].Hole ? "hole" : "boss", Size = parts[i].Size, At = parts[i].At, Dir = parts[i].Dir, From = from, To = to });
          i = j;
        }
      }

      // flat levels: where the material is, on each axis, and the area it covers - so a
      // face that moved sideways (area changes at the same place) cannot pass as unchanged
      var flats = new Dictionary<string, RecreateMath.ReferenceFeature>();
      foreach (var r in rows.Where(x => x.Type == Plane))
      {
        var n = U.Arr(r.Face.Normal);
        if (n == null || r.Points.Count == 0) continue;
        // FirstOrDefault returns 0 when no component matches, so the next line checks the chosen
        // axis again.
        var axis = Enumerable.Range(0, 3).FirstOrDefault(k => Math.Abs(Math.Abs(n[k]) - 1) < 1e-07);
        if (Math.Abs(Math.Abs(n[axis]) - 1) >= 1e-07) continue;   // not an axis-aligned level
        var dir = new double[3]; dir[axis] = Math.Sign(n[axis]);
        // The level is keyed by axis, facing sign and position rounded to 0.001 mm.
        // Opposite-facing faces at one height stay separate. Adding 0 turns a rounded negative
        // zero into positive zero so both sides of 0 share one key.
        var pos = r.Points[0][axis]; var key = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.000}", axis, dir[axis], Math.Round(pos, 3) + 0);
        RecreateMath.ReferenceFeature f;
        if (!flats.TryGetValue(key, out f)) flats[key] = f = new RecreateMath.ReferenceFeature { Kind = "level", Dir = dir, From = pos, To = pos };
        // GetArea is in square metres, so 1e6 converts it to mm2. Faces with the same key add up
        // to one level.
        f.Size += r.Face.GetArea() * 1e6;
      }
      found.AddRange(flats.Values);

      // threads: the cosmetic thread lives on a seam edge, which the face reading misses,
      // so it is asked per feature - the size text carries what a reviewer compares
      foreach (var f in Tree.All(doc))
      {
        CosmeticThreadFeatureData d = null;
        try { if (f.IsSuppressed()) continue; d = f.GetDefinition() as CosmeticThreadFeatureData; } catch { }
        if (d == null) continue;
        var item = new RecreateMath.ReferenceFeature { Kind = "thread" };
        try { item.Text = d.Size ?? ""; } catch { }
        try { item.Size = U.Mm(d.Diameter); } catch { }
        try { item.To = U.Mm(d.BlindDepth); } catch { }   // the depth the thread is given
        found.Add(item);
      }
      return found;
    }

    static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
    static double[] Cross(double[] a, double[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }
    static double[] Unit(double[] a) { var m = Math.Sqrt(Dot(a, a)); return a.Select(x => x / m).ToArray(); }

    /// <summary>Rows of a body set that do not lie on the other body set: a row is off as soon
    /// as one of its sample points has no face of the other set within <paramref name="gap"/>.
    /// Each comes with how far off it is and the point that was measured.</summary>
    static List<(FaceRow Row, double Off, double[] Point)> Off(List<FaceRow> from, List<FaceRow> onto, double gap, Stopwatch watch, TimeSpan limit)
    {
      // one lookup table over the other body, not a pass over every face per row: the two
      // of a 60 000-face part are 3.6E+09 GetClosestPointOn calls otherwise
      const double Cell = 10;
      // The grid uses 10 mm cells. Floor sends negative values to the lower cell: -0.5 falls in
      // cell -1 and 0.5 in cell 0.
      string Key(int x, int y, int z) { return x + "|" + y + "|" + z; }
      int C(double v) { return (int)Math.Floor(v / Cell); }
      var index = new Dictionary<string, List<FaceRow>>();
      // Each face is filed under every cell that its box, grown by gap, touches. A point therefore
      // only has to look in its own cell.
      foreach (var r in onto.Where(x => x.Box != null))
        for (int x = C(r.Box[0] - gap); x <= C(r.Box[3] + gap); x++)
          for (int y = C(r.Box[1] - gap); y <= C(r.Box[4] + gap); y++)
            for (int z = C(r.Box[2] - gap); z <= C(r.Box[5] + gap); z++)
            {
              List<FaceRow> l; if (!index.TryGetValue(Key(x, y, z), out l)) index[Key(x, y, z)] = l = new List<FaceRow>();
              l.Add(r);
            }
      double Extent(FaceRow r) { return r.Box[3] - r.Box[0] + r.Box[4] - r.Box[1] + r.Box[5] - r.Box[2]; }

      // the candidate faces smallest first, by their own box: the SOLIDWORKS call is the
      // expensive one, and the first face within the gap ends the search for that point
      var off = new List<(FaceRow, double, double[])>();
      int counted = 0;
      foreach (var r in from)
      {
        if (watch.Elapsed > limit) return null;            // the caller names the limit and how to raise it
        if ((++counted) % 100 == 0) Thread.Sleep(5);
        // A face without sample points cannot be measured. It counts as off with NaN, shown as
        // "not measured".
        if (r.Points.Count == 0) { off.Add((r, double.NaN, null)); continue; }
        foreach (var p in r.Points)
        {
          double best = double.MaxValue;
          List<FaceRow> near;
          // An empty cell means no face of the other part is near. The row is off with distance
          // MaxValue, which Describe reports as "no face of the other part there".
          if (!index.TryGetValue(Key(C(p[0]), C(p[1]), C(p[2])), out near)) { off.Add((r, best, p)); break; }
          // Candidates are faces whose box, grown by gap, holds the point. They are tried smallest
          // first.
          foreach (var o in near.Where(x => Enumerable.Range(0, 3).All(k => p[k] >= x.Box[k] - gap && p[k] <= x.Box[k + 3] + gap)).OrderBy(Extent))
          {
            var c = U.Arr(o.Face.GetClosestPointOn(p[0] / 1000, p[1] / 1000, p[2] / 1000));
            if (c != null && c.Length >= 3)
            {
              best = Math.Min(best, Math.Sqrt(Enumerable.Range(0, 3).Sum(k => (c[k] * 1000 - p[k]) * (c[k] * 1000 - p[k]))));
              if (best <= gap) break;
            }
          }
          // The first point that misses ends the row, so each row appears at most once, with that
          // point.
          if (best > gap) { off.Add((r, best, p)); break; }   // this point lies on no face of the other part
        }
      }
      return off;
    }

    static System.Collections.Generic.Dictionary<string, object> Describe(System.ValueTuple<FaceRow, double, double[]> x) { return new Dictionary<string, object>
    {
      { "kind", x.Item1.Type == Plane ? "plane" : x.Item1.Type == Cylinder ? "cylinder" : x.Item1.Type == (int)swSurfaceTypes_e.CONE_TYPE ? "cone" : x.Item1.Type == (int)swSurfaceTypes_e.SPHERE_TYPE ? "sphere" : x.Item1.Type == (int)swSurfaceTypes_e.TORUS_TYPE ? "torus" : "free-form" },
      { "box_mm", x.Item1.Box == null ? null : x.Item1.Box.Select(v => U.R(v, 3)).ToArray() },
      { "at_mm", x.Item3 == null ? null : x.Item3.Select(v => U.R(v, 4)).ToArray() },
      { "off_mm", double.IsNaN(x.Item2) ? (object)"not measured" : x.Item2 == double.MaxValue ? (object)"no face of the other part there" : U.R(x.Item2, 5) },
    }; }

    /// <summary>Material left after subtracting the other bodies one at a time, in mm cubed. null when
    /// SOLIDWORKS does not calculate the subtraction at all (and the reason comes with it).</summary>
    static double? Left(List<Body2> of, List<Body2> minus, out string why)
    {
      why = null; double total = 0;
      foreach (var m in of)
      {
        // Only copies are cut, so the bodies of the open parts stay unchanged.
        var parts = new List<Body2> { ((Body2)m.Copy()) };
        foreach (var c in minus)
        {
          var kept = new List<Body2>();
          foreach (var b in parts)
          {
            if (b == null) { why = "a body could not be copied"; return null; }
            // The copy is taken before the cut so that it can be kept whole when the cut reports
            // the tool did not touch the body.
            var untouched = (Body2)b.Copy();
            int error; object[] leftOver;
            // The tool body is a fresh copy on every cut.
            try { leftOver = b.Operations2((int)swBodyOperationType_e.SWBODYCUT, (Body2)c.Copy(), out error) as object[]; }
            catch (COMException e) { why = "SOLIDWORKS failed (" + e.Message + ")"; return null; }
            if (error == NothingLeft) continue;                                             // swallowed completely
            if (error == Untouched || error == UntouchedToo) { kept.Add(untouched); continue; } // did not touch it
            if (error != (int)swBodyOperationError_e.swBodyOperationNoError)
            { why = "SOLIDWORKS answered " + ((swBodyOperationError_e)error).ToString(); return null; }
            kept.AddRange((leftOver ?? new object[0]).OfType<Body2>());
          }
          parts = kept;
          // Once nothing remains of this body, the remaining bodies are not cut from it.
          if (parts.Count == 0) break;
        }
        // A cut can leave several pieces, and all of them count toward the volume left.
        total += parts.Sum(Recreate.VolumeMm3);
      }
      return total;
    }
  }
}
