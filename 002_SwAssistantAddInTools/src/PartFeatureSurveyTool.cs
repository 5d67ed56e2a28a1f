/*
 * Surveys one solid body of a part from its faces alone and returns a data summary of holes,
 * counterbores, bosses and pin fields, flat levels, drafted walls, parting line, fillets,
 * extremes, openings, wall steps, recesses, a turned axis and drawing hints. Execute resolves the
 * document, where a drawing stands for its first part view, and answers from a small static cache
 * when the document stamp, body and limit repeat. Otherwise ExecuteOnce reads each face once
 * through Read into SurveyFace records, with redraw off and the command-in-progress flag set.
 * Every later result is derived from that list in memory, with Ids turning faces, edges and
 * vertices into entity ids until its Done call in the closing finally. Timing goes through P into
 * a thread-static table that exists only while a call runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Survey a part's *features* straight from its geometry, without the
    /// feature tree: holes grouped by size and direction (and whether a thread
    /// suggests itself), tool cones and their drafts, bosses and studs, parting
    /// planes, fillets, and dominant colours. The model never has to be
    /// rebuilt: a STEP import has no tree at all.
    /// </summary>
    internal sealed class PartFeatureSurveyTool : ReadTool
    {
        // Profile seam: _prof[call] = (totalMs, count). Written by the
        // worker, read on it once at the end of each call - no cross-thread use.
        [ThreadStatic] private static Dictionary<string, (long ms, int n)> _prof;

        // Extracting every face along with area, extent and a tessellation is
        // the expensive part and never changes between identical calls on an
        // unchanged document: cache the answer, keyed by the document state
        // plus the arguments that shape it.
        private static readonly Dictionary<string, List<string>> _cache =
            new Dictionary<string, List<string>>();

        public override string Name { get { return "part_feature_survey"; } }

        public override string Description
        {
            get
            {
                return "Survey the features of a PART from its geometry (works on imported bodies "
                     + "without a feature tree): holes grouped by size and direction with the "
                     + "thread (tap drill) or clearance size they suggest and their depth, "
                     + "counterbores, bosses/pins, pin-fin fields (count, size, pitch), flat "
                     + "levels per direction (height and area - pads, seats, floors), drafted "
                     + "walls (cast) with their draft angle, fillet radii, grooves and pockets "
                     + "cut into flat faces (depth, width, length), and face colours (often one "
                     + "colour marks the machined faces). Use it before planning a drawing: it "
                     + "tells which features exist, which surfaces are machined, and how many "
                     + "dimensions each side needs - and so how many sheets.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    S.P("document", S.Str("Optional title or path of another OPEN part (default: the active document).")),
                    S.P("body", S.Str("Body name (default: the largest solid body).")),
                    S.P("limit", S.Int("Read only the first N faces (tests).")));
            }
        }

        /// <summary>Tight XYZ box of the body from its extreme points; null
        /// when a point cannot be read.</summary>
        internal static double[] TightBox(Body2 body)
            {
                // The box is laid out as min X, Y, Z then max X, Y, Z. Each axis is probed twice,
                // toward minus and plus, and only that axis's coordinate of the extreme point is
                // kept. For example, ax 1 with dir -1 asks for the lowest point along Y and stores
                // its y in slot 1.
                var box = new double[6];
                for (int ax = 0; ax < 3; ax++)
                    foreach (double dir in new double[] { -1.0, 1.0 })
                    {
                        var d = new double[3]; d[ax] = dir;
                        double x, y, z;
                        if (!body.GetExtremePoint(d[0], d[1], d[2], out x, out y, out z)) return null;
                        // Of the three returned coordinates only the probed axis's one belongs in
                        // this slot; the other two are discarded.
                        if (dir < 0) box[ax] = new[] { x, y, z }[ax];
                        else box[ax + 3] = new[] { x, y, z }[ax];
                    }
                return box;
            }

        /// <summary>
        /// Runs the call directly when profiling is off. Otherwise it adds the elapsed milliseconds
        /// and one call to the label's running pair; TryGetValue leaves (0, 0) for a new label. The
        /// finally records the time even when the call throws, and the exception still reaches the
        /// caller.
        /// </summary>
        private static T P<T>(string what, Func<T> call)
        {
            if (_prof == null) return call();
            var sw = Stopwatch.StartNew();
            try { return call(); }
            finally
            {
                (long ms, int n) cur;
                _prof.TryGetValue(what, out cur);
                _prof[what] = (cur.ms + sw.ElapsedMilliseconds, cur.n + 1);
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var doc = Props.DocByTitleOrActive(ctx, a);
            // A drawing names no part of its own, and a part's faces are all a
            // drawing's views have - so a drawing answers with its first view's
            // part.
            var dwg = doc as DrawingDoc;
            // A drawing is swapped for the first view whose referenced document is a part. With no
            // such view the drawing itself goes on, and ExecuteOnce rejects it.
            if (dwg != null)
            {
                doc = Dwg.AllViews(dwg).Select(v => v.ReferencedDocument)
                    .FirstOrDefault(m => m as PartDoc != null) ?? doc;
            }

            // Identical call on an unchanged document: answer from the cache.
            string key = null;
            // The key joins the document stamp, the body name (empty when absent) and the limit.
            // If building it throws, the key stays null and this call neither reads nor writes the
            // cache.
            try { key = ModelContextTool.Stamp(doc) + "|" + a.Str("body", null) + "|" + a.Int("limit", int.MaxValue); }
            catch { }
            lock (_cache)
            {
                List<string> hit;
                // A hit rebuilds a result from the stored text items only, so it repeats the
                // earlier answer without touching the model.
                if (key != null && _cache.TryGetValue(key, out hit))
                {
                    var cached = new ToolResult();
                    foreach (string t in hit) cached.AddText(t);
                    return cached;
                }
            }
            var fresh = ExecuteOnce(ctx, a, doc);
            // Error results are never stored, so a failed survey is retried on the next identical
            // call.
            if (key != null && !fresh.IsError)
            {
                lock (_cache)
                {
                    // The whole cache is dropped once it holds more than 8 entries. It therefore
                    // never holds more than 9, and after a clear it restarts with the new entry.
                    if (_cache.Count > 8) _cache.Clear();
                    // Only the content items typed text are kept, the same items the hit path
                    // replays.
                    _cache[key] = fresh.Content.Where(c => Equals(c["type"], "text"))
                        .Select(c => (string)c["text"]).ToList();
                }
            }
            return fresh;
        }

        private ToolResult ExecuteOnce(ToolContext ctx, Args a, ModelDoc2 doc)
        {
            var part = doc as PartDoc;
            // A drawing without a part view, or any other non-part document, stops here with the
            // message shown to the caller.
            if (part == null) { throw new ToolException("part_feature_survey reads a part: open or name a part."); }

            var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                .OfType<Body2>().ToList();
            if (bodies.Count == 0) { throw new ToolException("The part has no solid body."); }
            var wanted = a.Str("body", null);
            // With no body named, the body with the most faces is surveyed. A named body is
            // matched case-insensitively, and an unknown name throws.
            var body = wanted == null
                ? bodies.OrderByDescending(b => b.GetFaceCount()).First()
                : bodies.FirstOrDefault(b => string.Equals(b.Name, wanted, StringComparison.OrdinalIgnoreCase))
                  ?? throw new ToolException("No body '" + wanted + "'.");

            // The tight box from the extreme points; the body box as a fallback.
            var box = TightBox(body) ?? U.Arr(body.GetBodyBox());
            var faces = new List<SurveyFace>();
            bool partial = false;
            // The profile table is created only when StepClock is enabled. Being thread-static, it
            // belongs to this worker thread, and P writes to it for every face read below.
            _prof = StepClock.Enabled ? new Dictionary<string, (long, int)>() : null;
            int limit = a.Int("limit", int.MaxValue);
            // No redraw for the whole walk.
            var mv = doc.ActiveView as ModelView;
            bool wasRun = false;
            // The previous flag is saved so the finally can put it back. Each COM call is wrapped
            // on its own so a refusal does not stop the survey.
            try { wasRun = ctx.App.CommandInProgress; ctx.App.CommandInProgress = true; } catch { }
            try { if (mv != null) mv.EnableGraphicsUpdate = false; } catch { }
            try
            {
                var sw = Stopwatch.StartNew();
                var faceObjs = body.GetFaces() as object[] ?? new object[0];
                if (_prof != null) _prof["GetFaces"] = (sw.ElapsedMilliseconds, 1);
                foreach (var f in faceObjs.OfType<Face2>())
                {
                    // Stops at the work budget or once limit faces are read. The result then
                    // reports partial as true, and every later count covers only the faces read.
                    if (WorkBudget.Expired || faces.Count >= limit) { partial = true; break; }
                    // A face whose read throws is left out of the list, so it is missing from
                    // every group below.
                    try { faces.Add(Read(f)); } catch { }
                }
            }
            finally
            {
                // Graphics updates come back on before the flag is restored, and both run even
                // when the face walk throws.
                try { if (mv != null) mv.EnableGraphicsUpdate = true; } catch { }
                try { ctx.App.CommandInProgress = wasRun; } catch { }
            }
            // The timings are copied into plain objects and the table is cleared, so nothing
            // outside this walk is timed into it.
            var profile = _prof == null ? null : _prof.ToDictionary(kv => kv.Key, kv => (object)new { ms = kv.Value.ms, calls = kv.Value.n });
            _prof = null;

            // Dominant colours: a colour shared by most faces is the material;
            // a minority colour marks the machined surfaces.
            var colours = faces.GroupBy(f => f.Colour)
                .Select(g => new { colour = g.Key, faces = g.Count(), area_mm2 = Math.Round(g.Sum(x => x.Area) * 1e6) })
                .OrderByDescending(c => c.area_mm2).ToList();
            // With no faces read, the body colour is null and no face counts as machined.
            string bodyColour = colours.FirstOrDefault()?.colour;

            // The drilled / bored surfaces: concave revolution faces grouped
            // per axis and radius.
            bool colourMarksIt = colours.Count > 1;
            // A face counts as machined only when at least two colours exist, its colour is not
            // the largest-area one, and it has a colour of its own.
            Func<SurveyFace, bool> machinedFace = x => colourMarksIt && x.Colour != bodyColour && x.Colour != "none";
            // Concave cylinders and cones are grouped by AxisKey (radius plus signed axis line),
            // so the pieces of one bore split by edges merge. Each group gets its largest and
            // smallest diameter, depth, direction and axis point from Revolution. Cones also get
            // their half angle in degrees as the draft, and a group is full when it spans a whole
            // turn or its sampled angles read as a full circle.
            var cmd = faces.Where(f => (f.Kind == "cylinder" || f.Kind == "cone") && f.Concave)
                .GroupBy(f => AxisKey(f))
                .Select(g => { var fs = g.ToList(); var f = fs[0]; var rev = Revolution(fs);
                    return new { f, all = fs,
                        d = Math.Round(U.Mm(rev.rmax * 2), 2), dmin = Math.Round(U.Mm(rev.rmin * 2), 2),
                        cone = f.Kind == "cone", draft = f.Kind == "cone" ? Math.Round(f.Half * 180.0 / Math.PI, 1) : 0.0,
                        depth = Math.Round(U.Mm(rev.depth), 2), dir = Dir(f.A), at = AxisPoint(f),
                        machined = fs.Any(machinedFace),
                        full = rev.whole || DrawingRules.Full(Coverage(fs)) }; })
                .ToList();
            // An axis with no full turn is cut into the silhouette, not a hole:
            // it is only counted.
            var bores = cmd.Where(h => h.full).ToList();
            // Partial concave arcs, such as rounded slots or notch ends, are reported only as this
            // count.
            int concaveRounds = cmd.Count - bores.Count;
            // Ids sets the command-in-progress flag again for the registration work below, and the
            // finally at the end restores it through Done.
            var ids = new Ids(ctx, doc);
            try
            {

            // Bores are grouped by rounded diameter and direction, ranked by group size and named
            // H1, H2 in that order. Depth is one number when every member shares it, else a min
            // and max pair. A ring (depth under 1 mm) is flagged, and only the first 8 positions
            // are listed.
            var holes = bores.GroupBy(h => (d: h.d, dir: h.dir))
                .OrderByDescending(g => g.Count())
                .Select((g, gi) => new Dictionary<string, object>
                {
                    ["group"] = "H" + (gi + 1),
                    ["diameter_mm"] = g.Key.d, ["direction"] = g.Key.dir,
                    ["count"] = g.Count(),
                    ["suggests"] = (object)(g.First().cone
                        ? "cast (cored) hole, draft " + g.First().draft + "° (Ø" + g.First().dmin + " at the small end)"
                        : Suggest(g.Key.d)),
                    ["depth_mm"] = g.Min(x => x.depth) == g.Max(x => x.depth)
                        ? (object)g.First().depth : new[] { g.Min(x => x.depth), g.Max(x => x.depth) },
                    ["machined"] = g.Count(x => x.machined),
                    ["ring"] = g.Max(x => x.depth) < 1 ? (object)true : null,
                    ["at_mm"] = g.Take(8).Select(x => x.at).ToList(),
                    // Per-instance geometry and real entities, for the first groups.
                    ["members"] = gi < 25
                        ? g.Take(60).Select(x => (object)new
                        {
                            // The registered edge is the circle among the group's edges whose
                            // radius lies nearest half the reported diameter.
                            edge = ids.Opening(x.all.Select(y => y.Face), x.d / 2),
                            face = ids.Face(x.f.Face),
                            at_mm = x.at, depth_mm = x.depth, machined = x.machined
                        }).ToList() : null,
                })
                .ToList();
            // Coaxial bores of different sizes on one axis: counterbores.
            var counterbores = bores.GroupBy(h => LineKey(h.f))
                .Where(g => g.Select(x => x.d).Distinct().Count() > 1)
                .Select(g => string.Join(" / ", g.Select(x => "Ø" + x.d).Distinct().OrderBy(x => x)))
                .GroupBy(x => x)
                .Select(g => new { diameters = g.Key, count = g.Count() })
                .ToList();

            // Convex revolution faces that read as a diameter: bosses and pins.
            var rounds = faces.Where(f => (f.Kind == "cylinder" || f.Kind == "cone") && !f.Concave)
                .GroupBy(f => AxisKey(f))
                .Select(g =>
                {
                    var fs = g.ToList();
                    bool whole = Revolution(fs).whole;
                    return (face: fs[0], arc: whole ? 360.0 : Coverage(fs), whole: whole);
                })
                .Where(x => x.whole || DrawingRules.ReadsAsDiameter(x.arc))
                .ToList();
            var studs = rounds.Select(x => x.face).ToList();
            // Keys are the first face of each kept group, the same objects that make up studs, so
            // every lookup below finds its arc.
            var arcOf = rounds.ToDictionary(x => x.face, x => x.arc);
            // Rows group by diameter rounded to 0.1 mm, signed direction and kind. Count is the
            // number of distinct axis lines, so groups on one line whose radii differ only in the
            // 0.01 mm rounding count once. Draft is the mean cone half angle in degrees, pitch the
            // median nearest spacing of the axes, and arc the smallest coverage in the row.
            var bossRows = studs.GroupBy(f => (d: Math.Round(U.Mm(f.R * 2), 1), dir: Dir(f.A), kind: f.Kind))
                .Select(g => new
                {
                    d = g.Key.d, dir = g.Key.dir, kind = g.Key.kind,
                    count = g.Select(LineKey).Distinct().Count(),
                    draft = g.Key.kind == "cone" ? Math.Round(g.Average(x => x.Half) * 180.0 / Math.PI, 2) : 0.0,
                    pitch = Pitch(g.Select(AxisPoint).ToList()),
                    arc = Math.Round(g.Min(x => arcOf[x])),
                })
                .OrderByDescending(x => x.count).ToList();
            // A co-diameter run of a dozen or more is a pin-fin field.
            var pinFields = bossRows.Where(s => s.count >= 12)
                .Select(s => new Dictionary<string, object>
                {
                    ["pins"] = s.count, ["diameter_mm"] = s.d, ["direction"] = s.dir,
                    ["kind"] = s.kind, ["draft_deg"] = s.draft, ["pitch_mm"] = s.pitch
                }).ToList();
            // Rows under twelve with a diameter of at least 1 mm become bosses, capped at 20. The
            // arc is given only when under 350°. The callout prefixes a count above one, so 4 pins
            // of 8 mm read "4X Ø8" and a single 6.35 mm one reads "Ø6.35".
            var bosses = bossRows.Where(s => s.count < 12 && s.d >= 1.0)
                .Take(20).Select(s => new Dictionary<string, object>
                {
                    ["diameter_mm"] = s.d, ["direction"] = s.dir, ["count"] = s.count,
                    ["kind"] = s.kind,
                    ["arc_deg"] = s.arc < 350 ? (object)s.arc : null,
                    ["callout"] = (s.count > 1 ? s.count + "X " : "") + "Ø" + s.d.ToString("0.##", CultureInfo.InvariantCulture)
                }).ToList();
            foreach (var boss in bosses)
            {
                // The rows keep no face, so a matching stud is found again with the same rounding,
                // direction and kind used to group it. That stud supplies a face, a circle edge
                // and a position.
                var m = studs.FirstOrDefault(f => Math.Round(U.Mm(f.R * 2), 1) == (double)boss["diameter_mm"]
                    && Dir(f.A) == (string)boss["direction"] && f.Kind == (string)boss["kind"]);
                if (m == null) continue;
                boss["face"] = ids.Face(m.Face);
                boss["edge"] = ids.Opening(new[] { m.Face }, (double)boss["diameter_mm"] / 2);
                boss["at_mm"] = AxisPoint(m);
            }
            // Flat levels per direction. Outward normals are listed apart per
            // sign, so a mating face is never mistaken for a raised pad.
            var planes = faces.Where(f => f.Kind == "plane").ToList();
            // Axis-aligned planes are grouped per signed direction and height rounded to 0.05 mm.
            // D of 0.01234 m gives 12.34 mm, times 20 is 246.8, rounded to 247, so the height is
            // 12.35. Opposite directions never share a level.
            var levelGroups = planes.Where(p => Dir(p.N) != "oblique")
                .GroupBy(p => (dir: Dir(p.N), height: Math.Round(U.Mm(p.D) * 20) / 20)).ToList();
            var levels = levelGroups
                .Select(g => new
                {
                    dir = g.Key.dir,
                    height_mm = g.Key.height,
                    faces = g.Count(),
                    area_mm2 = Math.Round(g.Sum(f => f.Area) * 1e6),
                    machined = g.Any(machinedFace),
                    largest = g.OrderByDescending(f => f.Area).First(),
                })
                .OrderByDescending(l => l.area_mm2).ToList();
            // Oblique planes a few degrees off an axis: drafted walls.
            var drafts = planes.Where(p => Dir(p.N) == "oblique")
                .Select(p => Math.Round(Math.Min(Ang(p.N, new[] { 0.0, 0, 1 }), Math.Min(Ang(p.N, new[] { 1.0, 0, 0 }), Ang(p.N, new[] { 0.0, 1, 0 }))), 1))
                .Where(x => x > 0.2 && x < 8)
                .GroupBy(x => x)
                .OrderByDescending(g => g.Count())
                .Take(6)
                .Select(g => new { draft_deg = g.Key, faces = g.Count() })
                .ToList();
            var partingLine = PartingLine(planes, box);
            // Axes that carry a whole diameter are no fillets.
            var wholeAxes = new HashSet<string>(faces.Where(f => f.Kind == "cylinder")
                .GroupBy(f => AxisKey(f))
                .Where(g => Revolution(g.ToList()).whole || DrawingRules.ReadsAsDiameter(Coverage(g.ToList())))
                .Select(g => g.Key));
            // Fillets are tori, plus cylinders of radius up to 5 mm whose area stays under
            // 0.6·π·R·length (about 108° of arc). For R 2 mm and length 10 mm the limit is about
            // 37.7 mm²: a quarter round of 31.4 mm² passes and a full 125.7 mm² stud does not.
            // Groups are by radius to 0.01 mm, top 10.
            var fillets = faces.Where(f => f.Kind == "torus"
                    || (f.Kind == "cylinder" && f.R <= 0.005
                        && f.Area < Math.PI * f.R * Ext(f) * 0.6   // a quarter round, not a full stud
                        && !wholeAxes.Contains(AxisKey(f))))
                .GroupBy(f => Math.Round(U.Mm(f.R), 2))
                .OrderByDescending(g => g.Count())
                .Take(10)
                .Select(g => new { radius_mm = g.Key, faces = g.Count(), members = g.Take(12).Select(x => ids.Face(x.Face)).ToList() })
                .ToList();
            int machinedFaces = faces.Count(machinedFace);
            // Machined levels are gathered per direction so each machined side gets its own hint,
            // largest area first.
            var machinedSides = levels.Where(l => l.machined).GroupBy(l => l.dir)
                .Select(g => new { side = g.Key, machined_levels = g.Count(), area_mm2 = g.Sum(x => x.area_mm2) })
                .OrderByDescending(x => x.area_mm2).ToList();

            var hints = new List<string>();
            // The second colour in area order is named as the machined colour, and the face count
            // covers every minority colour.
            if (colours.Count > 1)
                hints.Add(string.Format("{0} faces carry another colour than the body ({1}): treat them as the machined surfaces (tight tolerances, roughness, datums); the rest as cast/moulded (general casting tolerance, draft).", machinedFaces, colours[1].colour));
            if (drafts.Count > 0)
                hints.Add("Drafted walls (" + string.Join(", ", drafts.Select(d => d.draft_deg + "°")) + "): a cast or moulded part - general tolerances per ISO 8062, the draft as a note, machining allowance on machined faces.");
            if (pinFields.Count > 0)
                hints.Add("Pin-fin field(s): dimension one pin (size, draft, tip) and the pattern (pitch, count, extent) once, on its own view or sheet.");
            if (bores.Count > 20)
                hints.Add(string.Format("{0} holes: a hole table (per size, from the datum origin) instead of a dimension per hole.", bores.Count));
            foreach (var ms in machinedSides)
                hints.Add(string.Format("Machined side {0}: {1} machined flat level(s) - one view/sheet for this side's machining (heights from datum A, flatness of pads).", ms.side, ms.machined_levels));
            // Rough weights: one per hole group and per machined level, four per pin field and two
            // per boss. 6 groups, 5 levels, 1 field and 3 bosses give 21, which plans 2-3 sheets.
            int dimensionGroups = holes.Count + levels.Count(l => l.machined) + pinFields.Count * 4 + bosses.Count * 2;
            hints.Add(string.Format("About {0}+ feature dimension groups: plan {1}.", dimensionGroups,
                dimensionGroups > 40 ? "3-5 sheets (general + one per machined side + sections/details)" : dimensionGroups > 15 ? "2-3 sheets" : "1 sheet"));

            // Each level's member faces, resolved once.
            var levelFaces = levelGroups.ToDictionary(g => (g.Key.dir, g.Key.height), g => g.ToList());
            // A run of a few small faces lists its members: the seat is one
            // thing to dimension, made of several pieces.
            var levelObjs = levels.OrderByDescending(l => l.machined).ThenByDescending(l => l.area_mm2).Take(40).Select(l =>
            {
                var members = levelFaces[(l.dir, l.height_mm)];
                // Between 3 and 60 faces averaging under 200 mm² mark a seat built from small
                // pieces. For example, 4 faces totalling 600 mm² average 150 and qualify.
                bool small = l.faces >= 3 && l.faces <= 60 && l.area_mm2 / l.faces < 200;
                return (object)new
                {
                    dir = l.dir, height_mm = l.height_mm, faces = l.faces,
                    area_mm2 = l.area_mm2, machined = l.machined,
                    face = l.machined || l.area_mm2 > 500 || small ? ids.Face(l.largest.Face) : null,
                    centre_mm = Centre(l.largest.Box),
                    members = !small ? null : members.Select(x => (object)new
                    {
                        face = ids.Face(x.Face), centre_mm = Centre(x.Box),
                        area_mm2 = Math.Round(x.Area * 1e6, 1),
                        sides = SideFaces(x.Face).Select(ids.Face).Where(s => s != null).Distinct().ToList()
                    }).ToList(),
                };
            }).ToList();

            // The entity at each end of the part along each axis.
            var ext = new Dictionary<string, object>();
            // For each axis the two box ends are looked up, and the axis is reported only when
            // both ends resolve to an entity.
            for (int ax = 0; ax < 3; ax++)
            {
                var each = new Dictionary<string, object>();
                foreach (bool max in new[] { false, true })
                {
                    double end = max ? box[ax + 3] : box[ax];
                    // Candidate faces are those whose own box reaches the end within 0.01 mm; only
                    // the first six are searched for the extreme edge or vertex.
                    var fs = faces.Where(f => max ? f.Box[ax + 3] >= end - 1e-5 : f.Box[ax] <= end + 1e-5).Take(6).ToList();
                    var r = ids.Extreme(fs.Select(f => f.Face), ax, max);
                    if (r.entity != null) each[max ? "max" : "min"] = new { entity = r.entity, arc = r.arc, at_mm = Math.Round(U.Mm(r.value), 2) };
                }
                if (each.Count == 2)
                {
                    each["size_mm"] = Math.Round(U.Mm(box[ax + 3] - box[ax]), 2);
                    ext[new[] { "X", "Y", "Z" }[ax]] = each;
                }
            }
            // Per signed direction the outermost plane is the one with the largest offset along
            // its normal, the larger area winning a tie. The reported position undoes the sign: a
            // -X face at x = -20 mm has D = +0.020 m and is given as -20.
            var extremes = new[] { "+X", "-X", "+Y", "-Y", "+Z", "-Z" }
                .Select(d => new { d, f = planes.Where(p => Dir(p.N) == d).OrderByDescending(p => p.D).ThenByDescending(p => p.Area).FirstOrDefault() })
                .Where(x => x.f != null)
                .ToDictionary(x => x.d, x => (object)new
                {
                    face = ids.Face(x.f.Face), at_mm = Math.Round(U.Mm(x.f.D) * (x.d[0] == '+' ? 1 : -1), 2),
                    centre_mm = Centre(x.f.Box)
                });

            // Openings through the outermost wall of each side: inner loops
            // that are not round holes and do not span the whole wall, with
            // the plane faces that bound them named per side.
            var openings = new List<object>();
            // Each side's wall is its outermost plane, as in the extremes, and only its inner
            // loops are examined. The list stops growing at 20 openings.
            foreach (var side in new[] { "+X", "-X", "+Y", "-Y", "+Z", "-Z" })
            {
                var wall = planes.Where(p => Dir(p.N) == side).OrderByDescending(p => p.D).ThenByDescending(p => p.Area).FirstOrDefault();
                if (wall == null || openings.Count >= 20) continue;
                // The side text is a sign plus an axis letter, so its second character gives the
                // wall's normal axis.
                int normalAxis = "XYZ".IndexOf(side[1]);
                string wallFace = ids.Face(wall.Face);
                foreach (var l in (wall.Face.GetLoops() as object[] ?? new object[0]).OfType<Loop2>())
                {
                    try
                    {
                        if (l.IsOuter()) continue;
                        var ll = (l.GetEdges() as object[] ?? new object[0]).OfType<Edge>().ToList();
                        // A loop made only of circles is a round hole, already covered by the hole
                        // groups.
                        if (ll.Count == 0 || ll.All(e => e.GetCurve() is Curve cc && cc.IsCircle())) continue;
                        var pts = new List<double[]>();
                        foreach (var e in ll)
                        {
                            // The first six curve values are taken as the edge's start and end
                            // points. The loop box therefore spans only edge end points.
                            var cp = U.Arr(e.GetCurveParams2());
                            if (cp == null || cp.Length < 6) continue;
                            pts.Add(new[] { cp[0], cp[1], cp[2] });
                            pts.Add(new[] { cp[3], cp[4], cp[5] });
                        }

                        if (pts.Count == 0) continue;
                        var lo = new[] { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Min(p => p[2]) };
                        var hi = new[] { pts.Max(p => p[0]), pts.Max(p => p[1]), pts.Max(p => p[2]) };
                        // A loop spanning most of the wall in both directions is
                        // its outline, not an opening in it.
                        if (new[] { 0, 1, 2 }.Where(ax => ax != normalAxis).All(ax => hi[ax] - lo[ax] >= 0.8 * (wall.Box[ax + 3] - wall.Box[ax])))
                            continue;
                        // Each neighbouring plane other than the wall whose normal lies within
                        // about 26° of an in-plane axis is named by the loop box side its centre
                        // is nearer, such as X_min or Y_max. The first face found for a key keeps
                        // it.
                        var named = new Dictionary<string, object>();
                        foreach (var e in ll)
                        foreach (var o in (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                        {
                            var on = ids.Face(o); if (on == null || on == wallFace) continue;
                            var us = o.GetSurface() as Surface; if (us == null || !us.IsPlane()) continue;
                            var n = U.Arr(o.Normal); var b = U.Arr(o.GetBox());
                            if (n == null || b == null || b.Length < 6) continue;
                            for (int ax = 0; ax < 3; ax++) if (ax != normalAxis && Math.Abs(n[ax]) >= 0.9)
                            {
                                double c = (b[ax] + b[ax + 3]) / 2; string key = "XYZ"[ax] + (Math.Abs(c - lo[ax]) <= Math.Abs(c - hi[ax]) ? "_min" : "_max");
                                if (!named.ContainsKey(key)) named[key] = on;
                            }
                        }
                        var span = new Dictionary<string, object>();
                        for (int ax = 0; ax < 3; ax++) if (ax != normalAxis) span["XYZ"[ax].ToString()] = Math.Round(U.Mm(hi[ax] - lo[ax]), 2);
                        openings.Add(new Dictionary<string, object>
                        {
                            ["wall"] = side, ["wall_face"] = wallFace,
                            ["centre_mm"] = new[] { 0, 1, 2 }.Select(ax => Math.Round(U.Mm((lo[ax] + hi[ax]) / 2), 2)).ToArray(),
                            ["size_mm"] = span, ["faces"] = named
                        });
                        if (openings.Count >= 20) break;
                    }
                    catch { }
                }
            }

            // Steps in a side wall (X or Y normals): a small plane set back by
            // at most 3 mm from a large plane of the same direction that
            // covers it, with its bounding faces named per side.
            var wallSteps = new List<object>();
            // Only X and Y directions are scanned, and for each the large planes (over 300 mm²)
            // can host the small ones (under 200 mm²).
            foreach (var group in planes.Where(p => Dir(p.N) != "oblique" && Dir(p.N).IndexOf('Z') < 0).GroupBy(p => Dir(p.N)))
            {
                int normalAxis = "XYZ".IndexOf(group.Key[1]);
                var hosts = group.Where(p => p.Area > 3e-4).ToList();
                foreach (var s in group.Where(p => p.Area < 2e-4))
                {
                    try
                    {
                        // A host must lie between 0.01 mm and 3 mm further out along the normal
                        // and cover the small face within 1 mm on both in-plane axes. The nearest
                        // such host wins.
                        var host = hosts.Where(h => h.D - s.D > 1e-5 && h.D - s.D < 0.003
                                && new[] { 0, 1, 2 }.Where(ax => ax != normalAxis)
                                    .All(ax => s.Box[ax] >= h.Box[ax] - 0.001 && s.Box[ax + 3] <= h.Box[ax + 3] + 0.001))
                            .OrderBy(h => h.D - s.D).FirstOrDefault();
                        if (host == null) continue;
                        var named = new Dictionary<string, object>();
                        foreach (var o in SideFaces(s.Face))
                        {
                            var us = o.GetSurface() as Surface; if (us == null || !us.IsPlane()) continue;
                            var n = U.Arr(o.Normal); if (n == null) continue;
                            var b = U.Arr(o.GetBox()); if (b == null || b.Length < 6) continue;
                            for (int ax = 0; ax < 3; ax++) if (ax != normalAxis && Math.Abs(n[ax]) >= 0.9)
                            {
                                double c = (b[ax] + b[ax + 3]) / 2;
                                // Bounding faces are named by which side of the step's own box
                                // their centre is nearer.
                                string key = "XYZ"[ax] + (Math.Abs(c - s.Box[ax]) <= Math.Abs(c - s.Box[ax + 3]) ? "_min" : "_max");
                                if (named.ContainsKey(key)) continue;
                                var on = ids.Face(o);
                                if (on != null) named[key] = on;
                            }
                        }
                        var span = new Dictionary<string, object>();
                        for (int ax = 0; ax < 3; ax++) if (ax != normalAxis) span["XYZ"[ax].ToString()] = Math.Round(U.Mm(s.Box[ax + 3] - s.Box[ax]), 2);
                        wallSteps.Add(new Dictionary<string, object>
                        {
                            ["dir"] = group.Key, ["face"] = ids.Face(s.Face), ["host_face"] = ids.Face(host.Face),
                            ["depth_mm"] = Math.Round(U.Mm(host.D - s.D), 2), ["centre_mm"] = Centre(s.Box),
                            ["size_mm"] = span, ["faces"] = named
                        });
                        if (wallSteps.Count >= 12) break;
                    }
                    catch { }
                }
            }
            // Recesses reads loops and adjacent faces per candidate floor and registers ids
            // through the same Ids.
            var recesses = Recesses(planes, box, ids);

            // A turned part: most of its area turns about one axis.
            object turned = null;
            try
            {
                // Turned returns the axis line key and the share of area about it. A share of 0.6
                // or more counts as a turned part.
                var t = DrawingRules.Turned(TurnedRows(faces));
                string axisKey = t.Item1; double coaxial = t.Item2;
                if (axisKey != null && coaxial >= 0.6)
                {
                    // The key starts with the unsigned axis letter before its first bar, which
                    // also gives the box axis index.
                    var axisDir = axisKey.Split('|')[0]; int ax = "XYZ".IndexOf(axisDir[0]);
                    var sameAxis = faces.Where(f => (f.Kind == "cylinder" || f.Kind == "cone") && f.A != null && Dir(f.A) != "oblique"
                        && AxisLine(f.O, f.A) == axisKey).ToList();
                    // External diameters come from convex cylinders on the turning line, bore
                    // sizes from concave ones, both distinct and largest first.
                    var radii = sameAxis.Where(f => !f.Concave && f.Kind == "cylinder").Select(f => Math.Round(U.Mm(2 * f.R), 2)).Distinct().OrderByDescending(d => d).ToList();
                    var boreSizes = sameAxis.Where(f => f.Concave && f.Kind == "cylinder").Select(f => Math.Round(U.Mm(2 * f.R), 2)).Distinct().OrderByDescending(d => d).ToList();
                    // Each axis-square plane's position is signed by its normal, so faces on
                    // opposite ends of the part at one height read as different shoulders.
                    var shoulders = planes.Where(p => AxisOf(p.N) == axisDir).Select(p => Math.Round(U.Mm(p.D) * (p.N[ax] > 0 ? 1 : -1), 2)).Distinct().OrderBy(x => x).ToList();
                    // Sorting by signed position puts the two end faces first and last.
                    var ends = planes.Where(p => AxisOf(p.N) == axisDir).OrderBy(p => p.D * (p.N[ax] > 0 ? 1 : -1)).ToList();
                    turned = new Dictionary<string, object>
                    {
                        ["axis"] = axisDir, ["axis_at_mm"] = sameAxis.Count > 0 ? AxisPoint(sameAxis[0]) : null,
                        ["share"] = coaxial, ["diameters_mm"] = radii, ["bores_mm"] = boreSizes,
                        ["shoulders_at_mm"] = shoulders,
                        ["end_faces"] = ends.Count > 0 ? new[] { ids.Face(ends.First().Face), ids.Face(ends.Last().Face) } : null,
                        ["length_mm"] = Math.Round(U.Mm(box[ax + 3] - box[ax]), 2),
                    };
                    hints.Add("Turned part (" + Math.Round(coaxial * 100) + "% of its area turns about the "
                        + axisDir + " axis): the profile view with the axis horizontal; "
                        + "each diameter as Ø on it; lengths from one end face (an ordinate or baseline row from it, the functional end); grooves, undercuts and thread runouts in details; cross holes, flats and keyways in sections square to the axis; the axis is datum A, the end face B.");
                }
            }
            catch { }

            Dictionary<string, object> survey = new Dictionary<string, object>();
            survey["document"] = doc.GetTitle();
            survey["body"] = body.Name;
            survey["other_bodies"] = bodies.Where(b => b != body)
                .Select(b => new { name = b.Name, faces = b.GetFaceCount() }).ToList();
            // The size is the span of the tight box, or of the body box when no tight box could be
            // read.
            survey["size_mm"] = new[] { U.Mm(box[3] - box[0]), U.Mm(box[4] - box[1]), U.Mm(box[5] - box[2]) };
            survey["faces"] = faces.Count;
            survey["partial"] = partial;
            survey["face_kinds"] = faces.GroupBy(f => f.Kind).ToDictionary(g => g.Key, g => g.Count());
            survey["colours"] = colours.Take(6).ToList();
            // Only the first 25 hole groups are listed, while the total counts every full bore.
            survey["holes"] = new Dictionary<string, object> { ["total"] = bores.Count, ["groups"] = holes.Take(25).ToList(), ["counterbores"] = counterbores, ["concave_rounds"] = concaveRounds };
            survey["pin_fields"] = pinFields;
            survey["bosses_pins"] = bosses;
            survey["flat_levels"] = levelObjs;
            survey["extremes"] = extremes;
            survey["extents"] = ext;
            survey["openings"] = openings;
            survey["wall_steps"] = wallSteps;
            survey["recesses"] = recesses;
            survey["turned"] = turned;
            survey["drafted_walls"] = drafts;
            survey["parting_line"] = partingLine;
            survey["fillets"] = fillets;
            survey["drawing_hints"] = hints;
            survey["profile_ms"] = profile;

            return ToolResult.Data(survey);
            }
            finally { ids.Done(); }
        }

        /// <summary>Faces joined to `face` across its bounding edges.</summary>
        private static IEnumerable<Face2> SideFaces(Face2 face)
        {
            // A neighbour sharing several edges with the face is added once per edge. A failing
            // call returns whatever was gathered so far.
            var seen = new List<Face2>();
            try
            {
                foreach (Edge e in (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    foreach (Face2 other in (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                        if (!other.IsSame(face)) seen.Add(other);
            }
            catch { }
            return seen;
        }

        private static Dictionary<string, object> PartingLine(List<SurveyFace> planes, double[] box)
        {
            // Fewer than ten oblique planes give no estimate.
            var drafted = planes.Where(p => Dir(p.N) == "oblique").ToList();
            if (drafted.Count < 10) return null;
            // The pull direction: the axis most drafted walls are tilted a
            // few degrees off.
            string[] axName = { "X", "Y", "Z" };
            // For each axis, count the oblique walls whose normal has a component along it between
            // 0.003 and 0.2, i.e. walls tilted about 0.17° to 11.5° from parallel to that axis.
            // The axis with the most such walls is the pull axis.
            var corner = Enumerable.Range(0, 3)
                .Select(ai => new { ai, drafted = drafted.Count(f => { double w = Math.Abs(f.N[ai]); return w > 3e-3 && w < 0.2; }) })
                .OrderByDescending(x => x.drafted).First();
            // The pull axis must account for at least 40% of the oblique planes.
            if (corner.drafted < drafted.Count * 0.4) return null;
            var ai2 = corner.ai;
            var perp = new[] { 0, 1, 2 }.Where(i => i != ai2).ToArray();
            // Outer walls are drafted walls whose box lies within 4% of the part's span from a box
            // boundary on some axis across the pull.
            Func<SurveyFace, bool> shoulder = f => Math.Abs(f.N[ai2]) > 3e-3 && Math.Abs(f.N[ai2]) < 0.2
                && perp.Any(i => { double tol = 0.04 * (box[i + 3] - box[i]);
                    return f.Box[i] - box[i] < tol || box[i + 3] - f.Box[i + 3] < tol; });
            var walls = drafted.Where(shoulder).ToList();
            // Walls facing plus along the pull form the upper half and walls facing minus the
            // lower one.
            var up = walls.Where(f => f.N[ai2] > 0).ToList();
            var down = walls.Where(f => f.N[ai2] < 0).ToList();
            // The draft is the middle value of the sorted wall angles, the upper one for an even
            // count. Angles 1, 1.5, 2 and 3 give 2.0.
            var result = new Dictionary<string, object>
            {
                ["pull_axis"] = axName[ai2],
                ["drafted_walls_on_axis"] = corner.drafted,
                ["outer_walls_up"] = up.Count, ["outer_walls_down"] = down.Count,
                ["draft_deg"] = walls.Count == 0 ? 0 : Math.Round(walls.Select(f => Math.Asin(Math.Abs(f.N[ai2])) * 180 / Math.PI).OrderBy(x => x).ElementAt(walls.Count / 2), 1),
            };
            if (up.Count > 0 && down.Count > 0)
            {
                // The line sits midway between the lowest upward wall and the highest downward
                // one. A gap under 1.5 mm between them reads as a flat plane.
                double at = (up.Min(f => f.Box[ai2]) + down.Max(f => f.Box[ai2 + 3])) / 2;
                bool flat = Math.Abs(up.Min(f => f.Box[ai2]) - down.Max(f => f.Box[ai2 + 3])) < 1.5e-3;
                result["at_mm"] = Math.Round(U.Mm(at), 1);
                result["band_mm"] = new[] { Math.Round(U.Mm(Math.Min(up.Min(f => f.Box[ai2]), down.Max(f => f.Box[ai2 + 3]))), 1),
                    Math.Round(U.Mm(Math.Max(up.Min(f => f.Box[ai2]), down.Max(f => f.Box[ai2 + 3]))), 1) };
                result["shape"] = flat ? "flat (one plane)" : "stepped or following the outline (the walls of the two halves overlap in height)";
            }
            else result["shape"] = up.Count > 0 ? "at the -pull face (one-sided die: the part lies in the +pull half)" : "at the +pull face (one-sided die)";
            result["note"] = "Estimate from the draft directions - confirm with the foundry/moulder; give the drawing a parting-line mismatch tolerance and mark the line on a view.";
            return result;
        }

        /// <summary>Grooves and pockets cut into flat faces: a floor plane
        /// with a parallel, overlapping host plane above it, most of whose
        /// outline is bounded by walls rising from the floor. The depth is the
        /// lowest wall height that meets a host; width and length come from
        /// the floor's box, or from its area and perimeter when it is not a
        /// rectangle.</summary>
        private static List<object> Recesses(List<SurveyFace> planes, double[] box, Ids ids)
        {
            var result = new List<object>();
            // Host offsets are capped at 60% of the largest box span.
            double size = Math.Max(box[3] - box[0], Math.Max(box[4] - box[1], box[5] - box[2]));
            double largest = planes.Count == 0 ? 0 : planes.Max(x => x.Area);
            // Floors are planes above 0.5 mm² and under half the largest plane that have a
            // same-direction plane between 0.02 mm and 60% of the part size further out,
            // overlapping on the in-plane axes. The smallest 120 are tried.
            var pocketFloors = planes.Where(f => f.Area > 5e-7 && f.Area < 0.5 * largest)
                    .Where(f => { string ch = Dir(f.N); int axis = ch == "oblique" ? -1 : "XYZ".IndexOf(ch[1]);
                        return planes.Any(h => h != f && Dot(h.N, f.N) > 0.9999 && h.D - f.D > 2e-5
                            && h.D - f.D < 0.6 * size && (axis < 0 || Overlaps(f, h, axis))); })
                    .OrderBy(f => f.Area).Take(120).ToList();
            foreach (var f in pocketFloors)
            {
                if (WorkBudget.Expired) break;
                if (result.Count >= 40) break;
                try
                {
                    // Only the floor's outer loop is walked, and its edge lengths add up to the
                    // perimeter in ring.
                    var own = (f.Face.GetLoops() as object[] ?? new object[0]).OfType<Loop2>().FirstOrDefault(l => l.IsOuter());
                    if (own == null) continue;
                    double ring = 0, walled = 0; var heights = new List<double>(); var walls = new List<string>();
                    int squareWalls = 0, roundWalls = 0;
                    foreach (Edge e in (own.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        var c = e.GetCurve() as Curve; var cp = U.Arr(e.GetCurveParams2());
                        if (c == null || cp == null || cp.Length < 8) continue;
                        // cp[6..7] are the parameter interval
                        double el = c.GetLength3(cp[6], cp[7]); ring += el;
                        var other = (e.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>()
                            .FirstOrDefault(x => !x.IsSame(f.Face));
                        if (other == null) continue;
                        var us = other.GetSurface() as Surface;
                        if (us == null) continue;
                        bool square, round = false;
                        // A plane wall counts when it stands square to the floor (normal dot under
                        // 0.1).
                        if (us.IsPlane())
                        {
                            square = Math.Abs(Dot(U.Arr(other.Normal), f.N)) < 0.1;
                            if (square) squareWalls++;
                        }
                        else if (us.IsCylinder())
                        {
                            // A cylinder whose axis runs along the floor normal is a square wall,
                            // for example a rounded pocket end. One whose axis lies across the
                            // normal is a round, such as a floor fillet.
                            var cpp = U.Arr(us.CylinderParams);
                            double along = Math.Abs(Dot(Norm(new[] { cpp[3], cpp[4], cpp[5] }), f.N));
                            square = along > 0.99;
                            round = along < 0.1;
                        }
                        else
                        {
                            // Other surfaces count only as rounds, and only when toroidal.
                            square = false;
                            round = us.IsTorus();
                        }
                        if (!square && !round) continue;
                        // The wall must rise from the floor, not hang below it.
                        var rise = Corners(U.Arr(other.GetBox())).Select(q => Dot(q, f.N) - f.D).ToList();
                        if (rise.Min() < -5e-5 || rise.Max() < 2e-5) continue;
                        walled += el;
                        if (round) roundWalls++;
                        else
                        {
                            // A square wall's height is the top of its box above the floor, and up
                            // to six distinct wall ids are kept.
                            heights.Add(rise.Max());
                            if (walls.Count < 6)
                            {
                                var id = ids.Face(other);
                                if (id != null && !walls.Contains(id)) walls.Add(id);
                            }
                        }
                    }
                    // Walls must bound at least 60% of the perimeter, and there must be at least
                    // two walls counting square heights and rounds together.
                    if (ring <= 0 || walled / ring < 0.6 || squareWalls + roundWalls == 0 || heights.Count + roundWalls < 2) continue;

                    string n = Dir(f.N);
                    int normalAxis = n == "oblique" ? -1 : "XYZ".IndexOf(n[1]);
                    var hosts = planes.Where(h => h != f && Dot(h.N, f.N) > 0.9999 && h.D - f.D > 2e-5
                        && (normalAxis < 0 || Overlaps(f, h, normalAxis))).ToList();
                    // Depth is the lowest square-wall height that matches some host's offset
                    // within 0.02 mm. With no match, FirstOrDefault yields 0.
                    double depth = heights.OrderBy(r => r).FirstOrDefault(r => hosts.Any(h => Math.Abs(h.D - f.D - r) < 2e-5));
                    var host = depth > 0 ? hosts.First(h => Math.Abs(h.D - f.D - depth) < 2e-5) : null;
                    // A floor bounded only by round walls falls back to its nearest host.
                    if (host == null && heights.Count == 0 && hosts.Count > 0)
                    {
                        host = hosts.OrderBy(h => h.D).First();
                        depth = host.D - f.D;
                    }
                    if (host == null || depth <= 0) continue;

                    var spans = normalAxis < 0 ? null
                        : new[] { 0, 1, 2 }.Where(ax => ax != normalAxis).Select(ax => f.Box[ax + 3] - f.Box[ax]).OrderByDescending(x => x).ToArray();
                    double length, width;
                    // A floor filling over 90% of its in-plane box is a rectangle of that box's
                    // sides.
                    if (spans != null && spans[1] > 0 && f.Area / (spans[0] * spans[1]) > 0.9)
                    {
                        length = spans[0]; width = spans[1];
                    }
                    else
                    {
                        // A rectangle of the same area and perimeter.
                        double half = ring / 2;
                        // Solves for a rectangle with the floor's area A and perimeter, from w + l
                        // = half and w·l = A. A perimeter of 60 mm and area of 200 mm² give half
                        // 30 and disc 100, so width is 10 and length 20. A negative disc falls
                        // back to a square.
                        double disc = half * half - 4 * f.Area;
                        width = disc >= 0 ? (half - Math.Sqrt(disc)) / 2 : Math.Sqrt(f.Area);
                        length = width > 0 ? f.Area / width : 0;
                    }
                    if (width <= 0) continue;
                    result.Add(new Dictionary<string, object>
                    {
                        ["kind"] = length / width >= 4 ? "groove" : "pocket",
                        ["floor"] = ids.Face(f.Face), ["host_face"] = host != null ? ids.Face(host.Face) : null,
                        ["walls"] = walls, ["dir"] = Dir(f.N),
                        ["depth_mm"] = Math.Round(U.Mm(depth), 2), ["width_mm"] = Math.Round(U.Mm(width), 2),
                        ["length_mm"] = Math.Round(U.Mm(length), 2), ["area_mm2"] = Math.Round(f.Area * 1e6, 1),
                        ["centre_mm"] = Centre(f.Box),
                    });
                }
                catch { }
            }
            return result;
        }

        /// <summary>Whether the two planes' boxes overlap (within 1 mm) on
        /// both axes other than the normal.</summary>
        private static bool Overlaps(SurveyFace f, SurveyFace h, int normalAxis)
            => normalAxis < 0 || Enumerable.Range(0, 3).Where(ax => ax != normalAxis)
                .All(ax => f.Box[ax] - 0.001 <= h.Box[ax + 3] && f.Box[ax + 3] + 0.001 >= h.Box[ax]);
        /// <summary>
        /// The box midpoint in millimetres, to 0.1 mm.
        /// </summary>
        private static double[] Centre(double[] b) { return new[] { Math.Round(U.Mm((b[0] + b[3]) / 2), 1), Math.Round(U.Mm((b[1] + b[4]) / 2), 1), Math.Round(U.Mm((b[2] + b[5]) / 2), 1) }; }

        /// <summary>The part's main turning axis and the share of its surface
        /// area that turns about it - how a drawing recognises a turned part
        /// and reads it along the axis.</summary>
        internal static (double[] at, double[] n, double share)? TurnedAxis(PartDoc part)
        {
            // Builds slimmer face records (kind, area, box, plane normal, axis and radius; no
            // colour, concavity or angles) from the body with the most faces. It then applies the
            // same turned test. Any exception gives null.
            try
            {
                var body = (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[] ?? new object[0])
                    .OfType<Body2>().OrderByDescending(b => b.GetFaceCount()).FirstOrDefault();
                if (body == null) return null;
                var fs = new List<SurveyFace>();
                foreach (var f in (body.GetFaces() as object[] ?? new object[0]).OfType<Face2>())
                    try
                    {
                        // A face whose surface cannot be read or cast is skipped by the catch.
                        var surf = (Surface)f.GetSurface();
                        var rec = new SurveyFace { Face = f, Area = f.GetArea(), Box = U.Arr(f.GetBox()), Kind = "freeform" };
                        if (surf.IsPlane()) { rec.Kind = "plane"; rec.N = U.Arr(f.Normal); }
                        else if (surf.IsCylinder() || surf.IsCone())
                        {
                            var axis = U.Arr(surf.IsCylinder() ? surf.CylinderParams : surf.ConeParams);
                            rec.Kind = surf.IsCylinder() ? "cylinder" : "cone";
                            rec.O = new[] { axis[0], axis[1], axis[2] }; rec.A = Norm(new[] { axis[3], axis[4], axis[5] });
                            rec.R = axis[6];
                        }
                        else if (surf.IsTorus())
                        {
                            var t = U.Arr(surf.TorusParams);
                            rec.Kind = "torus"; rec.TO = new[] { t[0], t[1], t[2] }; rec.TA = Norm(new[] { t[3], t[4], t[5] });
                        }
                        fs.Add(rec);
                    }
                    catch { }
                var t2 = DrawingRules.Turned(TurnedRows(fs));
                string axisKey = t2.Item1; double share = t2.Item2;
                if (axisKey == null || share < 0.6) return null;
                var first = fs.FirstOrDefault(f => (f.Kind == "cylinder" || f.Kind == "cone") && f.A != null && Dir(f.A) != "oblique"
                    && AxisLine(f.O, f.A) == axisKey);
                if (first == null) return null;
                // The axis point, rounded in millimetres, is turned back to metres, and the axis
                // direction is returned as stored, with its sign.
                return (new[] { U.M(AxisPoint(first)[0]), U.M(AxisPoint(first)[1]), U.M(AxisPoint(first)[2]) }, first.A, share);
            }
            catch { return null; }
        }

        /// <summary>
        /// The signed direction is replaced by the bare axis letter, so faces whose axes point
        /// opposite ways on one line share a key. AxisPoint does not depend on the axis sign.
        /// </summary>
        private static string AxisLine(double[] o, double[] a) { var r = LineKey(new SurveyFace { O = o, A = a });
            return Dir(a).TrimStart('+', '-') + r.Substring(r.IndexOf('|')); }

        /// <summary>Every face of the part as an (axis line, axis, area,
        /// planar) row: round faces on their axis, axis-square planes on the
        /// axis line they sit on, everything else on none.</summary>
        private static List<(string axis, string dir, double area, bool planar)> TurnedRows(List<SurveyFace> fs)
        {
            // The first pass gives every axis-aligned cylinder, cone and torus a row on its axis
            // line and records that line's axis point.
            string Unsigned(double[] v) { return Dir(v).TrimStart('+', '-'); }
            var result = new List<(string, string, double, bool)>();
            var seen = new List<(string line, int ax, double[] at)>();
            foreach (var f in fs)
            {
                var o = f.Kind == "torus" ? f.TO : f.O; var a = f.Kind == "torus" ? f.TA : f.A;
                if (f.Kind == "cylinder" || f.Kind == "cone" || f.Kind == "torus")
                {
                    if (a == null || Dir(a) == "oblique") continue;
                    var key = AxisLine(o, a);
                    result.Add((key, Unsigned(a), f.Area, false));
                    seen.Add((key, "XYZ".IndexOf(Unsigned(a)[0]), AxisPoint(new SurveyFace { O = o, A = a })));
                }
            }
            foreach (var f in fs)
            {
                if (f.Kind == "plane" && f.N != null && Dir(f.N) != "oblique" && f.Box != null)
                {
                    var dirText = Unsigned(f.N);
                    int ax = "XYZ".IndexOf(dirText[0]);
                    double[] centre = { U.Mm((f.Box[0] + f.Box[3]) / 2), U.Mm((f.Box[1] + f.Box[4]) / 2), U.Mm((f.Box[2] + f.Box[5]) / 2) };
                    // An axis-square plane joins a line when its centre lies within 0.2 mm of the
                    // line's point on the two other coordinates. With none, the default tuple
                    // gives a null line.
                    var on = seen.FirstOrDefault(x => x.ax == ax && Enumerable.Range(0, 3).Where(k => k != ax).All(k => Math.Abs(centre[k] - x.at[k]) <= 0.2));
                    result.Add((on.line, dirText, f.Area, true));
                    continue;
                }
                if (f.Kind == "cylinder" || f.Kind == "cone" || f.Kind == "torus")
                {
                    var a = f.Kind == "torus" ? f.TA : f.A;
                    // Oblique round faces are not skipped; they fall through to a row with no
                    // axis.
                    if (a != null && Dir(a) != "oblique") continue;  // already counted on its axis
                }
                    result.Add((null, null, f.Area, f.Kind == "plane"));
            }
            return result;
        }

        private static SurveyFace Read(Face2 face)
        {
            // Every query crosses the COM boundary; P times each one when
            // profiling is on.
            var s = P("GetSurface", () => (Surface)face.GetSurface());
            int k = P("Identity", () => s.Identity());
            var f = new SurveyFace { Face = face, Area = P("GetArea", () => face.GetArea()), Box = P("GetBox", () => U.Arr(face.GetBox())), Colour = P("Colour", () => Colour(face)) };
            if (k == (int)swSurfaceTypes_e.PLANE_TYPE)
            {
                f.Kind = "plane"; f.N = P("Normal", () => U.Arr(face.Normal));
                var p = P("PlaneParams", () => U.Arr(s.PlaneParams));
                // The plane offset is the normal dotted with PlaneParams values 3 to 5, taken as a
                // point on the plane.
                f.D = Dot(new[] { p[3], p[4], p[5] }, f.N);
            }
            else if (k == (int)swSurfaceTypes_e.CYLINDER_TYPE || k == (int)swSurfaceTypes_e.CONE_TYPE)
            {
                bool cyl = k == (int)swSurfaceTypes_e.CYLINDER_TYPE;
                f.Kind = cyl ? "cylinder" : "cone";
                var p = P("AxisParams", () => U.Arr(cyl ? s.CylinderParams : s.ConeParams));
                // The axis is normalised so Dir, AxisPoint and dot products can treat it as unit
                // length.
                f.O = new[] { p[0], p[1], p[2] }; f.A = Norm(new[] { p[3], p[4], p[5] }); f.R = p[6];
                if (!cyl) f.Half = p[7];
                // The tessellation is read once and shared by Concave and AnglesRound.
                var tess = P("Tess", () => face.GetTessTriangles(true) as float[]);
                f.Concave = P("Concave", () => Concave(face, s, f, tess));
                f.Angles = AnglesRound(f, tess);
            }
            else if (k == (int)swSurfaceTypes_e.TORUS_TYPE)
            {
                f.Kind = "torus"; var p = P("TorusParams", () => U.Arr(s.TorusParams));
                f.R = p[7]; f.TO = new[] { p[0], p[1], p[2] }; f.TA = Norm(new[] { p[3], p[4], p[5] });
            }
            else f.Kind = k == (int)swSurfaceTypes_e.SPHERE_TYPE ? "sphere" : "freeform";
            return f;
        }

        /// <summary>Angles (degrees, in [-180, 180]) of the face's
        /// tessellation vertices around its axis, sampled down to about 240
        /// vertices.</summary>
        private static List<double> AnglesRound(SurveyFace f, float[] tess)
        {
            // Fewer than three coordinates give no angles, and Coverage then falls back to
            // Revolution.
            if (tess == null || tess.Length < 9) return null;
            var axis = f.A;
            int dom = Math.Abs(axis[0]) >= Math.Abs(axis[1]) && Math.Abs(axis[0]) >= Math.Abs(axis[2]) ? 0
                : Math.Abs(axis[1]) >= Math.Abs(axis[2]) ? 1 : 2;
            // The axis is flipped so its largest component is positive, giving faces with opposite
            // axis senses the same angle frame.
            if (axis[dom] < 0) axis = new[] { -axis[0], -axis[1], -axis[2] };
            // The seed is X unless the axis lies near X. u is the axis crossed with the seed,
            // normalised, and v is the axis crossed with u, giving a frame square to the axis.
            double[] seed = Math.Abs(axis[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
            var u = Norm(new[] { axis[1] * seed[2] - axis[2] * seed[1], axis[2] * seed[0] - axis[0] * seed[2], axis[0] * seed[1] - axis[1] * seed[0] });
            var v = new[] { axis[1] * u[2] - axis[2] * u[1], axis[2] * u[0] - axis[0] * u[2], axis[0] * u[1] - axis[1] * u[0] };
            var angles = new List<double>();
            // Every step-th vertex is sampled. 3000 vertices (9000 floats) give a step of 12,
            // about 250 samples.
            int step = Math.Max(1, tess.Length / 3 / 240);   // ~240 vertices is plenty to bin
            for (int i = 0; i + 2 < tess.Length; i += 3 * step)
            {
                var d = new[] { tess[i] - f.O[0], tess[i + 1] - f.O[1], tess[i + 2] - f.O[2] };
                double a = Dot(d, u), b = Dot(d, v);
                // A vertex within about 0.1 µm of the axis has no defined angle and is skipped.
                if (a * a + b * b < 1e-14) continue;
                angles.Add(Math.Atan2(b, a) * 180.0 / Math.PI);
            }
            return angles;
        }

        /// <summary>How far around the axis this face's points spread: 360 for
        /// a round bore, 90 for a slot floor.</summary>
        private static double Coverage(List<SurveyFace> g)
        {
            var all = g.Where(x => x.Angles != null).SelectMany(x => x.Angles).ToList();
            // With under six samples, a whole revolution counts as 360° and anything else as 90°.
            return all.Count < 6 ? (Revolution(g).whole ? 360 : 90) : DrawingRules.Coverage(all);
        }

        /// <summary>Whether the group's faces span a whole revolution (their
        /// extent across the axis reaches the diameter), with the smallest and
        /// largest radius and the depth along the axis.</summary>
        private static (bool whole, double rmin, double rmax, double depth) Revolution(List<SurveyFace> g)
        {
            SurveyFace f = g[0];
            // Only axes within 1e-5 of X, Y or Z are measured. Any other axis returns not whole,
            // its radius twice and zero depth.
            int ax = Math.Abs(f.A[0]) > 0.99999 ? 0 : Math.Abs(f.A[1]) > 0.99999 ? 1 : Math.Abs(f.A[2]) > 0.99999 ? 2 : -1;
            if (ax < 0) return (false, f.R, f.R, 0);
            // The union of the group's boxes gives depth along the axis and spans across it.
            var lo = new[] { g.Min(x => x.Box[0]), g.Min(x => x.Box[1]), g.Min(x => x.Box[2]) };
            var hi = new[] { g.Max(x => x.Box[3]), g.Max(x => x.Box[4]), g.Max(x => x.Box[5]) };
            double depth = hi[ax] - lo[ax];
            // A cone's radius differs at its two ends.
            double dmin = f.R, dmax = f.R;
            if (f.Kind == "cone")
            {
                // Positions are signed by the axis direction, and the radius grows by tan(half
                // angle) per unit along the axis from the origin. R 5 mm, a 5° half angle and an
                // end 20 mm further on give 5 + 20·0.0875 ≈ 6.75 mm.
                double apex = f.O[ax] * Math.Sign(f.A[ax]),
                       lo1 = lo[ax] * Math.Sign(f.A[ax]), hi1 = hi[ax] * Math.Sign(f.A[ax]);
                double slope = Math.Tan(f.Half);
                dmin = Math.Abs(f.R + (lo1 - apex) * slope);
                dmax = Math.Abs(f.R + (hi1 - apex) * slope);
            }
            double dmax2 = Math.Max(dmin, dmax);
            var others = Enumerable.Range(0, 3).Where(i => i != ax).Select(i => hi[i] - lo[i]).ToList();
            // Whole needs both spans across the axis to reach 1.8 times the largest radius, 90% of
            // the diameter. A radius of 5 mm needs 9 mm both ways, so a half round spanning 10 by
            // 5 fails.
            return (dmax2 > 1e-9 && others.Min() >= 1.8 * dmax2, Math.Min(dmin, dmax), dmax2, depth);
        }

        /// <summary>Whether the face is a bore (its material outside its own
        /// cylinder) rather than a post or boss: from the tessellation normal,
        /// else from the surface normal at an edge point.</summary>
        private static bool Concave(Face2 face, Surface s, SurveyFace f, float[] tv)
        {
            try
            {
                var norms = face.GetTessNorms() as float[];
                if (tv != null && norms != null && tv.Length >= 3 && norms.Length >= 3)
                {
                    // The first tessellation vertex is projected square to the axis. A face normal
                    // pointing back toward the axis (negative dot) means material outside, a bore.
                    var d = new[] { tv[0] - f.O[0], tv[1] - f.O[1], tv[2] - f.O[2] };
                    double t = Dot(d, f.A);
                    var radial = new[] { d[0] - t * f.A[0], d[1] - t * f.A[1], d[2] - t * f.A[2] };
                    double dot = radial[0] * norms[0] + radial[1] * norms[1] + radial[2] * norms[2];
                    // A near-zero dot is undecided and falls through to the edge test.
                    if (Math.Abs(dot) > 1e-12) return dot < 0;
                }
            }
            catch { }
            var edge = (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().FirstOrDefault();
            var cp = edge == null ? null : U.Arr(edge.GetCurveParams2());
            if (cp == null || cp.Length < 3) return false;
            // The surface is evaluated at the first edge's start point, with values 3 to 5 read as
            // the normal there. That normal is flipped when the face runs against its surface's
            // sense.
            var ev = U.Arr(s.EvaluateAtPoint(cp[0], cp[1], cp[2]));
            if (ev == null || ev.Length < 6) return false;
            var normal = new[] { ev[3], ev[4], ev[5] };
            if (!face.FaceInSurfaceSense()) normal = new[] { -normal[0], -normal[1], -normal[2] };
            var rel = new[] { ev[0] - f.O[0], ev[1] - f.O[1], ev[2] - f.O[2] };
            double along = Dot(rel, f.A);
            return Dot(new[] { rel[0] - along * f.A[0], rel[1] - along * f.A[1], rel[2] - along * f.A[2] }, normal) < 0;
        }

        /// <summary>The face's own colour as "rgb(r,g,b)", or "none".</summary>
        private static string Colour(Face2 face)
        {
            try
            {
                // The first three values are read as red, green and blue in 0 to 1. A negative
                // first value means the face has no colour of its own, so it reads "none".
                var m = U.Arr(face.MaterialPropertyValues);
                if (m == null || m.Length < 3 || m[0] < 0) return "none";
                return string.Format("rgb({0},{1},{2})", (int)Math.Round(m[0] * 255), (int)Math.Round(m[1] * 255), (int)Math.Round(m[2] * 255));
            }
            catch { return "none"; }
        }

        /// <summary>
        /// Radius in millimetres to 0.01, then the line key; two bores on one line with different
        /// radii stay apart, and so do opposite axis senses, since LineKey keeps the sign.
        /// </summary>
        static string AxisKey(SurveyFace f) { return Math.Round(U.Mm(f.R), 2) + "|" + LineKey(f); }
        /// <summary>
        /// The signed direction plus the axis point to 0.1 mm.
        /// </summary>
        static string LineKey(SurveyFace f) { var p = AxisPoint(f); return string.Format("{0}|{1:0.0}|{2:0.0}|{3:0.0}", Dir(f.A), p[0], p[1], p[2]); }

        /// <summary>
        /// Each entry holds a thread name, its tap-drill diameter and its clearance diameter in
        /// millimetres.
        /// </summary>
        private static readonly (string name, double tap, double clearance)[] Metric =
        {
            ("M2", 1.6, 2.4), ("M2.5", 2.05, 2.9), ("M3", 2.5, 3.4), ("M4", 3.3, 4.5),
            ("M5", 4.2, 5.5), ("M6", 5.0, 6.6), ("M8", 6.8, 9.0), ("M10", 8.5, 11.0), ("M12", 10.2, 13.5), ("M16", 14.0, 17.5),
        };

        /// <summary>
        /// Sizes are tried in table order, and per size tap (±0.12), then clearance (±0.15), then
        /// nominal (±0.05). The first match wins: 6.6 reads as M6 clearance, and 5.0 reads as M5
        /// nominal before M6's tap drill is reached.
        /// </summary>
        private static string Suggest(double d)
        {
            foreach (var t in Metric)
            {
                if (Math.Abs(d - t.tap) <= 0.12) return "tap drill for " + t.name + " (threaded)";
                if (Math.Abs(d - t.clearance) <= 0.15) return "clearance for " + t.name;
                if (Math.Abs(d - double.Parse(t.name.Substring(1), CultureInfo.InvariantCulture)) <= 0.05)
                    return t.name + " nominal (modelled thread or a fit)";
            }
            // With no match, 20 mm and over reads as a bore or opening and smaller sizes get an
            // empty text.
            return d >= 20 ? "bore / opening" : "";
        }

        /// <summary>
        /// The axis point is the foot of the perpendicular from the world origin to the axis line,
        /// so it does not depend on where along the axis the surface origin sits.
        /// </summary>
        private static double[] AxisPoint(SurveyFace f) { double t = Dot(f.O, f.A); return new[] { Math.Round(U.Mm(f.O[0] - t * f.A[0]), 1), Math.Round(U.Mm(f.O[1] - t * f.A[1]), 1), Math.Round(U.Mm(f.O[2] - t * f.A[2]), 1) }; }

        static string Dir(double[] v)
        {
            var names = new[] { "X", "Y", "Z" };
            // A direction is named only when one component exceeds 0.99999 in magnitude, within
            // about 0.26° of an axis; anything else is oblique.
            for (int i = 0; i < 3; i++) if (Math.Abs(v[i]) > 0.99999) return (v[i] > 0 ? "+" : "-") + names[i];
            return "oblique";
        }

        /// <summary>The axis a direction lies on, without its sign.</summary>
        internal static string AxisOf(double[] v) { return Dir(v).TrimStart('+', '-'); }

        /// <summary>Median nearest-neighbour spacing of the points (the first
        /// 200 of them).</summary>
        private static double Pitch(List<double[]> pts)
        {
            if (pts.Count < 2) return 0;
            // Each of the first 200 points gets its nearest other point by reference, and the
            // middle distance (upper for an even count) is returned in the points' millimetres.
            var nearest = pts.Take(200).Select(p => pts.Where(q => q != p).Min(q => Math.Sqrt(Math.Pow(p[0] - q[0], 2) + Math.Pow(p[1] - q[1], 2) + Math.Pow(p[2] - q[2], 2)))).OrderBy(x => x).ToList();
            return Math.Round(nearest[nearest.Count / 2], 2);   // median nearest-neighbour
        }

        private static double Ext(SurveyFace f)
        {
            // The box's eight corners are projected onto the axis, so the length is the box's span
            // along it.
            var t = Corners(f.Box).Select(p => Dot(p, f.A)).ToList();
            return t.Max() - t.Min();
        }

        private static IEnumerable<double[]> Corners(double[] b)
        {
            // Bits 0, 1 and 2 of i choose min or max for X, Y and Z.
            for (int i = 0; i < 8; i++) yield return new[] { (i & 1) == 0 ? b[0] : b[3], (i & 2) == 0 ? b[1] : b[4], (i & 4) == 0 ? b[2] : b[5] };
        }

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        /// <summary>
        /// A near-zero vector is returned unchanged.
        /// </summary>
        private static double[] Norm(double[] v) { double n = Math.Sqrt(Dot(v, v)); return n < 1e-12 ? v : new[] { v[0] / n, v[1] / n, v[2] / n }; }
        /// <summary>
        /// The absolute dot makes the angle ignore direction, giving 0 to 90 degrees; b is expected
        /// to be unit length.
        /// </summary>
        private static double Ang(double[] a, double[] b) { return Math.Acos(Math.Min(1, Math.Abs(Dot(Norm(a), b)))) * 180 / Math.PI; }

        /// <summary>Registers the survey's faces, edges and vertices as
        /// addressable ids, and keeps the command-in-progress flag set until
        /// Done.</summary>
        private sealed class Ids
        {
            private readonly ToolContext _ctx;
            private readonly ModelDoc2 _doc;
            private readonly bool _was;
            private bool _done;
            public Ids(ToolContext ctx, ModelDoc2 doc)
            {
                _ctx = ctx; _doc = doc;
                // The flag's previous value is saved here and put back by Done.
                try { _was = ctx.App.CommandInProgress; ctx.App.CommandInProgress = true; } catch { }
            }
            /// <summary>
            /// Registration failures give null, which callers drop or leave in place.
            /// </summary>
            public string Face(Face2 f) { try { return _ctx.Entities.Register(_doc, f, "F"); } catch { return null; } }
            /// <summary>An opening's own circle: the arc among its edges whose
            /// radius is closest to the feature's diameter / 2.</summary>
            public string Opening(IEnumerable<Face2> faces, double radiusMm)
            {
                try
                {
                    Edge best = null; double bestGap = double.MaxValue, bestR = 0.0;
                    foreach (Face2 f in faces)
                        foreach (Edge e in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                        {
                            var c = e.GetCurve() as Curve;
                            if (c == null || !c.IsCircle()) continue;
                            double[] cp = U.Arr(c.CircleParams);
                            if (cp == null || cp.Length < 7) continue;
                            double gap = Math.Abs(U.Mm(cp[6]) - radiusMm);
                            // The smallest radius gap wins. On a tie within 1e-6 mm, the larger
                            // radius wins, which on a counterbored or chamfered mouth favours the
                            // outer circle.
                            if (gap < bestGap - 1e-6 || (Math.Abs(gap - bestGap) <= 1e-6 && cp[6] > bestR))
                            { bestGap = gap; bestR = cp[6]; best = e; }
                        }
                    return best == null ? null : _ctx.Entities.Register(_doc, best, "E");
                }
                catch { return null; }
            }
            /// <summary>The entity at the extreme end of `faces` along `axis`:
            /// a vertex where a straight edge reaches it, otherwise the edge
            /// itself (the longest on a tie); arc is true when that edge is a
            /// circle.</summary>
            public (string entity, bool arc, double value) Extreme(IEnumerable<Face2> faces, int axis, bool max)
            {
                Edge best = null; bool bestArc = false;
                double bestV = max ? double.MinValue : double.MaxValue;
                double bestLen = 0.0;
                try
                {
                    foreach (Face2 f in faces)
                        foreach (Edge e in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                        {
                            double h; double arc; bool isRound = false;
                            double[] cp = U.Arr(e.GetCurveParams2());
                            var c = e.GetCurve() as Curve;
                            if (c != null && c.IsCircle())
                            {
                                double[] o = U.Arr(c.CircleParams);
                                // A circle's reach along the axis is its radius times the sine of
                                // the angle between its normal and that axis. A circle of radius 5
                                // lying square to Z with its centre at x 10 reaches x 15.
                                double off = o[6] * Math.Sqrt(Math.Max(0.0, 1.0 - o[3 + axis] * o[3 + axis]));
                                h = max ? o[axis] + off : o[axis] - off; isRound = true;
                                arc = o[6];
                            }
                            else
                            {
                                if (cp == null || cp.Length < 6) continue;
                                // Other edges are judged by their end points, and their chord
                                // length is the tie-breaker in place of a radius.
                                h = max ? Math.Max(cp[axis], cp[3 + axis]) : Math.Min(cp[axis], cp[3 + axis]);
                                arc = Math.Sqrt(Math.Pow(cp[3] - cp[0], 2) + Math.Pow(cp[4] - cp[1], 2) + Math.Pow(cp[5] - cp[2], 2));
                            }
                            bool better = max ? h > bestV + 1e-6 : h < bestV - 1e-6;
                            // At an equal extreme within 1e-6, the longer edge or larger circle
                            // replaces the current one.
                            bool tie = Math.Abs(h - bestV) <= 1e-6 && arc > bestLen + 1e-6;
                            if (better || tie)
                            {
                                bestV = h; bestArc = isRound; bestLen = arc;
                                best = e;
                            }
                        }
                }
                catch { }
                if (best == null) return (null, false, 0.0);
                // Only a straight edge can end in a vertex at the extreme.
                if (!bestArc)
                {
                    try
                    {
                        // A vertex is returned when one end of the chosen straight edge sits at
                        // the extreme value.
                        foreach (Vertex v in new[] { best.GetStartVertex() as Vertex, best.GetEndVertex() as Vertex })
                            if (v != null && Math.Abs(U.Arr(v.GetPoint())[axis] - bestV) < 1e-6)
                                return (_ctx.Entities.Register(_doc, v, "V"), false, bestV);
                    }
                    catch { }
                }
                return (_ctx.Entities.Register(_doc, best, "E"), bestArc, bestV);
            }
            public void Done()
            {
                // Done runs at most once, so only the first call restores the flag.
                if (_done) return;
                _done = true;
                try { _ctx.App.CommandInProgress = _was; } catch { }
            }
        }

        /// <summary>
        /// One record per face read. Kind is plane, cylinder, cone, torus, sphere or freeform, and
        /// only the fields for its kind are filled. Box holds min X, Y, Z then max X, Y, Z in
        /// metres.
        /// </summary>
        private sealed class SurveyFace
        {
            public Face2 Face;
            public string Kind;
            public double Area;
            public double[] Box;
            public string Colour;
            public double[] N;     // plane outward normal
            public double D;       // plane offset along N
            public double[] O;     // axis origin
            public double[] A;     // axis direction
            public double R;       // radius
            /// <summary>
            /// Read only for cones; used for the draft and for the radius change along the axis.
            /// </summary>
            public double Half;    // cone half angle (radians)
            /// <summary>
            /// Set only for cylinders and cones, true for a bore.
            /// </summary>
            public bool Concave;
            public List<double> Angles;  // sampled tessellation vertices, as angles around the axis
            public double[] TO;    // torus: centre and axis
            public double[] TA;
        }
    }
}
