using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    // Drawing-sheet geometry and annotation enumeration that every drawing-aware
    // tool shares. Boxes are {xmin,ymin,xmax,ymax} in sheet metres; view
    // GetOutline gives the same layout.
    internal static partial class Layout
    {
        // Every sheet for a whole-drawing check. Each annotation carries its
        // sheet; with `features` (or when manufacturing requirements exist) each
        // carries the feature names it is attached to, and the manufacturing
        // requirements are resolved LAST across all sheets. Sheets are visited
        // in tab order and the starting sheet is restored afterwards.
        public static SheetSet AllSheets(DrawingDoc drw, Action<string> perSheet = null, bool features = false)
        {
            var set = new SheetSet();
            string start = ((Sheet)drw.GetCurrentSheet())?.GetName();
            var names = drw.GetSheetNames() as string[] ?? new string[0];
            // With no sheet names the current sheet is walked once under its own name.
            if (names.Length == 0) names = new[] { start };
            // Feature scans are needed when asked for or when the drawing holds
            // manufacturing requirements.
            bool fcheck = features || ManufacturingRequirements.Read((ModelDoc2)drw) != null;
            // Becomes true only if some sheet had to be activated, so a one-sheet drawing is never
            // re-activated. If an activation fails, the finally block still returns to the start
            // sheet.
            bool moved = false;
            try
            {
                foreach (string s in names)
                {
                    if (s != ((Sheet)drw.GetCurrentSheet())?.GetName()) { moved = true; if (!drw.ActivateSheet(s)) throw new ToolException("Cannot activate sheet: " + s); }
                    foreach (var a in Annotations(drw))
                    {
                        a.Sheet = s;
                        if (fcheck) a.Features = new HashSet<string>(ManufacturingRequirements.AttachedFeatures(a), StringComparer.OrdinalIgnoreCase);
                        set.Annotations.Add(a);
                    }
                    foreach (var v in Dwg.Views(drw))
                    {
                        var vm = v.ReferencedDocument;
                        if (vm == null) continue;
                        // The first view on any sheet that references a model decides set.Model;
                        // later views only add to ViewModels.
                        if (set.Model == null) set.Model = vm;
                        set.ViewModels.Add(new[] { ModelContextTool.Identity(vm), v.ReferencedConfiguration });
                    }
                    perSheet?.Invoke(s);
                }
            }
            finally
            {
                if (moved && start != null) drw.ActivateSheet(start);
            }
            // Runs after the finally block has restored the starting sheet, and only once every
            // sheet's annotations are in the set, so links between sheets can be resolved.
            if (fcheck) ManufacturingRequirements.ResolveLinked((ModelDoc2)drw, set.Annotations);
            return set;
        }

        // Sheet size in metres = {width, height}. Falls back to A3 if unreadable.
        public static double[] SheetSize(DrawingDoc drw)
        {
            double[] p = U.Arr(((Sheet)drw.GetCurrentSheet()).GetProperties2());
            // Index 6 is read, so at least 7 values are needed, and a zero width counts as
            // unreadable.
            return p != null && p.Length > 6 && p[5] > 0 ? new[] { p[5], p[6] } : new[] { 0.420, 0.297 };
        }

        // View outline {xmin,ymin,xmax,ymax} in sheet metres, or null.
        public static double[] Outline(View v)
        {
            double[] o = U.Arr(v.GetOutline());
            return o != null && o.Length >= 4 ? new[] { o[0], o[1], o[2], o[3] } : null;
        }

        /// <summary>
        /// Strict comparisons mean boxes that only touch do not overlap when gap is 0. A positive
        /// gap makes boxes closer than gap count as overlapping. For example, {0,0,1,1} and
        /// {1.005,0,2,1} overlap with gap 0.008. A null box never overlaps anything.
        /// </summary>
        public static bool Overlap(double[] a, double[] b, double gap = 0)
            => a != null && b != null
               && a[0] < b[2] + gap && b[0] < a[2] + gap && a[1] < b[3] + gap && b[1] < a[3] + gap;

        /// <summary>
        /// sheet is {width, height} with the origin at the lower-left. A positive margin lets the
        /// box stick out by that much.
        /// </summary>
        public static bool Inside(double[] box, double[] sheet, double margin = 0)
            => box[0] >= -margin && box[1] >= -margin && box[2] <= sheet[0] + margin && box[3] <= sheet[1] + margin;

        // {xmin,ymin,xmax,ymax} containment of one box in another rectangle.
        public static bool InsideRect(double[] box, double[] rect, double margin = 0)
            => box[0] >= rect[0] - margin && box[1] >= rect[1] - margin && box[2] <= rect[2] + margin && box[3] <= rect[3] + margin;

        // {xmin,ymin,xmax,ymax} metres → millimetres, rounded to 0.1 mm.
        public static double[] Mm(double[] b)
        {
            // For example, 0.01234 m becomes 12.3 mm.
            return b == null ? null : b.Select(x => Math.Round(x * 1000, 1)).ToArray();
        }

        // Enumerate every drawing annotation with its owner view and semantic fields.
        public static List<Ann> Annotations(DrawingDoc drw, bool axes = false)
        {
            var list = new List<Ann>();
            var first = drw.GetFirstView() as View;

            // Frames linked to a host dimension, read before the walk: frame
            // annotation name → "view/dimension" of its host.
            var frameOn = new Dictionary<string, string>();
            // Any failure reading the links leaves frameOn empty, so no frame is treated as
            // linked.
            try
            {
                foreach (var kv in ManufacturingRequirements.Links((ModelDoc2)drw))
                    frameOn[kv.Key.Split('/').Last()] = Convert.ToString(kv.Value);
            }
            catch { }
            var linkedFrames = new HashSet<string>(frameOn.Keys);

            // GetFirstView walks the active sheet only, which is why AllSheets activates each
            // sheet before calling this.
            for (View v = first; v != null; v = v.GetNextView() as View)
            {
                var ann = v.GetAnnotations() as object[];
                if (ann == null) continue;
                // The first view is the sheet itself, so annotations placed directly on the sheet
                // are reported under "(sheet)".
                string vname = ReferenceEquals(v, first) ? "(sheet)" : v.GetName2();
                foreach (var o in ann.OfType<Annotation>())
                {
                    // Annotations of this owner type are skipped.
                    try { if (o.OwnerType == 2) continue; } catch { }
                    if (!axes)
                    {
                        // Centre lines and centre marks only count when axes are asked for.
                        try
                        {
                            int axt = ((IAnnotation)o).GetType();
                            if (axt == (int)swAnnotationType_e.swCenterLine || axt == (int)swAnnotationType_e.swCenterMarkSym) continue;
                        }
                        catch { }
                    }
                    // A failure while describing one annotation drops only that annotation.
                    try { list.Add(Describe(o, vname, linkedFrames)); } catch { }
                }
            }
            // A riding frame follows its host dimension: its box keeps its own
            // size and is placed under the host box's lower-left corner, and it
            // is judged with the host's view.
            foreach (var frame in list.Where(x => x.Kind == "gtol" && x.Riding && x.Box != null && frameOn.ContainsKey(x.Name)))
            {
                try
                {
                    var key = frameOn[frame.Name].Split('/');
                    if (key.Length != 2) continue; // host is not a view dimension
                    // If several dimensions share the view and name, the first one listed becomes
                    // the host.
                    var host = list.FirstOrDefault(x => x.Kind == "dimension" && x.View == key[0] && x.Name == key[1]);
                    if (host?.Box == null) continue;
                    double w = frame.Box[2] - frame.Box[0], h = frame.Box[3] - frame.Box[1];
                    // The frame keeps its size and hangs below the host box. For example, a 30 × 8
                    // mm frame on a host whose lower-left corner is (0.100, 0.200) gets {0.100,
                    // 0.192, 0.130, 0.200}.
                    frame.Box = new[] { host.Box[0], host.Box[1] - h, host.Box[0] + w, host.Box[1] };
                    frame.View = host.View;
                }
                catch { }
            }
            return list;
        }

        // True for ordinate dimensions.
        public static bool Ordinate(Ann a) => a.Kind == "dimension" && (a.DimType ?? "").Contains("ordinate");

        // A dimension owned by the drawing rather than carried in from a model:
        // its full name ends in ".Drawing" or names a drawing view.
        public static bool DrawingOwned(Ann a)
        {
            // A dimension with no Dimension object is never drawing-owned.
            string fn = a.Dim?.FullName ?? "";
            return fn.EndsWith(".Drawing", StringComparison.OrdinalIgnoreCase)
                || fn.IndexOf("@Drawing View", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Ann Describe(Annotation a, string view, HashSet<string> linkedFrames = null)
        {
            var t = (swAnnotationType_e)((IAnnotation)a).GetType();
            // Replace removes every "sw" in the enum name, so swGTol becomes "gtol" and
            // swTableAnnotation becomes "tableannotation"; other code matches on these strings.
            var ann = new Ann { A = a, Name = a.GetName(), View = view, Kind = t.ToString().Replace("sw", "").ToLowerInvariant() };
            try { ann.Hidden = a.Visible == (int)swAnnotationVisibilityState_e.swAnnotationHidden; } catch { }
            try { ann.Dangling = a.IsDangling(); } catch { }
            double[] pos = U.Arr(a.GetPosition()) ?? new double[3];

            switch (t)
            {
                case swAnnotationType_e.swDisplayDimension:
                    ann.Kind = "dimension";
                    var dd = (DisplayDimension)a.GetSpecificAnnotation();
                    ann.Dim = dd.GetDimension2(0);
                    // For example, swOrdinateDimension becomes "ordinate". Ordinate() matches any
                    // kind that contains "ordinate".
                    ann.DimType = ((swDimensionType_e)((IDisplayDimension)dd).GetType()).ToString().Replace("sw", "").Replace("Dimension", "").ToLowerInvariant();
                    try { ann.Reference = dd.IsReferenceDim(); } catch { }
                    if (ann.Dim != null)
                    {
                        // Angles are RADIANS; lengths are metres. Report degrees for the former.
                        bool angle = ((IDisplayDimension)dd).GetType() == (int)swDimensionType_e.swAngularDimension;
                        // ValueMm holds degrees for angular dimensions, despite its name.
                        ann.ValueMm = angle ? U.Deg(ann.Dim.SystemValue) : U.Mm(ann.Dim.SystemValue);
                        // Invariant culture keeps '.' as the decimal separator whatever the user's
                        // locale.
                        ann.Text = ann.Dim.FullName + " = " + Math.Round(ann.ValueMm.Value, 3).ToString(CultureInfo.InvariantCulture) + (angle ? "°" : "");
                    }
                    break;
                case swAnnotationType_e.swNote:
                    var note = (Note)a.GetSpecificAnnotation();
                    ann.Text = note.GetText();
                    if (string.IsNullOrWhiteSpace(ann.Text))
                    {
                        // An empty note linked to the view name or label is a view
                        // label: its text is rebuilt from the view's name.
                        try
                        {
                            string link = note.PropertyLinkedText ?? "";
                            if (link.IndexOf("<VLNAME>", StringComparison.OrdinalIgnoreCase) >= 0
                                || link.IndexOf("<VLLABEL>", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // For example, "Section View A-A (1 : 2)" gives "SECTION A-A",
                                // with " SCALE 1 : 2" added only when the link also carries
                                // <VLSCALE. Names that don't match get a generic placeholder.
                                var lm = Regex.Match(view ?? "", @"^(Section|Detail|Auxiliary|Projected) View\s+(.+?)\s*(\((.+)\))?$",
                                    RegexOptions.IgnoreCase);
                                ann.Text = lm.Success
                                    ? lm.Groups[1].Value.ToUpperInvariant() + " " + lm.Groups[2].Value
                                      + (lm.Groups[4].Success && link.IndexOf("<VLSCALE", StringComparison.OrdinalIgnoreCase) >= 0
                                         ? " SCALE " + lm.Groups[4].Value : "")
                                    : "(view label of " + view + ")";
                            }
                        }
                        catch { }
                    }
                    // A note attached to geometry without a leader is a tag.
                    try { ann.Tag = a.GetAttachedEntityCount3() > 0 && !a.GetLeader(); } catch { }
                    try
                    {
                        // A short attached label such as "A1" is a tag even with a leader.
                        if (!ann.Tag && System.Text.RegularExpressions.Regex.IsMatch((ann.Text ?? "").Trim(), @"^[A-Z]{1,2}\d{1,3}$")
                            && a.GetAttachedEntityCount3() > 0)
                            ann.Tag = true;
                    }
                    catch { }
                    bool hasLeader = false;
                    try { hasLeader = a.GetLeaderCount() > 0; } catch { }
                    // A note with a leader takes its box from its text cells instead of its
                    // extent.
                    double[] e = hasLeader ? null : U.Arr(note.GetExtent());
                    // The extent holds two 3-D corners; min/max orders them and drops z.
                    if (e != null && e.Length >= 6) ann.Box = new[] { Math.Min(e[0], e[3]), Math.Min(e[1], e[4]), Math.Max(e[0], e[3]), Math.Max(e[1], e[4]) };
                    break;
                default:
                    ann.Text = ann.Kind;
                    break;
            }
            // Set for relocated frames so WithFrameCells below leaves their drawn-line box alone;
            // Annotations later moves that box onto the host.
            bool riding = false;
            if (t == swAnnotationType_e.swGTol)
            {
                try
                {
                    var gtol = a.GetSpecificAnnotation() as Gtol;
                    if (gtol != null)
                    {
                        // A linked frame, or one riding on a dimension without a leader,
                        // takes the box of its drawn lines; Annotations relocates it
                        // onto its host.
                        if (linkedFrames != null && linkedFrames.Contains(ann.Name)
                            || (!gtol.IsAttached() && a.GetLeaderCount() == 0
                               && a.GetAttachedEntityCount3() > 0))
                        {
                            riding = true;
                            ann.Riding = true; ann.Tag = true;
                            double[] db = DrawnBox(a);
                            if (db != null) ann.Box = db;
                        }
                    }
                }
                catch { }
            }
            // A table's extent is its drawn lines.
            if (ann.Box == null && t == swAnnotationType_e.swTableAnnotation)
            {
                try { ann.Box = DrawnBox(a); } catch { }
            }
            if (ann.Box == null) ann.Box = TextBox(a, pos);
            // Frames and datum tags grow by the frame lines drawn around them.
            if (!riding && (t == swAnnotationType_e.swGTol || t == swAnnotationType_e.swDatumTag))
                ann.Box = WithFrameCells(a, ann.Box);
            return ann;
        }

        // 2-point line {x1,y1,x2,y2} out of one segment of display geometry.
        // Segments of 7 or more doubles carry a leading value before each point;
        // 6-double segments hold {x1,y1,#,x2,y2,#}.
        public static double[] Segment(double[] p)
        {
            if (p == null || p.Length < 4) return null;
            if (p.Length >= 7) return new[] { p[1], p[2], p[4], p[5] };
            if (p.Length == 6) return new[] { p[0], p[1], p[3], p[4] };
            // A 4- or 5-double segment is taken as {x1,y1,x2,y2}.
            return new[] { p[0], p[1], p[2], p[3] };
        }

        // Grows a box by the horizontal and vertical display lines whose both
        // ends lie within 12 mm of it.
        private static double[] WithFrameCells(Annotation a, double[] box)
        {
            bool Near(double x, double y) =>
                x >= box[0] - 0.012 && x <= box[2] + 0.012 && y >= box[1] - 0.012 && y <= box[3] + 0.012;
            try
            {
                var dd = a.GetDisplayData() as DisplayData;
                if (dd == null) return box;
                // Near reads the original box, not the grown copy, so a line can only widen the
                // box if it lay within 12 mm of the box as it was passed in; growth never chains
                // outward from line to line.
                var grown = (double[])box.Clone();
                for (int i = 0; i < dd.GetLineCount(); i++)
                {
                    double[] s = Segment(U.Arr(dd.GetLineAtIndex(i)));
                    if (s == null) continue;
                    // Only horizontal or vertical segments, within 1e-6 m, count as frame cells.
                    bool straight = Math.Abs(s[0] - s[2]) < 1e-6 || Math.Abs(s[1] - s[3]) < 1e-6;
                    if (!straight || !Near(s[0], s[1]) || !Near(s[2], s[3])) continue;
                    grown[0] = Math.Min(grown[0], Math.Min(s[0], s[2]));
                    grown[1] = Math.Min(grown[1], Math.Min(s[1], s[3]));
                    grown[2] = Math.Max(grown[2], Math.Max(s[0], s[2]));
                    grown[3] = Math.Max(grown[3], Math.Max(s[1], s[3]));
                }
                return grown;
            }
            catch { return box; }
        }

        // Bounding box of every line of an annotation's display geometry, or null.
        public static double[] DrawnBox(SolidWorks.Interop.sldworks.Annotation a)
        {
            try
            {
                var dd = a.GetDisplayData() as DisplayData;
                if (dd == null || dd.GetLineCount() == 0) return null;
                double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
                for (int i = 0; i < dd.GetLineCount(); i++)
                {
                    double[] s = Segment(U.Arr(dd.GetLineAtIndex(i)));
                    if (s == null) continue;
                    xmin = Math.Min(xmin, Math.Min(s[0], s[2])); xmax = Math.Max(xmax, Math.Max(s[0], s[2]));
                    ymin = Math.Min(ymin, Math.Min(s[1], s[3])); ymax = Math.Max(ymax, Math.Max(s[1], s[3]));
                }
                // xmin > xmax only when every segment was unreadable.
                return xmin > xmax ? null : new[] { xmin, ymin, xmax, ymax };
            }
            catch { return null; }
        }

        // Bounding box of an annotation's text cells in sheet metres. Each cell
        // is at least its text height tall and as wide as its box width or an
        // estimate from the character count, rotated by the text angle. Without
        // readable text a small box around the position is returned.
        private static double[] TextBox(Annotation a, double[] pos)
        {
            double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
            try
            {
                var dd = a.GetDisplayData() as DisplayData;
                if (dd != null)
                {
                    for (int i = 0; i < dd.GetTextCount(); i++)
                    {
                        var tp = U.Arr(dd.GetTextPositionAtIndex(i));
                        if (tp == null || tp.Length < 2) continue;
                        // The text height is floored at 1.5 mm so tiny or zero heights still give
                        // a usable box.
                        double h = Math.Max(0.0015, dd.GetTextHeightAtIndex(i));
                        string tx = dd.GetTextAtIndex(i) ?? "";
                        // Width is estimated at 0.72 × height per character, with at least one
                        // character. For example, 5 characters at 3.5 mm high give 12.6 mm unless
                        // the box width is larger.
                        double w = Math.Max(dd.GetTextInBoxWidthAtIndex(i), Math.Max(1, tx.Length) * h * 0.72);
                        double ang = 0;
                        try { ang = dd.GetTextAngleAtIndex(i); } catch { }
                        double cs = Math.Cos(ang), sn = Math.Sin(ang);
                        foreach (var (lx, ly) in new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) })
                        {
                            // Corners are rotated about the text position, so angled text gets the
                            // axis-aligned box that encloses it.
                            double x = tp[0] + lx * cs - ly * sn, y = tp[1] + lx * sn + ly * cs;
                            x1 = Math.Min(x1, x); y1 = Math.Min(y1, y); x2 = Math.Max(x2, x); y2 = Math.Max(y2, y);
                        }
                    }
                }
            }
            catch { }
            // The fallback box is 6 × 3 mm centred on the position. The position is the origin
            // when it could not be read.
            return x1 == double.MaxValue ? new[] { pos[0] - 0.003, pos[1] - 0.0015, pos[0] + 0.003, pos[1] + 0.0015 } : new[] { x1, y1, x2, y2 };
        }

        // --- placement intelligence --------------------------------------

        // First free spot for a w × h box near the preferred centre, clear of
        // view outlines, annotations (tables by their drawn lines) and the
        // title block area at the lower right of the sheet.
        public static double[] FreeSpot(DrawingDoc drw, double w, double h,
                                        double preferX, double preferY, Annotation ignore = null)
        {
            double[] sheet = SheetSize(drw);
            double[] border = Border(sheet);
            // The title block is taken as 190 mm wide and 75 mm high at the lower-right corner.
            double[] title = new[] { sheet[0] - 0.190, 0, sheet[0], 0.075 };
            var taken = Dwg.Views(drw).Select(Outline).Where(o => o != null).ToList();
            foreach (var o in Annotations(drw))
            {
                if (ignore != null && ReferenceEquals(o.A, ignore)) continue;
                // A table's drawn lines are used when they can be read; otherwise its stored box
                // is used.
                double[] b = o.Kind == "tableannotation" ? DrawnBox(o.A) ?? o.Box : o.Box;
                if (b != null) taken.Add(b);
            }
            return FreeSpotAmong(taken, border, title, w, h, preferX, preferY);
        }

        // Searches outward from the preferred centre in 5 mm rings of 48 angles
        // for a box that stays inside the border and keeps `gap` from the title
        // block and every taken box. Returns the centre, or null when none fits.
        public static double[] FreeSpotAmong(List<double[]> taken, double[] border, double[] title,
                                              double w, double h, double preferX, double preferY, double gap = 0.008)
        {
            // The search radius goes up to the larger of the border's right and top coordinates.
            double limit = Math.Max(border[2], border[3]);
            for (double r = 0; r <= limit; r += 0.005)
            {
                // At radius zero only the preferred centre itself is tried.
                int n = r == 0 ? 1 : 48;
                for (int a = 0; a < n; a++)
                {
                    // Each step is π/24, i.e. 7.5°.
                    double th = a * Math.PI / 24.0; // 48 angles over the circle
                    double cx = preferX + r * Math.Cos(th), cy = preferY + r * Math.Sin(th);
                    double[] nb = { cx - w * 0.5, cy - h * 0.5, cx + w * 0.5, cy + h * 0.5 };
                    // A negative margin means the box must sit at least 2 mm inside the border.
                    if (!InsideRect(nb, border, -0.002)) continue;
                    if (Overlap(nb, title, gap)) continue;
                    if (taken.Any(t => Overlap(nb, t, gap))) continue;
                    // Returns the centre {x, y}, not the box.
                    return new[] { cx, cy };
                }
            }
            return null;
        }
    }
}
