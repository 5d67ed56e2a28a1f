/*
 * Inserts a GD&T feature control frame into the active SolidWorks drawing, either under a named
 * dimension or on a model face or edge shown in a view. Execute first checks the request against
 * Symbols and GtolRules and requires millimetre units. It then makes the selection that InsertGtol
 * attaches to, writes the symbol and values into frame row 1, and reads the tolerance back to
 * confirm it. In entity mode a frame that ends up under a dimension, or whose leader starts off
 * the sheet (LeaderOffSheet), is deleted and inserted again. The leader may then be moved onto the
 * longest visible edge. The result reports the frame text, a leader note, the annotation name and
 * the tolerance that was read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal sealed class DrawingGtolTool : SwTool
    {
        /// <summary>True when any of the annotation's leader points lies off the usable sheet.</summary>
        internal static bool LeaderOffSheet(DrawingDoc drw, Annotation ann)
        {
            // Any exception from the COM calls ends in false, so a failed check counts as "on
            // sheet".
            try
            {
                // Only the first leader (index 0) is checked; an annotation with no leaders
                // returns false.
                double[] lp = null;
                if (ann.GetLeaderCount() != 0)
                    lp = U.Arr(ann.GetLeaderPointsAtIndex(0));
                if (lp == null)
                    return false;
                // ss[0] bounds x and ss[1] bounds y.
                var ss = Layout.SheetSize(drw);
                // Points come as x,y,z triples, so the step is 3 and z is ignored. The 0.002
                // margin is 2 mm in the API's metre units: on a 0.297 m wide sheet, a point at
                // x=0.296 is past 0.295 and counts as off the sheet.
                for (int i = 0; i + 1 < lp.Length; i += 3)
                    if (lp[i] < 0.002 || lp[i + 1] < 0.002 ||
                        lp[i] > ss[0] - 0.002 || lp[i + 1] > ss[1] - 0.002)
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps the characteristic names, which are also the schema's allowed values, to the symbol
        /// codes passed to SetFrameSymbols2; an unknown name is rejected in Execute.
        /// </summary>
        static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>
        {
            ["position"] = "<IGTOL-POSI>",
            ["flatness"] = "<IGTOL-FLAT>",
            ["straightness"] = "<IGTOL-STRAIGHT>",
            ["circularity"] = "<IGTOL-CIRC>",
            ["cylindricity"] = "<IGTOL-CYL>",
            ["line_profile"] = "<IGTOL-LPROF>",
            ["surface_profile"] = "<IGTOL-SPROF>",
            ["angularity"] = "<IGTOL-ANGULAR>",
            ["perpendicularity"] = "<IGTOL-PERP>",
            ["parallelism"] = "<IGTOL-PARA>",
            ["concentricity"] = "<IGTOL-CONC>",
            ["symmetry"] = "<IGTOL-SYMMETRY>",
            ["circular_runout"] = "<IGTOL-SRUN>",
            ["total_runout"] = "<IGTOL-TRUN>"
        };
        /// <summary>
        /// "none" and "rfs" both give no modifier text; a key not in the map leaves the modifier
        /// null, which later becomes "".
        /// </summary>
        static readonly Dictionary<string, string> Modifiers = new Dictionary<string, string>
        {
            ["none"] = "", ["mmc"] = "<MOD-MMC>",
            ["lmc"] = "<MOD-LMC>", ["rfs"] = ""
        };

        public override string Name { get { return "drawing_add_gtol"; } }
        public override string Description { get { return "Add a GD&T feature control frame (ASME Y14.5 / ISO 1101) attached to a model face/edge in a drawing view, or to a dimension / hole callout (attach_to_dimension: a pattern's '4X Ø5 THRU' callout - the frame then covers every member): characteristic, tolerance (mm), diameter zone, material condition, and datum references (e.g. ['A','B','C']). Derive requirements from the assembly (get_part_interfaces)."; } }
        public override Dictionary<string, object> Schema { get {
            // Neither entity_id nor attach_to_dimension is required here, but Execute throws
            // unless one of them is given.
            return S.Obj(new[] { "view", "characteristic", "tolerance_mm", "standard", "controlled_element" },
                ("standard", S.Str("Confirmed standard and edition, e.g. ASME Y14.5-2018.")),
                ("controlled_element", S.Str("What is controlled, not merely the leader attachment.", "surface", "axis", "median_plane", "median_line")),
                ("view", S.Str("Drawing view name.")), ("entity_id", S.Str("Model face/edge id the frame applies to (or attach_to_dimension).")),
                ("attach_to_dimension", S.Str("Dimension or hole-callout annotation name in this view (e.g. 'RD7' from drawing_list_annotations): the frame sits under it.")),
                ("characteristic", S.Str("Geometric characteristic.", Symbols.Keys.ToArray())), ("tolerance_mm", S.Num("Tolerance zone size.")),
                ("diameter_zone", S.Bool("Cylindrical (Ø) tolerance zone, e.g. for hole position.")),
                ("material_condition", S.Str("Modifier on the tolerance.", "none", "mmc", "lmc")),
                ("datums", S.Arr(S.Str("Datum letter, optionally with modifier e.g. 'B(M)'"), "Primary, secondary, tertiary datum references.")),
                ("position_mm", S.Arr(S.Num(""), "Frame position [x,y] on the sheet (mm); not used with attach_to_dimension.")),
                ("above", S.Str("Text above the frame: the count of equal features it controls, e.g. '3X' (never put it in a dimension's text).")));
        }}

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx); ModelDoc2 doc = (ModelDoc2)drw;
            // The symbol lookup and GtolRules.Validate run before the units check and before any
            // selection or insertion.
            string symbolCode; if (!Symbols.TryGetValue(a.ReqStr("characteristic"), out symbolCode)) throw new ToolException("Unknown characteristic.");
            var datums = a.StrList("datums");
            GtolRules.Validate(a.ReqStr("standard"), a.ReqStr("characteristic"), a.ReqStr("controlled_element"),
                a.ReqNum("tolerance_mm"), a.Bool("diameter_zone"), a.Str("material_condition", "none"), datums);
            // The tolerance is written as bare text in row 1, so it is only correct when the
            // document's length unit is millimetres.
            if (Tree.LengthUnit(doc) != "mm")
                throw new ToolException("GD&T insertion currently requires a millimetre drawing. Convert explicitly or use a verified unit-specific annotation workflow.");
            // Clearing first keeps an earlier selection from becoming an attachment target of
            // InsertGtol.
            View view = Dwg.Find(drw, a.ReqStr("view")); doc.ClearSelection2(true);
            string onto = a.Str("attach_to_dimension");
            Gtol g;
            if (!string.IsNullOrWhiteSpace(onto))
            {
                // A dimension of a pattern belongs to every member - attach the frame to it.
                Dwg.ActivateOwnSheet(drw, view);
                // A failed activation is ignored; the selection below decides whether the
                // dimension is found.
                try { drw.ActivateView(view.GetName2()); }
                catch { }
                // SelectByID2 expects "name@view": "RD7" in view "Drawing View1" becomes
                // "RD7@Drawing View1", and a name that already contains "@" is used as given.
                var target = onto.Contains("@") ? onto : onto + "@" + view.GetName2();
                if (!doc.Extension.SelectByID2(target, "DIMENSION", 0, 0, 0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault))
                    throw new ToolException("Dimension '" + onto + "' was not found in " + view.GetName2() +
                        " - use the name drawing_list_annotations shows for this view.");
            }
            else if (a.Has("entity_id")) Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false, true);
            else throw new ToolException("Give entity_id (a face/edge) or attach_to_dimension (a dimension or hole callout name).");
            // InsertGtol attaches the new frame to whatever is selected at this point.
            g = doc.InsertGtol() as Gtol;
            if (g == null) throw new ToolException("Could not insert the feature control frame.");
            string modifier; Modifiers.TryGetValue(a.Str("material_condition", "none"), out modifier);
            // All values go into frame row 1. Datum modifiers come from DatumModifier and the bare letters
            // from DatumLetter. For example, 'B(M)' becomes the letter "B" plus "<MOD-MMC>".
            g.SetFrameSymbols2(1, symbolCode, a.Bool("diameter_zone"), modifier ?? "",
                false, "", DatumModifier(datums, 0), DatumModifier(datums, 1), DatumModifier(datums, 2));
            // Invariant culture writes 0.05 as "0.05", never "0,05", so the readback below can
            // parse it the same way.
            double tol = a.ReqNum("tolerance_mm");
            string tolText = tol.ToString(CultureInfo.InvariantCulture);
            g.SetFrameValues2(1, tolText, "", DatumLetter(datums, 0), DatumLetter(datums, 1), DatumLetter(datums, 2));
            // A null readback becomes an empty array, which fails the check below.
            var readback = (g.GetFrameValues(1) as object[] ?? new object[0]).Select(x => x != null ? x.ToString() : "").ToArray();
            // Treats a frame as sitting under a dimension when it is not attached, has no leader,
            // yet has attached entities; any exception counts as not under one.
            bool UnderDimension(Gtol gg)
            {
                try { var aa = (Annotation)gg.GetAnnotation(); return !gg.IsAttached() && aa.GetLeaderCount() == 0 && aa.GetAttachedEntityCount3() > 0; }
                catch { return false; }
            }
            // The first row value must parse and match the requested tolerance within 1e-6.
            // readTol is reported later as verified_tolerance_mm.
            if (readback.Length == 0 || !double.TryParse(readback[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double readTol) || Math.Abs(readTol - a.ReqNum("tolerance_mm")) > 1e-6)
                throw new ToolException("Inserted frame could not be verified. Inspect/undo the partial annotation before retrying.");
            // Only in entity mode: the frame is deleted, the entity is selected again and the
            // frame is inserted once more; a second miss removes it and throws.
            if (string.IsNullOrWhiteSpace(onto) && UnderDimension(g))
            {
                doc.ClearSelection2(true);
                if (((Annotation)g.GetAnnotation()).Select3(false, null)) doc.Extension.DeleteSelection2(0);
                doc.ClearSelection2(true);
                Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false, false);
                var g2 = doc.InsertGtol() as Gtol;
                if (g2 == null) throw new ToolException("Could not insert the feature control frame on the entity.");
                g2.SetFrameSymbols2(1, symbolCode, a.Bool("diameter_zone"), modifier ?? "",
                    false, "", DatumModifier(datums, 0), DatumModifier(datums, 1), DatumModifier(datums, 2));
                g2.SetFrameValues2(1, tolText, "", DatumLetter(datums, 0), DatumLetter(datums, 1), DatumLetter(datums, 2));
                g = g2;
                if (UnderDimension(g))
                {
                    doc.ClearSelection2(true);
                    if (((Annotation)g.GetAnnotation()).Select3(false, null)) doc.Extension.DeleteSelection2(0);
                    doc.ClearSelection2(true);
                    throw new ToolException("The frame came out under a dimension, not on the entity - pick another view where the face shows as an edge with no dimension over it.");
                }
            }
            // position_mm is applied only in entity mode; a frame under a dimension keeps its
            // place.
            if (string.IsNullOrWhiteSpace(onto) && a.Has("position_mm"))
            {
                var posn = Dwg.Pos(a, "position_mm");
                ((Annotation)g.GetAnnotation()).SetPosition2(posn[0], posn[1], 0);
            }
            // A leader that starts off the sheet: insert the frame again on the entity, then end the leader on a visible edge.
            string leaderNote = null;
            if (string.IsNullOrWhiteSpace(onto) && LeaderOffSheet(drw, (Annotation)g.GetAnnotation()))
            {
                leaderNote = "its leader starts off the sheet - attach it to the feature's edge in this view (entity_id of an edge) or to its dimension (attach_to_dimension)";
                // lost is true only while the frame is deleted and has no replacement. Because the
                // catch swallows errors, this flag decides whether the caller gets an exception.
                bool lost = false;
                try
                { // keep the frame's position, insert it again on the entity
                    // The old position is kept so the new frame can be placed at the same spot.
                    var spot = ((Annotation)g.GetAnnotation()).GetPosition() as double[];
                    doc.ClearSelection2(true);
                    if (((Annotation)g.GetAnnotation()).Select3(false, null)) { doc.Extension.DeleteSelection2(0); lost = true; }
                    doc.ClearSelection2(true);
                    Dwg.SelectInView(ctx, drw, view, new[] { a.ReqStr("entity_id") }, false, false);
                    var g3 = doc.InsertGtol() as Gtol;
                    if (g3 != null)
                    {
                        g3.SetFrameSymbols2(1, symbolCode, a.Bool("diameter_zone"), modifier ?? "",
                            false, "", DatumModifier(datums, 0), DatumModifier(datums, 1), DatumModifier(datums, 2));
                        g3.SetFrameValues2(1, tolText, "", DatumLetter(datums, 0), DatumLetter(datums, 1), DatumLetter(datums, 2));
                        if (spot != null && spot.Length >= 2)
                            ((Annotation)g3.GetAnnotation()).SetPosition2(spot[0], spot[1], 0);
                        g = g3;
                        lost = false;
                        // The note is changed only if the new leader is on the sheet.
                        if (!LeaderOffSheet(drw, (Annotation)g.GetAnnotation()))
                            leaderNote = "attached again: the first leader started off the sheet";
                    }
                }
                catch { }
                if (lost)
                    throw new ToolException("The frame was removed to attach its leader again but could not be inserted again - undo and retry.");
                // If the leader is still off the sheet, its end point is moved instead of
                // inserting again.
                if (LeaderOffSheet(drw, (Annotation)g.GetAnnotation()))
                    try
                    {
                        // End the leader at the middle of the feature's longest visible edge.
                        object resolved = ctx.Entities.Resolve(view.ReferencedDocument, a.ReqStr("entity_id"));
                        var face = resolved as Face2;
                        // A face gives its edges and an edge gives itself; anything else gives an
                        // empty list, so pick is null and nothing changes.
                        var edges = face != null ? (face.GetEdges() as object[] ?? new object[0]).OfType<Edge>().ToList() : (resolved is Edge single ? new List<Edge> { single } : new List<Edge>());
                        // Edge length is the straight distance between the start point cp[0..2]
                        // and end point cp[3..5]: from (0,0,0) to (0.03,0.04,0) it is 0.05.
                        var pick = edges.Where(e => Dwg.IsVisible(view, e)).OrderByDescending(e =>
                        {
                            var cp = U.Arr(e.GetCurveParams2());
                            return (cp == null || cp.Length < 6) ? 0.0
                                : Math.Sqrt(Math.Pow(cp[3] - cp[0], 2) + Math.Pow(cp[4] - cp[1], 2) + Math.Pow(cp[5] - cp[2], 2));
                        }).FirstOrDefault();
                        if (pick != null)
                        {
                            var cp = U.Arr(pick.GetCurveParams2());
                            if (cp != null && cp.Length >= 6)
                            {
                                // The midpoint of that chord is mapped from model space to sheet
                                // coordinates for the leader end.
                                var mid = Layout.ModelToSheetM(view, new[] { (cp[0] + cp[3]) / 2, (cp[1] + cp[4]) / 2, (cp[2] + cp[5]) / 2 });
                                if (((Annotation)g.GetAnnotation()).SetLeaderAttachmentPointAtIndex(0, mid[0], mid[1], 0))
                                    leaderNote = "its leader now ends on a visible edge of the feature (it started at the sheet's edge)";
                            }
                        }
                    }
                    catch { }
            }
            // Optional text above the frame - the count of equal features it controls.
            var above = a.Str("above");
            // A failure to set the text above the frame is ignored and does not fail the tool.
            if (above != null && above.Trim().Length > 0)
                try { g.SetText(3, DrawingDimensionPlanTool.CountStyle(above.Trim())); } catch { }
            // Clearing the selection stops the frame's target from staying selected for later
            // tools.
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            // The frame text joins the parts, for example "position Ø0.1 mmc | A | B(M)"; the
            // datums are listed as given, with their modifiers.
            var created = new Dictionary<string, object> { ["leader"] = leaderNote, ["frame"] = a.Str("characteristic") + " " + (a.Bool("diameter_zone") ? "Ø" : "") + tolText + " " + a.Str("material_condition", "none") + " | " + String.Join(" | ", datums), ["view"] = view.GetName2(), ["annotation"] = ((Annotation)g.GetAnnotation()).GetName(), ["verified_tolerance_mm"] = readTol };
            if (!string.IsNullOrWhiteSpace(onto))
            {
                created["attached_to"] = onto;
                // Links "view/annotation" to "view/dimension", with any "@view" suffix cut from
                // the dimension name; a failure here is ignored.
                try { ManufacturingRequirements.Link(doc, view.GetName2() + "/" + ((Annotation)g.GetAnnotation()).GetName(), view.GetName2() + "/" + onto.Split('@')[0]); }
                catch { }
            }
            return ToolResult.Data(created);
        }

        /// <summary>
        /// Removes "(M)" and "(L)", so "B(M)" gives "B"; an index past the list gives "" and leaves
        /// that datum cell empty.
        /// </summary>
        string DatumLetter(List<string> d, int i) { return i < d.Count ? d[i].Replace("(M)", "").Replace("(L)", "") : ""; }
        /// <summary>
        /// "(M)" is checked before "(L)", so a string with both gives "&lt;MOD-MMC&gt;".
        /// </summary>
        string DatumModifier(List<string> d, int i)
        {
            if (i >= d.Count) return "";
            if (d[i].Contains("(M)")) return "<MOD-MMC>";
            if (d[i].Contains("(L)")) return "<MOD-LMC>";
            return "";
        }
    }
}
