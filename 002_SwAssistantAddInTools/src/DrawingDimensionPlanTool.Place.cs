/*
 * Turns one planned dimensioning item into SOLIDWORKS drawing annotations in a given view, and
 * picks the work from the item's kind. Some kinds are handed to other registered tools through
 * Run, with a dictionary of arguments built here. Others call the SOLIDWORKS API directly:
 * diameter dimensions, hatches and surface finish symbols. Placement points come from Beside,
 * which offsets from the resolved entity, and entity ids are turned back into model objects by
 * Resolve for each view. Several branches reset the document selection before and after their own
 * selections, so one step's picks do not leak into the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed partial class DrawingDimensionPlanTool : SwTool
    {
        /// <summary>Place a kind's dimensions, datums, symbols and marks in a view; the resulting calls.</summary>
        private static object Place(ToolContext ctx, DrawingDoc drw, ModelDoc2 doc, Dictionary<string, SwTool> tools,
            View v, Args item, string kind, List<string> visible = null)
        {
            // The view's name is what the sub-tools take, and what ActivateView and the error
            // messages use.
            string name = v.GetName2();
            switch (kind)
            {
                // An overall envelope dimension: the view is made active first, then the work is
                // left entirely to Overall.
                case "overall":
                    drw.ActivateView(name);
                    return Overall(ctx, drw, doc, v, item);
                case "datum":
                    {
                        string en = item.ReqStr("entity");
                        // The datum symbol goes beside the resolved entity at an offset of 6, and
                        // the label is passed through as given.
                        return Run(tools, ctx, "drawing_add_datum", new Dictionary<string, object>
                        {
                            ["view"] = name,
                            ["entity_id"] = en,
                            ["label"] = item.ReqStr("label"),
                            ["position_mm"] = Beside(ctx, v, Resolve(ctx, v, en), 6).Cast<object>().ToList()
                        });
                    }
                case "frame":
                    {
                        string en = item.ReqStr("entity");
                        // The characteristic text is normalised by Characteristic, and the later
                        // choices compare against the normalised value "position".
                        string ch = Characteristic(item.ReqStr("characteristic"));
                        // For position tolerances the controlled element is the axis, and for
                        // anything else it is the surface. A diameter zone is on by default only
                        // when the characteristic is position and Round says the entity is round.
                        // An explicit diameter_zone value overrides that default.
                        var call = new Dictionary<string, object>
                        {
                            ["view"] = name,
                            ["entity_id"] = en,
                            ["characteristic"] = ch,
                            ["tolerance_mm"] = item.ReqNum("tolerance_mm"),
                            ["standard"] = "ISO 1101:2017",
                            ["controlled_element"] = ch == "position" ? "axis" : "surface",
                            ["diameter_zone"] = item.Bool("diameter_zone", ch == "position" && Round(Resolve(ctx, v, en))),
                            ["position_mm"] = Beside(ctx, v, Resolve(ctx, v, en), 22).Cast<object>().ToList()
                        };
                        // Each list entry may itself hold several datums, split on pipes, commas,
                        // semicolons or whitespace. For example, "A|B" and "C" become A, B, C.
                        List<string> datums = item.StrList("datums").SelectMany(d => Regex.Split(d ?? "", @"[|,;\s]+")).ToList();
                        if (datums.Count == 0)
                        {
                            // A fallback for when datums came as one plain string instead of a
                            // list.
                            string dm0 = item.Str("datums");
                            if (dm0 != null) datums = Regex.Split(dm0, @"[|,;\s]+").ToList();
                        }
                        // Only one- or two-letter references are kept, upper-cased, and the empty
                        // pieces left by splitting are dropped. For example, "a, b2 ,C" gives A
                        // and C, because B2 fails the letter-only pattern.
                        datums = datums.Select(d => d.Trim().ToUpperInvariant()).Where(d => Regex.IsMatch(d, @"^[A-Z]{1,2}$")).ToList();
                        if (datums.Count > 0) call["datums"] = datums.Cast<object>().ToList();
                        // One frame can carry several features - mark a pattern's circles at once.
                        string above = item.Str("above");
                        if (above != null && above.Trim().Length > 0) call["above"] = above;
                        else if (item.Num("count", 0) > 1) call["above"] = $"{(int)item.Num("count", 0)}X";
                        // Attached to its own dimension?  Say so, and that is what gets placed.
                        View onView = v;
                        // First the feature is tried in the working view. HoleCallout returns a
                        // dimension reference when it finds one, or null when it does not.
                        string att = HoleCallout(drw, v, Resolve(ctx, v, en));
                        if (att == null)
                        {
                            object ty0 = Resolve(ctx, v, en);
                            // The other-view search runs only when the entity resolves to a face
                            // or an edge.
                            if (ty0 != null && ty0 is Face2 || ty0 is Edge)
                            {
                                // The feature's dimension may sit in another view of the sheet.
                                foreach (View av in Dwg.AllViews(drw).Where(x => !ReferenceEquals(x, v)))
                                {
                                    object resolved = null;
                                    // An id may not resolve in another view. A failed or null
                                    // resolve simply moves on to the next view.
                                    try { resolved = Resolve(ctx, av, en); } catch { }
                                    if (resolved == null) continue;
                                    string c = HoleCallout(drw, av, resolved);
                                    if (c != null) { att = c; onView = av; break; }
                                }
                            }
                        }
                        if (att == null)
                        {
                            object ty = Resolve(ctx, v, en);
                            if (ty != null && ty is Face2 || ty is Edge)
                            {
                                // The feature's dimension may sit on another sheet - look on every sheet,
                                // then come back to the one being worked on.
                                string home = SheetOf(v);
                                foreach (string sheet in ((drw.GetSheetNames() as string[]) ?? new string[0]).Where(n => n != home))
                                {
                                    try
                                    {
                                        // Each other sheet must be activated before its views are
                                        // listed. Any failure on one sheet skips to the next.
                                        drw.ActivateSheet(sheet);
                                        foreach (View av in Dwg.Views(drw))
                                        {
                                            object resolved = null;
                                            try { resolved = Resolve(ctx, av, en); } catch { }
                                            if (resolved == null) continue;
                                            string c = HoleCallout(drw, av, resolved);
                                            if (c != null) { att = c; onView = av; break; }
                                        }
                                        if (att != null) break;
                                    }
                                    catch { }
                                }
                                // The home sheet and view are restored only when nothing was
                                // found. After a hit, the sheet holding the callout stays active,
                                // so the frame lands on that view.
                                try { if (att == null) { drw.ActivateSheet(home); drw.ActivateView(v.GetName2()); } } catch { }
                            }
                        }
                        // Attached frames hang off the dimension, so they need no free position.
                        // The count text is dropped because the callout already carries it.
                        if (att != null)
                        {
                            call.Remove("position_mm");
                            call.Remove("above");   // the callout already names it
                            // The view is switched to wherever the callout was found, which may
                            // differ from the working view.
                            call["view"] = onView.GetName2();
                            call["attach_to_dimension"] = att;
                        }
                        return Run(tools, ctx, "drawing_add_gtol", call);
                    }
                case "hole":
                    {
                        // One edge id is required: the single entity, or else the first of the
                        // entities list.
                        string edgeId = item.Str("entity") ?? item.StrList("entities").FirstOrDefault()
                                        ?? throw new ToolException("hole: give the hole's circular edge id.");
                        try
                        {
                            // The first id leads, and duplicates are removed, so one hole listed
                            // twice still counts as a single candidate.
                            List<string> holeIds = new[] { edgeId }.Concat(item.StrList("entities")).Distinct().ToList();
                            double[] onView = Layout.Outline(v);
                            // Each candidate is ranked by its distance to the nearest side of the
                            // outline. With outline (0, 0, 100, 50), a point at (95, 25) scores
                            // min(95, 5, 25, 25) = 5. Any failure while ranking keeps the first
                            // id.
                            if (holeIds.Count > 1 && onView != null)
                            {
                                // Dimension the one nearest the view's border.
                                edgeId = holeIds
                                    .Select(id => (id, p: PointMm(Resolve(ctx, v, id))))
                                    .Where(x => x.p != null)
                                    .OrderBy(x => Math.Min(Math.Min(x.p[0] - onView[0], onView[2] - x.p[0]), Math.Min(x.p[1] - onView[1], onView[3] - x.p[1])))
                                    .Select(x => x.id).DefaultIfEmpty(edgeId).First();
                            }
                        }
                        catch { }
                        // Only the chosen edge may be selected, because AddDiameterDimension2
                        // dimensions whatever is currently selected.
                        doc.ClearSelection2(true);
                        Dwg.SelectInView(ctx, drw, v, new[] { edgeId }, false, false);
                        // The placement point is converted with U.M before the API call, which
                        // takes its coordinates in metres.
                        double[] at = Beside(ctx, v, Resolve(ctx, v, edgeId), 12);
                        DisplayDimension d = doc.AddDiameterDimension2(U.M(at[0]), U.M(at[1]), 0) as DisplayDimension
                                             ?? throw new ToolException("SOLIDWORKS could not dimension the hole here.");
                        // The count defaults to 1. A missing suffix becomes an empty string, so
                        // HoleSymbols always receives text.
                        int howMany = item.Int("count", 1);
                        string suffix = item.Str("suffix", null)?.Trim() ?? "";
                        string syms  = HoleSymbols(suffix);
                        // The whole callout can be one string with its own symbols.
                        string whole = item.Str("callout_text");
                        // A full callout text replaces the whole dimension text. It is encoded by
                        // SwSymbols.Encode and ignores count and suffix.
                        if (whole != null && whole.Trim().Length > 0)
                        {
                            d.SetText(0, SwSymbols.Encode(whole.Trim()));
                        }
                        else
                        {
                        // When CalloutText builds a complete string from the suffix and count,
                        // that string replaces the whole text. Otherwise the count and symbols are
                        // set part by part.
                        string min   = CalloutText(suffix, howMany);
                        if (min != null)
                        {
                            d.SetText(0, HoleSymbols(min));
                        }
                        else
                        {
                            // The count goes into text part 1, in front of the value. Existing
                            // text is kept only when it already has the diameter token, so 4 holes
                            // read "4X <MOD-DIAM>".
                            if (howMany > 1)
                            {
                                // A count goes in front of the diameter.
                                string t1 = d.GetText(1) ?? "";
                                d.SetText(1, $"{howMany}X " + (t1.Contains("<MOD-DIAM>") ? t1.Trim() : "<MOD-DIAM>"));
                            }
                            // Suffix symbols go into text part 2, after the value, separated by a
                            // leading space.
                            if (syms.Length > 0) d.SetText(2, " " + syms);
                        }
                        }
                        doc.ClearSelection2(true);
                        // The reported value is the dimension's system value turned into
                        // millimetres and rounded to 2 places. It is 0 when no dimension object
                        // comes back.
                        Annotation an = (Annotation)d.GetAnnotation();
                        return new
                        {
                            annotation = an.GetName(),
                            value_mm = Math.Round(U.Mm(d.GetDimension2(0)?.SystemValue ?? 0d), 2),
                            count = howMany
                        };
                    }
                case "size":
                    {
                        // At least one id is needed. The ids are passed straight to
                        // drawing_add_dimension, so two ids measure between two entities.
                        List<string> ids = item.StrList("entities");
                        if (ids.Count == 0) throw new ToolException("size: give one or two entity ids.");
                        // One cylindrical wall: its driving size (the diameter) is the dimension.
                        if (ids.Count == 1 && Resolve(ctx, v, ids[0]) is Face2 cyl
                            && cyl.GetSurface() is Surface cs && (cs.IsCylinder() || cs.IsCone()))
                        {
                            // A single cylinder or cone face is replaced by its circular edge with
                            // the largest radius, read from CircleParams index 6. On a cone this
                            // is the wider rim.
                            ModelDoc2 mdl = v.ReferencedDocument as ModelDoc2;
                            Edge rim = mdl == null ? null
                                : (cyl.GetEdges() as object[] ?? new object[0]).OfType<Edge>()
                                   .Where(e => { Curve c = e.GetCurve() as Curve; return c != null && c.IsCircle(); })
                                   .OrderByDescending(e => { try { double[] cp = U.Arr(((dynamic)e.GetCurve()).CircleParams); return cp != null && cp.Length >= 7 ? cp[6] : 0; } catch { return 0.0; } })
                                   .FirstOrDefault();
                            // If the rim cannot be registered, the face id is kept unchanged.
                            if (rim != null) { try { ids = new List<string> { ctx.Entities.Register(mdl, rim, "E") }; } catch (ToolException) { } }
                        }
                        var call = new Dictionary<string, object>
                        {
                            ["view"] = name,
                            ["entity_ids"] = ids.Cast<object>().ToList(),
                            ["position_mm"] = Beside(ctx, v, Resolve(ctx, v, ids[0]), 16).Cast<object>().ToList()
                        };
                        // The tolerance is forwarded in its raw form, so its shape is left to the
                        // dimension tool to interpret.
                        if (item.Has("tolerance")) call["tolerance"] = item.Obj("tolerance").Raw;
                        // The checks below read value_mm and dimension from the result, but only
                        // when it comes back as a dictionary.
                        object r = Run(tools, ctx, "drawing_add_dimension", call);
                        // A measured value under 0.05 mm in magnitude means the entities do not
                        // span the feature in this view. For example, both ids may name the same
                        // side. The dimension is then deleted and the item fails.
                        if (r is Dictionary<string, object> dm && dm.TryGetValue("value_mm", out object vm)
                            && vm != null && Math.Abs(Convert.ToDouble(vm, CultureInfo.InvariantCulture)) < 0.05
                            && dm.TryGetValue("dimension", out object dn))
                        {
                            doc.ClearSelection2(true);
                            if (doc.Extension.SelectByID2(Convert.ToString(dn), "DIMENSION", 0, 0, 0, false, 0, null, 0))
                                doc.Extension.DeleteSelection2(0);
                            doc.ClearSelection2(true);
                            throw new ToolException($"size: its entities measure {vm} mm in {name} - not the feature's two sides there (removed).");
                        }
                        // An angle between the two sides is not a size - a corner departs from 90° on purpose.
                        if (r is Dictionary<string, object> da && da.TryGetValue("dimension", out object an))
                        {
                            try
                            {
                                // The new dimension is selected by name to read its type. An
                                // angular one is deleted and reported. The ToolException is
                                // rethrown, but any other failure during the check is ignored.
                                doc.ClearSelection2(true);
                                if (doc.Extension.SelectByID2(Convert.ToString(an), "DIMENSION", 0, 0, 0, false, 0, null, 0)
                                    && ((SelectionMgr)doc.SelectionManager).GetSelectedObject6(1, -1) is DisplayDimension dim
                                    && ((IDisplayDimension)dim).GetType() == (int)swDimensionType_e.swAngularDimension)
                                {
                                    doc.Extension.DeleteSelection2(0);
                                    doc.ClearSelection2(true);
                                    throw new ToolException($"size: its entities meet at an angle in {name} - not a size (the angle removed; a right angle is implied).");
                                }
                                doc.ClearSelection2(true);
                            }
                            catch (ToolException) { throw; }
                            catch { }
                        }
                        // A pattern's size stands for its spacing too - say ×N when the feature does.
                        int n = item.Int("count", 0);
                        // Without a count above 1, a standalone token such as "4X" or "6x" in the
                        // feature text supplies it. "PATTERN 4X" gives 4, while "M4X0.7" does not
                        // match.
                        if (n <= 1 && Regex.Match(item.Str("feature") ?? "", @"(^|\s)(\d+)[xX](\s|$)") is Match cnt && cnt.Success
                            && int.Parse(cnt.Groups[2].Value) is int cn && cn > 1) n = cn;
                        // The dimension is reselected by its name to edit its prefix text.
                        if (n > 1 && r is Dictionary<string, object> dq && dq.TryGetValue("dimension", out object qn))
                        {
                            try
                            {
                                doc.ClearSelection2(true);
                                if (doc.Extension.SelectByID2(Convert.ToString(qn), "DIMENSION", 0, 0, 0, false, 0, null, 0)
                                    && ((SelectionMgr)doc.SelectionManager).GetSelectedObject6(1, -1) is DisplayDimension qd)
                                {
                                    string t1 = qd.GetText(1) ?? "";
                                    // The prefix is left alone if it already holds a count such as
                                    // "3X", so a count is never added twice.
                                    if (!Regex.IsMatch(t1, @"\d+\s*[xX]")) qd.SetText(1, $"{n}X " + t1);
                                }
                                doc.ClearSelection2(true);
                            }
                            catch { }
                        }
                        return r;
                    }
                case "heights":
                case "locate":
                    {
                        // The origin id is required. It leads both the datum choice and the auto
                        // direction.
                        string origin = item.ReqStr("origin");
                        var datumFaces = DatumFaceIds(ctx, drw, v);
                        // The datum-face ids for this view are gathered once and reused by the
                        // membership test and the datum choice below.
                        bool DatumsSpanView(string x) => datumFaces.Contains(x);
                        // The origin, its second face or a datum face seen edge-on across direction d.
                        string DatumFromFor(string d) => new[] { origin, item.Str("origin_2") }.Concat(datumFaces).FirstOrDefault(x =>
                            x != null && Resolve(ctx, v, x) is Face2 f && f.GetSurface() is Surface fs && fs.IsPlane()
                            && Math.Abs(InView(ctx, v, U.Arr(f.Normal))[d == "horizontal" ? 0 : 1]) > 0.9);
                        // Only the entities that show in this view are dimensioned. The caller's
                        // visible list takes precedence over the item's entities.
                        List<string> forms = (visible ?? item.StrList("entities")).Where(x => EntityVisibleIn(ctx, v, x)).ToList();
                        if (forms.Count == 0)
                            throw new ToolException(kind + ": none of its entities shows in this view.");
                        // A view with no outline falls back to an all-zero box, so the edge test
                        // and anchor points below still compute.
                        double[] view = Layout.Outline(v) ?? new double[4];
                        // Heights default to auto, a single direction, while locate defaults to
                        // both directions.
                        string direction = item.Str("direction", kind == "heights" ? "auto" : "both");
                        // Auto: the origin face's normal on the page picks the direction.
                        if (direction == "auto")
                        {
                            // A face normal that runs mostly up the page means vertical measuring.
                            // With no origin face, the default normal (0, 1, 0) also gives
                            // vertical.
                            var bf = Resolve(ctx, v, origin) as Face2;
                            var pg = bf != null ? InView(ctx, v, U.Arr(bf.Normal)) : new[] { 0.0, 1.0, 0.0 };
                            direction = Math.Abs(pg[1]) >= Math.Abs(pg[0]) ? "vertical" : "horizontal";
                        }
                        var placed = new List<dynamic>();
                        // This holds when every form is itself a datum face, for example the outer
                        // walls.
                        bool datumH = forms.All(DatumsSpanView);
                        // Unlike forms, this list always draws on the item's entities and leaves
                        // out the origin itself.
                        List<string> moves = item.StrList("entities")
                            .Where(x => EntityVisibleIn(ctx, v, x) && x != origin).ToList();
                        if (kind == "locate")
                        {
                            // Ordinates are tried when the forms are datum walls or when there are
                            // three or more features.
                            if (datumH || Math.Max(forms.Count, moves.Count) >= 3)
                            {
                                // Datum walls move as the forms. Otherwise the longer list is
                                // used, with ties going to moves.
                                List<string> motion = datumH ? forms : moves.Count >= forms.Count ? moves : forms;
                                var datumWalls = new List<string> { origin, item.Str("origin_2") };
                                datumWalls.AddRange(DatumFaceIds(ctx, drw, v));
                                // Size dimensions are requested only when the forms are not datum
                                // walls. The sizes flag defaults to true.
                                object sheet = OrdinateLocate(ctx, drw, doc, v, motion, datumWalls,
                                    !datumH && item.Bool("sizes", true), out string leftover);
                                if (sheet != null) return new { ordinates = sheet };
                                // From six features up, a failed ordinate layout is an error. From
                                // three to five, it falls through to the table and chain options
                                // below.
                                if (Math.Max(forms.Count, moves.Count) >= 6)
                                    throw new ToolException("locate: six or more features are located by ordinates from the outer walls, and " + leftover +
                                        ". Locate them in a view that shows the walls (datum faces) edge-on and the features' sides or circles.");
                            }
                        }
                        // A hole table with a model-space origin, for datum-wall forms that ask
                        // for a table.
                        if (kind == "locate" && datumH && item.Bool("table", false))
                        {
                            double[] o2 = PointMm(Resolve(ctx, v, origin));
                            bool projected = false;
                            if (o2 != null)
                            {
                                // The origin point is projected onto the plane of the second
                                // origin face. PlaneParams gives the normal first and then a root
                                // point in metres.
                                string o2n = item.Str("origin_2");
                                if (o2n != null && Resolve(ctx, v, o2n) is Face2 wallFace && wallFace.GetSurface() is Surface wallSurface && wallSurface.IsPlane())
                                {
                                    double[] wp = U.Arr(wallSurface.PlaneParams);
                                    if (wp != null && wp.Length >= 6)
                                    {
                                        double[] nrm = { wp[0], wp[1], wp[2] };
                                        double[] pt = { U.Mm(wp[3]), U.Mm(wp[4]), U.Mm(wp[5]) };
                                        // This is the signed distance along the normal, which is
                                        // then removed. A point (10, 5, 0) against the plane x = 0
                                        // with normal (1, 0, 0) gives distance 10 and the point
                                        // (0, 5, 0).
                                        double sd = (o2[0] - pt[0]) * nrm[0] + (o2[1] - pt[1]) * nrm[1] + (o2[2] - pt[2]) * nrm[2];
                                        o2 = new[] { o2[0] - sd * nrm[0], o2[1] - sd * nrm[1], o2[2] - sd * nrm[2] };
                                        projected = true;
                                    }
                                }
                            }
                            // Otherwise the origin face's datum corner, when there is one.
                            if (!projected && Resolve(ctx, v, origin) is Face2 pf
                                && DatumCorner(ctx, drw, v, pf, null) is double[] pc)
                            {
                                // The fallback origin is the datum corner of the origin face, when
                                // DatumCorner finds one. Otherwise the unprojected point, or null,
                                // is kept.
                                o2 = pc;
                            }
                            // The origin is listed first in the entities, ahead of the forms, and
                            // sizes are passed through raw when present.
                            Dictionary<string, object> ht = new Dictionary<string, object>();
                            ht["entities"] = new[] { origin }.Concat(forms).Cast<object>().ToList();
                            ht["origin_model_mm"] = o2 != null ? o2.Cast<object>().ToList() : null;
                            ht["sizes"] = item.Has("sizes") ? item.Raw["sizes"] : null;
                            Args adapted = new Args(ht);
                            return new { hole_table = HoleTable(ctx, drw, doc, v, adapted, new[] { origin }.Concat(forms).ToList()) };
                        }
                        // Six or more heights go to a levels table. A null result falls through to
                        // chain dimensions.
                        if (kind == "heights" && forms.Count >= 6)
                        {
                            object table = LevelsTable(ctx, drw, doc, tools, v, origin, forms, item);
                            if (table != null) return new { levels_table = table };
                        }
                        // Among the table options, only the positions table draws on the item's
                        // own visible entities instead of the caller's list.
                        List<string> gaps = item.StrList("entities").Where(x => EntityVisibleIn(ctx, v, x)).ToList();
                        if (kind == "locate" && Math.Max(forms.Count, gaps.Count) >= 6
                            && !datumH && item.Bool("table", false))
                        {
                            // The longer of the two lists is used for the positions table. A table
                            // that cannot be built ends the item with the reason PositionsTable
                            // gives.
                            object ptable = PositionsTable(ctx, drw, doc, tools, v, origin,
                                gaps.Count >= forms.Count ? gaps : forms, item, out string why, false);
                            if (ptable != null) return new { positions_table = ptable };
                            throw new ToolException("locate: six or more features go in a POSITIONS table - " + why);
                        }
                        var datumIdList = null as List<string>;
                        List<string> skipped = new List<string>();
                        // "both" yields two chains, horizontal and then vertical. Any other value
                        // is used as a single direction.
                        string[] dirs = direction == "both"
                            ? new[] { "horizontal", "vertical" }
                            : new[] { direction };
                        foreach (string d in dirs)
                        {
                            // A direction with no edge-on datum face is skipped, and the reason is
                            // kept for the final error.
                            string from = DatumFromFor(d);
                            if (from == null)
                            {
                                skipped.Add($"{d}: no datum face runs across it in {name}");
                                continue;
                            }
                            // Axis 0 is page x for horizontal chains, and axis 1 is page y for
                            // vertical chains.
                            int axisOf = d == "horizontal" ? 0 : 1;
                            // Features within 0.05 inch (0.03937 inch per mm) of the outline's
                            // starting edge are dropped. For example, 1 mm gives 0.039, which is
                            // too close.
                            var strung = forms.Where(x => (EntityCenterMm(ctx, v, x) is double[] cx)
                                                          && Math.Abs(cx[axisOf] - U.Mm(view[axisOf])) * 0.03937 >= 0.05).ToList();
                            if (strung.Count == 0) continue;
                            // The chain sits at the middle of the view along its own axis.
                            double on = d == "horizontal" ? U.Mm((view[0] + view[2]) / 2) : U.Mm((view[1] + view[3]) / 2);
                            // The chain is placed 10 mm outside the outline: below it for
                            // horizontal chains and to its left for vertical ones.
                            double[] anchorP = d == "horizontal" ? new[] { on, U.Mm(view[1]) - 10 }
                                                                 : new[] { U.Mm(view[0]) - 10, on };
                            // Each direction gives one baseline chain measured from the chosen
                            // datum face.
                            placed.Add(Run(tools, ctx, "drawing_dimension_chain", new Dictionary<string, object>
                            {
                                ["view"] = name,
                                ["origin_entity_id"] = from,
                                ["entity_ids"] = strung.Cast<object>().ToList(),
                                ["style"] = "baseline",
                                ["direction"] = d,
                                ["position_mm"] = anchorP.Cast<object>().ToList()
                            }));
                        }
                        // No chain means every direction failed. The collected reasons are joined
                        // into one message, and directions skipped only for having no feature off
                        // the edge add no reason.
                        if (placed.Count == 0) throw new ToolException(kind + ": " + string.Join("; ", skipped));
                        return placed;
                    }
                case "hatch":
                    {
                        // The entity must resolve to a face in this view, or the item fails.
                        string feid = item.ReqStr("entity");
                        Face2 floor = Resolve(ctx, v, feid) as Face2
                                      ?? throw new ToolException("hatch: give the floor's face id.");
                        drw.ActivateView(name);
                        // A floor whose plane already carries a hatch, matched by HatchedPlane, is
                        // reported as already done instead of being hatched twice.
                        string key = HatchableKey(floor);
                        var before = DrawingHatches(drw);
                        if (key != null && before.Any(h => HatchedPlane(h) == key))
                            return new { hatched = feid, already = true };
                        doc.ClearSelection2(true);
                        // InsertHatchedFace acts on the current selection, so the floor must be
                        // picked alone in the view.
                        if (!v.SelectEntity(floor, false))
                            throw new ToolException("hatch: the floor cannot be picked in " + name + ".");
                        doc.InsertHatchedFace();
                        doc.ClearSelection2(true);
                        // The hatch just added: whatever the drawing did not already carry.
                        var mine = DrawingHatches(drw).Skip(before.Count).ToList();
                        // The new hatches are taken as those past the earlier count, so none added
                        // means the insert failed.
                        if (mine.Count == 0) throw new ToolException("hatch: SOLIDWORKS added no hatch here.");
                        string pattern = item.Str("pattern");
                        // Pattern and scale are applied only when given. A failure on one hatch
                        // leaves that hatch as SOLIDWORKS made it.
                        foreach (SketchHatch h in mine)
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(pattern)) h.Pattern = pattern;
                                if (item.Has("scale")) h.Scale2 = item.Num("scale", 1);
                                h.Color = 9868950;     // grey
                            }
                            catch { }
                        doc.GraphicsRedraw2();
                        // The reported pattern is read back from the first new hatch, after any
                        // change.
                        return new { hatched = feid, pattern = mine[0].Pattern, colour = "grey" };
                    }
                case "callout":
                    {
                        // A feature named outside the view: a note with a leader to it.
                        string feid = item.ReqStr("entity");
                        string text = item.ReqStr("text");
                        string anchor = feid;
                        // The note anchors to the entity itself, unless it resolves to a face.
                        object at = Resolve(ctx, v, feid);
                        // A curved face can't carry the leader arrow - anchor to its longest edge.
                        if (at is Face2 face)
                        {
                            ModelDoc2 mdl = v.ReferencedDocument as ModelDoc2;
                            // Among the face's edges, the one with the highest EdgeRank wins, and
                            // ties go to the longest. Length is measured between the parameters at
                            // CurveParams2 indices 6 and 7, and a failed length counts as 0.
                            Edge rim = mdl == null ? null : (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>()
                                         .Select(e =>
                                         {
                                             double[] arg = U.Arr(e.GetCurveParams2());
                                             double len = 0;
                                             try { len = ((Curve)e.GetCurve()).GetLength3(arg[6], arg[7]); } catch { }
                                             return (e, ask: len);
                                         })
                                         .OrderByDescending(x => EdgeRank(ctx, v, x.e)).ThenByDescending(x => x.ask)
                                         .Select(x => x.e).FirstOrDefault();
                            // Registering the edge also moves the placement point, so the note
                            // sits beside the edge. If registration fails, the face stays the
                            // anchor.
                            if (rim != null)
                            {
                                try { anchor = ctx.Entities.Register(mdl, rim, "E"); at = rim; }
                                catch (ToolException) { }
                            }
                        }
                        // The note text is encoded by SwSymbols.Encode before it is passed to the
                        // note tool.
                        string call = SwSymbols.Encode(text);
                        object sym = Run(tools, ctx, "drawing_add_note", new Dictionary<string, object>
                        {
                            ["text"] = call,
                            ["view"] = name,
                            ["entity_id"] = anchor,
                            ["position_mm"] = Beside(ctx, v, at, 10).Cast<object>().ToList()
                        });
                        return new { text, leader_to = anchor, note = sym };
                    }
                case "roughness":
                    {
                        // InsertSurfaceFinishSymbol3 attaches to what is selected, so the entity
                        // is selected first.
                        string feid = item.ReqStr("entity");
                        doc.ClearSelection2(true);
                        Dwg.SelectInView(ctx, drw, v, new[] { feid }, false, true);
                        double[] co = Beside(ctx, v, Resolve(ctx, v, feid), 10);
                        // A number is an Ra value; anything else is a texture named in the symbol.
                        string raSpec = item.Raw.TryGetValue("ra_um", out object rv) ? Convert.ToString(rv, CultureInfo.InvariantCulture) : null;
                        string symbol; double? ra;
                        double raN = 3.2;
                        // A missing ra_um defaults to Ra 3.2. A numeric value is shown with up to
                        // three decimals, so 0.80 reads "Ra 0.8".
                        if (raSpec == null || double.TryParse(raSpec, NumberStyles.Float, CultureInfo.InvariantCulture, out raN))
                        {
                            ra = raSpec == null ? 3.2 : raN;
                            symbol = "Ra " + ra.Value.ToString("0.###", CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Text is taken as a texture name. Bracketed parts are removed and the
                            // rest is upper-cased.
                            symbol = Regex.Replace(raSpec, @"\s*\(.*?\)\s*", " ").Trim().ToUpperInvariant();   // "SINGLE TOOL CUTTING (0.4)" -> "SINGLE TOOL CUTTING"
                            ra = null;
                        }
                        // A texture given only as bracketed text strips down to nothing and is
                        // rejected.
                        if (symbol.Length == 0) throw new ToolException("roughness: give ra_um (a number) or the texture to name.");
                        // A numeric Ra uses the machining-required symbol type, and a named
                        // texture uses the basic type. The chosen text goes into one of the
                        // symbol's text slots.
                        SFSymbol s = doc.Extension.InsertSurfaceFinishSymbol3(
                            ra.HasValue ? (int)swSFSymType_e.swSFMachining_Req : (int)swSFSymType_e.swSFBasic,
                            1, U.M(co[0]), U.M(co[1]), 0, 0, 3,
                            "", "", "", "", symbol, "", "");
                        doc.ClearSelection2(true); // leave no trail on the sheet
                        if (s == null) throw new ToolException("SOLIDWORKS could not add the roughness symbol here.");
                        return new { ra_um = ra, requirement = symbol };
                    }
                case "hole_table":
                    {
                        // Without a table, the holes are located by ordinates.
                        if (!item.Bool("table", false))
                        {
                            // Only the holes that show in this view are located. The caller's
                            // visible list takes precedence.
                            List<string> holes = (visible ?? item.StrList("entities"))
                                .Where(x => EntityVisibleIn(ctx, v, x)).ToList();
                            // The origin faces lead the datum walls, and the view's datum faces
                            // follow them. Size dimensions are not requested here.
                            List<string> datumWalls = new List<string> { item.Str("origin"), item.Str("origin_2") };
                            datumWalls.AddRange(DatumFaceIds(ctx, drw, v));
                            object sheet = OrdinateLocate(ctx, drw, doc, v, holes, datumWalls, false, out string leftover2);
                            if (sheet != null) return new { ordinates = sheet };
                            throw new ToolException("hole_table: holes are located by ordinates from the outer walls, and " + leftover2 + ".");
                        }
                        // With a table requested, the item goes to HoleTable unchanged.
                        return HoleTable(ctx, drw, doc, v, item, visible);
                    }
                // Any kind not handled above is rejected by name.
                default:
                    throw new ToolException($"Unknown kind '{kind}'.");
            }
        }
    }
}
