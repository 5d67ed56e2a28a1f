using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using global::System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Annotation geometry on drawing sheets. It checks whether annotations fit the sheet, collide with views or
    /// with each other, duplicate a measurement, or dangle. It also arranges the drawing views on the sheet.
    /// </summary>
    internal static class Layout
    {
        /// <summary>Every sheet of a multi-sheet drawing, not just the one that happens to be active.</summary>
        public static SheetSet AllSheets(DrawingDoc drw, Action<string> perSheet = null)
        {
            var all = new SheetSet();
            string here = ((Sheet)drw.GetCurrentSheet())?.GetName();
            string[] names = drw.GetSheetNames() as string[] ?? new string[0];
            // When the drawing reports no sheet names, only the current sheet is read.
            if (names.Length == 0) names = new[] { here };
            // This is read once for the whole drawing. Attached features are only collected when
            // manufacturing requirements exist.
            bool titleBlockApplies = ManufacturingRequirements.Read((ModelDoc2)drw) != null;

            bool moved = false;
            try
            {
                foreach (string name in names)
                {
                    // The active sheet is re-read on each pass, so a drawing whose only sheet is
                    // already active is never switched and the user's view stays where it was.
                    if (name != ((Sheet)drw.GetCurrentSheet())?.GetName())
                    {
                        moved = true;
                        if (!drw.ActivateSheet(name)) throw new ToolException("Cannot activate sheet: " + name);
                    }
                    foreach (var a in Annotations(drw))
                    {
                        a.Sheet = name;
                        if (titleBlockApplies)
                            a.Features = new HashSet<string>(ManufacturingRequirements.AttachedFeatures(a), StringComparer.OrdinalIgnoreCase);
                        all.Annotations.Add(a);
                    }
                    foreach (View v in Dwg.Views(drw))
                    {
                        var m = (ModelDoc2)v.ReferencedDocument;
                        if (m == null) continue;
                        // The first view that references a model, on any sheet, sets the drawing's
                        // model. Views without a referenced document are skipped altogether.
                        if (all.Model == null) all.Model = m;
                        // One (document, configuration) per drawing view.
                        all.ViewModels.Add(new[] { ModelContextTool.Identity(m), v.ReferencedConfiguration });
                    }
                    perSheet?.Invoke(name);
                }
            }
            finally
            {
                // This runs even when activation or reading throws, so the user ends on the sheet
                // they started from. It is skipped when no switch happened or the starting sheet
                // had no name.
                if (moved && here != null) drw.ActivateSheet(here);
            }
            return all;
        }

        /// <returns>Sheet width and height (metres).</returns>
        public static double[] SheetSize(DrawingDoc drw)
        {
            var p = U.Arr(((Sheet)drw.GetCurrentSheet()).GetProperties2());
            // Indices 5 and 6 of the sheet properties are width and height. A missing or zero
            // width falls back to 0.420 × 0.297 m, so callers always get two positive numbers.
            return p != null && p.Length > 6 && p[5] > 0 ? new[] { p[5], p[6] } : new[] { 0.420, 0.297 };
        }

        public static double[] Outline(View v)
        {
            var b = U.Arr(v.GetOutline());
            // Boxes everywhere here are {xmin, ymin, xmax, ymax} in sheet metres. An outline
            // shorter than four values gives null, and Overlap treats null as no overlap.
            return b == null || b.Length < 4 ? null : new[] { b[0], b[1], b[2], b[3] };
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only touch do not overlap. A positive gap also
        /// counts boxes that are closer than the gap; a negative gap needs them to overlap by more
        /// than its size.
        /// </summary>
        public static bool Overlap(double[] a, double[] b, double gap = 0)
            => a != null && b != null && a[0] < b[2] + gap && b[0] < a[2] + gap && a[1] < b[3] + gap && b[1] < a[3] + gap;

        /// <summary>
        /// Inside takes the sheet as {width, height} with the origin at the lower left, while
        /// InsideRect takes a full box. A negative margin asks for that much clearance from the
        /// edge.
        /// </summary>
        public static bool Inside(double[] box, double[] sheet, double margin = 0)
            => box[0] >= -margin && box[1] >= -margin && box[2] <= sheet[0] + margin && box[3] <= sheet[1] + margin;

        public static bool InsideRect(double[] box, double[] rect, double margin = 0)
            => box[0] >= rect[0] - margin && box[1] >= rect[1] - margin && box[2] <= rect[2] + margin && box[3] <= rect[3] + margin;

        /// <summary>
        /// Converts to millimetres rounded to 0.1 mm, for example 0.12345 m becomes 123.5.
        /// </summary>
        public static double[] Mm(double[] b)
            => b == null ? null : b.Select(x => Math.Round(x * 1000, 1)).ToArray();

        /// <summary>All annotations on the sheet and on every view, with the geometry SolidWorks will not give one.</summary>
        public static List<Ann> Annotations(DrawingDoc drw)
        {
            var list = new List<Ann>();
            // The first view returned is the sheet itself. Its annotations are labelled "(sheet)",
            // which Flags relies on to skip the border check for them.
            var sheetView = drw.GetFirstView() as View;
            for (View v = sheetView; v != null; v = v.GetNextView() as View)
            {
                var anns = v.GetAnnotations() as object[];
                if (anns == null) continue;
                string view = ReferenceEquals(v, sheetView) ? "(sheet)" : v.GetName2();
                foreach (var o in anns.OfType<Annotation>())
                {
                    // Annotations with owner type 2 are skipped. If reading the owner type throws,
                    // the annotation is kept.
                    try { if (o.OwnerType == 2) continue; } catch { }
                    // An annotation that cannot be described is dropped, so one bad annotation
                    // does not stop the whole scan.
                    try { list.Add(Describe(o, view)); } catch { }
                }
            }
            return list;
        }

        private static Ann Describe(Annotation a, string view)
        {
            var t = (swAnnotationType_e)((IAnnotation)a).GetType();
            var r = new Ann { A = a, Name = a.GetName(), View = view, Kind = t.ToString().Replace("sw", "").ToLowerInvariant() };
            try { r.Hidden = a.Visible == (int)swAnnotationVisibilityState_e.swAnnotationHidden; } catch { }
            try { r.Dangling = a.IsDangling(); } catch { }
            double[] pos = U.Arr(a.GetPosition()) ?? new double[3];
            switch (t)
            {
                case swAnnotationType_e.swDisplayDimension:
                {
                    r.Kind = "dimension";
                    var dd = (DisplayDimension)a.GetSpecificAnnotation();
                    r.Dim = (Dimension)dd.GetDimension2(0);
                    r.DimType = ((swDimensionType_e)((IDisplayDimension)dd).GetType()).ToString().Replace("sw", "").Replace("Dimension", "").ToLowerInvariant();
                    try { r.Reference = dd.IsReferenceDim(); } catch { }
                    if (r.Dim != null)
                    {
                        bool angular = ((IDisplayDimension)dd).GetType() == (int)swDimensionType_e.swAngularDimension;
                        r.ValueMm = angular ? U.Deg(r.Dim.SystemValue) : U.Mm(r.Dim.SystemValue);
                        // ValueMm holds degrees for an angular dimension and millimetres
                        // otherwise, so the degree sign is added only for angular ones.
                        r.Text = r.Dim.FullName + " = " + Math.Round(r.ValueMm.Value, 3).ToString(CultureInfo.InvariantCulture) + (angular ? "°" : "");
                    }
                    break;
                }
                case swAnnotationType_e.swNote:
                {
                    var n = (Note)a.GetSpecificAnnotation();
                    r.Text = n.GetText();
                    var b = U.Arr(n.GetExtent());
                    // The note extent gives two corners in either order, so min and max normalise
                    // them into a box.
                    if (b != null && b.Length >= 6) r.Box = new[] { Math.Min(b[0], b[3]), Math.Min(b[1], b[4]), Math.Max(b[0], b[3]), Math.Max(b[1], b[4]) };
                    break;
                }
                default:
                    r.Text = r.Kind;
                    break;
            }
            // Dimensions and other kinds without a note extent get a box estimated from their
            // drawn text.
            if (r.Box == null) r.Box = TextBox(a, pos);
            // A feature control frame and a datum are drawn with frame lines around their text: extend the box to them.
            if (t == swAnnotationType_e.swGTol || t == swAnnotationType_e.swDatumTag) r.Box = WithFrameCells(a, r.Box);
            return r;
        }

        /// <summary>
        /// Extend the box to the axis-aligned lines of the annotation itself that lie near it.
        /// For a datum or a feature control frame these are its cell dividers.
        /// </summary>
        private static double[] WithFrameCells(Annotation a, double[] box)
        {
            // Only lines whose both ends lie within 12 mm of the text box count. This keeps
            // leaders and far geometry from stretching the box.
            bool Near(double x, double y) => x >= box[0] - 0.012 && x <= box[2] + 0.012
                && y >= box[1] - 0.012 && y <= box[3] + 0.012;
            try
            {
                var dd = a.GetDisplayData() as DisplayData;
                if (dd == null) return box;
                var r = (double[])box.Clone();
                for (int i = 0; i < dd.GetLineCount(); i++)
                {
                    var l = U.Arr(dd.GetLineAtIndex(i));           // (x1,y1,z1,x2,y2,z2) or (x1,y1,x2,y2)
                    if (l == null || l.Length < 4) continue;
                    var s = l.Length >= 6 ? new[] { l[0], l[1], l[3], l[4] } : new[] { l[0], l[1], l[2], l[3] };
                    // Lines are treated as axis-aligned when their ends differ by less than 1 µm.
                    // Slanted lines such as leaders are ignored.
                    bool vertical = Math.Abs(s[0] - s[2]) < 0.000001;
                    bool horizontal = Math.Abs(s[1] - s[3]) < 0.000001;
                    if (!(horizontal || vertical) || !Near(s[0], s[1]) || !Near(s[2], s[3])) continue;
                    r[0] = Math.Min(r[0], Math.Min(s[0], s[2])); r[1] = Math.Min(r[1], Math.Min(s[1], s[3]));
                    r[2] = Math.Max(r[2], Math.Max(s[0], s[2])); r[3] = Math.Max(r[3], Math.Max(s[1], s[3]));
                }
                return r;
            }
            catch { return box; }
        }

        /// <summary>
        /// An annotation's box from its text as drawn.
        ///
        /// A text box is no narrower than the glyphs it draws, so each character counts for a share of the text height.
        /// The draw angle is read from the run when it reports one. Without display data the box is a small one
        /// around the annotation's position.
        /// </summary>
        private static double[] TextBox(Annotation a, double[] pos)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            try
            {
                var dd = a.GetDisplayData() as DisplayData;
                if (dd != null) for (int i = 0; i < dd.GetTextCount(); i++)
                {
                    double[] p = U.Arr(dd.GetTextPositionAtIndex(i));   // (x, y, z)
                    if (p == null || p.Length < 2) continue;
                    // Heights are clamped to at least 1.5 mm so that a zero-height run still gives
                    // a box with some size.
                    double h = Math.Max(0.0015, dd.GetTextHeightAtIndex(i));
                    string text = dd.GetTextAtIndex(i) ?? "";
                    // At least 0.72 of the text height per character.
                    double w = Math.Max(dd.GetTextInBoxWidthAtIndex(i), Math.Max(1, text.Length) * h * 0.72);
                    double angle = 0;
                    try { angle = dd.GetTextAngleAtIndex(i); } catch { }
                    double c = Math.Cos(angle), s = Math.Sin(angle);
                    foreach (var corner in new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) })
                    {
                        // Each corner of the text rectangle is rotated by the run's angle around
                        // its insertion point, and the box encloses all four corners.
                        double x = p[0] + corner.Item1 * c - corner.Item2 * s, y = p[1] + corner.Item1 * s + corner.Item2 * c;
                        x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                    }
                }
            }
            catch { }
            // If no text run was read, the box falls back to 6 × 3 mm centred on the annotation
            // position.
            return x0 == double.MaxValue
                ? new[] { pos[0] - 0.003, pos[1] - 0.0015, pos[0] + 0.003, pos[1] + 0.0015 }
                : new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// Arrange the views: every other view beside the main view, the group in the top left of the sheet, and
        /// detail and standard views stacked in columns to its right. Then verify, and report anything that
        /// still does not fit.
        /// </summary>
        public static Dictionary<string, object> AutoLayout(DrawingDoc drw)
        {
            var problems = new List<string>();
            double[] sh = SheetSize(drw);
            var views = Dwg.Views(drw).ToList();
            // The first view with a referenced document is the main view, and every other view is
            // placed relative to it.
            var main = views.FirstOrDefault(v => v.ReferencedDocument != null) ?? throw new ToolException("The drawing has no model views.");

            double[] Union(IEnumerable<View> vs)
            {
                var o = vs.Select(Outline).Where(x => x != null).ToList();
                return o.Count == 0 ? null : new[] { o.Min(x => x[0]), o.Min(x => x[1]), o.Max(x => x[2]), o.Max(x => x[3]) };
            }

            // The main view is never stacked, even when it is itself a standard view.
            bool Stacked(View sv) => sv != main && (sv.Type == (int)swDrawingViewTypes_e.swDrawingDetailView
                                                 || sv.Type == (int)swDrawingViewTypes_e.swDrawingStandardView);

            var bodies = views.Where(b => !Stacked(b)).ToList();

            var vp0 = Outline(main);
            if (vp0 != null)
            {
                double top = vp0[1], bottom = vp0[3];
                double rightOut = vp0[2], leftOut = vp0[0];
                double cx0 = (vp0[0] + vp0[2]) / 2, cy0 = (vp0[1] + vp0[3]) / 2;

                // Each view goes beside the main view on the side it already lies: above or below when it is
                // offset more vertically than horizontally, left or right otherwise.
                var orthos = bodies.Where(b => b != main).ToList();
                foreach (var v in orthos)
                {
                    var o = Outline(v);
                    if (o == null) continue;
                    double w = o[2] - o[0], h = o[3] - o[1];
                    double vcx = (o[0] + o[2]) / 2, vcy = (o[1] + o[3]) / 2;
                    var p0 = U.Arr(v.Position);
                    if (Math.Abs(vcx - cx0) < Math.Abs(vcy - cy0))
                    {
                        // Views are placed with a 20 mm gap. top and bottom move outwards as views
                        // are placed, so a second view on the same side goes past the first
                        // instead of onto it.
                        double ny = vcy < cy0 ? top - 0.020 - h / 2 : bottom + 0.020 + h / 2;
                        // Positions are shifted by how far the outline centre moves, because a
                        // view's position need not be the centre of its outline.
                        v.Position = new[] { p0[0], p0[1] + (ny - vcy) };
                        if (vcy < cy0) top = ny - h / 2; else bottom = ny + h / 2;
                    }
                    else
                    {
                        double nx = vcx > cx0 ? rightOut + 0.020 + w / 2 : leftOut - 0.020 - w / 2;
                        v.Position = new[] { p0[0] + (nx - vcx), p0[1] };
                        if (vcx > cx0) rightOut = nx + w / 2; else leftOut = nx - w / 2;
                    }
                }
            }

            // Move the arranged group into the top left of the sheet.
            var group = Union(bodies);
            var mp = U.Arr(main.Position);
            // Only the main view is moved. This assumes the other views follow it, which is why
            // the union is read again afterwards, not shifted by hand. The group's left edge goes
            // to 34 mm, and its top to 34 mm below the sheet top.
            main.Position = new[] { mp[0] + 0.034 - group[0], mp[1] + (sh[1] - 0.022 - 0.012) - group[3] };

            // Detail and standard views are stacked downwards in columns to the right of the group.
            var vp = Union(bodies);
            double stackX = vp[2] + 0.025;
            double stackY = sh[1] - 0.022 - 0.005;
            double colW = 0;
            foreach (View v in views.Where(Stacked))
            {
                var o = Outline(v);
                if (o == null) continue;
                double w = o[2] - o[0], h = o[3] - o[1];
                // In the rightmost 190 mm, the title block zone, a column must stop 80 mm above
                // the bottom; elsewhere it stops at 22 mm.
                double need = stackX + w > sh[0] - 0.190 ? 0.080 : 0.022;
                // When a view does not fit below, a new column starts 25 mm to the right, back at
                // the top.
                if (stackY - h < need) { stackX += colW + 0.025; stackY = sh[1] - 0.022 - 0.005; colW = 0; }
                var p = U.Arr(v.Position);
                double ncx = stackX + w / 2, ncy = stackY - h / 2;
                v.Position = new[] { p[0] + (ncx - (o[0] + o[2]) / 2), p[1] + (ncy - (o[1] + o[3]) / 2) };
                stackY -= h + 0.025;
                colW = Math.Max(colW, w);
            }

            // Verify the result.
            var allViews = views.Select(v => new { v, o = Outline(v) }).Where(x => x.o != null).ToList();
            foreach (var x in allViews)
            {
                if (!Inside(x.o, sh, 0.001)) problems.Add(x.v.GetName2() + " does not fit on the sheet - use a smaller scale or a larger sheet");
                // The title block is taken as the lower right 190 × 70 mm of the sheet, here and
                // in FreeSpotOrNull.
                if (Overlap(x.o, new[] { sh[0] - 0.19, 0.0, sh[0], 0.07 })) problems.Add(x.v.GetName2() + " runs into the title block area");
            }
            for (int i = 0; i < allViews.Count; i++)
                for (int j = i + 1; j < allViews.Count; j++)
                    if (Overlap(allViews[i].o, allViews[j].o, 0.008)) problems.Add(allViews[i].v.GetName2() + " and " + allViews[j].v.GetName2() + " are too close");
            return new Dictionary<string, object> { ["fits"] = problems.Count == 0, ["problems"] = problems, ["views"] = allViews.Select(x => (object)new { name = x.v.GetName2(), box_mm = Mm(x.o) }).ToList() };
        }

        /// <summary>The border line of the sheet format, 10 mm inside each edge.</summary>
        public static double[] Border(double[] sheet) => new[] { 0.010, 0.010, sheet[0] - 0.010, sheet[1] - 0.010 };

        /// <summary>
        /// The first candidate centre where a <paramref name="w"/>×<paramref name="h"/> box stays on the sheet, clear of the
        /// title block and the views, or <c>null</c> when every candidate is taken — a sheet can be already full.
        /// </summary>
        public static double[] FreeSpotOrNull(DrawingDoc drw, double w, double h, IEnumerable<double[]> candidates)
        {
            double[] sh = SheetSize(drw);
            var views = Dwg.Views(drw).Select(Outline).Where(o => o != null).ToList();
            double[] titleBlock = { sh[0] - 0.19, 0, sh[0], 0.07 };
            foreach (var c in candidates)
            {
                double[] box = { c[0] - w / 2, c[1] - h / 2, c[0] + w / 2, c[1] + h / 2 };
                // The box must stay 20 mm inside the sheet edges, 5 mm clear of the title block
                // and 12 mm clear of every view outline.
                if (Inside(box, sh, -0.02) && !Overlap(box, titleBlock, 0.005) && !views.Any(o => Overlap(box, o, 0.012))) return c;
            }
            return null;
        }

        /// <summary>The first free candidate, or the last candidate when none is free.</summary>
        public static double[] FreeSpot(DrawingDoc drw, double w, double h, IEnumerable<double[]> candidates)
            => FreeSpotOrNull(drw, w, h, candidates) ?? candidates.Last();

        /// <summary>Every spot on a 10 mm grid from the top right downwards, for measuring how much room the sheet has left.</summary>
        public static IEnumerable<double[]> Grid(DrawingDoc drw, double w, double h)
        {
            double[] sh = SheetSize(drw);
            // The grid starts 30 mm in from the top and the right, and stops 20 mm plus half the
            // box from the bottom and the left.
            for (double y = sh[1] - 0.03 - h / 2; y > h / 2 + 0.02; y -= 0.01)
                for (double x = sh[0] - 0.03 - w / 2; x > w / 2 + 0.02; x -= 0.01) yield return new[] { x, y };
        }

        /// <summary>Diagonal of the referenced part or assembly box, in metres (0 when there is none).</summary>
        public static double ModelSize(View v)
        {
            try
            {
                double[] b = null;
                if (v.ReferencedDocument is PartDoc p) b = U.Arr(p.GetPartBox(true));
                else if (v.ReferencedDocument is AssemblyDoc a) b = U.Arr(a.GetBox(0));
                if (b == null || b.Length < 6) return 0;
                return Math.Sqrt(Math.Pow(b[3] - b[0], 2) + Math.Pow(b[4] - b[1], 2) + Math.Pow(b[5] - b[2], 2));
            }
            catch { return 0; }
        }

        /// <summary>
        /// The geometric findings, keyed by the annotation itself.
        /// </summary>
        public static Dictionary<Ann, List<string>> Flags(DrawingDoc drw, List<Ann> anns)
        {
            // Every annotation gets an entry, even hidden ones, so callers can index the result by
            // any annotation passed in.
            var flags = anns.ToDictionary(a => a, a => new List<string>());
            double[] sh = SheetSize(drw);
            var views = Dwg.Views(drw).ToList();
            // ToDictionary throws if two views share a name.
            var vbox = views.ToDictionary(v => v.GetName2(), v => Outline(v));
            var size = views.ToDictionary(v => v.GetName2(), v => ModelSize(v));
            var vis = anns.Where(a => !a.Hidden && a.Kind != "centermarksym" && a.Kind != "centerline").ToList();

            foreach (var a in vis)
            {
                if (!Inside(a.Box, sh)) flags[a].Add("off_sheet");
                else if (a.View != "(sheet)" && !InsideRect(a.Box, Border(sh))) flags[a].Add("outside_border");
                if (a.Dangling) flags[a].Add("dangling");
                // Dimensions that are not reference dimensions are flagged as imported from the
                // model.
                if (a.Kind == "dimension" && !a.Reference) flags[a].Add("imported_model_dimension");
                if (a.Kind == "dimension" && a.ValueMm != null && a.DimType != "angular" && size.TryGetValue(a.View, out double ms) && ms > 0)
                {
                    // A value of zero or less, or more than 1.5 times the model's box diagonal, is
                    // flagged. For example, with a 200 mm diagonal, anything over 300 mm is
                    // suspicious.
                    if (a.ValueMm.Value <= 0 || a.ValueMm.Value > U.Mm(ms) * 1.5)
                        flags[a].Add($"suspicious_value ({a.ValueMm.Value:0.###} mm vs part size {U.Mm(ms):0.#} mm)");
                }
            }

            // Duplicates: same dimension twice, or the same type, value and orientation twice.
            foreach (var g in vis.Where(a => a.Dim != null).GroupBy(a => a.Dim.FullName).Where(g => g.Count() > 1))
                foreach (var a in g.Skip(1)) flags[a].Add($"duplicate (same dimension as {g.First().Name} in {g.First().View})");
            // Equal values are compared to 0.01 mm. A dimension already flagged as the same
            // dimension is not flagged again.
            foreach (var g in vis.Where(a => a.Kind == "dimension" && a.ValueMm != null && !IsBasicDimension(a))
                                 .GroupBy(a => (a.DimType, Math.Round(a.ValueMm.Value, 2), OrientationCode(a))).Where(g => g.Count() > 1))
                foreach (var a in g.Skip(1).Where(d => !flags[d].Any(f => f.StartsWith("duplicate"))))
                    flags[a].Add($"duplicate_value (same {a.DimType} {a.ValueMm:0.###} as {g.First().Name} in {g.First().View})");

            // Collisions.
            for (int i = 0; i < vis.Count; i++)
            {
                for (int j = i + 1; j < vis.Count; j++)
                    if (Overlap(vis[i].Box, vis[j].Box, -0.0003))
                        flags[vis[i]].Add("overlaps " + vis[j].Name);
                foreach (var vb in vbox)
                    if (vb.Key != vis[i].View && Overlap(vis[i].Box, vb.Value, -0.0005))
                        flags[vis[i]].Add("overlaps view " + vb.Key);
            }
            DimensionLayout.Flag(flags, vis, vbox);
            return flags;
        }

        /// <summary>'h' or 'v' for a dimension's orientation, or empty when its geometry cannot be read.</summary>
        internal static string OrientationCode(Ann a)
        {
            var geo = DimensionLayout.Read(a);
            // An empty code still groups: two dimensions whose geometry cannot be read compare as
            // the same orientation.
            return geo == null ? "" : geo.Horizontal ? "h" : "v";
        }

        /// <summary>Whether a dimension is a basic dimension; such dimensions are not reported as repeated values.</summary>
        internal static bool IsBasicDimension(Ann a)
        {
            try { return a.Dim?.Tolerance?.Type == (int)swTolType_e.swTolBASIC; } catch { return false; }
        }

        /// <summary>One measurement as a table row.</summary>
        public static object Row(Ann a, List<string> f) => new Dictionary<string, object>
        {
            ["name"] = a.Name,
            ["kind"] = a.DimType != null ? "dimension/" + a.DimType : a.Kind,
            ["view"] = a.View,
            ["text"] = a.Text?.Length > 160 ? a.Text.Substring(0, 160) + "…" : a.Text,
            ["box_mm"] = Mm(a.Box),
            ["hidden"] = a.Hidden,
            ["flags"] = f
        };

        /// <summary>Parses '2:1' into {2,1}, or returns null when no scale was given.</summary>
        public static double[] ParseScale(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Accepts ':' or '/' as the separator. Both parts must be positive, and anything else
            // throws instead of returning null.
            var p = s.Split(new[] { ':', '/' });
            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) && a > 0 && b > 0)
                return new[] { a, b };
            throw new ToolException($"Scale must look like '2:1' or '1:5' (got '{s}').");
        }

        /// <summary>Converts a point from sheet coordinates to the view's sketch frame, so callers always work in sheet space.</summary>
        public static double[] SheetToViewSketch(ToolContext ctx, View v, double x, double y)
        {
            try
            {
                var s = v.GetSketch() as Sketch;
                var t = s?.ModelToSketchTransform;
                if (t != null)
                {
                    var math = (MathUtility)ctx.App.GetMathUtility();
                    var sheetToModel = ((MathPoint)math.CreatePoint(new[] { x, y, 0.0 })).MultiplyTransform(t);
                    // The transform is applied directly to the sheet point as given.
                    var d = U.Arr(((MathPoint)sheetToModel).ArrayData);
                    return new[] { d[0], d[1] };
                }
            }
            catch { }
            // When the sketch transform is unavailable, the result is only an offset from the view
            // position, without scale or rotation.
            var vp = U.Arr(v.Position) ?? new double[2];
            return new[] { x - vp[0], y - vp[1] };
        }

        /// <summary>A point in the view's model coordinates (mm) through the view's ModelToViewTransform; the result is in metres.</summary>
        public static double[] ModelToSheet(ToolContext ctx, View v, double[] mm)
        {
            var math = (MathUtility)ctx.App.GetMathUtility();
            // The input is in millimetres and is converted to metres before the transform. A
            // missing z is taken as 0.
            var p = (MathPoint)math.CreatePoint(new[] { U.M(mm[0]), U.M(mm[1]), U.M(mm.Length > 2 ? mm[2] : 0) });
            p = (MathPoint)p.MultiplyTransform(v.ModelToViewTransform);
            var d = U.Arr(p.ArrayData);
            return new[] { d[0], d[1] };
        }

        public sealed class SheetSet
        {
            public ModelDoc2 Model;
            public List<Ann> Annotations = new List<Ann>();
            public List<string[]> ViewModels = new List<string[]>();
        }

        public sealed class Ann
        {
            public Annotation A; public string Name, Kind, View, Text; public double[] Box;
            public Dimension Dim; public string DimType; public double? ValueMm; public bool Reference, Hidden, Dangling;
            public string Sheet;                           // which sheet the annotation is on
            public HashSet<string> Features;               // features its leader points at (only when the drawing has manufacturing requirements)
        }
    }
}
