/*
 * Finds drawings and models among the documents open in SolidWorks, reads a drawing into plain
 * data, and reports how one drawing falls short as a copy of a reference drawing. Drawing and
 * FindOpen resolve a user-given key to a drawing, opening a saved .SLDDRW when nothing open
 * matches. Read walks every sheet by activating it in turn and fills RDrawing, RSheet, RView and
 * RAnn records, which are plain data and hold no live API objects. Compare then works only on two
 * such records and never touches SolidWorks. The Wire overloads turn records and diffs into nested
 * dictionaries and lists of strings, numbers and booleans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Compare a drawing against a reference one: the drawn model(s), sheet format,
    /// projection angle, views, view scales, the dimensions and notes, their
    /// positions and whether each one still has what it was attached to. Meant for
    /// checking a cloned drawing against the drawing it was cloned from.
    /// </summary>
    internal static class DrawingRef
    {
        /// <summary>
        /// Strips a trailing " - &lt;text&gt;" where the text has no dash, so "Housing - Sheet1"
        /// becomes "Housing"; the lookup below uses it to match a drawing by a title that carries a
        /// sheet name.
        /// </summary>
        private static readonly Regex SheetSuffix = new Regex(@"\s+-\s+[^-]+$", RegexOptions.Compiled);

        /// <summary>
        /// Only title-block annotations whose OwnerType equals this value are kept in Read.
        /// </summary>
        private const int ViewOwnerType = 2;

        /// <summary>
        /// A null result from GetDocuments gives an empty sequence, and entries that are not
        /// ModelDoc2 are dropped.
        /// </summary>
        public static IEnumerable<ModelDoc2> OpenDocs(ISldWorks app)
        {
            return (app.GetDocuments() as object[] ?? new object[0]).OfType<ModelDoc2>();
        }

        /// <summary>An open document matching this - full path, title, or just a part's base name.</summary>
        public static ModelDoc2 FindOpen(ISldWorks app, string key)
        {
            // A blank key matches nothing, so callers get null rather than an arbitrary document.
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim();
            // The key without its extension lets "Housing.STEP" still find an open
            // "Housing.SLDPRT" in the non-drawing branch below.
            var bare = Path.GetFileNameWithoutExtension(key);
            var all = OpenDocs(app).ToList();
            // All name comparisons here are ordinal and ignore case.
            bool same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

            var hits = all.Where(d =>
            {
                // An unsaved document has no path, so the empty string keeps the comparisons below
                // from failing on null.
                var path = d.GetPathName() ?? "";
                var title = d.GetTitle() ?? "";
                if (same(path, key) || same(title, key)) return true;
                // Unsaved documents fall back to the title for their base name.
                var baseName = path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : Path.GetFileNameWithoutExtension(title);
                if (same(Path.GetFileName(path), key)) return true;                      // "Housing.SLDPRT"
                // Non-drawings match on base name, or on the key's base name when the key has a
                // dot; drawings take the sheet-aware rules that follow.
                var isDrw = d.GetType() == (int)swDocumentTypes_e.swDocDRAWING;
                if (!isDrw) return same(baseName, key) || (same(baseName, bare) && key.IndexOf('.') >= 0); // "Housing"
                // A drawing can be known by its file name, or by the name of its open sheet.
                return same(baseName, key) || same(SheetSuffix.Replace(key, ""), baseName)
                    || same(SheetSuffix.Replace(title, ""), key);
            }).ToList();

            // Among several, an exact path or title match comes first.
            return hits.FirstOrDefault(d => same(d.GetPathName(), key) || same(d.GetTitle(), key))
                ?? hits.FirstOrDefault();
        }

        /// <summary>Resolve a drawing by open title/path/base name, or a saved .SLDDRW path (opening it).</summary>
        public static DrawingDoc Drawing(ToolContext ctx, string key, out bool opened)
        {
            opened = false;
            // With no key, the caller gets whatever Dwg.Active resolves, and opened stays false.
            if (string.IsNullOrWhiteSpace(key)) return Dwg.Active(ctx);

            // Kept separately both to find a drawing that shows a matched model and to list titles
            // in the error below.
            var drawings = OpenDocs(ctx.App)
                .Where(d => d.GetType() == (int)swDocumentTypes_e.swDocDRAWING).ToList();

            // The key may name a model rather than a drawing; both cases are handled next.
            var match = FindOpen(ctx.App, key);
            if (match is DrawingDoc md) return md;
            if (match != null)
            {
                // Not a drawing: take the open drawing that has this model on it.
                var path = match.GetPathName();
                // The first open drawing, in GetDocuments order, whose views reference the matched
                // model's full path is taken.
                var onSheet = drawings.FirstOrDefault(d =>
                    Models((DrawingDoc)d).Any(m => string.Equals(m, path, StringComparison.OrdinalIgnoreCase)));
                if (onSheet != null) return (DrawingDoc)onSheet;
            }

            // Reached when nothing open resolved; only an existing file with the .SLDDRW extension
            // is opened, and opened tells the caller it now owns that document.
            if (File.Exists(key) && string.Equals(Path.GetExtension(key), ".SLDDRW", StringComparison.OrdinalIgnoreCase))
            {
                opened = true;
                return (DrawingDoc)Files.Open(ctx.App, key, true);
            }
            // The message lists every open drawing's title so the caller can retry with one of
            // them.
            throw new ToolException("No open drawing '" + key + "'. Open drawings: "
                + (drawings.Count == 0 ? "none" : string.Join("; ", drawings.Select(d => d.GetTitle()))) +
                ". Give a title from that list or the full path of a saved .SLDDRW.");
        }

        /// <summary>The drawing's full model paths, a referenced file once.</summary>
        public static List<string> Models(DrawingDoc drw)
        {
            // A view whose referenced model cannot be read is skipped instead of failing the whole
            // list; duplicates across views collapse case-insensitively to one path.
            return Dwg.AllViews(drw).Select(v => { try { return v.GetReferencedModelName(); } catch { return null; } })
                .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Run work with doc as the active document, then switch back to the one that was active.</summary>
        public static T WithActive<T>(ToolContext ctx, ModelDoc2 doc, Func<T> work)
        {
            // The previously active document, or null when none is active.
            var was = ctx.App.ActiveDoc as ModelDoc2;
            // The title check treats two wrappers of the same document as the same, so no needless
            // switch and switch-back happens.
            bool switched = was != null && !ReferenceEquals(was, doc) && was.GetTitle() != doc.GetTitle();
            // When nothing was active, doc is activated but, since switched stays false, nothing
            // is restored afterwards.
            if (switched || was == null) Files.Activate(ctx.App, doc);
            try { return work(); }
            finally
            {
                // Restoring swallows its own errors so they cannot hide the result or exception of
                // work.
                if (switched) { try { Files.Activate(ctx.App, was); } catch { } }
            }
        }

        /// <summary>
        /// One annotation read off a sheet; Kind is "dimension/&lt;type&gt;" for dimensions,
        /// otherwise the kind from the layout reader.
        /// </summary>
        public sealed class RAnn
        {
            public string Name, Kind, Text, Prefix, Suffix, Link;
            public double? Value;
            public double[] At;                 // sheet metres
            public bool Dangling;               // lost its anchor(s)
            public bool Leader;
            public bool Hidden;
            /// <summary>
            /// Set from DimensionLayout.Read; it stays null when that read fails or returns
            /// nothing.
            /// </summary>
            public string Measures;             // "horizontal" / "vertical" / null (dims only)
            /// <summary>
            /// Descriptions of the entities the annotation is attached to, filled by Attachments;
            /// empty when none or unreadable.
            /// </summary>
            public List<string> Attached = new List<string>();
        }

        /// <summary>
        /// One drawing view; Parent is the name of the view it derives from, and Orientation is
        /// only read for views without one.
        /// </summary>
        public sealed class RView
        {
            public string Name, Type, Orientation, Parent, Model, Config;
            public double Scale;
            public bool SheetScale;
            public double[] Center, Outline;    // sheet metres
            public List<RAnn> Anns = new List<RAnn>();
        }

        /// <summary>
        /// One sheet; ScaleNum and ScaleDen default to 1:1 and Size stays null when the sheet
        /// properties cannot be read.
        /// </summary>
        public sealed class RSheet
        {
            public string Name, Format;
            public double ScaleNum = 1, ScaleDen = 1;
            public bool FirstAngle;
            public double[] Size;
            public List<RView> Views = new List<RView>();
            public List<RAnn> Notes = new List<RAnn>();        // sheet-level, not on a view
            public List<RAnn> TitleBlock = new List<RAnn>();   // the part-data fields
        }

        /// <summary>
        /// Properties holds whatever Props.Read returns for the document with an empty
        /// configuration name.
        /// </summary>
        public sealed class RDrawing
        {
            public string Title, Path;
            public List<string> Models = new List<string>();
            public List<RSheet> Sheets = new List<RSheet>();
            public Dictionary<string, object> Properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Each property is read in its own try so one failing API call leaves only that field at
        /// its default instead of losing the annotation.
        /// </summary>
        private static RAnn Row(Layout.Ann a)
        {
            var r = new RAnn { Name = a.Name, Kind = a.DimType != null ? "dimension/" + a.DimType : a.Kind,
                Text = a.Text, Value = a.ValueMm, Dangling = a.Dangling, Hidden = a.Hidden };
            // Only x and y of the reported position are kept.
            try { var p = U.Arr(a.A.GetPosition()); if (p != null && p.Length >= 2) r.At = new[] { p[0], p[1] }; } catch { }
            // Fallback to the centre of the box: Box {0.10, 0.20, 0.14, 0.22} gives At {0.12,
            // 0.21}.
            if (r.At == null && a.Box != null) r.At = new[] { (a.Box[0] + a.Box[2]) / 2, (a.Box[1] + a.Box[3]) / 2 };
            try { r.Leader = a.A.GetLeader(); } catch { }
            try { r.Attached = Attachments(a.A); } catch { }
            try { if (a.Kind == "dimension") { var g = DimensionLayout.Read(a); if (g != null) r.Measures = g.Horizontal ? "horizontal" : "vertical"; } } catch { }
            // A dimension can show a bit of text before (Prefix) or after it (Suffix).
            try
            {
                // Dimensions get their prefix and suffix texts and always report no leader,
                // overriding the GetLeader value read above.
                var dim = a.A.GetSpecificAnnotation() as DisplayDimension;
                if (dim != null) { r.Prefix = dim.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix);
                    r.Suffix = dim.GetText((int)swDimensionTextParts_e.swDimensionTextSuffix); r.Leader = false; }
                else if (a.A.GetSpecificAnnotation() is Note note)
                {
                    // A link is a note reading a part property. Remember which one.
                    var link = note.PropertyLinkedText;
                    // Only texts containing "$PRP", checked case-insensitively, count as property
                    // links.
                    if (!string.IsNullOrEmpty(link) && link.IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) >= 0)
                        r.Link = link;
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Converts a 3D point from metres to millimetres at two decimals: [0.0125, 0, 0.003] gives
        /// "[12.5, 0, 3]"; null or fewer than three values give "?".
        /// </summary>
        private static string P(double[] p) { return p != null && p.Length >= 3 ? string.Format("[{0}, {1}, {2}]", Math.Round(p[0] * 1000, 2), Math.Round(p[1] * 1000, 2), Math.Round(p[2] * 1000, 2)) : "?"; }

        /// <summary>
        /// Turns what an annotation is attached to into readable text; entity types not handled
        /// below add nothing, and an entity that throws is skipped.
        /// </summary>
        private static List<string> Attachments(Annotation a)
        {
            var r = new List<string>();
            foreach (var e in (a.GetAttachedEntities3() as object[] ?? new object[0]))
            {
                try
                {
                    if (e is Edge edge)
                    {
                        var c = (Curve)edge.GetCurve();
                        // Index 6 of the circle parameters is reported as the radius, scaled to
                        // millimetres at three decimals.
                        if (c.IsCircle()) { var cp = U.Arr(c.CircleParams); r.Add(string.Format("circular edge, centre {0} mm, radius {1} mm", P(cp), Math.Round(cp[6] * 1000, 3))); }
                        else
                        {
                            // A straight or curved edge is described by its end points; a missing
                            // vertex prints as "?".
                            var sv = (Vertex)edge.GetStartVertex();
                            var p = U.Arr(sv != null ? sv.GetPoint() : null);
                            var ev = (Vertex)edge.GetEndVertex();
                            var q = U.Arr(ev != null ? ev.GetPoint() : null);
                            r.Add((c.IsLine() ? "straight" : "curved") + " edge from " + P(p) + " to " + P(q) + " mm");
                        }
                    }
                    else if (e is Vertex v) r.Add("vertex at " + P(U.Arr(v.GetPoint())) + " mm");
                    else if (e is Face2 f) { var b = U.Arr(f.GetBox()); r.Add("face between " + P(b) + " and " + P(b == null ? null : new[] { b[3], b[4], b[5] }) + " mm"); }
                    else if (e is SilhouetteEdge) r.Add("silhouette edge");
                    else if (e is SketchSegment || e is SketchPoint) r.Add("sketch geometry");
                }
                catch { }
            }
            return r;
        }

        /// <summary>Read one open drawing into plain data, sheet by sheet.</summary>
        public static RDrawing Read(DrawingDoc drw)
        {
            // The drawing's title, path and model list are taken before any sheet is switched.
            var doc = (ModelDoc2)drw;
            var r = new RDrawing { Title = doc.GetTitle(), Path = doc.GetPathName(), Models = Models(drw) };
            // A failed property read leaves the empty dictionary the record starts with.
            try { r.Properties = Props.Read(doc, ""); } catch { }

            // Each sheet is read while it is the active one; the sheet that was active
            // is activated again afterwards.
            var startName = ((Sheet)drw.GetCurrentSheet())?.GetName();
            // With no sheet names reported, only the current sheet is read.
            var names = drw.GetSheetNames() as string[] ?? new string[0];
            if (names.Length == 0 && startName != null) names = new[] { startName };
            // Set once any sheet is activated, so the original sheet is restored only if the
            // active sheet was changed.
            bool moved = false;
            try
            {
                foreach (var name in names)
                {
                    // A sheet that cannot be activated is skipped and does not appear in the
                    // result.
                    if (name != ((Sheet)drw.GetCurrentSheet())?.GetName()) { moved = true; if (!drw.ActivateSheet(name)) continue; }
                    var sheet = (Sheet)drw.GetCurrentSheet();
                    var s = new RSheet { Name = name, Format = sheet.GetTemplateName() ?? "" };
                    // Sheet properties are used only when at least seven values come back: index 2
                    // and 3 give the scale ratio, 5 and 6 the width and height in metres.
                    var p = U.Arr(sheet.GetProperties2());
                    if (p != null && p.Length >= 7)
                    {
                        s.ScaleNum = p[2]; s.ScaleDen = p[3];
                        s.FirstAngle = p[4] != 0;   // 0 third angle, otherwise first
                        s.Size = new[] { p[5], p[6] };
                    }

                    // The sheet's annotations are read once, then split up per view.
                    var allAnns = Layout.Annotations(drw, false);
                    foreach (var v in Dwg.Views(drw))
                    {
                        // View scale is kept to four decimals; outline and centre stay in sheet
                        // metres.
                        var rv = new RView { Name = v.GetName2(), Type = Dwg.TypeName(v), Scale = U.R(v.ScaleDecimal, 4),
                            Outline = Layout.Outline(v), Center = U.Arr(v.Position),
                            Parent = Dwg.Parent(v)?.GetName2() };
                        // A view that cannot report the setting keeps the default false.
                        try { rv.SheetScale = v.UseSheetScale != 0; } catch { }
                        try { rv.Model = v.GetReferencedModelName(); rv.Config = v.ReferencedConfiguration; } catch { }
                        // Only a view without a parent reports its own orientation.
                        if (rv.Parent == null) { try { rv.Orientation = v.GetOrientationName(); } catch { } }

                        // Hidden annotations are kept; centre marks and centre lines are left out.
                        rv.Anns = allAnns.Where(a => a.View == rv.Name
                            && a.Kind != "centermarksym" && a.Kind != "centerline")
                            .Select(Row).ToList();
                        s.Views.Add(rv);
                    }
                    // Annotations that are not on any view.
                    s.Notes = allAnns.Where(a => a.View == "(sheet)").Select(Row).ToList();

                    // Title-block fields: notes that are links to part data, with what they are linked to.
                    try
                    {
                        // Title-block notes are looked for among the annotations of the first view
                        // GetFirstView returns, filtered to the owner type above.
                        var first = drw.GetFirstView() as View;
                        foreach (var a in ((first != null ? first.GetAnnotations() : null) as object[] ?? new object[0]).OfType<Annotation>())
                        {
                            if (a.OwnerType != ViewOwnerType) continue;
                            if (a.GetSpecificAnnotation() is Note note)
                            {
                                var link = note.PropertyLinkedText;
                                if (!string.IsNullOrEmpty(link) && link.IndexOf("$PRP", StringComparison.OrdinalIgnoreCase) >= 0)
                                    s.TitleBlock.Add(new RAnn { Name = a.GetName(), Kind = "note", Text = note.GetText(), Link = link });
                            }
                        }
                    }
                    catch { }
                    r.Sheets.Add(s);
                }
            }
            finally { if (moved && startName != null) drw.ActivateSheet(startName); }
            return r;
        }

        // ---------------------------------------------------------------- export

        private static double[] Mm1(double[] m)
        {
            // Metres to millimetres at one decimal: 0.2101 becomes 210.1; null stays null.
            return m == null ? null : m.Select(x => Math.Round(x * 1000, 1)).ToArray();
        }

        /// <summary>
        /// Cuts text longer than n characters and marks it with an ellipsis: Cut("abcdef", 3) is
        /// "abc…"; null stays null.
        /// </summary>
        private static string Cut(string s, int n) { return s == null ? null : s.Length <= n ? s : s.Substring(0, n) + "…"; }

        /// <summary>
        /// Keys appear only when they have a value, so the output stays short for the common cases.
        /// </summary>
        private static Dictionary<string, object> Wire(RAnn a)
        {
            var d = new Dictionary<string, object> { ["name"] = a.Name, ["kind"] = a.Kind };
            if (a.Kind.StartsWith("dimension"))
            {
                if (a.Value.HasValue) d["value"] = Math.Round(a.Value.Value, 3);
                if (!string.IsNullOrEmpty(a.Prefix)) d["prefix"] = a.Prefix;
                if (!string.IsNullOrEmpty(a.Suffix)) d["suffix"] = a.Suffix;
                // The text before the first '=' names the model dimension: "A = 25" gives "A".
                if (a.Text != null) d["model_dimension"] = Cut(a.Text.Split('=')[0].Trim(), 90);
                if (a.Measures != null) d["measures"] = a.Measures;
            }
            else if (a.Text != null && a.Text != a.Kind) d["text"] = Cut(a.Text, 600);
            if (a.Link != null) d["shows_property"] = Cut(a.Link, 160);
            if (a.At != null) d["at_mm"] = Mm1(a.At);
            if (a.Leader) d["leader"] = true;
            // A dimension lists the geometry it spans under "between"; other annotations use
            // "attached_to".
            if (a.Attached.Count > 0) d[a.Kind.StartsWith("dimension") ? "between" : "attached_to"] = a.Attached;
            if (a.Dangling) d["dangling"] = true;
            if (a.Hidden) d["hidden"] = true;
            return d;
        }

        /// <summary>The drawing as plain data: sheets and views with their counts and, when
        /// annotations is set, every dimension and note, the sheet-level notes and the
        /// title-block fields with the property each one shows.</summary>
        public static Dictionary<string, object> Wire(RDrawing d, bool annotations = true)
        {
            var sheets = new List<object>();
            foreach (var s in d.Sheets)
            {
                var views = new List<object>();
                foreach (var v in s.Views)
                {
                    var dv = new Dictionary<string, object>
                    {
                        ["name"] = v.Name, ["type"] = v.Type, ["scale"] = v.Scale, ["uses_sheet_scale"] = v.SheetScale
                    };
                    if (v.Orientation != null) dv["orientation"] = v.Orientation;
                    if (v.Parent != null) dv["parent"] = v.Parent;
                    // Only the file name of the view's model is exported, with an empty string
                    // when the view has none.
                    dv["model"] = Path.GetFileName(v.Model ?? "");
                    if (!string.IsNullOrEmpty(v.Config)) dv["configuration"] = v.Config;
                    if (v.Center != null) dv["center_mm"] = Mm1(new[] { v.Center[0], v.Center[1] });
                    if (v.Outline != null) dv["outline_mm"] = Mm1(v.Outline);
                    var dims = v.Anns.Where(a => a.Kind.StartsWith("dimension")).ToList();
                    var notes = v.Anns.Where(a => !a.Kind.StartsWith("dimension")).ToList();
                    // The count skips hidden dimensions, while the full lists below include hidden
                    // ones marked "hidden".
                    dv["dimension_count"] = dims.Count(a => !a.Hidden);
                    if (annotations)
                    {
                        dv["dimensions"] = dims.Select(Wire).ToList();
                        dv["notes_and_symbols"] = notes.Select(Wire).ToList();
                    }
                    else dv["note_count"] = notes.Count(a => !a.Hidden);
                    views.Add(dv);
                }
                var ds = new Dictionary<string, object>
                {
                    ["name"] = s.Name, ["sheet_format"] = s.Format,
                    ["scale"] = string.Format("{0:0.###}:{1:0.###}", s.ScaleNum, s.ScaleDen),
                    ["projection"] = s.FirstAngle ? "first angle" : "third angle",
                    ["views"] = views
                };
                if (s.Size != null) ds["size_mm"] = Mm1(s.Size);
                if (annotations)
                {
                    ds["sheet_notes"] = s.Notes.Select(Wire).ToList();
                    // At most the first 60 title-block fields are exported.
                    ds["title_block"] = s.TitleBlock.Take(60).Select(t =>
                        (object)new Dictionary<string, object> { ["shows_property"] = Cut(t.Link, 160), ["value"] = Cut(t.Text, 120) })
                        .ToList();
                }
                sheets.Add(ds);
            }
            return new Dictionary<string, object>
            {
                ["drawing"] = d.Title, ["path"] = d.Path, ["models"] = d.Models,
                ["sheets"] = sheets, ["drawing_properties"] = d.Properties
            };
        }

        /// <summary>The part number at the start of a model's file name: up to eight letters,
        /// an optional dash, then at least three digits and any letters or digits after them.
        /// Null when there is none.</summary>
        public static string IdOf(string path)
        {
            // "AB-1234C rev2.SLDPRT" gives "AB-1234C": two letters, a dash, four digits, then
            // letters or digits until the space.
            var m = Regex.Match(Path.GetFileNameWithoutExtension(path ?? ""), @"^[A-Za-z]{0,8}-?\d{3,}[A-Za-z0-9]*");
            // A match under four characters, such as "123", yields null.
            return m.Success && m.Value.Length >= 4 ? m.Value : null;
        }

        /// <summary>A note's text with the part's own names lifted out and the white space
        /// collapsed, so the same note on a cloned drawing compares equal.</summary>
        private static string Norm(string text, IEnumerable<string> tokens)
        {
            // Tokens are replaced in the order given; Compare passes them longest first so a
            // longer name is replaced before a shorter one inside it.
            var t = text ?? "";
            foreach (var k in tokens.Where(k => !string.IsNullOrEmpty(k)))
                t = Regex.Replace(t, Regex.Escape(k), "<part>", RegexOptions.IgnoreCase);
            // "SEE AB-1234  DETAIL" with token "AB-1234" becomes "SEE <part> DETAIL".
            return Regex.Replace(t, @"\s+", " ").Trim();
        }

        /// <summary>What is wrong with this drawing as a copy of that one. The comparison is about what is
        /// WRONG rather than what differs: a new part has new dimension values, so those are not compared.</summary>
        public static List<Diff> Compare(RDrawing reference, RDrawing copy)
        {
            // Every finding goes through add with a severity of "error", "warning" or "info" and a
            // short code.
            var diffs = new List<Diff>();
            void add(string severity, string code, string what) => diffs.Add(new Diff { Severity = severity, Code = code, What = what });

            // Tokens for recognising "the part itself" inside note text - file names
            // and part numbers off both sides.
            var tokens = new List<string>();
            // Each model adds its base name and, when it has one, its part number from IdOf.
            foreach (var m in reference.Models.Concat(copy.Models))
            {
                tokens.Add(Path.GetFileNameWithoutExtension(m));
                tokens.Add(IdOf(m));
            }
            // Null part numbers are dropped and the rest ordered longest first for Norm.
            tokens = tokens.Where(t => t != null).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(t => t.Length).ToList();

            // Sheets are paired by position; extra sheets on either side are only reported by this
            // count.
            if (reference.Sheets.Count != copy.Sheets.Count)
                add("error", "sheet_count", string.Format("The reference has {0} sheet(s) ({1}), this drawing {2}.",
                    reference.Sheets.Count, string.Join(", ", reference.Sheets.Select(s => s.Name)), copy.Sheets.Count));

            for (int si = 0; si < Math.Min(reference.Sheets.Count, copy.Sheets.Count); si++)
            {
                var ref_ = reference.Sheets[si];
                var got = copy.Sheets[si];
                var ss = "Sheet " + got.Name;

                if (!string.Equals(Path.GetFileName(ref_.Format), Path.GetFileName(got.Format), StringComparison.OrdinalIgnoreCase))
                    add("error", "sheet_format", ss + ": sheet format is '" + Path.GetFileName(got.Format) + "', the reference uses '" + Path.GetFileName(ref_.Format) + "'.");
                // Sizes in metres must agree within 0.1 mm.
                if (ref_.Size != null && got.Size != null && (Math.Abs(ref_.Size[0] - got.Size[0]) > 1e-4 || Math.Abs(ref_.Size[1] - got.Size[1]) > 1e-4))
                    add("error", "sheet_size", string.Format("{0}: {1:0} x {2:0} mm, the reference is {3:0} x {4:0} mm.", ss, got.Size[0] * 1000, got.Size[1] * 1000, ref_.Size[0] * 1000, ref_.Size[1] * 1000));
                if (ref_.FirstAngle != got.FirstAngle)
                    add("error", "projection", ss + ": " + (got.FirstAngle ? "first" : "third") + " angle, the reference is " + (ref_.FirstAngle ? "first" : "third") + " angle.");
                // Scales are compared as ratios, so 1:2 and 2:4 agree; a difference is only
                // informational.
                if (Math.Abs(ref_.ScaleNum / ref_.ScaleDen - got.ScaleNum / got.ScaleDen) > 1e-6)
                    add("info", "sheet_scale", string.Format("{0}: scale {1:0.###}:{2:0.###}, the reference is {3:0.###}:{4:0.###} (fine when the part's size asks for it).", ss, got.ScaleNum, got.ScaleDen, ref_.ScaleNum, ref_.ScaleDen));

                if (ref_.Views.Count != got.Views.Count)
                    add("error", "view_count", string.Format("{0}: {1} view(s) ({2}), the reference has {3} ({4}).",
                        ss, got.Views.Count, string.Join(", ", got.Views.Select(v => v.Name)), ref_.Views.Count, string.Join(", ", ref_.Views.Select(v => v.Name))));

                // Copy views already paired, so two reference views never claim the same copy view
                // and unpaired ones can be reported as extra.
                var usedViews = new HashSet<RView>();
                for (int vi = 0; vi < ref_.Views.Count; vi++)
                {
                    var rv = ref_.Views[vi];
                    // Pairing tries the same name first, ignoring case, then the copy view at the
                    // same position if it has the same type.
                    var gv = got.Views.FirstOrDefault(v => !usedViews.Contains(v) && string.Equals(v.Name, rv.Name, StringComparison.OrdinalIgnoreCase))
                          ?? (vi < got.Views.Count && !usedViews.Contains(got.Views[vi]) && got.Views[vi].Type == rv.Type ? got.Views[vi] : null);
                    if (gv == null) { add("error", "view_missing", ss + ": the reference's view '" + rv.Name + "' (" + rv.Type + (rv.Orientation != null ? " " + rv.Orientation : "") + ") is missing."); continue; }
                    usedViews.Add(gv);
                    var ws = ss + ", view " + gv.Name;
                    if (rv.Type != gv.Type) add("error", "view_type", ws + ": is a " + gv.Type + ", the reference's is a " + rv.Type + ".");
                    // Orientation is only compared when both views report one, that is for views
                    // without a parent.
                    if (rv.Orientation != null && gv.Orientation != null && !string.Equals(rv.Orientation, gv.Orientation, StringComparison.OrdinalIgnoreCase))
                        add("error", "view_orientation", ws + ": orientation " + gv.Orientation + ", the reference's is " + rv.Orientation + ".");
                    // Skipped when both records come from the same path, where every view would
                    // show the reference's own model.
                    if (!string.IsNullOrEmpty(gv.Model) && reference.Models.Contains(gv.Model, StringComparer.OrdinalIgnoreCase)
                        && !string.Equals(reference.Path, copy.Path, StringComparison.OrdinalIgnoreCase))
                        add("error", "view_shows_reference_model", ws + ": still shows the reference's model " + Path.GetFileName(gv.Model) + ".");
                    if (Math.Abs(rv.Scale - gv.Scale) > 1e-6)
                        add("info", "view_scale", string.Format("{0}: scale {1:0.###}, the reference's is {2:0.###}.", ws, gv.Scale, rv.Scale));

                    // Visible annotations of one view, either only dimensions or only the rest.
                    List<RAnn> shown(RView v, bool dims) { return v.Anns.Where(a => !a.Hidden && a.Kind.StartsWith("dimension") == dims).ToList(); }
                    var gd = shown(gv, true); var rd = shown(rv, true);
                    // Totals are compared first; only when they agree are the per-kind counts
                    // checked.
                    if (gd.Count != rd.Count)
                        // A copy without any of the reference's dimensions is an error.
                        add(gd.Count == 0 && rd.Count > 0 ? "error" : "warning", "dimension_count",
                            string.Format("{0}: {1} dimension(s), the reference has {2} ({3}) - right only if this part has a different number of the dimensioned features.", ws, gd.Count, rd.Count, string.Join(", ", rd.GroupBy(a => a.Kind.Replace("dimension/", "")).Select(g => string.Format("{0} {1}", g.Count(), g.Key)))));
                    else foreach (var group in rd.GroupBy(a => a.Kind))
                            if (gd.Count(a => a.Kind == group.Key) != group.Count())
                                add("warning", "dimension_kinds", string.Format("{0}: {1} {2} dimension(s), the reference has {3}.", ws, gd.Count(a => a.Kind == group.Key), group.Key.Replace("dimension/", ""), group.Count()));

                    var gn = shown(gv, false); var rn = shown(rv, false);
                    // Only kinds present on the reference view are counted, and for notes the
                    // reference texts are listed.
                    foreach (var group in rn.GroupBy(a => a.Kind))
                        if (gn.Count(a => a.Kind == group.Key) != group.Count())
                            add("error", "annotation_count", string.Format("{0}: {1} {2}(s), the reference has {3}{4}.",
                                ws, gn.Count(a => a.Kind == group.Key), group.Key, group.Count(),
                                group.Key == "note" ? " (" + string.Join(" | ", group.Select(a => Cut(a.Text, 50))) + ")" : ""));

                    // Dangling annotations on the copy are explained with data from the reference
                    // annotation of the same name, when there is one.
                    foreach (var a in gv.Anns.Where(a => a.Dangling && !a.Hidden))
                    {
                        var reference_ = rv.Anns.FirstOrDefault(x => x.Name == a.Name);
                        var was = reference_ != null && reference_.Attached.Count > 0
                            ? " On the reference part it is attached to: " + string.Join(" AND ", reference_.Attached) + "." : "";
                        var where = a.At != null ? string.Format(", text at [{0:0.#}, {1:0.#}] mm", a.At[0] * 1000, a.At[1] * 1000) : "";
                        if (a.Kind.StartsWith("dimension"))
                            add("error", "dangling", ws + ": " + a.Name + " (" + a.Kind + (reference_ != null && reference_.Measures != null ? " " + reference_.Measures : "")
                                + (reference_ != null && reference_.Value.HasValue ? string.Format(", {0:0.###} in the reference", reference_.Value) : "")
                                + where + ") lost its geometry." + was
                                + " Make the same dimension between the matching geometry of THIS part, then delete this one.");
                        else
                            add("error", "dangling", ws + ": " + a.Name + " (" + a.Kind + " '" + Cut(a.Text, 50) + "'" + where + ") lost what its leader pointed at." + was
                                + " Add it again pointing at the matching geometry of THIS part (drawing_add_note with view and entity_id), then delete this one.");
                    }
                    // The view outline must stay within the sheet size, with the 0.001 m tolerance
                    // passed to Layout.Inside.
                    if (got.Size != null && gv.Outline != null && !Layout.Inside(gv.Outline, got.Size, 0.001))
                        add("error", "view_off_sheet", ws + ": extends outside the sheet (outline " + string.Join(", ", Mm1(gv.Outline)) + " mm) - move it or use a smaller scale.");
                    // An annotation position below zero or beyond the sheet width or height counts
                    // as off the sheet.
                    if (got.Size != null)
                        foreach (var a in gv.Anns.Where(a => !a.Hidden && a.At != null && (a.At[0] < 0 || a.At[1] < 0 || a.At[0] > got.Size[0] || a.At[1] > got.Size[1])))
                            add("error", "annotation_off_sheet", string.Format("{0}: {1} ({2}) is off the sheet at [{3:0.#}, {4:0.#}] mm.", ws, a.Name, a.Kind, a.At[0] * 1000, a.At[1] * 1000));
                }
                // Copy views that no reference view was paired with.
                foreach (var v in got.Views.Where(v => !usedViews.Contains(v)))
                    add("error", "view_extra", ss + ": view '" + v.Name + "' (" + v.Type + ") is not on the reference.");

                // Each pair of copy views is tested once, and a pair is reported only when the
                // same-named pair on the reference does not overlap with the same margin.
                for (int i = 0; i < got.Views.Count; i++)
                    for (int j = i + 1; j < got.Views.Count; j++)
                        if (Layout.Overlap(got.Views[i].Outline, got.Views[j].Outline, -5e-4))
                            // Only a problem if the same views do not overlap on the reference as well.
                            if (!(ref_.Views.FirstOrDefault(v => v.Name == got.Views[i].Name) is var ra && ra != null
                                && ref_.Views.FirstOrDefault(v => v.Name == got.Views[j].Name) is var rb && rb != null
                                && Layout.Overlap(ra.Outline, rb.Outline, -5e-4)))
                                add("warning", "views_overlap", ss + ": views " + got.Views[i].Name + " and " + got.Views[j].Name + " overlap (they do not on the reference).");

                // Sheet-level annotations are compared per kind, visible ones only.
                var gNotes = got.Notes.Where(a => !a.Hidden).ToList();
                var rNotes = ref_.Notes.Where(a => !a.Hidden).ToList();
                foreach (var group in rNotes.GroupBy(a => a.Kind))
                    if (gNotes.Count(a => a.Kind == group.Key) != group.Count())
                        add("error", "sheet_annotation_count", string.Format("{0}: {1} sheet-level {2}(s), the reference has {3}.",
                            ss, gNotes.Count(a => a.Kind == group.Key), group.Key, group.Count()));
                // Only unlinked notes are compared, and only against the reference note with the
                // same name; part names are masked by Norm first.
                foreach (var a in gNotes.Where(a => a.Kind == "note" && a.Link == null))
                {
                    var r = rNotes.FirstOrDefault(x => x.Name == a.Name && x.Kind == "note");
                    if (r != null && Norm(r.Text, tokens) != Norm(a.Text, tokens))
                        add("info", "note_text", ss + ": note " + a.Name + " reads '" + Cut(a.Text, 80) + "', the reference's reads '" + Cut(r.Text, 80) + "'.");
                }
                // A title-block field empty on the copy is flagged only when the reference field
                // with the same link shows text.
                foreach (var t in got.TitleBlock.Where(t => string.IsNullOrWhiteSpace(t.Text)))
                {
                    var tref = ref_.TitleBlock.FirstOrDefault(x => x.Link == t.Link);
                    if (tref != null && !string.IsNullOrWhiteSpace(tref.Text))
                        add("warning", "title_block_empty", ss + ": the title block field " + Cut(t.Link, 80) + " is empty here (the reference shows '" + Cut(tref.Text, 60) + "') - set that property on the part.");
                }
            }
            // Findings come back in the order they were found, per sheet and then per view.
            return diffs;
        }

        public static List<object> Wire(IEnumerable<Diff> diffs)
        {
            // Each diff becomes a dictionary with severity, code and what.
            return diffs.Select(x => (object)new Dictionary<string, object> { ["severity"] = x.Severity, ["code"] = x.Code, ["what"] = x.What }).ToList();
        }

        /// <summary>One thing that does not match the reference.</summary>
        public sealed class Diff
        {
            /// <summary>
            /// Severity is "error", "warning" or "info" as set in Compare; Code is a short fixed
            /// key and What the readable message.
            /// </summary>
            public string Severity, Code, What;
        }
    }
}
