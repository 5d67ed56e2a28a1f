/*
 * Turns the model's feature tree into a checklist and measures a drawing against it. ModelOf finds
 * the model behind the drawing's views. Features collects each unsuppressed top-level modelling
 * feature with the dimensions of the feature and its sub-features. Cover then matches those
 * dimensions by full name against visible, attached drawing dimensions and sets each feature's
 * status, so it must run after Features. GdtState reads datum tags, feature-control frames and
 * basic-tolerance dimensions from the same annotation list, and the checklist tool returns the
 * counts, one FeatureRow per feature and the GD&T summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools
{
    // The model's feature tree as a checklist that the drawing is then measured against: every
    // hole/callout/slot/rib/pattern in the model should appear on the drawing with its size.
    internal static class Definition
    {
        /// <summary>
        /// Value is in millimetres for linear kinds and degrees for angular ones; Covered and
        /// CoveredBy are reset and refilled by each Cover call.
        /// </summary>
        public sealed class Dim { public string Name; public string Kind; public double Value; public bool Covered; public string CoveredBy; }
        /// <summary>
        /// Status stays null until Cover runs, so FeatureRow output read before that has no status.
        /// </summary>
        public sealed class Feat { public string Name, Type, Status; public List<Dim> Dims = new List<Dim>(); public bool Hole; }
        /// <summary>
        /// Type names that always count as holes or patterns, compared case-insensitively; these
        /// qualify even without a diameter dimension.
        /// </summary>
        static readonly HashSet<string> HoleTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "HoleWzd","AdvHoleWzd","SimpleHole","CirPattern","LPattern","SketchPattern","CurvePattern","TablePattern" };
        public static ModelDoc2 ModelOf(DrawingDoc drw)
        {
            // Uses the first view with a loaded referenced document; with views of several models,
            // only that first model is checked, and with none loaded the call throws.
            return Dwg.Views(drw).Select(v => v.ReferencedDocument).FirstOrDefault(m => m != null) as ModelDoc2
                   ?? throw new ToolException("The drawing has no views with a loaded model.");
        }
        public static List<Feat> Features(ModelDoc2 model)
        {
            var list = new List<Feat>();
            foreach (Feature f in Tree.TopLevel(model))
            {
                string t = f.GetTypeName2();
                // Skips system features, sketches, reference planes and axes, mate groups and
                // suppressed features, so only modelling features reach the checklist.
                if (Tree.SystemTypes.Contains(t) || t == "ProfileFeature" || t == "RefPlane" || t == "RefAxis" || t == "MateGroup" || f.IsSuppressed()) continue;
                var feat = new Feat { Name = f.Name, Type = t };
                // Keyed by full name, so a dimension reached through both a feature and one of its
                // sub-features is listed once.
                var seen = new HashSet<string>();
                // The feature's own dimensions, then those of its sub-features (cut profile,
                // pattern seed) - that is where a hole's diameter/depth actually lives.
                foreach (Feature scope in new[] { f }.Concat(Tree.SubFeatures(f)))
                {
                    object d = scope.GetFirstDisplayDimension();
                    // Walks the display-dimension chain until GetNextDisplayDimension returns
                    // something that is not a DisplayDimension.
                    while (d is DisplayDimension)
                    {
                        var dd = (DisplayDimension)d; var dim = dd.GetDimension2(0);
                        if (dim != null && seen.Add(dim.FullName))
                        {
                            int type = ((IDisplayDimension)dd).GetType();
                            bool angular = type == (int)swDimensionType_e.swAngularDimension;
                            // Kind is the enum name stripped of "sw" and "Dimension" and
                            // lower-cased, e.g. swDiameterDimension becomes "diameter", the form
                            // the hole test below compares against.
                            feat.Dims.Add(new Dim { Name = dim.FullName, Kind = ((swDimensionType_e)type).ToString().Replace("sw", "").Replace("Dimension", "").ToLowerInvariant(), Value = angular ? U.Deg(dim.SystemValue) : U.Mm(dim.SystemValue) });
                        }
                        d = scope.GetNextDisplayDimension(d);
                    }
                }
                // A cut, ICE or revolved cut counts as a hole only with a diameter or radial
                // dimension; a cut with only linear dimensions does not.
                feat.Hole = HoleTypes.Contains(t) || ((t == "Cut" || t == "ICE" || t == "RevCut") && feat.Dims.Any(x => x.Kind == "diameter" || x.Kind == "radial"));
                list.Add(feat);
            }
            return list;
        }
        // A model dimension counts as covered when a visible, attached drawing dimension shows it.
        public static void Cover(List<Feat> feats, List<Layout.Ann> anns)
        {
            // Hidden, dangling or unlinked annotations are filtered out once here, so they can
            // never cover a model dimension.
            List<Layout.Ann> dims = anns.Where(a => a.Kind == "dimension" && !a.Hidden && !a.Dangling && a.Dim != null).ToList();
            foreach (Feat f in feats)
            {
                foreach (Dim d in f.Dims)
                {
                    d.Covered = false; d.CoveredBy = null;
                    // Matching is case-insensitive on the full dimension name, and the first match
                    // wins; only annotations that carry a linked dimension can match.
                    Layout.Ann hit = dims.FirstOrDefault(a => string.Equals(a.Dim.FullName, d.Name, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) { d.Covered = true; d.CoveredBy = hit.Name + " (" + hit.View + ")"; }
                }
                // Checked in order: no dimensions, all covered, some covered, none. For example, a
                // feature with three dimensions and one covered becomes "partial".
                f.Status = f.Dims.Count == 0 ? "no_own_dimensions" : f.Dims.All(d => d.Covered) ? "covered" : f.Dims.Any(d => d.Covered) ? "partial" : "missing";
            }
        }
        // GD&T state: datum tags, feature-control frames, true-position frames, basic dimensions
        // (dimensions whose tolerance type is basic).
        public sealed class Gdt
        {
            public List<string> Datums = new List<string>(), Frames = new List<string>();
            public int PositionFrames, FramesWithoutDatums, BasicDimensions;
            public HashSet<string> ReferencedDatums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Normalises the array shapes a getter may return (object, int or short) to
        /// invariant-culture strings; any other shape or an exception yields nothing, so a failing
        /// getter just adds no symbols.
        /// </summary>
        static IEnumerable<string> SafeArr(Func<object> get)
        { try { object o = get(); if (o is object[]) return ((object[])o).Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture) ?? ""); if (o is int[]) return ((int[])o).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)); if (o is short[]) return ((short[])o).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { } return Enumerable.Empty<string>(); }

        public static Gdt GdtState(List<Layout.Ann> anns)
        {
            var g = new Gdt();
            // Hidden annotations are left out of every GD&T count.
            foreach (Layout.Ann a in anns.Where(x => !x.Hidden))
            {
                object tag = a.A.GetSpecificAnnotation();
                if (tag is DatumTag) g.Datums.Add(((DatumTag)tag).GetLabel());
                else if (tag is Gtol)
                {
                    var g2 = (Gtol)tag;
                    // Frames are numbered from 1, and at least one frame is read even when
                    // GetFrameCount reports zero.
                    for (short fi = 1; fi <= Math.Max((short)1, g2.GetFrameCount()); fi++)
                    {
                        // Both symbol layouts are read; the position code or name in either marks a
                        // position frame.
                        var syms = new List<string>();
                        syms.AddRange(SafeArr(() => g2.GetFrameSymbols(fi)));
                        syms.AddRange(SafeArr(() => g2.GetFrameSymbols3(fi)));
                        bool pos = syms.Any(x => x == "23" || x.IndexOf("POSITION", StringComparison.OrdinalIgnoreCase) >= 0);
                        // Without a position marker, the control is the first non-empty symbol
                        // other than "0".
                        string ctrl = pos ? "POSITION"
                            : (syms.FirstOrDefault(x => x.Length > 0 && x != "0") ?? "");
                        string[] vals = (g2.GetFrameValues(fi) as object[] ?? new object[0]).Select(o => (o ?? "").ToString()).ToArray();
                        // A frame with neither a control nor values is skipped and counted
                        // nowhere.
                        if (ctrl.Length == 0 && vals.Length == 0) continue;
                        // Values after the first two are taken as datum references, with any <...>
                        // tags stripped and blanks dropped; values {"0.1", "", "A", "B"} give
                        // references A and B.
                        var refs = vals.Skip(2).Select(v => Regex.Replace(v, "<[^>]+>", "").Trim()).Where(v => v.Length > 0).ToList();
                        foreach (string r in refs) g.ReferencedDatums.Add(r);
                        if (pos) g.PositionFrames++;
                        // A frame without datums is counted unless its control matches FLAT,
                        // STRAIGHT, CIRC or CYL.
                        if (refs.Count == 0 && !Regex.IsMatch(ctrl, "FLAT|STRAIGHT|CIRC|CYL", RegexOptions.IgnoreCase)) g.FramesWithoutDatums++;
                        // The frame text is the control with "<IGTOL-" and ">" removed, then the
                        // first value, then the references joined by " | ".
                        g.Frames.Add(Regex.Replace(ctrl, "<IGTOL-|>", "") + " " + (vals.Length > 0 ? vals[0] : "") + " | " + string.Join(" | ", refs));
                    }
                }
                else if (a.Dim != null) { try { if (a.Dim.Tolerance.Type == (int)swTolType_e.swTolBASIC) g.BasicDimensions++; } catch { } }
            }
            return g;
        }

        /// <summary>
        /// Flattens one feature into a result row, listing every dimension with its covered flag
        /// and the covering annotation's name and view.
        /// </summary>
        public static object FeatureRow(Feat f)
        {
            return new Dictionary<string, object> { { "feature", f.Name }, { "type", f.Type }, { "status", f.Status }, { "hole_or_pattern", f.Hole },
                { "dimensions", f.Dims.Select(d => (object)new Dictionary<string, object> { { "name", d.Name }, { "kind", d.Kind }, { "value", d.Value }, { "covered", d.Covered }, { "by", d.CoveredBy } }).ToList() } };
        }
    }

    internal sealed class DrawingFeatureChecklistTool : ReadTool
    {
        public override string Name { get { return "drawing_feature_checklist"; } }
        public override string Description
        {
            get { return "Every feature of the model behind the active drawing with its defining dimensions, and whether the drawing already defines each value (by a dimension, hole callout or note). A manufacturing drawing must address ALL features: status covered for each, or deliberately covered by a general note/tolerance. Also reports the GD&T state: datums, feature control frames, true-position frames, basic dimensions."; }
        }
        /// <summary>
        /// When only_open is true, features with status "no_own_dimensions" are dropped as well as
        /// covered ones; only partial and missing rows remain.
        /// </summary>
        public override Dictionary<string, object> Schema { get { return S.Obj(S.None, ("only_open", (object)S.Bool("Only features that are not fully covered (default false)."))); } }
        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            DrawingDoc drw = Dwg.Active(ctx);
            ModelDoc2 model = Definition.ModelOf(drw);
            var feats = Definition.Features(model);
            var anns = Layout.Annotations(drw);
            // Cover must come before the status counts below, or every status would still be null.
            Definition.Cover(feats, anns);
            var gdt = Definition.GdtState(anns);
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "model", model.GetTitle() },
                { "features", feats.Count },
                { "covered", feats.Count(f => f.Status == "covered") }, { "partial", feats.Count(f => f.Status == "partial") }, { "missing", feats.Count(f => f.Status == "missing") },
                { "checklist", feats.Where(f => !a.Bool("only_open", false) || f.Status == "partial" || f.Status == "missing").Select(Definition.FeatureRow).ToList() },
                { "gdt", new Dictionary<string, object> { { "datums", gdt.Datums }, { "frames", gdt.Frames }, { "true_position_frames", gdt.PositionFrames },
                    { "basic_dimensions", gdt.BasicDimensions }, { "referenced_datums", gdt.ReferencedDatums.ToList() } } },
                { "how", "Missing/partial: add the dimension in the view that shows the feature true-size (drawing_add_dimension; locations of holes/pins as BASIC dimensions from the datums), a hole callout (drawing_add_hole_callout), or a note covering it (e.g. 'ALL UNSPECIFIED FILLETS R0.5'). Sketch dimensions that only position construction geometry do not need to appear if the feature is fully defined otherwise - say so." },
            });
        }
    }
}
