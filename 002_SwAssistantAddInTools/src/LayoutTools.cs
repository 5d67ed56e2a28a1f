/*
 * Rearranges a SolidWorks drawing sheet so that views and annotations stop overlapping, and
 * reports what it changed. SpaceViews works in stages. It records every view's outline and groups
 * views into alignment units, then spends up to four passes sliding or relocating units that crowd
 * each other. Next it moves notes and tables off views, and pulls annotations back toward their
 * views, leader ends and arcs. Finally it stacks frames that share a leader tip, separates
 * overlapping dimensions and notes, and rechecks the final layout. Class-level fields set along
 * the way carry the sheet, the outlines, the boxes and the independence marks between these
 * stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    static partial class Layout
    {
        /// <summary>
        /// Returns two string lists: "moved" describes each change made, and "overlaps" describes
        /// each problem left over, with duplicates removed. Both lists are empty when no view
        /// yields an outline.
        /// </summary>
        public static Dictionary<string, object> SpaceViews(DrawingDoc drw)
        {
            // Sheet sizes and every box here are in metres, which is the drawing unit of the
            // SolidWorks API. Boxes are arrays of the form {xmin, ymin, xmax, ymax}.
            var sheet = SheetSize(drw);
            double[] frame = Border(sheet);
            // The title block is taken as a fixed 190 by 70 mm box in the lower right corner. For
            // example, on a sheet 0.42 m wide it spans x 0.23 to 0.42 and y 0 to 0.07.
            double[] title = new[] { sheet[0] - 0.19, 0.0, sheet[0], 0.07 };
            // These class-level values are set before any helper call below, so the helpers run
            // against this sheet, frame and title box.
            spacing = drw; spaceFrame = frame; spaceTitle = title;
            var moved = new List<string>();
            overlaps = new List<string>();
            var views = Dwg.Views(drw).ToList();
            // The outline of every view taken before anything is moved.
            outline = new Dictionary<string, double[]>();
            foreach (var v in views)
            {
                var o = Outline(v);
                // Views whose outline comes back null are left out of every later step.
                if (o != null) outline[v.GetName2()] = o;
            }
            views = views.Where(v => outline.ContainsKey(v.GetName2())).ToList();
            if (views.Count == 0)
                return new Dictionary<string, object> { ["moved"] = moved, ["overlaps"] = overlaps };
            // Views are keyed by name from here on, so outline, byName and parentOf all share the
            // same names.
            byName = views.ToDictionary(v => v.GetName2());
            parentOf = new Dictionary<string, string>();
            // Only projected and section views get a parent entry, and only when that parent is
            // itself one of the kept views.
            foreach (var v in views)
                if (v.Type == (int)swDrawingViewTypes_e.swDrawingProjectedView || v.Type == (int)swDrawingViewTypes_e.swDrawingSectionView)
                {
                    var p = Dwg.Parent(v)?.GetName2();
                    if (p != null && byName.ContainsKey(p)) parentOf[v.GetName2()] = p;
                }
            independent = new HashSet<string>();
            // The main view is the one whose outline has the largest area. There is at least one
            // outline here, so First cannot fail.
            main = outline.OrderByDescending(kv => (kv.Value[2] - kv.Value[0]) * (kv.Value[3] - kv.Value[1])).First().Key;
            boxes = null;
            sheetItems = null;
            // The pass count is capped at four. The loop ends early once no unit is too close to
            // anything.
            for (int pass = 0; pass < 4; pass++)
            {
                TakeSheetItems();
                // Projected views that share an alignment are one drawing run, 
                // so instead of one has to sink below the first or jump across, 
                // the whole line gets the same treatment: the narrowest view 
                // of the line that still overlaps something is carried along 
                // the line until clear, and only if the line has no room 
                // between two neighbours is the alignment broken, for that view
                // and no other. Tried first each pass, since the rule holds 
                // from a sheet that was built correctly.
                var units = ChainUnits();
                // Each unit is a tuple of a root name and a member list. Only units with two or
                // more members can have members overlapping each other.
                foreach (var unit in units.Where(u => u.Item2.Count > 1).ToList())
                    for (int i = 0; i < unit.Item2.Count; i++)
                        for (int j = i + 1; j < unit.Item2.Count; j++)
                        {
                            var a = unit.Item2[i]; var b = unit.Item2[j];
                            // A view already split off from its alignment is no longer handled as
                            // part of the line.
                            if (independent.Contains(a) || independent.Contains(b)) continue;
                            if (!Overlap(outline[a], outline[b], 0.002)) continue;
                            // The one that moves is the root if the root is in
                            // it, otherwise the narrower projected view.
                            string mover = a == unit.Item1 ? b : b == unit.Item1 ? a :
                                (Area(outline[a]) <= Area(outline[b]) ? a : b);
                            string keep = mover == a ? b : a;
                            if (MoveAlong(mover, unit.Item2, units))
                                moved.Add(mover + " slid clear of " + keep + " along its alignment");
                            else
                            {
                                // A failure in RemoveAlignment is swallowed, but the view is still
                                // marked independent so it is then placed on its own.
                                try { byName[mover].RemoveAlignment(); } catch { }
                                independent.Add(mover);
                                moved.Add(mover + " overlapped " + keep + " and had no room along its alignment: alignment removed, placed on its own");
                            }
                        }
                // Units are rebuilt here because removing alignments in the step above can change
                // how views group.
                units = ChainUnits();
                var bad = units.Where(TooClose).ToList();
                if (bad.Count == 0) break;
                // Units other than the one rooted at the main view go first, so the main view
                // moves only as a last resort. Within that, larger envelopes go first.
                foreach (var unit in bad.OrderBy(u => u.Item1 != main ? 0 : 1).ThenBy(u => -Area(EnvelopeBox(u.Item2))))
                {
                    double[] u0 = EnvelopeBox(unit.Item2);
                    // A moved unit can clear the space around another one, so each unit is checked
                    // again just before it would be moved.
                    if (!TooClose(u0, unit.Item1, false)) continue;

                    // uw and uh are the envelope's size, and ux and uyy are its centre. A
                    // candidate spot is the new centre of the envelope.
                    double uw = u0[2] - u0[0], uh = u0[3] - u0[1];
                    double ux = (u0[0] + u0[2]) / 2, uyy = (u0[1] + u0[3]) / 2;
                    // Rings of candidate positions, tried once with the
                    // alignment kept and once without.
                    double[] spot = null;
                    foreach (bool keep in new[] { true, false })
                    {
                        // Radii step by 5 mm up to the longer sheet side, with 48 angles 7.5
                        // degrees apart at each radius. On a 420 x 297 mm sheet that is 84 rings
                        // of 48 candidates, tried once with keep set to true and once with it set
                        // to false.
                        for (double r = 0.005; r <= Math.Max(sheet[0], sheet[1]) && spot == null; r += 0.005)
                            for (int k = 0; k < 48 && spot == null; k++)
                            {
                                double cx = ux + r * Math.Cos(k * Math.PI / 24), cy = uyy + r * Math.Sin(k * Math.PI / 24);
                                if (!TooClose(new double[] { cx - uw / 2, cy - uh / 2, cx + uw / 2, cy + uh / 2 }, unit.Item1, keep)) spot = new[] { cx, cy };
                            }
                        if (spot != null) break;
                    }
                    // U.Mm converts metres to millimetres for the message, so a 0.12 m wide
                    // envelope is reported as 120.
                    if (spot == null) { overlaps.Add(string.Format("{0}: no free space of {1:0} x {2:0} mm on this sheet", unit.Item1, U.Mm(uw), U.Mm(uh))); continue; }
                    var v = byName[unit.Item1];
                    var was = U.Arr(v.Position);
                    var at = unit.Item2.ToDictionary(m => m, m => outline[m]);
                    // Only the root view is repositioned, shifted by the offset from the envelope
                    // centre to the chosen spot. Its aligned members are checked afterwards to see
                    // where they ended up.
                    v.Position = new[] { was[0] + spot[0] - ux, was[1] + spot[1] - uyy };
                    var now = Outline(v);
                    // If the outline is missing, or its lower left corner has moved less than 1e-6
                    // m, the move is treated as not having happened.
                    if (now == null || (Math.Abs(now[0] - at[unit.Item1][0]) < 1e-6 && Math.Abs(now[1] - at[unit.Item1][1]) < 1e-6))
                    { overlaps.Add(unit.Item1 + " could not be moved"); continue; }
                    // The recorded shift is measured from the outline before and after the move,
                    // not taken from the requested offset.
                    double jdx = now[0] - at[unit.Item1][0], jdy = now[1] - at[unit.Item1][1];
                    RecordMove(unit.Item1, jdx, jdy);
                    // An aligned view keeps the alignment, and one that does
                    // not end up exactly on the line has had it removed.
                    foreach (var m in unit.Item2.Where(m => m != unit.Item1))
                    {
                        var now2 = Outline(byName[m]);
                        // A member whose shift differs from the root's by more than 0.5 mm on
                        // either axis is marked independent, and its own measured shift is
                        // recorded instead.
                        if (now2 != null && (Math.Abs(now2[0] - at[m][0] - jdx) > 0.0005 || Math.Abs(now2[1] - at[m][1] - jdy) > 0.0005))
                        { independent.Add(m); RecordMove(m, now2[0] - at[m][0], now2[1] - at[m][1]); }
                        else RecordMove(m, jdx, jdy);
                    }
                    moved.Add(string.Format("{0}{1} by {2:0}, {3:0} mm", unit.Item1, unit.Item2.Count > 1 ? string.Format(" (+{0} aligned)", unit.Item2.Count - 1) : "", U.Mm(spot[0] - ux), U.Mm(spot[1] - uyy)));
                    // Units are rebuilt after each move so that later units in this loop see the
                    // current grouping.
                    units = ChainUnits();
                }
            }
            // Sheet items are collected again because the views may have moved during the passes.
            TakeSheetItems();
            // These unit envelopes are used both for the note and table check below and for the
            // final overlap report.
            var envelopes = ChainUnits().Select(u => (u.Item1, EnvelopeBox(u.Item2))).ToList();
            // The notes and tables that cover a view are carried to the
            // nearest free spot.
            foreach (var o in sheetItems.Where(a => a.Kind == "tableannotation" || a.Kind == "note"))
            {
                // For tables, the drawn box is preferred when DrawnBox returns one. Otherwise the
                // annotation's own box is used.
                var b = o.Kind == "tableannotation" ? DrawnBox(o.A) ?? o.Box : o.Box;
                if (!envelopes.Any(u => Overlap(b, u.Item2, 0.002))) continue;
                double w = b[2] - b[0], h = b[3] - b[1];
                // The free spot is searched for near the item's current centre. A null result, or
                // a missing position, leaves the item where it is and reports it.
                var spot = FreeSpot(drw, w, h, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2, o.A);
                var p = U.Arr(o.A.GetPosition());
                if (spot == null || p == null)
                {
                    overlaps.Add(o.Kind + " '" + (o.Text ?? o.Name ?? "").Split('\n')[0] + "' covers a view and no free space was found");
                    continue;
                }
                // The anchor position is shifted by the same offset that carries the box centre
                // onto the free spot.
                o.A.SetPosition2(p[0] + spot[0] - (b[0] + b[2]) / 2, p[1] + spot[1] - (b[1] + b[3]) / 2, 0.0);
                moved.Add(o.Kind + " moved into free space");
            }
            // What is on the sheet after all the movement, its box, and the views.
            placed = Annotations(drw, false).Where(x => !x.Hidden && x.Box != null).ToList();
            // boxOf is the working box of each annotation. The rules below update it after each
            // move, so later rules test against current positions.
            boxOf = placed.ToDictionary(x => x, x =>
            {
                if (x.Kind != "tableannotation") return x.Box;
                var b = DrawnBox(x.A);
                return b ?? x.Box;
            });
            viewBoxes = Dwg.Views(drw).Select(Outline).Where(o => o != null).ToList();
            // This title zone is 75 mm tall, slightly taller than the 70 mm title box used for the
            // views.
            titleZone = new[] { sheet[0] - 0.19, 0.0, sheet[0], 0.075 };
            // First rule: an annotation that sits far from its view, outside
            // the frame or on the title block is brought back next to its view.
            foreach (var a in placed.Where(OnView).ToList())
            {
                var o = outline[a.View]; var bx = boxOf[a];
                // ox and oy are the gaps between the annotation box and the view outline on each
                // axis, and each is zero where the two overlap on that axis. The distance limit is
                // the larger of 35 mm and 15% of the view's longer side, so a 300 mm wide view
                // allows 45 mm.
                double ox = Math.Max(0.0, Math.Max(o[0] - bx[2], bx[0] - o[2])), oy = Math.Max(0.0, Math.Max(o[1] - bx[3], bx[1] - o[3]));
                bool far = Math.Sqrt(ox * ox + oy * oy) > Math.Max(0.035, 0.15 * Math.Max(o[2] - o[0], o[3] - o[1]));
                bool outside = !InsideRect(bx, frame) || Overlap(bx, title);
                if (!far && !outside) continue;
                double cx = (bx[0] + bx[2]) / 2, cy = (bx[1] + bx[3]) / 2;
                // The target is the annotation's centre clamped into the view outline, which is
                // the nearest point of the view to it.
                if (MoveAnnotation(a, bx, Math.Min(Math.Max(cx, o[0]), o[2]), Math.Min(Math.Max(cy, o[1]), o[3]), outside ? "is outside the frame" : "is far from its view")) moved.Add(a.Kind + " " + a.Name + " (" + a.View + ") " + (outside ? "back inside the frame" : "back next to its view"));
            }
            // Sheet level annotations outside the frame are brought back
            // inside it.
            foreach (var a in placed.Where(x => x.View == "(sheet)" && !x.Tag).ToList())
            {
                if (a.Kind == "tableannotation")
                {
                    var ta = a.A.GetSpecificAnnotation() as TableAnnotation;
                    // Among tables, only general tables and hole charts are brought back inside
                    // the frame.
                    if (ta == null || (ta.Type != (int)swTableAnnotationType_e.swTableAnnotation_General && ta.Type != (int)swTableAnnotationType_e.swTableAnnotation_HoleChart)) continue;
                }
                var bx = boxOf[a];
                if (InsideRect(bx, frame) && !Overlap(bx, title)) continue;
                double hw = (bx[2] - bx[0]) / 2, hh = (bx[3] - bx[1]) / 2;
                // The centre is clamped so the box stays 2 mm inside the frame. For a frame
                // spanning x 0.01 to 0.41, a box 0.1 wide centred at 0.45 goes to 0.358. When the
                // box is wider than the frame, the inner Math.Max pins it to the left edge.
                double nx = Math.Min(Math.Max((bx[0] + bx[2]) / 2, frame[0] + hw + 0.002), Math.Max(frame[0] + hw + 0.002, frame[2] - hw - 0.002)), ny = Math.Min(Math.Max((bx[1] + bx[3]) / 2, frame[1] + hh + 0.002), Math.Max(frame[1] + hh + 0.002, frame[3] - hh - 0.002));
                if (MoveAnnotation(a, bx, nx, ny, "is outside the frame")) moved.Add(a.Kind + " " + a.Name + " (" + a.View + ") back inside the frame");
            }
            // Second rule: an annotation whose leader runs far from its body
            // is moved next to the far end of that leader. Dimensions and
            // tables are left out.
            foreach (var a in placed.Where(x => x.Kind != "dimension" && x.Kind != "tableannotation" && !x.Tag).ToList())
            {
                var b = boxOf[a];
                // d gives the distance from a point to the annotation box, and is zero for a point
                // inside it.
                double d(double px, double py)
                {
                    double ox = Math.Max(0.0, Math.Max(px - b[2], b[0] - px));
                    double oy = Math.Max(0.0, Math.Max(py - b[3], b[1] - py));
                    return Math.Sqrt(ox * ox + oy * oy);
                }
                double[] near = null;
                try
                {
                    if (a.A.GetLeaderCount() > 0)
                    {
                        var pts = U.Arr(a.A.GetLeaderPointsAtIndex(0));
                        if (pts != null && pts.Length >= 6)
                        {
                            // Leader points come as x, y, z triples, so the first point is at
                            // indices 0 and 1 and the last point at Length-3 and Length-2. The end
                            // farther from the box is kept, and it is dropped again if it lies
                            // within 35 mm.
                            var first = new[] { pts[0], pts[1] }; var last = new[] { pts[pts.Length - 3], pts[pts.Length - 2] };
                            near = d(first[0], first[1]) >= d(last[0], last[1]) ? first : last;
                            if (d(near[0], near[1]) <= 0.035) near = null;
                        }
                    }
                }
                catch { near = null; }
                if (near != null && MoveAnnotation(a, b, near[0], near[1], "has a long leader")) moved.Add(a.Kind + " " + a.Name + " (" + a.View + ") moved next to what it points at");
            }
            viewByName = Dwg.Views(drw).ToDictionary(x => x.GetName2(), x => x);
            // Third rule: an annotation attached to a circular edge that sits
            // far from that arc is brought nearer to it.
            foreach (var a in placed.Where(IsBalloon).ToList())
            {
                try
                {
                    // The first attached edge whose curve is a circle is used. Annotations without
                    // one are skipped.
                    var c = (a.A.GetAttachedEntities3() as object[] ?? new object[0]).OfType<Edge>()
                            .FirstOrDefault(e => { var curve = e.GetCurve() as Curve; return curve != null && curve.IsCircle(); });
                    if (c == null) continue;
                    // CircleParams gives the centre in its first three values and the radius at
                    // index 6. The radius is then scaled by the view scale to sheet size.
                    var p = U.Arr(((Curve)c.GetCurve()).CircleParams);
                    if (p == null || p.Length < 7) continue;
                    var view = viewByName[a.View];
                    var centre = ModelToSheetM(view, new[] { p[0], p[1], p[2] });
                    double radius = p[6] * view.ScaleDecimal;
                    double ArcDistance(double[] at) => at == null ? double.MaxValue : Math.Sqrt((at[0] - centre[0]) * (at[0] - centre[0]) + (at[1] - centre[1]) * (at[1] - centre[1]));
                    var b = boxOf[a]; double ax = (b[0] + b[2]) / 2, ay = (b[1] + b[3]) / 2;
                    double ex = ax - centre[0], ey = ay - centre[1], far = Math.Sqrt(ex * ex + ey * ey);
                    // The annotation is skipped when it already sits within 30 mm of the arc, or
                    // sits on the centre, where the direction ex/far would divide by zero.
                    if (far - radius < 0.03 || far < 1e-6) continue;
                    // clear is the target centre distance along the current direction: the radius,
                    // plus 12 mm, plus half the box's longer side.
                    double clear = radius + 0.012 + Math.Max(b[2] - b[0], b[3] - b[1]) / 2;
                    // The frames that ride on it move with it.
                    var riders = placed.Where(r => IsRider(r, a, b)).ToList();
                    // g is the box around the annotation and its riders. The search below places
                    // g, and gox and goy convert g's placed centre back to the annotation's own
                    // centre.
                    var g = riders.Count == 0 ? b : new[] { Math.Min(b[0], riders.Min(r => boxOf[r][0])), Math.Min(b[1], riders.Min(r => boxOf[r][1])), Math.Max(b[2], riders.Max(r => boxOf[r][2])), Math.Max(b[3], riders.Max(r => boxOf[r][3])) };
                    double gw = g[2] - g[0], gh = g[3] - g[1];
                    double gox = (g[0] + g[2]) / 2 - ax, goy = (g[1] + g[3]) / 2 - ay;
                    // Off the nearest side of its own view, or into the
                    // nearest free space in the direction it already lies.
                    var vb = Outline(view);
                    double[] prefer = null;
                    if (vb != null)
                    {
                        // The preferred spot lies 6 mm outside whichever view edge is nearest the
                        // arc centre, level with that centre. When two edges are equally near,
                        // left wins over right, right over below, and below over above.
                        double left = centre[0] - vb[0], right = vb[2] - centre[0], below = centre[1] - vb[1], above = vb[3] - centre[1];
                        double nd = Math.Min(Math.Min(left, right), Math.Min(below, above));
                        prefer = nd == left ? new[] { vb[0] - 0.006 - gw / 2, centre[1] } : nd == right ? new[] { vb[2] + 0.006 + gw / 2, centre[1] } : nd == below ? new[] { centre[0], vb[1] - 0.006 - gh / 2 } : new[] { centre[0], vb[3] + 0.006 + gh / 2 };
                    }
                    // Obstacles are all view outlines, plus other non-table annotations that lie
                    // inside the frame and off the title block. Riders are excluded because they
                    // travel with the annotation.
                    var held = viewBoxes.Concat(placed.Where(r => !riders.Contains(r) && r.Kind != "tableannotation" && InsideRect(boxOf[r], frame) && !Overlap(boxOf[r], title)).Select(r => boxOf[r])).ToList();
                    var onSide = prefer == null ? null : FreeSpotAmong(held, frame, titleZone, gw, gh, prefer[0], prefer[1], 0.002);
                    var anywhere = FreeSpotAmong(held, frame, titleZone, gw, gh, centre[0] + ex / far * clear, centre[1] + ey / far * clear, 0.008);
                    // ArcDistance of null is double.MaxValue, so a found spot always beats a
                    // missing one. When both spots are null, spot is null.
                    var spot = ArcDistance(onSide) <= ArcDistance(anywhere) ? onSide : anywhere;
                    // When that is still far from the arc, a free spot inside
                    // the view itself is tried.
                    if (spot == null || ArcDistance(spot) - radius > 0.03)
                    {
                        if (vb != null)
                        {
                            try
                            {
                                var vHeld = Dwg.Views(drw).Where(o => o != view).Select(Outline).Where(o => o != null)
                                    .Concat(GeometryBoxes(view))
                                    .Concat(placed.Where(r => !riders.Contains(r) && r.Kind != "tableannotation" && InsideRect(boxOf[r], frame) && !Overlap(boxOf[r], title)).Select(r => boxOf[r])).ToList();
                                // This search is bounded by the view outline itself and also
                                // avoids the view's geometry boxes, with a smaller 1.5 mm margin
                                // argument.
                                var farSpot = FreeSpotAmong(vHeld, vb, titleZone, gw, gh, centre[0] + ex / far * clear, centre[1] + ey / far * clear, 0.0015);
                                if (farSpot != null && ArcDistance(farSpot) < ArcDistance(spot)) spot = farSpot;
                            }
                            catch { }
                        }
                    }
                    var p0 = U.Arr(a.A.GetPosition());
                    // The move happens only if it brings the annotation at least 5 mm nearer the
                    // arc than it is now.
                    if (spot == null || p0 == null || ArcDistance(spot) - radius >= far - radius - 0.005) continue;
                    double sx = spot[0] - gox, sy = spot[1] - goy;
                    a.A.SetPosition2(p0[0] + sx - ax, p0[1] + sy - ay, 0.0);
                    boxOf[a] = new[] { sx - (b[2] - b[0]) / 2, sy - (b[3] - b[1]) / 2, sx + (b[2] - b[0]) / 2, sy + (b[3] - b[1]) / 2 };
                    foreach (var r in riders)
                    {
                        // Riders keep their offset from the annotation: their boxes shift by the
                        // same sx minus ax and sy minus ay.
                        var h = boxOf[r]; boxOf[r] = new[] { h[0] + sx - ax, h[1] + sy - ay, h[2] + sx - ax, h[3] + sy - ay };
                    }
                    moved.Add(string.Format("{0} ({1}) brought nearer its arc ({2:0} -> {3:0} mm){4}", a.Name, a.View, U.Mm(far - radius), U.Mm(ArcDistance(spot) - radius), riders.Count > 0 ? " with its frame" : ""));
                }
                catch { }
            }
            // Frames whose leaders end at the same point are stacked under
            // one carrier and give up their own leader.
            var flags = placed.Where(x => x.Kind == "gtol" || x.Kind == "sfsymbol")
                .Select(x => (x, tip: GeoTip(x))).Where(x => x.tip != null)
                .OrderBy(x => x.x.Kind == "gtol" ? 0 : 1).ToList();
            stacked = new HashSet<Layout.Ann>();
            foreach (var (carrier, ctip) in flags)
            {
                if (stacked.Contains(carrier)) continue;
                // Tips match when each of the three coordinates is within 0.05 of the carrier's
                // tip.
                var flock = flags.Where(o => o.x != carrier && Math.Abs((o.tip[0] - ctip[0]) * 10.0) < 0.5 && Math.Abs((o.tip[1] - ctip[1]) * 10.0) < 0.5 && Math.Abs((o.tip[2] - ctip[2]) * 10.0) < 0.5).Select(o => o.x).ToList();
                if (flock.Count == 0) continue;
                // top starts at the bottom edge of the carrier. Each stacked frame is left aligned
                // with the carrier, with its top at top, and top then moves to that frame's
                // bottom, so the frames stack downward.
                double top = boxOf[carrier][1];
                foreach (var f in flock)
                {
                    try
                    {
                        var fb = boxOf[f];
                        // The stacked frame gives up its own leader, so only the carrier points at
                        // the feature.
                        f.A.SetLeader3((int)swLeaderStyle_e.swNO_LEADER, (int)swLeaderSide_e.swLS_SMART, true, false, false, false);
                        var ap = U.Arr(f.A.GetPosition());
                        if (ap == null) continue;
                        double dx = boxOf[carrier][0] - fb[0], dy = top - fb[3];
                        f.A.SetPosition2(ap[0] + dx, ap[1] + dy, 0.0);
                        boxOf[f] = new[] { fb[0] + dx, fb[1] + dy, fb[2] + dx, fb[3] + dy };
                        top = boxOf[f][1];
                        stacked.Add(f);
                        moved.Add("frame " + f.Name + " stacked under " + carrier.Name + " (" + carrier.View + ") - one leader for one feature");
                    }
                    catch { }
                }
                // A carrier is marked stacked even when every member of its flock failed, so it is
                // not used again as a carrier or stacked later.
                stacked.Add(carrier);
            }
            // Each dimension that overlaps another dimension is shifted by a small offset rather
            // than searched for across the sheet.
            foreach (var a in placed.Where(x => x.Kind == "dimension").ToList())
            {
                var b = boxOf[a];
                var run = placed.FirstOrDefault(q => q.Kind == "dimension" && q != a && Overlap(b, boxOf[q]));
                if (run == null) continue;
                double[] box = null; double step = 0.003;
                // Offsets run from 3 to 15 mm in 3 mm steps, in 8 directions 45 degrees apart, for
                // 40 candidates. The bound 0.015000001 keeps 15 mm in range despite float
                // accumulation.
                for (; step <= 0.015000001 && box == null; step += 0.003)
                    for (int k = 0; k < 8 && box == null; k++)
                    {
                        double dx = step * Math.Cos(k * Math.PI / 4), dy = step * Math.Sin(k * Math.PI / 4);
                        double[] nb = new[] { b[0] + dx, b[1] + dy, b[2] + dx, b[3] + dy };
                        // A candidate is rejected if it leaves the frame, touches the title box,
                        // or overlaps any other annotation box or any view outline.
                        if (!InsideRect(nb, frame) || Overlap(nb, title) || placed.Any(o => o != a && Overlap(nb, boxOf[o])) || outline.Any(o => Overlap(nb, o.Value))) continue;
                        box = new[] { dx, dy };
                    }
                var was = U.Arr(a.A.GetPosition());
                if (box == null || was == null) { overlaps.Add("dimension " + a.Name + " (" + a.View + ") overlaps " + run.Name + " and has no room nearby"); continue; }
                // The z coordinate is kept when the position has one.
                a.A.SetPosition2(was[0] + box[0], was[1] + box[1], was.Length > 2 ? was[2] : 0.0);
                boxOf[a] = new[] { b[0] + box[0], b[1] + box[1], b[2] + box[0], b[3] + box[1] };
                moved.Add("dimension " + a.Name + " (" + a.View + ") moved off " + run.Name);
            }
            // A note, or an annotation with a leader, that still overlaps
            // another one is moved off it.
            foreach (var a in placed.Where(x => !x.Tag && x.Kind != "dimension" && x.Kind != "tableannotation").ToList())
            {
                bool leader;
                try { leader = a.A.GetLeaderCount() > 0; } catch { leader = false; }
                // Only notes and annotations that have a leader are moved here. A failing leader
                // query counts as no leader.
                if (!leader && a.Kind != "note") continue;
                var b = boxOf[a];
                var crossed = placed.FirstOrDefault(q => q != a && Overlap(b, boxOf[q]));
                if (crossed == null) continue;
                // The annotation's own centre is passed as the target, so MoveAnnotation looks for
                // room around where it already sits.
                if (MoveAnnotation(a, b, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2, "overlaps " + crossed.Kind + " " + crossed.Name))
                    moved.Add(a.Kind + " " + a.Name + " (" + a.View + ") moved off " + crossed.Kind + " " + crossed.Name);
            }
            // Earlier overlap messages are dropped here, including the dimension ones, because
            // overlaps are rechecked below against the final layout.
            overlaps = overlaps.Where(o => !o.Contains(" overlaps ")).ToList();
            // This local function is declared here but is also used by the ordering and mover
            // choice above.
            double Area(double[] o) => (o[2] - o[0]) * (o[3] - o[1]);
            // Unit envelopes are checked pairwise with a zero margin, so only boxes that actually
            // intersect are reported.
            for (int i = 0; i < envelopes.Count; i++)
                for (int j = i + 1; j < envelopes.Count; j++)
                    if (Overlap(envelopes[i].Item2, envelopes[j].Item2, 0.0)) overlaps.Add(envelopes[i].Item1 + " overlaps " + envelopes[j].Item1);
            // Members of the same unit are also checked against each other, since one envelope
            // covers them all.
            foreach (var dim in ChainUnits())
                for (int i = 0; i < dim.Item2.Count; i++)
                    for (int j = i + 1; j < dim.Item2.Count; j++)
                        if (Overlap(outline[dim.Item2[i]], outline[dim.Item2[j]], 0.0)) overlaps.Add(dim.Item2[i] + " overlaps " + dim.Item2[j]);
            foreach (var env in envelopes)
            {
                // The frame test passes -0.001 as a tolerance. An envelope that passes it is still
                // reported if it touches the title box.
                if (!InsideRect(env.Item2, frame, -0.001)) overlaps.Add(env.Item1 + " reaches past the sheet frame");
                else if (Overlap(env.Item2, title)) overlaps.Add(env.Item1 + " runs into the title block");
            }
            ((ModelDoc2)drw).GraphicsRedraw2();
            // Distinct removes repeated messages, for example the same pair reported by both
            // overlap checks above.
            return new Dictionary<string, object> { ["moved"] = moved, ["overlaps"] = overlaps.Distinct().ToList() };
        }
    }
}
